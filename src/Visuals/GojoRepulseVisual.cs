/*
 * Plays a radial repulsion burst: Initialize clamps the radius (minimum 1) and the life (minimum
 * 0.2), derives a weight from the radius, samples the ground and builds spokes, a ground skirt,
 * layered flares, an optional cone and a light, then calls Fire once. Fire starts the one-shot
 * effects: a shake, a surface impact, an optional showstopper, and a timed sequence of motes,
 * debris and scorch gated by weight. Each frame Update advances age, eases the phase and reshapes
 * every part, calling Finish once age reaches duration. Initialize must run before the first
 * Update, which reads the arrays it fills.
 */
using System;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Repulsion's burst expands outward and vanishes, pulling nothing in. Rays shoot
    // away from the caster, a skirt ring spreads along the ground and a flash blooms
    // at the centre; an aimed burst adds a launch cone. Heavy bursts also flash the
    // screen and briefly hold the nearest body in place.
    internal sealed class GojoRepulseVisual : GojoEffectVisual
    {
        /// <summary>
        /// Spoke count; spoke i takes layer i % Layers.Length, so the spokes cycle through the
        /// layer skins.
        /// </summary>
        const int Spokes = 20;
        const int SkirtSegments = 64;
        /// <summary>
        /// Weight at or above which Fire also runs Showstopper.
        /// </summary>
        const float ShowstopperWeight = 0.85f;

        LineRenderer[] spokes;
        Vector3[] spokeDirections;
        float[] spokeWidths;
        Skin[] spokeSkins;
        Transform[] flares;
        Skin[] flareSkins;
        GameObject skirt;
        Mesh skirtMesh;
        Skin skirtSkin;
        GameObject cone;
        Mesh coneMesh;
        Skin coneSkin;
        JujutsuGroundField ground;
        /// <summary>
        /// Cached once so the per-frame Ring call reuses one delegate instead of converting the
        /// method group, which allocates, every frame.
        /// </summary>
        Func<float, float> skirtLift;
        Light light;
        Color colour;
        float radius;
        float weight;
        /// <summary>
        /// Ring radius for the current frame: UpdateSkirt writes it before Ring, and SkirtLiftAt
        /// reads it while Ring samples heights.
        /// </summary>
        float skirtRadius;
        float lightPeak;

        internal void Initialize(Color tint, float effectRadius, float life, bool aimed)
        {
            colour = tint;
            look = LookFor(tint);
            // For example, a radius of 0.4 becomes 1, so every later multiple of radius stays
            // visible.
            radius = Mathf.Max(1f, effectRadius);
            duration = Mathf.Max(0.2f, life);
            weight = WeightFor(radius);
            // Samples a margin 1.3 times the radius; the result may be null, and Fire and
            // SkirtLiftAt check for that.
            ground = SampleGround(radius * 1.3f);
            skirtLift = SkirtLiftAt;
            skirtRadius = radius;

            BuildSpokes();
            BuildSkirt();
            BuildFlash();
            if (aimed)
                BuildCone();

            // Light peak from weight: 0 gives 4, 0.5 gives 10, 1 gives 16. Update scales it by a
            // spike over the phase.
            lightPeak = Mathf.Lerp(4f, 16f, weight);
            light = JujutsuFxLights.TryAdd(gameObject, colour, lightPeak, radius * 2.6f, true);

            // Runs last because it reads ground, weight, radius and duration, which are set above.
            Fire(aimed);
        }

        void BuildSpokes()
        {
            // One material per layer, shared by every spoke on that layer, so a single Envelope
            // call fades them all.
            spokeSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                Color layerColour = colour;
                layerColour.a = 0.95f;
                spokeSkins[i] = MakeSkin("matGojoRepulseSpoke" + Layers[i],
                    layerColour, Layers[i], JujutsuFxTextures.Streak);
            }

            spokes = new LineRenderer[Spokes];
            spokeDirections = new Vector3[Spokes];
            spokeWidths = new float[Spokes];
            for (int i = 0; i < Spokes; i++)
            {
                // Directions cover the whole sphere, so some spokes point below the ground.
                spokeDirections[i] = UnityEngine.Random.onUnitSphere;
                int layer = i % Layers.Length;
                // Width factor from layer / 2: layer 0 gives 0.03, layer 1 gives 0.065, layer 2
                // and above give 0.1 (Lerp clamps), times a random jitter of 0.7 to 1.3. For
                // radius 10 on layer 1 that is 0.65 × jitter.
                spokeWidths[i] = radius * Mathf.Lerp(0.03f, 0.1f, layer / 2f) * UnityEngine.Random.Range(0.7f, 1.3f);
                spokes[i] = MakeLine("RepulseSpoke_" + i, spokeSkins[layer].Material, 2, spokeWidths[i]);
            }
        }

        void BuildSkirt()
        {
            Color skirtTint = colour;
            skirtTint.a = 0.9f;
            skirtSkin = MakeSkin("matGojoRepulseSkirt", skirtTint, JujutsuFxLayer.Body, null);
            skirt = MakeMeshChild("RepulseSkirt", skirtSkin.Material, upright: true, out skirtMesh);
        }

        void BuildCone()
        {
            Color coneTint = colour;
            coneTint.a = 0.85f;
            coneSkin = MakeSkin("matGojoRepulseCone", coneTint, JujutsuFxLayer.Core, null);
            cone = MakeMeshChild("RepulseCone", coneSkin.Material, upright: false, out coneMesh);
            // Built once at unit size and stretched per frame by UpdateCone. Segment count is
            // round(1.5 × radius) + 12, clamped to 12..48: radius 4 gives 18, and radius 30 gives
            // 57, clamped to 48.
            JujutsuFxMesh.Cone(coneMesh, 1f, 1f, new Color(1f, 1f, 1f, 0.95f), new Color(1f, 1f, 1f, 0f),
                Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f) + 12, 12, 48), 0.3f, GetInstanceID());
        }

        void BuildFlash()
        {
            flares = new Transform[Layers.Length];
            flareSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                Color flashTint = colour;
                flashTint.a = 1f;
                // The last argument alternates in sign and grows with index: -60, 84, -180 for
                // indices 0, 1, 2.
                flares[i] = MakeFlare("RepulseFlash" + Layers[i], flashTint, Layers[i],
                    (i % 2 == 0 ? -60f : 42f) * (1f + i), out flareSkins[i]);
            }
        }

        void Fire(bool aimed)
        {
            Vector3 at = transform.position;
            // Unaimed bursts point straight up.
            Vector3 aim = aimed ? transform.forward : Vector3.up;
            // Falls back to the burst position when no floor was found.
            Vector3 floor = ground != null && ground.HasFloor ? ground.GroundUnder(at, 0f) : at;

            // Copied to locals so that the scheduled callbacks keep the values fixed at fire time
            // rather than reading this component later.
            Color tint = colour;
            float span = radius;
            float level = weight;

            JujutsuFxShake.Directional(at, aim, level);
            JujutsuImpact.Surface(floor, Vector3.up, span * 0.6f, transmit: false);

            if (level >= ShowstopperWeight)
                Showstopper(at, span, level, tint);

            // The sequence lasts max(duration, 0.6) + 0.4 s, so a 0.3 s burst runs 1.0 s and the
            // last step at 0.3 s always falls inside it.
            JujutsuFxSequence.Run(Mathf.Max(duration, 0.6f) + 0.4f)
                .AtSeconds(0.05f, () => JujutsuMotes.Burst(at, aim, tint, span * 0.5f,
                    JujutsuMoteKind.Spark, Mathf.RoundToInt(Mathf.Lerp(8f, 34f, level))))
                .AtSeconds(0.18f, () =>
                {
                    // Light bursts skip debris. From a weight of 0.35 upward the piece count runs
                    // from 5 to 26 (weight 0.5 gives round(15.5) = 16).
                    if (level < 0.35f)
                        return;
                    JujutsuFxDebris.Throw(floor, Vector3.up, tint, span * 0.6f,
                        Mathf.RoundToInt(Mathf.Lerp(5f, 26f, level)), 0f, 0.95f);
                })
                .AtSeconds(0.3f, () =>
                {
                    // Dust and embers always appear. Smoke joins from a weight of 0.55, and a dark
                    // scorch from 0.72 sized by Lerp(8, 22, level).
                    JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.7f, JujutsuMoteKind.Dust, 0);
                    JujutsuMotes.Burst(at, aim, tint, span * 0.45f, JujutsuMoteKind.Ember, 0);
                    if (level >= 0.55f)
                        JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.8f,
                            JujutsuMoteKind.Smoke, 0);
                    if (level >= 0.72f)
                        JujutsuFxScorch.Mark(floor, tint, span * 0.85f,
                            Mathf.Lerp(8f, 22f, level), dark: true);
                });
        }

        void Showstopper(Vector3 at, float span, float level, Color tint)
        {
            // Flash strength scales with the share returned for a sphere of 3.2 × span, and a
            // share of 0.05 or less skips the flash.
            float visibility = ScreenShare(at, span * 3.2f);
            if (visibility > 0.05f)
            {
                Color flash = Color.Lerp(tint, Color.white, 0.72f);
                // At weight 0.85 the alpha is 0.35 + 0.6 × 0.85 = 0.86, before being multiplied by
                // visibility.
                flash.a = Mathf.Lerp(0.35f, 0.95f, level) * visibility;
                JujutsuFxScreen.Flash(flash, 0.26f);
            }

            // The search reach is half the span, capped at 8: a span of 20 searches only 8.
            CharacterBody struck = NearestBody(at, Mathf.Min(span * 0.5f, 8f));
            if (struck)
                JujutsuFxHitStop.Hold(struck, 0.09f, freezeMotion: false);
        }

        /// <summary>
        /// Returns how far the ground at this angle, on the current skirt radius, sits above or
        /// below the burst origin, so the ring follows the terrain. Without a floor it returns 0,
        /// and the ring stays flat.
        /// </summary>
        float SkirtLiftAt(float angle)
        {
            if (ground == null || !ground.HasFloor)
                return 0f;
            return ground.PointAt(angle, skirtRadius, 0.07f).y - transform.position.y;
        }

        void Update()
        {
            age += Time.deltaTime;
            float t = Phase;
            // outward drives all expansion, and fade is the shared opacity envelope for spokes and
            // skirt.
            float outward = JujutsuEase.OutExpo(t);
            float fade = JujutsuEase.Snap(t, 0.1f);

            UpdateSpokes(t, outward, fade);
            UpdateSkirt(t, outward, fade);
            UpdateCone(t, fade);
            UpdateFlash(t);

            if (light)
                light.intensity = lightPeak * JujutsuEase.Spike(t, 0.06f);

            if (age >= duration)
                Finish();
        }

        void UpdateSpokes(float t, float outward, float fade)
        {
            for (int i = 0; i < spokes.Length; i++)
            {
                LineRenderer spoke = spokes[i];
                if (!spoke)
                    continue;

                // With r = 10: at the start far = 1.8 and near = max(0, 1.8 - 5.5) = 0, a ray from
                // the centre; at the end far = 15 and near = 13.4, a short dash at the rim.
                float far = Mathf.Lerp(radius * 0.18f, radius * 1.5f, outward);
                float near = Mathf.Max(0f, far - radius * Mathf.Lerp(0.55f, 0.16f, outward));
                spoke.SetPosition(0, spokeDirections[i] * near);
                spoke.SetPosition(1, spokeDirections[i] * far);
                // Spokes thin to 15% of their width as they fly out.
                spoke.widthMultiplier = spokeWidths[i] * Mathf.Lerp(1f, 0.15f, outward);
                // Gradient from transparent at the inner end to opaque at the outer tip.
                spoke.startColor = new Color(1f, 1f, 1f, 0f);
                spoke.endColor = new Color(1f, 1f, 1f, 1f);
            }
            for (int i = 0; i < spokeSkins.Length; i++)
                spokeSkins[i].Envelope(fade);
        }

        void UpdateSkirt(float t, float outward, float fade)
        {
            if (!skirt || !skirtMesh)
                return;

            // Grows from 0.12 to 1.55 times the radius. It is set before Ring because skirtLift
            // reads it.
            skirtRadius = radius * Mathf.Lerp(0.12f, 1.55f, outward);
            // Band thickness shrinks from 0.3r to 0.045r. The inner edge sits depth inside
            // skirtRadius and the outer edge 0.4 × depth outside. With r = 10 at the start, inner
            // = max(0.02, 1.2 - 3) = 0.02 and outer = 2.4; the floors keep the outer edge beyond
            // the inner.
            float depth = radius * Mathf.Lerp(0.3f, 0.045f, JujutsuEase.OutCubic(t));
            JujutsuFxMesh.Ring(skirtMesh, Mathf.Max(0.02f, skirtRadius - depth),
                Mathf.Max(0.04f, skirtRadius + depth * 0.4f), new Color(1f, 1f, 1f, 0.1f),
                new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f), SkirtSegments, 0.4f,
                GetInstanceID(), skirtLift);
            skirtSkin.Envelope(fade);
        }

        void UpdateCone(float t, float fade)
        {
            if (!cone)
                return;

            float length = radius * Mathf.Lerp(0.2f, 0.72f, JujutsuEase.OutQuint(t));
            float reach = radius * Mathf.Lerp(0.3f, 1.35f, JujutsuEase.OutExpo(t));
            // Width grows from 0.2r to 0.72r and the z length from 0.3r to 1.35r, so the cone
            // lengthens faster than it widens.
            cone.transform.localScale = new Vector3(length, length, reach);
            // The cone gets its own, quicker snap multiplied by the shared fade.
            coneSkin.Envelope(JujutsuEase.Snap(t, 0.07f) * fade);
        }

        void UpdateFlash(float t)
        {
            if (flares == null)
                return;

            // Flares are driven only from the first 0.45 of the phase. Because of the ×5 and
            // clamp, bloom is already at full once flare reaches 0.2.
            float flare = JujutsuEase.Window(t, 0f, 0.45f);
            float bloom = ((JujutsuEase.OutQuint(Mathf.Clamp01(flare * 5f))));
            float outfade = JujutsuEase.Snap(flare, 0.16f);
            for (int i = 0; i < flares.Length; i++)
            {
                if (!flares[i])
                    continue;
                // Outer layers are larger: stretch is 1, 1.9 and 2.8 for indices 0, 1, 2. The
                // 0.001 floor keeps the scale from reaching zero.
                float stretch = 1f + i * 0.9f;
                flares[i].localScale = Vector3.one * Mathf.Max(0.001f, radius * stretch *
                    Mathf.Lerp(0.35f, 1.15f, bloom) * Mathf.Lerp(0.55f, 1f, outfade));
                flareSkins[i].Envelope(outfade);
            }
        }
    }
}
