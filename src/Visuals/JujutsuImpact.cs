/*
 * Spawns short-lived impact visuals: directional strikes, radial detonations, thin cuts, and
 * surface-material stamps found by raycast. Each entry point returns early during a rest window,
 * rejects far or NaN positions, and clamps its inputs. It then derives duration, size and effect
 * counts from a 0..1 weight and builds meshes under a shared budget. A JujutsuFxSequence callback
 * reshapes those meshes every tick and fires sparks, debris and scorch marks at fixed shares of
 * the duration. Any exception goes to Fail, which silences every entry point for FailureRest
 * seconds and logs only the first failure.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuImpact
    {
        /// <summary>
        /// These are compared against sequence time. ReleaseShare fires sparks and debris and
        /// starts ring and cone growth, AftermathShare fires scars and dust, FlareShare bounds the
        /// flare window, and CutOpenShare bounds how long a cut takes to extend.
        /// </summary>
        private const float ReleaseShare = 0.12f;
        private const float AftermathShare = 0.34f;
        private const float FlareShare = 0.40f;
        private const float CutOpenShare = 0.28f;

        /// <summary>
        /// These are weight thresholds: cone from 0.20, light from 0.25, debris from 0.35, smoke
        /// from 0.55 (Detonate only), and scorch marks from 0.72.
        /// </summary>
        private const float ConeWeight = 0.20f;
        private const float LightWeight = 0.25f;
        private const float DebrisWeight = 0.35f;
        private const float SmokeWeight = 0.55f;
        private const float MarkWeight = 0.72f;

        private const float MinimumRadius = 0.15f;
        private const float MaximumRadius = 90f;
        private const float MinimumLength = 0.25f;
        private const float MaximumLength = 250f;
        private const float FailureRest = 20f;
        private const float SurfaceInterval = 0.05f;
        private const float SurfaceAlwaysRadius = 6f;
        /// <summary>
        /// This caps the stamps one Surface call can place, counting the first.
        /// </summary>
        private const int MaximumStamps = 5;

        private static readonly Color RingInner = new Color(1f, 1f, 1f, 0.12f);
        private static readonly Color RingMiddle = new Color(1f, 1f, 1f, 1f);
        private static readonly Color RingOuter = new Color(1f, 1f, 1f, 0f);
        private static readonly Color ConeCore = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color ConeRim = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// This is shared scratch for DrawCut. The cached delegates read cutWidth at call time, so
        /// DrawCut must set it before passing them to Ribbon.
        /// </summary>
        private static readonly List<Vector3> cutPath = new List<Vector3>(48);
        private static float cutWidth = 1f;
        /// <summary>
        /// The width is zero at both ends and peaks where t^0.65 = 0.5, at t ≈ 0.34, so the blade
        /// is widest nearer its start.
        /// </summary>
        private static readonly Func<float, float> CutWidthOf = t =>
            cutWidth * Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.65f));
        private static readonly Func<float, Color> CutEdgeOf = t =>
            new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// Spine alpha falls from 1 at t=0 to 0.6 at t=1, while the edge stays fully transparent.
        /// </summary>
        private static readonly Func<float, Color> CutSpineOf = t =>
            new Color(1f, 1f, 1f, Mathf.Clamp01(1f - t * 0.4f));

        private static float restingUntil;
        /// <summary>
        /// This starts at -999 so the first Surface call is never throttled.
        /// </summary>
        private static float lastSurfaceAt = -999f;
        /// <summary>
        /// This is static and never reset, so only the first failure in a session is logged.
        /// </summary>
        private static bool failureLogged;

        internal static void Strike(Vector3 position, Vector3 direction, Color colour, float radius, float weight,
            bool drawShapes = true, bool drawRing = true)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                // Placed fails for a squared distance of 1e12 or more and for NaN, since a NaN
                // comparison is false.
                if (!Placed(position))
                {
                    return;
                }

                // Weight is clamped to 0..1 (NaN becomes 0) and radius to 0.15..90. For example,
                // weight 0.5 gives span Lerp(0.20,0.55,0.5)=0.375 and peak 1.3×radius.
                weight = Level(weight);
                radius = Span(radius, MinimumRadius, MaximumRadius);
                Vector3 aim = Axis(direction, Vector3.up);
                Color tint = Opaque(colour);
                Color bright = Whitened(tint, weight);
                float span = Mathf.Lerp(0.20f, 0.55f, weight);
                float peak = radius * Mathf.Lerp(0.9f, 1.7f, weight);
                int salt = Seed(position);
                int segments = RingSegments(radius);

                // The shake runs even when drawShapes is false, so a hidden strike still shakes.
                JujutsuFxShake.Directional(position, aim, weight);

                if (drawShapes)
                {
                    BorrowLight(position, tint, radius, weight);
                }

                Shape flare = drawShapes ? MakeFlare(position, bright, peak, weight, span) : null;
                // The ring's local up is turned onto aim, so it expands in the plane facing the
                // strike direction.
                Shape wave = drawShapes && drawRing
                    ? Build("JujutsuImpactRing", position, Quaternion.FromToRotation(Vector3.up, aim), tint, 1.6f, span)
                    : null;
                Shape front = drawShapes && weight >= ConeWeight
                    ? Build("JujutsuImpactCone", position, Quaternion.LookRotation(aim, Steady(aim)), bright, Mathf.Lerp(1.6f, 4.4f, weight), span)
                    : null;

                // The cone mesh is built once at unit size; GrowCone afterwards only rescales its
                // transform.
                ShapeCone(front, radius, salt);

                // Every helper returns early on a null shape, so shapes skipped by flags or budget
                // need no special case here. Calling it once at time 0 gives the shapes geometry
                // before the first tick.
                Action<float> While = time =>
                {
                    FadeFlare(flare, peak, time);
                    GrowRing(wave, radius, segments, salt, time);
                    GrowCone(front, radius, time);
                };
                While(0f);

                JujutsuFxSequence.Run(span).While(While)
                    .At(ReleaseShare, () =>
                    {
                        // The spark count has no threshold; weight 0.5 gives
                        // RoundToInt(Lerp(6,32,0.5)) = 19.
                        JujutsuMotes.Burst(position, aim, tint, radius, JujutsuMoteKind.Spark, Sparks(weight, 6f, 32f));
                        JujutsuFxDebris.Throw(position, aim, tint, radius, Pieces(weight, 3f, 14f), 0f, 0.45f);
                    })
                    .At(AftermathShare, () =>
                    {
                        Scar(position, tint, radius * 0.9f, weight);
                    });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        /// <summary>
        /// This is the radial variant: it takes no direction, the ring lies flat (identity
        /// rotation), there is no cone, and it runs longer (0.3..0.9). Debris goes straight up with
        /// 1f as its last argument instead of Strike's 0.45.
        /// </summary>
        internal static void Detonate(Vector3 position, Color colour, float radius, float weight,
            bool drawShapes = true, bool drawRing = true)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                if (!Placed(position))
                {
                    return;
                }

                weight = Level(weight);
                radius = Span(radius, MinimumRadius, MaximumRadius);
                Color tint = Opaque(colour);
                // This overload always lifts the colour 72% toward white, with no dependence on
                // weight.
                Color bright = Whitened(tint);
                float span = Mathf.Lerp(0.3f, 0.9f, weight);
                float peak = radius * Mathf.Lerp(0.8f, 1.5f, weight);
                int salt = Seed(position);
                int segments = RingSegments(radius);

                JujutsuFxShake.Tier(position, weight);

                if (drawShapes)
                {
                    BorrowLight(position, tint, radius, weight);
                }

                Shape flare = drawShapes ? MakeFlare(position, bright, peak, weight, span) : null;
                Shape wave = drawShapes && drawRing
                    ? Build("JujutsuDetonationRing", position, Quaternion.identity, tint, 1.6f, span)
                    : null;

                Action<float> While = time =>
                {
                    FadeFlare(flare, peak, time);
                    GrowRing(wave, radius, segments, salt, time);
                };
                While(0f);

                JujutsuFxSequence.Run(span).While(While)
                    .At(ReleaseShare, () =>
                    {
                        JujutsuFxDebris.Throw(position, Vector3.up, tint, radius, Pieces(weight, 5f, 24f), 0f, 1f);
                    })
                    .At(AftermathShare, () =>
                    {
                        // Dust bursts at every weight; smoke is added only from SmokeWeight
                        // upward.
                        JujutsuMotes.Burst(position, Vector3.up, tint, radius, JujutsuMoteKind.Dust, 0);
                        if (weight >= SmokeWeight)
                        {
                            JujutsuMotes.Burst(position, Vector3.up, tint, radius, JujutsuMoteKind.Smoke, 0);
                        }
                        Scar(position, tint, radius * 1.05f, weight);
                    });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        internal static void Cut(Vector3 position, Vector3 direction, Color colour, float length, float weight)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                if (!Placed(position))
                {
                    return;
                }

                weight = Level(weight);
                length = Span(length, MinimumLength, MaximumLength);
                // A bad direction falls back to forward here, not up as in Strike.
                Vector3 aim = Axis(direction, Vector3.forward);
                // across is the part of up perpendicular to aim, and the cut bows along it.
                Vector3 across = Across(aim);
                Color tint = Opaque(colour);
                Color bright = Whitened(tint);
                float span = Mathf.Lerp(0.18f, 0.5f, weight);
                // For length 10 and weight 0.5: width = 1.2 × 0.9 = 1.08, peak = 1.4 × 1.25 =
                // 1.75, and points = 8 + 8 = 16.
                float width = Mathf.Clamp(length * 0.12f, 0.14f, 4f) * Mathf.Lerp(0.55f, 1.25f, weight);
                float peak = Mathf.Clamp(length * 0.14f, 0.2f, 6f) * Mathf.Lerp(0.9f, 1.6f, weight);
                int points = CutPoints(length);

                JujutsuFxShake.Directional(position, aim, weight);
                // BorrowLight still requires radius ≥ 0.8, so cuts narrower than about 0.27 get no
                // light.
                BorrowLight(position, tint, width * 3f, weight);

                Shape flare = MakeFlare(position, bright, peak, weight, span);
                // This stays at identity rotation because DrawCut writes world-oriented offsets
                // (aim, across) straight into mesh space.
                Shape blade = Build("JujutsuImpactCut", position, Quaternion.identity, tint, 1.6f, span,
                    JujutsuFxTextures.Blade);

                Action<float> While = time =>
                {
                    FadeFlare(flare, peak, time);
                    DrawCut(blade, aim, across, length, width, points, time);
                };
                While(0f);

                JujutsuFxSequence.Run(span).While(While)
                    .At(ReleaseShare, () =>
                    {
                        // Sparks, debris and the scar sit at 30%, 25% and 40% of the length along
                        // aim.
                        JujutsuMotes.Burst(position + aim * (length * 0.3f), aim, tint, width * 4f,
                            JujutsuMoteKind.Spark, Sparks(weight, 5f, 26f));
                        JujutsuFxDebris.Throw(position + aim * (length * 0.25f), aim, tint, width * 3f,
                            Pieces(weight, 3f, 12f), 0f, 0.35f);
                    })
                    .At(AftermathShare, () =>
                    {
                        Scar(position + aim * (length * 0.40f), tint, length * 0.25f, weight);
                    });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        internal static void Surface(Vector3 position, Vector3 normal, float radius, bool transmit)
        {
            Surface(position, normal, radius, transmit, false);
        }

        internal static void Surface(Vector3 position, Vector3 normal, float radius, bool transmit, bool skipInterval)
        {
            if (Resting())
            {
                return;
            }

            try
            {
                if (!Placed(position))
                {
                    return;
                }

                radius = Span(radius, MinimumRadius, MaximumRadius);
                // Below SurfaceAlwaysRadius, calls within 0.05 s of the last successful stamp are
                // dropped. skipInterval or a large radius bypasses this.
                if (!skipInterval && radius < SurfaceAlwaysRadius && Time.time - lastSurfaceAt < SurfaceInterval)
                {
                    return;
                }

                Vector3 axis = Axis(normal, Vector3.up);
                // reach is radius/2 clamped to 0.4..6; for radius 4 the probe starts 2 units above
                // the point and tests 4 units down.
                float reach = Mathf.Clamp(radius * 0.5f, 0.40f, SurfaceAlwaysRadius);

                if (!Probe(position, axis, reach, out RaycastHit hit))
                {
                    return;
                }

                SurfaceDef surface = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
                if (!surface)
                {
                    return;
                }

                GameObject prefab = surface.impactEffectPrefab;
                if (!prefab)
                {
                    return;
                }

                // The timestamp is set only once a prefab is found, so failed probes do not use up
                // the interval.
                lastSurfaceAt = Time.time;
                // Transmission is honoured only on the server.
                transmit = transmit && NetworkServer.active;

                Stamp(prefab, hit.point, hit.normal, transmit);

                // For radius 12: RoundToInt(4.2) - 1 = 3 extra stamps. The count is clamped to
                // 0..MaximumStamps-1, and any radius below about 4.3 gets none.
                int extra = Mathf.Clamp(Mathf.RoundToInt(radius * 0.35f) - 1, 0, MaximumStamps - 1);
                if (extra <= 0)
                {
                    return;
                }

                Vector3 tangent = Vector3.Cross(axis, Vector3.up);
                // When axis is parallel to up the cross product vanishes, so forward is used as
                // the reference instead.
                if (tangent.sqrMagnitude < 0.0001f)
                {
                    tangent = Vector3.Cross(axis, Vector3.forward);
                }
                tangent.Normalize();
                Vector3 bitangent = Vector3.Cross(axis, tangent).normalized;

                int salt = Seed(position);

                for (int index = 0; index < extra; index++)
                {
                    // Odd and even salts give independent values per sample. Taking sqrt of the
                    // distance fraction spreads samples evenly over the disc of radius 0.8×radius.
                    float turn = Fraction(salt, index * 2 + 1) * Mathf.PI * 2f;
                    float step = Mathf.Sqrt(Fraction(salt, index * 2 + 2)) * radius * 0.8f;
                    Vector3 sample = hit.point + (tangent * Mathf.Cos(turn) + bitangent * Mathf.Sin(turn)) * step;

                    // Each sample is probed again, and misses are skipped, so fewer than extra
                    // stamps may land.
                    if (Probe(sample, axis, reach, out RaycastHit spot))
                    {
                        Stamp(prefab, spot.point, spot.normal, transmit);
                    }
                }
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        private static bool Probe(Vector3 around, Vector3 axis, float reach, out RaycastHit hit)
        {
            // The cast starts reach along axis and runs 2×reach back through the point, hitting
            // world geometry on either side and ignoring triggers.
            return Physics.Raycast(around + axis * reach, -axis, out hit, reach * 2f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        private static void Stamp(GameObject prefab, Vector3 point, Vector3 normal, bool transmit)
        {
            Vector3 axis = Axis(normal, Vector3.up);
            // LookRotation needs an up hint that is not parallel to forward, so near-vertical
            // normals switch it to forward.
            Vector3 steady = Mathf.Abs(axis.y) > 0.985f ? Vector3.forward : Vector3.up;
            EffectManager.SimpleEffect(prefab, point, Quaternion.LookRotation(axis, steady), transmit);
        }

        private static void BorrowLight(Vector3 position, Color colour, float radius, float weight)
        {
            if (weight < LightWeight || radius < 0.8f)
            {
                return;
            }

            // The colour is lifted 35% toward white; the other arguments are Lerp(3,13,weight),
            // radius×2.6 clamped to 3..45, and Lerp(0.06,0.15,weight).
            JujutsuFxLights.Borrow(position, Color.Lerp(colour, Color.white, 0.35f),
                Mathf.Lerp(3f, 13f, weight), Mathf.Clamp(radius * 2.6f, 3f, 45f), Mathf.Lerp(0.06f, 0.15f, weight));
        }

        private static Shape MakeFlare(Vector3 position, Color colour, float peak, float weight, float life)
        {
            // When no mesh budget is left this returns null, and every caller tolerates a null
            // Shape.
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1)
            {
                return null;
            }

            GameObject item = JujutsuPrimitives.Flare("JujutsuImpactFlare", position, colour,
                Mathf.Max(0.05f, peak), Mathf.Lerp(40f, 140f, weight));
            if (!item)
            {
                return null;
            }

            MeshRenderer renderer = item.GetComponent<MeshRenderer>();
            Material material = renderer ? renderer.sharedMaterial : null;

            // The object is destroyed after life seconds, which is the sequence span, so it never
            // outlives the effect.
            UnityEngine.Object.Destroy(item, life);
            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Mesh);

            // A flare has no owned mesh; its glow runs 1.6..4.4 with weight.
            return new Shape(item, null, material, colour, Mathf.Lerp(1.6f, 4.4f, weight));
        }

        private static void FadeFlare(Shape flare, float peak, float time)
        {
            if (flare == null || !flare.Item)
            {
                return;
            }

            float raw = JujutsuEase.Window(time, 0f, FlareShare);
            // Swell reaches full in the first fifth of the flare window, growing the scale from
            // 0.45×peak to peak, while fade also scales it between 0.5 and 1.
            float swell = JujutsuEase.OutQuint(Mathf.Clamp01(raw * 5f));
            float fade = JujutsuEase.Snap(raw, 0.18f);
            flare.Item.transform.localScale = Vector3.one * Mathf.Max(0.0001f, peak * Mathf.Lerp(0.45f, 1f, swell) * Mathf.Lerp(0.5f, 1f, fade));
            flare.Envelope(fade);
        }

        private static void GrowRing(Shape wave, float radius, int segments, int salt, float time)
        {
            if (wave == null || !wave.Item || !wave.Mesh)
            {
                return;
            }

            // Growth starts at ReleaseShare. The band's thickness shrinks from 0.34r to 0.08r as
            // it travels outward, extending 1×width inward and 0.4×width outward.
            float span = JujutsuEase.Window(time, ReleaseShare, 1f);
            float reach = radius * JujutsuEase.OutExpo(span);
            float width = radius * Mathf.Lerp(0.34f, 0.08f, JujutsuEase.OutCubic(span));

            JujutsuFxMesh.Ring(wave.Mesh, Mathf.Max(0.01f, reach - width), Mathf.Max(0.02f, reach + width * 0.40f),
                RingInner, RingMiddle, RingOuter, segments, 0.40f, salt);

            wave.Envelope(JujutsuEase.Snap(span, 0.1f));
        }

        private static void ShapeCone(Shape front, float radius, int salt)
        {
            if (front == null || !front.Mesh)
            {
                return;
            }

            // The cone is built at unit length and girth; salt+7 gives it a different seed from
            // the ring, which uses the same salt.
            JujutsuFxMesh.Cone(front.Mesh, 1f, 1f, ConeCore, ConeRim, ConeSegments(radius), 0.28f, salt + 7);
        }

        private static void GrowCone(Shape front, float radius, float time)
        {
            if (front == null || !front.Item)
            {
                return;
            }

            float span = JujutsuEase.Window(time, ReleaseShare, 1f);
            // Girth eases from 0.18r to 0.7r and length from 0.25r to 1.25r along z, which is the
            // LookRotation forward axis.
            float girth = radius * Mathf.Lerp(0.18f, 0.7f, JujutsuEase.OutQuint(span));
            float reach = radius * Mathf.Lerp(0.25f, 1.25f, JujutsuEase.OutExpo(span));

            front.Item.transform.localScale = new Vector3(girth, girth, reach);
            front.Envelope(JujutsuEase.Snap(span, 0.08f));
        }

        private static void DrawCut(Shape blade, Vector3 aim, Vector3 across, float length, float width, int points, float time)
        {
            if (blade == null || !blade.Item || !blade.Mesh)
            {
                return;
            }

            // The cut extends over the first 28% of time. The 0.06 and 0.05 floors keep the path
            // from collapsing to zero length.
            float reach = Mathf.Max(0.06f, JujutsuEase.OutExpo(JujutsuEase.Window(time, 0f, CutOpenShare)));
            float span = Mathf.Max(0.05f, length * reach);

            // The width tapers to 30% over the whole effect, and CutWidthOf reads it while Ribbon
            // runs below.
            cutWidth = width * Mathf.Lerp(1f, 0.3f, JujutsuEase.OutCubic(time));
            cutPath.Clear();

            // This writes points+1 vertices. The bow peaks mid-path at 5% of span, so span 10
            // bulges 0.5 along across.
            for (int index = 0; index <= points; index++)
            {
                float along = index / (float)points;
                float side = Mathf.Sin(along * Mathf.PI) * span * 0.05f;
                cutPath.Add(aim * (along * span) + across * side);
            }

            JujutsuFxMesh.Ribbon(blade.Mesh, cutPath, Vector3.Cross(aim, across),
                CutWidthOf, CutEdgeOf, CutSpineOf);
            blade.Envelope(JujutsuEase.Snap(time, 0.22f));
        }

        private static void Scar(Vector3 position, Color colour, float radius, float weight)
        {
            // Only heavy hits leave a scorch mark.
            if (weight < MarkWeight)
            {
                return;
            }

            JujutsuFxScorch.Mark(position, colour, radius, Mathf.Lerp(7f, 20f, weight), true);
        }

        private static Shape Build(string name, Vector3 position, Quaternion rotation, Color tint, float glow, float life,
            Texture2D texture = null)
        {
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1)
            {
                return null;
            }

            // The material is made per shape and claimed by the object. Keeper destroys the
            // runtime mesh, which destroying the GameObject alone would not free.
            GameObject item = JujutsuFxMesh.Object(name, out Mesh mesh, out MeshRenderer renderer);
            item.transform.SetPositionAndRotation(position, rotation);

            Material material = JujutsuFxMaterials.CreateLineMaterial("mat" + name, tint, glow, texture);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);

            item.AddComponent<Keeper>().Own(mesh);

            UnityEngine.Object.Destroy(item, life);
            JujutsuFxBudget.Register(item, JujutsuFxBudget.Kind.Mesh);

            return new Shape(item, mesh, material, tint, glow);
        }

        private static int RingSegments(float radius)
        {
            // For radius 10: 25 + 22 = 47 segments, clamped to 22..96. The cone and cut counts
            // below follow the same pattern.
            return Mathf.Clamp(Mathf.RoundToInt(radius * 2.5f) + 22, 22, 96);
        }

        private static int ConeSegments(float radius)
        {
            return Mathf.Clamp(Mathf.RoundToInt(radius * 1.5f) + 12, 12, 48);
        }

        private static int CutPoints(float length)
        {
            return Mathf.Clamp(Mathf.RoundToInt(length * 0.8f) + 8, 8, 36);
        }

        private static int Sparks(float weight, float low, float high)
        {
            return Mathf.RoundToInt(Mathf.Lerp(low, high, weight));
        }

        private static int Pieces(float weight, float low, float high)
        {
            // Below DebrisWeight there is no debris; above it, weight is re-windowed from 0.35..1
            // before interpolating.
            if (weight < DebrisWeight)
            {
                return 0;
            }

            return Mathf.RoundToInt(Mathf.Lerp(low, high, JujutsuEase.Window(weight, DebrisWeight, 1f)));
        }

        private static bool Resting()
        {
            return Time.time < restingUntil;
        }

        private static void Fail(Exception exception)
        {
            // Every failure pushes the rest window forward again, but only the first one is
            // logged.
            restingUntil = Time.time + FailureRest;

            if (failureLogged)
            {
                return;
            }

            failureLogged = true;
            Plugin.Log?.LogWarning("impact fx: failed rest=" + FailureRest + "s gameplay=ok ex=" + exception);
        }

        /// <summary>
        /// This bundles a spawned object with what Envelope needs to fade it; Mesh is null for
        /// flares.
        /// </summary>
        private sealed class Shape
        {
            internal readonly GameObject Item;
            internal readonly Mesh Mesh;
            internal readonly Material Material;
            internal readonly Color Tint;
            internal readonly float Glow;

            internal Shape(GameObject item, Mesh mesh, Material material, Color tint, float glow)
            {
                Item = item;
                Mesh = mesh;
                Material = material;
                Tint = tint;
                Glow = glow;
            }

            internal void Envelope(float alpha)
            {
                // This is a no-op when the flare's renderer or material was missing.
                if (!Material)
                {
                    return;
                }

                JujutsuFxMaterials.SetEnvelope(Material, Tint, alpha, Glow);
            }
        }

        private sealed class Keeper : MonoBehaviour
        {
            private Mesh mesh;

            internal void Own(Mesh owned)
            {
                mesh = owned;
            }

            private void OnDestroy()
            {
                if (mesh)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
        }

        private static bool Placed(Vector3 position)
        {
            return position.sqrMagnitude < 999999999999f;
        }

        private static float Level(float weight)
        {
            // The !(x > 0) form sends NaN to the lower bound, and Span below does the same.
            return !(weight > 0f) ? 0f : weight > 1f ? 1f : weight;
        }

        private static float Span(float value, float low, float high)
        {
            return !(value > low) ? low : value > high ? high : value;
        }

        private static Vector3 Axis(Vector3 direction, Vector3 fallback)
        {
            float sq = direction.sqrMagnitude;
            // Near-zero, huge, NaN or infinite directions all take the fallback.
            return !(sq > 0.000001f) || !(sq < 999999999999f) ? fallback : direction.normalized;
        }

        private static Vector3 Across(Vector3 aim)
        {
            // This removes aim's component from up; when aim is vertical it falls back to aim ×
            // forward.
            Vector3 lifted = Vector3.up - aim * Vector3.Dot(Vector3.up, aim);
            return (lifted.sqrMagnitude < 0.0001f ? Vector3.Cross(aim, Vector3.forward) : lifted).normalized;
        }

        private static Vector3 Steady(Vector3 aim)
        {
            return Mathf.Abs(aim.y) > 0.985f ? Vector3.forward : Vector3.up;
        }

        private static Color Opaque(Color colour)
        {
            colour.a = 1f;
            return colour;
        }

        private static Color Whitened(Color colour)
        {
            Color bright = Color.Lerp(colour, Color.white, 0.72f);
            bright.a = 1f;
            return bright;
        }

        private static Color Whitened(Color colour, float weight)
        {
            Color bright = Color.Lerp(colour, Color.white, Mathf.Lerp(0.3f, 0.72f, weight));
            bright.a = 1f;
            return bright;
        }

        private static int Seed(Vector3 position)
        {
            // Position is quantised to 0.01 units and multiplied by large constants with wrapping
            // int overflow, so the same spot always yields the same seed.
            return Mathf.RoundToInt(position.x * 100f) * 73856093
                 ^ Mathf.RoundToInt(position.y * 100f) * 19349663
                 ^ Mathf.RoundToInt(position.z * 100f) * 83492791;
        }

        private static float Fraction(int seed, int salt)
        {
            int mixed = seed * 374761393 + salt * 668265263;
            int scrambled = (mixed ^ (mixed >> 13)) * 1274126177;
            // The low 24 bits divided by 2^24-1 give a value in 0..1 inclusive; >> on int is an
            // arithmetic shift.
            return ((scrambled ^ (scrambled >> 16)) & 0xffffff) / 16777215f;
        }
    }
}
