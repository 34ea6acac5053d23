/*
 * Job 7: each gun's synthesized shot, level-matched to the stock clip, a user's wav in its place,
 * and the alternate second-attack clips.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

/// <summary>
/// Checks the fire clips on each gun template and the clips built by Sounds against stock audio and
/// user wav files. Samples copies a clip's PCM data into an interleaved float array, and Rms
/// measures the loudness of its opening stretch. One test walks Guns.All and compares each clip
/// with the base weapon's stock clip. A second writes wav files into the plugin's sounds folder and
/// reloads them, and a third feeds Sounds.Clip made-up reference clips. The tests share the Host
/// fixture through the "host" collection, so the written wav is deleted in a finally block.
/// </summary>
[Collection("host")]
public class SoundTests
{
    readonly Host host;

    public SoundTests(Host host) { this.host = host; }

    static float[] Samples(AudioClip clip)
    {
        // The buffer is sized samples times channels because GetData fills interleaved frames: a
        // 2-channel clip of 2 samples yields 4 floats.
        var data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        return data;
    }

    /// <summary>
    /// Only the first 13230 samples count, which is 0.3 s at 44100 Hz mono. A shorter array is
    /// averaged whole. An empty one makes Average throw InvalidOperationException.
    /// </summary>
    static float Rms(float[] d) => (float)Math.Sqrt(d.Take(13230).Average(v => (double)v * v));

    [Fact]
    public void EachGunFiresItsOwnLevelMatchedShotOrTheUsersWav()
    {
        foreach (var g in Guns.All)
        {
            var clip = g.Template.GetComponent<Weapon>().fireClip;
            Assert.Equal(g.Id + "_shot", clip.name);
            var data = Samples(clip);
            if (g.Id == "MG_Ghost")
            {
                // MG_Ghost carries the user's wav, so its data must equal that file scaled by
                // 1/32768 (a sample of 16384 becomes 0.5) instead of a synthesized shot.
                Assert.Equal(Host.UserWav.Select(s => s / 32768f), data);
                continue;
            }
            Assert.Equal((1, 44100), (clip.channels, clip.frequency));
            // The clip's length must equal the synth generator's output length, so synthesized
            // clips are not trimmed or padded.
            Assert.Equal(Sounds.ById[g.Id]().Length, data.Length);
            float stock = Rms(Samples(GamePrefabs.Weapon(g.Base).GetComponent<Weapon>().fireClip));
            float peak = data.Max(Math.Abs);
            // Level matching either lands within 1e-3 of the stock RMS, or it stops at a peak of
            // 0.97 when reaching that RMS would need a louder peak.
            Assert.True(Math.Abs(Rms(data) - stock) < 1e-3f || Math.Abs(peak - 0.97f) < 1e-3f, $"{g.Id}: rms {Rms(data)}, stock {stock}, peak {peak}");
        }
        Assert.Equal("MG_Cleaver_alt", Guns.ById("MG_Cleaver").Template.GetComponent<MeleeWeapon>().secondAttackClip.name);
        Assert.Equal("MG_Gravhammer_alt", Guns.ById("MG_Gravhammer").Template.GetComponent<MeleeWeapon>().secondAttackClip.name);
        // The stock Flamberge has no second-attack clip, so the alternate clips above belong to
        // the MoreGuns templates only.
        Assert.Null(GamePrefabs.Weapon("Flamberge").GetComponent<MeleeWeapon>().secondAttackClip);
    }

    [Fact]
    public void WavsIn24BitAndFloatAreReadAndABrokenOneFallsBackToTheSynth()
    {
        var path = Path.Combine(host.Dir, "BepInEx", "config", "MoreGuns", "sounds", "MG_Viper.wav");
        try
        {
            // The expected samples are the 24-bit values divided by 8388608, which is why the
            // smallest step shows up as -1/8388608.
            File.WriteAllBytes(path, Host.Wav(1, 24, 2, new byte[] { 0, 0, 0x80, 0, 0, 0x40, 0xFF, 0xFF, 0xFF, 0, 0, 0 }, 48000));
            var clip = Sounds.Clip("MG_Viper");
            Assert.Equal((2, 2, 48000), (clip.channels, clip.samples, clip.frequency));
            Assert.Equal(new[] { -1f, 0.5f, -1f / 8388608f, 0f }, Samples(clip));

            // Format 3 is IEEE float, so the 32-bit values must come back unchanged.
            File.WriteAllBytes(path, Host.Wav(3, 32, 1, new[] { 0.25f, -0.75f }.SelectMany(BitConverter.GetBytes).ToArray()));
            Assert.Equal(new[] { 0.25f, -0.75f }, Samples(Sounds.Clip("MG_Viper")));

            // Synth length taken up front is what any fallback clip must match.
            var synth = Sounds.ById["MG_Viper"]().Length;
            var log = host.LogOf(() =>
            {
                // An 8-bit PCM file is refused with a logged message and replaced by the mono
                // synthesized clip.
                File.WriteAllBytes(path, Host.Wav(1, 8, 1, new byte[] { 1, 2, 3 }));
                var fallback = Sounds.Clip("MG_Viper");
                Assert.Equal((1, synth), (fallback.channels, fallback.samples));
                // A byte array too short to be a complete wav must also fall back to the synth
                // length instead of throwing.
                File.WriteAllBytes(path, new byte[] { 0x52, 0x49, 0x46, 0x46, 9, 0, 0, 0, 0x57, 0x41, 0x56, 0x45, 0x66, 0x6D, 0x74, 0x20, 16 });
                Assert.Equal(synth, Sounds.Clip("MG_Viper").samples);
            });
            Assert.Contains("unsupported wav format 1/8-bit", log);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LevelMatchingKeepsThePeakUnder097AndASilentStockClipMeansTheDefaultLevel()
    {
        // A constant 0.9 clip has an RMS of 0.9. Matching that would push any synthesized shot
        // past the 0.97 ceiling, so every result must peak at 0.97.
        var loud = AudioClip.Create("loud", 13230, 1, 44100, false);
        loud.SetData(Enumerable.Repeat(0.9f, 13230).ToArray(), 0);
        // A clip with no data set is all zeros, so its RMS is 0. The test expects a default RMS of
        // 0.2, or the 0.97 peak cap if 0.2 would exceed it.
        var silent = AudioClip.Create("silent", 13230, 1, 44100, false);
        foreach (var id in Sounds.ById.Keys.Where(id => id != "MG_Ghost"))
        {
            var capped = Samples(Sounds.Clip(id, loud));
            Assert.InRange(capped.Max(Math.Abs), 0.969f, 0.9701f);
            var quiet = Samples(Sounds.Clip(id, silent));
            Assert.True(Math.Abs(Rms(quiet) - 0.2f) < 1e-3f || Math.Abs(quiet.Max(Math.Abs) - 0.97f) < 1e-3f, id);
        }
    }
}
