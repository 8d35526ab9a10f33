/*
 * Runs a ground charge in two phases. During the wind-up the body is held in place horizontally
 * while a ring closes on its feet. After launch, each tick measures the flat distance covered,
 * damages the corridor swept (server only), pushes the body along a fixed direction (authority
 * only) and tests the stop conditions. Stall and arrival are tested only on the authority; air
 * time, distance and timeout are tested on every machine. A stop lands with a detonation and a
 * skid ring, and a client whose run is replaced over the network lands in `OnExit` instead. The
 * direction travels in the state message.
 */
using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // The charge: planted for a wind-up, then driven along one flat line toward the
    // current enemy (or straight ahead), hitting everything in the corridor once. It
    // stops on arrival, on a stall, on leaving the ground, at the end of the line or on
    // a timeout, and lands with a detonation.
    public sealed class MahoragaChargeState : MahoragaBaseState, GojoSatoruMod.Visuals.IPosedState
    {
        /// <summary>
        /// Divided by attack speed in `OnEnter`; at attack speed 1.4 the wind-up is 0.25 s.
        /// </summary>
        public static float WindUp = 0.35f;

        // Close enough to the target to count as arrived.
        public static float ArriveDistance = 4.5f;

        /// <summary>
        /// With the defaults, `MaximumCharge` is 26 / 32 + 0.25 = 1.0625 s.
        /// </summary>
        public static float ChargeSpeed = 32f;
        public static float MaximumDistance = 26f;

        public static float DamageCoefficient = 3.6f;
        public static float CorridorRadius = 3.2f;
        public static float Force = 1400f;
        /// <summary>
        /// Upward part of each victim's push, added to 1400 along the run.
        /// </summary>
        public static float Lift = 260f;

        // Air time after which the charge ends.
        public static float AirTolerance = 0.15f;

        // Consecutive ticks that cover less than this fraction of the expected step end
        // the charge as stalled.
        private const int StallTicks = 3;
        /// <summary>
        /// The expected step is `ChargeSpeed` × `fixedDeltaTime`. With a 0.02 s tick that is 0.64,
        /// so a tick under 0.16 counts toward a stall.
        /// </summary>
        private const float StallFraction = 0.25f;

        /// <summary>
        /// `Plough` scuffs the ground at most once per this many seconds of `Time.time`.
        /// </summary>
        private const float PloughInterval = 0.13f;

        // The first few stops are logged; the rest are silent.
        private static int chargeReportsLeft = 8;

        /// <summary>
        /// Belongs to this state instance and is passed to `FindEnemyHealth` on each hit, so the
        /// once-per-charge rule starts fresh each charge.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        /// <summary>
        /// Flat unit direction, fixed at entry or taken from the network, and used for motion,
        /// facing and push.
        /// </summary>
        private Vector3 travel;
        /// <summary>
        /// Core position at the end of the previous tick; each tick's sweep and distance run from
        /// here.
        /// </summary>
        private Vector3 lastCore;
        private float travelled;
        /// <summary>
        /// Seconds spent off the ground in a row; reset on any grounded tick.
        /// </summary>
        private float airborne;
        private int stalled;
        private bool launched;
        /// <summary>
        /// Set once, on a stop; it stops `Advance`, releases the pose and lets the authority leave.
        /// </summary>
        private bool finished;

        private float windUp;
        private RoR2.CharacterBody quarry;

        /// <summary>
        /// `plantField` and `plantReach` are read by `PlantLift`, which the ring mesh calls per
        /// angle. The sequence updates `plantReach` before each mesh build.
        /// </summary>
        private JujutsuGroundField plantField;
        private float plantReach;
        private float nextPloughAt;

        private TrailRenderer nearHorn;
        private TrailRenderer farHorn;
        private ParticleSystem wake;

        private JujutsuGroundField skidField;
        private float skidReach;

        /// <summary>
        /// Set in `ModifyNextState`, checked in `OnExit`.
        /// </summary>
        private bool pulledUpByWire;
        private bool travelFromWire;

        bool GojoSatoruMod.Visuals.IPosedState.DrivesPose { get { return !finished; } }
        GojoSatoruMod.Visuals.GojoCpuPose GojoSatoruMod.Visuals.IPosedState.Pose { get { return GojoSatoruMod.Visuals.GojoCpuPose.Crouch; } }
        /// <summary>
        /// Follows the wind-up's settling, then holds at 1 from launch; the pitch eases to -18 and
        /// jumps to -22 at launch.
        /// </summary>
        float GojoSatoruMod.Visuals.IPosedState.PosePhase { get { return launched ? 1f : Planting; } }
        float GojoSatoruMod.Visuals.IPosedState.PoseBob { get { return 0f; } }
        float GojoSatoruMod.Visuals.IPosedState.PosePitch { get { return launched ? -22f : Mathf.Lerp(0f, -18f, Planting); } }
        bool GojoSatoruMod.Visuals.IPosedState.HoldsSlashPose { get { return false; } }
        int GojoSatoruMod.Visuals.IPosedState.PosePriority { get { return 20; } }

        // How far into the wind-up the body has settled, eased.
        private float Planting
        {
            get
            {
                // The negated test also catches NaN; a zero wind-up counts as fully planted.
                if (!(windUp > 0f)) return 1f;
                return JujutsuEase.InCubic(Mathf.Clamp01(fixedAge / windUp));
            }
        }

        // The longest the run may take: the full line at full speed, with some slack.
        public static float MaximumCharge
        {
            get { return MaximumDistance / ChargeSpeed + 0.25f; }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            windUp = WindUp / Mathf.Max(0.1f, attackSpeedStat);
            // Chosen once; a missing enemy means the run goes straight ahead and arrival is never
            // tested.
            quarry = CurrentEnemy();
            if (!travelFromWire)
            {
                // With no enemy, the aim point is `MaximumDistance` along the facing.
                Vector3 target = quarry ? quarry.corePosition : characterBody.corePosition + Facing() * MaximumDistance;
                travel = target - characterBody.corePosition;
                travel.y = 0f;
                // If the target is straight above or below, so the flattened vector is near zero,
                // the facing is used instead.
                travel = travel.sqrMagnitude > 0.0001f ? travel.normalized : Facing();
            }
            Face(characterBody.corePosition + travel);
            lastCore = characterBody.corePosition;
            // Velocity is cleared on every machine at entry; only the authority keeps clearing it
            // through the wind-up.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            Wheel()?.Turn(1, windUp + 0.2f);
            GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.6f);
            Plant();
        }

        // A ring closing in on the feet over the wind-up, laid on the sampled ground.
        private void Plant()
        {
            Vector3 feet = characterBody.footPosition;
            // The ring is never smaller than the damage corridor.
            float radius = Mathf.Max(CorridorRadius, Span(1.6f));
            plantField = JujutsuGroundField.Sample(feet, radius, 16, 2);
            // Without sampled ground no ring is drawn, but the wind-up proceeds unchanged.
            if (!plantField.HasFloor) return;
            MahoragaFx.Piece ring = MahoragaFx.Shape("MahoragaChargePlant", feet, Quaternion.identity, MahoragaFx.Steel,
                JujutsuFxLayer.Body, windUp + 0.1f, JujutsuFxTextures.Streak);
            if (ring == null) return;
            System.Func<float, float> lift = PlantLift;
            JujutsuFxSequence.Run(Mathf.Max(0.08f, windUp))
                .While(delegate (float t)
                {
                    if (!ring.Alive) return;
                    float close = JujutsuEase.InCubic(t);
                    // The ring closes from 1.35 to 0.34 of the field radius while its band thins
                    // from 0.28 to 0.09 of it. For a field radius of 3.2, it runs from 3.42–4.32
                    // down to 0.80–1.09.
                    plantReach = Mathf.Max(0.05f, plantField.Radius * Mathf.Lerp(1.35f, 0.34f, close));
                    float band = plantField.Radius * Mathf.Lerp(0.28f, 0.09f, close);
                    JujutsuFxMesh.Ring(ring.Mesh, Mathf.Max(0.02f, plantReach - band), Mathf.Max(0.04f, plantReach),
                        MahoragaFx.RingOuter, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 40, 0.5f, MahoragaFx.Seed(feet), lift);
                    ring.Envelope(0.2f + 0.8f * JujutsuEase.InQuad(close));
                })
                .At(0.35f, delegate
                {
                    JujutsuMotes.Burst(feet, Vector3.up, MahoragaFx.Steel, radius * 0.7f, JujutsuMoteKind.Dust);
                });
        }

        private float PlantLift(float angle)
        {
            // Ground height at this angle and the current reach, relative to the field centre, so
            // the ring hugs uneven floor.
            if (plantField != null) return plantField.PointAt(angle, plantReach, 0.07f).y - plantField.Centre.y;
            return 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!launched)
            {
                if (fixedAge < windUp)
                {
                    if (characterMotor && isAuthority)
                    {
                        Vector3 velocity = characterMotor.velocity;
                        // Horizontal motion is cleared but vertical velocity is kept, so the body
                        // can still fall while planted.
                        characterMotor.velocity = new Vector3(0f, velocity.y, 0f);
                    }
                    return;
                }
                // The tick that crosses the wind-up only launches; motion and sweeping start on
                // the next tick.
                launched = true;
                // Reset so that drift during the wind-up is not counted toward `travelled` or
                // swept.
                lastCore = characterBody.corePosition;
                Toll("charge");
                GojoSatoruMod.Content.JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);
                Bolt();
                return;
            }
            if (!finished) Advance();
            // `Advance` may set `finished` in this same tick, so the authority leaves without
            // waiting for another tick.
            if (finished && isAuthority) outer.SetNextStateToMain();
        }

        private void Advance()
        {
            Vector3 core = characterBody.corePosition;
            // Horizontal distance only, so slopes and falls do not add to the run length.
            float step = Vector3.Distance(new Vector3(core.x, 0f, core.z), new Vector3(lastCore.x, 0f, lastCore.z));
            travelled += step;
            // Sweeps from last tick's position to this one before `lastCore` moves on, so the
            // corridor has no gaps between ticks.
            Sweep(lastCore, core);
            Plough();
            lastCore = core;

            if (characterDirection)
            {
                // Facing and move input are pinned to the run direction every tick.
                characterDirection.forward = travel;
                characterDirection.moveVector = travel;
            }

            // Read before the velocity is overwritten.
            bool grounded = characterMotor && characterMotor.isGrounded;
            if (characterMotor && isAuthority)
            {
                Vector3 velocity = characterMotor.velocity;
                characterMotor.velocity = new Vector3(travel.x * ChargeSpeed, velocity.y, travel.z * ChargeSpeed);
            }
            // A single grounded tick clears the air time; at 0.15 s of air in a row the run ends.
            airborne = grounded ? 0f : airborne + Time.fixedDeltaTime;

            // Only the authority counts stalls; elsewhere the counter stays 0.
            if (isAuthority && step < ChargeSpeed * Time.fixedDeltaTime * StallFraction) stalled++;
            else stalled = 0;

            bool arrived = false;
            if (isAuthority && quarry)
            {
                Vector3 toQuarry = quarry.corePosition - core;
                toQuarry.y = 0f;
                // Arrival means within 4.5 m flat, or the target is now behind the run direction.
                // The behind test waits until 3.2 m have been covered, so it cannot end the run at
                // its very start.
                arrived = toQuarry.sqrMagnitude <= ArriveDistance * ArriveDistance
                    || (travelled >= CorridorRadius && Vector3.Dot(toQuarry, travel) < 0f);
            }

            // Tested in this order, and the first true condition names the stop; a stall wins over
            // everything else.
            string why = stalled >= StallTicks ? "stalled"
                : airborne > AirTolerance ? "no_ground"
                : arrived ? "arrived:" + quarry.GetDisplayName()
                : travelled >= MaximumDistance ? "full_line"
                : fixedAge - windUp >= MaximumCharge ? "timeout"
                : null;
            if (why == null) return;

            // On arrival the corridor is swept on to the target, so the body the charge
            // stopped short of is still hit.
            if (arrived && quarry)
            {
                Vector3 toQuarry = quarry.corePosition - core;
                toQuarry.y = 0f;
                // Distance ahead to the target along the run, capped at 4.5. A target 3 m ahead
                // gets a 3 m extra sweep; a target at or behind the body gets none.
                float rest = Mathf.Min(Vector3.Dot(toQuarry, travel), ArriveDistance);
                if (rest > 0.01f) Sweep(core, core + travel * rest);
            }
            // Set before `Finish`, so nothing re-enters `Advance` during the landing.
            finished = true;
            Finish(why);
        }

        // Damage along the stretch covered this tick, each enemy once per charge.
        private void Sweep(Vector3 from, Vector3 to)
        {
            // Damage is applied wherever the server runs, not by authority; other machines return
            // here.
            if (!NetworkServer.active || !characterBody) return;
            // A zero-length stretch falls back to a sphere at the end point.
            Collider[] hits = (to - from).sqrMagnitude < 0.0001f
                ? GojoDamageUtility.OverlapEnemies(to, CorridorRadius)
                : GojoDamageUtility.OverlapEnemiesBetween(from, to, CorridorRadius);
            if (hits.Length == 0) return;

            // Per-victim damage is `damageStat` × 3.6 × the adaptation power (43.2 at 12 × 3.6 ×
            // 1). Crit is rolled once and shared by every victim of this sweep.
            float damage = damageStat * DamageCoefficient * GojoSatoruMod.Components.MahoragaAdaptation.PowerOf(characterBody);
            bool crit = RollCrit();
            int struck = 0;
            for (int i = 0; i < hits.Length; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(hits[i], GetTeam(), victims);
                if (!health) continue;
                struck++;
                GojoDamageUtility.ApplyDamage(gameObject, health, damage, travel * Force + Vector3.up * Lift, crit, 1f,
                    DamageTypeCombo.GenericUtility, DamageColorIndex.Default, null, null, null, false);
            }
            // Sound, impact and report fire only when the sweep struck someone new.
            if (struck > 0)
            {
                GojoSatoruMod.Content.JujutsuSfxAssets.PlayMeleeHeavy(to);
                JujutsuImpact.Strike(to, travel, MahoragaFx.Steel, CorridorRadius, Weight(DamageCoefficient), true, true);
                ReportBlow("charge", to, CorridorRadius, struck);
            }
        }

        private void Plough()
        {
            if (Time.time < nextPloughAt) return;
            nextPloughAt = Time.time + PloughInterval;
            Scuff(characterBody.footPosition, Vector3.up, CorridorRadius * 0.5f);
        }

        // The launch: a kick of dust and debris behind, and two horn trails and a dust
        // wake that ride the body for the run.
        private void Bolt()
        {
            Vector3 feet = characterBody.footPosition;
            // The horns sit `Span(0.5)` to either side of the run direction at `Span(1.35)`
            // height, as children of the body transform, so they ride along.
            Vector3 side = Vector3.Cross(Vector3.up, travel).normalized;
            float weight = Weight(DamageCoefficient);
            JujutsuFxShake.Directional(feet, travel, weight * 0.6f);
            JujutsuMotes.Burst(feet, -travel + Vector3.up * 0.4f, MahoragaFx.Steel,
                Mathf.Max(CorridorRadius, Span(1.6f)), JujutsuMoteKind.Dust);
            JujutsuFxDebris.Throw(feet, -travel + Vector3.up * 0.6f, MahoragaFx.Steel,
                Mathf.Max(CorridorRadius, Span(1.4f)), 7, 0f, 0.5f);
            Scuff(feet, Vector3.up, CorridorRadius);

            Transform body = characterBody.transform;
            float apart = Span(0.5f);
            float height = Span(1.35f);
            nearHorn = MahoragaFx.Trail(body, side * apart + Vector3.up * height, MahoragaFx.Steel,
                JujutsuFxLayer.Core, Span(0.14f), 0.26f);
            farHorn = MahoragaFx.Trail(body, -side * apart + Vector3.up * height, MahoragaFx.Brass,
                JujutsuFxLayer.Body, Span(0.2f), 0.34f);
            wake = JujutsuMotes.Attach(body, MahoragaFx.Steel, Mathf.Max(CorridorRadius, Span(1.5f)), JujutsuMoteKind.Dust);
        }

        // Lets the horn trails and the wake run out.
        private void Trail()
        {
            MahoragaFx.EndTrail(nearHorn);
            MahoragaFx.EndTrail(farHorn);
            // Cleared after being handed off, so later calls (`Halt` followed by `OnExit`) do not
            // hand over the same objects again.
            nearHorn = null;
            farHorn = null;
            JujutsuMotes.Stop(wake);
            wake = null;
        }

        private void Finish(string why)
        {
            Vector3 feet = characterBody.footPosition;
            Halt(feet);
            // Unlike the run itself, the landing clears horizontal velocity on every machine.
            if (characterMotor)
            {
                Vector3 velocity = characterMotor.velocity;
                characterMotor.velocity = new Vector3(0f, velocity.y, 0f);
            }
            // The counter is static, so the cap of 8 is shared by all charges for the process
            // lifetime; the eighth line says the rest are silent.
            if (chargeReportsLeft > 0)
            {
                chargeReportsLeft--;
                Plugin.Log.LogInfo(string.Format("charge: stop travelled={0:0.0} ", travelled)
                    + string.Format("max={0:0} ", MaximumDistance)
                    + string.Format("time={0:0.00} why=", fixedAge - windUp)
                    + why
                    + string.Format(" victims={0}", victims.Count)
                    + (chargeReportsLeft == 0 ? " cap=8 rest=silent" : string.Empty));
            }
        }

        // The landing: a detonation where the run stopped and a skid ring spreading over
        // the ground there.
        private void Halt(Vector3 point)
        {
            // Weight is never under 0.5, so even a weak charge lands with a visible detonation.
            float weight = Mathf.Max(Weight(DamageCoefficient), 0.5f);
            float radius = Mathf.Max(CorridorRadius, Span(1.8f));
            JujutsuImpact.Detonate(point + Vector3.up * Span(0.35f), MahoragaFx.Steel, radius, weight, true, true);
            Scuff(point, Vector3.up, radius);
            Trail();

            // The skid covers 1.6 times the detonation radius.
            JujutsuGroundField field = JujutsuGroundField.Sample(point, radius * 1.6f, 20, 3);
            if (!field.HasFloor) return;
            skidField = field;
            MahoragaFx.Piece skid = MahoragaFx.Shape("MahoragaChargeSkid", point, Quaternion.identity, MahoragaFx.Steel,
                JujutsuFxLayer.Body, 0.7f, JujutsuFxTextures.Streak);
            if (skid == null) return;
            System.Func<float, float> lift = SkidLift;
            int seed = MahoragaFx.Seed(point);
            JujutsuFxSequence.Run(0.7f)
                .While(delegate (float t)
                {
                    if (!skid.Alive) return;
                    // The skid spreads outward from the feet to the field radius over 0.7 s. The
                    // band narrows from 0.32 to 0.06 of it, and the outer edge leads the reach by
                    // 0.3 of the band.
                    skidReach = Mathf.Max(0.05f, skidField.Radius * JujutsuEase.OutExpo(t));
                    float band = skidField.Radius * Mathf.Lerp(0.32f, 0.06f, JujutsuEase.OutCubic(t));
                    JujutsuFxMesh.Ring(skid.Mesh, Mathf.Max(0.02f, skidReach - band), Mathf.Max(0.04f, skidReach + band * 0.3f),
                        MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 48, 0.5f, seed, lift);
                    skid.Envelope(JujutsuEase.Snap(t, 0.14f));
                });
        }

        private float SkidLift(float angle)
        {
            // Same per-angle ground lift as `PlantLift`, for the skid field at its current reach.
            if (skidField != null) return skidField.PointAt(angle, skidReach, 0.08f).y - skidField.Centre.y;
            return 0f;
        }

        private void Face(Vector3 point)
        {
            if (!characterDirection) return;
            Vector3 flat = point - characterBody.corePosition;
            flat.y = 0f;
            // Points within 0.1 m horizontally leave the facing unchanged.
            if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
        }

        // A client whose running charge is replaced by the main state from the wire never
        // reaches its own stop, so it lands on exit instead.
        public override void ModifyNextState(EntityStates.EntityState nextState)
        {
            base.ModifyNextState(nextState);
            // True only on a non-authority machine that is mid-run and not yet finished, and only
            // when the next state is exactly the main state type.
            pulledUpByWire = !isAuthority && launched && !finished && nextState != null
                && nextState.GetType() == outer.mainStateType.stateType;
        }

        public override void OnExit()
        {
            // Gives the client the landing it would have drawn in `Finish`.
            if (pulledUpByWire && characterBody)
            {
                finished = true;
                Halt(characterBody.footPosition);
            }
            // Covers an interrupted run: the authority stops horizontal motion even when no stop
            // condition was reached.
            if (characterMotor && launched && isAuthority)
            {
                Vector3 velocity = characterMotor.velocity;
                characterMotor.velocity = new Vector3(0f, velocity.y, 0f);
            }
            Trail();
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Written so clients run along the authority's direction.
            writer.Write(travel);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Vector3 received = reader.ReadVector3();
            // A zero vector is ignored, leaving `OnEnter` to compute its own direction.
            if (received.sqrMagnitude > 0.0001f)
            {
                travel = received.normalized;
                travelFromWire = true;
                if (characterBody) Face(characterBody.corePosition + travel);
            }
        }

        /// <summary>
        /// Only interruptions of `PrioritySkill` or higher can cut the charge short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
    }
}
