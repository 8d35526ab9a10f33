/*
 * Draws a short-lived burst of jagged crimson lightning at a point. Play creates a bare GameObject
 * and adds this effect to it. If setup throws, Play destroys that object and logs one warning per
 * process. Initialize scales the reach, builds up to three line renderers per strand, lays the
 * first set of paths and flashes a light. Each Update adds frame time to age. Until Phase reaches
 * Settle, the paths are thrown again every Relay seconds. The lines fade with a flicker, and
 * Finish runs once age reaches duration.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The Black Flash as lightning caught mid-discharge. Fresh channels are
    // thrown every relay until the burst settles, the way a held discharge
    // re-forms between frames. A soft lit halo under dark ink under crimson
    // veins, so the bolt carries a strong outline.
    internal sealed class BlackFlashLightning : GojoEffectVisual
    {
        /// <summary>
        /// Bolts plus Forks must equal Strands. Strands 0 to Bolts-1 are the main channels and the
        /// rest are forks, and all three renderer arrays are sized by Strands.
        /// </summary>
        private const int Bolts = 12;
        private const int Forks = 6;
        private const int Strands = 18;            // 12 channels + 6 forks
        /// <summary>
        /// Each strand has Joints + 1 points, from the start point out to an unjittered tip.
        /// </summary>
        private const int Joints = 6;
        /// <summary>
        /// Base strand length, before the clamped scale is applied in Initialize.
        /// </summary>
        private const float Reach = 6.2f;
        /// <summary>
        /// Sideways jitter for each joint, as a fraction of the strand's own reach.
        /// </summary>
        private const float Kink = 0.17f;
        private const float Width = 0.38f;
        private const float Life = 1f;
        private const float Relay = 0.08f;
        /// <summary>
        /// While Phase is below this, the strands keep re-forming. After it, the last layout stays
        /// put while the burst fades.
        /// </summary>
        private const float Settle = 0.65f;
        private const float VeinGlow = 3.2f;
        private const float HaloGlow = 1.15f;

        // Hot channel, lit through the whole rendering.
        private static readonly Color Crimson = new Color(1f, 0.06f, 0.12f, 1f);

        private LineRenderer[] halos;
        private LineRenderer[] inks;
        private LineRenderer[] veins;
        private GojoEffectVisual.Skin haloSkin;
        private GojoEffectVisual.Skin veinSkin;
        // Dark ink traced over the halo, so bright strokes do not wash out.
        private static readonly Color Ink = new Color(0.015f, 0f, 0.02f, 0.6f);
        private Material inkMaterial;
        /// <summary>
        /// One scratch buffer shared by every strand. Throw fills it and Write hands it to that
        /// strand's renderers before the next Throw overwrites it.
        /// </summary>
        private Vector3[] path;
        /// <summary>
        /// Middle joint of each main bolt, kept so that forks in the same Lay can branch from it.
        /// </summary>
        private Vector3[] anchors;
        private float span;
        private float nextLayAt;
        /// <summary>
        /// Static, so a setup failure is warned about once per process, not once per strike.
        /// </summary>
        private static bool failureLogged;

        internal static void Play(Vector3 position, float scale = 1f)
        {
            GameObject prop = new GameObject("JujutsuBlackFlashLightning");
            prop.transform.position = position;
            try
            {
                // If Initialize throws partway, the object is destroyed below so that no
                // half-built effect is left behind.
                prop.AddComponent<BlackFlashLightning>().Initialize(scale);
            }
            catch (Exception ex)
            {
                UnityEngine.Object.Destroy(prop);
                if (!failureLogged)
                {
                    failureLogged = true;
                    Plugin.Log?.LogWarning("black flash lightning: failed state=off flash=ok ex=" + ex);
                }
            }
        }

        private void Initialize(float scale)
        {
            duration = Life;
            // Scale is clamped to 0.2 to 4. At scale 1 the span is 6.2, and a scale of 10 clamps
            // to 4, giving 24.8.
            span = Reach * Mathf.Clamp(scale, 0.2f, 4f);
            path = new Vector3[Joints + 1];
            anchors = new Vector3[Bolts];
            Build();
            Lay();
            // This deadline is measured against age, so the first re-lay comes Relay seconds after
            // the one just made.
            nextLayAt = Relay;
            // The light range is span × 2.2, clamped to 6 to 26. A span of 6.2 gives 13.64, and a
            // span of 24.8 would give 54.56, which caps at 26.
            JujutsuFxLights.Flash(gameObject, Crimson, 7f, Mathf.Clamp(span * 2.2f, 6f, 26f), 0.35f);
        }

        private void Build()
        {
            Color glow = Crimson;
            glow.a = 0.55f;
            haloSkin = Lit("matJujutsuFlashBoltHalo", glow, HaloGlow);
            veinSkin = Lit("matJujutsuFlashBoltVein", Crimson, VeinGlow);
            // The ink layer exists only when dark blending is available. Otherwise inkMaterial and
            // the inks array stay null, and Write skips them.
            inkMaterial = JujutsuFxMaterials.CanDrawDark
                ? Claim(JujutsuFxMaterials.CreateBlendedMaterial("matJujutsuFlashBoltInk", Ink, JujutsuFxTextures.Streak))
                : null;
            // Ascending render queues draw the halo first, then the ink over it, then the veins on
            // top.
            Queue(haloSkin?.Material, 3000);
            Queue(inkMaterial, 3001);
            Queue(veinSkin?.Material, 3002);

            halos = new LineRenderer[Strands];
            inks = inkMaterial ? new LineRenderer[Strands] : null;
            veins = new LineRenderer[Strands];
            // A width multiplier along each line, easing from 1 at the start to 0.2 at the tip.
            AnimationCurve taper = AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f);
            for (int strand = 0; strand < Strands; strand++)
            {
                // Forks are 0.6 × as wide. A main bolt gets a halo of 0.988, ink of 0.38 and a
                // vein of 0.209.
                float body = strand < Bolts ? Width : Width * 0.6f;
                halos[strand] = Line("FlashHalo_" + strand, haloSkin?.Material, body * 2.6f, taper);
                if (inks != null) inks[strand] = Line("FlashInk_" + strand, inkMaterial, body, taper);
                veins[strand] = Line("FlashVein_" + strand, veinSkin?.Material, body * 0.55f, taper);
            }
        }

        private GojoEffectVisual.Skin Lit(string skinName, Color colour, float glow)
        {
            return new GojoEffectVisual.Skin(Claim(JujutsuFxMaterials.CreateLineMaterial(skinName, colour, glow, JujutsuFxTextures.Streak)), colour, glow);
        }

        private LineRenderer Line(string lineName, Material material, float width, AnimationCurve taper)
        {
            // A missing material leaves a null slot, which Write tolerates.
            if (!material)
            {
                return null;
            }
            LineRenderer line = MakeLine(lineName, material, Joints + 1, width);
            line.widthCurve = taper;
            return line;
        }

        private static void Queue(Material material, int queue)
        {
            if (material)
            {
                material.renderQueue = queue;
            }
        }

        // Bolts thrown out from the centre; then Forks more strands drawn out of
        // earlier bolts, the way a held discharge gains branches.
        private void Lay()
        {
            for (int i = 0; i < Bolts; i++)
            {
                anchors[i] = Throw(i, Vector3.zero, Heading(), span * UnityEngine.Random.Range(0.55f, 1.3f));
            }
            for (int f = 0; f < Forks; f++)
            {
                // Integer division spreads the forks over the bolts. f = 0 to 5 picks bolts 0, 2,
                // 4, 6, 8 and 10.
                Vector3 from = anchors[f * Bolts / Forks];
                Throw(Bolts + f, from, Heading(), span * UnityEngine.Random.Range(0.2f, 0.45f));
            }
        }

        private Vector3 Throw(int strand, Vector3 from, Vector3 heading, float reach)
        {
            path[0] = from;
            for (int joint = 1; joint <= Joints; joint++)
            {
                // Joints sit evenly along the heading. The jitter radius shrinks toward the tip:
                // cramp is about 0.925 at joint 1 and 0.625 at joint 5, so a reach of 6.2 jitters
                // by about 0.98 near the base.
                float t = reach * joint / Joints;
                Vector3 point = from + heading * t;
                if (joint < Joints)
                {
                    float cramp = 1f - (float)joint / Joints * 0.45f;
                    point += UnityEngine.Random.onUnitSphere * (reach * Kink * cramp);
                }
                path[joint] = point;
            }
            Write(halos, strand);
            Write(inks, strand);
            Write(veins, strand);
            // The middle joint, index 3, is where a fork can later branch from.
            return path[Joints / 2];
        }

        private static Vector3 Heading()
        {
            Vector3 bearing = UnityEngine.Random.onUnitSphere;
            // Guard against a near-zero vector; Normalize would leave it unchanged
            if (bearing.sqrMagnitude < 1e-4f)
            {
                bearing = Vector3.up;
            }
            bearing.Normalize();
            // Y is forced positive, in 0.22 to 0.77 before renormalising, so every strand leans
            // upward. A heading straight down, (0, -1, 0), becomes straight up.
            bearing.y = Mathf.Abs(bearing.y) * 0.55f + 0.22f;
            bearing.Normalize();
            return bearing;
        }

        private void Write(LineRenderer[] lines, int strand)
        {
            if (lines == null || !lines[strand])
            {
                return;
            }
            lines[strand].SetPositions(path);
        }

        private void Update()
        {
            age += Time.deltaTime;
            float phase = Phase;
            // Re-lay the throw every relay until the burst settles.
            if (phase < Settle && age >= nextLayAt)
            {
                // The deadline is set from the current age, not added to the old deadline, so a
                // long frame causes one re-lay, not a burst of them.
                nextLayAt = age + Relay;
                Lay();
            }
            // Fades out over the back of its life, flickering throughout.
            float drawn = 1f - JujutsuEase.InQuad(JujutsuEase.Window(phase, 0.22f, 1f));
            float shown = drawn * JujutsuEase.FlickerScaled(age, 0.78f, 17f);
            haloSkin?.Envelope(shown);
            veinSkin?.Envelope(shown);
            // The ink is a plain material, not a Skin, so it fades through SetEnvelope with its
            // own base colour.
            if (inkMaterial) JujutsuFxMaterials.SetEnvelope(inkMaterial, Ink, shown);
            if (age >= duration)
            {
                Finish();
            }
        }
    }
}
