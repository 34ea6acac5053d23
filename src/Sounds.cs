/*
 * Turns a weapon id into an AudioClip for its firing sound. LoadWav first looks for a user wav
 * under the BepInEx config folder. When there is none, the id's recipe in ById fills a fresh mono
 * 44.1 kHz float buffer by summing layers from the synthesis helpers and shaping it with Drive,
 * Echo, Tail, LowPass and FadeOut. Match then scales that synthesized buffer so its first 0.3 s
 * has the stock clip's RMS. Apply installs the result on a Weapon and can export it through Wav,
 * while Clip returns the clip without touching a weapon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MoreGuns;

/// <summary>
/// Every helper adds into the shared buffer rather than overwriting it, so layers mix and later
/// shaping steps act only on what was added before them.
/// </summary>
internal static class Sounds  // synthesized gunshot voices
{
    /// <summary>
    /// Sample rate of every synthesized buffer and every filter coefficient below; Match's
    /// hard-coded 13230 is 0.3 s only at this rate.
    /// </summary>
    const int SR = 44100;
    /// <summary>
    /// Builds a clip named id plus suffix. A user wav is used as loaded, at its own channel count
    /// and rate. A synth buffer is level-matched to matchTo, or to the 0.2 default when matchTo is
    /// null. Returns null when the id has neither a wav nor a recipe. The recipe runs again on each
    /// call, so every clip gets its own buffer.
    /// </summary>
    public static AudioClip Clip(string id, AudioClip matchTo = null, string suffix = "_shot")
    {
        var s = LoadWav(id, out int ch, out int sr);
        if (s == null)
        {
            if (!ById.TryGetValue(id, out var synth)) return null;
            s = synth(); ch = 1; sr = SR; Match(s, matchTo);
        }
        // AudioClip length counts frames, so interleaved samples are divided by channels: a
        // 2-channel wav of 88200 samples gives 44100 frames. DontUnloadUnusedAsset keeps Unity's
        // unused-asset unloading from freeing the clip.
        var c = AudioClip.Create(id + suffix, s.Length / ch, ch, sr, false);
        c.SetData(s, 0);
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }
    /// <summary>
    /// Same path as Clip, but the result replaces w.fireClip and the source is logged. A null
    /// weapon, or an id with neither wav nor recipe, leaves the stock sound in place. Match reads
    /// w.fireClip before it is replaced, so the stock clip is the level reference.
    /// </summary>
    public static void Apply(GunDef g, Weapon w)
    {
        if (w == null) return;
        var s = LoadWav(g.Id, out int ch, out int sr);
        string which = "custom wav";
        if (s == null)
        {
            if (!ById.TryGetValue(g.Id, out var synth)) return;
            s = synth();
            ch = 1; sr = SR;       // synth buffers are mono 44.1k
            which = "made by MoreGuns";
            Match(s, w.fireClip);  // output level relative to the stock sound
        }
        // Export is limited to one channel because Wav writes a mono header; a mono user wav is
        // exported too, at its own rate and unscaled.
        if (Plugin.ExportFiles.Value && ch == 1) Plugin.Export(g.Id + ".wav", Wav(s, sr));
        var clip = AudioClip.Create(g.Id + "_shot", s.Length / ch, ch, sr, false);
        clip.SetData(s, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        w.fireClip = clip;
        Plugin.Dev($"  sound: {clip.length:F2}s ({which})");
    }

    /// <summary>
    /// RMS over the first n frames of interleaved data. n becomes a sample count and is clamped to
    /// the buffer, so a clip shorter than the window is measured whole. For example, 0.3 s of a 48
    /// kHz stereo clip is 14400 frames, which is 28800 samples. An empty window returns 0 instead
    /// of dividing by zero.
    /// </summary>
    static float Rms(float[] d, int ch, int n)
    {
        double acc = 0; n = Math.Min(n * ch, d.Length);
        for (int i = 0; i < n; i++) acc += d[i] * d[i];
        return n == 0 ? 0 : (float)Math.Sqrt(acc / n);
    }
    /// <summary>
    /// Scales a mono buffer in place so the RMS of its first 0.3 s equals the stock clip's, then
    /// lowers the gain if the peak would pass 0.97. Example: target 0.2 and own 0.1 give gain 2;
    /// with a peak of 0.6 the cap is 0.97 / 0.6 ≈ 1.62, so 1.62 is used.
    /// </summary>
    static void Match(float[] b, AudioClip orig)
    {
        float target = 0.2f;       // assumed RMS of the stock clips if we can't read one
        // Clips with any other load type, or whose data fails to load or read, keep the 0.2
        // default; exceptions thrown while reading fall back the same way.
        try
        {
            // measure the original's first 0.3s
            if (orig != null && orig.loadType == AudioClipLoadType.DecompressOnLoad && orig.LoadAudioData())
            {
                var d = new float[orig.samples * orig.channels];
                if (orig.GetData(d, 0))
                {
                    float atk = Rms(d, orig.channels, (int)(orig.frequency * 0.3f));
                    // A near-silent opening, with RMS of 0.01 or below, is ignored and the default
                    // target is kept.
                    if (atk > 0.01f) target = atk;
                }
            }
        }
        catch { }
        float own = Rms(b, 1, 13230 /* 0.3s */);
        // A silent buffer has nothing to scale, and dividing by its zero RMS would give an
        // infinite gain.
        if (own <= 0) return;
        float gain = target / own;
        float peak = 0; foreach (float v in b) peak = Math.Max(peak, Math.Abs(v));
        // The 1e-4 floor keeps the division finite when every sample is tiny.
        gain = Math.Min(gain, 0.97f / Math.Max(peak, 1e-4f)); // headroom
        for (int i = 0; i < b.Length; i++) b[i] *= gain;
    }
    /// <summary>
    /// Zeroed buffer of sec seconds; 1.25 s becomes 55125 samples.
    /// </summary>
    static float[] Buf(float sec) => new float[(int)(sec * SR)];
    /// <summary>
    /// Shared envelope: a 1.5 ms linear rise that prevents an onset click, multiplied by
    /// exp(-t·decay). At t = 0.75 ms it is 0.5·exp(-0.00075·decay). With decay 0, the level holds
    /// flat after the rise.
    /// </summary>
    static float Env(float t, float decay) => (t < 0.0015f ? t / 0.0015f : 1f) * (float)Math.Exp(-t * decay);
    /// <summary>
    /// Adds a swept oscillator from start seconds for dur seconds. Frequency moves exponentially
    /// from f0 to f1, so halfway through a 2500 to 430 Hz sweep it is about 1037 Hz. When both saw
    /// and square are set, saw wins; with neither, the wave is a sine. buzz adds a ±25% vibrato at
    /// buzz Hz. Writing stops at the buffer's end, so a layer longer than the buffer is cut off.
    /// </summary>
    static void Tone(float[] b, float start, float dur, float amp, float f0, float f1, float decay,
        bool square = false, bool saw = false, float buzz = 0f)
    {
        int st = (int)(start * SR), n = (int)(dur * SR); double ph = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float t = i / (float)SR;
            float f = f0 * (float)Math.Pow(f1 / f0, t / dur);        // exp sweep
            if (buzz > 0) f *= 1f + 0.25f * (float)Math.Sin(2 * Math.PI * buzz * t);
            // Phase is accumulated and wrapped into [0,1) rather than computed from t, so pitch
            // can change without jumps in the waveform.
            ph += f / SR; ph -= Math.Floor(ph);
            float w = saw ? (float)(ph * 2 - 1) : square ? (ph < 0.5 ? 1f : -1f) : (float)Math.Sin(2 * Math.PI * ph);
            // 10 ms is 441 samples, so a layer shorter than that starts below full level.
            float e = Math.Min(1f, (n - i) / (SR * 0.01f));          // release: no end-click on sweeps
            b[st + i] += w * amp * Env(t, decay) * e;
        }
    }
    /// <summary>
    /// Adds band-limited white noise. Two one-pole low-passes run in series, at lp and then hp.
    /// Subtracting the second from the first removes what lies below hp, leaving roughly the band
    /// hp..lp, which 2.2 scales back up. The fixed seed makes a layer identical on every run.
    /// </summary>
    static void Noise(float[] b, float start, float dur, float amp, float decay, float lp, float hp, int seed)
    {
        var r = new System.Random(seed); int st = (int)(start * SR), n = (int)(dur * SR);
        // One-pole coefficient 1 - exp(-2π·f/SR): about 0.82 at 12000 Hz and about 0.27 at 2200
        // Hz.
        float a1 = 1 - (float)Math.Exp(-2 * Math.PI * lp / SR), a2 = 1 - (float)Math.Exp(-2 * Math.PI * hp / SR);
        float l1 = 0, l2 = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float x = (float)(r.NextDouble() * 2 - 1);
            l1 += a1 * (x - l1); l2 += a2 * (l1 - l2);
            float t = i / (float)SR, e = Math.Min(1f, (n - i) / (SR * 0.01f));
            b[st + i] += (l1 - l2) * 2.2f * amp * Env(t, decay) * e;
        }
    }
    /// <summary>
    /// Each sample in the window starts a pop with probability perSec/SR, so perSec 1100 gives
    /// about 1100 pops a second (0.025 per sample). A pop is 20 to 139 samples of noise fading
    /// linearly to zero, at a random 30–100% of the enveloped amp. Pops that start near the
    /// window's end run past it and stop only at the buffer's end.
    /// </summary>
    static void Crackle(float[] b, float start, float dur, float perSec, float amp, float decay, int seed)
    {   // random short noise pops
        var r = new System.Random(seed); int st = (int)(start * SR), n = (int)(dur * SR);
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            if (r.NextDouble() > perSec / SR) continue;
            float t = i / (float)SR, a = amp * Env(t, decay) * (float)(0.3 + r.NextDouble() * 0.7);
            int len = 20 + r.Next(120);
            for (int j = 0; j < len && st + i + j < b.Length; j++)
                b[st + i + j] += (float)(r.NextDouble() * 2 - 1) * a * (1f - j / (float)len);
        }
    }
    /// <summary>
    /// Dividing by tanh(drive) keeps ±1 at ±1 while lifting quieter samples: with drive 2.5, an
    /// input of 0.2 becomes tanh(0.5)/tanh(2.5) ≈ 0.47. Layers added after Drive in a recipe skip
    /// this saturation.
    /// </summary>
    static void Drive(float[] b, float drive)
    {   // tanh saturation
        float n = (float)Math.Tanh(drive);
        for (int i = 0; i < b.Length; i++) b[i] = (float)Math.Tanh(b[i] * drive) / n;
    }
    /// <summary>
    /// Adds count delayed copies, the k-th scaled by 0.6·feedback^k; with feedback 0.32 and count 2
    /// the taps are 0.192 and about 0.061. The loop runs backwards, so every tap reads a sample not
    /// yet changed and the echoes are of the dry signal only, never echoes of echoes. Samples
    /// before the first delay are untouched.
    /// </summary>
    static void Echo(float[] b, float delay, float feedback, int count)
    {   // tap echoes
        int d = (int)(delay * SR);
        for (int i = b.Length - 1; i >= d; i--)
        {
            float a = feedback;
            for (int k = 1; k <= count && i - k * d >= 0; k++) { b[i] += b[i - k * d] * a * 0.6f; a *= feedback; }
        }
    }
    /// <summary>
    /// Frequency falls from f0 toward f1 at rate sweep and never crosses f1. For 170 to 34 Hz with
    /// sweep 22, at t = 50 ms it is 34 + 136·e^-1.1 ≈ 79 Hz. Unlike Tone, the drop does not depend
    /// on dur, so a long kick settles at f1.
    /// </summary>
    static void Kick(float[] b, float start, float dur, float amp, float f0, float f1, float sweep, float decay)
    {   // low sine with an exponential pitch drop
        int st = (int)(start * SR), n = (int)(dur * SR); double ph = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float t = i / (float)SR;
            float f = f1 + (f0 - f1) * (float)Math.Exp(-t * sweep);
            ph += f / SR; ph -= Math.Floor(ph);
            float e = Math.Min(1f, (n - i) / (SR * 0.01f));
            b[st + i] += (float)Math.Sin(2 * Math.PI * ph) * amp * Env(t, decay) * e;
        }
    }
    /// <summary>
    /// Partial p gets amplitude amp/(1 + 0.35p) and decay rate decay·(1 + 0.4p). With amp 0.3 and
    /// decay 32, the fourth partial has about 0.15 and rate 70.4. Each sine starts at phase zero at
    /// start, and the last 5 ms ramp down.
    /// </summary>
    static void Ring(float[] b, float start, float dur, float amp, float[] freqs, float decay)
    {   // decaying partials, the higher ones quieter and shorter
        int st = (int)(start * SR), n = (int)(dur * SR);
        for (int p = 0; p < freqs.Length; p++)
        {
            float a = amp / (1f + p * 0.35f), k = decay * (1f + p * 0.4f);
            double w = 2 * Math.PI * freqs[p] / SR;
            for (int i = 0; i < n && st + i < b.Length; i++)
            {
                float t = i / (float)SR, e = Math.Min(1f, (n - i) / (SR * 0.005f));
                b[st + i] += (float)Math.Sin(w * i) * a * Env(t, k) * e;
            }
        }
    }
    /// <summary>
    /// The carrier sweeps exponentially from f0 to f1 like Tone, and the modulator runs at ratio
    /// times the carrier. The index falls as exp(-t·indexDecay), so the layer starts bright and
    /// ends close to a plain sine. Both phases wrap in [0,1), and the last 8 ms ramp down.
    /// </summary>
    static void Fm(float[] b, float start, float dur, float amp, float f0, float f1,
        float ratio, float index, float indexDecay, float decay)
    {   // 2-op FM with a decaying modulation index
        int st = (int)(start * SR), n = (int)(dur * SR); double c = 0, m = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float t = i / (float)SR;
            float f = f0 * (float)Math.Pow(f1 / f0, t / dur);
            c += f / SR; c -= Math.Floor(c);
            m += f * ratio / SR; m -= Math.Floor(m);
            float idx = index * (float)Math.Exp(-t * indexDecay);
            float w = (float)Math.Sin(2 * Math.PI * c + idx * Math.Sin(2 * Math.PI * m));
            float e = Math.Min(1f, (n - i) / (SR * 0.008f));
            b[st + i] += w * amp * Env(t, decay) * e;
        }
    }
    /// <summary>
    /// Every period samples (SR/rate, so rate 7 gives 6300) a new random gust target is drawn, and
    /// the level glides to it from the previous target, staying between 1 - depth and 1. The noise
    /// passes two low-passes at lp, then a third at hp is subtracted, giving a steeper band than
    /// Noise. whoosh rises linearly over attack (at least 2 ms) and then decays exponentially, and
    /// the last 20 ms ramp down.
    /// </summary>
    static void Rumble(float[] b, float start, float dur, float amp, float attack, float decay,
        float lp, float hp, float rate, float depth, int seed)
    {   // swelling band-passed noise with slow gusts
        var r = new System.Random(seed);
        int st = (int)(start * SR), n = (int)(dur * SR);
        int period = Math.Max(1, (int)(SR / rate));
        float a1 = 1 - (float)Math.Exp(-2 * Math.PI * lp / SR), a2 = 1 - (float)Math.Exp(-2 * Math.PI * hp / SR);
        // With lp at 420 Hz, a1 is about 0.058, so norm is about 5.
        float norm = 1.2f / (float)Math.Sqrt(a1);              // low-pass compounds, equal-power it back
        float l1 = 0, l2 = 0, l3 = 0;
        float from = (float)r.NextDouble(), to = (float)r.NextDouble();
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            int ph = i % period;
            if (ph == 0 && i > 0) { from = to; to = (float)r.NextDouble(); }
            float u = ph / (float)period; u = u * u * (3 - 2 * u);  // smoothstep: the gust swells in and out
            float gust = 1f - depth + depth * (from + (to - from) * u);
            float x = (float)(r.NextDouble() * 2 - 1);
            l1 += a1 * (x - l1); l2 += a1 * (l1 - l2); l3 += a2 * (l2 - l3);
            float t = i / (float)SR;
            float whoosh = Math.Min(1f, t / Math.Max(attack, 0.002f)) * (float)Math.Exp(-t * decay);
            float e = Math.Min(1f, (n - i) / (SR * 0.02f));
            b[st + i] += (l2 - l3) * norm * amp * gust * whoosh * e;
        }
    }
    /// <summary>
    /// A straight ramp from +amp down to -amp over n samples. n is at least 2, so n - 1 is never
    /// zero. 1.2 ms is 52 samples.
    /// </summary>
    static void NWave(float[] b, float start, float len, float amp)
    {   // the sharp spike at a shot's very front
        int st = (int)(start * SR), n = Math.Max(2, (int)(len * SR));
        for (int i = 0; i < n && st + i < b.Length; i++)
            b[st + i] += amp * (1 - 2f * i / (n - 1));
    }
    /// <summary>
    /// Filters in place at the point it appears in a recipe, so only layers added before it are
    /// darkened. Its state starts at zero.
    /// </summary>
    static void LowPass(float[] b, float cutoff)
    {   // one-pole low-pass over the whole buffer
        float a = 1 - (float)Math.Exp(-2 * Math.PI * cutoff / SR), l = 0;
        for (int i = 0; i < b.Length; i++) { l += a * (b[i] - l); b[i] = l; }
    }
    /// <summary>
    /// The sample i places from the end is multiplied by i/n, so the last sample becomes exactly
    /// zero. A fade longer than the buffer is clamped to its length.
    /// </summary>
    static void FadeOut(float[] b, float sec)
    {   // linear fade so the clip's end never clicks
        int n = Math.Min(b.Length, (int)(sec * SR));
        for (int i = 0; i < n; i++) b[b.Length - 1 - i] *= i / (float)n;
    }
    /// <summary>
    /// Unlike Echo, this runs forwards, so once i - d passes the first delay it reads samples that
    /// already carry the tail. Each pass repeats the previous one, lower by feedback and darker
    /// through the low-pass. With feedback 0.45, repeats fall to roughly 0.45, 0.2 and 0.09 of the
    /// level. The tail dies out only while feedback stays below 1.
    /// </summary>
    static void Tail(float[] b, float delay, float feedback, float lp)
    {   // self-feedback tail through a low-pass
        int d = (int)(delay * SR);
        float a = 1 - (float)Math.Exp(-2 * Math.PI * lp / SR), l = 0;
        for (int i = d; i < b.Length; i++)
        {
            l += a * (b[i - d] - l);
            b[i] += feedback * l;
        }
    }
    /// <summary>
    /// The pitch shape k climbs over the first 30% of the duration and falls over the rest.
    /// Frequency is fLow·(fPeak/fLow)^k, further pulled down to 60% by the end. A saw is softened
    /// by a fixed 4 kHz one-pole, and its level swings between 0.1 and 1 at wing Hz. The envelope
    /// rises over the first 1/12 of the duration and falls as (1-u)².
    /// </summary>
    static void Wasp(float[] b, float start, float dur, float amp,
        float fLow, float fPeak, float wing)
    {   // low-to-peak-to-low buzz with a wing-beat wobble
        int st = (int)(start * SR), n = Math.Max(2, (int)(dur * SR));
        float a = 1 - (float)Math.Exp(-2 * Math.PI * 4000 / SR);
        float f = 0; double ph = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float t = i / (float)SR, u = (float)i / n;
            float k = u < 0.3f ? u / 0.3f : 1 - (u - 0.3f) / 0.7f;
            k = k * k * (3 - 2 * k);                           // smoothstep rise / fall
            float fInst = fLow * (float)Math.Pow(fPeak / fLow, k) * (1f - 0.4f * u);
            ph += fInst / SR; ph -= Math.Floor(ph);
            f += a * ((float)(ph * 2 - 1) - f);                // 1-pole low-pass: no harmonic grit
            float w = 0.55f + 0.45f * (float)Math.Sin(2 * Math.PI * wing * t);
            float e = Math.Min(1f, u * 12) * (1 - u) * (1 - u);
            b[st + i] += f * w * e * amp;
        }
    }
    /// <summary>
    /// Chamberlin state-variable filter run on seeded noise, with the band stage as output. Cutoff
    /// follows the same rise-then-fall shape as Wasp and peaks at fraction peakAt of the duration.
    /// Cutoff is capped at SR/6 (7350 Hz), where this filter form stays stable, so a 9000 Hz fPeak
    /// stops at the cap. Smaller damp gives a narrower, more resonant band.
    /// </summary>
    static void Swish(float[] b, float start, float dur, float amp,
        float fLow, float fPeak, float peakAt, float damp, int seed)
    {   // state-variable band-pass over noise with a swept cutoff
        var r = new System.Random(seed);
        int st = (int)(start * SR), n = Math.Max(2, (int)(dur * SR));
        float band = 0, low = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float u = (float)i / n;
            float k = u < peakAt ? u / peakAt : 1 - (u - peakAt) / (1 - peakAt);
            k = k * k * (3 - 2 * k);
            float fc = fLow * (float)Math.Pow(fPeak / fLow, k);
            float f1 = 2 * (float)Math.Sin(Math.PI * Math.Min(fc, SR / 6f) / SR);
            float x = (float)(r.NextDouble() * 2 - 1);
            low += f1 * band;
            float high = x - low - damp * band;
            band += f1 * high;
            float norm = (float)Math.Sqrt(damp / f1) * 0.9f;   // keeps the peak gain level across cutoffs
            // Level follows k as well, so the swish is loudest at its cutoff peak; it also fades
            // in over the first 1/30 and out over the last 1/20.
            float e = k * Math.Min(1f, u * 30) * Math.Min(1f, (1 - u) * 20);
            b[st + i] += band * norm * e * amp;
        }
    }
    static void Warp(float[] b, float start, float dur, float amp,
        float f0, float f1, float wob0, float wob1, float depth)
    {   // low-passed saw plus sine: a swept pitch with an accelerating wobble
        // on both the frequency and the amplitude
        int st = (int)(start * SR), n = Math.Max(2, (int)(dur * SR));
        float a = 1 - (float)Math.Exp(-2 * Math.PI * 1200 / SR);   // mellows the saw's upper harmonics
        float l = 0; double ph = 0, wph = 0;
        for (int i = 0; i < n && st + i < b.Length; i++)
        {
            float t = i / (float)SR, u = (float)i / n;
            // The wobble rate moves exponentially from wob0 to wob1 over the length of the layer.
            float wobF = wob0 * (float)Math.Pow(wob1 / wob0, u);
            wph += wobF / SR; wph -= Math.Floor(wph);
            float mod = (float)Math.Sin(2 * Math.PI * wph);
            // Pitch follows sqrt(u), so most of the glide happens early: a quarter of the way
            // through, the exponential move from f0 to f1 is already halfway done. The wobble
            // bends pitch by up to ±6%·depth.
            float fInst = f0 * (float)Math.Pow(f1 / f0, Math.Sqrt(u)) * (1f + 0.06f * depth * mod);
            ph += fInst / SR; ph -= Math.Floor(ph);
            l += a * ((float)(ph * 2 - 1) - l);
            float e = 0.6f * l + 0.6f * (float)Math.Sin(2 * Math.PI * ph);
            // Amplitude has a 4 ms rise, a (1-u)² fall, and a wobble between 1 - depth and 1 in
            // step with the pitch wobble.
            float env = Math.Min(1f, t / 0.004f) * (1 - u) * (1 - u) * (1f - depth + depth * (0.5f + 0.5f * mod));
            b[st + i] += e * env * amp;
        }
    }

    /// <summary>
    /// Writes a 44-byte-header WAV: PCM format 1, one channel, 16 bits, so the byte rate is rate·2
    /// and the block align is 2. The RIFF size, 36 + data bytes, counts everything after the first
    /// 8 bytes. Samples are clamped to ±1 and scaled by 32767. Example: 55125 samples give 110250
    /// data bytes and 110294 bytes in all.
    /// </summary>
    static byte[] Wav(float[] d, int rate)
    {
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + d.Length * 2);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(d.Length * 2);
        foreach (var s in d) w.Write((short)(Math.Max(-1f, Math.Min(1f, s)) * 32767));
        return ms.ToArray();
    }

    // a wav in config/MoreGuns/sounds/<gunId>.wav overrides the synth: PCM at any rate,
    // 16/24-bit int or 32-bit float; returns float [-1,1]
    static float[] LoadWav(string id, out int channels, out int rate)
    {
        // These defaults also come back with a null result, when there is no file or parsing
        // fails.
        channels = 1; rate = SR;
        string path = Path.Combine(Paths.ConfigPath, Plugin.Name, "sounds", id + ".wav");
        if (!File.Exists(path)) return null;
        try
        {
            var f = File.ReadAllBytes(path);
            int p = 12, fmt = 0, bits = 16;                  // skip RIFF header, then walk the chunks
            // Each chunk is an ASCII tag and a 32-bit size followed by its body. The loop stops
            // when fewer than 8 bytes remain and returns null if no data chunk was reached.
            while (p + 8 <= f.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(f, p, 4);
                int size = BitConverter.ToInt32(f, p + 4); int d = p + 8;
                // Fields read from the fmt body: format tag at offset 0, channels at 2, sample
                // rate at 4 and bits per sample at 14. A data chunk that comes before fmt still
                // sees format 0 and is rejected.
                if (tag == "fmt ") { fmt = BitConverter.ToInt16(f, d); channels = BitConverter.ToInt16(f, d + 2); rate = BitConverter.ToInt32(f, d + 4); bits = BitConverter.ToInt16(f, d + 14); }
                else if (tag == "data")
                {
                    // A declared size that runs past the end of a truncated file is clamped to the
                    // bytes actually present.
                    size = Math.Min(size, f.Length - d);
                    if (fmt == 1 && bits == 16) { var o = new float[size / 2]; for (int i = 0; i < o.Length; i++) o[i] = BitConverter.ToInt16(f, d + i * 2) / 32768f; return o; }
                    if (fmt == 3 && bits == 32) { var o = new float[size / 4]; for (int i = 0; i < o.Length; i++) o[i] = BitConverter.ToSingle(f, d + i * 4); return o; }
                    // Each 24-bit sample is built from three little-endian bytes. Casting the top
                    // byte to sbyte before shifting sign-extends it, so bytes 00 00 80 give
                    // -8388608, which scales to -1.
                    if (fmt == 1 && bits == 24) { var o = new float[size / 3]; for (int i = 0; i < o.Length; i++) o[i] = (f[d + i * 3] | f[d + i * 3 + 1] << 8 | (sbyte)f[d + i * 3 + 2] << 16) / 8388608f; return o; }
                    Plugin.Log.LogWarning($"{path}: unsupported wav format {fmt}/{bits}-bit; use 16-bit PCM"); return null;
                }
                // An odd-sized chunk body is followed by one pad byte, so the next tag starts at
                // an even offset.
                p = d + size + (size & 1);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"{path}: {e.Message}"); }
        return null;
    }

    /// <summary>
    /// Each recipe allocates and fills a new buffer on every call. Call order matters: layers
    /// before a Drive or LowPass are shaped by it and later ones are not, and where FadeOut appears
    /// it comes last. Seeds differ per layer, so noise layers are uncorrelated with each other but
    /// repeat exactly across runs.
    /// </summary>
    public static readonly Dictionary<string, Func<float[]>> ById = new()
    {
        ["MG_HandCannon"] = () =>
        {
            // Drive at 2.5 saturates the kick and noise bodies. The short bright burst and both
            // Ring layers come after it and stay clean. Echo then repeats the whole mix at 0.11 s
            // (4851 samples) and 0.22 s.
            var s = Buf(1.25f);
            NWave(s, 0, 0.0012f, 0.9f);
            Noise(s, 0, 0.035f, 0.8f, 110, 12000, 2200, 20);
            Kick(s, 0, 0.80f, 1.15f, 170, 34, 22, 5.5f);
            Noise(s, 0, 0.85f, 0.95f, 6.5f, 1700, 45, 21);
            Noise(s, 0, 0.30f, 0.35f, 14, 4200, 600, 22);
            Drive(s, 2.5f);
            Noise(s, 0, 0.008f, 0.45f, 300, 9000, 2500, 23);
            Ring(s, 0, 0.12f, 0.30f, new[] { 1870f, 2930f, 4410f, 5630f }, 32f);
            Ring(s, 0.004f, 1f, 0.085f, new[] { 1243f, 1877f, 2614f, 3390f }, 4.5f);
            Echo(s, 0.11f, 0.32f, 2); FadeOut(s, 0.08f);
            return s;
        },
        ["MG_BurstRifle"] = () =>
        {
            var s = Buf(0.22f);
            NWave(s, 0, 0.0008f, 0.7f);
            Noise(s, 0, 0.014f, 0.8f, 220, 15000, 3500, 24);
            Fm(s, 0, 0.11f, 0.6f, 1650, 230, 1.5f, 2.8f, 30, 26);
            Noise(s, 0.004f, 0.13f, 0.6f, 38, 7500, 700, 25);
            Kick(s, 0, 0.13f, 0.55f, 240, 70, 45, 24);
            Drive(s, 1.8f);
            FadeOut(s, 0.02f);
            return s;
        },
        ["MG_Marksman"] = () =>
        {
            // The two Tone layers differ by 75 Hz at the start and 50 Hz at the end, so they beat
            // against each other. Tail comes after them and repeats them every 0.27 s.
            var s = Buf(1.7f);
            NWave(s, 0, 0.0009f, 1f);
            Noise(s, 0, 0.022f, 1.0f, 160, 16000, 3800, 26);
            Noise(s, 0.002f, 0.4f, 0.55f, 15, 3000, 180, 27);
            Kick(s, 0, 0.30f, 0.6f, 210, 55, 30, 12);
            Drive(s, 1.6f);
            Tone(s, 0.025f, 0.75f, 0.20f, 4900, 2900, 4.5f);
            Tone(s, 0.025f, 0.70f, 0.14f, 4975, 2950, 5.0f);
            Tail(s, 0.27f, 0.45f, 2200);
            FadeOut(s, 0.2f);
            return s;
        },
        ["MG_BulletHose"] = () =>
        {
            // At 0.075 s (3307 samples), this is the shortest buffer. LowPass at 5200 Hz then
            // darkens every layer in it.
            var s = Buf(0.075f);
            Noise(s, 0, 0.010f, 0.55f, 300, 6000, 1500, 28);
            Fm(s, 0, 0.065f, 0.55f, 520, 310, 2.01f, 3f, 70, 55);
            Kick(s, 0, 0.055f, 0.40f, 190, 95, 60, 50);
            Drive(s, 1.4f);
            LowPass(s, 5200);
            FadeOut(s, 0.012f);
            return s;
        },
        ["MG_SlugGun"] = () =>
        {
            // After the driven body, two short events follow at 0.38 s and 0.5 s, each a bright
            // noise burst with a fast-decaying Ring; they are added after Drive and stay
            // unsaturated.
            var s = Buf(1.2f);
            Noise(s, 0, 0.020f, 0.9f, 150, 10000, 1500, 29);
            Kick(s, 0, 0.85f, 1.2f, 125, 30, 13, 4.8f);
            Noise(s, 0.004f, 0.75f, 0.85f, 6, 850, 35, 30);
            Drive(s, 2.6f);
            Noise(s, 0.38f, 0.03f, 0.35f, 150, 7500, 1500, 31);
            Ring(s, 0.38f, 0.06f, 0.16f, new[] { 2310f, 3570f, 5090f }, 75f);
            Noise(s, 0.385f, 0.11f, 0.06f, 12, 2600f, 400f, 32);
            Noise(s, 0.5f, 0.03f, 0.4f, 150f, 7e3f, 1200f, 33);
            Ring(s, 0.5f, 0.07f, 0.18f, new[] { 1910f, 2950f, 4330f }, 65f);
            FadeOut(s, 0.08f);
            return s;
        },
        ["MG_Thunderclap"] = () =>  // lightning + thunder
        {
            // Two Rumble layers with different bands, gust rates and seeds overlap through almost
            // the whole 1.8 s. The second Crackle scatters about 60 pops a second over them before
            // Drive saturates everything.
            var s = Buf(1.8f);
            NWave(s, 0, 0.0007f, 1f);
            Noise(s, 0, 0.012f, 0.9f, 280, 16000, 4000, 34);
            Crackle(s, 0, 0.20f, 1100, 0.75f, 14, 35);
            Tone(s, 0, 0.07f, 0.22f, 2600, 700, 30, false, true, 0);
            Kick(s, 0.010f, 1.3f, 0.95f, 95, 26, 3.5f, 2.6f);
            Rumble(s, 0.015f, 1.75f, 1.0f, 0.05f, 2.1f, 420, 25, 7.0f, 0.75f, 36);
            Rumble(s, 0.040f, 1.7f, 0.7f, 0.12f, 1.7f, 150, 20, 3.5f, 0.60f, 37);
            Crackle(s, 0.15f, 0.9f, 60, 0.25f, 3, 38);
            Drive(s, 2.8f);
            FadeOut(s, 0.25f);
            return s;
        },
        ["MG_Featherweight"] = () =>
        {
            // This is the only recipe without Drive. The square Tone runs an octave below the main
            // sine sweep: 1250 to 215 Hz against 2500 to 430 Hz.
            var s = Buf(0.17f);
            Noise(s, 0, 0.006f, 0.3f, 400, 12000, 4000, 39);
            Tone(s, 0, 0.15f, 0.6f, 2500f, 430f, 17f);
            Tone(s, 0, 0.12f, 0.12f, 1250f, 215f, 22f, true);
            Tone(s, 0, 0.07f, 0.14f, 5200f, 7600f, 38f);
            Ring(s, 0, 0.12f, 0.10f, new[] { 6230f, 7910f, 9420f }, 32f);
            FadeOut(s, 0.015f);
            return s;
        },
        ["MG_RailLance"] = () =>
        {
            // The 70 ms rising Tone has decay 0, so it holds full level until its release, and the
            // main layers all start as it ends at 0.07 s.
            var s = Buf(1.4f);
            Tone(s, 0, 0.07f, 0.30f, 900f, 3600f, 0f);
            Tone(s, 0.07f, 1.1f, 0.55f, 3200f, 110f, 4f, false, true, 55f);
            Noise(s, 0.07f, 0.40f, 0.55f, 18f, 9000f, 1500f, 13);
            Crackle(s, 0.07f, 0.45f, 220f, 0.45f, 6f, 14);
            Tone(s, 0.07f, 0.8f, 0.8f, 75f, 38f, 6f);
            Drive(s, 1.8f);
            Echo(s, 0.09f, 0.3f, 3);
            return s;
        },
        ["MG_Longshot"] = () =>
        {
            // Tail runs after Drive but before the noise-and-Ring events at 0.72 s and 0.86 s, so
            // those events are not repeated by the tail.
            var s = Buf(1.8f);
            NWave(s, 0, 0.0011f, 1f);
            Noise(s, 0, 0.03f, 1f, 130, 17000, 3500, 40);
            Noise(s, 0.001f, 0.18f, 0.6f, 22, 6000, 900, 41);
            Kick(s, 0, 1.0f, 1.25f, 150, 28, 16, 4f);
            Noise(s, 0.003f, 1.0f, 0.9f, 5, 1200, 35, 42);
            Rumble(s, 0.02f, 1.0f, 0.4f, 0.03f, 3.2f, 300, 25, 6f, 0.5f, 43);
            Drive(s, 2.4f);
            Tail(s, 0.34f, 0.42f, 1600);
            Noise(s, 0.72f, 0.025f, 0.30f, 180, 8000, 1800f, 44);
            Ring(s, 0.72f, 0.06f, 0.16f, new[] { 2710f, 3960f, 5480f }, 70f);
            Noise(s, 0.725f, 0.08f, 0.05f, 25, 3000f, 500f, 45);
            Noise(s, 0.86f, 0.025f, 0.34f, 180, 8500f, 2000f, 46);
            Ring(s, 0.86f, 0.07f, 0.18f, new[] { 2240f, 3380f, 4870f }, 60f);
            FadeOut(s, 0.25f);
            return s;
        },
        ["MG_Viper"] = () =>
        {
            var s = Buf(0.11f);
            NWave(s, 0, 0.0006f, 0.5f);
            Noise(s, 0, 0.05f, 0.75f, 75, 9500, 3200, 47);
            Noise(s, 0.026f, 0.02f, 0.3f, 220, 11000f, 5000f, 48);
            Kick(s, 0, 0.08f, 0.5f, 330, 110, 55, 40);
            Tone(s, 0, 0.06f, 0.15f, 1400f, 600f, 50f);
            Drive(s, 1.5f);
            LowPass(s, 9000f);
            FadeOut(s, 0.015f);
            return s;
        },
        ["MG_Ghost"] = () =>
        {
            // LowPass at 3500 Hz darkens the driven layers. The two noise layers and the Ring
            // added after it keep their highs.
            var s = Buf(0.30f);
            Kick(s, 0, 0.12f, 0.7f, 260f, 90f, 40f, 30f);
            Noise(s, 0, 0.06f, 0.8f, 60, 2200f, 180f, 49);
            Tone(s, 0, 0.07f, 0.18f, 1100f, 380f, 35f);
            Noise(s, 0.002f, 0.18f, 0.35f, 18, 5000f, 900f, 50);
            Drive(s, 1.3f);
            LowPass(s, 3500f);
            Noise(s, 0.004f, 0.20f, 0.12f, 14, 9000f, 3000f, 51);
            Noise(s, 0.045f, 0.006f, 0.10f, 600f, 10000f, 3000f, 52);
            Ring(s, 0.045f, 0.03f, 0.08f, new[] { 3620f, 5170f, 6890f }, 120f);
            FadeOut(s, 0.06f);
            return s;
        },
        ["MG_Breacher"] = () =>
        {
            // Drive 3.2 is the strongest in the table. The short bursts at 0.12 s and 0.155 s come
            // after it and stay unsaturated.
            var s = Buf(0.42f);
            NWave(s, 0, 0.001f, 0.8f);
            Noise(s, 0, 0.025f, 0.9f, 120, 11000f, 1800f, 53);
            Kick(s, 0, 0.35f, 1.1f, 150, 42f, 20f, 9f);
            Noise(s, 0.002f, 0.32f, 0.85f, 11, 1500, 60f, 54);
            Noise(s, 0, 0.18f, 0.6f, 20, 3800, 800, 55);
            Crackle(s, 0, 0.08f, 500, 0.25f, 25, 56);
            Drive(s, 3.2f);
            Noise(s, 0.12f, 0.02f, 0.4f, 220f, 8e3f, 1800f, 57);
            Ring(s, 0.12f, 0.05f, 0.2f, new[] { 2050f, 3170f, 4620f }, 80f);
            Noise(s, 0.155f, 0.015f, 0.3f, 260, 9000f, 2200f, 58);
            FadeOut(s, 0.06f);
            return s;
        },
        ["MG_Pulsar"] = () =>
        {
            var s = Buf(0.13f);
            NWave(s, 0, 0.0005f, 0.5f);
            Fm(s, 0, 0.12f, 0.6f, 3400f, 320f, 1.41f, 4.5f, 25f, 22f);
            Tone(s, 0, 0.11f, 0.35f, 2600f, 240f, 20f, false, true, 90f);
            Crackle(s, 0.01f, 0.1f, 900, 0.2f, 25, 59);
            Drive(s, 2.2f);
            Ring(s, 0, 0.07f, 0.09f, new[] { 7300f, 9850f, 11900f }, 45f);
            Tone(s, 0, 0.05f, 0.07f, 8800f, 6200f, 50f);
            FadeOut(s, 0.015f);
            return s;
        },
        ["MG_Doombringer"] = () =>
        {
            // Two Kick layers start together, sweeping 140 to 45 Hz and 75 to 38 Hz.
            var s = Buf(0.155f);
            NWave(s, 0, 0.0012f, 0.8f);
            Noise(s, 0, 0.018f, 0.7f, 170, 7000f, 1200f, 60);
            Kick(s, 0, 0.15f, 1.3f, 140, 45f, 38f, 16f);
            Kick(s, 0, 0.15f, 0.5f, 75f, 38f, 20f, 14f);
            Noise(s, 0, 0.14f, 0.7f, 22, 900f, 50f, 61);
            Noise(s, 0.003f, 0.10f, 0.4f, 35, 3200f, 700f, 62);
            Crackle(s, 0, 0.06f, 700, 0.30f, 30f, 63);
            Drive(s, 3f);
            LowPass(s, 7000f);
            FadeOut(s, 0.03f);
            return s;
        },
        ["MG_Stinger"] = () =>
        {
            var s = Buf(0.27f);
            NWave(s, 0, 0.0007f, 0.9f);
            Noise(s, 0, 0.012f, 0.9f, 260, 16000, 4200f, 64);
            Tone(s, 0, 0.05f, 0.2f, 6000, 1500, 45);
            Noise(s, 0.001f, 0.09f, 0.45f, 45, 6000f, 900f, 65);
            Kick(s, 0, 0.10f, 0.45f, 260, 80f, 50f, 28f);
            // Wasp peaks at 1900 Hz 30% into its 0.22 s, about 70 ms into the buffer, with a 170
            // Hz wing wobble.
            Wasp(s, 0.004f, 0.22f, 0.32f, 700, 1900f, 170f);
            Drive(s, 1.9f);
            FadeOut(s, 0.03f);
            return s;
        },
        ["MG_Mortar"] = () =>
        {
            // Rumble, the long noise with decay 2.1 and the Crackle all come after Drive, and the
            // closing LowPass at 9000 Hz covers every layer.
            var s = Buf(1.1f);
            NWave(s, 0, 0.0015f, 0.6f);
            Noise(s, 0, 0.03f, 0.6f, 90, 5000f, 500f, 66);
            Ring(s, 0f, 0.3f, 0.55f, new[] { 196f, 590f, 985f, 1385f }, 14f);
            Kick(s, 0f, 0.7f, 1.25f, 120f, 34f, 11f, 5.5f);
            Noise(s, 0.002f, 0.5f, 0.75f, 7, 700, 40, 67);
            Swish(s, 0.01f, 0.4f, 0.55f, 260, 1900, 0.35f, 0.55f, 68);
            Drive(s, 2.3f);
            Rumble(s, 0.05f, 1.0f, 0.35f, 0.06f, 2.6f, 900, 90, 18.0f, 0.5f, 69);
            Noise(s, 0.04f, 1.05f, 0.6f, 2.1f, 9500, 2600, 70);
            Crackle(s, 0.06f, 0.75f, 250, 0.12f, 4, 71);
            LowPass(s, 9000);
            FadeOut(s, 0.25f);
            return s;
        },
        ["MG_Cleaver"] = () =>
        {
            // There is no NWave here; the clip opens with two Swish sweeps. The five-partial Ring
            // at 85 ms and the layers after it skip Drive.
            var s = Buf(0.45f);
            Swish(s, 0f, 0.30f, 0.9f, 500f, 4800f, 0.42f, 0.35f, 72);
            Swish(s, 0.020f, 0.24f, 0.35f, 1400f, 9000f, 0.45f, 0.6f, 73);
            Tone(s, 0, 0.34f, 0.32f, 150, 95, 6f, false, true, 34f);
            Fm(s, 0, 0.30f, 0.20f, 300, 190f, 2.5f, 2.2f, 7, 7f);
            Drive(s, 1.7f);
            Ring(s, 0.085f, 0.36f, 0.32f, new[] { 3150f, 4720f, 6380f, 8110f, 10240f }, 6f);
            Tone(s, 0.085f, 0.30f, 0.07f, 5200, 4650f, 9f);
            Noise(s, 0.085f, 0.18f, 0.22f, 22, 14000f, 5500f, 74);
            FadeOut(s, 0.08f);
            return s;
        },
        ["MG_Gravhammer"] = () =>
        {
            // The second Warp starts at about twice the first one's pitch, 383 against 190 Hz,
            // with its own wobble. Crackle, Rumble and the late noise are added after Drive 3.
            var s = Buf(1.6f);
            NWave(s, 0, 0.0018f, 1f);
            Noise(s, 0, 0.04f, 0.95f, 75, 9000, 900, 75);
            Crackle(s, 0, 0.09f, 1600, 0.6f, 30, 76);
            Kick(s, 0, 1.4f, 1.3f, 110, 24, 9f, 2.6f);
            Noise(s, 0.003f, 0.9f, 0.85f, 4.5f, 600, 28f, 77);
            Warp(s, 0.010f, 1.35f, 0.75f, 190, 32f, 13f, 2.5f, 0.55f);
            Warp(s, 0.010f, 1.2f, 0.3f, 383f, 66f, 9.5f, 2f, 0.6f);
            Noise(s, 0.004f, 0.3f, 0.5f, 12, 3000, 400, 78);
            Drive(s, 3f);
            Crackle(s, 0.050f, 1.1f, 160, 0.35f, 2.4f, 79);
            Rumble(s, 0.030f, 1.5f, 0.55f, 0.05f, 2.3f, 260, 22f, 6f, 0.6f, 80);
            Noise(s, 0.10f, 0.8f, 0.12f, 4, 7000f, 2000f, 81);
            FadeOut(s, 0.30f);
            return s;
        },
    };
}
