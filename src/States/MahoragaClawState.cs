/*
 * Runs two melee states for the Mahoraga character: a three-swing claw chain and a counter blast
 * that releases a stored charge. Both time a single hit from fixedAge, using a duration and a hit
 * fraction, and the authority returns to the main state once the duration has passed. Visuals play
 * on every peer, while damage is dealt only on the authority (claw) or on the server (counter).
 * Values a peer cannot work out alone are carried through OnSerialize and OnDeserialize: the
 * claw's climb, and the counter's coefficient, colour and DOT.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    public sealed class MahoragaClawState : MahoragaBaseState
    {
        /// <summary>
        /// Swings in chain order, with arguments duration, hit fraction, damage coefficient,
        /// radius, reach, rise, force, lift and sweep. The first two are mirrored sideways rakes
        /// (sweep +1 and -1). The third is a heavier finisher with no sweep, and it is the only
        /// swing with upward lift.
        /// </summary>
        private static readonly Swing[] Chain = new Swing[]
        {
            new Swing(0.7f, 0.36f, 2.1f, 4.4f, 3.2f, 0.20f, 550f, 0f, 1f),
            new Swing(0.7f, 0.36f, 2.1f, 4.4f, 3.2f, 0.20f, 550f, 0f, -1f),
            new Swing(1f, 0.44f, 3.8f, 5.6f, 3.4f, 0.0f, 900f, 1300f, 0f)
        };

        internal static float ChainDamage
        {
            get
            {
                float total = 0f;
                // Sum of the damage coefficients over the whole chain: 2.1 + 2.1 + 3.8 = 8.0.
                for (int i = 0; i < Chain.Length; i++) total += Chain[i].Damage;
                return total;
            }
        }

        internal static int ChainLength { get { return Chain.Length; } }

        private RoR2.DamageTypeCombo Carried
        {
            // Every swing except the last adds an extra extended damage-type flag to
            // GenericPrimary; the finisher (step 2) carries GenericPrimary alone.
            get { return step < Chain.Length - 1 ? (RoR2.DamageTypeCombo.GenericPrimary | (RoR2.DamageTypeCombo)(RoR2.DamageTypeExtended)8) : RoR2.DamageTypeCombo.GenericPrimary; }
        }

        private Swing swing;
        /// <summary>
        /// Index into Chain for the swing this state plays.
        /// </summary>
        private int step;
        private float duration;
        private bool struck;
        /// <summary>
        /// Vertical aim from 0 (level) to 1 (straight up), which Along uses to tilt the strike.
        /// </summary>
        private float climb;
        /// <summary>
        /// Set when climb arrived through OnDeserialize, so OnEnter keeps the received value
        /// instead of aiming again locally.
        /// </summary>
        private bool climbFromWire;
        /// <summary>
        /// Whether the AI's current target flies; a flying target gets no upward lift.
        /// </summary>
        private bool flier;

        public override void OnEnter()
        {
            base.OnEnter();
            var combo = characterBody ? characterBody.GetComponent<MahoragaCombo>() : null;
            // MahoragaCombo chooses the step from the chain length; without that component, every
            // cast plays the first swing.
            step = combo ? combo.Next(Chain.Length) : 0;
            swing = Chain[step];
            // Attack speed shortens the swing, and the divisor is floored at 0.1. For swing 0 at
            // attack speed 1.4, the swing lasts 0.7 / 1.4 = 0.5 s and strikes at 0.36 × 0.5 = 0.18
            // s.
            duration = swing.Duration / Mathf.Max(0.1f, attackSpeedStat);
            if (!climbFromWire) climb = AimClimb();
            var enemy = CurrentEnemy();
            flier = enemy && enemy.isFlying;
            var animator = GojoModelAnimator.Find(characterBody);
            // Passes whether the step is odd, so steps 0 and 2 share one value and step 1 gets the
            // other.
            if (animator != null) animator.TriggerPunch((step & 1) != 0, duration, step, swing.HitFraction, containerSway: true);
            JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.5f);
            Load();
        }

        /// <summary>
        /// Draws a steel glare in front of the chest that grows through the wind-up until the hit
        /// time, then bursts embers. The glare lives 0.05 s past the window. Each tick re-places it
        /// with InFront so it follows the turning body, and a tick stops touching it once the glare
        /// or the body is gone.
        /// </summary>
        private void Load()
        {
            // The 0.06 s floor keeps the wind-up visible when high attack speed makes the real
            // window tiny.
            float window = Mathf.Max(0.06f, duration * swing.HitFraction);
            float reach = swing.Reach * 0.4f;
            float rise = swing.Rise + Span(0.35f);
            var hand = MahoragaFx.Glare("MahoragaClawLoad", InFront(reach, rise), MahoragaFx.Steel, Span(0.3f), window + 0.05f, spin: 90f);
            if (hand == null) return;
            float size = Span(0.55f);
            JujutsuFxSequence.Run(window).While(t =>
            {
                if (!hand.Alive || !characterBody) return;
                float eased = JujutsuEase.InCubic(t);
                hand.Item.transform.position = InFront(reach, rise);
                // Scale runs from 0.15 to 1 of the size and is floored at 0.01, so it never
                // reaches zero.
                hand.Item.transform.localScale = Vector3.one * Mathf.Max(0.01f, size * Mathf.Lerp(0.15f, 1f, eased));
                hand.Envelope(0.75f * eased);
            }).At(0.72f, delegate
            {
                if (!characterBody) return;
                JujutsuMotes.Burst(InFront(reach, rise), Facing(), MahoragaFx.Steel, size, JujutsuMoteKind.Ember, 5);
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // struck makes the hit fire once even though later ticks still pass the threshold.
            // This runs on every peer so each one draws the rake; Strike itself limits damage to
            // the authority.
            if (!struck && fixedAge >= duration * swing.HitFraction)
            {
                struck = true;
                Strike();
            }
            // Only the authority leaves the state here.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Strike()
        {
            if (!characterBody) return;
            Vector3 dir = Along(climb);
            // The centre sits Reach along the climb-tilted direction and Rise above the chest.
            // With climb 0 it lies straight ahead, Rise above chest height.
            Vector3 centre = characterBody.corePosition + dir * swing.Reach + Vector3.up * swing.Rise;
            Rake(centre, dir);
            if (!isAuthority) return;
            // Damage is the body's damage times the swing coefficient times the adaptation power.
            // Knockback is Force along the flat facing plus Lift upward, but Lift is dropped when
            // striking upward (climb above 0) or at a flying target.
            int hits = GojoMeleeAttackUtility.Fire(gameObject, characterBody, GetTeam(), centre, swing.Radius, damageStat * swing.Damage * MahoragaAdaptation.PowerOf(characterBody), Facing() * swing.Force + Vector3.up * (climb > 0f || flier ? 0f : swing.Lift), RollCrit(), Carried);
            ReportBlow("claw", centre, swing.Radius, hits);
            if (hits > 0)
            {
                JujutsuSfxAssets.PlayMeleeHeavy(centre);
                // Only a swing with lift, the finisher, scuffs the ground at the feet, and only
                // when it connected.
                if (swing.Lift > 0f) Scuff(characterBody.footPosition, Vector3.up, swing.Radius * 0.5f);
            }
        }

        /// <summary>
        /// Draws the claw marks as four blade strokes across the hit area: a wide haze, a thin
        /// core, and two thinner scores beside it. An impact is added at the end. A swing with
        /// Sweep draws the strokes sideways, with the sign choosing the direction, and stacks the
        /// scores vertically. A swing without Sweep draws them vertically and stacks them sideways.
        /// </summary>
        private void Rake(Vector3 centre, Vector3 forward)
        {
            // The horizontal right angle to forward, used as the axis for sideways rakes.
            Vector3 across = Vector3.Cross(Vector3.up, forward).normalized;
            Vector3 motion = swing.Sweep != 0f ? across * swing.Sweep : Vector3.up;
            Vector3 spread = swing.Sweep != 0f ? Vector3.up : across;
            float radius = swing.Radius * 0.5f;
            float weight = Weight(swing.Damage);
            float life = 0.34f;
            // Each stroke runs from centre − half to centre + half. With the first swing's radius
            // of 4.4, the half-radius is 2.2, so each side is 2.2 × 0.95 = 2.09 long.
            Vector3 half = motion * (radius * 0.95f);
            // gap offsets the two side scores by 0.15 of the half-radius at the start and by 1.35
            // times that at the end, so they fan slightly apart.
            Vector3 gap = spread * (radius * 0.15f);
            var haze = MahoragaFx.Shape("MahoragaClawHaze", centre, Quaternion.identity, MahoragaFx.Steel, JujutsuFxLayer.Haze, life, JujutsuFxTextures.Blade);
            var core = MahoragaFx.Shape("MahoragaClawCore", centre, Quaternion.identity, MahoragaFx.Steel, JujutsuFxLayer.Core, life, JujutsuFxTextures.Blade);
            var upper = MahoragaFx.Shape("MahoragaClawUpper", centre, Quaternion.identity, MahoragaFx.Steel, JujutsuFxLayer.Body, life, JujutsuFxTextures.Blade);
            var lower = MahoragaFx.Shape("MahoragaClawLower", centre, Quaternion.identity, MahoragaFx.Steel, JujutsuFxLayer.Body, life, JujutsuFxTextures.Blade);
            JujutsuFxSequence.Run(life).While(t =>
            {
                // Strokes extend over the first 30% of the life; the width then narrows toward 0.3
                // of its start while the Snap curve fades the envelope.
                float eased = JujutsuEase.OutExpo(JujutsuEase.Window(t, 0f, 0.3f));
                float decay = JujutsuEase.Snap(t, 0.20f);
                float narrow = Mathf.Lerp(1f, 0.3f, JujutsuEase.OutCubic(t));
                MahoragaFx.Stroke(haze, centre - half - gap * 0.2f, centre + half, spread, radius * 0.55f * narrow, eased, 0.05f, 1.1f);
                MahoragaFx.Stroke(core, centre - half, centre + half, spread, radius * 0.1f * narrow, eased, 0.06f, 0.55f);
                MahoragaFx.Stroke(upper, centre - half + gap, centre + half + gap * 1.35f, spread, radius * 0.08f * narrow, eased, 0.08f, 0.55f);
                MahoragaFx.Stroke(lower, centre - half - gap, centre + half - gap * 1.35f, spread, radius * 0.08f * narrow, eased, 0.04f, 0.55f);
                // Each shape may be null, so every envelope call is guarded.
                if (haze != null) haze.Envelope(decay * 0.9f);
                if (core != null) core.Envelope(decay);
                if (upper != null) upper.Envelope(decay);
                if (lower != null) lower.Envelope(decay);
            });
            // The impact points along the rake motion, nudged slightly forward.
            JujutsuImpact.Strike(centre, motion + forward * 0.35f, MahoragaFx.Steel, radius * 0.55f, weight, true, true);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sends climb so other peers strike along the same tilt.
            writer.Write(climb);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Clamps to 0..1 and marks climb as received, so OnEnter does not replace it with a
            // local AimClimb.
            climb = Mathf.Clamp01(reader.ReadSingle());
            climbFromWire = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }

        /// <summary>
        /// Immutable tuning for one swing. Duration is in seconds before attack speed, and
        /// HitFraction is the share of it at which the blow lands. Reach and Rise place the hit
        /// centre, Force and Lift are the flat and upward knockback, and Sweep picks the rake
        /// direction used in Rake.
        /// </summary>
        private readonly struct Swing
        {
            internal Swing(float duration, float hitFraction, float damage, float radius, float reach, float rise, float force, float lift, float sweep)
            {
                Duration = duration;
                HitFraction = hitFraction;
                Damage = damage;
                Radius = radius;
                Reach = reach;
                Rise = rise;
                Force = force;
                Lift = lift;
                Sweep = sweep;
            }

            internal float Duration { get; }
            internal float HitFraction { get; }
            internal float Damage { get; }
            internal float Radius { get; }
            internal float Reach { get; }
            internal float Rise { get; }
            internal float Force { get; }
            internal float Lift { get; }
            internal float Sweep { get; }
        }
    }

    /// <summary>
    /// Releases a stored counter. The server takes a charge from MahoragaAdaptation and hits every
    /// enemy within 11 units with the charge's coefficient, colour and DOT. Every peer plays a
    /// closing ring for the wind-up and an expanding ring for the blast.
    /// </summary>
    public sealed class MahoragaCounterState : MahoragaBaseState, IPosedState
    {
        /// <summary>
        /// Tunables shared by every instance: total length, hit fraction, knockback, upward lift,
        /// and DOT length in seconds.
        /// </summary>
        public static float Duration = 0.9f;
        public static float HitFraction = 0.34f;
        public static float Force = 1600f;
        public static float Lift = 320f;
        public static float DotSeconds = 4f;
        /// <summary>
        /// Log cap shared across all instances; after eight counters this state logs nothing more.
        /// </summary>
        private static int reportsLeft = 8;

        private float coefficient;
        private DamageColorIndex colour;
        private DotController.DotIndex dot = DotController.DotIndex.None;
        private bool struck;
        /// <summary>
        /// On the server this is true only when a charge was taken; on clients it is always true,
        /// since they hold no charge to check.
        /// </summary>
        private bool armed;
        private JujutsuGroundField floorField;
        /// <summary>
        /// Current skirt radius, written by the blast sequence before each ring build and read by
        /// FloorLift.
        /// </summary>
        private float floorReach;

        /// <summary>
        /// The pose applies only while armed, so a server counter with no charge never drives it.
        /// </summary>
        bool IPosedState.DrivesPose { get { return armed; } }
        GojoCpuPose IPosedState.Pose { get { return GojoCpuPose.Counter; } }
        int IPosedState.PosePriority { get { return 45; } }
        bool IPosedState.HoldsSlashPose { get { return false; } }
        float IPosedState.PoseBob { get { return 0.1f; } }
        float IPosedState.PosePitch { get { return 6f; } }

        float IPosedState.PosePhase
        {
            get
            {
                // Maps time onto the pose in two pieces: the wind-up fills phase 0 to swingEnd,
                // and the rest fills swingEnd to 1. With the defaults, fixedAge 0.153 s gives
                // progress 0.17, half of 0.34, so the phase is about 0.369. fixedAge 0.6 s gives
                // progress 0.667 and a phase of about 0.868.
                float progress = Mathf.Clamp01(fixedAge / Mathf.Max(0.01f, Duration));
                // Clamping keeps both divisions away from zero.
                float hit = Mathf.Clamp(HitFraction, 0.01f, 0.99f);
                const float swingEnd = 0.7377567f;
                return progress < hit ? Mathf.Lerp(0f, swingEnd, progress / hit) : Mathf.Lerp(swingEnd, 1f, (progress - hit) / (1f - hit));
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
            {
                var engine = characterBody ? characterBody.GetComponent<MahoragaAdaptation>() : null;
                // TakeCounter fills coefficient, colour and dot from the stored charge. With no
                // MahoragaAdaptation or no charge, the state ends at once, before any sound or
                // visuals.
                armed = engine != null && engine.TakeCounter(out coefficient, out colour, out dot);
                if (!armed)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                Report();
            }
            else armed = true;
            var wheel = Wheel();
            if (wheel != null) wheel.Turn(2, Duration);
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.8f);
            // Stops all motion at the start of the counter.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            Draw();
        }

        /// <summary>
        /// Wind-up visuals: a brass ring closes from radius 11 down to 0.16 of it (1.76) while its
        /// band thins. A central glare grows, both brighten toward the hit time, and embers burst
        /// every 0.1 of the sequence. Each tick re-centres everything on the chest.
        /// </summary>
        private void Draw()
        {
            if (!characterBody) return;
            // With the defaults the window is 0.9 × 0.34 = 0.306 s. The shapes live 0.06 s longer
            // than the window.
            float window = Mathf.Max(0.08f, Duration * HitFraction);
            Color ink = MahoragaAssets.Brass;
            var ring = MahoragaFx.Shape("MahoragaCounterDraw", characterBody.corePosition, Quaternion.identity, ink, JujutsuFxLayer.Body, window + 0.06f, JujutsuFxTextures.Streak);
            var core = MahoragaFx.Glare("MahoragaCounterCore", characterBody.corePosition, ink, Span(0.4f), window + 0.06f, spin: -60f);
            float radius = 11f;
            int seed = MahoragaFx.Seed(characterBody.corePosition);
            JujutsuFxSequence.Run(window, characterBody.transform).While(t =>
            {
                if (!characterBody) return;
                Vector3 origin = characterBody.corePosition;
                float eased = JujutsuEase.InCubic(t);
                if (ring != null && ring.Alive)
                {
                    float aperture = Mathf.Lerp(radius, radius * 0.16f, eased);
                    float band = radius * Mathf.Lerp(0.16f, 0.05f, eased);
                    JujutsuFxMesh.Ring(ring.Mesh, Mathf.Max(0.02f, aperture - band), Mathf.Max(0.04f, aperture), MahoragaFx.RingOuter, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 48, 0.5f, seed, null);
                    ring.Place(origin, Quaternion.identity);
                    ring.Envelope(0.1f + 0.8f * JujutsuEase.InQuad(eased));
                }
                if (core != null && core.Alive)
                {
                    core.Item.transform.position = origin;
                    core.Item.transform.localScale = Vector3.one * Mathf.Max(0.01f, Span(1.1f) * Mathf.Lerp(0.1f, 1f, eased));
                    core.Envelope(0.8f * eased);
                }
            }).Every(0.1f, delegate
            {
                if (!characterBody) return;
                JujutsuMotes.Burst(characterBody.corePosition, Vector3.up, ink, Span(1.6f), JujutsuMoteKind.Ember, 6);
            });
        }

        private Color Ink()
        {
            // Uses the colour of the absorbed damage, but swaps in brass when no channel reaches
            // 0.25 so a dark colour stays visible. It also forces full alpha.
            Color ink = DamageColor.FindColor(colour);
            if (ink.maxColorComponent < 0.25f) ink = MahoragaAssets.Brass;
            ink.a = 1f;
            return ink;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A server counter with no charge has already asked for the main state; this keeps it
            // from striking in the meantime.
            if (!armed) return;
            if (!struck && fixedAge >= Duration * HitFraction)
            {
                struck = true;
                Answer();
            }
            if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Answer()
        {
            if (!characterBody) return;
            Vector3 centre = characterBody.corePosition;
            JujutsuFxShake.Detonation(centre, 11f);
            // Effects run on every peer; damage runs only on the server.
            Give(centre);
            if (!NetworkServer.active) return;
            var hurtboxes = GojoDamageUtility.OverlapEnemies(centre, 11f);
            // A single set is passed for every hurtbox, so FindEnemyHealth can see which health
            // components were already returned.
            var seen = new HashSet<HealthComponent>();
            int landed = 0;
            // One crit roll and one damage value apply to every target.
            bool crit = RollCrit();
            float each = damageStat * coefficient;
            for (int i = 0; i < hurtboxes.Length; i++)
            {
                var health = GojoDamageUtility.FindEnemyHealth(hurtboxes[i], GetTeam(), seen);
                if (!health) continue;
                landed++;
                // Knockback points flatly away from the centre. A target with no body, or one less
                // than 0.1 units from the centre, is pushed along the facing instead.
                Vector3 away = health.body ? health.body.corePosition - centre : Vector3.forward;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = Facing();
                GojoDamageUtility.ApplyDamage(gameObject, health, each, away.normalized * Force + Vector3.up * Lift, crit, 1f, RoR2.DamageTypeCombo.GenericSecondary, colour);
                // When the charge carried a DOT, each target hit gets it for DotSeconds.
                if (dot != DotController.DotIndex.None)
                    DotController.InflictDot(health.gameObject, gameObject, null, dot, DotSeconds, 1f);
            }
            GojoDamageUtility.ReportSilentPass("Mahoraga's counter", hurtboxes.Length, landed, each, centre);
        }

        /// <summary>
        /// Blast visuals: a detonation and a ground scuff, and a front ring racing from 0.12 of the
        /// 11-unit radius out to all of it. When the ground sample found a floor, a skirt ring is
        /// also drawn whose heights follow the terrain through FloorLift. Spark and ember bursts
        /// follow, with a scorch mark when there is a floor.
        /// </summary>
        private void Give(Vector3 centre)
        {
            Color ink = Ink();
            float radius = 11f;
            // Weight uses the raw coefficient, without the adaptation power that the base Weight
            // helper applies.
            float weight = JujutsuFxScale.Weight(coefficient);
            float life = 0.75f;
            int seed = MahoragaFx.Seed(centre);
            JujutsuImpact.Detonate(centre, ink, radius, weight, true, true);
            Scuff(characterBody.footPosition, Vector3.up, radius * 0.5f);
            var front = MahoragaFx.Shape("MahoragaCounterFront", centre, Quaternion.identity, ink, JujutsuFxLayer.Core, life, JujutsuFxTextures.Streak);
            var feet = characterBody.footPosition;
            floorField = JujutsuGroundField.Sample(feet, radius, 20, 3);
            var skirt = floorField.HasFloor ? MahoragaFx.Shape("MahoragaCounterSkirt", feet, Quaternion.identity, ink, JujutsuFxLayer.Body, life, JujutsuFxTextures.Streak) : null;
            Func<float, float> lift = FloorLift;
            JujutsuFxSequence.Run(life).While(t =>
            {
                float eased = JujutsuEase.OutExpo(t);
                float decay = JujutsuEase.Snap(t, 0.16f);
                if (front != null && front.Alive)
                {
                    float aperture = radius * Mathf.Lerp(0.12f, 1f, eased);
                    float band = radius * Mathf.Lerp(0.3f, 0.05f, JujutsuEase.OutCubic(t));
                    JujutsuFxMesh.Ring(front.Mesh, Mathf.Max(0.02f, aperture - band), Mathf.Max(0.04f, aperture + band * 0.3f), MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 64, 0.4f, seed);
                    front.Envelope(decay);
                }
                if (skirt != null && skirt.Alive)
                {
                    float racing = JujutsuEase.OutQuint(JujutsuEase.Window(t, 0.06f, 1f));
                    // floorReach must be set before the Ring call, because FloorLift, passed in as
                    // lift, reads it.
                    floorReach = Mathf.Max(0.05f, floorField.Radius * Mathf.Lerp(0.1f, 1f, racing));
                    float width = floorField.Radius * Mathf.Lerp(0.28f, 0.05f, racing);
                    JujutsuFxMesh.Ring(skirt.Mesh, Mathf.Max(0.02f, floorReach - width), Mathf.Max(0.04f, floorReach + width * 0.3f), MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 48, 0.45f, seed + 19, lift);
                    skirt.Envelope(decay * 0.9f);
                }
            }).At(0.1f, delegate { JujutsuMotes.Burst(centre, Vector3.up, ink, radius * 0.7f, JujutsuMoteKind.Spark, 26); })
              .At(0.3f, delegate
            {
                JujutsuMotes.Burst(centre, Vector3.up, ink, radius * 0.8f, JujutsuMoteKind.Ember, 20);
                if (floorField != null && floorField.HasFloor) JujutsuFxScorch.Mark(feet, ink, radius * 0.8f, 9f, false);
            });
        }

        private float FloorLift(float angle)
        {
            // Floor height at this angle and the current skirt radius, relative to the sample
            // centre; 0 while no floor field exists.
            return floorField == null ? 0f : floorField.PointAt(angle, floorReach, 0.07f).y - floorField.Centre.y;
        }

        private void Report()
        {
            if (reportsLeft <= 0) return;
            reportsLeft--;
            Plugin.Log.LogInfo(
                $"counter: answered coef={coefficient:0.0} colour={colour} dot={dot}" +
                (dot == DotController.DotIndex.None ? " reflect=none absorbedDot=none" : string.Empty) +
                (reportsLeft == 0 ? " last=8 rest=silent" : string.Empty));
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sends the charge so clients draw the blast in the right colour and weight; armed
            // itself is not sent.
            writer.Write(coefficient);
            writer.Write((int)colour);
            writer.Write((int)dot);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            coefficient = reader.ReadSingle();
            // Colour and DOT travel as ints, and the colour is narrowed back through byte on read.
            colour = (DamageColorIndex)(byte)reader.ReadInt32();
            dot = (DotController.DotIndex)reader.ReadInt32();
        }

        /// <summary>
        /// Only an interrupt of at least PrioritySkill can cut the counter short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
