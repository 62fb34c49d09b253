/*
 * Builds every sound the game uses as raw float sample arrays, synthesized in code. MakeData
 * layers noise, pitched tones and FM bells into a mono effect. MusicData and AmbienceData fill
 * interleaved stereo loops, and their voice helpers wrap write positions modulo the frame count so
 * that notes running past the end continue at the start. Each builder normalizes its result to a
 * 0.9 peak. Clip wraps any of these arrays in an AudioClip, and its stereo flag must match the
 * array's layout. All randomness comes from one shared seeded generator, so the result depends on
 * the order in which the builders are called.
 */
using System;
using UnityEngine;

namespace Talsaro
{
    // Everything the game plays is synthesized here at startup from a few oscillators,
    // noise and simple effects. Keeping the sound local to the project avoids shipping
    // binary audio assets for an early prototype.
    public static class Synth
    {
        /// <summary>
        /// Sample rate used for every buffer length, time step and AudioClip here; changing it
        /// rescales all frame counts but not the durations in seconds.
        /// </summary>
        public const int SR = 44100;
        /// <summary>
        /// Shared by Rand, PadChord, the step_glass pitch and the melody choices; seed 7 makes the
        /// whole sequence repeatable, so inserting or reordering any draw changes every later
        /// sound.
        /// </summary>
        static System.Random rng = new System.Random(7);
        const float TAU = Mathf.PI * 2f;

        /// <summary>
        /// Maps NextDouble's [0, 1) onto [-1, 1), the white-noise sample used by every noise
        /// source.
        /// </summary>
        static float Rand() => (float)rng.NextDouble() * 2f - 1f;

