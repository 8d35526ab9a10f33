using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using R2API.Networking;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Gojo's step. If an enemy is in the aim cone when the skill is pressed, he crosses to a point
    /// behind it, facing back at it, and a blast goes off on arrival. With nothing to find he dashes
    /// horizontally, without gravity, in the direction he is moving or aiming.
    /// </summary>
    public sealed class GojoDashState : BaseSkillState
    {
        // --- Free step ---------------------------------------------------------------------
        internal const float FreeDashDistance = 19f;

        private const float FreeDashSpeed     = 76f;

        /// <summary>
        /// 19 / 76 = 0.25 s, the time that covers FreeDashDistance at FreeDashSpeed.
        /// </summary>
        private const float FreeDashDuration  = FreeDashDistance / FreeDashSpeed;

        private const float FreeDashExitFraction = 0.5f;

        // --- Close the gap -----------------------------------------------------------------
        // Aim is the only steer and it is deliberately lenient.
        internal const float SearchRange = 34f;
        /// <summary>
        /// Half-angle in degrees, measured from the aim ray; anything within 34 units and 24
        /// degrees of the crosshair can be picked.
        /// </summary>
        internal const float SearchAngle = 24f;

        // How far past the target's own radius he comes to rest behind it.
        private const float BackGap      = 2.6f;

        // How long he stays in the state after arriving.
        private const float Recovery     = 0.18f;

        // --- Blast on arrival ---------------------------------------------------------------
        internal const float BlastRadius = 7.5f;

        /// <summary>
        /// Multiplier on the damage stat: with 12 damage the blast deals 12 × 12.7 = 152.4.
        /// </summary>
        internal const float BlastDamage = 12.7f;

        internal const float BlastImpact = 16f;

        private const float LaunchSpeed      = 32f;

        /// <summary>
        /// Upward share added to the push before normalising: a level (1, 0, 0) becomes (1, 0.4,
        /// 0), about (0.93, 0.37, 0).
        /// </summary>
        private const float LaunchLift       = 0.4f;

        /// <summary>
        /// The force is LaunchSpeed × mass, and mass is clamped to this range, so the push runs
        /// from 32 × 60 = 1920 to 32 × 1600 = 51200.
        /// </summary>
        private const float MinimumLaunchMass = 60f;

        private const float MaximumLaunchMass = 1600f;

        // Enemies at or below this fraction of their health are finished off by the blast.
        internal const float ExecuteHealthFraction = 0.25f;

        /// <summary>
        /// Cleared before every blast from this state; the static BlastFor builds a fresh set
        /// instead.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();

        private readonly JujutsuCloseDash closing = new JujutsuCloseDash();

        private CharacterBody target;
        private bool detonated;

        // --- Free step --------------------------------------------------------------------
        private Vector3 travelDirection;

        // Whether the free dash is still running.
        private bool dashing;

        /// <summary>
        /// Set only when this state turned gravity off, so RestoreGravity never switches on gravity
        /// it did not disable.
        /// </summary>
        private bool gravityDisabled;

        // Whether he is still crossing to the point behind the target.
        private bool crossing;

        // --- After the cross ---------------------------------------------------------------
        // When the cross ended; the recovery is timed from here.
        private float arrivedAt;

        // Offset from the target to where he should come to rest, taken once against the
        // target's own facing when the cross begins.
        private Vector3 behindOffset;

        // Where the last trail streak ended.
        private Vector3 trailFrom;
        private bool trailValid;

        // Distance he has to cover before another streak is left behind.
        private const float TrailStep   = 2.2f;

        private bool HasLivingTarget
        {
            get
            {
                // Unity's bool conversion also treats a destroyed body or health component as
                // absent.
                return target && target.healthComponent && target.healthComponent.alive;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority searches, so on other peers target stays null and none of the
            // movement below runs.
            target = FindAimedTarget(GetAimRay());

            if (characterBody)
            {
                characterBody.SetAimTimer(0.43f);
            }

            // Where he stands when the skill goes off, before anything moves it.
            Vector3 standingAt = characterBody ? characterBody.corePosition : transform.position;

            // Paired with the call in OnExit, which turns it back off however the state ends.
            JujutsuCloseDash.IgnoreFalls(characterBody, true);

            // A living target means a cross and a blast; otherwise a free dash.
            if (isAuthority)
            {
                // Checked once on entry. A target that dies later ends the cross early instead of
                // turning it into a free dash.
                if (HasLivingTarget)
                {
                    BeginClosing();
                }
                else
                {
                    BeginFreeDash();
                }
            }

            JujutsuSfxAssets.PlayHeavyWhoosh(standingAt, 0.5f);
            Mark(standingAt, true);

            // The first streak starts from where he stood, not from wherever the first tick finds
            // him.
            trailFrom  = standingAt;
            trailValid = true;
        }

        private void BeginClosing()
        {
            crossing = true;
            FaceTarget();
            // Taken once, so if the target turns during the cross he still ends up on the side
            // that was its back at the start. With radius 1 he stops 2.6 + 1 = 3.6 units behind
            // its core.
            behindOffset = -TargetFacing() * (BackGap + target.radius);

            if (characterMotor)
            {
                characterMotor.useGravity            = false;
                gravityDisabled                      = true;
                characterMotor.rootMotion            = Vector3.zero;
                characterMotor.disableAirControlUntilCollision = false;
            }

            closing.Begin(FootHere(), BehindTarget(), 150f, "gojo");
        }

        // The cross is over: stop, face the target and set off the blast.
        private void Arrive()
        {
            crossing   = false;
            // Recovery counts from here. FixedUpdate only reaches the recovery check once neither
            // crossing nor dashing is set.
            arrivedAt  = fixedAge;

            // Gravity comes back before the velocity is zeroed, so he settles from a standstill.
            RestoreGravity();

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }

            FaceTarget();
            Detonate();
            Mark(Here(), false);
            Plugin.Log.LogInfo("dash: crossed at=" + Here() + " time=" + fixedAge.ToString("0.000")
                + (closing.Stopped ? " result=blocked" : " result=behind_target")
                + " target=" + (target ? target.name : "gone"));
        }

        private Vector3 FootHere()
        {
            // footPosition, not transform.position: the walk follows the collider's bottom.
            return characterBody ? characterBody.footPosition : transform.position;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs before the authority check, so every peer draws the trail from the body's own
            // position.
            TrailTick();

            if (!isAuthority)
            {
                return;
            }

            if (crossing)
            {
                // The target can die during the cross, in which case he arrives where he is.
                if (!HasLivingTarget)
                {
                    // Detonate then centres on the target if it still exists, or on him if it is
                    // gone.
                    Arrive();
                    return;
                }

                // BehindTarget is recomputed every tick, so the end point follows a moving target
                // while keeping the original offset.
                if (closing.Advance(characterMotor, FootHere(), BehindTarget(), Time.fixedDeltaTime))
                {
                    Arrive();
                }
                return;
            }

            if (dashing)
            {
                // Same speed for the whole run.
                if (characterMotor)
                {
                    // Reapplied every tick so collisions and other forces cannot slow the run.
                    characterMotor.velocity = travelDirection * FreeDashSpeed;
                }

                if (fixedAge >= FreeDashDuration)
                {
                    FinishFreeDash();
                }
                return;
            }

            // 0.18 s after arrival. The free dash never waits here because FinishFreeDash leaves
            // the state itself.
            if (fixedAge >= arrivedAt + Recovery)
            {
                outer.SetNextStateToMain();
            }
        }

        private void BeginFreeDash()
        {
            dashing           = true;
            travelDirection   = ResolveDirection();

            // He faces wherever he is going.
            if (characterDirection)
            {
                characterDirection.forward = travelDirection;
            }

            if (characterMotor)
            {
                characterMotor.useGravity                      = false;
                gravityDisabled                                = true;
                characterMotor.velocity                        = travelDirection * FreeDashSpeed;
                characterMotor.rootMotion                      = Vector3.zero;
                characterMotor.disableAirControlUntilCollision = false;
            }
        }

        private void FinishFreeDash()
        {
            dashing = false;

            RestoreGravity();

            if (characterMotor)
            {
                Vector3 exit = travelDirection;
                // A downward or level exit is flattened to the ground. A rising one keeps its
                // climb.
                if (exit.y <= 0f)
                {
                    // Leave along the ground rather than downward.
                    Vector3 planar = Vector3.ProjectOnPlane(exit, Vector3.up);
                    exit = planar.sqrMagnitude > 0.0001f ? planar.normalized
                         : (characterDirection ? characterDirection.forward : transform.forward);
                }
                // 38 is half of FreeDashSpeed, so he comes out of the dash slowing down rather
                // than stopping.
                characterMotor.velocity = exit * 38f;
            }

            Plugin.Log.LogInfo("dash: free finished time=" + fixedAge.ToString("0.000")
                + " at=" + Here() + " gravityRestored=" + !gravityDisabled + " motor=" + (bool)characterMotor);
            Mark(Here(), false);
            JujutsuSfxAssets.PlayHeavyWhoosh(Here(), 0.5f);
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Covers an interruption mid-cross or mid-dash, when gravity would otherwise stay off.
            RestoreGravity();
            JujutsuCloseDash.IgnoreFalls(characterBody, false);
            base.OnExit();
        }

        private void RestoreGravity()
        {
            if (gravityDisabled && characterMotor)
            {
                characterMotor.useGravity = true;
            }
            gravityDisabled = false;
        }

        private Vector3 Here()
        {
            return characterBody ? characterBody.corePosition : transform.position;
        }

        // The ring and flash at either end of a step: contracting on departure, expanding on arrival.
        private void Mark(Vector3 at, bool departure)
        {
            var body         = characterBody;
            Color colour     = GojoAssets.Infinity;
            float span       = Visuals.JujutsuFxScale.Of(body, departure ? 1.9f : 1.5f);

            float veil       = departure ? 0.34f : 0.28f;

            int seed         = GojoFx.Seed(at);
            int segments     = GojoFx.Segments(span);

            var flash        = GojoFx.Flare("GojoStepFlash", at, colour, veil,
                220f, Visuals.GojoFxLook.Soft);
            var shell        = GojoFx.Shape("GojoStepShell", at, Quaternion.identity, colour, Visuals.JujutsuFxLayer.Body, veil);

            System.Action<float> held = t =>
            {
                float width = departure
                    ? span * Mathf.Lerp(1.3f, 0.1f, Visuals.JujutsuEase.OutQuint(t))
                    : span * Visuals.JujutsuEase.OutExpo(t);
                float thick = span * Mathf.Lerp(0.28f, 0.06f, Visuals.JujutsuEase.OutCubic(t));

                GojoFx.Ring(shell, width, thick, segments, seed);
                shell?.Envelope(Visuals.JujutsuEase.Snap(t, 0.1f));

                flash?.Set(span * Mathf.Lerp(0.4f, 0.8f, Visuals.JujutsuEase.OutQuint(Mathf.Clamp01(t * 6f))),
                    Visuals.JujutsuEase.Snap(t, 0.12f));
            };
            // Draws the first frame at once so the shapes never show for a tick at default size.
            held(0f);

            Visuals.JujutsuFxSequence.Run(veil)
                .While(held)
                .At(0.15f, () => Visuals.JujutsuMotes.Burst(at, departure ? Vector3.down : Vector3.up,
                    colour, span * 0.7f, Visuals.JujutsuMoteKind.Dust))
                .Then(() => { flash?.Dismiss(); shell?.Dismiss(); });
        }

        // Leaves a short streak behind him each time he has covered TrailStep, each fading on its own.
        private void TrailTick()
        {
            if (!trailValid || !characterBody)
            {
                return;
            }

            Vector3 now = Here();
            // Squared compare: he must move at least 2.2 units (4.84 squared) before a new streak
            // is left.
            if ((now - trailFrom).sqrMagnitude < TrailStep * TrailStep)
            {
                return;
            }

            // Captured before trailFrom moves on, because the closure below needs the old start
            // point.
            Vector3 from = trailFrom;
            trailFrom    = now;

            float width  = Visuals.JujutsuFxScale.Of(characterBody, 0.75f);
            Color colour = GojoAssets.Infinity;
            var streak   = GojoFx.Shape("GojoStepTrail", from, Quaternion.identity, colour,
                Visuals.JujutsuFxLayer.Body, 0.3f, Visuals.JujutsuFxTextures.Streak);
            if (streak == null)
            {
                return;
            }

            float life = 0.3f;
            Visuals.JujutsuFxSequence.Run(life)
                .While(t =>
                {
                    // Stretched over the stretch of path he just covered.
                    GojoFx.Ribbon(streak, from, now, width * Mathf.Lerp(1f, 0.15f, Visuals.JujutsuEase.OutCubic(t)), 0f, 6);
                    streak.Envelope(Visuals.JujutsuEase.Snap(t, 0.18f));
                })
                .Then(() => streak.Dismiss());
        }

        // The blast on arrival, once per dash. The server applies it directly; a client asks the server.
        private void Detonate()
        {
            // Arrive can run more than once during a dash, but the blast goes off only the first
            // time.
            if (detonated)
            {
                return;
            }
            detonated = true;

            // If the target is gone, the blast centres on him and the facing falls back to his
            // forward.
            Vector3 centre = target ? target.corePosition : characterBody.corePosition;
            Vector3 facing = centre - characterBody.corePosition;
            facing         = facing.sqrMagnitude > 0.01f ? facing.normalized : characterBody.transform.forward;

            // Only the server applies damage; a client only sends the request.
            if (NetworkServer.active)
            {
                BlastServer(centre, facing);
            }
            else
            {
                GojoDashSync.Request(characterBody, centre, facing);
            }

            JujutsuSfxAssets.PlayHeavyWhoosh(centre, 0.85f);
            GojoAssets.PlayAttackSound(GojoAssets.RedSound, centre, 0.9f, 0f, "Gojo", false, false, true);
            ShowBlastFor(characterBody, centre, facing);
            GojoDashSync.Show(characterBody, centre, facing);
        }

        // The blast's visuals: flash, expanding ring, ground skirt and a push cone along the facing.
        internal static void ShowBlastFor(CharacterBody caster, Vector3 centre, Vector3 facing)
        {
            Color colour     = GojoAssets.Red;

            float unit       = Visuals.JujutsuFxScale.Weight(BlastImpact);
            // The ring is never drawn smaller than the area that actually takes damage.
            float span       = Mathf.Max(BlastRadius, Visuals.JujutsuFxScale.Of(caster, 3f));

            float intensity  = Mathf.Lerp(0.4f, 0.75f, unit);

            int seed         = GojoFx.Seed(centre);
            int segments     = GojoFx.Segments(span);

            var ground       = GojoFx.Ground(centre, span);
            var flash        = GojoFx.Flare("GojoStepBlastFlash", centre, colour, intensity, 130f, Visuals.GojoFxLook.Soft);

            var front        = GojoFx.Shape("GojoStepBlastFront", centre, Quaternion.identity, colour, Visuals.JujutsuFxLayer.Body, intensity);
            // The skirt exists only when ground was found under the centre. Otherwise floor below
            // is the centre itself.
            var skirt        = ground != null ? GojoFx.Shape("GojoStepBlastSkirt", centre, Quaternion.identity, colour, Visuals.JujutsuFxLayer.Haze, intensity) : null;
            var push         = GojoFx.Shape("GojoStepBlastCone", centre, Quaternion.LookRotation(facing, GojoFx.Steady(facing)), colour, Visuals.JujutsuFxLayer.Core, intensity);
            GojoFx.Cone(push, 26, seed + 5);

            Vector3 floor    = ground != null ? ground.GroundUnder(centre, 0.1f) : centre;
            skirt?.Place(floor);

            System.Action<float> blastFrame = t =>
            {
                float open       = Visuals.JujutsuEase.OutExpo(t);

                float shell      = span * Mathf.Lerp(0.32f, 0.07f, Visuals.JujutsuEase.OutCubic(t));

                GojoFx.FaceCamera(front, centre);
                GojoFx.Ring(front, span * open, shell, segments, seed);
                front?.Envelope(Visuals.JujutsuEase.Snap(t, 0.14f));

                if (skirt != null && skirt.Alive)
                {
                    GojoFx.Ring(skirt, span * 1.15f * Visuals.JujutsuEase.OutQuint(t), shell * 1.4f,
                        segments, seed + 11, ground, floor.y);
                    skirt.Envelope(Visuals.JujutsuEase.Snap(t, 0.1f) * 0.8f);
                }

                if (push != null && push.Alive)
                {
                    push.Size(span * Mathf.Lerp(0.2f, 0.7f, Visuals.JujutsuEase.OutQuint(t)),
                        span * Mathf.Lerp(0.3f, 1.3f, open));
                    push.Envelope(Visuals.JujutsuEase.Snap(t, 0.08f));
                }

                flash?.Set(span * Mathf.Lerp(0.45f, 0.8f, Visuals.JujutsuEase.OutQuint(Mathf.Clamp01(t * 5f))),
                    Visuals.JujutsuEase.Snap(t, 0.16f));
            };
            blastFrame(0f);

            Visuals.JujutsuFxShake.Directional(centre, facing, unit);
            Visuals.JujutsuFxLights.Borrow(centre,
                Color.Lerp(colour, Color.white, 0.45f),
                Mathf.Lerp(6f, 14f, unit),
                Mathf.Clamp(span * 3f, 6f, 36f), 0.13f);
            Visuals.JujutsuFxHitStop.Hold(caster, 0.06f);
            Visuals.JujutsuImpact.Surface(floor, Vector3.up, span * 0.8f, false);
            Visuals.JujutsuFxSequence.Run(intensity)
                .While(blastFrame)

                // Sparks and debris with the blast, dust on the floor after it.
                .At(0.10f, () => { Visuals.JujutsuMotes.Burst(centre, facing, colour, span * 0.7f, Visuals.JujutsuMoteKind.Spark, 24); Visuals.JujutsuFxDebris.Throw(centre, facing, colour, span * 0.6f, 12, 0f, 0.7f); })
                .At(0.38f, () => Visuals.JujutsuMotes.Burst(floor, Vector3.up, colour, span * 0.9f, Visuals.JujutsuMoteKind.Dust))

                .Then(() => { flash?.Dismiss(); front?.Dismiss(); skirt?.Dismiss(); push?.Dismiss(); });
        }

        // Server only: applies the blast on behalf of an attacker, using the attacker's own stats.
        internal static void BlastFor(CharacterBody attacker, Vector3 centre, Vector3 facing)
        {
            // A non-server caller or a missing attacker does nothing.
            if (!NetworkServer.active || !attacker)
            {
                return;
            }

            // Crit is rolled against the attacker's own crit chance and master, not this state's.
            Blast(attacker.gameObject, attacker, centre, facing,
                attacker.damage * BlastDamage, Util.CheckRoll(attacker.crit, attacker.master), new HashSet<HealthComponent>());
        }

        private void BlastServer(Vector3 centre, Vector3 facing)
        {
            victims.Clear();
            Blast(gameObject, characterBody, centre, facing, damageStat * BlastDamage, RollCrit(), victims);
        }

        // Damages and launches every enemy in range once, then tries to finish each one off.
        private static void Blast(GameObject attackerObject, CharacterBody attacker, Vector3 centre, Vector3 facing,
            float damage, bool isCritical, HashSet<HealthComponent> victims)
        {
            Collider[] hits = GojoDamageUtility.OverlapEnemies(centre, BlastRadius);

            // With no team component the attacker counts as Player when enemies are told apart.
            TeamIndex owner = attacker && attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;

            int struck = 0;
            for (int i = 0; i < hits.Length; i++)
            {
                HealthComponent victim = GojoDamageUtility.FindEnemyHealth(hits[i], owner, victims);
                if (!victim)
                {
                    continue;
                }

                // Thrown away from the blast centre, or along the facing if it is right on top of it.
                Vector3 direction = victim.body.corePosition - centre;
                // A victim within 0.1 units of the centre has no usable direction, so it is pushed
                // along the facing.
                Vector3 bearing   = direction.sqrMagnitude > 0.01f ? direction.normalized : facing;
                GojoDamageUtility.ApplyDamage(attackerObject, victim, damage, LaunchForce(victim.body, bearing), isCritical,
                    1f, DamageTypeCombo.GenericUtility, DamageColorIndex.Default, GojoAssets.Red);
                struck++;

                // Runs after the blast damage, so the health fraction it checks already includes
                // the blast.
                FinishServer(attackerObject, victim, bearing);
            }

            GojoDamageUtility.ReportSilentPass("Instant Transmission", hits.Length, struck, damage, centre);
        }

        private static void FinishServer(GameObject attackerObject, HealthComponent health, Vector3 direction)
        {
            CharacterBody body = health && health.body ? health.body : null;

            // Champions, bosses and execute-immune bodies are never finished. Others must be at or
            // under 25% of combined health, e.g. 100 or less out of 400.
            if (!health || !health.alive || !body || body.isChampion || body.isBoss
                || (body.bodyFlags & CharacterBody.BodyFlags.ImmuneToExecutes) != 0
                || health.combinedHealthFraction > ExecuteHealthFraction)
            {
                return;
            }

            Vector3 at  = body.corePosition;
            float full  = Visuals.JujutsuFxScale.Of(body, 2.6f);

            // Enough damage to kill outright, ignoring armor and block.
            GojoDamageUtility.ApplyDamage(attackerObject, health, health.combinedHealth + 1f, Vector3.zero, false,
                0f, DamageTypeCombo.GenericPrimary | DamageType.BypassArmor | DamageType.BypassBlock, DamageColorIndex.WeakPoint);

            // A cut drawn across the body, perpendicular to the direction it was thrown.
            Vector3 line = Vector3.Cross(GojoFx.Axis(direction, Vector3.forward), Vector3.up);
            Visuals.JujutsuImpact.Cut(at - line * (full * 0.5f), line, new Color(1f, 0.9f, 0.72f), full, 0.45f);
        }

        // Launch force scaled by the victim's mass, clamped so light and heavy bodies both move sensibly.
        private static Vector3 LaunchForce(CharacterBody victim, Vector3 direction)
        {
            // A body without a motor is treated as mass 100, giving a push of 3200.
            float mass      = victim && victim.characterMotor ? victim.characterMotor.mass : 100f;
            mass            = Mathf.Clamp(mass, MinimumLaunchMass, MaximumLaunchMass);

            Vector3 bearing = direction + Vector3.up * LaunchLift;
            // Falls back to straight up if the direction nearly cancels the lift.
            bearing         = bearing.sqrMagnitude > 0.01f ? bearing.normalized : Vector3.up;

            return bearing * (LaunchSpeed * mass);
        }

        private Vector3 BehindTarget()
        {
            // Level with the target's feet.
            Vector3 point = target.corePosition + behindOffset;
            // The rest point sits level with the target's feet, since the cross follows his foot
            // position.
            point.y       = target.footPosition.y;
            return point;
        }

        // The target's horizontal facing, falling back to the direction from the target to him.
        private Vector3 TargetFacing()
        {
            var direction = target.GetComponent<CharacterDirection>();

            Vector3 facing = Vector3.ProjectOnPlane(
                direction ? direction.forward : target.transform.forward, Vector3.up);

            if (facing.sqrMagnitude < 0.01f)
            {
                // A target facing straight up or down gives no horizontal facing. In that case its
                // "back" is the side away from him.
                facing = Vector3.ProjectOnPlane(characterBody.corePosition - target.corePosition, Vector3.up);
            }

            return facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
        }

        private void FaceTarget()
        {
            if (!characterDirection || !target)
            {
                return;
            }

            Vector3 toTarget = Vector3.ProjectOnPlane(target.corePosition - characterBody.corePosition, Vector3.up);
            // Skipped when he is almost directly above or below the target, which leaves his
            // facing unchanged.
            if (toTarget.sqrMagnitude > 0.01f)
            {
                characterDirection.forward = toTarget.normalized;
            }
        }

        // The first living enemy in the aim cone, or null.
        private CharacterBody FindAimedTarget(Ray aimRay)
        {
            if (!isAuthority)
            {
                return null;
            }

            TeamMask enemies = TeamMask.allButNeutral;
            // Neutral is never in the mask, and his own team is removed.
            enemies.RemoveTeam(GetTeam());

            var search = new BullseyeSearch
            {
                searchOrigin      = aimRay.origin,
                searchDirection   = aimRay.direction,
                maxDistanceFilter = SearchRange,
                maxAngleFilter    = SearchAngle,
                teamMaskFilter    = enemies,
                filterByLoS       = false,
                sortMode          = BullseyeSearch.SortMode.Angle,
            };

            search.RefreshCandidates();
            // Keeps his own hurtboxes out of the results.
            search.FilterOutGameObject(gameObject);

            foreach (HurtBox hurtBox in search.GetResults())
            {
                CharacterBody body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    return body;
                }
            }

            return null;
        }

        // The first non-zero of: the move input, the aim ray, the way he is already facing.
        private Vector3 ResolveDirection()
        {
            Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
            // Flattened so the dash stays horizontal even when the input has a vertical part.
            move.y       = 0f;

            if (move.sqrMagnitude < 0.01f)
            {
                move   = GetAimRay().direction;
                move.y = 0f;
            }

            if (move.sqrMagnitude < 0.01f)
            {
                move   = characterDirection ? characterDirection.forward : Vector3.forward;
                move.y = 0f;
            }

            return move.sqrMagnitude > 0.01f ? move.normalized : Vector3.forward;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Skill-priority or higher interrupts can cut the step short.
            return InterruptPriority.Skill;
        }
    }
}
