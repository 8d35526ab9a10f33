/*
 * Builds and animates the line effects around an orb: Attach adds the component, and Initialize
 * creates a dark inner sphere for Purple when dark drawing is available, the streaks, and, for
 * solid looks, the orbiting loops plus bolts for Purple. Each Update advances age and re-rolls the
 * streaks every FlickerInterval until release. It then fades each streak by the time since its
 * last re-roll and calls DriveTongues to move the loops and fade the bolts. Release opens a fade
 * window, and the leaving factor derived from it goes to every skin and to the void material.
 * Release also stops new streaks and bolts from being rolled.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Keeps lightning around the technique's orb and energy settling inside it.
    internal sealed class GojoOrbShell : GojoEffectVisual
    {
        /// <summary>
        /// Streak i uses skin i % Layers.Length, so the streaks share the layer skins round-robin.
        /// </summary>
        const int Streaks = 14;
        /// <summary>
        /// Streaks are re-rolled this often in seconds, and Update measures their fade against the
        /// same span, so the fade reaches its clamped end after one interval.
        /// </summary>
        const float FlickerInterval = 0.045f;
        /// <summary>
        /// Search radius passed to RuntimeOrbVisual.NearestOther when choosing an orb to lean
        /// streaks toward.
        /// </summary>
        const float LeanReach = 4.5f;

        LineRenderer[] streaks;
        float[] streakBirths;
        Skin[] streakSkins;
        Transform voidCore;
        Material voidMaterial;
        Color voidColour;
        /// <summary>
        /// Parallel per-loop arrays indexed by loop number: U and V are unit axes spanning the
        /// loop's circle, followed by radius, arc length in radians, start angle, signed angular
        /// speed, radius change along the loop, and width.
        /// </summary>
        LineRenderer[] tongues;
        Vector3[] tongueU;
        Vector3[] tongueV;
        float[] tongueRadius;
        float[] tongueSpan;
        float[] tonguePhase;
        float[] tongueSpeed;
        float[] tongueDrift;
        float[] tongueWidth;

        Skin tongueSkin;

        // A dark counterpart drawn on alternate loops, for Blue only.
        Skin tongueDarkSkin;
        const int TonguePoints = 14;

        // Short filaments that appear, hang briefly and fade, over and over.
        const int BoltPoints = 7;
        const float BoltInterval = 0.075f;
        LineRenderer[] bolts;
        float[] boltBirths;
        Skin boltSkin;
        float nextBoltAt;
        /// <summary>
        /// Scratch buffers are reused on every call to SetPositions and sized to TonguePoints and
        /// BoltPoints, the point counts given to MakeLine.
        /// </summary>
        readonly Vector3[] tongueBuffer = new Vector3[TonguePoints];
        readonly Vector3[] boltBuffer = new Vector3[BoltPoints];

        Color colour;
        GojoTechniqueStyle style;
        /// <summary>
        /// Update re-rolls the streaks once age passes this time.
        /// </summary>
        float nextFlickerAt;
        float releasedAt;
        float releaseOver;
        /// <summary>
        /// Release sets this once and nothing clears it; releasedAt and releaseOver define the fade
        /// window in age time.
        /// </summary>
        bool releasing;

        internal static GojoOrbShell Attach(GameObject orb, Color tint, GojoTechniqueStyle technique, GojoFxLook look = GojoFxLook.Family)
        {
            // A null or destroyed orb gets no shell, and the caller receives null.
            if (!orb) return null;

            var shell = orb.AddComponent<GojoOrbShell>();
            shell.Initialize(tint, technique, look);
            return shell;
        }

        // Lets the shell fade on its own over the given time rather than
        // snapping off with the orb.
        internal void Release(float seconds)
        {
            // Later calls are ignored, so the first Release fixes the fade window.
            if (releasing) return;

            releasing = true;
            releasedAt = age;
            // Floored at 0.05 s so Update never divides by zero or a negative span; Release(0)
            // fades over 0.05 s.
            releaseOver = Mathf.Max(0.05f, seconds);
        }

        void Initialize(Color tint, GojoTechniqueStyle technique, GojoFxLook drawnAs)
        {
            colour = tint;
            style = technique;
            look = drawnAs;
            // With float.MaxValue as the duration, the only fade the shell drives itself is the
            // Release window.
            duration = float.MaxValue;

            // Update checks voidCore before touching it, because the core exists only for Purple
            // with dark drawing available.
            if (style == GojoTechniqueStyle.Purple && JujutsuFxMaterials.CanDrawDark) BuildVoid();
            BuildStreaks();
            // Flicker runs once here so streaks have positions and birth times before the first
            // Update.
            Flicker();

            if (IsSolid(style, look))
            {
                BuildTongues();
                if (style == GojoTechniqueStyle.Purple) BuildBolts();
            }
        }

        // A pale glow of the technique colour, washed toward white.
        static Skin PaleSkin(string skinName, Color colour, float whiten, float alpha, float glow)
        {
            // With whiten 0.6, each channel moves 60% toward 1, so pure blue (0,0,1) becomes
            // (0.6,0.6,1).
            Color pale = Color.Lerp(colour, Color.white, whiten);
            pale.a = alpha;

            return new Skin(JujutsuFxMaterials.CreateLineMaterial(skinName, pale, glow,
                JujutsuFxTextures.Streak), pale, glow);
        }

        // The lightning: thin pale lines looping around the orb, each on its own
        // randomly oriented circle.
        void BuildTongues()
        {
            tongueSkin = PaleSkin("matGojoOrbTongue", colour, 0.6f, 0.6f, 0.9f);
            // On failure tongueSkin and tongues stay null, and DriveTongues skips the loops
            // because it checks both.
            if (!Claim(tongueSkin.Material))
            {
                tongueSkin = null;
                return;
            }

            if (style == GojoTechniqueStyle.Blue && JujutsuFxMaterials.CanDrawDark)
            {
                var darkColour = new Color(0f, 0.012f, 0.05f, 0.5f);
                var dark = JujutsuFxMaterials.CreateBlendedMaterial("matGojoOrbTongueDark",
                    darkColour, JujutsuFxTextures.Streak);
                if (Claim(dark))
                {
                    dark.renderQueue = DarkTongueQueue;
                    tongueDarkSkin = new Skin(dark, darkColour, 1f);
                }
            }

            // Purple gets three loops and every other style five; with a dark skin, loops 0, 2 and
            // 4 of five are dark.
            int tongueCount = style == GojoTechniqueStyle.Purple ? 3 : 5;
            tongues = new LineRenderer[tongueCount];
            tongueU = new Vector3[tongueCount];
            tongueV = new Vector3[tongueCount];
            tongueRadius = new float[tongueCount];
            tongueSpan = new float[tongueCount];
            tonguePhase = new float[tongueCount];
            tongueSpeed = new float[tongueCount];
            tongueDrift = new float[tongueCount];
            tongueWidth = new float[tongueCount];

            // Width rises from zero to full at 60% along the line and falls back to zero, tapering
            // both ends.
            var curve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.6f, 1f),
                new Keyframe(1f, 0f));

            for (int i = 0; i < tongueCount; i++)
            {
                // With a dark skin, alternate loops are drawn dark.
                bool woven = tongueDarkSkin != null && i % 2 == 0;
                tongues[i] = MakeLine("OrbTongue_" + i, woven ? tongueDarkSkin.Material : tongueSkin.Material,
                                      TonguePoints, 0.1f);
                tongues[i].widthCurve = curve;
                tongues[i].numCornerVertices = 4;

                // A random pole sets the loop's plane, and U and V are perpendicular to it; a
                // cross product shorter than 0.1 means the pole is near vertical, so right is used
                // instead.
                Vector3 pole = Random.onUnitSphere;
                Vector3 axis = Vector3.Cross(pole, Vector3.up);
                if (axis.sqrMagnitude < 0.01f) axis = Vector3.Cross(pole, Vector3.right);
                axis.Normalize();
                tongueU[i] = axis;
                tongueV[i] = Vector3.Cross(pole, axis).normalized;

                tongueRadius[i] = Random.Range(1.2f, 3f);

                // How much of the circle one loop covers, in radians.
                tongueSpan[i] = Random.Range(2f, 3.8f);

                tonguePhase[i] = Random.Range(0f, Mathf.PI * 2f);
                // Even and odd loops spin in opposite directions.
                float sign = i % 2 == 0 ? 1f : -1f;
                tongueSpeed[i] = sign * Random.Range(1.1f, 2.4f);

                tongueWidth[i] = Random.Range(0.1f, 0.2f);

                // Blue's drift has the opposite sign to its spin, while the other styles take the
                // same sign as the spin; Purple's parity sign equals sign, with a narrower range.
                switch (style)
                {
                    case GojoTechniqueStyle.Blue:
                        tongueDrift[i] = -sign * Random.Range(0.35f, 0.6f);
                        break;
                    case GojoTechniqueStyle.Purple:
                        tongueDrift[i] = (i % 2 == 0 ? 1f : -1f) * Random.Range(0.3f, 0.5f);
                        break;
                    default:
                        tongueDrift[i] = sign * Random.Range(0.35f, 0.6f);
                        break;
                }
            }
        }

        // Thin pale filaments born here and there across the sphere, living a
        // fraction of a second.
        void BuildBolts()
        {
            boltSkin = PaleSkin("matGojoOrbBolt", colour, 0.7f, 1f, 1.4f);
            if (!Claim(boltSkin.Material))
            {
                boltSkin = null;
                return;
            }
            boltSkin.Material.renderQueue = BoltQueue;

            // Each bolt lives three birth intervals, so several slots overlap.
            bolts = new LineRenderer[4];
            boltBirths = new float[bolts.Length];

            var curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.15f));

            for (int i = 0; i < bolts.Length; i++)
            {
                bolts[i] = MakeLine("OrbBolt_" + i, boltSkin.Material, BoltPoints, 0.05f);
                bolts[i].widthCurve = curve;
                bolts[i].numCornerVertices = 0;
                // Births are staggered at 0, -0.0375, -0.075 and -0.1125 s so the slots start at
                // different points of their fade.
                boltBirths[i] = -i * BoltInterval * 0.5f;
            }
        }

        // One bolt: points along an arc from a random root toward a random tip,
        // jittered a little past the root, then faded in the Update loop.
        void Strike(int index, float scale)
        {
            var bolt = bolts[index];
            if (!bolt) return;

            // Re-striking a slot restarts its fade, and the slot is chosen at random, so a bolt
            // may be replaced before it has faded.
            boltBirths[index] = age;

            Vector3 root = Random.onUnitSphere;
            // The tip lies 35–70% of the way from the root toward a second random direction, so
            // each bolt covers a partial arc.
            Vector3 tip = Vector3.Slerp(root, Random.onUnitSphere, Random.Range(0.35f, 0.7f));
            float reach = Random.Range(1.3f, 2.6f);

            for (int i = 0; i < BoltPoints; i++)
            {
                float t = i / (float)(BoltPoints - 1);
                Vector3 spot = Vector3.Slerp(root, tip, t);

                // Only the first point is unjittered; distance grows with t squared from 0.5 to
                // reach, so with reach 2.1 the midpoint sits at 0.5 + 1.6 × 0.25 = 0.9.
                float arc = i == 0 ? 0f : 0.14f;
                boltBuffer[i] = spot * Mathf.Lerp(0.5f, reach, t * t)
                                + Random.insideUnitSphere * arc;
            }

            bolt.SetPositions(boltBuffer);
            bolt.widthMultiplier = scale * Random.Range(0.035f, 0.07f);
        }

        // Moves the lightning loops and fades the bolts; larger orbs pull the
        // loops in closer relative to their size.
        void DriveTongues(float leaving)
        {
            // Floored at 0.05 so widths stay nonzero; only the x component is read.
            float lossyScale = Mathf.Max(0.05f, transform.lossyScale.x);
            // Breath is 1 up to scale 2 and 0.55 from scale 8, linear between, so scale 5 gives
            // 0.775.
            float breath = Mathf.Lerp(1f, 0.55f,
                Mathf.InverseLerp(2f, 8f, lossyScale));

            if (tongues != null && tongueSkin != null)
            {
                for (int i = 0; i < tongues.Length; i++)
                {
                    var tongue = tongues[i];
                    if (!tongue) continue;

                    // Theta is the angle of the loop's head at this moment.
                    float theta = tonguePhase[i] + tongueSpeed[i] * age;

                    for (int p = 0; p < TonguePoints; p++)
                    {
                        float s = p / (float)(TonguePoints - 1);
                        // Points trail against the spin: s = 1 is the head at theta, and s = 0
                        // lies one tongueSpan behind it.
                        float phi = theta + Mathf.Sign(tongueSpeed[i]) * (s - 1f) * tongueSpan[i];
                        // Radius varies linearly along the loop: with radius 2, breath 1 and drift
                        // 0.5, the tail sits at 1.5 and the head at 2.5.
                        float radius = tongueRadius[i] * breath * (1f + tongueDrift[i] * (s - 0.5f));
                        tongueBuffer[p] = (tongueU[i] * Mathf.Cos(phi) + tongueV[i] * Mathf.Sin(phi))
                                          * radius;
                    }

                    tongue.SetPositions(tongueBuffer);
                    tongue.widthMultiplier = lossyScale * tongueWidth[i];
                }

                tongueSkin.Envelope(leaving);
                if (tongueDarkSkin != null) tongueDarkSkin.Envelope(leaving);
            }

            if (bolts != null && boltSkin != null)
            {
                // After release no new bolts are struck, but existing bolts keep fading.
                if (!releasing && age >= nextBoltAt)
                {
                    nextBoltAt = age + BoltInterval;
                    Strike(Random.Range(0, bolts.Length), lossyScale);
                }

                for (int i = 0; i < bolts.Length; i++)
                {
                    if (!bolts[i]) continue;

                    // Lived counts in units of three BoltIntervals, so each bolt's fade spans
                    // 0.225 s and then holds at the clamped end.
                    float lived = (age - boltBirths[i]) / (BoltInterval * 3f);
                    // A birth later than the current age gives zero alpha.
                    float wash = lived < 0f ? 0f : JujutsuEase.Snap(Mathf.Clamp01(lived), 0.3f);

                    var lit = new Color(1f, 1f, 1f, wash);
                    bolts[i].startColor = lit;
                    bolts[i].endColor = lit;
                }

                boltSkin.Envelope(leaving);
            }
        }

        void BuildVoid()
        {
            var core = JujutsuPrimitives.Sphere("OrbVoid", Vector3.zero, false);
            // The core is parented without keeping its world position, and Update rescales it each
            // frame from the same 0.85 base.
            core.transform.SetParent(transform, false);
            core.transform.localScale = Vector3.one * 0.85f;
            voidCore = core.transform;

            var coreRenderer = core.GetComponent<Renderer>();
            if (!coreRenderer) return;

            JujutsuFxMaterials.PrepareRenderer(coreRenderer);
            voidColour = new Color(0.04f, 0.01f, 0.07f, 0.9f);
            // Update checks voidMaterial before applying the envelope to it.
            voidMaterial = Claim(JujutsuFxMaterials.CreateBlendedMaterial("matGojoOrbVoid",
                voidColour, JujutsuFxTextures.Grain));
            coreRenderer.sharedMaterial = voidMaterial;
        }

        void BuildStreaks()
        {
            streakSkins = new Skin[Layers.Length];
            for (int i = 0; i < Layers.Length; i++)
            {
                // Skins take the tint at full alpha, and the per-streak fade is applied through
                // start and end colours in Update.
                Color bright = colour;
                bright.a = 1f;
                streakSkins[i] = MakeSkin("matGojoOrbStreak" + Layers[i], bright, Layers[i], JujutsuFxTextures.Streak);
            }

            streaks = new LineRenderer[Streaks];
            streakBirths = new float[Streaks];
            for (int i = 0; i < Streaks; i++)
                streaks[i] = MakeLine("OrbStreak_" + i, streakSkins[i % Layers.Length].Material, 2, 0.06f);
        }

        // Re-draws the forks at new random positions.
        void Flicker()
        {
            float lossyScale = Mathf.Max(0.05f, transform.lossyScale.x);

            // Most forks lean toward the nearest other orb, if one is in reach.
            var lean = LeanAxis();

            for (int i = 0; i < streaks.Length; i++)
            {
                var fork = streaks[i];
                if (!fork) continue;

                streakBirths[i] = age;

                Vector3 outward = Random.onUnitSphere;
                // Every third streak keeps its random direction, and the rest are slerped 55–90%
                // toward the lean axis when one exists.
                if (lean.sqrMagnitude > 0.0001f && i % 3 != 0)
                    outward = Vector3.Slerp(outward, lean, Random.Range(0.55f, 0.9f)).normalized;

                // Outer always lies beyond inner, between 1.5 and 2.95 from the centre.
                float inner = Random.Range(1.05f, 1.45f);
                float outer = inner + Random.Range(0.45f, 1.5f);

                switch (style)
                {
                    // Blue runs from outer to inner and the default style from inner to outer,
                    // while Purple draws a short chord at radius 1.25, bent 40% toward a random
                    // direction.
                    case GojoTechniqueStyle.Blue:
                        fork.SetPosition(0, outward * outer);
                        fork.SetPosition(1, outward * inner);
                        break;

                    case GojoTechniqueStyle.Purple:
                        var aim = Random.onUnitSphere;
                        fork.SetPosition(0, outward * 1.25f);
                        fork.SetPosition(1, Vector3.Slerp(outward, aim, 0.4f) * 1.25f);
                        break;

                    default:
                        fork.SetPosition(0, outward * inner);
                        fork.SetPosition(1, outward * outer);
                        break;
                }

                fork.widthMultiplier = lossyScale * Random.Range(0.045f, 0.11f);
            }
        }

        // Where the nearest other orb sits, as a local-space direction — zero
        // when nothing is in reach.
        Vector3 LeanAxis()
        {
            var apart = RuntimeOrbVisual.NearestOther(transform, LeanReach);
            // An offset shorter than 0.01 gives no lean.
            if (apart.sqrMagnitude < 0.0001f) return Vector3.zero;

            // The direction is converted into this transform's local frame and normalized before
            // Flicker slerps toward it.
            return transform.InverseTransformDirection(apart).normalized;
        }

        void Update()
        {
            // Only this line advances age; Flicker, Strike and DriveTongues all read it.
            age += Time.deltaTime;

            // Held bright until the shell is released, then eased over its window.
            float leaving = releasing
                ? JujutsuEase.Snap(Mathf.Clamp01((age - releasedAt) / releaseOver), 0.15f)
                : 1f;

            // Re-rolls stop on release, so the last set of streaks fades with their skins.
            if (!releasing && age >= nextFlickerAt)
            {
                nextFlickerAt = age + FlickerInterval;
                Flicker();
            }

            // This time-based pulse scales only the void core and is separate from the size-based
            // breath in DriveTongues.
            float breath = JujutsuEase.FlickerScaled(age, 0.9f, 11f);

            if (voidCore)
            {
                voidCore.localScale = Vector3.one * (0.85f * breath);
                if (voidMaterial) JujutsuFxMaterials.SetEnvelope(voidMaterial, voidColour, leaving, 1f);
            }

            for (int i = 0; i < streaks.Length; i++)
            {
                var fork = streaks[i];
                if (!fork) continue;

                // Lived is the fraction of one flicker interval since this streak was last
                // re-rolled.
                float lived = (age - streakBirths[i]) / FlickerInterval;
                float snap = JujutsuEase.Snap(Mathf.Clamp01(lived), 0.25f);

                // Blue's forks fade toward their start, the others toward their end.
                bool inward = style == GojoTechniqueStyle.Blue;
                // One end keeps 20% of the other's alpha; at snap 1, Blue's start is 0.2 and its
                // end is 1.
                fork.startColor = new Color(1f, 1f, 1f, inward ? snap * 0.2f : snap);
                fork.endColor = new Color(1f, 1f, 1f, inward ? snap : snap * 0.2f);
            }

            // Every skin gets the same leaving factor, so the streaks, loops and bolts fade
            // together.
            for (int i = 0; i < streakSkins.Length; i++) streakSkins[i].Envelope(leaving);

            // The loops and bolts are driven after the streak pass, using the same leaving factor.
            DriveTongues(leaving);
        }
    }
}
