/*
 * Runs a held skill: while the key is held, an orb follows the aim ray at a distance the scroll
 * wheel can change, and its overcharge grows. On the server, every hold tick damages enemies
 * within a reach that grows with that overcharge, and each physics step it pulls the enemies hit
 * on the last tick toward the orb. The cast ends on release, at the time cap, when starved of
 * voice, or when the vow seals. Its place, strength, crit, overcharge, orbit flag and paid chant
 * share then go to the BlueFieldController. With a chant, the authority pays for each spoken line
 * and reports counts and distance through GojoOrbSync, which other copies read. OnSerialize and
 * OnDeserialize carry the starting values so remote copies skip their own stance and chant checks.
 */
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States;

/// <summary>The blue: a dark pulling bite that grows continuously while charging.</summary>
public sealed class LapseBlueState : BaseSkillState
{
    /// <summary>
    /// Earliest time the field can fire: a release, a seal or a starved chant before 0.35 s still
    /// waits until then. It is also the span over which AnimationPhase rises.
    /// </summary>
    internal const float MinimumControlDuration = 0.35f;
    /// <summary>
    /// Passed to InvestOrbOvercharge as the rate factor for how fast held time becomes overcharge
    /// energy.
    /// </summary>
    private const float ChargeRateScale = 0.6666667f;
    /// <summary>
    /// Hard cap: at 5.25 s the field fires whether or not the key is held. The 6.25 s aim timer and
    /// visual lifetime both outlast it.
    /// </summary>
    private const float MaximumControlDuration = 5.25f;
    /// <summary>
    /// Reach is lerped from 7 to 12 by the overcharge fraction. For example, a fraction of 0.5
    /// gives 9.5, and the pull keeps bodies out to 1.1 times that.
    /// </summary>
    private const float BaseHoldEffectRadius = 7f;
    private const float MaximumHoldEffectRadius = 12f;
    /// <summary>
    /// Damage, pulse and dust all run on this 0.3 s tick, not on every physics step.
    /// </summary>
    private const float HoldTickInterval = 0.3f;
    /// <summary>
    /// Handed to JujutsuPull.Hold each step for every caught body.
    /// </summary>
    private const float HeldPullBite = 0.55f;
    /// <summary>
    /// Length of the force vector passed with each tick's damage.
    /// </summary>
    private const float PullMark = 2f;

    /// <summary>
    /// Passed to FindEnemyHealth and cleared each tick, so one health component is hit at most once
    /// per tick even with several colliders.
    /// </summary>
    private readonly HashSet<HealthComponent> victims = new();
    /// <summary>
    /// Rebuilt each damage tick from the bodies hit. Between ticks HoldCaught keeps pulling them
    /// and drops the dead or out of reach.
    /// </summary>
    private readonly List<CharacterBody> caught = new(16);
    private RuntimeOrbVisual orbVisual;
    private GojoFlare orbFlare;
    private GojoShape orbWell, orbThread;
    private int orbSeed;
    private Vector3 orbPosition;
    private Vector3 aimDirection;
    private float controlDistance;
    private GojoOrbCameraController cameraController;
    private float holdTickStopwatch;
    private int holdTicks;
    private float overchargeEnergy;
    private bool activated;
    private bool spokeCallout;
    // Whether this charge was cast under the vow.
    private bool chanting;
    /// <summary>
    /// Set by OnDeserialize so OnEnter keeps the replicated chanting value instead of deciding
    /// again.
    /// </summary>
    private bool chantingFromWire;
    private GojoChant chant;
    // How many spoken lines this cast has charged its strength for.
    private int chantLinesPaid;
    // The pool ran dry part-way round, with the spell still in the air.
    private bool chantRanDry;
    // Whether the cast began with too little voice left to carry a line.
    private bool chantStarved;

    // The mouth has been matted over for this cast. Shown once, the moment it is sealed.
    private bool sealShown;

    /// <summary>
    /// Whether the stance was engaged at entry. It is passed to the field on activation.
    /// </summary>
    private bool orbit;
    private bool orbitFromWire;

    /// <summary>
    /// Rises from 0 to 1 over the first 0.35 s. For example, fixedAge 0.175 gives 0.5.
    /// </summary>
    internal float AnimationPhase => Mathf.Clamp01(fixedAge / MinimumControlDuration);

