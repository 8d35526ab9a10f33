/*
 * Emits RoR2 camera shakes through ShakeEmitter, either from fixed presets or from a weight
 * blended between a light tap and a heavy hit. Each request first passes Blocked, which checks
 * whether a stage has started, whether shaking is silenced, and whether a light shake follows too
 * soon after the last one. Emit records when the last shake succeeded. On failure it counts the
 * failure and silences shaking for a rest period. All of this state is static and shared by every
 * caller until the next stage clears it.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Camera shake for the moments a technique lands, scaled by how heavy the moment is.
    /// Light shakes too close together are skipped; repeated failures silence shaking for a
    /// while, and for the rest of the stage once they pile up.
    /// </summary>
    internal static class JujutsuFxShake
    {
        private const float MinimumInterval = 0.09f;
        private const float StrikePhase = 0.25f;
        private const float SwellPhase = 0f;
        private const float FailureRest = 20f;
        private const int FailureLimit = 4;
        private const float TapAmplitude = 0.8f;
        private const float HeavyAmplitude = 3.6f;
        private const float TapFrequency = 27f;
        private const float HeavyFrequency = 18f;
        private const float TapDuration = 0.1f;
        private const float HeavyDuration = 0.44f;
        private const float TapRadius = 10f;
        private const float HeavyRadius = 34f;
        private const float ImportantWeight = 0.75f;
        private const float DirectionalOffset = 1f;

        /// <summary>
        /// Both start far in the past, so the first shake is never skipped as too close and is
        /// never silenced.
        /// </summary>
        private static float lastShakeAt = -999f;
        private static float silencedUntil = -999f;
        private static float lastLevelClock;
        private static int failures;
        private static bool silencedForStage;
        private static bool failureLogged;

        internal static void Impact(Vector3 position)
        {
            Play(position, 1.4f, 24f, 0.16f, 16f, false, StrikePhase);
        }

        internal static void BlackFlash(Vector3 position)
        {
            Play(position, 4.2f, 32f, 0.36f, HeavyRadius, true, StrikePhase);
        }

        internal static void Detonation(Vector3 position, float radius)
        {
            // The radius grows with the blast but has a floor. A radius of 10 gives 20, and a
            // radius of 25 gives 35.
            Play(position, 3.4f, 20f, 0.42f, Mathf.Max(20f, radius * 1.4f), true, StrikePhase);
        }

        internal static void Domain(Vector3 position, float radius)
        {
            // Domain uses the zero cycle offset, with a long, slow, low-frequency wave instead of
            // a strike.
            Play(position, 2.6f, 9f, 1.1f, Mathf.Max(30f, radius), true, SwellPhase);
        }

        /// <summary>An emphasis point weighted by importance, for the technique's own sync milestones.</summary>
        internal static void Tier(Vector3 position, float weight)
        {
            weight = Mathf.Clamp01(weight);
            // A weight of 0.75 or more counts as important, so the minimum interval cannot drop
            // it. Silencing still can.
            if (Blocked(weight >= ImportantWeight))
            {
                return;
            }
            Tiered(position, weight, 1f, 1f);
        }

        /// <summary>Weighted emphasis around the focus with one authored response on its cast side.</summary>
        internal static void Directional(Vector3 position, Vector3 direction, float weight)
        {
            weight = Mathf.Clamp01(weight);
            if (Blocked(weight >= ImportantWeight))
            {
                return;
            }
            Tiered(position, weight, 1f, 1f);
            // A near-zero direction has no side to favour, so only the centred shake plays.
            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // This second, weaker shake sits one unit toward the cast side. At full strength it is
            // 0.7 × 3.6 = 2.52 amplitude and 0.45 × 0.44 ≈ 0.2 s long. It follows the same Blocked
            // check, so it is never suppressed on its own.
            Tiered(position + direction.normalized * DirectionalOffset, weight, 0.45f, 0.7f);
        }

        private static void Tiered(Vector3 position, float weight, float durationScale, float amplitudeScale)
        {
            // Mathf.Lerp clamps its blend factor. A shaped value of 0 gives amplitude 0.8,
            // frequency 27, 0.1 s and radius 10, while 1 gives 3.6, 18, 0.44 s and 34.
            float shaped = JujutsuEase.InQuad(weight);
            Emit(position,
                Mathf.Lerp(TapAmplitude, HeavyAmplitude, shaped) * amplitudeScale,
                Mathf.Lerp(TapFrequency, HeavyFrequency, shaped),
                Mathf.Lerp(TapDuration, HeavyDuration, shaped) * durationScale,
                Mathf.Lerp(TapRadius, HeavyRadius, shaped), StrikePhase);
        }

        private static void Play(Vector3 position, float amplitude, float frequency, float duration, float radius, bool important, float cycleOffset)
        {
            if (Blocked(important))
            {
                return;
            }
            Emit(position, amplitude, frequency, duration, radius, cycleOffset);
        }

        private static bool Blocked(bool important)
        {
            NoticeStageChange();
            if (silencedForStage || Time.time < silencedUntil)
            {
                return true;
            }
            // A light shake this close behind the previous one is skipped.
            if (!important && Time.time - lastShakeAt < MinimumInterval)
            {
                return true;
            }
            return false;
        }

        private static void NoticeStageChange()
        {
            float clock = Time.timeSinceLevelLoad;
            // Time since level load restarts when a stage loads. A drop of more than half a second
            // therefore marks a new stage. For example, a last value of 300 and a current value of
            // 0.2 resets every failure counter and every silence.
            if (clock + 0.5f < lastLevelClock)
            {
                failures = 0;
                silencedUntil = -999f;
                silencedForStage = false;
                failureLogged = false;
            }
            lastLevelClock = clock;
        }

        private static void Emit(Vector3 position, float amplitude, float frequency, float duration, float radius, float cycleOffset)
        {
            try
            {
                var wave = new Wave { amplitude = amplitude, frequency = frequency, cycleOffset = cycleOffset };
                ShakeEmitter.CreateSimpleShakeEmitter(position, wave, duration, radius, true);
                // This is set only after the emitter call returns, so a failed shake does not push
                // back the next light one.
                lastShakeAt = Time.time;
            }
            catch (System.Exception exception)
            {
                failures++;
                silencedUntil = Time.time + FailureRest;
                if (!failureLogged)
                {
                    failureLogged = true;
                    Plugin.Log?.LogWarning("camera shake: failed rest=" + FailureRest + "s gameplay=ok ex=" + exception);
                }
                // Failures accumulate for the whole stage. The fourth one turns shaking off until
                // the clock reset above.
                if (failures >= FailureLimit && !silencedForStage)
                {
                    silencedForStage = true;
                    Plugin.Log?.LogWarning("camera shake: off until next stage failures=" + failures);
                }
            }
        }
    }
}
