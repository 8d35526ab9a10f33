/*
 * Adds point lights to effects under a shared cap and fades flash lights out over time. TryAdd
 * records every light it makes in a static list, after first removing destroyed or disabled ones.
 * Minor lights are refused once six are live, while major lights always go through and still count
 * toward that cap. Flash lights an existing object and Borrow creates a temporary object at a
 * position; both attach a FlashEnvelope that drives the intensity and removes the light, and also
 * the object when it was created here. Any exception while building a flash turns flashes and
 * borrowed lights off from then on.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxLights
    {
        /// <summary>
        /// Number of live lights above which minor lights are refused.
        /// </summary>
        private const int Budget = 6;

        /// <summary>
        /// Effects smaller than this radius get no minor light at all.
        /// </summary>
        internal const float MinorRadiusThreshold = 0.8f;

        /// <summary>
        /// Holds lights from both kinds of request; entries leave only through Prune.
        /// </summary>
        private static readonly List<Light> granted = new List<Light>();
        private static bool failureLogged;

        // Null when there is no host or the budget is spent.
        internal static Light TryAdd(GameObject host, Color colour, float intensity,
            float range, bool major)
        {
            if (!host)
            {
                return null;
            }
            Prune();
            // Major lights skip the cap but are still added to the list, so they can crowd out
            // later minor ones.
            if (!major && granted.Count >= Budget)
            {
                return null;
            }
            Light light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.intensity = intensity;
            light.range = Mathf.Max(1.0f, range);
            light.shadows = LightShadows.None;
            // Major lights are forced to per-pixel rendering; minor ones are left to Unity's
            // quality settings.
            light.renderMode = major ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
            granted.Add(light);
            return light;
        }

        internal static Light TryAddMinor(GameObject host, Color colour, float intensity,
            float range, float effectRadius)
        {
            if (effectRadius < MinorRadiusThreshold)
            {
                return null;
            }
            return TryAdd(host, colour, intensity, range, false);
        }

        internal static Light Flash(GameObject host, Color colour, float intensity,
            float range, float duration)
        {
            return Attach(host, colour, intensity, range, duration, false);
        }

        internal static void Borrow(Vector3 position, Color colour, float intensity,
            float range, float duration)
        {
            if (failureLogged)
            {
                return;
            }
            // The new object is created at the given position and marked as owned, so the envelope
            // destroys it at the end.
            Attach(new GameObject("JujutsuBorrowedLight") { transform = { position = position } },
                colour, intensity, range, duration, true);
        }

        private static Light Attach(GameObject host, Color colour, float intensity,
            float range, float duration, bool ownsHost)
        {
            if (!host)
            {
                return null;
            }
            if (failureLogged)
            {
                // Even when flashes are off, an object created by Borrow is destroyed rather than
                // left behind.
                Discard(host, ownsHost);
                return null;
            }
            // A failed build destroys its host instead of handing back a half-lit orphan.
            try
            {
                Light light = TryAdd(host, colour, intensity, range, true);
                if (!light)
                {
                    Discard(host, ownsHost);
                    return null;
                }
                FlashEnvelope envelope = host.AddComponent<FlashEnvelope>();
                envelope.Begin(light, intensity, duration, ownsHost);
                return light;
            }
            catch (Exception ex)
            {
                failureLogged = true;
                Plugin.Log?.LogWarning(
                    $"borrowed light: build failed state=off gameplay=unaffected ex={ex}");
                Discard(host, ownsHost);
                return null;
            }
        }

        private static void Discard(GameObject host, bool ownsHost)
        {
            if (ownsHost && host)
            {
                UnityEngine.Object.Destroy(host);
            }
        }

        private static void Prune()
        {
            // Iterates backwards so RemoveAt does not skip the element that shifts down.
            for (int i = granted.Count - 1; i >= 0; i--)
            {
                Light light = granted[i];
                // Finish disables a light before destroying it, so Prune drops it at once even
                // though Destroy only takes effect later.
                if (!light || !light.enabled)
                {
                    granted.RemoveAt(i);
                }
            }
        }

        private sealed class FlashEnvelope : MonoBehaviour
        {
            private const float PeakAt = 0.12f;
            private Light pointLight;
            private float peak;
            private float release;
            private float duration;
            private float age;
            private bool owns;

            internal void Begin(Light light, float peakIntensity, float lifetime, bool ownsObject)
            {
                pointLight = light;
                peak = Mathf.Max(0f, peakIntensity);
                duration = Mathf.Max(0.02f, lifetime);
                owns = ownsObject;
                // The flash ends once intensity falls to 6% of the peak, with 0.05 as a minimum; a
                // peak of 10 gives 0.6.
                release = Mathf.Max(0.05f, peak * 0.06f);
            }

            private void Update()
            {
                if (!pointLight)
                {
                    Finish();
                    return;
                }
                age += Time.deltaTime;
                float t = age / duration;
                float intensity = peak * JujutsuEase.Spike(t, PeakAt);
                pointLight.intensity = intensity;
                // The t > PeakAt check stops a low value before the peak point from ending the
                // flash early.
                if (t > PeakAt && intensity <= release)
                {
                    Finish();
                }
            }

            // Light and owned host leave together.
            private void Finish()
            {
                if (pointLight)
                {
                    pointLight.enabled = false;
                    UnityEngine.Object.Destroy(pointLight);
                }
                if (owns)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                // On an object this class did not create, only the envelope removes itself and the
                // object stays.
                UnityEngine.Object.Destroy(this);
            }
        }
    }
}
