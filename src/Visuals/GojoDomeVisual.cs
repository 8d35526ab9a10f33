/*
 * Draws a domain shell. Initialize samples the ground across slightly more than the final radius,
 * builds two sphere walls and a floor ring mesh, and for the seal variant adds a light and fires
 * the one-shot Seal sequence. Each Update advances age, eases ringRadius from the start radius
 * toward the end radius, then scales and spins the walls, rebuilds the ring on that radius and
 * fades both skins. GroundLiftAt reads ringRadius, so Update sets it before the ring is rebuilt.
 * Finish is called once age reaches duration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Domain Expansion shell: two expanding walls and a ground ring. The seal variant adds a
    // light, a screen flash and strikes around its edge.
    internal sealed class GojoDomeVisual : GojoEffectVisual
    {
        /// <summary>
        /// 72 segments puts one every 5 degrees around the ring.
        /// </summary>
        const int GroundSegments = 72;
        /// <summary>
        /// Five strikes spaced a fifth of a turn apart, 72 degrees each.
        /// </summary>
        const int SealStrikes = 5;

        Transform[] shells;
        Skin[] shellSkins;
        GameObject ground;
        Mesh groundMesh;
        Skin groundSkin;
        JujutsuGroundField field;
        System.Func<float, float> groundLift;
        Light light;
        Color colour;
        float fromRadius;
        float toRadius;
        float ringRadius;
        float lightPeak;
        bool seal;

        internal void Initialize(
            Color tint,
            float from,
            float to,
            float life,
            bool isSeal)
        {
            colour = tint;
            look = LookFor(tint);

            // Both radii are clamped to at least 1, and life to at least 0.15 seconds.
            fromRadius = Mathf.Max(1f, from);
            toRadius = Mathf.Max(1f, to);
            duration = Mathf.Max(0.15f, life);
            seal = isSeal;

            // ringRadius holds the final radius until the first Update eases it, so any lift read
            // before then uses the final circle.
            ringRadius = toRadius;

            // Sampled before the meshing below reads it, so the ring conforms from its first
            // vertex. The radius here is the EXPANDED one - the ring grows on that circle, so
            // that is the span it has to be walked across.
            field = SampleGround(toRadius * 1.1f);
            // The delegate is cached once rather than converting the method group on every Ring
            // call each frame.
            groundLift = GroundLiftAt;

            // The shells and ring read seal and colour, so both are set above first.
            BuildShells();
            BuildGroundRing();

            if (seal)
            {
                // Peaks once early and then falls.
                lightPeak = 7f;
                // The light starts at lightPeak. Its range is 1.2 times the final radius, e.g. 24
                // for a radius of 20.
                light = JujutsuFxLights.TryAdd(
                    gameObject,
                    colour,
                    lightPeak,
                    toRadius * 1.2f,
                    true);

                Seal();
            }
        }

        void BuildShells()
        {
            // Two translucent sphere walls, grain-textured and tinted with the domain colour.
            shells = new Transform[2];
            shellSkins = new Skin[2];

            for (int i = 0; i < shells.Length; i++)
            {
                GameObject body = JujutsuPrimitives.Sphere("DomainWall_" + i, Vector3.zero, false);
                body.transform.SetParent(transform, false);
                shells[i] = body.transform;

                Renderer renderer = body.GetComponent<Renderer>();
                if (renderer)
                {
                    JujutsuFxMaterials.PrepareRenderer(renderer);
                    Color c = colour;
                    // Seal walls are about twice as opaque as the plain shell, alpha 0.30 against
                    // 0.14.
                    c.a = seal ? 0.30f : 0.14f;
                    // Only the first wall uses the Body layer; the second uses Haze.
                    shellSkins[i] = MakeSkin(
                        "matGojoDomainWall" + i,
                        c,
                        i == 0 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze,
                        JujutsuFxTextures.Grain);
                    renderer.sharedMaterial = shellSkins[i].Material;
                }
            }
        }

        void BuildGroundRing()
        {
            // Ring on the floor, opaque when sealing.
            Color c = colour;
            c.a = seal ? 1f : 0.55f;
            groundSkin = MakeSkin(
                "matGojoDomainGround",
                     c,
                seal ? JujutsuFxLayer.Core : JujutsuFxLayer.Body,
                null);
            // The ring skin has no texture. groundMesh is returned through the out parameter and
            // rebuilt every Update.
            ground = MakeMeshChild("DomainGroundRing", groundSkin.Material, true, out groundMesh);
        }

        void Seal()
        {
            Vector3 at = transform.position;
            // The floor point under the centre is used for the ember burst and scorch. Without a
            // sampled floor, it falls back to the effect's own position.
            Vector3 floor = field != null && field.HasFloor ? field.GroundUnder(at, 0f) : at;
            Color tint = colour;
            float span = toRadius;

            // The instance ID offsets every strike angle by seed times 0.017 of a turn. For
            // example, seed 10 rotates the pattern by 0.17 turn, so separate domains do not line
            // up.
            int seed = GetInstanceID();
            float screenShare = ScreenShare(at, span * 1.4f);
            // The flash fires only when the screen share exceeds 0.05. Its colour is 60 percent
            // toward white, with alpha 0.45 times the share.
            if (screenShare > 0.05f)
            {
                Color flashColour = Color.Lerp(tint, Color.white, 0.6f);
                flashColour.a = 0.45f * screenShare;
                JujutsuFxScreen.Flash(flashColour, 0.3f);
            }

            // The sequence runs for 1.6 seconds. The edge strikes land at 0.02 s, and the centre
            // burst and scorch at 0.22 s.
            JujutsuFxSequence.Run(1.6f)
                .AtSeconds(0.02f, () =>
                {
                    for (int i = 0; i < SealStrikes; i++)
                    {
                        // Tracing one strike: with seed 0, i = 1 gives 0.2 of a turn, which is 72
                        // degrees.
                        float angle = (i / (float)SealStrikes + seed * 0.017f) * Mathf.PI * 2f;
                        // With a floor, strikes land at 98 percent of the radius on the sampled
                        // ground. Without one, they land on a flat circle at the full radius,
                        // level with the centre.
                        Vector3 point = field != null && field.HasFloor
                            ? field.PointAt(angle, span * 0.98f, 0.05f)
                            : at + new Vector3(Mathf.Cos(angle) * span, 0f, Mathf.Sin(angle) * span);

                        JujutsuImpact.Surface(point, Vector3.up, 6.5f, false);
                        JujutsuMotes.Burst(point, Vector3.up, tint, 2.4f, JujutsuMoteKind.Dust);
                    }
                })
                .AtSeconds(0.22f, () =>
                {
                    JujutsuMotes.Burst(
                        floor,
                        Vector3.up,
                        tint,
                        span * 0.4f,
                        JujutsuMoteKind.Ember);

                    // The scorch covers 92 percent of the domain radius.
                    JujutsuFxScorch.Mark(floor, tint, span * 0.92f, 26f, false);
                });
        }

        float GroundLiftAt(float angle)
        {
            // Without a sampled floor the lift is zero, so the ring stays flat at the effect's
            // height.
            if (field == null || !field.HasFloor)
            {
                return 0f;
            }

            Vector3 at = field.PointAt(angle, ringRadius, 0.06f);
            // The lift is measured relative to the effect's own height, not in world space.
            return at.y - transform.position.y;
        }

        void Update()
        {
            age += Time.deltaTime;

            float t = Phase;
            // LerpUnclamped lets an eased value above 1 carry the ring past toRadius rather than
            // clamping it there.
            float open = JujutsuEase.OutBack(t, seal ? 0.18f : 0.35f);
            ringRadius = Mathf.LerpUnclamped(fromRadius, toRadius, open);

            // The seal fades by the Snap curve, while the plain shell fades as one minus InQuad of
            // the phase.
            float fade = seal ? JujutsuEase.Snap(t, 0.20f) : 1f - JujutsuEase.InQuad(t);

            UpdateShells(t, fade);
            UpdateGroundRing(t, fade);

            // The light follows a Spike of the phase scaled by lightPeak.
            if (light) light.intensity = lightPeak * JujutsuEase.Spike(t, 0.10f);

            if (age >= duration) Finish();
        }

        void UpdateShells(float t, float fade)
        {
            if (shells == null)
            {
                return;
            }

            for (int i = 0; i < shells.Length; i++)
            {
                if (!shells[i])
                {
                    continue;
                }

                // The second shell starts slightly wider and settles onto the first.
                float share = i == 0 ? 1f : Mathf.Lerp(1.06f, 1f, t);
                // The scale is twice the radius times share. For example, ringRadius 10 gives 20
                // for the first wall and 21.2 for the second at t = 0.
                float d = Mathf.Max(0.01f, ringRadius * 2f * share);
                shells[i].localScale = Vector3.one * d;

                // Per second, the first wall spins 4 and 9 degrees and the second 7 and 4 degrees,
                // so they drift against each other.
                shells[i].Rotate(
                    (4f + i * 3f) * Time.deltaTime,
                    (9f - i * 5f) * Time.deltaTime,
                    0f,
                    Space.Self);

                shellSkins[i].Envelope(fade);
            }
        }

        void UpdateGroundRing(float t, float fade)
        {
            if (!ground || !groundMesh)
            {
                return;
            }

            // The ribbon is the ring's half-width. A seal with toRadius 20 starts at 1.6 and
            // narrows to 0.4; a plain shell goes from 1.0 to 0.3.
            float ribbon = toRadius * (seal
                ? Mathf.Lerp(0.08f, 0.02f, JujutsuEase.OutCubic(t))
                : Mathf.Lerp(0.05f, 0.015f, JujutsuEase.OutQuint(t)));

            // The ring lies on the ground: each point takes its own lift rather than one
            // offset for the whole strip.
            JujutsuFxMesh.Ring(
                groundMesh,
                Mathf.Max(0.05f, ringRadius - ribbon),
                Mathf.Max(0.1f, ringRadius + ribbon),
                new Color(1f, 1f, 1f, 0.05f),
                new Color(1f, 1f, 1f, 1f),
                new Color(1f, 1f, 1f, 0.05f),
                GroundSegments,
                seal ? 0.22f : 0.34f,
                GetInstanceID(),
                groundLift);

            groundSkin.Envelope(fade);
        }
    }
}
