namespace GojoSatoruMod.Visuals
{
    using GojoSatoruMod.Content;
    using RoR2;
    using UnityEngine;

    // Sizes effects to the body they land on. Size is one question asked in
    // one place: what is this body's radius, and where is its middle.
    internal static class JujutsuFxScale
    {
        // Size assumed when a body cannot be read.
        internal const float DefaultBodyRadius = 1.1f;

        private const float MinimumBodyRadius = 0.45f;
        private const float MaximumBodyRadius = 4f;

        // Damage coefficients that Weight maps to 0 and to 1.
        private const float JabCoefficient = 1f;
        private const float DetonationCoefficient = 40f;

        /// <summary>
        /// Set on the first failed read and never cleared here, so from then on BodyRadius and Core
        /// stop touching the body.
        /// </summary>
        private static bool readFailed;

        // Usable floor for the victim's size: bestFitRadius if there is one,
        // otherwise the capsule radius.
        internal static float BodyRadius(CharacterBody body)
        {
            // Unity's bool test also treats a destroyed body as missing.
            if (!body || readFailed)
            {
                return DefaultBodyRadius;
            }

            var radius = DefaultBodyRadius;
            try
            {
                var bestFit = body.bestFitRadius;
                if (Usable(bestFit))
                {
                    radius = bestFit;
                }
                else
                {
                    var capsule = body.radius;
                    if (Usable(capsule))
                    {
                        radius = capsule;
                    }
                }
            }
            catch (System.Exception exception)
            {
                Disable(exception);
                return DefaultBodyRadius;
            }

            // Example: a reading of 0.3 becomes 0.45 and one of 6 becomes 4.
            return Mathf.Clamp(radius, MinimumBodyRadius, MaximumBodyRadius);
        }

        // A length that should look the same on any body.
        internal static float Of(CharacterBody body, float multiple)
        {
            // Example: radius 1.1 and multiple 2 give 2.2. A multiple that is zero, negative, NaN
            // or 10000 and up gives 0.
            return Usable(multiple) ? BodyRadius(body) * multiple : 0f;
        }

        // The middle of this body. corePosition where the game has one, half a
        // radius above the feet otherwise, and the same guess a failed read can force.
        internal static Vector3 Core(CharacterBody body)
        {
            if (!body)
            {
                return Vector3.zero;
            }

            var transform = body.transform;
            if (!transform)
            {
                return Vector3.zero;
            }

            var feet = transform.position;
            var guess = feet + Vector3.up * (BodyRadius(body) * 0.5f);
            if (readFailed)
            {
                return guess;
            }

            Vector3 core;
            try
            {
                core = body.corePosition;
            }
            catch (System.Exception exception)
            {
                Disable(exception);
                return guess;
            }

            // Rejects a core more than 1e6 units from the origin, and one within 0.001 units of
            // the feet, which would put the effect on the floor.
            if (core.sqrMagnitude < 1e12f && (core - feet).sqrMagnitude >= 1e-6f)
            {
                return core;
            }

            return guess;
        }

        // 0 for a basic jab, 1 for the weakest payload, on a log scale because
        // damage coefficients cover two orders of magnitude.
        internal static float Weight(float damageCoefficient)
        {
            // Written as a negated comparison so NaN also maps to 0.
            if (!(damageCoefficient > JabCoefficient))
            {
                return 0f;
            }

            var ceiling = Mathf.Log(DetonationCoefficient);
            // Example: coefficient 6.3 gives ln 6.3 / ln 40, about 1.84 / 3.69 = 0.5. Coefficients
            // of 40 and above give 1.
            return Mathf.Clamp01(Mathf.Log(damageCoefficient / JabCoefficient) / ceiling);
        }

        // Drop once, then answer every later call with the unmeasured size so
        // the FX keep shape.
        private static void Disable(System.Exception exception)
        {
            readFailed = true;
            Plugin.Log?.LogWarning($"body sizing: read failed state=off scale=default ex={exception}");
        }

        private static bool Usable(float value)
        {
            // NaN fails both comparisons and is rejected.
            return value > 0f && value < 10000f;
        }
    }
}
