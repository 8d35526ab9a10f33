/*
 * Maps a normalised time or a running clock to easing, pulse and flicker values used for visual
 * timing. The easing functions clamp their input to 0..1 first, so out-of-range times return the
 * endpoint values. Snap, Spike and Beat are built from OutCubic and OutQuint, and Curve samples
 * any of these into an AnimationCurve.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuEase
    {
        internal static float OutExpo(float t)
        {
            t = Mathf.Clamp01(t);
            // The formula alone reaches only about 0.999 at t = 1, so the end is forced to exactly
            // 1.
            return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
        }

        internal static float OutQuint(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u * u * u;
        }

        internal static float OutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1f - t;
            return 1f - u * u * u;
        }

        internal static float InCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        internal static float InQuad(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        internal static float InOut(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        internal static float OutBack(float t, float overshoot = 0.4f)
        {
            t = Mathf.Clamp01(t);
            float c3 = overshoot * 2.70158f;
            float u = t - 1f;
            // Starts at 0 and ends at 1, rising above 1 partway, with larger overshoot giving a
            // bigger bump.
            return 1f + (c3 + 1f) * u * u * u + c3 * u * u;
        }

        internal static float OutElastic(float t, float rings = 3f)
        {
            t = Mathf.Clamp01(t);
            // Endpoints are returned as is; the formula would give 1 at t = 0. In between, rings
            // full sine cycles decay around 1.
            if (t <= 0f || t >= 1f) return t;
            return 1f + Mathf.Pow(2f, -9f * t) * Mathf.Sin(t * Mathf.PI * 2f * rings);
        }

        // Holds 1 until `hold`, then eases out to 0.
        internal static float Snap(float t, float hold = 0.12f)
        {
            t = Mathf.Clamp01(t);
            if (t <= hold) return 1f;
            // Remaps the span after hold to 0..1. With hold 0.12 and t 0.56, u is 0.5 and the
            // result is 1 − 0.875 = 0.125.
            float u = (t - hold) / Mathf.Max(0.0001f, 1f - hold);
            return 1f - OutCubic(u);
        }

        // Quick out to the peak, eased settle after it: a hit's own life.
        internal static float Spike(float t, float peak = 0.15f)
        {
            t = Mathf.Clamp01(t);
            peak = Mathf.Clamp(peak, 0.01f, 0.99f);
            // With peak 0.15 and t 0.075, OutQuint(0.5) gives about 0.969 on the way up.
            if (t <= peak) return OutQuint(t / peak);
            return 1f - OutCubic((t - peak) / (1f - peak));
        }

        // Deterministic two-oscillator sum so flicker reproduces frame for frame.
        internal static float Flicker(float time, float rate = 11f)
        {
            // The amplitudes sum to 0.5, so the result stays within 0..1.
            return 0.5f
                   + 0.32f * Mathf.Sin(time * rate)
                   + 0.18f * Mathf.Sin(time * rate * 2.371f + 1.7f);
        }

        internal static float FlickerScaled(float time, float low = 0.75f, float rate = 11f)
        {
            return Mathf.Lerp(low, 1f, Mathf.Clamp01(Flicker(time, rate)));
        }

        internal static float Beat(float time, float period)
        {
            if (period <= 0.0001f) return 0f;
            // 1 at the start of each period, easing to 0 before the next; with period 2 and time 3
            // the phase is 0.5 and the result 0.125.
            return 1f - OutCubic(Mathf.Repeat(time, period) / period);
        }

        // 0..1 over [from, to], clamped beyond those bounds.
        internal static float Window(float t, float from, float to)
        {
            // A span of zero or less acts as a step at to.
            if (to - from <= 0.0001f) return t >= to ? 1f : 0f;
            return Mathf.Clamp01((t - from) / (to - from));
        }

        // Samples a shape into an AnimationCurve with smoothed tangents.
        internal static AnimationCurve Curve(System.Func<float, float> shape, int samples = 12)
        {
            // At least two keys so the curve spans both 0 and 1.
            samples = Mathf.Max(2, samples);
            var keys = new Keyframe[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)(samples - 1);
                keys[i] = new Keyframe(t, shape(t));
            }
            var curve = new AnimationCurve(keys);
            for (int i = 0; i < samples; i++) curve.SmoothTangents(i, 0f);
            return curve;
        }
    }
}