        /// <summary>
        /// Normalizes in place, then hands the array to Unity; for stereo the sample count passed
        /// is frames, so data holding 88200 interleaved floats becomes a 44100-frame, one-second
        /// clip.
        /// </summary>
        public static AudioClip Clip(string name, float[] data, bool stereo = false)
        {
            Normalize(data, 0.9f);
            // Streaming is off, so the clip holds all samples in memory and SetData can fill it
            // from offset 0.
            var clip = AudioClip.Create(name, stereo ? data.Length / 2 : data.Length, stereo ? 2 : 1, SR, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals peak; a peak of 0.3 with target
        /// 0.9 gives gain 3.
        /// </summary>
        static void Normalize(float[] d, float peak)
        {
            float m = 0f;
            for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            // A silent or near-silent buffer is left untouched rather than divided by a tiny
            // maximum, which keeps an empty music layer at zero.
            if (m < 1e-5f) return;
            float g = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        /// <summary>
        /// Truncates to whole samples: 0.15 s gives 6615 samples.
        /// </summary>
        static float[] Buf(float sec) => new float[(int)(sec * SR)];

        // --- primitives ---
        static void Noise(float[] d, float vol, float attack, float decay, float lp = 1f, float hp = 0f, float start = 0f)
        {
            // s is the low-pass state, prev the previous low-pass output and hps the high-pass
            // state; all start at zero for each call.
            float s = 0f, prev = 0f, hps = 0f;
            // Samples before start are never touched, so a delayed layer adds onto whatever is
            // already there.
            int s0 = (int)(start * SR);
            for (int i = s0; i < d.Length; i++)
            {
                float t = (i - s0) / (float)SR;
                // Linear rise over attack seconds, then exponential decay with time constant
                // decay.
                float env = t < attack ? t / attack : Mathf.Exp(-(t - attack) / decay);
                // exp(-7.6) is about 0.0005, so the loop stops roughly 7.6 decay times after the
                // attack and skips the rest of the buffer.
                if (env < 0.0005f && t > attack) break;
                float x = Rand();
                // lp is the smoothing coefficient: 1 passes white noise unchanged, and small
                // values such as 0.03 leave only a low rumble.
                s += (x - s) * lp;                 // one pole low pass
                // A one-pole high pass of the low-passed signal; with hp at 0 the high pass is
                // skipped and hps is just s.
                hps = hp > 0f ? hp * (hps + s - prev) : s;
                prev = s;
                d[i] += hps * env * vol;
            }
        }

        /// <summary>
        /// Adds an enveloped oscillator whose pitch starts at f0 and moves exponentially to f1;
        /// wave 0 is sine, 1 saw, 2 square, 3 triangle.
        /// </summary>
        static void Tone(float[] d, float f0, float f1, float vol, float attack, float decay, float start = 0f, int wave = 0)
        {
            int s0 = (int)(start * SR);
            float ph = 0f;
            for (int i = s0; i < d.Length; i++)
            {
                float t = (i - s0) / (float)SR;
                float env = t < attack ? t / attack : Mathf.Exp(-(t - attack) / decay);
                if (env < 0.0005f && t > attack) break;
                // exp(-18t) falls from 1 to about 0.17 after 0.1 s, so most of the glide from f0
                // to f1 happens in the first 100 ms.
                float f = Mathf.Lerp(f1, f0, Mathf.Exp(-t * 18f));
                ph += f / SR;
                // ph accumulates cycles, so frequency changes never jump the phase; the saw and
                // triangle fold the fractional part around zero.
                float v = wave switch
                {
                    1 => 2f * (ph - Mathf.Floor(ph + 0.5f)),        // saw
                    2 => Mathf.Sign(Mathf.Sin(TAU * ph)) * 0.6f,    // square
                    3 => 2f * Mathf.Abs(2f * (ph - Mathf.Floor(ph + 0.5f))) - 1f, // triangle
                    _ => Mathf.Sin(TAU * ph)
                };
                d[i] += v * env * vol;
            }
        }

        // FM bell, the workhorse of warm percussive sounds
        static void Bell(float[] d, float f, float vol, float decay, float start = 0f,
                         float ratio = 3.5f, float index = 2.5f, int stride = 1, int chan = 0)
        {
            // In an interleaved buffer, start counts in frames, because i indexes frames when
            // stride is above 1.
            int s0 = (int)(start * SR);
            for (int i = s0; i < d.Length / stride; i++)
            {
                float t = (i - s0) / (float)SR;
                // The attack is a 2.5 ms linear ramp (t times 400 reaches 1 at 0.0025 s),
                // multiplied by an exponential decay.
                float env = Mathf.Exp(-t / decay) * Mathf.Min(1f, t * 400f);
                // The 2.5 ms attack starts at zero, so only the tail ends the bell.
                if (env < 0.0005f && t > 0.0025f) break;
                // The modulation index decays 2.5 times faster than the amplitude, so the bell
                // starts bright and metallic and settles toward a pure sine.
                float I = index * Mathf.Exp(-t / (decay * 0.4f));
                // Phase is computed from t directly, which is time since this bell's start; ratio
                // sets the modulator frequency relative to f.
                float carrier = Mathf.Sin(TAU * f * t + I * Mathf.Sin(TAU * f * ratio * t));
                // stride and chan select one channel of an interleaved buffer; with the defaults
                // it writes mono sample i.
                d[i * stride + chan] += carrier * env * vol;
            }
        }

        /// <summary>
        /// One-pole low pass applied in place over the whole buffer; a is the coefficient, where 1
        /// leaves the signal unchanged.
        /// </summary>
        static void LowPass(float[] d, float a)
        {
            float s = 0f;
            for (int i = 0; i < d.Length; i++) { s += (d[i] - s) * a; d[i] = s; }
        }

        /// <summary>
        /// tanh soft clipping. Because the caller normalizes afterward, drive changes the tone and
        /// density, not the final level.
        /// </summary>
        static void Saturate(float[] d, float drive)
        {
            for (int i = 0; i < d.Length; i++) d[i] = (float)Math.Tanh(d[i] * drive);
        }

        /// <summary>
        /// Feedback comb in place: each sample adds fb times the sample delay seconds earlier.
        /// </summary>
        static void Echo(float[] d, float delay, float fb, int taps = 3)
        {
            int n = (int)(delay * SR);
            // d[i - n] already contains its own echo, so repeats keep going, each fb times the
            // last.
            for (int i = n; i < d.Length; i++) d[i] += d[i - n] * fb;
        }

        // --- the sounds ---
        public static float[] MakeData(string id)
        {
            float[] d;
            // Each case allocates its own buffer and sums layers into it; an unknown id falls
            // through to the short default beep.
            switch (id)
            {
                case "revolver":
                    d = Buf(1.4f);
                    Noise(d, 1f, 0.0005f, 0.035f, 0.9f);                 // crack
                    Noise(d, 0.6f, 0.001f, 0.12f, 0.12f);                // body
                    Tone(d, 70f, 160f, 0.9f, 0.001f, 0.12f);             // thump
                    Bell(d, 1318.5f, 0.28f, 0.55f, 0.004f, 2.76f, 1.6f); // metallic ring
                    Bell(d, 659.3f, 0.12f, 0.8f, 0.004f, 3.5f, 1.2f);
                    // Saturation runs after all layers so the crack, thump and ring clip together.
                    Saturate(d, 1.6f);
                    break;
                case "shotgun":
                    d = Buf(1.6f);
                    Noise(d, 1f, 0.001f, 0.09f, 0.7f);
                    Noise(d, 0.9f, 0.002f, 0.3f, 0.06f);
                    Tone(d, 45f, 120f, 1f, 0.001f, 0.22f);
                    Bell(d, 196f, 0.22f, 0.9f, 0.01f, 1.41f, 3f);
                    // second smaller report
                    Noise(d, 0.25f, 0.05f, 0.4f, 0.03f, 0f, 0.05f);
                    Saturate(d, 2.2f);
                    break;
                case "rifle":
                    d = Buf(0.7f);
                    Noise(d, 1f, 0.0003f, 0.02f, 1f);
                    Noise(d, 0.4f, 0.001f, 0.07f, 0.2f);
                    Tone(d, 95f, 220f, 0.7f, 0.001f, 0.06f);
                    Bell(d, 987.8f, 0.14f, 0.25f, 0.002f, 2f, 1f);
                    Saturate(d, 1.8f);
                    break;
                case "heavy":
                    d = Buf(1.8f);
                    Tone(d, 40f, 90f, 1f, 0.002f, 0.4f, 0f, 1);
                    Noise(d, 0.8f, 0.002f, 0.4f, 0.1f);
                    Bell(d, 110f, 0.3f, 1.2f, 0f, 1.5f, 4f);
                    Saturate(d, 2.5f);
                    break;
                case "dry":
                    d = Buf(0.15f);
                    Noise(d, 0.6f, 0.0005f, 0.01f, 0.8f, 0.9f);
                    Tone(d, 1800f, 1800f, 0.3f, 0.0005f, 0.01f);
                    break;
                case "reload":
                    d = Buf(0.9f);
                    Noise(d, 0.6f, 0.0005f, 0.012f, 0.9f, 0.9f, 0.05f);
                    Tone(d, 2400f, 2400f, 0.2f, 0.0005f, 0.01f, 0.05f);
                    Noise(d, 0.5f, 0.0005f, 0.02f, 0.6f, 0.85f, 0.45f);
                    Noise(d, 0.8f, 0.0005f, 0.015f, 0.9f, 0.9f, 0.75f);
                    Bell(d, 2093f, 0.08f, 0.15f, 0.75f, 3.5f, 2.5f);
                    break;
                case "swing":
                    d = Buf(0.35f);
                    {
                        float prev = 0f;
                        for (int i = 0; i < d.Length; i++)
                        {
                            float t = i / (float)SR;
                            // Half a sine over 0.3 s; Clamp01 holds the phase at pi afterward, so
                            // the last 0.05 s of the 0.35 s buffer is silent.
                            float env = Mathf.Sin(Mathf.Clamp01(t / 0.3f) * Mathf.PI);
                            float x = Rand();
                            // low pass whose cutoff opens as the swing goes on
                            float lp = Mathf.Lerp(0.02f, 0.25f, t / 0.3f);
                            prev += (x - prev) * lp;
                            d[i] = prev * env;
                        }
                    }
                    break;
                case "slash":
                    d = Buf(0.6f);
                    Noise(d, 0.9f, 0.001f, 0.05f, 0.5f);
                    Tone(d, 90f, 180f, 0.8f, 0.001f, 0.08f);
                    Bell(d, 1567.98f, 0.18f, 0.3f, 0.003f, 1.5f, 2f);
                    Saturate(d, 1.5f);
                    break;
                case "parry":
                    d = Buf(1.8f);
                    Bell(d, 1760f, 0.6f, 0.9f, 0f, 2.4f, 3f);
                    Bell(d, 2637f, 0.35f, 0.7f, 0.002f, 1.5f, 2f);
                    Noise(d, 0.5f, 0.0005f, 0.02f, 0.9f, 0.9f);
                    break;
                case "lumen":
                    // the fluid magic: a rising cascade of high bell notes
                    d = Buf(1.4f);
                    {
                        var steps = new (float, float)[] { (880f, 0f), (1108.7f, .04f), (1318.5f, .08f), (1760f, .12f) };
                        foreach (var (f, st) in steps) Bell(d, f, 0.3f, 0.7f, st, 2f, 1.2f);
                        // Starts at the same time as the first bell and uses a 0.05 s attack,
                        // giving an airy swell under the cascade.
                        Noise(d, 0.15f, 0.05f, 0.3f, 0.4f, 0.95f);
                    }
                    break;
                case "tide":
                    // ascending swell: bass hit then a rising wash
                    d = Buf(1.8f);
                    Tone(d, 38f, 70f, 1f, 0.08f, 0.6f);
                    Noise(d, 0.6f, 0.15f, 0.6f, 0.03f);
                    // Ten short blips start every 80 ms from 0.2 s to 0.92 s, each starting 37 Hz
                    // higher and settling 60 Hz higher than the previous one.
                    for (int n = 0; n < 10; n++)
                        Tone(d, 300 + n * 37, 600 + n * 60, 0.08f, 0.002f, 0.05f, 0.2f + n * 0.08f);
                    Saturate(d, 1.4f);
                    break;
                case "tense":
                    // toggling into follow mode: a couple of ticks and a quiet chord
                    d = Buf(1.6f);
                    // Eight ticks 0.12 s apart, from 0 to 0.84 s.
                    for (int n = 0; n < 8; n++) Noise(d, 0.4f, 0.0005f, 0.008f, 0.9f, 0.9f, n * 0.12f);
                    Bell(d, 523.25f, 0.4f, 1.2f, 0f, 0.5f, 3f);
                    Bell(d, 784f, 0.25f, 1f, 0.2f, 0.5f, 3f);
                    break;
                case "harmonic":
                    // archivist's breath: many detuned partials and a low exhale
                    d = Buf(2.2f);
                    var parts = new float[] { 587.3f, 880f, 1174.7f, 1396.9f };
                    foreach (var p in parts) Bell(d, p, 0.25f, 1.1f, 0f, 2.7f, 2.2f);
                    Tone(d, 50f, 140f, 0.9f, 0.001f, 0.25f);
                    Noise(d, 0.6f, 0.001f, 0.15f, 0.3f);
                    Saturate(d, 1.3f);
                    break;
                case "hit":
                    d = Buf(0.18f);
                    Tone(d, 2200f, 2600f, 0.5f, 0.0005f, 0.03f, 0f, 3);
                    Noise(d, 0.3f, 0.0005f, 0.015f, 0.9f, 0.9f);
                    break;
                case "crit":
                    d = Buf(0.5f);
                    Bell(d, 2349f, 0.5f, 0.25f, 0f, 2f, 1f);
                    Tone(d, 3000f, 3600f, 0.4f, 0.0005f, 0.04f, 0f, 3);
                    break;
                case "kill":
                    d = Buf(1.2f);
                    Bell(d, 1174.7f, 0.4f, 0.6f, 0f, 3f, 1.5f);
                    Bell(d, 1760f, 0.3f, 0.5f, 0.05f, 3f, 1.5f);
                    Noise(d, 0.4f, 0.001f, 0.08f, 0.5f);
                    break;
                case "flesh":
                    d = Buf(0.3f);
                    Noise(d, 0.8f, 0.001f, 0.05f, 0.25f);
                    Tone(d, 120f, 200f, 0.6f, 0.001f, 0.06f);
                    break;
                case "porcelain":
                    d = Buf(0.5f);
                    Noise(d, 0.6f, 0.0005f, 0.03f, 0.9f, 0.7f);
                    // Five bells from 2000 to 4844 Hz in 711 Hz steps, each starting 10 ms later
                    // and ringing 20 ms longer than the previous one.
                    for (int n = 0; n < 5; n++)
                        Bell(d, 2000 + n * 711, 0.12f, 0.08f + n * 0.02f, n * 0.01f, 1.7f, 0.5f);
                    break;
                case "metal":
                    d = Buf(0.8f);
                    Noise(d, 0.6f, 0.0005f, 0.03f, 0.7f);
                    Bell(d, 420f, 0.4f, 0.4f, 0f, 2.31f, 4f);
                    Bell(d, 1130f, 0.25f, 0.25f, 0f, 1.73f, 3f);
                    break;
                case "hurt":
                    d = Buf(0.5f);
                    Tone(d, 70f, 140f, 0.9f, 0.002f, 0.12f);
                    Noise(d, 0.6f, 0.002f, 0.1f, 0.1f);
                    // Filters the whole mix, dulling the noise layer as well as the tone.
                    LowPass(d, 0.3f);
                    break;
                case "death":
                    d = Buf(3f);
                    Tone(d, 110f, 440f, 0.6f, 0.01f, 1.2f, 0f, 3);
                    Bell(d, 220f, 0.4f, 2.2f, 0.2f, 1.5f, 2f);
                    Noise(d, 0.3f, 0.3f, 1.2f, 0.02f);
                    break;
                case "dash":
                    d = Buf(0.4f);
                    {
                        float prev = 0f;
                        // Noise is low-passed with a coefficient that closes from 0.4 to 0.05 by
                        // one third of a second, under a 5 ms attack and fast decay.
                        for (int i = 0; i < d.Length; i++)
                        {
                            float t = i / (float)SR;
                            float env = Mathf.Exp(-t * 9f) * Mathf.Min(1f, t * 200f);
                            prev += (Rand() - prev) * Mathf.Lerp(0.4f, 0.05f, t * 3f);
                            d[i] = prev * env;
                        }
                        // Added after the loop, because the loop assigns samples and would erase
                        // anything layered earlier.
                        Bell(d, 880f, 0.08f, 0.15f, 0f, 0.5f, 3f);
                    }
                    break;
                case "jump":
                    d = Buf(0.3f);
                    Tone(d, 300f, 180f, 0.2f, 0.005f, 0.06f, 0f, 3);
                    Noise(d, 0.25f, 0.005f, 0.05f, 0.2f);
                    break;
                case "step":
                    d = Buf(0.12f);
                    Noise(d, 0.5f, 0.001f, 0.025f, 0.15f);
                    Tone(d, 90f, 120f, 0.25f, 0.001f, 0.03f);
                    break;
                case "step_glass":
                    d = Buf(0.2f);
                    Noise(d, 0.35f, 0.001f, 0.02f, 0.5f, 0.6f);
                    // The pitch is drawn when the data is built, so each MakeData call gives a
                    // different pitch while a clip made once keeps one.
                    Bell(d, 3200f + (float)rng.NextDouble() * 900f, 0.05f, 0.05f, 0f, 1.3f, 0.5f);
                    break;
                case "pickup":
                    d = Buf(0.9f);
                    Bell(d, 1318.5f, 0.3f, 0.3f, 0f, 2f, 1f);
                    Bell(d, 1760f, 0.3f, 0.35f, 0.07f, 2f, 1f);
                    Bell(d, 2637f, 0.25f, 0.4f, 0.14f, 2f, 1f);
                    break;
                case "rare":
                    d = Buf(2.5f);
                    {
                        var notes = new (float, float)[] { (587.3f, 0f), (740f, .1f), (880f, .2f), (1174.7f, .3f), (1480f, .4f) };
                        foreach (var (f, st) in notes) Bell(d, f, 0.25f, 1.2f, st, 2f, 1.4f);
                    }
                    break;
                case "levelup":
                    d = Buf(3f);
                    {
                        var notes = new (float, float)[] { (293.7f, 0f), (440f, 0f), (587.3f, .15f), (740f, .3f), (880f, .45f), (1174.7f, .6f) };
                        // Each note gets a bell plus a quiet sustained saw at the same pitch; the
                        // first two notes sound together as an opening fifth.
                        foreach (var (f, st) in notes) { Bell(d, f, 0.25f, 1.6f, st, 1f, 0.8f); Tone(d, f, f, 0.08f, 0.2f, 1.4f, st, 1); }
                        LowPass(d, 0.4f);
                    }
                    break;
                case "click":
                    d = Buf(0.08f);
                    Tone(d, 1400f, 1400f, 0.4f, 0.0005f, 0.012f, 0f, 3);
                    break;
                case "hover":
                    d = Buf(0.1f);
                    Tone(d, 2200f, 2200f, 0.15f, 0.001f, 0.02f, 0f, 0);
                    break;
                case "open":
                    d = Buf(1.5f);
                    Noise(d, 0.3f, 0.05f, 0.25f, 0.08f);
                    Tone(d, 80f, 60f, 0.4f, 0.05f, 0.3f, 0f, 1);
                    {
                        var notes = new (float, float)[] { (880f, .3f), (1108.7f, .4f), (1318.5f, .5f) };
                        foreach (var (f, st) in notes) Bell(d, f, 0.2f, 0.6f, st, 3.5f, 2.5f);
                        LowPass(d, 0.5f);
                    }
                    break;
                case "door":
                    d = Buf(2.2f);
                    Tone(d, 45f, 55f, 0.7f, 0.2f, 0.8f, 0f, 1);
                    Noise(d, 0.5f, 0.3f, 0.9f, 0.02f);
                    Bell(d, 146.8f, 0.3f, 1.4f, 0.1f, 1.41f, 3f);
                    LowPass(d, 0.3f);
                    break;
                case "bell_toll":
                    d = Buf(3f);
                    Bell(d, 196f, 0.6f, 1.8f, 0f, 2.76f, 3.5f);
                    Bell(d, 392.5f, 0.3f, 1.2f, 0f, 3.1f, 2f);
                    break;
                case "hymnlock":
                    d = Buf(2f);
                    Bell(d, 659.3f, 0.6f, 1.4f, 0f, 2f, 1.5f);
                    break;
                case "shriek":
                    d = Buf(0.8f);
                    {
                        float ph = 0f;
                        for (int i = 0; i < d.Length; i++)
                        {
                            float t = i / (float)SR;
                            // The pitch wobbles by plus or minus 500 Hz at 30 radians per second
                            // around a centre that falls 600 Hz per second, from 900 Hz to 420 Hz
                            // by 0.8 s.
                            float f = 900f + 500f * Mathf.Sin(t * 30f) - t * 600f;
                            ph += f / SR;
                            // Rises over 1/30 s, then decays with a quarter-second time constant.
                            float env = Mathf.Min(1f, t * 30f) * Mathf.Exp(-t * 4f);
                            d[i] = (Mathf.Sin(TAU * ph) * 0.5f + Rand() * 0.5f) * env;
                        }
                        LowPass(d, 0.35f);
                    }
                    break;
                case "templar":
                    d = Buf(1f);
                    Bell(d, 98f, 0.6f, 0.6f, 0f, 2.31f, 5f);
                    Noise(d, 0.6f, 0.001f, 0.08f, 0.3f);
                    Tone(d, 50f, 90f, 0.6f, 0.002f, 0.2f);
                    Saturate(d, 2f);
                    break;
                case "organ":
                    d = Buf(4f);
                    {
                        var roots = new float[] { 73.4f, 110f, 146.8f, 174.6f, 220f };
                        foreach (var r in roots)
                        {
                            // Six harmonics per root at amplitude 0.12 divided by the harmonic
                            // number; five roots make 30 saw-free sine tones.
                            for (int h = 1; h <= 6; h++)
                                Tone(d, r * h, r * h, 0.12f / h, 0.4f, 2.4f);
                        }
                        Noise(d, 0.08f, 0.4f, 2f, 0.05f);
                        LowPass(d, 0.35f);
                    }
                    break;
                case "boss_roar":
                    d = Buf(3f);
                    {
                        var roots = new float[] { 55f, 82.4f, 110f, 116.5f };
                        foreach (var r in roots)
                            for (int h = 1; h <= 8; h++)
                                Tone(d, r * h * 1.01f, r * h, 0.15f / h, 0.1f, 1.2f, 0f, 1);
                        Noise(d, 0.5f, 0.1f, 1f, 0.04f);
                        Saturate(d, 2.2f);
                        LowPass(d, 0.25f);
                    }
                    break;
                case "enemy_shot":
                    d = Buf(0.8f);
                    Bell(d, 440f, 0.5f, 0.5f, 0f, 1.5f, 6f);
                    Tone(d, 800f, 1600f, 0.3f, 0.002f, 0.1f, 0f, 3);
                    break;
                case "explode":
                    d = Buf(2.2f);
                    Noise(d, 1f, 0.002f, 0.4f, 0.12f);
                    Tone(d, 40f, 120f, 1f, 0.001f, 0.5f);
                    Saturate(d, 2.5f);
                    break;
                case "toast":
                    d = Buf(0.6f);
                    Bell(d, 1174.7f, 0.3f, 0.35f, 0f, 2f, 0.7f);
                    Bell(d, 1568f, 0.25f, 0.35f, 0.08f, 2f, 0.7f);
                    break;
                case "quest":
                    d = Buf(2.6f);
                    {
                        var notes = new (float, float)[] { (587.3f, 0f), (880f, .18f), (1174.7f, .36f), (1108.7f, .6f), (1174.7f, .8f) };
                        foreach (var (f, st) in notes) Bell(d, f, 0.3f, 1f, st, 2f, 1f);
                    }
                    break;
                // Ids with no case produce a 0.1 s, 800 Hz beep.
                default:
                    d = Buf(0.1f);
                    Tone(d, 800f, 800f, 0.2f, 0.001f, 0.02f, 0f);
                    break;
            }
            // Normalizing here makes layer volumes relative; Clip normalizes again, which leaves
            // the 0.9 peak unchanged.
            Normalize(d, 0.9f);
            return d;
        }

        // --- music: an ambient modal loop rather than electronic dance ---
        // Minor-ish voicings with sparse plucks; only the combat layers add percussion.
        // The game is about calm dissolving into violence, and the score should feel
        // like that rather than like a shooter.
        static float N(int midi) => 440f * Mathf.Pow(2f, (midi - 69) / 12f);

        /// <summary>
        /// Adds a stereo pad: three saws per frequency at 0.996, 1 and 1.004 of the pitch, each
        /// low-passed by bright, panned left, centre and right.
        /// </summary>
        static void PadChord(float[] st, float[] freqs, float start, float dur, float vol, float bright)
        {
            int s0 = (int)(start * SR);
            int len = (int)(dur * SR);
            // Soft attack and a slow filtering, three detuned saws per note for warmth.
            foreach (float f in freqs)
            {
                for (int v = 0; v < 3; v++)
                {
                    // v = 0, 1, 2 gives detune factors 0.996, 1.0 and 1.004, about 7 cents apart.
                    float det = 1f + (v - 1) * 0.004f;
                    // A random start phase per voice keeps the three saws from starting in step;
                    // it also consumes values from the shared generator.
                    float ph = (float)rng.NextDouble();
                    float lp = 0f;
                    // Pans are -0.6, 0 and 0.6; with the gains below, -0.6 sends 0.8 of the level
                    // to the left and 0.2 to the right.
                    float pan = (v - 1) * 0.6f;
                    for (int i = 0; i < len; i++)
                    {
                        // Wraps into the loop, so a chord lasting past the end of the buffer
                        // finishes at its start.
                        int idx = (s0 + i) % (st.Length / 2);
                        float t = i / (float)SR;
                        // Fades in over 1.2 s and out over the last 1.5 s; a chord shorter than
                        // 2.7 s never reaches full level.
                        float env = Mathf.Clamp01(t / 1.2f) * Mathf.Clamp01((dur - t) / 1.5f);
                        ph += f * det / SR;
                        float saw = 2f * (ph - Mathf.Floor(ph + 0.5f));
                        lp += (saw - lp) * bright;
                        float x = lp * env * vol;
                        st[idx * 2] += x * (1f - pan) * 0.5f;
                        st[idx * 2 + 1] += x * (1f + pan) * 0.5f;
                    }
                }
            }
        }

        /// <summary>
        /// Sine kick lasting a third of a second, with pitch falling from 165 Hz toward 45 Hz,
        /// written equally to both channels.
        /// </summary>
        static void Kick(float[] st, float start, float vol)
        {
            int s0 = (int)(start * SR);
            int n = st.Length / 2;
            float ph = 0f;
            for (int i = 0; i < SR / 3; i++)
            {
                float t = i / (float)SR;
                // 45 + 120 at t = 0, and the 120 Hz part falls to about a third within 31 ms.
                float f = 45f + 120f * Mathf.Exp(-t * 35f);
                ph += f / SR;
                float x = Mathf.Sin(TAU * ph) * Mathf.Exp(-t * 9f) * vol;
                // Frame index modulo n wraps a kick near the end of the loop to its start.
                int idx = (s0 + i) % n;
                st[idx * 2] += x; st[idx * 2 + 1] += x;
            }
        }

        /// <summary>
        /// Lightly low-passed noise plus a 190 Hz sine, decaying with time constant decay, with the
        /// left channel at 0.9 of the right.
        /// </summary>
        static void Snare(float[] st, float start, float vol, float decay = 0.12f)
        {
            int s0 = (int)(start * SR);
            int n = st.Length / 2;
            float prev = 0f;
            for (int i = 0; i < SR / 3; i++)
            {
                float t = i / (float)SR;
                // A coefficient of 0.6 only softens the noise slightly, keeping the snare's crack.
                prev += (Rand() - prev) * 0.6f;
                float tone = Mathf.Sin(TAU * 190f * t) * 0.4f;
                float x = (prev * 0.8f + tone) * Mathf.Exp(-t / decay) * vol;
                int idx = (s0 + i) % n;
                st[idx * 2] += x * 0.9f; st[idx * 2 + 1] += x;
            }
        }

        /// <summary>
        /// FM pluck lasting five decay times, panned from -1 (left) to 1 (right), with the same
        /// gain law as PadChord.
        /// </summary>
        static void Pluck(float[] st, float f, float start, float vol, float pan, float decay = 0.35f)
        {
            int s0 = (int)(start * SR);
            int n = st.Length / 2;
            // With the default 0.35 s decay that is 1.75 s of samples, where the envelope has
            // fallen to about 0.7 %.
            int len = (int)(decay * 5 * SR);
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)SR;
                // 2 ms linear attack to avoid a click, then exponential decay.
                float env = Mathf.Exp(-t / decay) * Mathf.Min(1f, t * 500f);
                // a few inharmonic partials give a plucked string its ring
                float wob = 1.8f * Mathf.Exp(-t * 6f) * Mathf.Sin(TAU * f * 2f * t);
                float x = Mathf.Sin(TAU * f * t + wob) * env * vol;
                int idx = (s0 + i) % n;
                st[idx * 2] += x * (1f - pan) * 0.5f;
                st[idx * 2 + 1] += x * (1f + pan) * 0.5f;
            }
        }

        // bass is a strongly filtered saw with a soft sub on top, so the low end
        // reads as an instrument note rather than a rumble
        static void Bass(float[] st, float f, float start, float dur, float vol)
        {
            int s0 = (int)(start * SR);
            int n = st.Length / 2;
            float ph = 0f, lp = 0f;
            // dur is in seconds; a 0.2 s note writes 8820 frames.
            for (int i = 0; i < (int)(dur * SR); i++)
            {
                float t = i / (float)SR;
                ph += f / SR;
                float saw = 2f * (ph - Mathf.Floor(ph + 0.5f));
                // A fixed coefficient of 0.08 filters the saw heavily; the sine on the next line
                // supplies the fundamental.
                lp += (saw - lp) * 0.08f;
                // 12.5 ms attack and a 50 ms release at the end of dur, so consecutive bass notes
                // don't click.
                float env = Mathf.Min(1f, t * 80f) * Mathf.Clamp01((dur - t) * 20f);
                float x = (lp + Mathf.Sin(TAU * ph) * 0.6f) * env * vol;
                int idx = (s0 + i) % n;
                st[idx * 2] += x; st[idx * 2 + 1] += x;
            }
        }

        // A three tap feedback delay per channel. Cheaper and more musical than a full
        // convolution reverb for this, and it is what makes notes hang in the air.
        static void StereoReverb(float[] st, float mix)
        {
            // n is the frame count; the interleaved input must have even length.
            int n = st.Length / 2;
            int[] delays = { 1557, 1617, 1491, 1422, 1277, 1356 };
            float[] wetL = new float[n], wetR = new float[n];
            for (int c = 0; c < delays.Length; c++)
            {
                // The line length, three times the listed value, sets the echo time: from 3831 to
                // 4851 samples, about 87 to 110 ms.
                float[] buf = new float[delays[c] * 3];
                int p = 0;
                float fb = 0.82f, lp = 0f;
                // feed the dry signal in but filter the echoes
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 only fills the delay line; pass 1 starts with it holding the end of
                    // the buffer, so echoes of the loop's tail land at its start and the seam
                    // keeps its reverb.
                    for (int i = 0; i < n; i++)
                    {
                        // Each line takes the mono sum of both channels.
                        float dry = (st[i * 2] + st[i * 2 + 1]) * 0.5f;
                        float delayed = buf[p];
                        lp += (delayed - lp) * 0.4f;   // damping in the feedback path
                        buf[p] = dry + lp * fb;
                        p = (p + 1) % buf.Length;
                        if (pass == 1) { if (c % 2 == 0) wetL[i] += delayed; else wetR[i] += delayed; }
                    }
                }
            }
            // Dividing by 3 averages the three lines per side before mix scales the wet level.
            for (int i = 0; i < n; i++) { st[i * 2] += wetL[i] * mix / 3f; st[i * 2 + 1] += wetR[i] * mix / 3f; }
        }

