/*
 * Runs one heavy sword swing. On entry it scales its duration by attack speed, fixes the aim
 * height (`climb`), and starts a raise effect that grows the blade until the hit. `FixedUpdate`
 * fires `Strike` once, when `fixedAge` passes `HitFraction` of the duration. `Strike` draws the
 * cleave on every machine but applies damage only on the authority. The pose properties give the
 * visual pose system a phase that follows the swing, and only the authority leaves the state once
 * the full duration has passed.
 */
using System;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // A great sword drawn and swung: raised until the hit, then brought down across the
    // faced point in a single cleave.
    public sealed class MahoragaBladeState : MahoragaBaseState, GojoSatoruMod.Visuals.IPosedState
    {
        /// <summary>
        /// Divided by attack speed in `OnEnter`: at attack speed 2 the swing lasts 0.65 s and the
        /// blade bites at 0.65 × 0.52 = 0.338 s.
        /// </summary>
        public static float BaseDuration = 1.30f;
        public static float HitFraction = 0.52f; // when the blade bites, as a fraction of the swing
        public static float DamageCoefficient = 6.5f;
        /// <summary>
        /// `Radius` sets both the damage sphere and the blade's size, since the edge ends sit 0.8 ×
        /// `Radius` to either side of the centre.
        /// </summary>
        public static float Radius = 4.5f;
        /// <summary>
        /// Distance from the core along the aim direction to the centre of the blade and of the
        /// hit.
        /// </summary>
        public static float Reach = 3.6f;
        public static float Force = 1200f;

        private float duration;
        /// <summary>
        /// Keeps `Strike` to a single call per swing, even though `FixedUpdate` keeps running past
        /// the hit time.
        /// </summary>
        private bool struck;

        // Where the swing is aimed, as a fraction up. The authority reads it on entry and
        // writes it into the state message, so a client swings where the authority did.
        private float climb;
        /// <summary>
        /// Set only by `OnDeserialize`; when true, `OnEnter` keeps the received `climb` instead of
        /// calling `AimClimb`.
        /// </summary>
        private bool climbFromWire;

        bool GojoSatoruMod.Visuals.IPosedState.DrivesPose { get { return true; } }
        GojoSatoruMod.Visuals.GojoCpuPose GojoSatoruMod.Visuals.IPosedState.Pose { get { return GojoSatoruMod.Visuals.GojoCpuPose.SwordSlash; } }
        float GojoSatoruMod.Visuals.IPosedState.PosePhase
        {
            get
            {
                // Normalised swing progress; a zero duration counts as a finished swing.
                float a = duration > 0f ? UnityEngine.Mathf.Clamp01(fixedAge / duration) : 1f;
                // Clamped so that neither `a / p` nor `(a - p) / (1 - p)` below divides by zero.
                float p = UnityEngine.Mathf.Clamp(HitFraction, 0.01f, 0.99f);
                // The phase reaches this value exactly at the hit, then covers the rest up to 1.
                // With p = 0.52, a = 0.26 gives half of it (about 0.180), and a = 0.76 gives
                // halfway from it to 1 (about 0.680).
                float raised = 0.36083332f;
                return a < p
                    ? UnityEngine.Mathf.Lerp(0f, raised, a / p)
                    : UnityEngine.Mathf.Lerp(raised, 1f, (a - p) / (1f - p));
            }
        }
        float GojoSatoruMod.Visuals.IPosedState.PoseBob { get { return 0f; } }
        float GojoSatoruMod.Visuals.IPosedState.PosePitch { get { return -9f; } }
        bool GojoSatoruMod.Visuals.IPosedState.HoldsSlashPose { get { return false; } }
        int GojoSatoruMod.Visuals.IPosedState.PosePriority { get { return 30; } }

        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.1 floor on attack speed caps the duration at 13 s.
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            if (!climbFromWire) climb = AimClimb();
            GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.7f);
            // Runs on every machine that enters the state, so each draws its own raise effect.
            Raise();
        }

        // Lifted before it falls. The edge is drawn at the reach it will strike at and
        // grows into place until the hit.
        private void Raise()
        {
            // Time until the hit, never under 0.08 s. The piece lives 0.06 s longer than the
            // sequence, so it is still on screen when the cleave appears.
            float at = Mathf.Max(0.08f, duration * HitFraction);
            MahoragaFx.Piece line = MahoragaFx.Shape("MahoragaBladeRaise", characterBody.corePosition, Quaternion.identity,
                MahoragaFx.Steel, GojoSatoruMod.Visuals.JujutsuFxLayer.Body, at + 0.06f, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade);
            if (line == null) return;
            GojoSatoruMod.Visuals.JujutsuFxSequence.Run(at)
                .While(delegate (float t)
                {
                    // Each tick rebuilds the geometry from the current core position and facing,
                    // so the raised blade follows the body. Drawing stops if the piece has died or
                    // the body is gone.
                    if (!line.Alive || !characterBody) return;
                    Vector3 dir = Along(climb);
                    Vector3 across = Vector3.Cross(Vector3.up, Facing()).normalized;
                    Vector3 horizon = characterBody.corePosition + dir * Reach + Vector3.up * 0.4f;
                    // One eased value drives width (25% up to full), the stroke's next parameter
                    // (0.2 up to 1) and the envelope (up to 0.55).
                    float grow = GojoSatoruMod.Visuals.JujutsuEase.InCubic(t);
                    Vector3 top = Shoulder(horizon, across);
                    Vector3 bottom = Floorward(horizon, across);
                    Vector3 edge = Edge(top, bottom, dir);
                    MahoragaFx.Stroke(line, top, bottom, edge,
                        Span(0.06f) * Mathf.Lerp(0.25f, 1f, grow),
                        Mathf.Lerp(0.2f, 1f, grow), 0.03f, 0.9f);
                    line.Envelope(0.55f * grow);
                })
                .At(0.55f, delegate
                {
                    if (!characterBody) return;
                    Vector3 across = Vector3.Cross(Vector3.up, Facing()).normalized;
                    // At 0.55 of the raise, embers fall from the upper end of a blade placed
                    // `Reach` ahead.
                    GojoSatoruMod.Visuals.JujutsuMotes.Burst(Shoulder(InFront(Reach, 0.4f), across), Vector3.down,
                        MahoragaFx.Steel, Span(0.6f), GojoSatoruMod.Visuals.JujutsuMoteKind.Ember, 8);
                })
                .At(0.9f, delegate
                {
                    if (!characterBody) return;
                    GojoSatoruMod.Visuals.JujutsuFxLights.Borrow(InFront(Reach * 0.6f, Span(0.8f)),
                        Color.Lerp(MahoragaFx.Steel, Color.white, 0.4f), 5f, Span(5f), 0.16f);
                });
        }

        // The top and the bottom of the edge.
        private Vector3 Shoulder(Vector3 centre, Vector3 across)
        {
            // The upper end lies 0.8 × `Radius` (3.6 with defaults) to one side and raised.
            // `Floorward` mirrors it to the other side and lowered, so the edge runs diagonally
            // across the aim point.
            return centre + across * (Radius * 0.8f) + Vector3.up * Span(1.15f);
        }

        private Vector3 Floorward(Vector3 centre, Vector3 across)
        {
            return centre - across * (Radius * 0.8f) - Vector3.up * Span(0.8f);
        }

        /// <summary>
        /// Returns the stroke's facing: a unit vector perpendicular to both the blade line and
        /// `forward`. Falls back to straight up when the line has no length or is parallel to
        /// `forward`.
        /// </summary>
        private static Vector3 Edge(Vector3 from, Vector3 to, Vector3 forward)
        {
            Vector3 along = to - from;
            if (along.sqrMagnitude < 1.0e-6f) return Vector3.up;
            Vector3 side = Vector3.Cross(along.normalized, forward);
            return side.sqrMagnitude > 1.0e-6f ? side.normalized : Vector3.up;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Not gated on authority, so every machine reaches the hit on its own clock and draws
            // the cleave.
            if (!struck && fixedAge >= duration * HitFraction)
            {
                struck = true;
                Strike();
            }
            // Only the authority picks the next state; other machines follow the state sent over
            // the network.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Strike()
        {
            if (!characterBody) return;

            // Uses the same geometry as `Raise`, so the cleave lands where the raised blade was
            // drawn.
            Vector3 centre = Along(climb);
            Vector3 horizon = characterBody.corePosition + centre * Reach + Vector3.up * 0.4f;
            Vector3 across = Vector3.Cross(Vector3.up, Facing()).normalized;

            // The cleave is visual only and is drawn on every machine, before the
            // authority gate; the damage below is fired by the authority alone.
            Cleave(horizon, centre, across);

            GojoSatoruMod.Content.JujutsuSfxAssets.PlaySlash(horizon, 0.9f);

            if (!isAuthority) return;
            // Damage is `damageStat` × 6.5 × the adaptation power; for example 12 × 6.5 × 1 = 78.
            // The push is 1200 along the facing.
            int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), horizon, Radius,
                damageStat * DamageCoefficient * GojoSatoruMod.Components.MahoragaAdaptation.PowerOf(characterBody), Facing() * Force,
                RollCrit(), DamageTypeCombo.GenericSecondary, default);
            Toll("sword");
            ReportBlow("blade", horizon, Radius, hits);
            // The heavy impact sound plays only when at least one target was hit.
            if (hits > 0) GojoSatoruMod.Content.JujutsuSfxAssets.PlayMeleeHeavy(horizon);
        }

        // An arc across where it landed, in three stacked pieces: a haze, a sheet where
        // the edge lies, and a bright core.
        private void Cleave(Vector3 centre, Vector3 forward, Vector3 across)
        {
            Vector3 from = Shoulder(centre, across);
            Vector3 to = Floorward(centre, across);
            Vector3 edge = Edge(from, to, forward);
            float weight = Weight(DamageCoefficient);
            // With the defaults, `Radius` × 0.09 = 0.405, unless `Span(0.22)` is larger.
            float width = UnityEngine.Mathf.Max(Radius * 0.09f, Span(0.22f));
            float life = 0.50f;

            MahoragaFx.Piece haze = MahoragaFx.Shape("MahoragaBladeHaze", from, Quaternion.identity, MahoragaFx.Steel,
                GojoSatoruMod.Visuals.JujutsuFxLayer.Haze, life, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade);
            MahoragaFx.Piece sheet = MahoragaFx.Shape("MahoragaBladeBody", from, Quaternion.identity, MahoragaFx.Steel,
                GojoSatoruMod.Visuals.JujutsuFxLayer.Body, life, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade);
            MahoragaFx.Piece core = MahoragaFx.Shape("MahoragaBladeCore", from, Quaternion.identity, MahoragaFx.Steel,
                GojoSatoruMod.Visuals.JujutsuFxLayer.Core, life, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade);

            // All three strokes share the same endpoints and facing. Their widths are 3.4×, 1.5×
            // and 0.5× `width`, and each shrinks to 25% as `fade` falls. `rise` reveals the stroke
            // over the first 16% of the half second.
            GojoSatoruMod.Visuals.JujutsuFxSequence.Run(life)
                .While(delegate (float t)
                {
                    float rise = GojoSatoruMod.Visuals.JujutsuEase.OutExpo(GojoSatoruMod.Visuals.JujutsuEase.Window(t, 0f, 0.16f));
                    float snap = GojoSatoruMod.Visuals.JujutsuEase.Snap(t, 0.22f);
                    float fade = Mathf.Lerp(1f, 0.25f, GojoSatoruMod.Visuals.JujutsuEase.OutCubic(t));
                    MahoragaFx.Stroke(haze, from, to, edge, width * 3.4f * fade, rise, 0.07f, 1.2f);
                    MahoragaFx.Stroke(sheet, from, to, edge, width * 1.5f * fade, rise, 0.06f, 0.7f);
                    MahoragaFx.Stroke(core, from, to, edge, width * 0.5f * fade, rise, 0.05f, 0.5f);
                    if (haze != null) haze.Envelope(snap * 0.85f);
                    if (sheet != null) sheet.Envelope(snap);
                    if (core != null) core.Envelope(snap);
                })
                .At(0.10f, delegate
                {
                    // At 0.05 s into the cleave, an impact runs along the blade line from top to
                    // bottom, and the ground is scuffed at the lower end.
                    GojoSatoruMod.Visuals.JujutsuImpact.Strike(centre, (to - from).normalized, MahoragaFx.Steel,
                        Radius * 0.5f, weight, true, true);
                    Scuff(to, Vector3.up, Radius * 0.5f);
                })
                .At(0.42f, delegate
                {
                    GojoSatoruMod.Visuals.JujutsuMotes.Burst(to, Vector3.up, MahoragaFx.Steel,
                        Radius * 0.3f, GojoSatoruMod.Visuals.JujutsuMoteKind.Dust);
                });
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written so that clients swing at the authority's aim height.
            writer.Write(climb);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Clamped to 0–1, then flagged so `OnEnter` keeps it.
            climb = UnityEngine.Mathf.Clamp01(reader.ReadSingle());
            climbFromWire = true;
        }

        /// <summary>
        /// Only interruptions of `Skill` priority or higher can replace the swing.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Skill; }
    }
}
