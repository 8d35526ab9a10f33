/*
 * Server-side hit helpers and a pull controller for the mod's attack states. The damage methods
 * run an overlap query on the entityPrecise layer and turn each collider into a HealthComponent
 * through GojoDamageUtility. They drop any victim that a domain barrier walls off, then apply
 * damage with the AOE flag added; IgniteSphere inflicts a burn instead. FireCapsule,
 * FireAdaptiveSphere and FireSphere may then draw one impact effect, throttled by a single static
 * timestamp that every caller shares. JujutsuPull is separate: called every tick, it steers a
 * character motor toward a moving centre, or a rigidbody motor when allowed, and LetGo or
 * HoldStill end or freeze that steering.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{

    /// <summary>
    /// Every damage entry point returns at once unless NetworkServer.active is true, so on a client
    /// only TryFindFirstEnemyAlong has any effect. The static flags and lastBlastAt are shared by
    /// every caller in the process.
    /// </summary>
    internal static class JujutsuDamageUtility
    {
        // Hits lighter than this draw no impact.
        private const float BlastWeight = 0.35f;

        // Minimum spacing between ordinary impacts.
        private const float BlastInterval = 0.16f;

        // Impacts at or above this weight draw regardless of the interval.
        private const float BlastImportantWeight = 0.8f;

        // Wall seams, one per attack form.
        private const string WallSeamCapsule = "capsule";
        /// <summary>
        /// Each string is passed to DomainBarrierDamage.Walled as the seam. Capsule, launch, sphere
        /// and ignite each belong to one method, while area covers both FireCapsule and
        /// FireAdaptiveSphere through DamageVictims.
        /// </summary>
        private const string WallSeamLaunch = "launch";
        private const string WallSeamSphere = "sphere";
        private const string WallSeamIgnite = "ignite";
        private const string WallSeamArea = "area";

        // The mass a launch scales by stays inside these bounds.
        private const float LaunchMassFloor = 60f;
        private const float LaunchMassCeiling = 1600f;

        // Each log line is written once.
        private static bool reportedUpgradedBurn;
        private static bool reportedArea;

        /// <summary>
        /// Starts far in the past so the first impact passes the spacing test. Only MayDraw writes
        /// it, and only when it lets an impact through.
        /// </summary>
        private static float lastBlastAt = -999f;

        // A victim on the far side of a barrier is dropped from this volley's set.
        private static bool WalledOff(CharacterBody wallJudge, HealthComponent health,
            System.Collections.Generic.HashSet<HealthComponent> victims, string seam)
        {
            // The check is made per victim, using the attacker's wall judge and the victim's body.
            // A false result leaves the set untouched.
            if (!GojoSatoruMod.Components.DomainBarrierDamage.Walled(wallJudge, health.body, seam))
            {
                return false;
            }
            // Taking the victim out of the set means a set shared across segments no longer lists
            // it as reached.
            victims.Remove(health);
            return true;
        }

        /// <summary>
        /// Heavy impacts (weight 0.8 or more) skip the spacing test but still reset the clock.
        /// Example: a 0.5 impact at 1.00 s draws, and another 0.5 at 1.10 s is refused because only
        /// 0.10 s have passed. A 0.9 impact at 1.10 s draws and moves the clock to 1.10, so the
        /// next ordinary impact must wait until 1.26 s.
        /// </summary>
        private static bool MayDraw(float weight)
        {
            if (weight < BlastImportantWeight && Time.time - lastBlastAt < BlastInterval)
            {
                return false;
            }
            lastBlastAt = Time.time;
            return true;
        }

        internal static void FireCapsule(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, System.Collections.Generic.HashSet<HealthComponent> victims = null,
            Color? contactTint = null, bool drawImpact = true)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // The overlap includes trigger colliders; colliders that resolve to no HealthComponent
            // are skipped later.
            Collider[] colliders = Physics.OverlapCapsule(start, end, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // Uses the area seam and flat damage (adaptive false). When victims is null,
            // DamageVictims makes a fresh set, so nothing is shared with other calls.
            int hits = DamageVictims(attacker, ownerTeam, colliders, damage, force, crit, procCoefficient, damageType, false, victims, contactTint);
            if (!drawImpact || hits <= 0)
            {
                return;
            }

            // Weight compares the damage with the attacker's base damage. MayDraw is consulted
            // last, so a hit too light to draw never moves the throttle clock.
            float weight = Weight(attacker, damage);
            if (weight < BlastWeight || !MayDraw(weight))
            {
                return;
            }

            Vector3 span = end - start;
            // The cut is at least as long as the capsule's diameter. Radius 1 with a 0.5 m span
            // gives length 2, and radius 0.5 with a 4 m span gives 4.
            Visuals.JujutsuImpact.Cut(start, span, Tint(contactTint), Mathf.Max(radius * 2f, span.magnitude), weight);
        }

        internal static void FireCapsuleSegment(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, System.Collections.Generic.HashSet<HealthComponent> victims,
            Color? contactTint = null)
        {
            // Forwards null as the contact weight.
            FireCapsuleSegment(attacker, ownerTeam, start, end, radius, damage, force, crit, procCoefficient, damageType, victims, contactTint, null);
        }

        /// <summary>
        /// Segment form for sweeps built from several capsules. victims is required and never
        /// replaced by a new set, so the caller's set carries who was reached from one segment to
        /// the next. No impact is drawn and no hit count is returned.
        /// </summary>
        internal static void FireCapsuleSegment(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, System.Collections.Generic.HashSet<HealthComponent> victims, Color? contactTint, float? contactWeight)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            Collider[] colliders = Physics.OverlapCapsule(start, end, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // The wall judge is looked up once per call, not per collider.
            CharacterBody wallJudge = GojoSatoruMod.Components.DomainBarrierDamage.WallJudgeOf(attacker);
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (health && !WalledOff(wallJudge, health, victims, WallSeamCapsule))
                {
                    ApplyDamage(attacker, health, damage, force, crit, procCoefficient, damageType, contactTint, contactWeight);
                }
            }
        }

        // Each victim gets the launch velocity scaled by its clamped mass.
        internal static void FireLaunchingCapsuleSegment(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 launchVelocity, bool crit, float procCoefficient,
            DamageTypeCombo damageType, System.Collections.Generic.HashSet<HealthComponent> victims,
            Color? contactTint = null)
        {
            // Forwards null as the contact weight.
            FireLaunchingCapsuleSegment(attacker, ownerTeam, start, end, radius, damage, launchVelocity, crit, procCoefficient, damageType, victims, contactTint, null);
        }

        internal static void FireLaunchingCapsuleSegment(GameObject attacker, TeamIndex ownerTeam, Vector3 start, Vector3 end,
            float radius, float damage, Vector3 launchVelocity, bool crit, float procCoefficient,
            DamageTypeCombo damageType, System.Collections.Generic.HashSet<HealthComponent> victims, Color? contactTint, float? contactWeight)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            Collider[] colliders = Physics.OverlapCapsule(start, end, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            CharacterBody wallJudge = GojoSatoruMod.Components.DomainBarrierDamage.WallJudgeOf(attacker);
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (health && !WalledOff(wallJudge, health, victims, WallSeamLaunch))
                {
                    // A body without a character motor counts as mass 100. Clamp example with
                    // launchVelocity (0, 10, 0): mass 30 becomes 60 and gives force (0, 600, 0);
                    // mass 5000 becomes 1600 and gives (0, 16000, 0); mass 300 gives (0, 3000, 0).
                    float mass = health.body.characterMotor ? health.body.characterMotor.mass : 100f;
                    mass = Mathf.Clamp(mass, LaunchMassFloor, LaunchMassCeiling);
                    ApplyDamage(attacker, health, damage, launchVelocity * mass, crit, procCoefficient, damageType, contactTint, contactWeight);
                }
            }
        }

        /// <summary>
        /// With scaleWithMissingHealth, each victim's damage goes through the adaptive formula in
        /// DamageVictims, and the victim set is new for this call. The impact weight comes from
        /// baseDamage, not from the scaled amounts.
        /// </summary>
        internal static void FireAdaptiveSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 center, float radius,
            float baseDamage, Vector3 force, bool crit, float procCoefficient,
            DamageTypeCombo damageType, Color? contactTint = null, bool drawImpact = true, bool scaleWithMissingHealth = true)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            Collider[] colliders = Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            int hits = DamageVictims(attacker, ownerTeam, colliders, baseDamage, force, crit, procCoefficient,
                damageType, scaleWithMissingHealth, null, contactTint);
            // Blast decides from the hit count and the throttle whether anything is drawn.
            Blast(attacker, center, radius, baseDamage, hits, contactTint, drawImpact);
        }

        // Radial burst: everyone in reach takes the full damage and is pushed
        // outward and upward. Returns the number of victims hit.
        internal static int FireSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 center, float radius,
            float damage, float radialForce, float upwardForce, bool crit, float procCoefficient,
            DamageTypeCombo damageType, Color? contactTint = null, bool drawImpact = true)
        {
            // Forwards null for both the contact weight and the impact weight.
            return FireSphere(attacker, ownerTeam, center, radius, damage, radialForce, upwardForce, crit, procCoefficient, damageType, contactTint, drawImpact, null, null);
        }

        internal static int FireSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 center, float radius,
            float damage, float radialForce, float upwardForce, bool crit, float procCoefficient,
            DamageTypeCombo damageType, Color? contactTint, bool drawImpact, float? contactWeight, float? impactWeight)
        {
            if (!NetworkServer.active)
            {
                return 0;
            }

            Collider[] colliders = Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // A new set on every call; spheres never share victims across calls.
            var victims = new System.Collections.Generic.HashSet<HealthComponent>();
            CharacterBody wallJudge = GojoSatoruMod.Components.DomainBarrierDamage.WallJudgeOf(attacker);
            int hits = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (!health || WalledOff(wallJudge, health, victims, WallSeamSphere))
                {
                    continue;
                }
                // The push direction runs horizontally from the centre to the victim's core, so a
                // height difference never tilts it; lift comes only from upwardForce.
                Vector3 direction = health.body.corePosition - center;
                direction.y = 0f;
                // A victim within 0.1 m horizontally of the centre (0.01 squared) gives no usable
                // direction, so the push falls back to world forward.
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = Vector3.forward;
                }
                direction.Normalize();
                // Example: a victim 3 m along +x from the centre, with radialForce 1000 and
                // upwardForce 500, gets force (1000, 500, 0).
                ApplyDamage(attacker, health, damage, direction * radialForce + Vector3.up * upwardForce, crit, procCoefficient, damageType, contactTint, contactWeight);
                hits++;
            }
            // impactWeight, when given, replaces the weight worked out from the damage.
            Blast(attacker, center, radius, damage, hits, contactTint, drawImpact, impactWeight);
            return hits;
        }

        /// <summary>
        /// Picks the enemy whose core is nearest to start among those touching the capsule, by
        /// straight-line distance from start rather than by position along the segment. hitPosition
        /// stays at end when nothing qualifies. It has no server check and damages nothing.
        /// </summary>
        internal static bool TryFindFirstEnemyAlong(TeamIndex ownerTeam, Vector3 start, Vector3 end, float radius,
            out Vector3 hitPosition)
        {
            hitPosition = end;
            Collider[] colliders = Physics.OverlapCapsule(start, end, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            if (colliders.Length == 0)
            {
                return false;
            }

            var victims = new System.Collections.Generic.HashSet<HealthComponent>();
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (!health || !health.body)
                {
                    continue;
                }
                // An enemy behind a barrier is not a valid target.
                if (GojoSatoruMod.Components.DomainBarrier.Divides(health.body, start) != null)
                {
                    continue;
                }
                Vector3 candidate = health.body.corePosition;
                // Squared distances keep the same order as true distances. The strict comparison
                // keeps the first of any equally near enemies.
                float distance = (candidate - start).sqrMagnitude;
                if (distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = distance;
                hitPosition = candidate;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Burn-only sphere: no direct damage, no impact effect and no hit count. duration and
        /// damageMultiplier go into the burn info as given.
        /// </summary>
        internal static void IgniteSphere(GameObject attacker, TeamIndex ownerTeam, Vector3 center, float radius,
            float duration, float damageMultiplier)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            Collider[] colliders = Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            var victims = new System.Collections.Generic.HashSet<HealthComponent>();
            // Either of these may be null. Then the upgrade check is skipped and every burn lands
            // as StrongerBurn.
            CharacterBody attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            Inventory attackerInventory = attackerBody ? attackerBody.inventory : null;
            CharacterBody wallJudge = GojoSatoruMod.Components.DomainBarrierDamage.WallJudgeOf(attacker);
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (!health || WalledOff(wallJudge, health, victims, WallSeamIgnite))
                {
                    continue;
                }
                var info = new InflictDotInfo
                {
                    victimObject = health.gameObject,
                    attackerObject = attacker,
                    dotIndex = DotController.DotIndex.Burn,
                    duration = duration,
                    damageMultiplier = damageMultiplier
                };
                if (attackerInventory)
                {
                    // Passed by ref because the check can rewrite the info in place, including its
                    // dot index and multiplier.
                    StrengthenBurnUtils.CheckDotForUpgrade(attackerInventory, ref info);
                }
                // A burn the inventory left plain still lands as the stronger burn.
                if (info.dotIndex == DotController.DotIndex.Burn)
                {
                    info.dotIndex = DotController.DotIndex.StrongerBurn;
                }
                else if (!reportedUpgradedBurn)
                {
                    // A dot index other than Burn means the inventory changed it. This is logged
                    // once per process, with the multiplier before and after.
                    reportedUpgradedBurn = true;
                    Plugin.Log.LogInfo($"burn: upgraded by Ignition Tank or oil victim={health.body.GetDisplayName()} " +
                        $"multiplier={damageMultiplier:0.##}->{info.damageMultiplier:0.##} once");
                }
                DotController.InflictDot(ref info);
            }
        }

        /// <summary>
        /// Shared body of FireCapsule and FireAdaptiveSphere. It resolves each collider, checks it
        /// against the area seam, damages each enemy that passes and returns the number of blows.
        /// </summary>
        private static int DamageVictims(GameObject attacker, TeamIndex ownerTeam, Collider[] colliders, float baseDamage,
            Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType, bool adaptive,
            System.Collections.Generic.HashSet<HealthComponent> sharedVictims = null, Color? contactTint = null)
        {
            var victims = sharedVictims ?? new System.Collections.Generic.HashSet<HealthComponent>();
            CharacterBody wallJudge = GojoSatoruMod.Components.DomainBarrierDamage.WallJudgeOf(attacker);
            int hits = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                HealthComponent health = FindEnemyHealth(colliders[i], ownerTeam, victims);
                if (!health || WalledOff(wallJudge, health, victims, WallSeamArea))
                {
                    continue;
                }

                // Adaptive damage grows linearly with missing combined health, up to an extra
                // 125%. Full health gives x1; a target at 40% gives 1 + 0.6 × 1.25 = x1.75; an
                // empty bar gives x2.25. The clamp keeps the factor between those ends.
                float damage = baseDamage * (adaptive ? 1f + (1f - Mathf.Clamp01(health.combinedHealthFraction)) * 1.25f : 1f);
                ApplyDamage(attacker, health, damage, force, crit, procCoefficient, damageType, contactTint);
                hits++;
            }
            return hits;
        }

        /// <summary>
        /// Same gate as the impact in FireCapsule: at least one hit, a weight of at least 0.35,
        /// then the shared throttle. It draws a detonation sized by radius.
        /// </summary>
        private static void Blast(GameObject attacker, Vector3 centre, float radius, float damage, int hits,
            Color? contactTint, bool drawImpact, float? impactWeight = null)
        {
            if (!drawImpact || hits <= 0)
            {
                return;
            }
            float weight = impactWeight ?? Weight(attacker, damage);
            if (weight < BlastWeight || !MayDraw(weight))
            {
                return;
            }
            Visuals.JujutsuImpact.Detonate(centre, Tint(contactTint), radius, weight, true, true);
        }

        // Impact weight from the damage relative to the attacker's base damage.
        private static float Weight(GameObject attacker, float damage)
        {
            // With no body, or a base damage of 0.01 or less, the ratio falls back to 1. Example:
            // 36 damage from a body with 12 base damage passes a ratio of 3 to
            // JujutsuFxScale.Weight.
            CharacterBody body = attacker ? attacker.GetComponent<CharacterBody>() : null;
            float baseDamage = body ? body.damage : 0f;
            return Visuals.JujutsuFxScale.Weight(baseDamage > 0.01f ? damage / baseDamage : 1f);
        }

        /// <summary>
        /// Warm off-white contact tint used when the caller gives none.
        /// </summary>
        private static Color Tint(Color? contactTint) => contactTint ?? new Color(1f, 0.93f, 0.8f, 1f);

        private static HealthComponent FindEnemyHealth(Collider collider, TeamIndex ownerTeam, System.Collections.Generic.HashSet<HealthComponent> victims)
        {
            // All resolution rules live in GojoDamageUtility; this only narrows the call.
            return GojoDamageUtility.FindEnemyHealth(collider, ownerTeam, victims);
        }

        private static void ApplyDamage(GameObject attacker, HealthComponent health, float damage, Vector3 force,
            bool crit, float procCoefficient, DamageTypeCombo damageType, Color? contactTint = null, float? contactWeight = null)
        {
            // Every blow from these helpers is marked as area damage.
            if (!reportedArea)
            {
                // Only the damage source of the first blow in the process is logged.
                reportedArea = true;
                Plugin.Log.LogInfo($"area: blows carry AOE source={damageType.damageSource} once");
            }
            // AOE is ORed into whatever type the caller passed, so callers never need to include
            // it.
            GojoDamageUtility.ApplyDamage(attacker, health, damage, force, crit, procCoefficient,
                damageType | DamageType.AOE,
                DamageColorIndex.Default, contactTint, contactWeight, null,
                false);
        }
    }

    /// <summary>
    /// Per-tick steering, meant to be called each frame with that frame's deltaTime for as long as
    /// a hold lasts. It keeps no state about who is held, so the caller tracks victims and calls
    /// LetGo on release.
    /// </summary>
    internal static class JujutsuPull
    {
        /// <summary>
        /// Distance from the centre at which the pull neither draws a body in nor pushes it out;
        /// inside it the tracking speed turns negative.
        /// </summary>
        private const float SettleRadius = 2.2f;

        // Approach speed grows with the distance beyond the settle radius times this,
        // capped by the approach speed.
        private const float ArrivalRate = 3.5f;
        private const float ApproachSpeed = 20f;
        private const float ChargedApproachSpeed = 28f;
        /// <summary>
        /// The most velocity change per second that Hold may apply, blended with ChargedGrip by
        /// charge.
        /// </summary>
        private const float Grip = 85f;
        private const float ChargedGrip = 140f;
        /// <summary>
        /// Sideways orbit speed around the centre, before bite scales it.
        /// </summary>
        private const float Swirl = 3.2f;

        // Grip weakens for bodies heavier than the reference mass, down to the floor.
        private const float ReferenceMass = 100f;
        private const float SlowestGrip = 0.35f;

        // Returns true for a body that must not be moved.
        internal static System.Func<RoR2.CharacterBody, bool> ImmovableCheck;

        // Share of the velocity a released body keeps.
        private const float LetGoRetained = 0.2f;

        /// <summary>
        /// Returns true only when it changed the victim's velocity this tick. A body with a
        /// character motor can always be moved. A body without one is moved only when
        /// takeRigidbodies is set and it has an enabled, non-kinematic rigidbody motor. A null
        /// victim falls through to false.
        /// </summary>
        internal static bool Hold(CharacterBody victim, Vector3 centre, float charge, float bite, float deltaTime,
            Vector3 centreVelocity = default, float settle = SettleRadius, float swirl = Swirl, bool takeRigidbodies = false)
        {
            CharacterMotor motor = victim ? victim.characterMotor : null;
            RigidbodyMotor rigidMotor = null;
            Rigidbody rigid = null;
            if (!motor)
            {
                rigidMotor = takeRigidbodies ? RigidbodyMotorOf(victim) : null;
                rigid = rigidMotor ? rigidMotor.rigid : null;
                if (!rigid || !rigidMotor.enabled || rigid.isKinematic)
                {
                    return false;
                }
            }
            if (deltaTime <= 0f)
            {
                return false;
            }
            if (ImmovableCheck != null && ImmovableCheck.Invoke(victim))
            {
                return false;
            }
            // A body behind a barrier is not pulled through it.
            if (GojoSatoruMod.Components.DomainBarrier.Divides(victim, centre) != null)
            {
                return false;
            }
            // charge blends between the base and charged speeds and grips; bite scales both and is
            // floored at 0.05.
            charge = Mathf.Clamp01(charge);
            bite = Mathf.Max(0.05f, bite);
            Vector3 toCentre = centre - victim.corePosition;
            float distance = toCentre.magnitude;
            // Within 0.05 m the direction is undefined, so nothing is applied.
            if (distance < 0.05f)
            {
                return false;
            }
            Vector3 toward = toCentre / distance;
            // Speed cap for the radial term; for example, charge 0.5 and bite 1 give 24.
            float riding = Mathf.Lerp(ApproachSpeed, ChargedApproachSpeed, charge) * bite;
            // Example with charge 0, bite 1 (cap 20) and settle 2.2: at 6 m the pull is (6 - 2.2)
            // × 3.5 = 13.3 toward the centre; at 10 m, 27.3 is capped to 20; at 1 m it is -4.2,
            // pushing the body back out toward the settle radius.
            float tracking = Mathf.Clamp((distance - settle) * ArrivalRate, -riding, riding);
            // The target velocity starts from the centre's own velocity so a moving centre is kept
            // pace with. It then adds the radial term and a horizontal sideways term from
            // Cross(up, toward), which turns the pull into an orbit of swirl × bite.
            Vector3 ridden = centreVelocity + toward * tracking + Vector3.Cross(Vector3.up, toward) * (swirl * bite);
            if (motor)
            {
                // A grounded character is forced off the ground first. Air control is disabled
                // until the next collision, so the motor treats the body as airborne while its
                // velocity is set.
                if (motor.Motor && motor.isGrounded)
                {
                    motor.Motor.ForceUnground(0.1f);
                }
                motor.disableAirControlUntilCollision = true;
            }
            else
            {
                // A rigid mover also gets the target as its move vector, so its own drive pushes
                // the same way.
                rigidMotor.moveVector = ridden;
            }
            // Heavier bodies get less grip, and lighter ones never more than full grip. Mass 50
            // gives 1 and mass 200 gives 0.5; mass 400 gives 0.25, which is raised to 0.35. A mass
            // under 1 is read as 1.
            float pulled = Mathf.Clamp(ReferenceMass / Mathf.Max(1f, motor ? motor.mass : rigid.mass), SlowestGrip, 1f);
            float grip = Mathf.Lerp(Grip, ChargedGrip, charge) * bite * pulled;
            if (!motor)
            {
                // A rigid mover fights back with its own acceleration and drag.
                grip += victim.acceleration + rigid.drag * ridden.magnitude;
            }
            if (motor)
            {
                // Velocity moves toward the target by at most grip × deltaTime per call. Grip 85
                // at a 0.02 s step changes it by up to 1.7 per tick, so the pull eases in over
                // several frames.
                motor.velocity = Vector3.MoveTowards(motor.velocity, ridden, grip * deltaTime);
            }
            else
            {
                rigid.velocity = Vector3.MoveTowards(rigid.velocity, ridden, grip * deltaTime);
            }
            return true;
        }

        /// <summary>
        /// Releases a held body by keeping a fifth of its current velocity, so 15 becomes 3. It
        /// uses the same eligibility rules as Hold but has no barrier, distance or deltaTime
        /// checks, so each call cuts the speed again.
        /// </summary>
        internal static void LetGo(CharacterBody victim, bool takeRigidbodies = false)
        {
            CharacterMotor motor = victim ? victim.characterMotor : null;
            RigidbodyMotor rigidMotor = null;
            Rigidbody rigid = null;
            if (!motor)
            {
                rigidMotor = takeRigidbodies ? RigidbodyMotorOf(victim) : null;
                rigid = rigidMotor ? rigidMotor.rigid : null;
                if (!rigid || !rigidMotor.enabled || rigid.isKinematic)
                {
                    return;
                }
            }
            if (ImmovableCheck != null && ImmovableCheck.Invoke(victim))
            {
                return;
            }
            if (motor)
            {
                motor.velocity *= LetGoRetained;
            }
            else
            {
                rigid.velocity *= LetGoRetained;
            }
        }

        // Brings a rigid-bodied victim to rest in place.
        internal static void HoldStill(CharacterBody victim, float deltaTime, bool takeRigidbodies = false)
        {
            CharacterMotor motor = victim ? victim.characterMotor : null;
            // Character-motor bodies are left alone; only rigid movers are braked here.
            if (motor || !takeRigidbodies || deltaTime <= 0f)
            {
                return;
            }
            RigidbodyMotor rigidMotor = RigidbodyMotorOf(victim);
            Rigidbody rigid = rigidMotor ? rigidMotor.rigid : null;
            if (!rigid || !rigidMotor.enabled || rigid.isKinematic)
            {
                return;
            }
            if (ImmovableCheck != null && ImmovableCheck.Invoke(victim))
            {
                return;
            }
            // The move vector is cleared first so the body's own drive stops adding speed. The
            // brake includes the body's acceleration, as Hold adds it to its grip.
            rigidMotor.moveVector = Vector3.zero;
            // Example: Grip 85 plus an acceleration of 40 at a 0.02 s step removes up to 2.5 speed
            // per tick.
            rigid.velocity = Vector3.MoveTowards(rigid.velocity, Vector3.zero, (Grip + victim.acceleration) * deltaTime);
        }

        internal static RigidbodyMotor RigidbodyMotorOf(CharacterBody body)
        {
            // A null body gives null.
            return body ? body.GetComponent<RigidbodyMotor>() : null;
        }

        // How far the deepest collider of the body hangs under its core.
        private static readonly System.Collections.Generic.List<Collider> hullScratch = new System.Collections.Generic.List<Collider>();

        /// <summary>
        /// A null body gives 0. Only colliders on the body's own GameObject are read, and only
        /// enabled, non-trigger ones count. The scratch list is reused across calls and cleared
        /// before returning.
        /// </summary>
        internal static float HullBelowCore(CharacterBody body)
        {
            if (!body)
            {
                return 0f;
            }
            body.GetComponents<Collider>(hullScratch);
            float low = float.MaxValue;
            for (int i = 0; i < hullScratch.Count; i++)
            {
                Collider collider = hullScratch[i];
                if (collider && !collider.isTrigger && collider.enabled)
                {
                    low = Mathf.Min(low, collider.bounds.min.y);
                }
            }
            hullScratch.Clear();
            // With no counting collider, the body's bestFitRadius is returned instead. Otherwise
            // the result is the drop from the core to the lowest bounds edge, never negative: a
            // core at y 5 with the lowest edge at y 3.8 gives 1.2.
            return low == float.MaxValue ? body.bestFitRadius : Mathf.Max(0f, body.corePosition.y - low);
        }
    }
}
