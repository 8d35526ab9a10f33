namespace GojoSatoruMod.Visuals
{
    using GojoSatoruMod.Content;
    using UnityEngine;
    using RoR2;

    // Ground marks left where a fight happened: a disc that follows the
    // sampled floor, with a torn rim, held for a moment and then faded out.
    internal static class JujutsuFxScorch
    {
        // Height of the mark above the sampled floor.
        private const float BaseLift = 0.05f;
        // Share of the ground relief added to the lift.
        private const float ReliefShare = 0.3f;
        private const float MaximumLift = 0.6f;
        // The held beat, then the rest fades.
        private const float HoldShare = 0.15f;
        // Stains smaller than this are subject to the scorch budget.
        private const float ScuffRadius = 4f;
        // Fraction of the disc the rim band occupies.
        private const float RimBand = 0.55f;
        // Residue alpha share, and the shortest life a mark is given.
        private const float ResidueShare = 0.1f;

        private static bool hooked;
        private static bool failureLogged;
        private static bool additiveFallbackLogged;

        // Holds a mark, fades it out, then frees its mesh.
        private sealed class Fade : MonoBehaviour
        {
            private Mesh mesh;
            private Material material;
            private Color colour;
            private float glow;
            private float duration;
            private float hold;
            private float age;

            internal void Begin(Mesh ownedMesh, Material ownedMaterial, Color baseColour, float baseGlow, float life)
            {
                mesh = ownedMesh;
                material = ownedMaterial;
                colour = baseColour;

                glow = baseGlow;
                duration = Mathf.Max(ResidueShare, life);
                // Example: life 16 holds 2.4 s and fades for 13.6 s, while life 0.75 holds 0.2 s.
                // The hold never exceeds half the life.
                hold = Mathf.Min(Mathf.Clamp(duration * HoldShare, 0.2f, 2.5f), duration * 0.5f);

                Apply(1f);
            }

            private void Update()
            {
                // failureLogged is shared by every mark, so one failure anywhere stops all fades,
                // not just this one.
                if (failureLogged)
                {
                    // Keep the mark where it is rather than spending the
                    // frame on a broken shader.
                    enabled = false;
                    return;
                }

                age += Time.deltaTime;

                if (age >= duration)
                {
                    Destroy(gameObject);
                    return;
                }

                if (age <= hold)
                {
                    // Full strength until the hold ends.
                    return;
                }

                // The hold is at most half the duration, so the fade span is at least half the
                // life. The Max only guards the division.
                var progress = (age - hold) / Mathf.Max(0.0001f, duration - hold);

                try
                {
                    Apply(1f - JujutsuEase.InQuad(progress));
                }
                catch (System.Exception exception)
                {
                    failureLogged = true;
                    Plugin.Log?.LogWarning($"scorch: fade failed mark=removed state=off scope=run gameplay=ok ex={exception}");
                    Destroy(gameObject);
                }
            }

            private void Apply(float alpha)
            {
                JujutsuFxMaterials.SetEnvelope(material, colour, alpha, glow);
            }

            private void OnDestroy()
            {
                // The mesh belongs to this mark and is freed whichever path destroys the object.
                if (mesh)
                {
                    Destroy(mesh);
                }
            }
        }

        // Lays a mark on the ground around `position`. Dark marks burn with an
        // alpha-blended material where one is available; light ones are an
        // additive residue.
        internal static void Mark(Vector3 position, Color colour, float radius,
            float duration = 16f, bool dark = true)
        {
            if (failureLogged)
            {
                return;
            }

            // Declared outside the try so the catch can destroy a half-built mark.
            GameObject marked = null;
            Mesh mesh = null;
            try
            {
                Hook();

                // Clamped at both ends: a runaway value from a corrupted call
                // site degrades to a sane mark.
                radius = Mathf.Clamp(radius, 0.75f, 120f);
                duration = Mathf.Clamp(duration, 0.75f, 90f);

                // Small stains are skipped when the scorch budget is full;
                // large ones always draw.
                if (radius < ScuffRadius &&
                    JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Scorch, 1) < 1)
                {
                    return;
                }

                // Both quantities follow the radius.
                var spokes = Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f) + 10, 14, 32);
                // Example: radius 4 samples 16 spokes and 3 rings. Radius 20 hits the caps of 32
                // and 5.
                var rings = Mathf.Clamp(Mathf.RoundToInt(radius * 0.2f) + 2, 3, 5);
                var field = JujutsuGroundField.Sample(position, radius, spokes, rings);
                if (!field.HasFloor)
                {
                    return;
                }

                var seed = Seed(position);

                // One mesh laid onto the sampled ground.
                var sheet = JujutsuFxMesh.Object("JujutsuScorchMark", out mesh, out var renderer);
                marked = sheet;
                sheet.transform.position = position;

                // The sheet is sampled twice as finely as the field. Vertices are offsets from
                // `position` because the object sits there.
                JujutsuFxMesh.Sheet(mesh, Mathf.Min(24, rings * 2), Mathf.Min(96, spokes * 2), radius,
                    (angle, distance) => field.PointAt(angle, distance, LiftAt(field, angle, distance)) - position,
                    (angle, ringT) => Shade(field, radius, seed, angle, ringT));

                var material = Resolve(colour, dark, out var baseColour, out var glow);
                renderer.sharedMaterial = material;
                JujutsuFxMaterials.Claim(sheet, material);
                sheet.AddComponent<Fade>().Begin(mesh, material, baseColour, glow, duration);
                JujutsuFxBudget.Register(sheet, JujutsuFxBudget.Kind.Scorch);
            }
            catch (System.Exception exception)
            {
                // This flag is never reset here. From now on Mark returns at once and every live
                // mark stops fading.
                failureLogged = true;
                if (marked)
                {
                    Object.Destroy(marked);
                }
                if (mesh)
                {
                    Object.Destroy(mesh);
                }
                Plugin.Log?.LogWarning($"scorch: failed state=off scope=run gameplay=ok ex={exception}");
            }
        }

        private static void Hook()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            // Subscribed once. Every stage start clears the scorch budget.
            Stage.onStageStartGlobal += Forget;
        }

        private static void Forget(Stage stage)
        {
            JujutsuFxBudget.Clear(JujutsuFxBudget.Kind.Scorch);
        }

        // Light marks are an additive residue; dark marks blend soot-dark over
        // the ground where a shader can draw dark, and fall back to a faint
        // additive stain where none can.
        private static Material Resolve(Color colour, bool dark, out Color baseColour, out float glow)
        {
            if (!dark)
            {
                baseColour = colour;
                // Light residue keeps a tenth of the requested alpha.
                baseColour.a = colour.a * ResidueShare;
                glow = 1.6f;
                return JujutsuFxMaterials.CreateLineMaterial(
                    "matJujutsuScorchResidue", baseColour, glow, JujutsuFxTextures.Scorch);
            }

            if (JujutsuFxMaterials.CanDrawDark)
            {
                // Example: pure red becomes (0.18, 0, 0), 82% of the way to black.
                baseColour = Color.Lerp(colour, Color.black, 0.82f);
                baseColour.a = colour.a * 0.85f;
                glow = 1f;
                return JujutsuFxMaterials.CreateBlendedMaterial(
                    "matJujutsuScorchBurn", baseColour, JujutsuFxTextures.Scorch);
            }

            if (!additiveFallbackLogged)
            {
                additiveFallbackLogged = true;
                Plugin.Log?.LogInfo("scorch: no alpha-blended shader burns=additive-stain look=faint-glow");
            }
            baseColour = Color.Lerp(colour, Color.black, 0.55f);
            baseColour.a = colour.a * 0.35f;
            glow = 0.55f;
            return JujutsuFxMaterials.CreateLineMaterial(
                "matJujutsuScorchStain", baseColour, glow, JujutsuFxTextures.Scorch);
        }

        // Lift above the floor at the nearest sampled spoke and ring, raised
        // by the local relief and capped.
        private static float LiftAt(JujutsuGroundField field, float angle, float distance)
        {
            // The angle wraps to one turn. Rounding up to Spokes wraps back to spoke 0 through the
            // remainder.
            var spoke = Mathf.RoundToInt(Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * field.Spokes) % field.Spokes;
            // The outer edge maps to ring Rings, so ring indices run from 0 to Rings inclusive.
            var ring = Mathf.Clamp(Mathf.RoundToInt(distance / field.Radius * field.Rings), 0, field.Rings);
            // Example: relief 1 lifts 0.35. Relief 2 would give 0.65 and is capped at 0.6.
            return Mathf.Min(MaximumLift, BaseLift + field.Relief(spoke, ring) * ReliefShare);
        }

        private static Color Shade(JujutsuGroundField field, float radius, int seed, float angle, float ringT)
        {
            // The outer band dims the stain's edge at a torn radius, and the
            // ground coverage carves out what has no floor under it.
            var rim = Mathf.Clamp01((Mathf.Lerp(0.68f, 1f, Tear(angle, seed)) - ringT) / RimBand);
            var ring = JujutsuEase.InOut(rim);

            var tear = Mathf.Lerp(Tear(angle, seed + 31), Tear(angle * 2f, seed + 53), ringT);

            // Inside the rim, the tear takes away at most 28% of the alpha.
            var alpha = ring * (0.72f + 0.28f * tear)
                * field.CoverageAt(angle, ringT * radius);

            return new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
        }

        // Phased breakup from summed sines; amplitudes sum under 1 around
        // the 0.5 midpoint.
        private static float Tear(float angle, int seed)
        {
            // The C# remainder keeps the sign of a negative seed, so the phase lies between about
            // -6.27 and 6.27.
            var phase = (seed % 997) * 0.0063f;
            // The amplitudes add to exactly 0.5, so the sum already stays within 0..1.
            return Mathf.Clamp01(0.5f
                + 0.3f * Mathf.Sin(angle * 3f + phase)
                + 0.14f * Mathf.Sin(angle * 7f + phase * 2.7f)
                + 0.06f * Mathf.Sin(angle * 13f + phase * 5.3f));
        }

        // Spatial hash: two marks at the same spot tear the same way, marks
        // at different spots do not.
        private static int Seed(Vector3 position)
        {
            // The products overflow and wrap in the default unchecked context. Positions within
            // one rounding cell (about 0.14 units along x) share a seed.
            return Mathf.RoundToInt(position.x * 7.31f) * 73856093
                 ^ Mathf.RoundToInt(position.y * 3.17f) * 19349663
                 ^ Mathf.RoundToInt(position.z * 11.13f) * 83492791;
        }

    }
}