    private float OverchargeFraction => GojoStateUtils.GetOrbOverchargeFraction(overchargeEnergy);

    /// <summary>
    /// Zero when there is no chant, which scales the visuals back to their plain look.
    /// </summary>
    private float ChantTier => chant != null ? chant.Tier(fixedAge) : 0f;

    // Whether the mouth has been matted over.
    private bool VowSealed => chant != null && chant.IsSealed(fixedAge);

    /// <summary>
    /// Bound but not yet sealed at exit counts as a broken vow in OnExit.
    /// </summary>
    private bool VowBound => chant != null && chant.IsBound(fixedAge);

    /// <summary>The part of the chant this use's own fuel actually paid for.</summary>
    private float PaidChantTier
    {
        get
        {
            // A missing or empty chant pays nothing, which also keeps the division below off a
            // zero length.
            if (chant == null || chant.Length <= 0)
            {
                return 0f;
            }
            // Non-authority copies read the count the authority reported.
            var sync = base.characterBody ? base.characterBody.GetComponent<GojoOrbSync>() : null;
            // Non-authority copies use the reported count, since only the authority pays for
            // lines.
            var paid = base.isAuthority || !sync ? chantLinesPaid : sync.ReportedChantLines;
            // Capped by the spoken tier. For example, 2 of 4 lines paid with a tier of 0.75 gives
            // 0.5.
            return Mathf.Min(ChantTier, (float)paid / chant.Length);
        }
    }

