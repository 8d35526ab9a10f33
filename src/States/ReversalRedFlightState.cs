/*
 * Flies a charged red orb forward from OrbPosition, lets it bend toward the owner's aim, and ends
 * it in a radial damage burst. On authority the owner steers and reports the orb through
 * GojoOrbSync. Other clients take those reports and pull their copy toward them. Each FixedUpdate
 * moves the orb and then resolves it: a Blue field catch turns it into Hollow Purple, while a wall
 * or enemy contact, a fresh key press or the time limit detonates it. Damage is applied only on
 * the server. The static Burst holds the final explosion, and OnExit fires it if the orb is still
 * live while its owner lives.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace GojoSatoruMod.States
{
    public sealed class ReversalRedFlightState : BaseState
    {
        /// <summary>
        /// Units per second, multiplied by Time.fixedDeltaTime each physics step; with a 0.02 s
        /// step the orb moves 1.24 units.
        /// </summary>
        const float FlightSpeed = 62f;
        const float MaximumFlightDuration = 6f;
        /// <summary>
        /// 744 is twice the 372 units the orb covers at FlightSpeed over MaximumFlightDuration (62
        /// × 6).
        /// </summary>
        internal const float MaximumFlightReach = 744f;
        const float FlightContactRadius = 2.5f;
        const float WallStandOff = 0.3f;
        /// <summary>
        /// At 95 degrees per second and a 0.02 s step, the heading turns at most 1.9 degrees per
        /// step.
        /// </summary>
        const float FlightTurnDegreesPerSecond = 95f;
        /// <summary>
        /// Used by non-authority correction: a gap over FlightSnapDistance snaps, and a smaller one
        /// closes halfway, so a 2-unit gap shrinks to 1.
        /// </summary>
        const float FlightCorrection = 0.5f;
        const float FlightSnapDistance = 3f;

        RuntimeOrbVisual orbVisual;
        GojoOrbSync sync;
        GojoFlare orbFlare;
        Vector3 wakeFrom;
        bool wakeValid;
        bool detonated;
        bool detonateRequested;
        bool castLetGo;
        /// <summary>
        /// Starts true, so a key still held from the cast is not read as a new press.
        /// </summary>
        bool previousCastHeld = true;
        /// <summary>
        /// Shared by every flight damage tick of this state; the final burst passes null instead.
        /// </summary>
        readonly HashSet<HealthComponent> procced = new HashSet<HealthComponent>();

        public Vector3 OrbPosition { get; set; }
        public Vector3 FlightDirection { get; set; }
        public float Charge { get; set; }
        public float ChantTier { get; set; }
        public bool IsCritical { get; set; }
        public bool BurstInPlace { get; set; }

        internal bool OrbLive => !detonated;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody?.SetAimTimer(0.3f);
            sync = characterBody ? characterBody.GetComponent<GojoOrbSync>() : null;
            // A near-zero FlightDirection falls back to the aim ray, and the result is normalized
            // for the per-step move.
            Vector3 aim = FlightDirection;
            if (aim.sqrMagnitude < 0.0001f) aim = GetAimRay().direction;
            FlightDirection = aim.normalized;

            // Placed-burst mode: the orb detonates where it stands.
            if (BurstInPlace) { Detonate(); return; }

            // Mathf.Lerp clamps Charge to 0–1, so the radius runs from 1.15 to 3.25; Charge 0.5
            // gives 2.2. This same span is reused for the flare, wall check, throw cone and wake.
            orbVisual = RuntimeVisuals.CreateOrb(OrbPosition, GojoAssets.Red, 1.15f, 0.4f,
                GojoTechniqueStyle.Red,
                GojoEffectVisual.HeldLook(GojoTechniqueStyle.Red));
            orbVisual?.SetRadius(Mathf.Lerp(1.15f, 3.25f, Charge));
            BuildOrbVisuals();
            JujutsuSfxAssets.PlayHeavyWhoosh(OrbPosition, 0.55f);
            ShowThrow();
        }

        public override void Update()
        {
            base.Update();
            // Input is read only by the authority, and only until the orb resolves.
            if (!isAuthority || detonated || JujutsuInput.IsBlocked) return;

            // A detonation needs the key to be released at least once, then pressed again. Held →
            // released sets castLetGo and stores previous = false, and the next held frame
            // requests the burst.
            bool castHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
            if (!castHeld) castLetGo = true;
            else if (castLetGo && !previousCastHeld) detonateRequested = true;
            previousCastHeld = castHeld;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!detonated)
            {
                // The orb moves before any resolution check, so the catch test and detonation use
                // this step's position.
                bool wallHit = MoveOrb();

                // If Blue catches the flying Red orb, Blue turns into Hollow Purple and the orb dies too.
                BlueFieldController field = characterBody ? characterBody.GetComponent<BlueFieldController>() : null;
                // Hollow Purple strength scales 1–3 with Charge, times the chant output scale. A
                // catch ends the orb without Detonate, so no burst fires; OnExit's DropOrbVisuals
                // then removes the flare.
                if (field != null && field.Catches(OrbPosition) &&
                    field.TryHollowPurple(Mathf.Lerp(1f, 3f, Charge) * GojoChant.OutputScale(ChantTier, GojoChant.MaximumOutputBonus)))
                {
                    detonated = true;
                    if (orbVisual)
                    {
                        Destroy(orbVisual.gameObject);
                        orbVisual = null;
                    }
                }
                else if (wallHit || detonateRequested || fixedAge >= MaximumFlightDuration) Detonate();
            }
            // Only the authority leaves the state; other clients follow the networked state
            // machine.
            if (detonated && isAuthority) outer.SetNextStateToMain();
        }

        bool MoveOrb()
        {
            if (isAuthority)
            {
                Ray aim = GetAimRay();
                // RotateTowards with a zero magnitude delta only turns the vector; the extra
                // normalize keeps it unit length.
                if (aim.direction.sqrMagnitude > 0.0001f)
                    FlightDirection = Vector3.RotateTowards(FlightDirection, aim.direction.normalized,
                        FlightTurnDegreesPerSecond * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f).normalized;
            }
            else if (sync && sync.TryConsumeFlight(out Vector3 serverOrbPosition, out Vector3 serverDirection))
            {
                FlightDirection = serverDirection;
                float gap = Vector3.Distance(serverOrbPosition, OrbPosition);
                OrbPosition = gap > FlightSnapDistance ? serverOrbPosition : Vector3.Lerp(OrbPosition, serverOrbPosition, FlightCorrection);
            }

            // The pre-step position is the start of both the barrier sweep and the enemy sweep.
            Vector3 previousOrbPosition = OrbPosition;
            float fullStep = FlightSpeed * Time.fixedDeltaTime;
            Vector3 fullNext = OrbPosition + FlightDirection * fullStep;
            // A world hit counts only when the surface faces against the flight, so faces
            // approached from behind are ignored.
            bool wallHit = Physics.Linecast(OrbPosition, fullNext, out RaycastHit hit,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                Vector3.Dot(hit.normal, FlightDirection) < 0f;

            // The domain's bars are collidable, so a reversal pops the barrier too.
            if (DomainBarrier.FirstWall(previousOrbPosition, wallHit ? hit.point : fullNext,
                Mathf.Max(WallStandOff, Mathf.Lerp(1.15f, 3.25f, Charge)), out Vector3 struck, out DomainRegistry.Room room))
            {
                OrbPosition = struck;
                wallHit = true;
                DomainBarrier.Touch(room, struck);
            }
            else OrbPosition = wallHit ? hit.point + hit.normal * 0.2f : fullNext;

            Vector3 hurtAt = OrbPosition;
            // Enemy contact is skipped on wall hits. A contact pins the orb to the touch point so
            // the burst centres there.
            bool hitEnemy = !wallHit && GojoDamageUtility.TouchesEnemy(GetTeam(), previousOrbPosition, OrbPosition,
                FlightContactRadius, out hurtAt);
            if (hitEnemy) OrbPosition = hurtAt;

            if (orbVisual)
            {
                orbVisual.SetPosition(OrbPosition);
                orbVisual.TriggerPulse(0.1f);
            }
            DriveOrbVisuals();
            WakeTick();

            // The authority publishes position and heading each step, which is what non-authority
            // copies consume in the branch above.
            if (isAuthority && sync) sync.ReportFlight(OrbPosition, FlightDirection);
            // Server-only flight tick: a 4.5-unit sphere at 0.45 × RedDamage × damageStat, sharing
            // the procced set.
            if (NetworkServer.active)
                GojoDamageUtility.RedSphere(gameObject, GetTeam(), OrbPosition, FlightDirection, 4.5f,
                    damageStat * JujutsuConfig.RedDamage.Value * 0.45f, IsCritical, 0.6f, 0.4f,
                    "Reversal Red", procced);
            // Any contact returns true, and FixedUpdate turns that into a detonation.
            return wallHit || hitEnemy;
        }

        void BuildOrbVisuals()
        {
            orbFlare = GojoFx.Flare("GojoRedOrbFlare", OrbPosition, GojoAssets.Red, 7f,
                95f, GojoFxLook.Orb, false);
            DriveOrbVisuals();
        }

        void DriveOrbVisuals()
        {
            // Lerp clamps ChantTier as well. Charge 0 at tier 0 gives a flare size of 1.15 × 2.6 =
            // 2.99; Charge 1 at tier 1 gives 3.25 × 3.25 ≈ 10.6.
            float radius = Mathf.Lerp(1.15f, 3.25f, Charge);
            orbFlare?.Place(OrbPosition);
            orbFlare?.Set(radius * Mathf.Lerp(2.6f, 3.25f, ChantTier),
                JujutsuEase.FlickerScaled(Time.time, 0.8f, 12f));
        }

        void DropOrbVisuals()
        {
            // Nulling after Dismiss lets Detonate and OnExit both call this without dismissing
            // twice.
            orbFlare?.Dismiss();
            orbFlare = null;
        }
        // The release is an impact, not a puff: a cone compresses forward along the throw.
        void ShowThrow()
        {
            Color colour = GojoAssets.Red;
            float span = Mathf.Lerp(1.15f, 3.25f, Charge);
            Vector3 fwd = GojoFx.Axis(FlightDirection, Vector3.forward);
            GojoShape push = GojoFx.Shape("GojoRedThrowCone", OrbPosition,
                Quaternion.LookRotation(fwd, GojoFx.Steady(fwd)), colour, JujutsuFxLayer.Core,
                0.35f, null);
            GojoFx.Cone(push, 22, GojoFx.Seed(OrbPosition));
            // Over 0.35 s the cone widens from 0.5 to 1.3 spans and stretches from 1 to 5 spans.
            // The Alive check stops updates if the shape is already gone.
            JujutsuFxSequence.Run(0.35f).While(t =>
            {
                if (push == null || !push.Alive) return;
                push.Size(span * Mathf.Lerp(0.5f, 1.3f, JujutsuEase.OutQuint(t)),
                    span * Mathf.Lerp(1f, 5f, JujutsuEase.OutExpo(t)));
                push.Envelope(JujutsuEase.Snap(t, 0.12f));
            }).Then(() => push?.Dismiss());
            // Sparks spray backward against the throw.
            JujutsuMotes.Burst(OrbPosition, -fwd, colour, span, JujutsuMoteKind.Spark, 14);
            // Arms WakeTick, which does nothing until this sets the starting point.
            wakeFrom = OrbPosition;
            wakeValid = true;
        }

        // A stretched streak from the last step to the current one, so the orb
        // carries a short tail instead of teleporting its glow every frame.
        void WakeTick()
        {
            if (!wakeValid) return;
            float size = Mathf.Lerp(1.15f, 3.25f, Charge);
            // The step is at least 2 units. Charge 0 gives max(2, 1.84) = 2, so at 1.24 units per
            // step a streak appears roughly every second step; Charge 1 needs 5.2 units.
            float step = Mathf.Max(2f, size * 1.6f);
            if ((OrbPosition - wakeFrom).sqrMagnitude < step * step) return;
            // from and to are copied into locals because wakeFrom advances now, before the lambda
            // runs on later frames.
            Vector3 from = wakeFrom; Vector3 to = OrbPosition; wakeFrom = OrbPosition;
            GojoShape wake = GojoFx.Shape("GojoRedWake", from, Quaternion.identity,
                GojoAssets.Red, JujutsuFxLayer.Body, 0.32f, JujutsuFxTextures.Streak);
            if (wake == null) return;
            JujutsuFxSequence.Run(0.32f).While(t =>
            {
                GojoFx.Ribbon(wake, from, to,
                    size * Mathf.Lerp(1.2f, 0.1f, JujutsuEase.OutCubic(t)), 0f, 8);
                wake.Envelope(JujutsuEase.Snap(t, 0.18f));
            }).Then(() => wake.Dismiss());
        }

        void Detonate()
        {
            // The flag is set first, so FixedUpdate's exit check and OnExit see the orb as
            // resolved.
            detonated = true;
            Burst(characterBody, gameObject, GetTeam(), OrbPosition, FlightDirection, Charge, ChantTier, IsCritical, damageStat, isAuthority);
            if (orbVisual)
            {
                // The orb's own burst visual reaches 1.35× the damage radius.
                orbVisual.BurstAndDestroy(ReversalRedState.ExplosionRadius(Charge, ChantTier) * 1.35f, Mathf.Lerp(0.3f, 0.48f, Charge));
                orbVisual = null;
            }
            DropOrbVisuals();
        }

        // The shockwave, static so it outlives the orb and can be triggered without this state.
        internal static void Burst(CharacterBody body, GameObject attacker, TeamIndex team,
            Vector3 at, Vector3 aim, float charge, float chantTier, bool isCritical, float bodyDamage, bool authority)
        {
            // Reports the resolve distance from the body's core, or 0 when there is no body.
            body?.GetComponent<GojoOrbSync>()?.ReportResolved("Reversal Red",
                body ? Vector3.Distance(body.corePosition, at) : 0f, authority);
            JujutsuSfxAssets.PlayHeavyWhoosh(at, 0.78f);
            float radius = ReversalRedState.ExplosionRadius(charge, chantTier);
            // Server-only damage. The multiplier grows 1–3 with charge, times the chant scale;
            // Charge 0.5 at tier 0 gives 2 × RedDamage × bodyDamage × OutputScale.
            if (NetworkServer.active)
                GojoDamageUtility.RedSphere(attacker, team, at, aim, radius,
                    bodyDamage * JujutsuConfig.RedDamage.Value * Mathf.Lerp(1f, 3f, charge) * GojoChant.OutputScale(chantTier, GojoChant.MaximumOutputBonus),
                    isCritical, 1f, Mathf.Lerp(1f, 2.5f, charge), "Reversal Red", null);
            ShowBurst(body, at, radius, charge);
        }

        // A camera-facing ring that blooms outward then thins into an interior wave, a skirt
        // that clings to the ground, an impact, a ground surface, and dust, smoke and embers.
        // The visible span equals the damage span.
        static void ShowBurst(CharacterBody body, Vector3 orbPosition, float explosionRadius, float charge)
        {
            Color colour = GojoAssets.Red;
            // Weight follows the same charge-scaled damage figure and is clamped to 0–1.
            float weight = Mathf.Clamp01(JujutsuFxScale.Weight(JujutsuConfig.RedDamage.Value * Mathf.Lerp(1f, 3f, charge)));
            float span = explosionRadius;
            float trail = Mathf.Lerp(0.55f, 0.95f, charge);
            int seed = GojoFx.Seed(orbPosition);
            int segments = GojoFx.Segments(span);
            JujutsuGroundField ground = GojoFx.Ground(orbPosition, span);
            // Without a ground field, the floor falls back to the orb position, and the surface
            // decal and skirt are skipped.
            Vector3 floor = ground != null ? ground.GroundUnder(orbPosition, 0.1f) : orbPosition;

            // Every layer blooms from the release point; the VFX anchor is never moved per frame.
            GojoSatoruMod.Visuals.JujutsuImpact.Detonate(orbPosition, colour, span, weight, true, true);
            if (ground != null) GojoSatoruMod.Visuals.JujutsuImpact.Surface(floor, Vector3.up, span * 0.7f, false);
            GojoShape front = GojoFx.Shape("GojoRedBurstFront", orbPosition, Quaternion.identity,
                colour, JujutsuFxLayer.Core, trail, null);
            GojoShape trailing = GojoFx.Shape("GojoRedBurstTrail", orbPosition, Quaternion.identity,
                colour, JujutsuFxLayer.Body, trail, null);
            GojoShape skirt = ground != null
                ? GojoFx.Shape("GojoRedBurstSkirt", floor, Quaternion.identity, colour, JujutsuFxLayer.Haze, trail, null)
                : null;

            System.Action<float> animate = t =>
            {
                float eased = JujutsuEase.OutExpo(t);
                GojoFx.FaceCamera(front, orbPosition);
                GojoFx.Ring(front, span * eased, span * Mathf.Lerp(0.22f, 0.04f, JujutsuEase.OutCubic(t)), segments, seed, null, 0f);
                front?.Envelope(JujutsuEase.Snap(t, 0.16f));

                float roar = JujutsuEase.OutQuint(JujutsuEase.Window(t, 0.1f, 1f));
                GojoFx.FaceCamera(trailing, orbPosition);
                GojoFx.Ring(trailing, span * 1.15f * roar,
                    span * Mathf.Lerp(0.3f, 0.08f, roar), segments, seed + 23, null, 0f);
                trailing?.Envelope(JujutsuEase.Snap(t, 0.1f) * 0.85f);

                if (skirt != null && skirt.Alive)
                {
                    GojoFx.Ring(skirt, span * 1.25f * eased, span * 0.18f, segments,
                        seed + 41, ground, floor.y);
                    skirt.Envelope(JujutsuEase.Snap(t, 0.12f) * 0.7f);
                }
            };
            // Running the animation once at t = 0 puts every shape in its start pose before the
            // sequence's first tick.
            animate(0f);

            // Dust rises from the floor, smoke only for strong charges, embers up in the air.
            JujutsuFxSequence.Run(trail).While(animate)
                .At(0.3f, () =>
                {
                    JujutsuMotes.Burst(floor, Vector3.up, colour, span * 0.7f, JujutsuMoteKind.Dust, 0);
                    if (charge > 0.6f)
                        JujutsuMotes.Burst(orbPosition, Vector3.up, colour, span * 0.5f, JujutsuMoteKind.Smoke, 0);
                })
                .At(0.55f, () => JujutsuMotes.Burst(orbPosition, Vector3.up, colour, span * 0.6f,
                    JujutsuMoteKind.Ember, Mathf.RoundToInt(Mathf.Lerp(8f, 22f, charge))))
                .Then(() =>
                {
                    front?.Dismiss();
                    trailing?.Dismiss();
                    skirt?.Dismiss();
                });
            // Only charges above 0.7 add a 0.06 s hit-stop.
            if (charge > 0.7f) JujutsuFxHitStop.Hold(body, 0.06f, false);
        }

        public override void OnExit()
        {
            // An interrupted flight still detonates, unless the owner is missing or dead.
            if (!detonated && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
                Detonate();
            // An orb still present here belongs to a flight that ended without a detonation, so it
            // gets only a small 0.1 pop.
            if (orbVisual)
            {
                orbVisual.BurstAndDestroy(0.1f, 0.15f);
                orbVisual = null;
            }
            DropOrbVisuals();
            base.OnExit();
        }
        /// <summary>
        /// Field order must match OnDeserialize exactly; reordering either side corrupts the launch
        /// parameters on clients.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(OrbPosition);
            writer.Write(FlightDirection);
            writer.Write(Charge);
            writer.Write(ChantTier);
            writer.Write(IsCritical);
            writer.Write(BurstInPlace);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            OrbPosition = reader.ReadVector3();
            FlightDirection = reader.ReadVector3();
            Charge = reader.ReadSingle();
            ChantTier = reader.ReadSingle();
            IsCritical = reader.ReadBoolean();
            BurstInPlace = reader.ReadBoolean();
        }
        /// <summary>
        /// Only interrupts of Skill priority or higher can cut the flight short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
