using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The held windup of Reversal Red. Outward, the orb hangs at a scrollable distance along the
    /// aim. Inward, it sits at the caster as a flare cluster. It ends by handing over to the flight
    /// state, launching the swarm, or bursting in OnExit.
    /// </summary>
    public sealed class ReversalRedState : BaseSkillState
    {
        /// <summary>
        /// The earliest point a release, starvation or a sealed vow can end the windup. Also the
        /// span of AnimationPhase.
        /// </summary>
        internal const float MinimumControlDuration = 0.35f;
        private const float MaximumControlDuration = 4f;
        internal const float BaseExplosionRadius = 7f;
        internal const float MaximumExplosionRadius = 14f;
        internal const float MaximumChargeDamageMultiplier = 3f;
        internal const float BaseHoldDamageRadius = 4.5f;
        private const float MaximumHoldDamageRadius = 8f;
        private const float HoldTickInterval = 0.3f;

        private RuntimeOrbVisual orbVisual;
        private GojoFlare orbFlare;
        private Vector3 orbPosition;
        private Vector3 aimDirection;
        private float controlDistance;
        private GojoOrbCameraController cameraController;
        private bool previousCastHeld = true;
        private float holdTickStopwatch;
        private int holdTicks;
        private float overchargeEnergy;
        private bool handedOver;
        private bool volleyLaunched;
        // Ground-placed casts release at once instead of riding out the rest of the windup – see ReversalBlueState.
        private bool detonateInPlaceRequested;
        // Inward (shield) variant: the orb is under the caster and the held charge burns flares around them.
        private bool inward;
        // The server learns the variant from the wire; the client already chose it when the input fired.
        private bool inwardFromWire;
        // The cast button was released since the inward charge began. Re-aiming into Blue's sphere never counts.
        private bool castLetGo;
        private bool spokeCallout;
        // A declared cast incants while it charges and magazine casts while it gathers power. See Chant.
        private bool chanting;
        private bool chantingFromWire;
        private GojoChant chant;
        private int chantLinesPaid;
        private bool chantRanDry;
        private bool chantStarved;
        private bool sealShown;
        /// <summary>
        /// The radius is 7 to 14 m by clamped charge, times the chant size scale. Charge 0.5 gives
        /// 10.5 m before scaling.
        /// </summary>
        internal static float ExplosionRadius(float charge, float chantTier)
        {
            return Mathf.Lerp(BaseExplosionRadius, MaximumExplosionRadius, Mathf.Clamp01(charge)) * GojoChant.OrbSizeScale(chantTier);
        }
        internal float AnimationPhase
        {
            // Reaches 1 at the minimum control duration, so at 0.175 s it is 0.5.
            get { return Mathf.Clamp01(fixedAge / MinimumControlDuration); }
        }
        private float OverchargeFraction
        {
            get { return GojoStateUtils.GetOrbOverchargeFraction(overchargeEnergy); }
        }

        // The proof once the vow is paid. After it Red goes empty on purpose – see ChantLedger.
        private bool VowSealed { get { return chant != null && chant.IsSealed(fixedAge); } }

        // The vow is actually paid – which is what it takes for breaking the chant to cost anything.
        // Also speeds the charge up so a full vow lands at full size on its own clock.
        private bool VowBound { get { return chant != null && chant.IsBound(fixedAge); } }
        private float ChantTier { get { return chant == null ? 0f : chant.Tier(fixedAge); } }

        // The Red side of the wire. A car can fall silent while it is out, and a charge announced in
        // full is a vow the caster never actually paid.
        private float PaidChantTier
        {
            get
            {
                if (chant == null || chant.Length <= 0) return 0f;

                GojoOrbSync wire = characterBody && base.isAuthority == false
                    ? characterBody.GetComponent<GojoOrbSync>() : null;
                // Peers other than the authority read the count reported over the wire. With a
                // 4-line chant, 2 lines paid and a tier of 0.8, the result is min(0.8, 0.5) = 0.5.
                int lines = base.isAuthority || !wire ? chantLinesPaid : wire.ReportedChantLines;
                return Mathf.Min(ChantTier, (float)lines / chant.Length);
            }
        }

        // Charged in place, the orb meets the wall here rather than 3.25 metres out where it never reaches.
        private const float WallStandOff = 1.15f;


        public override void OnEnter()
        {
            base.OnEnter();

            // Held for 5 s, past the 4 s windup cap.
            characterBody.SetAimTimer(5f);
            if (!inwardFromWire) inward = JujutsuStance.IsEngaged(gameObject);
            if (!chantingFromWire)
            {
                chanting = GojoChant.WillChant(characterBody, GojoTechnique.Red, isAuthority);
                // Out of power with nothing left in reserve – nothing to pay with, so it cannot be declared.
                chantStarved = isAuthority && !GojoChant.CanAffordLine(characterBody, GojoTechnique.Red);
            }
            if (chanting) chant = GojoChant.Orb(red: true);

            Ray aimRay = GetAimRay();
            aimDirection = aimRay.direction.normalized;
            // Outward orbs start 2 m ahead of the core, and inward ones sit on it.
            controlDistance = inward ? 0f : 2f;
            orbPosition = inward ? characterBody.corePosition : characterBody.corePosition + aimDirection * controlDistance;

            if (isAuthority && inward == false)
            {
                cameraController = characterBody.GetComponent<GojoOrbCameraController>();
                if (cameraController) cameraController.BeginControl();
            }

            if (inward) BuildSwarmVisuals();
            else
            {
                orbVisual = RuntimeVisuals.CreateOrb(orbPosition, GojoAssets.Red, 1.15f, 0.4f, GojoTechniqueStyle.Red,
                    GojoEffectVisual.HeldLook(GojoTechniqueStyle.Red));
                BuildOrbVisuals();
            }

            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "Gesture, Additive")) PlayAnimation("Gesture, Additive", "FirePistol, Left");
        }

        public override void Update()
        {
            base.Update();

            if (!isAuthority || handedOver || volleyLaunched || JujutsuInput.IsBlocked) return;

            bool castHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
            if (!castHeld) castLetGo = true;
            else if (castLetGo && !previousCastHeld) detonateInPlaceRequested = true;
            previousCastHeld = castHeld;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!handedOver && !volleyLaunched)
            {
                GojoSideSkillController sideCtrl = characterBody.GetComponent<GojoSideSkillController>();
                // Other peers treat the source as held, so only the authority decides the release.
                bool sourceHeld = !isAuthority || (sideCtrl != null && sideCtrl.RedHeld);

                if (isAuthority && !spokeCallout)
                    spokeCallout = GojoStateUtils.TrySpeakOrbCallout(characterBody, true, sourceHeld, fixedAge, chant);

                // chanting can arrive from the wire after OnEnter, so the chant is created here if
                // it does not exist yet.
                if (chanting && chant == null) chant = GojoChant.Orb(red: true);
                if (chant != null)
                {
                    if (isAuthority && !chantRanDry)
                    {
                        // Each line falling due is paid in order, and every paid line is reported
                        // to the wire. The first line that cannot be paid cuts the chant at what
                        // was paid and stops all further charging for this cast.
                        int owed = chant.LinesDueBy(fixedAge);
                        while (chantLinesPaid < owed)
                        {
                            if (!GojoChant.ChargeForLine(characterBody, 0.625f, GojoChant.OrbLines))
                            {
                                chant.StopAfter(chantLinesPaid);
                                chantRanDry = true;
                                break;
                            }
                            chantLinesPaid++;
                            GojoOrbSync announce = characterBody.GetComponent<GojoOrbSync>();
                            if (announce != null) announce.ReportChantLines(chantLinesPaid);
                        }
                    }

                    // Voiced from both sides.
                    chant.Advance(characterBody, orbPosition, fixedAge);
                }

                if (sourceHeld) overchargeEnergy = GojoStateUtils.InvestOrbOvercharge(characterBody, fixedAge, overchargeEnergy, 1f);

                if (sealShown == false && VowSealed)
                {
                    // Shown once, on the first fixed tick the vow is sealed.
                    sealShown = true;
                    GojoChant.ShowVowSealed(orbPosition, GojoAssets.Red, Mathf.Lerp(1.15f, 3.25f, OverchargeFraction));
                }

                UpdateControlledOrb();
                UpdateHoldDamage();

                // A second press releases at once. Otherwise the windup ends at the 4 s cap, or
                // after 0.35 s once the source is let go, the chant is starved or the vow is
                // sealed.
                if (isAuthority)
                {
                    if (detonateInPlaceRequested)
                    {
                        if (inward) FinishInward(); else Throw(inPlace: true);
                    }
                    else if (fixedAge >= MaximumControlDuration || (fixedAge >= MinimumControlDuration && (sourceHeld == false || chantStarved || VowSealed)))
                    {
                        if (inward) FinishInward(); else Throw(inPlace: false);
                    }
                }
            }

            if (volleyLaunched && isAuthority) outer.SetNextStateToMain();
        }

        /// <summary>
        /// An in-place burst keeps the last stored aim, while a throw reads the aim afresh. Charge
        /// and the paid tier travel with the new state.
        /// </summary>
        private void Throw(bool inPlace)
        {
            // Set before the state change so OnExit does not also burst the orb.
            handedOver = true;
            outer.SetNextState(new ReversalRedFlightState
            {
                OrbPosition = orbPosition,
                FlightDirection = inPlace ? aimDirection : GetAimRay().direction.normalized,
                Charge = OverchargeFraction,
                ChantTier = PaidChantTier,
                IsCritical = RollCrit(),
                BurstInPlace = inPlace
            });
        }

        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);

            // Also covers a flight state set by another route, so OnExit never bursts on top of
            // it.
            if (nextState is ReversalRedFlightState) handedOver = true;
        }

        private void BuildOrbVisuals()
        {
            // 5 s outlasts the 4 s windup, so the flare never expires while the orb is held.
            float life = 5f;
            orbFlare = GojoFx.Flare("GojoRedOrbFlare", orbPosition, GojoAssets.Red, life, 95f, GojoFxLook.Orb, solid: false);
            DriveOrbVisuals(0f);
        }

        private void DriveOrbVisuals(float charge)
        {
            float radius = Mathf.Lerp(1.15f, 3.25f, charge);
            float tier = ChantTier;
            orbFlare?.Place(orbPosition);
            orbFlare?.Set(radius * Mathf.Lerp(2.6f, 3.25f, tier), JujutsuEase.FlickerScaled(Time.time, 0.8f, 12f));
        }

        private void DropOrbVisuals()
        {
            orbFlare?.Dismiss();
            orbFlare = null;
        }

        /// <summary>
        /// Every 0.3 s this pulses the orb and throws sparks. On the server it also hits a 4.5 to 8
        /// m sphere at a 0.12 to 0.3 coefficient, both by charge, so Charge 0.5 gives 6.25 m and
        /// 0.21. Crit is rolled per tick.
        /// </summary>
        private void UpdateHoldDamage()
        {
            holdTickStopwatch += Time.fixedDeltaTime;
            if (holdTickStopwatch < HoldTickInterval) return;
            // Subtracting keeps the leftover time, so ticks stay 0.3 s apart on average. At most
            // one tick runs per fixed step.
            holdTickStopwatch -= HoldTickInterval;

            if (orbVisual) orbVisual.TriggerPulse(0.2f);
            // A spark chain climbing the beam a few times a second, fainter than the throw's own shower.
            holdTicks++;
            // Every third tick, so about once every 0.9 s.
            if (holdTicks % 3 == 0)
                JujutsuMotes.Burst(orbPosition, GojoFx.Axis(aimDirection, Vector3.up), GojoAssets.Red, Mathf.Lerp(1.15f, 3.25f, OverchargeFraction), JujutsuMoteKind.Spark, 8);

            // Visuals run on every peer, and damage runs only on the server.
            if (NetworkServer.active == false) return;
            // The shown radius is the one that lands – the two were once scored off different charges,
            // so a held-and-released cast opened over one ground and emptied through another.
            float charge = OverchargeFraction;
            // No attribution prefab: the blue it drags is credited where Gojo threw from, not where the orb hangs.
            GojoDamageUtility.RedSphere(gameObject, GetTeam(), orbPosition, aimDirection,
                Mathf.Lerp(BaseHoldDamageRadius, MaximumHoldDamageRadius, charge), damageStat * JujutsuConfig.RedDamage.Value * Mathf.Lerp(0.12f, HoldTickInterval, charge),
                RollCrit(), 0.15f, forceMultiplier: Mathf.Lerp(0.25f, 0.6f, charge), label: "Reversal Red");
        }

        private void UpdateControlledOrb()
        {
            if (inward)
            {
                aimDirection = GetAimRay().direction.normalized;
                orbPosition = characterBody.corePosition;
                DriveSwarmVisuals(OverchargeFraction);
                return;
            }

            float distanceSpeed = JujutsuConfig.RedControlSpeed.Value * 0.18f;
            // Only the authority holds a camera controller, so other peers scroll by 0.
            float scrollInput = cameraController?.ConsumeScrollInput() ?? 0f;
            Ray ray = GetAimRay();
            aimDirection = ray.direction.normalized;

            GojoOrbSync wire = characterBody.GetComponent<GojoOrbSync>();
            // NaN means no distance has been reported yet, and the local value is kept until one
            // is.
            if (!isAuthority && wire && !float.IsNaN(wire.ReportedDistance)) controlDistance = wire.ReportedDistance;
            orbPosition = GojoStateUtils.CalculateControlledOrbPosition(characterBody.corePosition, ray, ref controlDistance, scrollInput, distanceSpeed);

            // Brought up against a wall, the orb stops in front of it instead of at reach – the charge never
            // turns out to have been wasted, and the mark shows the bulb where it will actually bloom.
            if (DomainBarrier.WalledCount > 0)
            {
                // The view ray from the eye is pushed 1.15 m past the orb. A wall on that segment
                // holds the orb at the wall.
                Vector3 eye = DomainBarrier.Point(characterBody);
                Vector3 pressed = orbPosition + (orbPosition - eye).normalized * WallStandOff;
                if (DomainBarrier.FirstWall(eye, pressed, WallStandOff, out Vector3 held, out DomainRegistry.Room wall))
                    orbPosition = held;
            }

            // The unclamped distance is reported, and every peer applies the wall clamp itself.
            if (isAuthority && wire) wire.Report(controlDistance);

            if (orbVisual)
            {
                orbVisual.SetPosition(orbPosition);
                orbVisual.SetRadius(Mathf.Lerp(1.15f, 3.25f, OverchargeFraction));
            }
            DriveOrbVisuals(OverchargeFraction);
        }

        // === Inward (shield) variant ===
        // The orb is not in hand: it sits under Gojo and the held charge breaks out as red flares caught up
        // on him. On release the cluster loses the energy it carried and those flares become the high
        // velocity swarm, centred on the caster, in whichever direction he points.
        private GojoFlare[] swarmFlares;

        private void BuildSwarmVisuals()
        {
            int count = 6;
            swarmFlares = new GojoFlare[count];
            float life = 5f;
            for (int i = 0; i < count; i++)
                swarmFlares[i] = GojoFx.Flare("GojoRedSwarmHold" + i, orbPosition, GojoAssets.Red, life, 110f, GojoFxLook.Orb, solid: true);
            DriveSwarmVisuals(0f);
        }

        private void DriveSwarmVisuals(float charge)
        {
            if (swarmFlares == null) return;
            float size = Mathf.Lerp(0.85f, 1.5f, charge);
            float now = Time.time;
            for (int i = 0; i < swarmFlares.Length; i++)
            {
                GojoFlare flare = swarmFlares[i];
                if (flare == null) continue;
                // Each flare is placed by its index. The 0.13 s phase step per index keeps the six
                // from flickering in unison.
                flare.Place(orbPosition + RedSwarmController.HoldOffset(i, charge, now));
                flare.Set(size, JujutsuEase.FlickerScaled(now + i * 0.13f, 0.8f, 12f));
            }
        }

        private void DropSwarmVisuals()
        {
            if (swarmFlares == null) return;
            for (int i = 0; i < swarmFlares.Length; i++) swarmFlares[i]?.Dismiss();
            swarmFlares = null;
        }

        private void FinishInward()
        {
            // Set first so OnExit does not launch a second volley. Without a RedSwarmController
            // nothing launches, but the state still ends.
            volleyLaunched = true;
            DropSwarmVisuals();
            RedSwarmController swarm = characterBody.GetComponent<RedSwarmController>();
            if (swarm)
                swarm.Launch(characterBody.corePosition, GetAimRay().direction, damageStat * GojoChant.OutputScale(PaidChantTier, GojoChant.MaximumOutputBonus), RollCrit(), OverchargeFraction);
            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "Gesture, Additive")) PlayAnimation("Gesture, Additive", "FirePistol, Left");
        }

        public override void OnExit()
        {
            if (isAuthority && spokeCallout == false)
            {
                // No one present to speak to – a bare cutback in his own name would sound as if he was hearing
                // himself. A line the caster gets to finish stands; one that never stood is left unsaid.
                if (chant == null || chant.Reached == 0)
                {
                    spokeCallout = true;
                    GojoStateUtils.SpeakOrbCallout(characterBody, red: true);
                }
            }
            // Cut and not unwound – see GojoChant.Cut for how the reveal is left hearing nothing then.
            if (chant != null)
            {
                // Breaking costs only when the vow was paid but not yet sealed, and only the
                // authority charges it.
                chant.Cut(characterBody);
                // Broken rather than set down – see ChantLedger for what breaking costs and where it does
                // not reach.
                if (VowBound && VowSealed == false && isAuthority) GojoChant.Broke(characterBody, GojoTechnique.Red);
            }
            // A charge that ends without leaving his hand still goes off. Throw() and the inward FinishInward
            // both hand the cast over explicitly; this covers the windup simply running out.
            if (characterBody && characterBody.healthComponent != null && characterBody.healthComponent.alive)
            {
                if (inward)
                {
                    if (volleyLaunched == false) FinishInward();
                }
                else if (handedOver == false)
                {
                    ReversalRedFlightState.Burst(characterBody, gameObject, GetTeam(), orbPosition, aimDirection,
                        OverchargeFraction, PaidChantTier, RollCrit(), damageStat, isAuthority);
                }
            }
            chant = null;
            // Cleared only after any burst above has reported through it.
            GetComponent<GojoOrbSync>()?.Clear();
            if (cameraController) cameraController.EndControl();
            cameraController = null;
            if (orbVisual)
            {
                orbVisual.BurstAndDestroy(0.1f, 0.15f);
                orbVisual = null;
            }
            DropOrbVisuals();
            DropSwarmVisuals();
            base.OnExit();
        }

        /// <summary>
        /// Field order must match OnDeserialize exactly.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(orbPosition);
            writer.Write(aimDirection);
            writer.Write(controlDistance);
            writer.Write(overchargeEnergy);
            writer.Write(inward);
            writer.Write(chanting);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            orbPosition = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
            controlDistance = reader.ReadSingle();
            overchargeEnergy = reader.ReadSingle();
            inward = reader.ReadBoolean();
            // Marks the variant as set from the wire so OnEnter does not choose it again locally.
            inwardFromWire = true;
            chanting = reader.ReadBoolean();
            chantingFromWire = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
