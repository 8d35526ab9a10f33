/*
 * Drives a short void effect that builds a dark core sphere, opaque rim layers and a set of jagged
 * line arcs, adds a light, and fires a one-off screen flash, shake, borrowed light and particle
 * bursts when Initialize runs. Each frame Update advances age and re-lays every arc on a fixed
 * 0.05 s beat. It also derives a gather curve over the start of the phase and a collapse curve
 * over its end, and these scale the core, rim, arcs and light together. Initialize must run before
 * the first Update, which relies on the arrays and values it fills, and Update calls Finish once
 * age reaches duration.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Hollow Purple. A small void rendered with a dark blend so it
    /// reads as something missing rather than something glowing.
    /// </summary>
    internal sealed class GojoHollowVisual : GojoEffectVisual
    {
        /// <summary>
        /// Stays null when the dark blend cannot be drawn, and Update then skips the core.
        /// </summary>
        private Transform core;
        private Material coreMaterial;
        private Color coreColour;

        private Transform[] flares;
        private LineRenderer[] arcs;
        /// <summary>
        /// Age at which each arc was last re-laid; UpdateArcs measures that arc's fade-in from it.
        /// </summary>
        private float[] arcBirths;
        private Skin[] arcSkins;

        private Skin[] flareSkins;
        private const int Arcs = 8;
        private const int ArcPoints = 9;
        /// <summary>
        /// 0.05 s, so arcs are re-laid about twenty times per second of effect age; Announce also
        /// uses it as the minimum screen share for a flash.
        /// </summary>
        private const float ArcInterval = 1f / 20f;
        /// <summary>
        /// Gather takes the first 22% of the phase and collapse the last 18%, leaving the middle
        /// 60% to neither window.
        /// </summary>
        private const float GatherShare = 0.22f;
        private const float CollapseShare = 0.18f;
        private Light light;

        private Color colour;
        private float radius;
        private float weight;
        /// <summary>
        /// Starts at zero, so the first Update re-lays the arcs straight away.
        /// </summary>
        private float nextArcAt;
        private float lightPeak;

        internal void Initialize(Color tint, float effectRadius, float life)
        {
            // Radius is floored at 1 and life at 0.2 s, so a zero or negative input still yields a
            // finite effect; weight is derived from the floored radius.
            colour = tint;
            radius = Mathf.Max(1f, effectRadius);
            duration = Mathf.Max(0.2f, life);
            weight = WeightFor(radius);

            BuildVoid();
            BuildRim();
            BuildArcs();

            // Update multiplies this peak by the gather and fade curves and a flicker each frame,
            // so it scales from 3.4 to 9 with weight.
            lightPeak = Mathf.Lerp(3.4f, 9f, weight);
            light = JujutsuFxLights.TryAdd(gameObject, colour, 0.4f, radius * 2.4f, true);

            Announce();
        }

        private void BuildVoid()
        {
            if (!JujutsuFxMaterials.CanDrawDark) return;

            GameObject sphere = JujutsuPrimitives.Sphere("HollowCore", Vector3.zero, false);
            sphere.transform.SetParent(transform, false);
            core = sphere.transform;

            Renderer renderer = sphere.GetComponent<Renderer>();
            if (!renderer) return;

            JujutsuFxMaterials.PrepareRenderer(renderer);

            // Near-black and nearly opaque; Update reuses it when setting the core envelope.
            coreColour = new Color(0.03f, 0.01f, 0.06f, 0.96f);
            coreMaterial = Claim(JujutsuFxMaterials.CreateBlendedMaterial(
                "matGojoHollowCore",
                coreColour,
                JujutsuFxTextures.Grain));

            renderer.sharedMaterial = coreMaterial;
        }

        private void BuildRim()
        {
            flares = new Transform[Layers.Length];
            flareSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                // Kept opaque: the burst reads through colour and light, not transparency.
                Color layerColour = colour;
                layerColour.a = 1f;
                // The last argument alternates sign and grows with the index: 18, -54, 54 for
                // layers 0, 1 and 2.
                flares[i] = MakeFlare("HollowRim" + Layers[i], layerColour, Layers[i], (i % 2 == 0 ? 18f : -27f) * (1f + i), out flareSkins[i]);
            }
        }

        private void BuildArcs()
        {
            arcSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                Color layerColour = colour;
                layerColour.a = 1f;
                // One skin per layer; arcs share them round-robin, so arc i uses skin i %
                // Layers.Length.
                arcSkins[i] = MakeSkin("matGojoHollowArc" + Layers[i], layerColour, Layers[i], JujutsuFxTextures.Streak);
            }

            arcs = new LineRenderer[Arcs];
            arcBirths = new float[Arcs];

            for (int i = 0; i < Arcs; i++)
            {
                // Mathf.Lerp clamps its factor, so layer index 0 gives 0.02, 1 gives 0.0375 and 2
                // or more gives 0.055 of the radius.
                arcs[i] = MakeLine(
                    "HollowArc_" + i,
                    arcSkins[i % Layers.Length].Material,
                    ArcPoints,
                    radius * Mathf.Lerp(0.02f, 0.055f, (i % Layers.Length) / 2f));
            }

            LayArcs();
        }

        private void LayArcs()
        {
            for (int i = 0; i < arcs.Length; i++)
            {
                LineRenderer arc = arcs[i];
                if (!arc) continue;

                // Stamped with the current age so UpdateArcs restarts this arc's fade-in from
                // zero.
                arcBirths[i] = age;

                Vector3 start = Random.onUnitSphere;
                Vector3 end = Random.onUnitSphere;
                for (int p = 0; p < ArcPoints; p++)
                {
                    float along = p / (float)(ArcPoints - 1);
                    Vector3 direction = Vector3.Slerp(start, end, along).normalized;
                    // Endpoints stay at exactly 0.72; the seven inner points land between 0.56 and
                    // 0.94, before UpdateArcs scales the arc's transform by size.
                    float jitter = p == 0 || p == ArcPoints - 1 ? 0f : Random.Range(-0.16f, 0.22f);
                    arc.SetPosition(p, direction * (0.72f + jitter));
                }
            }
        }

        private void Announce()
        {
            // Copied into locals so the delegates below capture these values rather than the
            // instance.
            Vector3 at = transform.position;
            Color tint = colour;
            float span = radius;
            float level = weight;

            // The returned share gates the flash and also scales its alpha, so a small on-screen
            // effect flashes faintly or not at all.
            float sight = ScreenShare(at, span * 5f);
            if (sight > ArcInterval)
            {
                Color flash = Color.Lerp(tint, Color.white, 0.55f);
                flash.a = Mathf.Lerp(0.12f, 0.4f, level) * sight;
                JujutsuFxScreen.Flash(flash, 0.16f);
            }

            // The light jolts and falls away in well under the effect's life.
            JujutsuFxShake.Tier(at, level * 0.7f);
            // Range clamps three radii into 4 to 45, e.g. radius 10 gives 30 and radius 1 gives 4.
            JujutsuFxLights.Borrow(
                at,
                Color.Lerp(tint, Color.white, 0.4f),
                Mathf.Lerp(5f, 14f, level),
                Mathf.Clamp(span * 3f, 4f, 45f),
                0.13f);

            // The sequence outlives the effect by 0.6 s; the ember burst fires at 0.82 of
            // duration, the same fraction as 1 - CollapseShare.
            JujutsuFxSequence.Run(duration + 0.6f)
                .AtSeconds(0.02f, delegate
                {
                    // Spark count rounds a 10 to 30 lerp on weight, e.g. weight 0.5 gives 20.
                    JujutsuMotes.Burst(at, Vector3.up, tint, span * 0.6f, JujutsuMoteKind.Spark, Mathf.RoundToInt(Mathf.Lerp(10f, 30f, level)));
                })
                .AtSeconds(duration * 0.82f, delegate
                {
                    // Rising embers for the contraction.
                    JujutsuMotes.Burst(at, Vector3.up, tint, span * 0.5f, JujutsuMoteKind.Ember, 0);
                });
        }


        private void Update()
        {
            age += Time.deltaTime;
            float phase = Phase;

            if (age >= nextArcAt)
            {
                // Scheduled from the current age, not the previous deadline, so a long frame
                // re-lays once instead of catching up.
                nextArcAt = age + ArcInterval;
                LayArcs();
            }

            float gather = JujutsuEase.OutBack(JujutsuEase.Window(phase, 0f, GatherShare), 0.55f);
            float collapseAt = JujutsuEase.Window(phase, 1f - CollapseShare, 1f);
            float coreFade = 1f - JujutsuEase.InCubic(collapseAt);
            float ringFade = 1f - JujutsuEase.OutCubic(collapseAt);
            // Zero until the collapse window opens, so the rim gets no flash boost earlier.
            float flash = collapseAt > 0f ? JujutsuEase.Spike(collapseAt, 0.28f) : 0f;
            float flicker = JujutsuEase.FlickerScaled(age, 0.93f, 9f);

            // One size drives core, rim and arcs so they scale together; the core is drawn at 1.2
            // times it.
            float size = radius * gather * coreFade * flicker;

            if (core)
            {
                core.localScale = Vector3.one * Mathf.Max(0.001f, size * 1.2f);
                if (coreMaterial)
                    JujutsuFxMaterials.SetEnvelope(coreMaterial, coreColour, Mathf.Min(1f, gather * 1.4f) * ringFade, 1f);
            }

            UpdateRim(size, gather, ringFade, flash);
            UpdateArcs(size, ringFade);

            if (light)
                light.intensity = lightPeak * Mathf.Min(gather, ringFade) *
                                  JujutsuEase.FlickerScaled(age, 0.8f, 13f);

            // Checked after the visuals are set, so the final frame still updates them before
            // Finish.
            if (age >= duration)
                Finish();
        }

        private void UpdateRim(float size, float gather, float held, float flash)
        {
            if (flares == null) return;

            for (int i = 0; i < flares.Length; i++)
            {
                if (!flares[i]) continue;

                // The outer layers expand past the core: that growing divergence
                // is what reads as release rather than a ball popping in place.
                float growth = 1.35f + i * 0.75f;
                // Growth steps by 0.75 per layer: 1.35, 2.10 and 2.85 for layers 0 to 2.
                flares[i].localScale = Vector3.one * Mathf.Max(0.001f, size * growth);

                // Taking the larger of fade and flash keeps the rim lit by the spike while the
                // ring fade falls during collapse.
                float layer = Mathf.Clamp01(gather * Mathf.Max(held, flash));
                flareSkins[i].Envelope(layer);
            }
        }

        private void UpdateArcs(float size, float held)
        {
            if (arcs == null) return;

            for (int i = 0; i < arcs.Length; i++)
            {
                LineRenderer arc = arcs[i];
                if (!arc) continue;

                // Time since this arc was re-laid as a fraction of the interval, so each arc fades
                // in anew on every 0.05 s cycle.
                float lit = JujutsuEase.Snap(Mathf.Clamp01((age - arcBirths[i]) / ArcInterval), 0.3f);
                float opacity = lit * held;
                // Start alpha is 35% of end alpha, so each arc is fainter at its first point.
                arc.startColor = new Color(1f, 1f, 1f, opacity * 0.35f);
                arc.endColor = new Color(1f, 1f, 1f, opacity);
                arc.widthMultiplier = size * Mathf.Lerp(0.03f, 0.075f, (i % Layers.Length) / 2f);

                arc.transform.localScale = Vector3.one * Mathf.Max(0.001f, size);
            }

            // Arc skins take the plain ring fade, without the rim's flash term.
            for (int i = 0; i < arcSkins.Length; i++)
                arcSkins[i].Envelope(held);
        }
    }
}
