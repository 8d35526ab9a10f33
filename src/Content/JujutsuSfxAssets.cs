using System.Collections;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// The shared SFX bank (attack whooshes, slashes, melee hits). The mod is
    /// now multi-character, so every character plays from one bank rather than
    /// each owning its own copy.
    /// </summary>
    internal static class JujutsuSfxAssets
    {
        private static GojoAssets.DecodedAttackSound[] lightWhooshes;
        private static GojoAssets.DecodedAttackSound[] heavyWhooshes;
        private static GojoAssets.DecodedAttackSound[] meleeLight;
        private static GojoAssets.DecodedAttackSound[] meleeHeavy;
        private static GojoAssets.DecodedAttackSound[] slashes;
        private static GojoAssets.DecodedAttackSound[] blackFlash;
        // Door slide and slam: the heavy melee hit played at lower rates.
        private static GojoAssets.DecodedAttackSound[] doorSlide;
        private static GojoAssets.DecodedAttackSound[] doorSlam;
        // Mahoraga punches: impact plus bass. The bass is the decoded sample
        // low-passed and slowed.
        private static GojoAssets.DecodedAttackSound[] lowThud;
        private static GojoAssets.DecodedAttackSound[] lowTick;

        /// <summary>
        /// Load runs as a coroutine and yields after each decode or derivation, so the work is
        /// spread over frames rather than done in one.
        /// </summary>
        internal static IEnumerator Load()
        {
            lightWhooshes = new GojoAssets.DecodedAttackSound[3];
            heavyWhooshes = new GojoAssets.DecodedAttackSound[3];
            meleeLight = new GojoAssets.DecodedAttackSound[3];
            meleeHeavy = new GojoAssets.DecodedAttackSound[3];
            slashes = new GojoAssets.DecodedAttackSound[6];
            for (int i = 0; i < 3; i++)
            {
                lightWhooshes[i] = GojoAssets.LoadSound("sfx/swish-light-" + (i + 1) + ".wav", 0.14f, "Jujutsu SFX");
                yield return null;
                heavyWhooshes[i] = GojoAssets.LoadSound("sfx/swish-heavy-" + (i + 1) + ".wav", 0.16f, "Jujutsu SFX");
                yield return null;
                // These read the same files as the whooshes, decoded a second time with 1.0 in
                // place of 0.14 and 0.16 and under the melee label.
                meleeLight[i] = GojoAssets.LoadSound("sfx/swish-light-" + (i + 1) + ".wav", 1.0f, "Jujutsu melee");
                yield return null;
                meleeHeavy[i] = GojoAssets.LoadSound("sfx/swish-heavy-" + (i + 1) + ".wav", 1.0f, "Jujutsu melee");
                yield return null;
            }
            for (int i = 0; i < slashes.Length; i++)
            {
                slashes[i] = GojoAssets.LoadSound("sfx/blade-cut-" + (i + 1) + ".wav", 1.0f, "Jujutsu SFX");
                yield return null;
            }
            // This must come after the melee loop: every derived bank takes meleeHeavy's length
            // and reads it slot by slot. A slot that failed to load gives a null derived slot,
            // because PitchDown and LowPassed return null for a null source.
            blackFlash = new GojoAssets.DecodedAttackSound[meleeHeavy.Length];
            for (int i = 0; i < blackFlash.Length; i++)
            {
                // At 0.5 the hit plays an octave lower and lasts twice as long.
                blackFlash[i] = PitchDown(meleeHeavy[i], 0.5f, "black flash");
                yield return null;
            }
            doorSlide = new GojoAssets.DecodedAttackSound[meleeHeavy.Length];
            doorSlam = new GojoAssets.DecodedAttackSound[meleeHeavy.Length];
            for (int i = 0; i < doorSlide.Length; i++)
            {
                doorSlide[i] = PitchDown(meleeHeavy[i], 0.62f, "door slide");
                yield return null;
            }
            for (int i = 0; i < doorSlam.Length; i++)
            {
                doorSlam[i] = PitchDown(meleeHeavy[i], 0.42f, "door slam");
                yield return null;
            }
            lowThud = new GojoAssets.DecodedAttackSound[meleeHeavy.Length];
            lowTick = new GojoAssets.DecodedAttackSound[meleeHeavy.Length];
            for (int i = 0; i < lowThud.Length; i++)
            {
                // The played cutoff of 260 Hz at rate 0.30 means filtering the source near 867 Hz
                // (260 / 0.30). The tick's 700 Hz at 0.55 is about 1273 Hz in the source.
                lowThud[i] = LowPassed(meleeHeavy[i], 0.30f, 260f, "low thud");
                yield return null;
                // A brighter, faster mid layer for the light punches.
                lowTick[i] = LowPassed(meleeHeavy[i], 0.55f, 700f, "low tick");
                yield return null;
            }
        }

        /// <summary>
        /// Two-pole low-pass plus a 25 ms fade-out: without the fade the cut
        /// clip ends with a click instead of a decay. The cutoff is given in
        /// the sound as played: 260 Hz is the bass, 700 Hz is the mid thump.
        /// </summary>
        private static GojoAssets.DecodedAttackSound LowPassed(GojoAssets.DecodedAttackSound source,
            float rateScale, float playedCutoffHz, string label)
        {
            if (source == null || source.Samples == null || source.Channels <= 0
                || source.SampleRate <= 0 || rateScale <= 0f) return null;
            int channels = source.Channels;
            int frames = source.Samples.Length / channels;
            if (frames <= 0) return null;
            int rate = Mathf.Max(1, Mathf.RoundToInt(source.SampleRate * rateScale));
            // Played at rateScale, the source's frequencies drop by rateScale,
            // so the cutoff in the source is the played cutoff over rateScale.
            float sourceCutoff = playedCutoffHz / rateScale;
            // This is the smoothing coefficient of a one-pole filter at sourceCutoff. The two
            // stages below each apply it once, which gives the two poles.
            float alpha = 1f - Mathf.Exp(-2f * Mathf.PI * sourceCutoff / source.SampleRate);
            // The fade is counted at the played rate, so it lasts 25 ms as heard. A 44100 Hz
            // source at 0.30 plays at 13230 Hz, giving 331 frames. The clamp makes a clip shorter
            // than that fade over its whole length.
            int fadeFrames = Mathf.Clamp(Mathf.RoundToInt(0.025f * rate), 1, frames);
            float[] output = new float[frames * channels];
            float peak = 0f;
            for (int channel = 0; channel < channels; channel++)
            {
                // Filter state restarts for each channel, because the samples are interleaved
                // frame by frame.
                float lp = 0f;
                float ll = 0f;
                for (int frame = 0; frame < frames; frame++)
                {
                    int index = frame * channels + channel;
                    lp += alpha * (source.Samples[index] - lp);
                    ll += alpha * (lp - ll);
                    float value = ll;
                    int remaining = frames - frame;
                    // Gain falls linearly and reaches exactly 0 on the last frame, where remaining
                    // is 1.
                    if (remaining <= fadeFrames) value *= (remaining - 1f) / fadeFrames;
                    output[index] = value;
                    float magnitude = value < 0f ? -value : value;
                    if (magnitude > peak) peak = magnitude;
                }
            }
            // A silent result or a source with no peak skips rescaling. A silent result then
            // reports a peak of 0.
            if (peak > 0f && source.Peak > 0f)
            {
                // Bass has little energy: match peaks with the impact so the
                // layer stays audible.
                float scale = source.Peak / peak;
                for (int i = 0; i < output.Length; i++) output[i] *= scale;
            }
            return new GojoAssets.DecodedAttackSound
            {
                Name = source.Name + " (" + label + ")",
                Samples = output,
                Channels = channels,
                SampleRate = rate,
                FrameCount = frames,
                Peak = peak > 0f ? source.Peak : 0f
            };
        }

        /// <summary>
        /// A copy of a decoded sound played at a lower rate, so lower and
        /// longer by 1/rateScale. Same decoded arrays, no copy of the samples.
        /// </summary>
        private static GojoAssets.DecodedAttackSound PitchDown(GojoAssets.DecodedAttackSound source,
            float rateScale, string label)
        {
            if (source == null || source.Samples == null || source.SampleRate <= 0) return null;
            return new GojoAssets.DecodedAttackSound
            {
                Name = source.Name + " (" + label + ")",
                Samples = source.Samples,
                Channels = source.Channels,
                SampleRate = Mathf.Max(1, Mathf.RoundToInt(source.SampleRate * rateScale)),
                FrameCount = source.FrameCount,
                Peak = source.Peak
            };
        }
        internal static void PlayBlackFlash(Vector3 position)
        {
            GojoAssets.PlayRandomSound(blackFlash, position, 0.12f, 0f, "Jujutsu melee");
        }

        /// <summary>
        /// This is the only player here that returns the playback handle.
        /// </summary>
        internal static NativePcmPlayer.PlaybackHandle PlayMeleeLight(Vector3 position)
        {
            return GojoAssets.PlayRandomSound(meleeLight, position, 0.010f, 0.035f, "Jujutsu melee");
        }

        internal static void PlayMeleeHeavy(Vector3 position)
        {
            GojoAssets.PlayRandomSound(meleeHeavy, position, 0.010f, 0.060f, "Jujutsu melee");
        }

        /// <summary>Bass thud for Mahoraga's punches, low-passed at 260 Hz.</summary>
        /// <param name="light">Plays the brighter, faster 700 Hz tick instead.</param>
        internal static void PlayLowThud(Vector3 position, float volume = 1f, bool light = false)
        {
            GojoAssets.PlayRandomSound(light ? lowTick : lowThud, position, volume, light ? 0.04f : 0.05f, "Jujutsu melee");
        }

        internal static void PlayLightWhoosh(Vector3 position, float volume = 0.72f)
        {
            GojoAssets.PlayRandomSound(lightWhooshes, position, volume, 0.035f, "Jujutsu SFX");
        }

        internal static void PlaySlashVariant(int variant, Vector3 position, float volume = 0.55f)
        {
            // Nothing plays before Load has filled the bank.
            if (slashes == null || slashes.Length == 0) return;
            // Any index wraps into range, negatives included: with six slashes, -1 plays slot 5
            // and 7 plays slot 1.
            if (variant < 0) variant = (variant % slashes.Length + slashes.Length) % slashes.Length;
            else variant %= slashes.Length;
            GojoAssets.PlayAttackSound(slashes[variant], position, Mathf.Min(volume, 0.01f), 0.015f, "Jujutsu SFX");
        }

        internal static void PlayHeavyWhoosh(Vector3 position, float volume = 0.82f)
        {
            GojoAssets.PlayRandomSound(heavyWhooshes, position, volume, 0.045f, "Jujutsu SFX");
        }

        internal static void PlayDoorSlide(Vector3 position, float volume = 1f)
        {
            GojoAssets.PlayRandomSound(doorSlide, position, 0.32f * volume, 0.05f, "Jujutsu melee");
        }

        internal static void PlayDoorSlam(Vector3 position, float volume = 1f)
        {
            // The slam is two layers: the heavy hit at its own rate, kept quiet, under the louder
            // slam played at 0.42.
            GojoAssets.PlayRandomSound(meleeHeavy, position, 0.060f * volume, 0.04f, "Jujutsu melee");
            GojoAssets.PlayRandomSound(doorSlam, position, 0.40f * volume, 0.04f, "Jujutsu melee");
        }

        internal static void PlaySlash(Vector3 position, float volume = 0.78f)
        {
            GojoAssets.PlayRandomSound(slashes, position, Mathf.Min(volume, 0.01f), 0.025f, "Jujutsu SFX");
        }
    }
}