        public static float[] MusicData(string layer)
        {
            // 32 seconds: long enough that the loop point is rarely heard
            float tempo = 120f;
            // 4 × 60 / 120 = 2 seconds per bar.
            float bar = 4f * 60f / tempo;         // 4 beats per bar, two seconds
            int bars = 16;                         // 32 seconds per loop
            // 2 s × 16 bars × 44100 frames, times 2 for interleaved stereo: 2,822,400 floats.
            float[] st = new float[(int)(bar * bars * SR) * 2];

            // Four five-note voicings in D minor, each with its own bass root.
            // Modal and calm rather than tense.
            int[][] progression = {
                new[] { 50, 57, 60, 64, 65 },
                new[] { 46, 53, 57, 60, 62 },
                new[] { 45, 53, 57, 60, 65 },
                new[] { 48, 55, 57, 62, 64 },
            };
            // One MIDI bass root per chord, indexed the same way as progression.
            int[] bassNote = { 38, 34, 33, 36 };

            switch (layer)
            {
                case "explore":
                case "vigil":
                    // Pad plus sparse plucks per chord. Vigil's pad sits a little louder.
                    for (int bar_i = 0; bar_i < bars; bar_i += 2) // two bars a chord
                    {
                        // Chords change every two bars and the four-chord progression runs twice
                        // in 16 bars.
                        var ch = progression[(bar_i / 2) % 4];
                        float t0 = bar_i * bar;
                        // bar × 2.3 = 4.6 s, so each pad overlaps the next chord by 0.6 s, and the
                        // last one wraps into bar 0.
                        PadChord(st, Array.ConvertAll(ch, m => N(m)), t0, bar * 2.3f,
                            layer == "vigil" ? 0.05f : 0.04f, 0.05f);
                        // a sparse melody note above the chord, not on every beat
                        for (int r = 0; r < 6; r++)
                        {
                            // Each of six slots, 0.62 s apart from 0.1 s to 3.2 s after the chord,
                            // sounds with 70 % probability.
                            if (rng.NextDouble() < 0.7)
                            {
                                // Picks a chord tone two octaves up; e.g. r = 1, bar_i = 2 gives
                                // index (3 + 2) % 5 = 0, the lowest note.
                                int note = ch[(r * 3 + bar_i) % ch.Length] + 24;
                                Pluck(st, N(note), t0 + r * 0.62f + 0.1f, 0.06f,
                                    (float)rng.NextDouble() * 2 - 1, 0.6f);
                            }
                        }
                    }
                    StereoReverb(st, 0.9f);
                    break;

                case "ossuary":
                    // The distressed transmission location. Unnerving without being
                    // percussive: long held chords with the root an octave down and sparse,
                    // very high plucks that read as interference rather than melody.
                    for (int bar_i = 0; bar_i < bars; bar_i += 4)
                    {
                        // One chord per four bars, so each of the four chords is heard once per
                        // loop.
                        int[] ch = progression[(bar_i / 4) % 4];
                        float t0 = bar_i * bar;
                        // Voices the chord's lowest note an octave down, that note, its third
                        // element and a fifth above it, held 8.8 s so consecutive chords cross.
                        PadChord(st, new[] { N(ch[0] - 12), N(ch[0]), N(ch[2]), N(ch[0] + 7) },
                            t0, bar * 4.4f, 0.05f, 0.03f);
                        Pluck(st, N(ch[3] + 12), t0 + 1.3f, 0.07f, -0.6f, 1.4f);
                        Pluck(st, N(ch[1] + 24), t0 + 4.7f, 0.05f, 0.6f, 1.6f);
                    }
                    StereoReverb(st, 1.3f);
                    break;

                case "combat":
                case "boss": // combat and boss music share the chord set but add counter melody
                    // A sixteenth-note step of 0.125 s at this tempo.
                    float step = bar / 16f;
                    for (int bar_i = 0; bar_i < bars; bar_i++)
                    {
                        var ch = progression[(bar_i / 2) % 4];
                        float t0 = bar_i * bar;
                        if (bar_i % 2 == 0) PadChord(st, Array.ConvertAll(ch, m => N(m + (layer == "boss" ? -12 : 0))), t0, bar * 2.1f,
                            layer == "boss" ? 0.05f : 0.03f, layer == "boss" ? 0.1f : 0.07f);
                        // Kick on a sparse pattern, snare on beats two and four. Still a pulse,
                        // but it leaves most of the bars for melody to breathe through.
                        for (int s = 0; s < 16; s++)
                        {
                            float t = t0 + s * step;
                            // Kicks fall on sixteenths 0, 8 and 10, plus 6 in the boss layer.
                            bool downbeat = s == 0 || s == 8 || s == 10 || (layer == "boss" && s == 6);
                            if (downbeat) Kick(st, t, 0.9f);
                            if (s == 4 || s == 12) Snare(st, t, 0.45f, 0.12f);
                            if (layer == "boss" && s == 15) Snare(st, t, 0.25f, 0.05f);
                            // Bass on every eighth, 0.2 s long, playing the chord's root with a
                            // fifth above on sixteenths 6 and 14.
                            if (s % 2 == 0)
                                Bass(st, N(bassNote[(bar_i / 2) % 4] + (s % 8 == 6 ? 7 : 0)),
                                    t, step * 1.6f, 0.18f);
                            // Walks the chord tones an octave up; every fourth sixteenth (s % 4 ==
                            // 3) jumps another octave.
                            int chordNote = ch[(s * 2 + bar_i) % ch.Length] + 12 + (s % 4 == 3 ? 12 : 0);
                            Pluck(st, N(chordNote), t, s % 4 == 0 ? 0.07f : 0.04f,
                                s % 2 == 0 ? -0.5f : 0.5f, 0.12f);
                            if (s % 2 == 1)
                            {
                                // a quiet closed hat on the offbeats, filtered noise
                                int n = (int)(t * SR);
                                // Hat filter state, reset for each hit.
                                float lp = 0f;
                                for (int i = 0; i < 1500; i++)
                                {
                                    // Feeding back minus half the previous value tilts the noise
                                    // toward high frequencies.
                                    lp = Rand() - lp * 0.5f;
                                    // 1500 samples, about 34 ms, with a 300-sample decay constant,
                                    // about 6.8 ms.
                                    float x = lp * Mathf.Exp(-i / 300f) * 0.08f;
                                    int idx = (n + i) % (st.Length / 2);
                                    st[idx * 2] += x * 0.7f; st[idx * 2 + 1] += x;
                                }
                            }
                        }
                        // boss: a low, slowly decaying drone every four bars
                        if (layer == "boss" && bar_i % 4 == 0)
                        {
                            // On bars 0, 4, 8 and 12, each chord tone an octave down gets four
                            // harmonic plucks with 2.2 s decay, 20 plucks in all.
                            foreach (int n in ch)
                                for (int h = 1; h <= 4; h++) Pluck(st, N(n - 12) * h, bar_i * bar, 0.03f / h, 0f, 2.2f);
                        }
                    }
                    // Less reverb than the calm layers keeps the drums tight.
                    StereoReverb(st, 0.45f);
                    break;

                default:
                    // An unknown layer returns a silent buffer, which Normalize leaves at zero.
                    break;
            }
            Normalize(st, 0.9f);
            return st;
        }

