/*
 * Draws a glowing orb and drives its look every frame. Initialize sizes it, registers it in a
 * shared static list, and builds three child flares, an optional solid body with halo, hearts and
 * rim, a point light and a wake of trail ribbons. Update swells the scale with a flicker plus any
 * pulse boost, then updates the flares, the wake and the ground scorches in that order.
 * BurstAndDestroy disables the light, detaches the wake, adds a RuntimeOrbFade and removes only
 * this component, so the fade finishes on the same GameObject. OnDestroy takes the orb out of the
 * shared list, which NearestOther reads to find neighbours.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The runtime orb: three counter-turning star flares, an optional solid body with halo, hearts and rim,
    /// a point light, a trailing wake and grit thrown on pulses.
    /// </summary>
    internal sealed class RuntimeOrbVisual : MonoBehaviour
    {
        // A fast purple orb with a long trail leaves a limited number of scorch marks on the ground beneath it.
        private const float CorridorSpeed = 25f;
        /// <summary>
        /// Seconds the orb must keep at or above CorridorSpeed before distance starts counting
        /// toward a scorch.
        /// </summary>
        private const float CorridorDwell = 0.15f;
        /// <summary>
        /// World distance covered while fast between two scorches.
        /// </summary>
        private const float CorridorSpacing = 14f;
        private const int CorridorMarks = 6;
        /// <summary>
        /// Minimum seconds between grit bursts, measured on pulseAge.
        /// </summary>
        private const float MoteInterval = 0.14f;
        /// <summary>
        /// Pulse strength below which no grit is thrown.
        /// </summary>
        private const float MoteThreshold = 0.15f;
        private const float HaloSpread = 2.2f;

        /// <summary>
        /// Local scale of each flare layer; its length sets how many flares are built, and each
        /// index also picks the layer kind and spin.
        /// </summary>
        private static readonly float[] Spreads = { 0.7f, 1.15f, 1.7f };
        /// <summary>
        /// Every orb that has been initialized and not yet destroyed, shared across instances so
        /// NearestOther can search them.
        /// </summary>
        private static readonly List<RuntimeOrbVisual> Live = new List<RuntimeOrbVisual>(8);

        private Transform[] flares;
        private GojoEffectVisual.Skin[] skins;
        private GojoEffectVisual.Skin solidSkin;
        private GojoEffectVisual.Skin rimSkin;
        private GojoEffectVisual.Skin heartSkin;
        private GojoEffectVisual.Skin starSkin;
        private GojoEffectVisual.Skin haloSkin;
        private GojoFxLook look;
        private GameObject wake;
        private TrailRenderer[] trails;
        private Light pointLight;
        private Color color;
        private GojoTechniqueStyle style;
        private float radius;
        private float trailSeconds;
        /// <summary>
        /// Seconds of Update so far; it drives every flicker clock and the grit throttle.
        /// </summary>
        private float pulseAge;
        /// <summary>
        /// Extra scale added by TriggerPulse; Update decays it by 1.8 per second, so a 0.22 pulse
        /// fades in about 0.12 s.
        /// </summary>
        private float pulseBoost;
        private float nextMoteAt;
        /// <summary>
        /// Seconds spent continuously at scorching speed; reset whenever the orb slows.
        /// </summary>
        private float fastFor;
        /// <summary>
        /// Distance travelled while scorching since the last mark attempt.
        /// </summary>
        private float sinceMark;
        private Vector3 lastPosition;
        private int marks;
        /// <summary>
        /// False until the first Travel call, which only reseeds lastPosition, so a move made
        /// between Initialize and the first frame is not read as speed.
        /// </summary>
        private bool placed;
        /// <summary>
        /// Set by the first BurstAndDestroy so later calls return at once.
        /// </summary>
        private bool released;

        /// <summary>The offset to the nearest other live orb within reach, or zero if there is none.</summary>
        internal static Vector3 NearestOther(Transform self, float reach)
        {
            if (!self)
                return Vector3.zero;

            Vector3 from = self.position;
            Vector3 found = Vector3.zero;
            // Squared distances avoid a square root; starting at reach squared means only orbs
            // strictly inside reach can win.
            float best = reach * reach;

            for (int i = 0; i < Live.Count; i++)
            {
                RuntimeOrbVisual other = Live[i];
                // Skips entries already destroyed and the caller's own orb.
                if (!other || other.transform == self)
                    continue;

                Vector3 offset = other.transform.position - from;

                // Orbs closer than 0.01 units are ignored so a zero result keeps meaning none
                // found. With reach 10 and orbs 3 and 6 units away, best drops from 100 to 9 and
                // the 3-unit offset is returned.
                if (offset.sqrMagnitude > 0.0001f && offset.sqrMagnitude < best)
                {
                    best = offset.sqrMagnitude;
                    found = offset;
                }
            }

            return found;
        }

        internal void Initialize(Color tint, float initialRadius, float trailTime, GojoTechniqueStyle technique, GojoFxLook drawnAs = GojoFxLook.Family)
        {
            color = tint;
            // Radius never falls below 0.05, so the scale and the wake widths stay positive.
            radius = Mathf.Max(0.05f, initialRadius);
            style = technique;
            look = drawnAs;
            trailSeconds = trailTime;

            transform.localScale = Vector3.one * radius;
            lastPosition = transform.position;
            // Registration happens here and is undone only in OnDestroy.
            Live.Add(this);

            BuildFlares();

            // The wake is built only when the trail lasts more than 0.01 s; later wake code checks
            // the wake object before touching trails.
            if (trailSeconds > 0.01f)
                BuildWake();

            // The light may not be created; Update and BurstAndDestroy check it before use.
            pointLight = JujutsuFxLights.TryAdd(gameObject, color, 3.5f, Mathf.Max(5f, radius * 5f), true);
        }

        /// <summary>Three counter-turning star flares at increasing spreads, plus the solid body where the technique draws one.</summary>
        private void BuildFlares()
        {
            flares = new Transform[Spreads.Length];
            skins = new GojoEffectVisual.Skin[Spreads.Length];

            for (int layer = 0; layer < Spreads.Length; layer++)
            {
                Color tint = color;
                tint.a = 1f;
                JujutsuFxLayer fxLayer = layer == 0 ? JujutsuFxLayer.Core : layer == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze;
                // Even layers spin one way and odd layers the other: 26, -46 and 48 degrees per
                // layer.
                float spinDegrees = layer % 2 == 0 ? 26f + layer * 11f : -37f - layer * 9f;
                flares[layer] = GojoEffectVisual.BuildFlare(transform, "OrbFlare" + layer, tint, fxLayer, spinDegrees, out skins[layer], look);
                if (flares[layer])
                    flares[layer].localScale = Vector3.one * Spreads[layer];
                // Each flare material is claimed by the orb's GameObject.
                JujutsuFxMaterials.Claim(gameObject, skins[layer].Material);
            }

            if (GojoEffectVisual.IsSolid(style, look))
                BuildSolid();
        }

        /// <summary>
        /// The solid body: an opaque sphere, a halo, two hearts and a camera-facing rim ring.
        /// </summary>
        private void BuildSolid()
        {
            Color tint = color;
            tint.a = 1f;

            solidSkin = GojoEffectVisual.BuildSolidSkin("matGojoOrbSolid", tint, style);
            // Without a solid skin the halo, hearts and rim are skipped too.
            if (solidSkin == null)
                return;

            GameObject root = JujutsuPrimitives.Sphere("OrbSolid", Vector3.zero, false);
            root.transform.SetParent(transform, false);
            root.transform.localPosition = Vector3.zero;
            Renderer body = root.GetComponent<Renderer>();
            if (body)
            {
                JujutsuFxMaterials.PrepareRenderer(body);
                body.sharedMaterial = solidSkin.Material;
            }
            JujutsuFxMaterials.Claim(gameObject, solidSkin.Material);

            // The halo is later faded on its own curve by RuntimeOrbFade, apart from the other
            // body parts.
            Transform halo = GojoEffectVisual.BuildHalo(transform, "OrbHalo", tint, out haloSkin);
            if (halo)
            {
                halo.localScale = Vector3.one * HaloSpread;
                JujutsuFxMaterials.Claim(gameObject, haloSkin.Material);
            }
            if (GojoEffectVisual.BuildHeart(transform, "OrbHeart", tint, style, out heartSkin, false))
                JujutsuFxMaterials.Claim(gameObject, heartSkin.Material);
            if (GojoEffectVisual.BuildHeart(transform, "OrbHeartStar", tint, style, out starSkin, true))
                JujutsuFxMaterials.Claim(gameObject, starSkin.Material);

            rimSkin = GojoEffectVisual.BuildRimSkin("matGojoOrbRim", tint, style);
            // The rim is optional; the sphere, halo and hearts stay when it is missing.
            if (rimSkin == null)
                return;

            GameObject facing = new GameObject("OrbRimFacing");
            facing.transform.SetParent(transform, false);
            // The rim hangs under a billboard parent so the ring keeps facing the camera while the
            // orb moves.
            facing.AddComponent<JujutsuBillboard>();

            GameObject obj = JujutsuFxMesh.Object("OrbRim", out Mesh mesh, out MeshRenderer mr);
            obj.transform.SetParent(facing.transform, false);
            obj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // A thin band from 0.465 to 0.545 local units, opaque in the middle and transparent at
            // both edges, in 48 segments.
            JujutsuFxMesh.Ring(mesh, 0.465f, 0.545f, new Color(1, 1, 1, 0), new Color(1, 1, 1, 1), new Color(1, 1, 1, 0), 48);
            mr.sharedMaterial = rimSkin.Material;
            // The keeper on the rim object is handed the generated mesh.
            obj.AddComponent<GojoFxKeeper>().Own(mesh);
            JujutsuFxMaterials.Claim(gameObject, rimSkin.Material);
        }

        /// <summary>
        /// Three trailing ribbons of increasing length, kept apart from the orb so they can outlive it.
        /// </summary>
        private void BuildWake()
        {
            // The wake root is not parented to the orb, so the ribbons can outlive it; UpdateWake
            // moves it to the orb every frame.
            wake = new GameObject("GojoOrbWake");
            wake.transform.position = transform.position;

            trails = new TrailRenderer[3];
            for (int i = 0; i < trails.Length; i++)
            {
                GameObject ribbon = new GameObject("OrbWake_" + i);
                ribbon.transform.SetParent(wake.transform, false);
                TrailRenderer trail = ribbon.AddComponent<TrailRenderer>();
                JujutsuFxMaterials.PrepareRenderer(trail);
                // Each ribbon lasts 22% longer than the last; a 0.5 s trail gives 0.5, 0.61 and
                // 0.72 s.
                trail.time = trailSeconds * (1f + i * 0.22f);
                trail.minVertexDistance = 0.12f;
                trail.numCornerVertices = 3;
                trail.numCapVertices = 3;
                // Ribbons do not destroy themselves; EndWake destroys the whole wake root on a
                // timer.
                trail.autodestruct = false;
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                trail.startColor = Color.white;
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                Color c = color;
                c.a = 1f;
                GojoEffectVisual.Skin skin = GojoEffectVisual.BuildSkin("matGojoOrbWake" + i, c, i == 0 ? JujutsuFxLayer.Core : i == 1 ? JujutsuFxLayer.Body : JujutsuFxLayer.Haze, JujutsuFxTextures.Streak, look);
                trail.sharedMaterial = skin.Material;
                // Wake materials are claimed by the wake object, not the orb, because the wake
                // outlives it.
                JujutsuFxMaterials.Claim(wake, skin.Material);
                trails[i] = trail;
            }
        }

        internal void SetPosition(Vector3 worldPosition) => transform.position = worldPosition;

        /// <summary>
        /// The new radius shows on the next Update, multiplied by the pulse.
        /// </summary>
        internal void SetRadius(float newRadius) => radius = Mathf.Max(0.05f, newRadius);

        /// <summary>Briefly swells the orb and throws grit.</summary>
        internal void TriggerPulse(float strength = 0.22f)
        {
            // Max keeps the stronger of an ongoing and a new pulse, with the boost held between
            // 0.05 and 0.5. Grit uses the unclamped strength.
            pulseBoost = Mathf.Max(pulseBoost, Mathf.Clamp(strength, 0.05f, 0.5f));
            ThrowGrit(strength);
        }

        /// <summary>
        /// Sparks off the orb on a strong enough pulse, at most once per interval. Blue throws none.
        /// </summary>
        private void ThrowGrit(float strength)
        {
            if (style == GojoTechniqueStyle.Blue || strength < MoteThreshold || pulseAge < nextMoteAt)
                return;

            // Throttles grit: after a burst, no other comes for 0.14 s of pulseAge.
            nextMoteAt = pulseAge + MoteInterval;
            // Spark count is strength times 26, rounded and held to 3..14; a 0.22 pulse gives 6.
            JujutsuMotes.Burst(transform.position, Vector3.up, color, radius * 0.6f, JujutsuMoteKind.Spark, Mathf.Clamp(Mathf.RoundToInt(strength * 26f), 3, 14));
        }

        internal void BurstAndDestroy(float endScale, float duration)
        {
            if (released)
                return;
            released = true;

            // The light stays on the GameObject but is switched off so it does not shine through
            // the fade.
            if (pointLight)
                pointLight.enabled = false;

            // The wake is destroyed 1.5 times its trail time plus 0.2 s later, giving the ribbons
            // time to finish.
            EndWake();

            GojoOrbShell shell = GetComponent<GojoOrbShell>();
            if (shell)
                shell.Release(duration);
            Release(endScale, duration);

            RuntimeOrbFade fade = gameObject.AddComponent<RuntimeOrbFade>();
            // Passes the current scale, pulse included, as the fade's start size.
            fade.Initialize(flares, skins, transform.localScale.x, endScale, duration);
            // The halo takes the light curve; the body, hearts, star and rim take the faster body
            // fade. Any that were never built are null and skipped.
            fade.AlsoFade(haloSkin, solidSkin, heartSkin, starSkin, rimSkin);
            // Removes only this component; the fade keeps running, and OnDestroy still unregisters
            // the orb.
            Destroy(this);
        }

        /// <summary>
        /// A growing release borrows a bright light and throws sparks and embers; a shrinking one throws only a few sparks.
        /// </summary>
        private void Release(float endScale, float duration)
        {
            Vector3 at = transform.position;
            // Counts as growth only if the end scale is more than 5% above the current scale.
            bool grew = endScale > transform.localScale.x * 1.05f;
            float magnitude = Mathf.Max(radius, endScale) * 0.5f;

            if (grew)
            {
                // From current scale 2 to end 3, magnitude is 1.5: intensity 3.3 is raised to 4,
                // range is 4.5 and 14 sparks fly.
                JujutsuFxLights.Borrow(at, Color.Lerp(color, Color.white, 0.45f), Mathf.Clamp(magnitude * 2.2f, 4f, 14f), Mathf.Clamp(magnitude * 3f, 4f, 40f), Mathf.Clamp(duration, 0.06f, 0.16f));
                JujutsuMotes.Burst(at, Vector3.up, color, magnitude, JujutsuMoteKind.Spark, Mathf.Clamp(Mathf.RoundToInt(magnitude * 9f), 8, 34));
                JujutsuMotes.Burst(at, Vector3.up, color, magnitude, JujutsuMoteKind.Ember);
            }
            else
            {
                // A shrink throws 4 to 12 sparks at a smaller spread.
                JujutsuMotes.Burst(at, Vector3.up, color, magnitude * 0.6f, JujutsuMoteKind.Spark, Mathf.Clamp(Mathf.RoundToInt(magnitude * 4f), 4, 12));
            }
        }

        private void Update()
        {
            pulseAge += Time.deltaTime;
            pulseBoost = Mathf.MoveTowards(pulseBoost, 0f, Time.deltaTime * 1.8f);

            // Flicker is centred on 0.5 and scaled by 0.14 for a slight wobble, then the pulse
            // boost is added on top.
            float pulse = 1f + (JujutsuEase.Flicker(pulseAge, 8f) - 0.5f) * 0.14f + pulseBoost;
            transform.localScale = Vector3.one * radius * pulse;

            UpdateFlares(pulse);
            UpdateWake();
            Travel();

            if (pointLight)
            {
                // A pulse lifts the light sharply, by 12 intensity per unit of boost, while it
                // decays.
                pointLight.intensity = 3.5f + JujutsuEase.Flicker(pulseAge, 11f) * 1.2f + pulseBoost * 12f;
                pointLight.range = Mathf.Max(5f, radius * (5f + pulseBoost * 5f));
            }
        }

        /// <summary>Breathes the flares with the pulse and flickers each layer on its own clock.</summary>
        private void UpdateFlares(float pulse)
        {
            if (flares == null)
                return;

            for (int i = 0; i < flares.Length; i++)
            {
                if (!flares[i])
                    continue;

                // The inner flare swings 1.4 times the pulse change, the middle 0.9 and the outer
                // 0.4.
                float enlarge = 1f + (pulse - 1f) * Mathf.Lerp(1.4f, 0.4f, i / 2f);
                flares[i].localScale = Vector3.one * (Spreads[i] * enlarge);
                // Each layer runs its own flicker, 1.7 s out of phase, at frequencies 9, 13 and
                // 17.
                skins[i].Envelope(JujutsuEase.FlickerScaled(pulseAge + i * 1.7f, 0.82f, 9f + i * 4f));
            }

            // The optional parts use null-conditional calls, since orbs without a solid body never
            // build them.
            solidSkin?.Envelope(GojoEffectVisual.SolidOpacity(transform.localScale.x));
            heartSkin?.Envelope(JujutsuEase.FlickerScaled(pulseAge + 2.3f, 0.88f, 5f));
            starSkin?.Envelope(JujutsuEase.FlickerScaled(pulseAge + 0.4f, 0.6f, 13f));
            haloSkin?.Envelope(JujutsuEase.FlickerScaled(pulseAge + 0.9f, 0.85f, 7f));
        }

        private void UpdateWake()
        {
            if (!wake)
                return;

            wake.transform.position = transform.position;
            for (int i = 0; i < trails.Length; i++)
            {
                if (!trails[i])
                    continue;
                // Ribbon widths are 0.35, 0.7 and 1.05 times the radius.
                trails[i].widthMultiplier = radius * Mathf.Lerp(0.35f, 1.05f, i / 2f);
            }
        }

        private void EndWake()
        {
            if (!wake)
                return;

            // The fields are cleared before the delayed destroy, so UpdateWake and the second
            // EndWake from OnDestroy do nothing.
            GameObject body = wake;
            wake = null;
            trails = null;
            Destroy(body, trailSeconds * 1.5f + 0.2f);
        }

        /// <summary>
        /// A purple orb with a long trail that keeps moving fast scorches the ground beneath it at intervals, up to a fixed count.
        /// </summary>
        private void Travel()
        {
            Vector3 position = transform.position;
            if (!placed)
            {
                placed = true;
                lastPosition = position;
                return;
            }

            // Distance moved since last frame; it is computed before the style checks so
            // lastPosition stays current for every orb.
            float step = (position - lastPosition).magnitude;
            lastPosition = position;

            // Only purple orbs whose trail lasts at least 0.5 s scorch, and only until six marks
            // are placed.
            if (style != GojoTechniqueStyle.Purple || trailSeconds < 0.5f || marks >= CorridorMarks)
                return;

            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            // Speed is step over frame time; 0.5 units in 0.016 s is about 31 units per second,
            // above the 25 threshold.
            if (step / dt < CorridorSpeed)
            {
                fastFor = 0f;
                return;
            }

            fastFor += dt;
            if (fastFor < CorridorDwell)
                return;

            // Distance counts only after the dwell is met.
            sinceMark += step;
            if (sinceMark < CorridorSpacing)
                return;
            // The counter resets before the raycast, so a miss still costs another 14 units before
            // the next try.
            sinceMark = 0f;

            // Looks up to 40 units straight down against world geometry, ignoring triggers.
            if (!Physics.Raycast(position, Vector3.down, out RaycastHit hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return;

            // Only a mark that hits the ground counts toward the limit.
            marks++;
            // Scorch size is 1.6 times the radius, held between 2 and 12.
            JujutsuFxScorch.Mark(hit.point, color, Mathf.Clamp(radius * 1.6f, 2f, 12f), 14f, true);
            JujutsuImpact.Surface(hit.point, hit.normal, radius, false);
            JujutsuMotes.Burst(hit.point, Vector3.up, color, radius, JujutsuMoteKind.Dust);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            EndWake();
        }
    }

    /// <summary>
    /// Fades a released orb: scales it toward its end size, fades the body quickly and the flares in turn, then destroys it.
    /// </summary>
    internal sealed class RuntimeOrbFade : MonoBehaviour
    {
        private Transform[] flares;
        private GojoEffectVisual.Skin[] skins;
        private float[] spreads;
        /// <summary>
        /// The halo skin, faded on its own snap curve.
        /// </summary>
        private GojoEffectVisual.Skin lightSkin;
        /// <summary>
        /// Body skins faded together and early; entries may be null.
        /// </summary>
        private GojoEffectVisual.Skin[] bodySkins;
        private float startScale;
        private float endScale;
        private float duration;
        private float age;

        internal void AlsoFade(GojoEffectVisual.Skin light, params GojoEffectVisual.Skin[] body)
        {
            lightSkin = light;
            bodySkins = body;
        }

        internal void Initialize(Transform[] parts, GojoEffectVisual.Skin[] partSkins, float from, float to, float lifetime)
        {
            flares = parts;
            skins = partSkins;
            startScale = from;
            // End scale is at least 0.01 and duration at least 0.05 s, so the division by duration
            // in Update stays finite.
            endScale = Mathf.Max(0.01f, to);
            duration = Mathf.Max(0.05f, lifetime);
            transform.localScale = Vector3.one * startScale;

            if (flares == null)
                return;

            spreads = new float[flares.Length];
            for (int i = 0; i < flares.Length; i++)
                spreads[i] = flares[i] ? flares[i].localScale.x : 1f;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / duration);
            // LerpUnclamped along OutExpo moves quickly at first and settles on the end scale.
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, endScale, JujutsuEase.OutExpo(t));
            lightSkin?.Envelope(JujutsuEase.Snap(t, 0.18f));
            if (bodySkins != null)
            {
                // The body fades out over the first 40% of the duration, where t times 2.5 reaches
                // 1.
                float body = 1f - JujutsuEase.OutCubic(Mathf.Clamp01(t * 2.5f));
                for (int i = 0; i < bodySkins.Length; i++)
                    bodySkins[i]?.Envelope(body);
            }

            if (skins != null)
            {
                for (int i = 0; i < skins.Length; i++)
                {
                    if (skins[i] == null)
                        continue;
                    // Later flares run slower: at the end their snap inputs are 1, about 0.71 and
                    // about 0.56.
                    float delay = 1f + i * 0.4f;
                    skins[i].Envelope(JujutsuEase.Snap(Mathf.Clamp01(t / delay), 0.18f));
                    if (flares != null && flares[i] && spreads != null)
                        flares[i].localScale = Vector3.one * (spreads[i] * (1f + t * i * 0.22f));
                }
            }

            // Destroys the whole GameObject, with its children and claimed parts.
            if (age >= duration)
                Destroy(gameObject);
        }
    }
}
