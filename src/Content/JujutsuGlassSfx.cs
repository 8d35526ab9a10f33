/*
 * Plays a glass shatter at a world position, choosing from three rate-scaled banks of five
 * samples. Warm loads the five files once and builds a deterministic synthetic sound for any file
 * that fails to load. It then derives each bank by giving the same samples a lower sample rate.
 * PlayShatter calls Warm itself, picks a bank from the distance in metres, and tries variants in
 * turn. The synthesis layers a crack, a low thump, a crash of noise grains, resonant rings and
 * settling grains into one 0.9-second buffer, all drawn from one xorshift state passed by
 * reference, then normalises it.
 */
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// Shatter fired when a Black Flash explosion breaks the dome's glass:
    /// five recorded samples, each synthesised where its file is missing,
    /// rendered at three playback rates.
    internal static class JujutsuGlassSfx
    {
        private static readonly string[] Files =
        {
            "sfx/glass-break-1.wav", "sfx/glass-break-2.wav", "sfx/glass-break-3.wav",
            "sfx/glass-break-4.wav", "sfx/glass-break-5.wav",
        };

        /// <summary>
        /// The base volume, before the size bank's multiplier is applied.
        /// </summary>
        internal const float DefaultVolume = 0.3f;
        /// <summary>
        /// Passed to PlayAttackSound on every attempt.
        /// </summary>
        private const float MinimumInterval = 0.09f;

        internal static void Warm()
        {
            // Once breaks is assigned, every later call returns here, so loading and synthesis
            // happen at most once per session.
            if (breaks != null) return;
            GojoAssets.DecodedAttackSound[] sources = new GojoAssets.DecodedAttackSound[Files.Length];
            int loaded = 0;
            for (int i = 0; i < Files.Length; i++)
            {
                sources[i] = GojoAssets.LoadSound(Files[i], 1f, "Jujutsu glass", 0f);
                if (sources[i] != null) loaded += 1;
            }
            // Build takes the file index as its seed, so a missing second file is always replaced
            // by the same synthetic sound.
            for (int i = 0; i < sources.Length; i++) if (sources[i] == null) sources[i] = Build(i);
            breaks = new GojoAssets.DecodedAttackSound[SizeRates.Length][];
            for (int size = 0; size < SizeRates.Length; size++)
            {
                breaks[size] = new GojoAssets.DecodedAttackSound[sources.Length];
                for (int variant = 0; variant < sources.Length; variant++)
                    breaks[size][variant] = Resize(sources[variant], SizeRates[size]);
            }
            // A full load logs the rate range; any shortfall logs a warning with the loaded count.
            if (loaded == Files.Length)
                Plugin.Log?.LogInfo("glass: recorded loaded=" + loaded + " " +
                    "sizes=" + SizeRates.Length + " " +
                    "rate=x" + SizeRates[0].ToString("0.00") + "-x" + SizeRates[SizeRates.Length - 1].ToString("0.00"));
            else
                Plugin.Log?.LogWarning("glass: recorded loaded=" + loaded + "/" + Files.Length + " " +
                    "rest=synthesised check=assets/runtime/sfx");
        }

        /// Size buckets by distance: playback rate, bucket bounds and volume.
        private static readonly float[] SizeRates = { 0.95f, 0.82f, 0.70f };
        /// <summary>
        /// The banks get slower and louder with distance: ×0.95 at 0.9 volume, ×0.82 at 1.25, and
        /// ×0.70 at 1.6.
        /// </summary>
        private static readonly float[] SizeBreaks = { 0.6f, 1.4f };
        private static readonly float[] SizeVolumes = { 0.9f, 1.25f, 1.6f };

        /// Same samples played at a scaled rate.
        private static GojoAssets.DecodedAttackSound Resize(GojoAssets.DecodedAttackSound source, float rateScale)
        {
            // A source with no samples or no positive rate gives null instead of a bank entry.
            if (source == null || source.Samples == null || source.SampleRate <= 0) return null;
            // The scaled rate is rounded and floored at 1, so 44100 at ×0.82 becomes 36162.
            // FrameCount is unchanged, so playback lasts longer and sounds lower.
            return new GojoAssets.DecodedAttackSound
            {
                Name = source.Name + " (x" + rateScale.ToString("0.00") + ")",
                Samples = source.Samples,
                Channels = source.Channels,
                SampleRate = Mathf.Max(1, Mathf.RoundToInt(source.SampleRate * rateScale)),
                FrameCount = source.FrameCount,
                Peak = source.Peak,
            };
        }

        private static GojoAssets.DecodedAttackSound[][] breaks;

        /// Starts at a random variant of the size bucket and tries the others in
        /// turn until one plays.
        internal static void PlayShatter(Vector3 position, float metres = 1.5f, float volume = DefaultVolume)
        {
            Warm();
            if (breaks == null) return;
            // Bank 0 is under 0.6 m, bank 1 is 0.6 up to under 1.4 m, and bank 2 is 1.4 m and
            // above. The default 1.5 m lands in bank 2, giving rate ×0.70 and volume 0.3 × 1.6 =
            // 0.48.
            int size = 0;
            while (size < SizeBreaks.Length && metres >= SizeBreaks[size]) size += 1;
            GojoAssets.DecodedAttackSound[] bucket = breaks[size];
            float level = volume * SizeVolumes[size];
            // UnityEngine.Random's integer Range excludes its upper bound, so the start index is 0
            // to 4.
            int start = Random.Range(0, bucket.Length);
            for (int attempt = 0; attempt < bucket.Length; attempt += 1)
            {
                GojoAssets.DecodedAttackSound pick = bucket[(start + attempt) % bucket.Length];
                // A non-null result ends the loop. A null result moves to the next variant,
                // wrapping with the modulo, and after five failures nothing plays.
                if (GojoAssets.PlayAttackSound(pick, position, level, MinimumInterval, "Jujutsu glass", false, false, null) != null) return;
            }
        }

        /// <summary>
        /// Rate is the sample rate of every synthesised sound. The other constants set the buffer
        /// length, the crash window, the grain and ring counts, and the frequency span of the
        /// rings.
        /// </summary>
        private const int Rate = 44100;
        private const float Seconds = 0.9f;
        private const int Grains = 620;
        private const float CrashSeconds = 0.44f;
        private const int Ringers = 34;
        private const float LowestHertz = 1500f;
        private const float HighestHertz = 6400f;
        private const int Settling = 70;

        /// Deterministic synthesis from a per-variant xorshift32 seed.
        private static GojoAssets.DecodedAttackSound Build(int variant)
        {
            // Equals Rate × Seconds: 44100 × 0.9 = 39690 frames.
            const int samples = 39690;
            float[] raw = new float[samples];
            // The seed comes only from the variant index, so the same variant always synthesises
            // the same sound. The unchecked block lets the multiplication wrap.
            uint state = unchecked(0x9E3779B9u + (uint)variant * 0x85EBCA6Bu);

            // All layers draw from one state in this order, so reordering or removing a layer
            // changes every later layer's random values.
            Crack(raw, ref state);
            Body(raw, ref state);
            Crash(raw, ref state);
            Rings(raw, ref state);
            Settle(raw, ref state);
            Normalise(raw);
            return new GojoAssets.DecodedAttackSound
            {
                Name = "glass break " + (variant + 1),
                Samples = raw,
                Channels = 1,
                SampleRate = Rate,
                FrameCount = samples,
                Peak = 1f,
            };
        }

        /// Scales so the 99th percentile of absolute amplitude reaches full
        /// scale, clamping the rest.
        private static void Normalise(float[] samples)
        {
            if (samples.Length == 0) return;
            float[] absolute = new float[samples.Length];
            for (int i = 0; i < samples.Length; i += 1) absolute[i] = Mathf.Abs(samples[i]);
            System.Array.Sort(absolute);
            // The index is 99% of the length: for 39690 samples that is round(39293.1) = 39293.
            // The clamp keeps short arrays in range.
            float peak = absolute[Mathf.Clamp(Mathf.RoundToInt(absolute.Length * 0.99f), 0, absolute.Length - 1)];
            // Near-silent buffers are left unscaled instead of being divided by almost zero.
            if (peak <= 0.0001f) return;
            float gain = 1f / peak;
            for (int i = 0; i < samples.Length; i += 1)
                samples[i] = Mathf.Clamp(samples[i] * gain, -1f, 1f);
        }

        /// The splintering onset: a differenced noise burst at the very front.
        private static void Crack(float[] samples, ref uint state)
        {
            const float decay = 0.016f;
            // The crack lasts 0.055 s, limited to the buffer length.
            int frames = Mathf.Min(samples.Length, Mathf.RoundToInt(0.055f * Rate));
            float previous = 0f;
            for (int i = 0; i < frames; i += 1)
            {
                float white = Next(ref state) * 2f - 1f;
                // Differencing consecutive white samples tilts the noise toward high frequencies.
                float difference = white - previous;
                previous = white;
                float time = i / (float)Rate;
                // Rises linearly from silence to full over the first 0.0009 s, about 40 frames,
                // then decays with a 16 ms time constant.
                float onset = Mathf.Clamp01(time / 0.0009f);
                samples[i] += difference * 0.85f * onset * Mathf.Exp(-time / decay);
            }
        }

        /// A low two-partial thump under the crack.
        private static void Body(float[] samples, ref uint state)
        {
            // The base frequency falls between 190 and 250 Hz, and the second partial is 1.63
            // times it: 200 Hz gives 326 Hz.
            float low = 190f + Next(ref state) * 60f;
            float high = low * 1.63f;
            int frames = Mathf.Min(samples.Length, Mathf.RoundToInt(0.11f * Rate));
            for (int i = 0; i < frames; i += 1)
            {
                float time = i / (float)Rate;
                float envelope = Mathf.Exp(-time / 0.026f) * Mathf.Clamp01(time / 0.001f);
                samples[i] += envelope * 0.14f *
                    (Mathf.Sin(2f * Mathf.PI * low * time) + 0.5f * Mathf.Sin(2f * Mathf.PI * high * time));
            }
        }

        /// Many short noise grains, denser and louder at the start.
        private static void Crash(float[] samples, ref uint state)
        {
            for (int grain = 0; grain < Grains; grain += 1)
            {
                // The 2.2 power pushes start times toward zero, so grains cluster early. A draw of
                // 0.5 starts at 0.44 × 0.218 ≈ 0.096 s.
                float at = CrashSeconds * Mathf.Pow(Next(ref state), 2.2f);
                float length = 0.0004f + Next(ref state) * 0.0026f;
                // Each grain's level falls linearly from full to 22% across the crash window.
                float level = (0.10f + Next(ref state) * 0.17f) * Mathf.Lerp(1f, 0.22f, at / CrashSeconds);
                Grain(samples, ref state, Mathf.RoundToInt(at * Rate), level, length, 0.00030f + Next(ref state) * 0.00090f);
            }
        }

        /// Resonant pane rings; higher ones decay faster.
        private static void Rings(float[] samples, ref uint state)
        {
            for (int division = 0; division < Ringers; division += 1)
            {
                // Ring starts fall between 0 and 0.62 s, skewed early by the 1.4 power.
                float at = Mathf.Pow(Next(ref state), 1.4f) * 0.62f;
                float hertz = Mathf.Lerp(LowestHertz, HighestHertz, Next(ref state));
                float height = Mathf.InverseLerp(LowestHertz, HighestHertz, hertz);
                // A 1500 Hz ring decays with a 50 ms time constant, a 6400 Hz ring with 14 ms.
                float decay = Mathf.Lerp(0.050f, 0.014f, height);
                float level = (0.16f + Next(ref state) * 0.20f) * Mathf.Lerp(1f, 0.30f, at / 0.62f);
                Resonate(samples, ref state, Mathf.RoundToInt(at * Rate), hertz, decay, level);
            }
        }

        /// Sparse, quieter grains as the shards settle.
        private static void Settle(float[] samples, ref uint state)
        {
            for (int grain = 0; grain < Settling; grain += 1)
            {
                // Settling grains start between 0.2 and 0.86 s, inside the 0.9 s buffer.
                float at = Mathf.Lerp(0.2f, 0.86f, Mathf.Pow(Next(ref state), 0.8f));
                float level = (0.05f + Next(ref state) * 0.08f) * Mathf.Lerp(1f, 0.25f, at / 0.86f);
                Grain(samples, ref state, Mathf.RoundToInt(at * Rate), level, 0.0006f + Next(ref state) * 0.0022f, 0.0006f);
            }
        }

        /// First difference of white noise under an exponential decay.
        private static void Grain(float[] samples, ref uint state, int start, float level, float span, float decay)
        {
            int length = Mathf.Max(1, Mathf.RoundToInt(span * Rate));
            float previous = 0f;
            for (int i = 0; i < length; i += 1)
            {
                int frame = start + i;
                // Frames past the end still consume a random value, so the shared state advances
                // the same way whether or not a grain fits.
                if (frame >= samples.Length) { Next(ref state); continue; }
                float white = Next(ref state) * 2f - 1f;
                float difference = white - previous;
                previous = white;
                float time = i / (float)Rate;
                samples[frame] += difference * level * Mathf.Exp(-time / decay);
            }
        }

        /// Second-order resonator driven by a short decaying white burst.
        private static void Resonate(float[] samples, ref uint state, int start, float hertz,
            float decay, float level)
        {
            // The per-frame pole radius comes from the decay time, and Max(1, …) keeps the divisor
            // at least one frame. A 0.05 s decay is 2205 frames, which gives a response of about
            // 0.99955.
            float response = Mathf.Exp(-1f / Mathf.Max(1f, decay * Rate));
            float omega = 2f * Mathf.PI * hertz / Rate;
            // These are the coefficients of y[n] = gain·x[n] + 2r·cos(ω)·y[n−1] − r²·y[n−2], a
            // two-pole resonance at hertz.
            float cosine = 2f * response * Mathf.Cos(omega);
            float square = -response * response;
            float gain = (1f - response) * 0.9f;

            float nMinusOne = 0f;
            float nMinusTwo = 0f;
            // Runs for six decay times, so a 0.05 s decay gives 13230 frames. Output past the
            // buffer end is computed but not written.
            int frames = Mathf.RoundToInt(decay * 6f * Rate);
            // This evaluates to round(61.74) = 62 frames of excitation.
            int strikeFrames = Mathf.Max(1, Mathf.RoundToInt(0.7f * 88200f / 1000f));
            for (int i = 0; i < frames; i += 1)
            {
                float strike = 0f;
                if (i < strikeFrames)
                    strike = (Next(ref state) * 2f - 1f) * Mathf.Exp(-(i / (float)Rate) / 0.0004f);
                float output = gain * strike + cosine * nMinusOne + square * nMinusTwo;
                nMinusTwo = nMinusOne;
                nMinusOne = output;
                int frame = start + i;
                if (frame < samples.Length)
                    samples[frame] += output * level;
            }
        }

        private static float Next(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
            return (state & 0xFFFFFF) / 16777216f;
        }
    }
}
