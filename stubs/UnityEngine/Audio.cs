/*
 * Stand-in for the Unity engine's AudioClip: a clip keeps its interleaved float samples in memory.
 * No audio device is rebuilt, so nothing is played.
 */
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        /// <summary>lengthSamples counts frames, so the buffer holds lengthSamples times channels floats.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>The samples are in memory already, so loading always succeeds.</summary>
        public bool LoadAudioData() => true;

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }
}
