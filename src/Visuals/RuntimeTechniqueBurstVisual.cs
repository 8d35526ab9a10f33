/*
 * Plays a one-shot burst shaped by a technique style: expanding or collapsing rings, line-renderer
 * energy streaks, three nested flares and an optional light, all parented under this object.
 * Initialize fixes radius, duration and weight, builds every part and schedules timed sparks,
 * dust, debris, smoke and scorch through JujutsuFxSequence. Update then drives every part from one
 * normalized age and destroys the object when that age reaches 1. OnDestroy frees the materials
 * and ring meshes this component created. Impact bursts also sample the ground so ring vertices
 * follow the terrain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class RuntimeTechniqueBurstVisual : MonoBehaviour
    {
        /// <summary>
        /// Vertices per streak. UpdatePaths divides by PathSegments - 1, so this must stay at 2 or
        /// more.
        /// </summary>
        const int PathSegments = 12;
        /// <summary>
        /// Weight thresholds for the aftermath: debris needs a weight of at least 0.5, and smoke
        /// plus the scorch mark need at least 0.78.
        /// </summary>
        private const float DebrisWeight = 0.5f;
        private const float MarkWeight = 0.78f;

        /// <summary>
        /// Every material created here, kept so OnDestroy can destroy them.
        /// </summary>
        private readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
        private readonly System.Collections.Generic.List<Mesh> meshes = new System.Collections.Generic.List<Mesh>();

        /// <summary>
        /// rings and ringMeshes are parallel arrays indexed by ring. Ring i uses ringSkins[i % 3].
        /// </summary>
        private GameObject[] rings;
        private Mesh[] ringMeshes;
        private GojoEffectVisual.Skin[] ringSkins;

        private LineRenderer[] energyPaths;
        private GojoEffectVisual.Skin[] pathSkins;

        private Transform[] flares;
        private GojoEffectVisual.Skin[] flareSkins;

        private JujutsuGroundField ground;
        /// <summary>
        /// Created once in Initialize, so each frame's Ring call reuses the same delegate instead
        /// of converting the method group again.
        /// </summary>
        private Func<float, float> ringLift;

        private Light energyLight;
        private float lightIntensity;
        private Color color;
        private GojoTechniqueStyle style;
        private float radius;
        private float weight;
        private float duration;
        private float age;
        private float liftRadius;
        private int ringSegments;

        /// <summary>
        /// The clamps keep radius at least 1 and duration at least 0.18, so the age / duration
        /// division in Update is never by zero. ringSegments is round(2·radius) + 20 clamped to
        /// 20..72: radius 10 gives 40 and radius 30 gives 72. A zero facing leaves the rotation
        /// unchanged. Impact ignores facing and aims its aftermath straight up.
        /// </summary>
        internal void Initialize(Color tint, float effectRadius, float lifetime, GojoTechniqueStyle techniqueStyle, Vector3 facing = default)
        {
            color = tint;
            style = techniqueStyle;
            radius = Mathf.Max(1f, effectRadius);
            duration = Mathf.Max(0.18f, lifetime);
            weight = GojoEffectVisual.WeightFor(radius);
            ringSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 2f) + 20, 20, 72);
            liftRadius = radius;
            ringLift = RingLiftAt;

            if (style != GojoTechniqueStyle.Impact && facing.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            }

            if (style == GojoTechniqueStyle.Impact)
            {
                // Samples 1.3 times the radius. Both counts grow with radius and are clamped:
                // radius 4 gives round(4) + 6 = 10 and round(0.6) + 1 = 2.
                ground = JujutsuGroundField.Sample(transform.position, radius * 1.3f,
                    Mathf.Clamp(Mathf.RoundToInt(radius) + 6, 8, 20),
                    Mathf.Clamp(Mathf.RoundToInt(radius * 0.15f) + 1, 1, 3));
            }

            BuildRings();
            BuildEnergyPaths();
            BuildCore();
            BuildLight();
            // Must stay last, because it captures transform.forward and the ground sampled above.
            ScheduleAftermath();
        }

        private void BuildRings()
        {
            // Ring count per style: Purple gets 5, Slash, Impact and Swap get 4, and every other
            // style gets 3.
            int count = style == GojoTechniqueStyle.Purple ? 5
                : style == GojoTechniqueStyle.Slash ? 4
                : style == GojoTechniqueStyle.Impact ? 4
                : style == GojoTechniqueStyle.Swap ? 4 : 3;
            // There are always three ring skins, on the Core, Body and Haze layers, so styles with
            // more than three rings share skins through the modulo below.
            ringSkins = new GojoEffectVisual.Skin[3];
            for (int i = 0; i < ringSkins.Length; i++)
            {
                Color faint = color;
                faint.a = 0.95f;
                ringSkins[i] = Track(GojoEffectVisual.BuildSkin("matGojo" + style.ToString() + "BurstRing" + i,
                    faint, i == 0 ? JujutsuFxLayer.Core : i == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze,
                    null, GojoFxLook.Family));

            }

            rings = new GameObject[count];
            ringMeshes = new Mesh[count];
            for (int i = 0; i < count; i++)
            {
                rings[i] = JujutsuFxMesh.Object(style.ToString() + "BurstRing_" + i, out ringMeshes[i], out MeshRenderer renderer);
                renderer.sharedMaterial = ringSkins[i % ringSkins.Length].Material;
                rings[i].transform.SetParent(transform, false);
                meshes.Add(ringMeshes[i]);
                JujutsuFxBudget.Register(rings[i], JujutsuFxBudget.Kind.Mesh);
                // The final default branch covers Red, Blue and Purple, whose rotation UpdateRings
                // overwrites every frame. Slash rings are tipped 90° about x and fanned about
                // local z in 47° steps starting at 28°.
                rings[i].transform.localRotation = style == GojoTechniqueStyle.Slash
                    ? Quaternion.Euler(0f, 0f, 28f + i * 47f) * Quaternion.Euler(90f, 0f, 0f)
                    : style == GojoTechniqueStyle.Impact ? Quaternion.identity
                    : style == GojoTechniqueStyle.Swap ? Quaternion.Euler(0f, 0f, i * 12f) * Quaternion.Euler(90f, 0f, 0f)
                    : Quaternion.Euler(i * 37f, i * 61f, i * 23f);
                // Slash rings are squashed to 0.26 along local z.
                rings[i].transform.localScale = style == GojoTechniqueStyle.Slash ? new Vector3(1f, 1f, 0.26f) : Vector3.one;
            }
        }

        private void BuildEnergyPaths()
        {
            // Streak count per style. Purple and any other unlisted style get 26.
            int count = style == GojoTechniqueStyle.Red ? 22
                : style == GojoTechniqueStyle.Blue ? 14
                : style == GojoTechniqueStyle.Slash ? 16
                : style == GojoTechniqueStyle.Impact ? 28
                : style == GojoTechniqueStyle.Swap ? 20 : 26;
            pathSkins = new GojoEffectVisual.Skin[3];
            for (int i = 0; i < pathSkins.Length; i++)
            {
                Color faint = color;
                faint.a = 0.95f;
                pathSkins[i] = Track(GojoEffectVisual.BuildSkin("matGojo" + style.ToString() + "EnergyPath" + i,
                    faint, i == 0 ? JujutsuFxLayer.Core : i == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze,
                    JujutsuFxTextures.Streak, GojoFxLook.Family));

            }

            energyPaths = new LineRenderer[count];
            for (int i = 0; i < count; i++)
            {
                GameObject pathObject = new GameObject(style.ToString() + "EnergyPath_" + i);
                pathObject.transform.SetParent(transform, false);
                LineRenderer path = pathObject.AddComponent<LineRenderer>();
                JujutsuFxMaterials.PrepareRenderer(path);
                // Positions are local, so the streaks follow this object's facing rotation.
                path.useWorldSpace = false;
                path.positionCount = PathSegments;
                path.numCornerVertices = 2;
                path.numCapVertices = 2;
                path.textureMode = LineTextureMode.Stretch;
                path.material = pathSkins[i % pathSkins.Length].Material;
                energyPaths[i] = path;
            }
        }

        private void BuildCore()
        {
            flares = new Transform[3];
            flareSkins = new GojoEffectVisual.Skin[3];
            for (int i = 0; i < flares.Length; i++)
            {
                Color tint = color;
                tint.a = 1f;
                // The last numeric argument alternates in sign across the flares: 55, -70 and 95
                // for flares 0, 1 and 2.
                flares[i] = GojoEffectVisual.BuildFlare(transform, style.ToString() + "BurstCore" + i,
                    tint, i == 0 ? JujutsuFxLayer.Core : i == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze,
                    i % 2 == 0 ? 55f + i * 20f : -70f, out flareSkins[i], GojoFxLook.Family);
                // Flare skins do not pass through Track, so their materials are recorded here for
                // OnDestroy.
                if (flareSkins[i].Material)
                {
                    materials.Add(flareSkins[i].Material);
                }
            }
        }

        private void BuildLight()
        {
            lightIntensity = style == GojoTechniqueStyle.Purple ? 8.5f : 6.5f;
            // Update checks energyLight before using it.
            energyLight = JujutsuFxLights.TryAddMinor(gameObject, color, lightIntensity, radius * 1.35f, radius);
        }

        private void ScheduleAftermath()
        {
            // These values are captured now because the sequence runs for max(duration, 0.5) + 0.4
            // seconds, which outlasts this component: it destroys itself at duration. With
            // duration 0.3, the sequence runs 0.9 s while the component is gone after 0.3 s.
            Vector3 at = transform.position;
            Vector3 aim = style == GojoTechniqueStyle.Impact ? Vector3.up : transform.forward;
            Color tint = color;
            float span = radius;
            float level = weight;
            bool hasFloor = ground != null && ground.HasFloor;
            // Only Impact samples ground, so every other style, and an Impact burst with no floor
            // found, uses the burst position as the floor.
            Vector3 floor = hasFloor ? ground.GroundUnder(at, 0f) : at;

            // Spark count scales with weight from 6 to 30, so a weight of 0.5 gives 18. Debris
            // scales from 4 to 20, so the same weight gives 12.
            JujutsuFxSequence.Run(Mathf.Max(duration, 0.5f) + 0.4f)
                .AtSeconds(0.04f, () => JujutsuMotes.Burst(at, aim, tint, span * 0.45f, JujutsuMoteKind.Spark,
                    Mathf.RoundToInt(Mathf.Lerp(6f, 30f, level))))
                .AtSeconds(0.2f, () =>
                {
                    JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.55f, JujutsuMoteKind.Dust, 0);
                    if (level >= DebrisWeight)
                    {
                        JujutsuFxDebris.Throw(floor, aim, tint, span * 0.5f,
                            Mathf.RoundToInt(Mathf.Lerp(4f, 20f, level)),
                            0f, style == GojoTechniqueStyle.Slash ? 0.4f : 0.9f);
                    }
                })
                .AtSeconds(0.36f, () =>
                {
                    if (level < MarkWeight)
                    {
                        return;
                    }
                    JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.7f, JujutsuMoteKind.Smoke, 0);
                    JujutsuFxScorch.Mark(floor, tint, span * 0.7f, Mathf.Lerp(7f, 18f, level), true);
                });
        }

        /// <summary>
        /// Returns the skin unchanged so BuildSkin calls can be wrapped inline. A null skin or null
        /// material is not recorded.
        /// </summary>
        private GojoEffectVisual.Skin Track(GojoEffectVisual.Skin skin)
        {
            if (skin != null && skin.Material)
            {
                materials.Add(skin.Material);
            }
            return skin;
        }

        /// <summary>
        /// Gives the ground height, relative to the burst origin, at a given angle on the ring's
        /// current radius, so Impact ring vertices sit on uneven floors. Returns 0 when there is no
        /// sampled floor.
        /// </summary>
        private float RingLiftAt(float angle)
        {
            if (ground == null || !ground.HasFloor)
            {
                return 0f;
            }
            return ground.PointAt(angle, liftRadius, 0.07f).y - transform.position.y;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float normalized = Mathf.Clamp01(age / duration);
            float alpha = JujutsuEase.Snap(normalized, 0.16f);

            UpdateRings(normalized, alpha);
            UpdatePaths(normalized, alpha);
            UpdateCore(normalized, alpha);

            if (energyLight)
            {
                energyLight.intensity = lightIntensity * JujutsuEase.Spike(normalized, 0.08f)
                                                       * JujutsuEase.FlickerScaled(age, 0.85f, 19f);
            }

            // The check uses the clamped value, so destruction happens on the first frame with age
            // at or past duration.
            if (normalized >= 1f)
            {
                Destroy(gameObject);
            }
        }

        private void UpdateRings(float normalized, float alpha)
        {
            if (rings == null)
            {
                return;
            }

            for (int i = 0; i < rings.Length; i++)
            {
                GameObject ring = rings[i];
                Mesh mesh = ringMeshes[i];
                if (!ring || !mesh)
                {
                    continue;
                }

                // Each ring is offset by 0.12 of a cycle and wraps, so the rings restart in turn.
                // Blue runs backwards at 1.4 times speed: at normalized 0.5, ring 0 gets
                // Repeat(-0.7, 1) = 0.3.
                float phase = Mathf.Repeat(normalized * (style == GojoTechniqueStyle.Blue ? -1.4f : 1f) + i * 0.12f, 1f);
                // Ring radius per style: Blue shrinks from 1.05 to 0.08 of the radius, while Red,
                // Slash, Swap and Impact grow. Purple and any other style grow from 0.2 to 1.12
                // with a flicker.
                float target = style == GojoTechniqueStyle.Blue ? radius * Mathf.Lerp(1.05f, 0.08f, JujutsuEase.OutCubic(phase))
                    : style == GojoTechniqueStyle.Red ? radius * Mathf.Lerp(0.05f, 1.18f, JujutsuEase.OutExpo(phase))
                    : style == GojoTechniqueStyle.Slash ? radius * Mathf.Lerp(0.12f, 1.24f, JujutsuEase.OutQuint(phase))
                    : style == GojoTechniqueStyle.Impact ? radius * 1.22f * JujutsuEase.OutExpo(phase)
                    : style == GojoTechniqueStyle.Swap ? radius * Mathf.Lerp(0.42f, 1.05f, JujutsuEase.OutCubic(phase))
                    : radius * Mathf.Lerp(0.2f, 1.12f, JujutsuEase.OutQuint(phase))
                        * JujutsuEase.FlickerScaled(age + i, 0.92f, 7f);
                // Band thickness falls from 0.30 to 0.05 of the radius, times 1.6 for Slash. The
                // band spans target - thickness to target + 0.4 · thickness. For radius 10 and an
                // eased value of 0, thickness is 3, so a Blue ring at 10.5 spans 7.5 to 11.7.
                float thickness = radius * Mathf.Lerp(0.30f, 0.05f, JujutsuEase.OutCubic(phase))
                                  * (style == GojoTechniqueStyle.Slash ? 1.6f : 1f);
                // Read by RingLiftAt while the mesh regenerates underneath it.
                liftRadius = target;
                // Fades from 1 to 0.4 across the phase. The inner color uses a tenth of it and the
                // outer edge is fully transparent.
                float ringFade = 1f - phase * 0.6f;
                JujutsuFxMesh.Ring(mesh,
                    Mathf.Max(0.01f, target - thickness), Mathf.Max(0.02f, target + thickness * 0.4f),
                    new Color(1f, 1f, 1f, ringFade * 0.1f),
                    new Color(1f, 1f, 1f, ringFade),
                    new Color(1f, 1f, 1f, 0f),
                    ringSegments, style == GojoTechniqueStyle.Slash ? 0.5f : 0.38f, GetInstanceID() + i * 977,
                    style == GojoTechniqueStyle.Impact ? ringLift : null);

                if (style == GojoTechniqueStyle.Swap)
                {
                    // Swap rings alternate sides along local z, starting 0.62 of the radius apart
                    // from center and closing to zero as the phase eases in.
                    float spread = (i % 2 == 0 ? 1f : -1f) * radius * 0.62f * (1f - JujutsuEase.OutCubic(phase));
                    ring.transform.localPosition = new Vector3(0f, 0f, spread);
                }
                else if (style is GojoTechniqueStyle.Red or GojoTechniqueStyle.Blue or GojoTechniqueStyle.Purple)
                {
                    // Red, Blue and Purple rings tumble slowly with age. This replaces the
                    // rotation set in BuildRings.
                    ring.transform.localRotation = Quaternion.Euler(
                        i * 31f + age * 14f,
                        i * 47f - age * 21f,
                        i * 19f + age * 9f);
                }
            }

            // The skins are shared, so one envelope call fades every ring that uses that skin.
            for (int i = 0; i < ringSkins.Length; i++)
            {
                ringSkins[i].Envelope(alpha);
            }
        }

        private void UpdatePaths(float normalized, float alpha)
        {
            if (energyPaths == null)
            {
                return;
            }

            for (int p = 0; p < energyPaths.Length; p++)
            {
                LineRenderer path = energyPaths[p];
                if (!path)
                {
                    continue;
                }

                // Each streak gets a fixed angle from its index: path 1 is at 2.4 rad and path 2
                // at 4.8 rad.
                float angle = p * 2.39996f;
                Vector3 axis = style == GojoTechniqueStyle.Slash ? new Vector3(Mathf.Cos(angle * 2f), Mathf.Sin(angle * 2f) * 0.45f, 0f).normalized
                    : style == GojoTechniqueStyle.Impact ? new Vector3(Mathf.Cos(angle), 0.16f + Mathf.Abs(Mathf.Sin(angle * 1.7f)) * 0.2f, Mathf.Sin(angle)).normalized
                    : style == GojoTechniqueStyle.Swap ? new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), Mathf.Sin(angle * 3.1f) * 0.18f).normalized
                    : new Vector3(Mathf.Cos(angle), Mathf.Sin(angle * 1.73f) * 0.72f, Mathf.Sin(angle)).normalized;
                // The side vector comes from crossing with world up. When the axis is nearly
                // vertical that cross product is near zero, so Vector3.right stands in before
                // normalizing.
                Vector3 right = Vector3.Cross(axis, Vector3.up);
                if (right.sqrMagnitude < 0.01f)
                {
                    right = Vector3.right;
                }
                right.Normalize();
                Vector3 up = Vector3.Cross(right, axis).normalized;

                for (int s = 0; s < PathSegments; s++)
                {
                    // Runs from 0 at the first vertex to 1 at the last, in steps of 1/11.
                    float amount = s / (PathSegments - 1f);
                    Vector3 position;
                    if (style == GojoTechniqueStyle.Blue)
                    {
                        // Blue streaks spiral inward from the full radius to 0.04 of it over 3.6π
                        // of orbit, spinning with age.
                        float radiusAmount = Mathf.Lerp(1f, 0.04f, amount);
                        float orbit = angle + amount * Mathf.PI * 3.6f + age * 5.5f;
                        position = new Vector3(Mathf.Cos(orbit), Mathf.Sin(orbit * 0.47f) * 0.34f, Mathf.Sin(orbit))
                                   * radius * radiusAmount;
                    }
                    else
                    {
                        bool constrained = style is GojoTechniqueStyle.Red or GojoTechniqueStyle.Slash or GojoTechniqueStyle.Impact or GojoTechniqueStyle.Swap;
                        // Red, Slash, Impact and Swap streaks extend once with an eased phase.
                        // Purple streaks cycle with a small per-path offset.
                        float phase = constrained ? JujutsuEase.OutExpo(normalized) : Mathf.Repeat(normalized * 1.35f + p * 0.037f, 1f);
                        float target = style == GojoTechniqueStyle.Red ? 1.16f : style == GojoTechniqueStyle.Slash ? 1.45f : style == GojoTechniqueStyle.Impact ? 0.82f : style == GojoTechniqueStyle.Swap ? 1.1f : 1.16f;
                        // Reach at the tip: a Red streak with phase 1 at amount 1 reaches 1.16 of
                        // the radius.
                        float distance = radius * (constrained ? Mathf.Lerp(0.08f, target, phase) * amount
                                                               : Mathf.Lerp(0.12f, 1.05f, amount));
                        // Wobble amplitude is 0.025 of the radius, or 0.055 for Purple. It is
                        // applied along the side vector, plus 0.65 of it along the up vector.
                        float wave = Mathf.Sin(amount * Mathf.PI * 8f + angle * 3f + age * 15f)
                                     * radius * (style == GojoTechniqueStyle.Purple ? 0.055f : 0.025f);
                        position = axis * distance + right * wave
                                   + up * Mathf.Cos(amount * 17f + angle + age * 11f) * wave * 0.65f;
                    }

                    path.SetPosition(s, position);
                }

                // Opacity cycles 0.72, 0.82 and 0.92 by index. Blue streaks start at the outer
                // radius, so they are bright outside and faint toward the center. Other styles are
                // faint at the center and bright at the tip.
                float hold = 0.72f + p % 3 * 0.1f;
                bool collapse = style == GojoTechniqueStyle.Blue;
                path.startColor = new Color(1f, 1f, 1f, collapse ? hold : hold * 0.12f);
                path.endColor = new Color(1f, 1f, 1f, collapse ? hold * 0.12f : hold);
                // Width is 0.019 of the radius, or 0.026 for Purple, shrinking to 30% over the
                // life and varying by index. For radius 10, path 0, with no shrink yet: 10 × 0.019
                // × 0.7 = 0.133.
                path.widthMultiplier = radius * (style == GojoTechniqueStyle.Purple ? 0.026f : 0.019f)
                                       * Mathf.Lerp(1f, 0.3f, JujutsuEase.OutCubic(normalized))
                                       * (0.70f + p % 4 * 0.12f);
            }

            for (int i = 0; i < pathSkins.Length; i++)
            {
                pathSkins[i].Envelope(alpha);
            }
        }

        private void UpdateCore(float normalized, float alpha)
        {
            if (flares == null)
            {
                return;
            }

            float attack = JujutsuEase.Window(normalized, 0f, 0.42f);
            // swell is already complete once the windowed attack reaches 0.2.
            float swell = JujutsuEase.OutQuint(Mathf.Clamp01(attack * 5f));
            float alphaScale = JujutsuEase.Snap(attack, 0.18f);
            bool collapse = style == GojoTechniqueStyle.Blue;
            for (int i = 0; i < flares.Length; i++)
            {
                if (!flares[i])
                {
                    continue;
                }

                // Size factors are 0.55, 1.1 and 1.65, so the three flares nest. Blue flares
                // shrink from 0.9 to 0.16 over the whole life, while other styles swell from 0.4
                // to 1.05.
                float scaleFactor = 0.55f + i * 0.55f;
                float scale = radius * scaleFactor
                              * (collapse ? Mathf.Lerp(0.9f, 0.16f, JujutsuEase.InQuad(normalized))
                                          : Mathf.Lerp(0.4f, 1.05f, swell));
                // The scale never reaches zero.
                flares[i].localScale = Vector3.one * Mathf.Max(0.001f, scale);
                // Blue flares follow only the overall fade. Other styles also fade with the attack
                // window.
                flareSkins[i].Envelope(collapse ? alpha : alphaScale * alpha);
            }
        }

        /// <summary>
        /// Child objects and their renderers go away with this object; the materials and meshes
        /// recorded here do not, so they are destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < materials.Count; i++)
            {
                if (materials[i])
                {
                    Destroy(materials[i]);
                }
            }
            materials.Clear();
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i])
                {
                    Destroy(meshes[i]);
                }
            }
            meshes.Clear();
        }
    }
}