    public override void OnEnter()
    {
        base.OnEnter();
        base.characterBody.SetAimTimer(6.25f);
        // Replicated copies already have orbit from the wire.
        if (!orbitFromWire)
        {
            orbit = JujutsuStance.IsEngaged(gameObject);
        }
        if (!chantingFromWire)
        {
            chanting = GojoChant.WillChant(base.characterBody, GojoTechnique.Blue, base.isAuthority);
            // Only the authority checks affordability. A starved cast ends as soon as the minimum
            // time has passed.
            chantStarved = base.isAuthority && !GojoChant.CanAffordLine(base.characterBody, GojoTechnique.Blue);
        }
        if (chanting)
        {
            chant = GojoChant.Orb(false);
        }
        var aimRay = base.GetAimRay();
        aimDirection = aimRay.direction.normalized;
        // The orb starts 2 units ahead of the body's core. UpdateControlledOrb then moves the
        // distance.
        controlDistance = 2f;
        orbPosition = base.characterBody.corePosition + aimDirection * controlDistance;
        if (base.isAuthority)
        {
            cameraController = base.characterBody.GetComponent<GojoOrbCameraController>();
            // Only the controlling client takes over the camera and scroll input.
            cameraController?.BeginControl();
        }
        // The visual is made on every copy, so all players see the orb.
        orbVisual = RuntimeVisuals.CreateOrb(orbPosition, GojoAssets.Blue, 1.2f, 0.55f, GojoTechniqueStyle.Blue, GojoEffectVisual.HeldLook(GojoTechniqueStyle.Blue));
        BuildOrbVisuals();
        // Not every model's animator has this layer.
        if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "Gesture, Additive"))
        {
            PlayAnimation("Gesture, Additive", "FirePistol, Right");
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!activated)
        {
            var sideSkills = base.characterBody.GetComponent<GojoSideSkillController>();
            // Non-authority copies always count as held, so on their own they fire only at the
            // time cap or in OnExit.
            var isHeld = !base.isAuthority || (sideSkills && sideSkills.BlueHeld);
            if (base.isAuthority && !spokeCallout)
            {
                spokeCallout = GojoStateUtils.TrySpeakOrbCallout(
                    base.characterBody,
                    false,
                    isHeld,
                    fixedAge,
                    chant);
            }
            // Creates the chant if chanting became true after OnEnter ran.
            if (chanting && chant == null)
            {
                chant = GojoChant.Orb(false);
            }
            if (chant != null)
            {
                if (base.isAuthority && !chantRanDry)
                {
                    // Pays for every line now due, catching up if several came due in one step.
                    var due = chant.LinesDueBy(fixedAge);
                    while (chantLinesPaid < due)
                    {
                        // A failed charge stops the chant at the lines already paid, so the unpaid
                        // lines never add to PaidChantTier.
                        if (!GojoChant.ChargeForLine(base.characterBody, 0.625f, GojoChant.OrbLines))
                        {
                            // The voice is gone: the chant stops here and the charge carries on unvowed.
                            chant.StopAfter(chantLinesPaid);
                            chantRanDry = true;
                            break;
                        }
                        chantLinesPaid++;
                        base.characterBody.GetComponent<GojoOrbSync>()?.ReportChantLines(chantLinesPaid);
                    }
                }
                chant.Advance(base.characterBody, orbPosition, fixedAge);
            }
            if (isHeld)
            {
                // Energy only grows while held, so a release freezes OverchargeFraction for the
                // field.
                overchargeEnergy = GojoStateUtils.InvestOrbOvercharge(base.characterBody, fixedAge, overchargeEnergy, ChargeRateScale);
            }
            if (!sealShown && VowSealed)
            {
                // The mouth has been matted over: say so once.
                sealShown = true;
                // The seal flare's size matches the orb's current radius, from 1.2 to 3.5.
                GojoChant.ShowVowSealed(orbPosition, GojoAssets.Blue, Mathf.Lerp(1.2f, 3.5f, OverchargeFraction));
            }
            UpdateControlledOrb();
            UpdateHoldEffect();
            if (NetworkServer.active)
            {
                HoldCaught();
            }
            // Fires at the cap, or after the minimum time once released, starved or sealed.
            // Starved and sealed count only on the authority.
            if (fixedAge >= MaximumControlDuration
                || (fixedAge >= MinimumControlDuration
                    && (!isHeld || (base.isAuthority && (chantStarved || VowSealed)))))
            {
                ActivateField();
            }
        }

        // On the authority the state hands back to main in the same step it activates.
        if (activated && base.isAuthority)
        {
            outer.SetNextStateToMain();
        }
    }

    private void UpdateHoldEffect()
    {
        holdTickStopwatch += Time.fixedDeltaTime;
        if (holdTickStopwatch < HoldTickInterval)
        {
            return;
        }
        // Subtracting keeps the leftover time. For example, 0.32 s leaves 0.02 s toward the next
        // tick.
        holdTickStopwatch -= HoldTickInterval;
        if (orbVisual)
        {
            orbVisual.TriggerPulse(0.18f);
        }
        holdTicks++;

        var reach = Mathf.Lerp(BaseHoldEffectRadius, MaximumHoldEffectRadius, OverchargeFraction);
        // Dust every third tick, so once per 0.9 s.
        const int dustEvery = 3; // only every 0.9s
        if (holdTicks % dustEvery == 0)
        {
            // The dust starts three quarters of the reach out and is thrown back toward the orb.
            var goal = orbPosition + GojoFx.Axis(aimDirection, Vector3.forward) * (reach * 0.75f);
            JujutsuMotes.Burst(goal, (orbPosition - goal).normalized, GojoAssets.Blue, reach * 0.4f, JujutsuMoteKind.Dust);
        }

        // Damage and pull are replicated, so only the server resolves them.
        if (NetworkServer.active)
        {
            DamageAndPullWhileControlledServer();
        }
    }

    private void BuildOrbVisuals()
    {
        // Longer than the 5.25 s cap, so the shapes last until DropOrbVisuals removes them.
        var life = 6.25f;
        orbSeed = GojoFx.Seed(orbPosition);
        orbFlare = GojoFx.Flare("GojoBlueOrbFlare", orbPosition, GojoAssets.Blue, life, -85f, GojoFxLook.OrbPale, false);
        orbWell = GojoFx.Dark("GojoBlueOrbWell", orbPosition, Quaternion.identity, new Color(0.01f, 0.03f, 0.1f, 1f), life, JujutsuFxTextures.Radial);
        GojoFx.Disc(orbWell, orbSeed + 3);
        orbThread = GojoFx.Shape("GojoBlueOrbThread", orbPosition, Quaternion.identity, GojoAssets.Blue, JujutsuFxLayer.Body, life, JujutsuFxTextures.Streak);
        // Sets the starting look at zero charge before the first update.
        DriveOrbVisuals(0f);
    }

    private void DriveOrbVisuals(float charge)
    {
        // Radius 1.2 to 3.5 and reach 7 to 12 follow charge. The chant tier swells the flare and
        // well a little more.
        var radius = Mathf.Lerp(1.2f, 3.5f, charge);
        var reach = Mathf.Lerp(BaseHoldEffectRadius, MaximumHoldEffectRadius, charge);
        var now = Time.time;
        var tier = ChantTier;
        orbFlare?.Place(orbPosition);
        orbFlare?.Set(radius * Mathf.Lerp(2.2f, 2.75f, tier), JujutsuEase.FlickerScaled(now, 0.78f, 10f));
        if (orbWell != null && orbWell.Alive)
        {
            GojoFx.FaceCamera(orbWell, orbPosition);
            orbWell.Size(radius * Mathf.Lerp(1.1f, 1.35f, tier));
            orbWell.Envelope(Mathf.Lerp(0.55f, 0.95f, charge) * Mathf.Lerp(1f, 1.1f, tier));
        }

        if (orbThread != null && orbThread.Alive)
        {
            // The beat changes nine times a second. Each beat index gives a new direction, and the
            // thread streaks from 0.8 of reach into the orb within that beat.
            var beat = Mathf.Floor(now * 9f);
            var angle = beat * 2.399963f;
            var height = Mathf.Sin(beat * 1.61803f) * 0.6f;
            var direction = new Vector3(Mathf.Cos(angle), height, Mathf.Sin(angle)).normalized;
            var progress = JujutsuEase.OutCubic(Mathf.Repeat(now * 9f, 1f));
            var start = orbPosition + direction * (reach * 0.8f);
            var end = Vector3.Lerp(start, orbPosition, progress);
            GojoFx.Ribbon(orbThread, start, end, radius * 0.3f, 0f, 8);
            // The thread fades as it reaches the orb.
            orbThread.Envelope((1f - progress) * 0.85f);
        }
    }

    private void DropOrbVisuals()
    {
        orbFlare?.Dismiss();
        orbWell?.Dismiss();
        orbThread?.Dismiss();
        // Cleared so a second call from OnExit after ActivateField dismisses nothing twice.
        orbFlare = null; orbWell = null; orbThread = null;
    }

    private void DamageAndPullWhileControlledServer()
    {
        victims.Clear();
        caught.Clear();
        var reach = Mathf.Lerp(BaseHoldEffectRadius, MaximumHoldEffectRadius, OverchargeFraction);
        var overlapping = GojoDamageUtility.OverlapEnemies(orbPosition, reach);
        var team = GetTeam();
        var crit = RollCrit();
        // For example, damageStat 10 and a config value of 2 give 10 × 2 × 0.45 = 9 at no
        // overcharge, and 22.5 at full.
        var damage = damageStat * JujutsuConfig.BlueDamagePerTick.Value * 0.45f * Mathf.Lerp(1f, 2.5f, OverchargeFraction);
        for (var index = 0; index < overlapping.Length; index++)
        {
            var health = GojoDamageUtility.FindEnemyHealth(overlapping[index], team, victims);
            if (!health)
            {
                continue;
            }
            caught.Add(health.body);
            // Points from the body to the orb, so the force drags enemies inward.
            var along = orbPosition - health.body.corePosition;
            GojoDamageUtility.ApplyDamage(gameObject, health, damage, GojoFx.Axis(along, Vector3.up) * PullMark, crit, 0.1f, DamageTypeCombo.GenericSecondary, DamageColorIndex.Default, GojoAssets.Blue);
        }
    }

    // The pull, held for as long as the orb is held.
    private void HoldCaught()
    {
        // The 10% slack lets a body hit at the edge stay held through small drift.
        var reach = Mathf.Lerp(BaseHoldEffectRadius, MaximumHoldEffectRadius, OverchargeFraction) * 1.1f;
        // Iterates backward so RemoveAt does not skip entries.
        for (var index = caught.Count - 1; index >= 0; index--)
        {
            var body = caught[index];
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                caught.RemoveAt(index);
                continue;
            }
            var offset = body.corePosition - orbPosition;
            if (offset.sqrMagnitude > reach * reach)
            {
                // Drifted out of reach: the pull ends there.
                caught.RemoveAt(index);
                continue;
            }
            JujutsuPull.Hold(body, orbPosition, OverchargeFraction, HeldPullBite, Time.fixedDeltaTime, default, 2.2f, 3.2f, false);
        }
    }

    private void UpdateControlledOrb()
    {
        // Scroll input is only taken on the authority, since only it has a camera controller.
        var stepSpeed = JujutsuConfig.BlueControlSpeed.Value * 0.18f;
        var scrollInput = cameraController?.ConsumeScrollInput() ?? 0f;
        var aimRay = base.GetAimRay();
        aimDirection = aimRay.direction.normalized;
        var sync = base.characterBody.GetComponent<GojoOrbSync>();
        // A NaN distance means nothing has been reported yet, so the local value is kept.
        if (!base.isAuthority && sync && !float.IsNaN(sync.ReportedDistance))
        {
            controlDistance = sync.ReportedDistance;
        }

        // Passes controlDistance by ref, so the helper can change the stored distance as well as
        // return the position.
        orbPosition = GojoStateUtils.CalculateControlledOrbPosition(base.characterBody.corePosition, aimRay, ref controlDistance, scrollInput, stepSpeed);
        if (DomainBarrier.WalledCount > 0)
        {
            var ownerPoint = DomainBarrier.Point(base.characterBody);
            const float standOff = 1.2f;
            // With domain walls up, the orb is stopped 1.2 units short of the first wall between
            // the owner and the orb.
            if (DomainBarrier.FirstWall(ownerPoint, orbPosition + (orbPosition - ownerPoint).normalized * standOff, standOff, out var standing, out _))
            {
                orbPosition = standing;
            }
        }
        if (base.isAuthority && sync)
        {
            // Publishes the distance after clamping so other copies place the orb the same way.
            sync.Report(controlDistance);
        }
        if (orbVisual)
        {
            orbVisual.SetPosition(orbPosition);
            orbVisual.SetRadius(Mathf.Lerp(1.2f, 3.5f, OverchargeFraction));
        }
        DriveOrbVisuals(OverchargeFraction);
    }

    private void ActivateField()
    {
        // Set first so OnExit will not call this again.
        activated = true;
        base.characterBody?.GetComponent<GojoOrbSync>()?.ReportResolved("Lapse Blue", controlDistance, base.isAuthority);
        JujutsuSfxAssets.PlayHeavyWhoosh(orbPosition, 0.68f);
        var fieldController = base.characterBody.GetComponent<BlueFieldController>();
        // Only the paid share of the chant raises the field's strength.
        var strength = damageStat * GojoChant.OutputScale(PaidChantTier, GojoChant.MaximumOutputBonus);
        if (fieldController)
        {
            fieldController.Activate(orbPosition, strength, RollCrit(), OverchargeFraction, orbit, PaidChantTier);
        }
        ShowPlacement();
        if (orbVisual)
        {
            // Removed at once here. The burst in OnExit is only for exits that skipped this.
            Destroy(orbVisual.gameObject);
            orbVisual = null;
        }
        DropOrbVisuals();
    }

    private void ShowPlacement()
    {
        var colour = GojoAssets.Blue;
        var charge = OverchargeFraction;
        // The placement effect is sized to the current reach and lasts 0.5 to 0.8 s with charge.
        var span = Mathf.Lerp(BaseHoldEffectRadius, MaximumHoldEffectRadius, charge);
        var duration = Mathf.Lerp(0.5f, 0.8f, charge);
        var seed = GojoFx.Seed(orbPosition);
        var segments = GojoFx.Segments(span);
        var ground = GojoFx.Ground(orbPosition, span);
        // Without ground the floor falls back to the orb and no skirt ring is made.
        var floor = ground != null ? ground.GroundUnder(orbPosition, 0.1f) : orbPosition;
        var landing = GojoFx.Flare("GojoBluePlaceFlare", orbPosition, colour, duration, -110f, GojoFxLook.Soft, false);
        var closing = GojoFx.Shape("GojoBluePlaceRing", orbPosition, Quaternion.identity, colour, JujutsuFxLayer.Core, duration);
        var skirt = ground != null ? GojoFx.Shape("GojoBluePlaceSkirt", floor, Quaternion.identity, colour, JujutsuFxLayer.Body, duration) : null;

        JujutsuFxSequence.Run(duration).While(t =>
        {
            // The ring closes from 1.5 to 0.25 of the reach, with an elastic settle in the second
            // half.
            var shut = JujutsuEase.OutQuint(t);
            var held = JujutsuEase.OutElastic(JujutsuEase.Window(t, 0.45f, 1f), 2f);
            GojoFx.FaceCamera(closing, orbPosition);
            GojoFx.Ring(closing, span * Mathf.Lerp(1.5f, 0.25f, shut) * Mathf.Lerp(1f, 0.9f, held), span * Mathf.Lerp(0.2f, 0.05f, shut), segments, seed);
            closing?.Envelope(JujutsuEase.Snap(t, 0.3f));
            if (skirt != null && skirt.Alive)
            {
                GojoFx.Ring(skirt, span * Mathf.Lerp(1.35f, 0.3f, shut), span * 0.14f, segments, seed + 17, ground, floor.y);
                skirt.Envelope(JujutsuEase.Snap(t, 0.25f) * 0.75f);
            }
            landing?.Set(span * Mathf.Lerp(0.12f, 0.4f, shut), JujutsuEase.Spike(t, 0.5f));
        }).At(0.5f, () =>
        {
            JujutsuFxShake.Tier(orbPosition, 0.35f + charge * 0.2f);
            JujutsuFxLights.Borrow(orbPosition, Color.Lerp(colour, Color.white, 0.4f), Mathf.Lerp(5f, 10f, charge), Mathf.Clamp(span * 2f, 6f, 30f), 0.12f);
            JujutsuMotes.Burst(floor, Vector3.up, colour, span * 0.6f, JujutsuMoteKind.Dust);
        }).Then(() => { landing?.Dismiss(); closing?.Dismiss(); skirt?.Dismiss(); });
    }

    public override void OnExit()
    {
        // A cast that spoke no line still gets its callout once.
        if (base.isAuthority && !spokeCallout && (chant == null || chant.Reached == 0))
        {
            spokeCallout = true;
            GojoStateUtils.SpeakOrbCallout(base.characterBody, false);
        }
        // Stops any line still playing.
        chant?.Cut(base.characterBody);
        // A vow bound but never sealed is broken.
        if (VowBound && !VowSealed && base.isAuthority)
        {
            GojoChant.Broke(base.characterBody, GojoTechnique.Blue);
        }
        // A live owner leaving early still places the field. A dead owner does not.
        if (!activated && base.characterBody && base.characterBody.healthComponent && base.characterBody.healthComponent.alive)
        {
            ActivateField();
        }
        chant = null;
        // Only the server pulls, so only it lets go.
        if (NetworkServer.active)
        {
            // Whatever is still held when the orb goes is let go.
            for (var index = 0; index < caught.Count; index++)
            {
                JujutsuPull.LetGo(caught[index], false);
            }
        }
        caught.Clear();
        // Resets the shared report so the next cast does not read stale distance or line counts.
        base.characterBody?.GetComponent<GojoOrbSync>()?.Clear();
        cameraController?.EndControl();
        cameraController = null;
        if (orbVisual)
        {
            orbVisual.BurstAndDestroy(0.1f, 0.15f);
            orbVisual = null;
        }
        DropOrbVisuals();
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(orbPosition);
        writer.Write(aimDirection);
        writer.Write(controlDistance);
        writer.Write(overchargeEnergy);
        writer.Write(orbit);
        writer.Write(chanting);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        orbPosition = reader.ReadVector3();
        aimDirection = reader.ReadVector3();
        controlDistance = reader.ReadSingle();
        overchargeEnergy = reader.ReadSingle();
        orbit = reader.ReadBoolean();
        // Marks both flags as replicated so OnEnter does not replace them.
        orbitFromWire = true;
        chanting = reader.ReadBoolean();
        chantingFromWire = true;
    }

    /// <summary>
    /// Only skills of PrioritySkill or higher can cut the charge short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
