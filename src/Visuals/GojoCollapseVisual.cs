/*
 * Builds and animates a one-shot collapse effect. Initialize creates randomised streaks, a
 * ground-hugging ring mesh, layered core flares and a light, then books the release burst on a
 * sequence. Each Update advances age and drives streaks, ring, core and light from Phase, with
 * CloseAt splitting the inhale from the fade. Update marks the close once Phase passes CloseAt,
 * and OnDestroy cancels the sequence only if that mark was never set. Update calls Finish when age
 * reaches duration.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // A field of quick bright streaks inhaling one small core over a shrinking ground ring, then
    // collapsing through its own centre.
    internal sealed class GojoCollapseVisual : GojoEffectVisual
    {
        private const int Streaks = 18;
        private const int SkirtSegments = 56;
        private const float CloseAt = 0.82f;
        private LineRenderer[] streaks;
        private Vector3[] streakDirections;
        private float[] streakOffsets;
        private float[] streakWidths;
        private Skin[] streakSkins;
        private Transform[] flares;
        private Skin[] flareSkins;
        private GameObject skirt;
        private Mesh skirtMesh;
        private Skin skirtSkin;
        private JujutsuGroundField ground;
        private System.Func<float, float> skirtLift;
        private JujutsuFxSequenceRunner aftermath;
        private Light light;
        private Color colour;
        private float radius;
        private float weight;
        private float skirtRadius;
        private float lightPeak;
        private bool closed;

        internal void Initialize(Color tint, float effectRadius, float life)
        {
            colour = tint;
            // Radius is at least 1 and life at least 0.2 s, so an effectRadius of 0.5 still draws
            // at radius 1.
            radius = Mathf.Max(1f, effectRadius);
            duration = Mathf.Max(0.2f, life);
            weight = WeightFor(radius);
            // Ground is sampled a little wider than radius, since the ring starts at 1.12 times
            // it.
            ground = SampleGround(radius * 1.15f);
            // The method group becomes a delegate once here, so UpdateSkirt passes the same
            // instance every frame instead of creating a new one.
            skirtLift = SkirtLiftAt;
            skirtRadius = radius;
            BuildStreaks();
            BuildSkirt();
            BuildCore();
            lightPeak = Mathf.Lerp(3f, 7.5f, weight);
            // The light starts at 0.2 intensity; lightPeak, the most Update raises it to, grows
            // from 3 to 7.5 with weight.
            light = JujutsuFxLights.TryAdd(gameObject, colour, 0.2f, radius * 2.2f, true);
            ScheduleAftermath();
        }

        private void BuildStreaks()
        {
            streakSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                Color c = colour;
                c.a = 0.9f;
                streakSkins[i] = MakeSkin("matGojoCollapseStreak" + Layers[i], c, Layers[i],
                    JujutsuFxTextures.Streak);
            }
            streaks = new LineRenderer[Streaks];
            streakDirections = new Vector3[Streaks];
            streakOffsets = new float[Streaks];
            streakWidths = new float[Streaks];
            for (int i = 0; i < Streaks; i++)
            {
                streakDirections[i] = UnityEngine.Random.onUnitSphere;
                streakOffsets[i] = UnityEngine.Random.value * 0.42f;
                int layer = i % Layers.Length;
                // Width rises by 0.0285 of radius per layer index from 0.028, reaching 0.085 at
                // layer 2, then jitters by ±25%. At radius 4 a layer-1 streak is about 0.17 to
                // 0.28 wide.
                streakWidths[i] = radius * Mathf.Lerp(0.028f, 0.085f, layer / 2f) *
                    UnityEngine.Random.Range(0.75f, 1.25f);
                streaks[i] = MakeLine("CollapseStreak_" + i, streakSkins[layer].Material, 2, streakWidths[i]);
            }
        }

        private void BuildSkirt()
        {
            Color c = colour;
            c.a = 0.75f;
            skirtSkin = MakeSkin("matGojoCollapseSkirt", c, JujutsuFxLayer.Body, null);
            skirt = MakeMeshChild("CollapseSkirt", skirtSkin.Material, true, out skirtMesh);
        }

        private void BuildCore()
        {
            flares = new Transform[Layers.Length];
            flareSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
                flares[i] = MakeFlare("CollapseCore" + Layers[i],
                    new Color(colour.r, colour.g, colour.b, 1f), Layers[i], (i % 2 == 0 ? 34f : -21f) * (1 + i),
                    out flareSkins[i]);
        }

        // The pull and the recoil only land together if they are slices of one timeline. Scheduling
        // the release concussion from Start would hang it to clock time after Start and carry its
        // jitter into the picture; anchoring the ground and the posed moment now makes a dropped
        // frame delay a beat together with the shake, and Cancel withdraws it whole.
        private void ScheduleAftermath()
        {
            // Values are copied into locals, so the callbacks use them as they were at scheduling
            // time even if the fields or transform change later.
            Vector3 at = transform.position;
            Vector3 floor = ground != null && ground.HasFloor ? ground.GroundUnder(at, 0f) : at;
            Color tint = colour;
            float span = radius;
            float level = weight;
            // With a 2 s life the release fires at 1.64 s and the dust at 1.72 s, and the sequence
            // runs 0.5 s past the release.
            float releaseAt = duration * CloseAt;
            aftermath = JujutsuFxSequence.Run(releaseAt + 0.5f)
                .AtSeconds(releaseAt, () =>
                {
                    JujutsuFxShake.Tier(at, level * 0.8f);
                    JujutsuFxLights.Borrow(at,
                        Color.Lerp(tint, Color.white, 0.5f),
                        Mathf.Lerp(4f, 12f, level), Mathf.Clamp(span * 2.4f, 3f, 40f), 0.11f);
                    JujutsuImpact.Surface(floor, Vector3.up, span * 0.45f, false);
                    JujutsuMotes.Burst(at, Vector3.up, tint, span * 0.4f, JujutsuMoteKind.Spark,
                        Mathf.RoundToInt(Mathf.Lerp(6f, 26f, level)));
                })
                .AtSeconds(releaseAt + 0.08f, () =>
                {
                    JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.5f, JujutsuMoteKind.Dust, 0);
                    // Debris needs a weight of 0.5 or more. At exactly 0.5 it throws 8 pieces and
                    // the release bursts 16 sparks.
                    if (level >= 0.5f)
                        JujutsuFxDebris.Throw(floor, Vector3.up, tint, span * 0.5f,
                            Mathf.RoundToInt(Mathf.Lerp(3f, 12f, level)), 0f, 0.85f);
                });
        }

        private float SkirtLiftAt(float angle)
        {
            if (ground == null || !ground.HasFloor) return 0f;
            // Gives the floor height relative to the effect at the ring's current radius, which
            // UpdateSkirt sets before it builds the ring.
            return ground.PointAt(angle, skirtRadius, 0.07f).y - transform.position.y;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float t = Phase;
            UpdateStreaks(t);
            UpdateSkirt(t);
            UpdateCore(t);
            if (light)
                light.intensity = t < CloseAt
                    ? Mathf.Lerp(0.2f, lightPeak, JujutsuEase.InCubic(t / CloseAt))
                    : lightPeak * (1f - JujutsuEase.OutCubic(JujutsuEase.Window(t, CloseAt, 1f)));
            // Latches once; OnDestroy reads it to decide whether to cancel the aftermath.
            if (!closed && t >= CloseAt) closed = true;
            if (age >= duration) Finish();
        }

        protected override void OnDestroy()
        {
            // Withdraw the pending release when the effect is removed before it closes.
            if (!closed && aftermath)
                aftermath.Cancel();
            aftermath = null;
            base.OnDestroy();
        }

        private void UpdateStreaks(float t)
        {
            for (int i = 0; i < streaks.Length; i++)
            {
                LineRenderer line = streaks[i];
                if (!line) continue;
                // Streaks enter in a staggered wave so the field builds instead of switching on at once.
                float u = Mathf.Clamp01((t - streakOffsets[i]) / (1f - streakOffsets[i]));
                float pull = JujutsuEase.InCubic(u);
                float head = radius * (1f - pull);
                // The tail trails the head by 0.5 radius, narrowing to 0.14 radius as pull grows,
                // and never lies beyond 1.2 radius.
                float tail = Mathf.Min(radius * 1.2f, head + radius * Mathf.Lerp(0.5f, 0.14f, pull));
                line.SetPosition(0, streakDirections[i] * tail);
                line.SetPosition(1, streakDirections[i] * head);
                line.widthMultiplier = streakWidths[i] * Mathf.Lerp(1f, 0.25f, pull);
                // Alpha rises over the first eighth of u and falls over its last 14 percent. The
                // tail end stays at 15 percent of it, so each streak is brightest at its head.
                float along = Mathf.Min(JujutsuEase.OutQuint(Mathf.Clamp01(u * 8f)),
                    1f - JujutsuEase.InQuad(JujutsuEase.Window(u, 0.86f, 1f)));
                line.startColor = new Color(1f, 1f, 1f, along * 0.15f);
                line.endColor = new Color(1f, 1f, 1f, along);
                line.enabled = u > 0f && u < 1f;
            }
            float brightness = 1f - JujutsuEase.InQuad(JujutsuEase.Window(t, CloseAt, 1f));
            for (int i = 0; i < streakSkins.Length; i++) streakSkins[i].Envelope(brightness);
        }

        private void UpdateSkirt(float t)
        {
            if (!skirt || !skirtMesh) return;
            float hold = JujutsuEase.OutCubic(Mathf.Clamp01(t / CloseAt));
            // The ring shrinks from 1.12 to 0.1 radius by CloseAt. At radius 2 and t 0 it spans
            // from 1.8 to about 2.39 around a centre line of 2.24.
            skirtRadius = Mathf.Lerp(radius * 1.12f, radius * 0.1f, hold);
            float half = radius * Mathf.Lerp(0.22f, 0.05f, hold);
            JujutsuFxMesh.Ring(skirtMesh,
                Mathf.Max(0.02f, skirtRadius - half),
                Mathf.Max(0.04f, skirtRadius + half * 0.35f),
                new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0.08f),
                SkirtSegments, 0.42f, GetInstanceID(), skirtLift);
            skirtSkin.Envelope(Mathf.Min(JujutsuEase.OutQuint(Mathf.Clamp01(t * 9f)),
                1f - JujutsuEase.InQuad(JujutsuEase.Window(t, CloseAt, 1f))));
        }

        private void UpdateCore(float t)
        {
            if (flares == null) return;
            // The core shrinks towards a point as it brightens, then fades after the close.
            float swell = JujutsuEase.InQuad(Mathf.Clamp01(t / CloseAt));
            float fade = t < CloseAt ? 1f : 1f - JujutsuEase.OutCubic(JujutsuEase.Window(t, CloseAt, 1f));
            float flicker = JujutsuEase.FlickerScaled(age, 0.86f, 17f);
            for (int i = 0; i < flares.Length; i++)
                if (flares[i])
                {
                    // Layer i is 1 + 0.85 i times the base size, so at radius 2 and swell 0, layer
                    // 1 spans 2 × 0.55 × 1.85 ≈ 2.04.
                    float scale = 1f + i * 0.85f;
                    float span = radius * Mathf.Lerp(0.55f, 0.09f, swell) * scale;
                    // The 0.001 floor keeps the scale positive whatever flicker returns.
                    flares[i].localScale = Vector3.one * Mathf.Max(0.001f, span * flicker);
                    // Brightness climbs from 0.35 to full as the core shrinks, then fade takes it
                    // down after CloseAt.
                    flareSkins[i].Envelope(Mathf.Lerp(0.35f, 1f, swell) * fade);
                }
        }
    }
}