        // Wind and soft noise for the world, in the same spirit: nothing forward
        public static float[] AmbienceData(string kind)
        {
            // 24 s before the crossfade below trims one second off the end.
            float dur = 24f;
            float[] st = new float[(int)(dur * SR) * 2];
            int frames = st.Length / 2;
            float wind = 0f, wind2 = 0f, low = 0f;
            // Each frame is written by assignment, so the bed is built before any plucks are added
            // onto it.
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)SR;
                // several slow envelopes at different rates so it never sounds like a loop
                float env = 0.5f + 0.5f * Mathf.Sin(TAU * t / dur * 3f)
                                 * Mathf.Sin(TAU * t / dur * 2f + 1f);
                // Any kind without a case, vigil included, gets the default wind.
                switch (kind)
                {
                    case "shore":
                    {
                        // The smoothing coefficient follows env, so the wind's brightness rises
                        // and falls; the right channel uses 1 - env and moves the opposite way.
                        wind += (Rand() - wind) * (0.02f + env * 0.04f);
                        wind2 += (Rand() - wind2) * (0.02f + (1f - env) * 0.04f);
                        // A coefficient of 0.004 leaves only very low noise, scaled up by 2.5 when
                        // mixed into both channels.
                        low += (Rand() - low) * 0.004f; // distant surf
                        st[i * 2] = wind * (0.3f + env * 0.5f) + low * 2.5f;
                        st[i * 2 + 1] = wind2 * (0.3f + (1f - env) * 0.5f) + low * 2.5f;
                        break;
                    }
                    case "crypt":
                    {
                        low += (Rand() - low) * 0.003f;
                        // Three sines at 73.4, 110.2 and 146.9 Hz; the middle one's phase wobbles
                        // slowly and the top one follows env.
                        float drone = Mathf.Sin(TAU * 73.4f * t) * 0.3f
                                    + Mathf.Sin(TAU * 110.2f * t + Mathf.Sin(t * 0.4f)) * 0.2f
                                    + Mathf.Sin(TAU * 146.9f * t) * 0.1f * env;
                        st[i * 2] = drone * 0.35f + low * 3f;
                        st[i * 2 + 1] = drone * 0.35f + low * 3f;
                        break;
                    }
                    default: // outskirts: wind in dead grass
                    {
                        // A single low-passed noise shared by both channels, with the left
                        // slightly louder.
                        wind += (Rand() - wind) * 0.012f;
                        st[i * 2] = wind * 0.5f;
                        st[i * 2 + 1] = wind * 0.45f;
                        break;
                    }
                }
            }
            // vigil gets a soft music-box figure so the new area is distinguishable
            if (kind == "vigil")
                for (int k = 0; k < 5; k++)
                    Pluck(st, N(62 + k * 5), 2f + k * 4.3f, 0.1f, k % 2 == 0 ? -0.7f : 0.7f, 2.5f);
            // Drips alternate between MIDI 74 and 77 at 3, 8.5, 14 and 19.5 s; with 15 s of tail
            // each, the later ones wrap to the start.
            if (kind == "crypt")
                // slow drips, alternating left and right
                for (int k = 0; k < 4; k++)
                    Pluck(st, N(74 + (k % 2) * 3), 3f + k * 5.5f, 0.06f, k % 2 == 0 ? -0.8f : 0.8f, 3f);
            // dissolve the last second into the first so the loop seam is invisible
            {
                // One second of frames is crossfaded.
                int fade = SR;
                for (int i = 0; i < fade; i++)
                {
                    // At i = 0 the frame is taken entirely from the tail, and the share of the
                    // original start rises to nearly 1 by the end of the second.
                    float a = i / (float)fade;
                    // After the blend and the resize, the last kept frame is followed in the loop
                    // by the frame that originally came right after it.
                    for (int c = 0; c < 2; c++)
                        st[i * 2 + c] = st[i * 2 + c] * a + st[(frames - fade + i) * 2 + c] * (1f - a);
                }
                // The tail second now lives in the start, so it is cut: the last frame runs on into
                // the first.
                Array.Resize(ref st, (frames - fade) * 2);
            }
            // Reverb runs after trimming, so its priming pass wraps around the final 23 s loop.
            StereoReverb(st, 0.6f);
            // Normalizes the whole bed, so the kinds differ in character rather than in peak
            // level.
            Normalize(st, 0.9f);
            return st;
        }
    }
}
