using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // Hold to charge; let go to release. Running past the hold ceiling, or
    // being unable to afford the chant, releases it rather than cancelling it.
    //
    // Two source orbs start at the hands and arc to the merge point, trailing
    // coloured threads. At 62% of the charge they merge into a single sphere.
    public sealed class HollowPurpleState : BaseSkillState, IPurpleCastPose
    {
        internal const float MinimumChargeDuration = 1.6f;
        internal const float MaximumChargeDuration = 2.5f;
        internal const float MinimumChargeFraction = 0.64f;
        private const float MergeChargeFraction = 0.62f;

        // Distance from the caster's core to the orb's near edge, along the shot.
        private const float OrbStandoff = 1.9f;
        private RuntimeOrbVisual orbVisual;
        private RuntimeOrbVisual redVisual;
        private RuntimeOrbVisual blueVisual;
        // The gathering at the shot origin: two coloured cores that fuse into a
        // single purple one at the merge, and the threads and dark body together
        // with them. Built in OnEnter, released by OnExit.
        private GojoFlare redSource;
        private GojoFlare blueSource;
        private GojoFlare purpleCore;
        private GojoShape redThread;
        private GojoShape blueThread;
        private GojoShape voidCore;
        private ParticleSystem gatherMotes;
        private System.Int32 gatherSeed;

        // Where the orb is: the merge point, tracked every frame until launch.
        private Vector3 orbPosition;
        private Vector3 direction;
        private Single visualRadius;
        private Boolean launched;

        private GojoChant chant;
        private Boolean chanting;
        private System.Int32 chantLinesShown;
        private System.Int32 chantLinesPaid;
        private Boolean chantRanDry;
        private Boolean chantStarved;
        private Single chantAge;

        // Share of the cooldown still owed by the earliest possible release.
        internal const float EarliestReleaseOwes = 0.33f;

        // Charge progress against MaximumChargeDuration, clamped to 1.
        public Single AnimationPhase
        {
            get
            {
                return Mathf.Clamp01(fixedAge / MaximumChargeDuration);
            }
        }

        // True until the shot launches, so the cast pose is held.
        public Boolean DrivesPose
        {
            get
            {
                return !launched;
            }
        }

        private Single ChantTier
        {
            get
            {
                if (chant == null)
                {
                    return 0f;
                }

                // Capped by the lines actually paid for, so cutting a chant
                // short never buys its largest form.
                return Mathf.Min(chant.Tier(chantAge), chant.Length > 0
                    ? (Single)chantLinesPaid / chant.Length
                    : 0f);
            }
        }

        // The chant lengthens this ceiling.
        private Single HoldCeiling
        {
            get
            {
                return chanting ? GojoChant.PurpleHoldCeiling : MaximumChargeDuration;
            }
        }

        internal Boolean ChargeExpired
        {
            get
            {
                if (chant == null)
                {
                    return fixedAge >= HoldCeiling;
                }

                // Against the chant's own clock, which only runs while the
                // button is held.
                return chantAge >= HoldCeiling;
            }
        }

        public override void OnEnter()
        {
            // Whether the chant runs depends on isAuthority, which the base state sets.
            base.OnEnter();

            chanting = GojoChant.WillChant(characterBody, GojoTechnique.Purple, isAuthority);
            // Decided once, on entry. A caster who could not afford the first line launches as
            // soon as MinimumChargeDuration passes.
            chantStarved = isAuthority && !GojoChant.CanAffordLine(characterBody, GojoTechnique.Purple);

            characterBody.SetAimTimer(9.700001f);
            RootedArmorController.Find(characterBody)?.Push();

            BuildGatherVisuals();
            // The sources start at the hands on the first frame, before FixedUpdate runs.
            UpdateChargeVisuals(0f);

            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "Gesture, Additive"))
            {
                PlayAnimation("Gesture, Additive", "FirePistol, Left");
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Launch has already called SetNextState. Returning here keeps a later tick from
            // launching a second projectile.
            if (launched)
            {
                return;
            }

            // Charge is measured against MaximumChargeDuration, not HoldCeiling. Holding past 2.5
            // s under a longer chant ceiling adds no charge, only chant time.
            Single charge = Mathf.Clamp01(fixedAge / MaximumChargeDuration);
            UpdateChargeVisuals(charge);

            // Every client updates the charge visuals, but only the authority reads input, pays
            // for lines and launches.
            if (!isAuthority)
            {
                return;
            }

            Boolean buttonHeld = inputBank != null && inputBank.skill4.down;

            DriveChant(buttonHeld);

            // Before MinimumChargeDuration, letting go does not release; the charge carries on
            // until 1.6 s. After that, a release, a starved chant or a sealed chant launches.
            // ChargeExpired launches at any time.
            if (ChargeExpired || (fixedAge >= MinimumChargeDuration
                    && (!buttonHeld || chantStarved || (chant != null && chant.IsSealed(chantAge)))))
            {
                Launch(charge);
            }
        }

        // The chant's clock runs only while the button is held. Lines are only
        // counted if the caster can pay for them: one that cannot be afforded
        // ends the chant rather than arriving free.
        private void DriveChant(Boolean buttonHeld)
        {
            if (buttonHeld)
            {
                chantAge += Time.fixedDeltaTime;
            }

            // The chant object is created only once the held-button clock passes PurpleFirstLine.
            // Until then ChantTier is 0 and ChargeExpired uses fixedAge.
            if (chanting && chant == null && chantAge >= GojoChant.PurpleFirstLine)
            {
                chant = GojoChant.Purple();
            }

            if (chant == null)
            {
                return;
            }

            if (!chantRanDry)
            {
                System.Int32 due = chant.LinesDueBy(chantAge);

                // Several lines can fall due in one tick, and each is paid for in turn. Once one
                // fails, chantRanDry stops all later attempts, so the chant never resumes after a
                // missed payment.
                while (chantLinesPaid < due)
                {
                    if (!GojoChant.ChargeForLine(characterBody, 0.8f, GojoChant.PurpleLines))
                    {
                        // The chant is stopped at the paid count, so chant.Reached and IsSealed
                        // cannot go beyond what was bought.
                        chant.StopAfter(chantLinesPaid);
                        chantRanDry = true;

                        Plugin.Log?.LogInfo(
                            $"purple: chant stopped paid={chantLinesPaid} "
                            + $"lines={GojoChant.PurpleLines} "
                            + "reason=cannot_pay_next");
                        break;
                    }

                    chantLinesPaid++;
                }
            }

            chant.Advance(characterBody, orbPosition, chantAge);

            // Fires once per increase, for the highest line reached. Lines passed within the same
            // tick share a single surge.
            if (chant.Reached > chantLinesShown)
            {
                chantLinesShown = chant.Reached;
                ShowChantLine(chantLinesShown);
            }
        }

        private void Launch(Single charge)
        {
            launched = true;

            Ray aimRay = GetAimRay();
            direction = aimRay.direction.normalized;

            // The projectile is never smaller than 1.4, even when released with the held orb still
            // near 0.75.
            Single projectileRadius = Mathf.Max(1.4f, visualRadius);
            RefundCooldown(this.activatorSkillSlot, charge);

            // Same offset as the merge point in CalculateChargeAnchors, minus its small upward
            // lift, so the shot starts where the orb was held.
            Vector3 releaseOrigin = characterBody.corePosition
                + (direction * (OrbStandoff + projectileRadius));

            outer.SetNextState(new HollowPurpleProjectileState
            {
                Direction = direction,
                OrbPosition = releaseOrigin,
                VisualRadius = projectileRadius,
                LaunchCharge = charge,
                LaunchPose = AnimationPhase,

                // The tier the chant reached while charging.
                ChantTier = ChantTier,

                // Decided once, on the client that owns this state.
                IsCritical = RollCrit()
            });
        }

        // Runs the slot's recharge forward by the share of the cooldown the
        // release does not owe: a full charge owes all of it, a release at
        // MinimumChargeFraction or earlier only EarliestReleaseOwes of it.
        internal static void RefundCooldown(GenericSkill slot, Single charge)
        {
            if (slot == null)
            {
                return;
            }

            // MinimumChargeDuration / MaximumChargeDuration is 1.6 / 2.5 = 0.64, which equals
            // MinimumChargeFraction. So the earliest release allowed by the timer lands at
            // refundable 0. At charge 0.82, refundable is (0.82 - 0.64) / 0.36 = 0.5.
            Single refundable = Mathf.InverseLerp(MinimumChargeFraction, 1f, Mathf.Clamp01(charge));
            // This is the share of the cooldown the release owes, not the share returned. At
            // charge 0.82 it is Lerp(0.33, 1, 0.5) = 0.665.
            Single refund = Mathf.Lerp(EarliestReleaseOwes, 1f, refundable);
            // The recharge is run forward by the share not owed. At charge 0.82 that is 0.335 of
            // finalRechargeInterval. At charge 0.64 or lower it is 0.67. At full charge it is 0,
            // so RunRecharge is skipped.
            Single toRecharge = slot.finalRechargeInterval * (1f - refund);

            if (toRecharge > 0f)
            {
                slot.RunRecharge(toRecharge);
            }
        }

        // Before the merge the two source orbs travel from the hands to the
        // merge point; after it the single orb grows with the charge.
        private void UpdateChargeVisuals(Single charge)
        {
            Single sizeScale = GojoChant.PurpleSizeScale(ChantTier);

            // After the merge the radius grows from 0.75 to 10.2 times the chant size scale. At
            // charge 0.81 that is 5.475 times the scale. Before the merge, the merge point is
            // placed for a 0.75 orb.
            Single targetOrbRadius = charge < MergeChargeFraction
                ? 0.75f
                : Mathf.Lerp(0.75f, 10.2f, Mathf.InverseLerp(MergeChargeFraction, 1f, charge))
                    * sizeScale;

            CalculateChargeAnchors(targetOrbRadius, out Vector3 redHand, out Vector3 blueHand,
                out Vector3 mergePoint, out Vector3 effectUp);

            if (charge < MergeChargeFraction)
            {
                // Created lazily on the first pre-merge tick. Charge only rises with fixedAge, so
                // they are not rebuilt after MergeSources destroys them.
                if (!redVisual)
                {
                    redVisual = RuntimeVisuals.CreateOrb(
                        redHand,
                        GojoAssets.Red,
                        radius: 0.38f,
                        trailTime: 0f,
                        style: GojoTechniqueStyle.Red,
                        look: GojoEffectVisual.HeldLook(GojoTechniqueStyle.Red));
                }
                if (!blueVisual)
                {
                    blueVisual = RuntimeVisuals.CreateOrb(
                        blueHand,
                        GojoAssets.Blue,
                        radius: 0.38f,
                        trailTime: 0f,
                        style: GojoTechniqueStyle.Blue,
                        look: GojoEffectVisual.HeldLook(GojoTechniqueStyle.Blue));
                }

                // The sources stay at the hands until charge 0.18 (0.45 s) and meet at 0.62 (1.55
                // s), easing in and out.
                Single mergeProgress = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.18f, MergeChargeFraction, charge));

                // Sin is zero at both ends, so each orb starts exactly at its hand and arrives
                // exactly at the merge point. The arc peaks at 0.3 halfway, red bowing up and blue
                // down.
                Single arcSwing = Mathf.Sin(mergeProgress * Mathf.PI) * 0.3f;
                Vector3 redOrbPosition = Vector3.Lerp(redHand, mergePoint, mergeProgress)
                    + effectUp * arcSwing;
                Vector3 blueOrbPosition = Vector3.Lerp(blueHand, mergePoint, mergeProgress)
                    - effectUp * arcSwing;

                Single sourceRadius = Mathf.Lerp(0.38f, 0.82f, mergeProgress);
                if (redVisual)
                {
                    redVisual.SetPosition(redOrbPosition);
                    redVisual.SetRadius(sourceRadius);
                }
                if (blueVisual)
                {
                    blueVisual.SetPosition(blueOrbPosition);
                    blueVisual.SetRadius(sourceRadius);
                }

                orbPosition = mergePoint;
                visualRadius = Mathf.Lerp(0.75f, 2.4f, mergeProgress);

                DriveSources(redOrbPosition, blueOrbPosition, mergePoint, sourceRadius, mergeProgress);
                DriveGathering(charge, mergePoint, visualRadius);
                return;
            }

            // Called every tick after the merge. It does its work only once, because the source
            // orbs are gone and orbVisual then exists.
            MergeSources(mergePoint);

            visualRadius = targetOrbRadius;
            orbPosition = mergePoint;
            if (orbVisual)
            {
                orbVisual.SetPosition(orbPosition);
                orbVisual.SetRadius(visualRadius);
                orbVisual.TriggerPulse(0.12f);
            }

            HideSources();
            DriveGathering(charge, mergePoint, visualRadius);
        }

        // The two source flares and the threads that tie them to the merge
        // point. Each flare flickers on its own clock; visual only.
        private void DriveSources(Vector3 redAt, Vector3 blueAt, Vector3 mergePoint, Single sourceRadius, Single mergeProgress)
        {
            Single convergence = JujutsuEase.InQuad(mergeProgress);
            Single t = Time.time;

            redSource?.Place(redAt);
            redSource?.Set(sourceRadius * Mathf.Lerp(2.4f, 3.6f, convergence),
                Mathf.Lerp(0.35f, 1f, convergence) * JujutsuEase.FlickerScaled(t, 0.78f, 13f));

            blueSource?.Place(blueAt);
            blueSource?.Set(sourceRadius * Mathf.Lerp(2.4f, 3.6f, convergence),
                Mathf.Lerp(0.35f, 1f, convergence) * JujutsuEase.FlickerScaled(t + 3.1f, 0.78f, 11f));

            Single threadWidth = sourceRadius * Mathf.Lerp(0.5f, 1.5f, convergence);

            // The threads bow to opposite sides and straighten as the sources
            // converge.
            Single tautness = sourceRadius * Mathf.Lerp(1.6f, 0.2f, convergence);
            GojoFx.Ribbon(redThread, redAt, mergePoint, threadWidth, tautness, 12);
            redThread?.Envelope(convergence * 0.9f);

            GojoFx.Ribbon(blueThread, blueAt, mergePoint, threadWidth, -tautness, 12);
            blueThread?.Envelope(convergence * 0.9f);
        }

        private void HideSources()
        {
            // The flares stay alive at an invisible size; they are dismissed only in
            // DropGatherVisuals.
            redSource?.Set(0.0001f, 0f);
            blueSource?.Set(0.0001f, 0f);
            redThread?.Envelope(0f);
            blueThread?.Envelope(0f);
        }

        // The purple core and the dark body at the merge point, which only show
        // once the sources have merged. The actual projectile spawns at
        // release, not here.
        private void DriveGathering(Single charge, Vector3 mergePoint, Single sphereRadius)
        {
            if (!characterBody)
            {
                return;
            }

            if (purpleCore != null)
            {
                purpleCore.Place(mergePoint);
                // Zero until the merge, full brightness by charge 0.87.
                purpleCore.Set(sphereRadius * 2.6f, Mathf.Clamp01(charge - MergeChargeFraction) * 4f);
            }

            if (voidCore != null && voidCore.Alive)
            {
                Single chantScale = ChantTier;
                GojoFx.FaceCamera(voidCore, mergePoint);
                voidCore.Size(Mathf.Min(sphereRadius * (1.1f + chantScale * 0.35f), 7f));
                // Fades in over charge 0.62 to 0.82. The size is capped at 7 whatever the chant
                // tier.
                voidCore.Envelope(Mathf.Clamp01((charge - MergeChargeFraction) * 5f)
                    * Mathf.Lerp(0.82f, 0.95f, chantScale));
            }
        }

        private void BuildGatherVisuals()
        {
            CharacterBody body = characterBody;
            if (!body)
            {
                return;
            }

            Single life = 6.8f;
            gatherSeed = GojoFx.Seed(body.corePosition);

            redSource = GojoFx.Flare("GojoPurpleRedSource", body.corePosition, GojoAssets.Red, life, 120f, GojoFxLook.Orb, false);
            blueSource = GojoFx.Flare("GojoPurpleBlueSource", body.corePosition, GojoAssets.Blue, life, -120f, GojoFxLook.OrbPale, false);
            purpleCore = GojoFx.Flare("GojoPurpleCore", body.corePosition, GojoAssets.Purple, life, 65f, GojoFxLook.Orb, false);
            purpleCore?.Set(0.0001f, 0f);

            redThread = GojoFx.Shape("GojoPurpleRedThread", body.corePosition,
                Quaternion.identity, GojoAssets.Red, JujutsuFxLayer.Core, life,
                JujutsuFxTextures.Streak);
            blueThread = GojoFx.Shape("GojoPurpleBlueThread", body.corePosition,
                Quaternion.identity, GojoAssets.Blue, JujutsuFxLayer.Core, life,
                JujutsuFxTextures.Streak);

            voidCore = GojoFx.Dark("GojoPurpleVoid", body.corePosition, Quaternion.identity,
                new Color(0.03f, 0.01f, 0.06f, 1f), life, JujutsuFxTextures.Radial);
            if (voidCore != null)
            {
                GojoFx.Disc(voidCore, gatherSeed + 5);
                voidCore.Envelope(0f);
            }

            gatherMotes = JujutsuMotes.Attach(body.transform, GojoAssets.Purple,
                JujutsuFxScale.Of(body, 1.8f), JujutsuMoteKind.Ember);
        }

        // Dissolved on any exit, charged out or not, for the same reason
        // DestroySourceOrbs is called there: a cast that falls out of this state
        // before the merge must not leave a gathering point running.
        private void DropGatherVisuals()
        {
            redSource?.Dismiss();
            blueSource?.Dismiss();
            purpleCore?.Dismiss();
            redThread?.Dismiss();
            blueThread?.Dismiss();
            voidCore?.Dismiss();

            // The fields are nulled so that a second call does nothing.
            redSource = null;
            blueSource = null;
            purpleCore = null;
            redThread = null;
            blueThread = null;
            voidCore = null;
            JujutsuMotes.Stop(gatherMotes);
            gatherMotes = null;
        }

        private void CalculateChargeAnchors(Single radius, out Vector3 redHand, out Vector3 blueHand,
            out Vector3 mergePoint, out Vector3 effectUp)
        {
            Ray aimRay = GetAimRay();
            // This also refreshes the direction field each tick, so the charge follows the aim
            // until launch.
            direction = aimRay.direction.normalized;

            // When aiming straight up or down, the cross with world up collapses, so the body's
            // right is used instead.
            Vector3 right = Vector3.Cross(Vector3.up, direction);
            if (right.sqrMagnitude < 0.001f)
            {
                right = characterBody.transform.right;
            }

            right.Normalize();
            effectUp = Vector3.Cross(direction, right).normalized;

            // The hands sit either side of the core, a little forward; the
            // merge point sits along the aim, beyond the orb's radius.
            Vector3 castOrigin = characterBody.corePosition;
            redHand = castOrigin + (right * 0.85f) + (effectUp * 0.1f) + (direction * 1.15f);
            blueHand = castOrigin - (right * 0.85f) + (effectUp * 0.1f) + (direction * 1.15f);
            mergePoint = castOrigin + (direction * (OrbStandoff + radius)) + (effectUp * 0.12f);
        }

        private void MergeSources(Vector3 mergePoint)
        {
            DestroySourceOrbs();

            if (!orbVisual)
            {
                // A quiet whoosh the instant the two source orbs meet.
                JujutsuSfxAssets.PlayHeavyWhoosh(mergePoint, 0.34f);

                orbVisual = RuntimeVisuals.CreateOrb(
                    mergePoint,
                    GojoAssets.Purple,
                    radius: 0.75f,
                    trailTime: 0.85f,
                    style: GojoTechniqueStyle.Purple,
                    look: GojoEffectVisual.HeldLook(GojoTechniqueStyle.Purple));
                orbVisual?.TriggerPulse(0.35f);

                ShowMerge(mergePoint);
                Plugin.Log?.LogInfo(
                    "purple: sources merged "
                    + $"age={fixedAge:0.00}");
            }
        }

        // The ring that closes on the fusion point, with a flare, a shake, a
        // brief hit stop, a light and two bursts of motes. Runs once, from
        // MergeSources.
        private void ShowMerge(Vector3 mergePoint)
        {
            Color colour = GojoAssets.Purple;
            Single span = JujutsuFxScale.Of(characterBody, 3.4f);
            System.Int32 seed = GojoFx.Seed(mergePoint);

            GojoShape closing = GojoFx.Shape(
                "GojoPurpleMergeRing", mergePoint, Quaternion.identity, colour,
                JujutsuFxLayer.Body, 0.55f);
            GojoFlare kiss = GojoFx.Flare(
                "GojoPurpleMergeFlare", mergePoint, colour, 0.55f, 90f,
                GojoFxLook.Soft, solid: false);

            Action<Single> whileClosing = t =>
            {
                if (closing != null && closing.Alive)
                {
                    // Drawing together, then the relief of having joined.
                    Single drawIn = JujutsuEase.OutQuint(JujutsuEase.Window(t, 0f, 0.45f));
                    Single settle = JujutsuEase.OutElastic(
                        JujutsuEase.Window(t, 0.45f, 1f), rings: 2.5f);

                    // The ring closes from 1.6 to 0.22 of span over the first 45%, then settles to
                    // 85% of that.
                    Single diameter = span * Mathf.Lerp(1.6f, 0.22f, drawIn)
                        * Mathf.Lerp(1f, 0.85f, settle);

                    GojoFx.FaceCamera(closing, mergePoint);
                    GojoFx.Ring(closing, diameter, span * 0.14f, segments: 52,
                        seed: seed, ground: null, centreY: 0f);
                    closing.Envelope(JujutsuEase.Snap(t, 0.4f));
                }

                kiss?.Set(span * Mathf.Lerp(0.2f, 0.75f, JujutsuEase.OutQuint(t)),
                    JujutsuEase.Spike(t, 0.42f));
            };

            // Drawn once now, so the ring and flare show on the merge frame before the sequence
            // first ticks.
            whileClosing(0f);

            JujutsuFxSequence.Run(0.55f)
                .While(whileClosing)
                .At(0.45f, () =>
                {
                    // Timed at 0.45, the moment the ring finishes closing.
                    JujutsuFxShake.Tier(mergePoint, 0.55f);
                    JujutsuFxHitStop.Hold(characterBody, 0.06f, false);
                    JujutsuFxLights.Borrow(mergePoint,
                        Color.Lerp(colour, Color.white, 0.5f), 9f, span * 4f, 0.14f);
                    JujutsuMotes.Burst(mergePoint, Vector3.up, colour, span * 0.7f,
                        JujutsuMoteKind.Spark, 22);
                })
                .At(0.7f, () =>
                {
                    JujutsuMotes.Burst(mergePoint, Vector3.up, colour, span * 0.8f,
                        JujutsuMoteKind.Ember, 14);
                })
                .Then(() =>
                {
                    closing?.Dismiss();
                    kiss?.Dismiss();
                });
        }

        private void DestroySourceOrbs()
        {
            if (redVisual)
            {
                Destroy(redVisual.gameObject);
                redVisual = null;
            }

            if (blueVisual)
            {
                Destroy(blueVisual.gameObject);
                blueVisual = null;
            }
        }

        // The surge that marks a line reaching the caster. The bright light and
        // the gathering motes both grow with how many lines have been reached.
        private void ShowChantLine(System.Int32 line)
        {
            if (chant == null || !characterBody)
            {
                return;
            }

            // A chant with no lines shows the weakest surge rather than dividing by zero.
            Single progress = chant.Length > 0 ? Mathf.Clamp01((Single)line / chant.Length) : 0f;
            Color colour = GojoAssets.Purple;
            Color flash = Color.Lerp(colour, Color.white, 0.35f);

            JujutsuFxLights.Borrow(orbPosition, flash,
                Mathf.Lerp(3f, 7f, progress), Mathf.Lerp(6f, 14f, progress), 0.12f);

            JujutsuMotes.Burst(orbPosition, Vector3.up, colour,
                JujutsuFxScale.Of(characterBody, Mathf.Lerp(1.2f, 2.2f, progress)),
                JujutsuMoteKind.Ember, Mathf.RoundToInt(Mathf.Lerp(6f, 14f, progress)));
        }

        // Called on both a release and an interrupt: cuts the chant, and a
        // bound broken before its seal is reported.
        private void ResolveChant()
        {
            if (chant == null)
            {
                return;
            }

            chant.Cut(characterBody);

            // A broken bound is reported only from the authority, so it is counted once.
            if (chant.IsBound(chantAge) && !chant.IsSealed(chantAge) && isAuthority)
            {
                GojoChant.Broke(characterBody, GojoTechnique.Purple);
            }

            // Cleared so that any later call does nothing.
            chant = null;
        }

        public override void OnExit()
        {
            // The chant is resolved while its clock and the body are still valid.
            ResolveChant();
            // Balances the Push in OnEnter; this runs on every exit, including interrupts.
            RootedArmorController.Find(characterBody)?.Pop();
            DestroySourceOrbs();
            DropGatherVisuals();
            // The held orb is never passed on. The projectile state receives only its position and
            // radius.
            if (orbVisual)
            {
                Destroy(orbVisual.gameObject);
                orbVisual = null;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only states at PrioritySkill or higher can cut the charge; in that case OnExit still
            // cleans up and resolves the chant.
            return InterruptPriority.PrioritySkill;
        }
    }
}
