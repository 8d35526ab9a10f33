/*
 * Runs the flight of a launched purple orb as a character state. On enter it fixes the direction,
 * builds the orb visuals and, on the server, damages the corridor between the body and the orb.
 * Each FixedUpdate moves the orb, damages a sphere around it on the server, and finishes the
 * flight when the orb hits world geometry or a domain wall, or when ProjectileLifetime runs out.
 * Finishing deals a wider, weaker blast and plays the detonation; after RecoveryDuration the
 * authority returns to the main state. The victims set is passed to every damage pass of one state
 * instance, and the serialized fields carry the launch to other peers.
 */
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States;

/// <summary>
/// IPurpleCastPose reads AnimationPhase and DrivesPose, so this state keeps steering the cast pose
/// for the first second of flight.
/// </summary>
public sealed class HollowPurpleProjectileState : BaseState, IPurpleCastPose
{
    /// <summary>
    /// Seconds of fixedAge after which FixedUpdate forces the orb to finish, even if it never hits
    /// anything.
    /// </summary>
    internal const float ProjectileLifetime = 3.4f;
    const float ProjectileSpeed = 58f;
    internal const float FullChargeDamageRadius = 5.5f;
    internal const float FullChargeFinalRadius = 24f;
    const float RecoveryDuration = 0.4f;
    internal const float PoseFollowThroughDuration = 1f;
    /// <summary>
    /// Horizontal recoil speeds for zero and full LaunchCharge, plus a fixed upward lift;
    /// ApplyLaunchRecoil blends between them.
    /// </summary>
    const float MinimumLaunchRecoil = 5f;
    const float MaximumLaunchRecoil = 11f;
    const float LaunchRecoilLift = 1.5f;

    /// <summary>
    /// Filled in by whoever sets up the state; OnEnter replaces a near-zero vector and normalizes
    /// it before any use.
    /// </summary>
    internal Vector3 Direction;
    internal Vector3 OrbPosition;
    internal float VisualRadius;
    internal float LaunchCharge;
    internal float LaunchPose;
    internal float ChantTier;
    internal bool IsCritical;
    /// <summary>
    /// Handed to FindEnemyHealth on every damage pass, including the corridor, flight and final
    /// blast.
    /// </summary>
    readonly HashSet<HealthComponent> victims = new();
    RuntimeOrbVisual orbVisual;
    GojoFlare orbFlare;
    GojoShape orbVoid;
    /// <summary>
    /// Point where the last wake streak ended; a new streak starts here.
    /// </summary>
    Vector3 wakeFrom;
    /// <summary>
    /// fixedAge at the moment of finishing, so recovery is measured from the blast and not from
    /// launch.
    /// </summary>
    float finishedAt;
    bool finished;

    const float LargestVisualRadius = 2.4f;

    /// <summary>
    /// Radius 2.4 gives 1.296, which is raised to 2.5. Radius 6 gives 3.24. FinalRadius works the
    /// same way: 2.4 gives 5.64, raised to 7, and 4 gives 9.4.
    /// </summary>
    internal float DamageRadius => Mathf.Max(2.5f, VisualRadius * 0.54f);
    internal float FinalRadius => Mathf.Max(7f, VisualRadius * 2.35f);

    const float WallStandOff = 0.3f;

    /// <summary>
    /// Starts at LaunchPose and climbs by 1 every 2.5 seconds, capped at 1. With LaunchPose 0.6 it
    /// reaches 1 after one second.
    /// </summary>
    public float AnimationPhase => Mathf.Clamp01(LaunchPose + fixedAge / 2.5f);

    // First second of the cast, so the release and the throw stay one motion.
    public bool DrivesPose => fixedAge < PoseFollowThroughDuration;

    public override void OnEnter()
    {
        base.OnEnter();
        // Paired with the Pop in OnExit, so every way out of the state releases it.
        RootedArmorController.Find(characterBody)?.Push();
        characterBody?.SetAimTimer(PoseFollowThroughDuration);
        // A near-zero direction would normalize to garbage, so the body's facing, or world
        // forward, stands in for it.
        if (Direction.sqrMagnitude < .01f)
            Direction = characterBody ? characterBody.transform.forward : Vector3.forward;
        Direction.Normalize();
        orbVisual = RuntimeVisuals.CreateOrb(OrbPosition, GojoAssets.Purple, VisualRadius, .85f,
            GojoTechniqueStyle.Purple, GojoEffectVisual.HeldLook(GojoTechniqueStyle.Purple));
        orbVisual?.TriggerPulse(.35f);
        // The corridor is hit only once, here; later damage comes from the moving sphere.
        if (NetworkServer.active) DamageLaunchCorridorServer();
        JujutsuSfxAssets.PlayHeavyWhoosh(OrbPosition, .92f);
        if (GojoAssets.PurpleSound != null)
            GojoAssets.PlayAttackSound(GojoAssets.PurpleSound, OrbPosition, 1f, 0f);
        else
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
        BuildFlightVisuals();
        ShowThrow();
        Plugin.Log?.LogInfo($"purple: launched charge={LaunchCharge:0.00} " +
            $"radius={VisualRadius:0.0}");

        // Through the feet and against the grain of flight, picking the flat
        // component so a vertical press does not become a launch.
        if (isAuthority)
        {
            // Kicks the aim downward by a random amount in the given ranges, only on the authority
            // that owns input.
            AddRecoil(-8f, -12f, -2.5f, 2.5f);
            ApplyLaunchRecoil();
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!finished)
        {
            // True when the orb was stopped this tick by level geometry or a domain wall.
            bool blocked = MoveProjectile();
            if (NetworkServer.active)
                DamageSphereServer(DamageRadius, 1f, 1f);
            if (blocked || fixedAge >= ProjectileLifetime)
                FinishProjectile();
        }

        // Only the authority changes state, and only after the recovery time has passed since the
        // finish.
        if (finished && fixedAge >= finishedAt + RecoveryDuration && isAuthority)
            outer.SetNextStateToMain();
    }

    void ApplyLaunchRecoil()
    {
        if (!characterMotor) return;

        // Recoil along the flat component of the flight and nothing across it.
        Vector3 horizontal = Vector3.ProjectOnPlane(Direction, Vector3.up);
        // A straight up or down cast has no flat component, so it gets no recoil at all.
        if (horizontal.sqrMagnitude < .01f) return;
        horizontal.Normalize();

        // Charge 0.5 gives 8, so velocity gains 8 against the flat flight direction and 1.5
        // upward. Charge is clamped, so overcharge never exceeds 11.
        float recoil = Mathf.Lerp(MinimumLaunchRecoil, MaximumLaunchRecoil,
            Mathf.Clamp01(LaunchCharge));
        characterMotor.velocity += -horizontal * recoil + Vector3.up * LaunchRecoilLift;
    }

    /// <summary>
    /// How fast the front actually travels. A bigger sphere reads as more
    /// mass, so the bigger it is the slower it comes, down to the base speed.
    /// </summary>
    float TravelSpeed
    {
        get
        {
            // Radius 2.4 gives ratio 1 and 58 speed. Radius 1.2 gives ratio 2, squared 4, clamped
            // to 2.6, so 150.8. Any radius above 2.4 gives a ratio below 1, which clamps to base
            // speed. Radii under 0.5 count as 0.5.
            float ratio = LargestVisualRadius / Mathf.Max(VisualRadius, .5f);
            return ProjectileSpeed * Mathf.Clamp(ratio * ratio, 1f, 2.6f)
                * GojoChant.PurpleSpeedScale(ChantTier);
        }
    }

    bool MoveProjectile()
    {
        float step = TravelSpeed * Time.fixedDeltaTime;
        Vector3 target = OrbPosition + Direction * step;
        // Only world-layer colliders stop the orb; triggers are ignored.
        bool hitWall = Physics.Linecast(OrbPosition, target, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        // Stop at a domain wall if it is closer than the level geometry.
        if (DomainBarrier.FirstWall(OrbPosition, hitWall ? hit.point : target,
            Mathf.Max(WallStandOff, VisualRadius), out Vector3 wall, out DomainRegistry.Room room))
        {
            // The wall test runs up to the geometry hit point, so a wall is only taken when it is
            // nearer than the level. The orb then stops exactly on the point that FirstWall
            // returns.
            OrbPosition = wall;
            hitWall = true;
            DomainBarrier.Touch(room, wall);
        }
        else OrbPosition = hitWall ? hit.point + hit.normal * .2f : target;

        if (orbVisual)
        {
            orbVisual.SetPosition(OrbPosition);
            orbVisual.SetRadius(VisualRadius);
        }
        DriveFlightVisuals();
        return hitWall;
    }

    // The mass: a dark envelope around the bright sphere.
    void BuildFlightVisuals()
    {
        // Only the starting size; DriveFlightVisuals resizes both shapes to the radius at once and
        // on every tick.
        float span = 4.4f;
        orbFlare = GojoFx.Flare("GojoPurpleOrbFlare", OrbPosition, GojoAssets.Purple, span, 55f, GojoFxLook.Orb);
        orbVoid = GojoFx.Dark("GojoPurpleOrbVoid", OrbPosition, Quaternion.identity,
            new Color(.03f, .01f, .06f, 1f), span, JujutsuFxTextures.Radial);
        GojoFx.Disc(orbVoid, GojoFx.Seed(OrbPosition));
        wakeFrom = OrbPosition;
        DriveFlightVisuals();
    }

    /// <summary>
    /// Runs from BuildFlightVisuals and from each MoveProjectile, keeping the flare and dark
    /// envelope on the orb and laying wake streaks behind it.
    /// </summary>
    void DriveFlightVisuals()
    {
        float tier = Mathf.Clamp01(ChantTier);
        orbFlare?.Place(OrbPosition);
        orbFlare?.Set(VisualRadius * Mathf.Lerp(2.9f, 3.6f, tier), JujutsuEase.FlickerScaled(Time.time, .82f, 7f));
        if (orbVoid != null && orbVoid.Alive)
        {
            GojoFx.FaceCamera(orbVoid, OrbPosition);
            orbVoid.Size(VisualRadius * Mathf.Lerp(1.05f, 1.35f, tier));
            orbVoid.Envelope(.95f);
        }

        // A wake streak is drawn only once the orb has moved far enough
        // from where the last one ended.
        float minimumDisplacement = Mathf.Max(1.5f, VisualRadius * 1.4f, TravelSpeed * Time.fixedDeltaTime * 3f);
        if ((OrbPosition - wakeFrom).sqrMagnitude < minimumDisplacement * minimumDisplacement)
            return;

        Vector3 from = wakeFrom;
        Vector3 to = OrbPosition;
        // Moved before the shape is created, so a failed shape still advances the wake and the
        // next streak does not cover the same stretch.
        wakeFrom = OrbPosition;
        GojoShape wake = GojoFx.Shape("GojoPurpleWake", from, Quaternion.identity,
            GojoAssets.Purple, JujutsuFxLayer.Body, .45f, JujutsuFxTextures.Streak);
        if (wake == null)
            return;
        float width = VisualRadius * Mathf.Lerp(1.6f, 2.2f, tier);
        // Over 0.45 seconds the ribbon narrows from full width to a tenth, then the shape is
        // dismissed.
        JujutsuFxSequence.Run(.45f)
            .While(t =>
            {
                GojoFx.Ribbon(wake, from, to, width * Mathf.Lerp(1f, .1f, JujutsuEase.OutCubic(t)), 0f, 8);
                wake.Envelope(JujutsuEase.Snap(t, .2f));
            })
            .Then(() => wake.Dismiss());
    }

    /// <summary>
    /// The throw itself: an energy corridor from the body to where the sphere
    /// left, opening wide and then fading.
    /// </summary>
    void ShowThrow()
    {
        CharacterBody body = characterBody;
        // Without a body, the origin falls back to the orb itself, which makes reach zero and
        // skips the throw.
        Vector3 origin = body ? body.corePosition : OrbPosition;
        Vector3 axis = OrbPosition - origin;
        float reach = axis.magnitude;
        // A corridor shorter than 0.2 would give an unstable LookRotation, so nothing is drawn.
        if (reach < .2f) return;

        Color colour = GojoAssets.Purple;
        int seed = GojoFx.Seed(origin);
        GojoShape corridor = GojoFx.Shape("GojoPurpleCorridor", origin,
            Quaternion.LookRotation(axis.normalized, GojoFx.Steady(axis.normalized)),
            colour, JujutsuFxLayer.Core, .42f);
        GojoFx.Cone(corridor, 26, seed);
        JujutsuFxSequence.Run(.42f)
            .While(t =>
            {
                if (corridor == null || !corridor.Alive) return;
                // Width grows from 0.4 to 1.4 times DamageRadius while the length stays at the
                // body-to-orb distance.
                corridor.Size(DamageRadius * Mathf.Lerp(.4f, 1.4f, JujutsuEase.OutQuint(t)), reach);
                corridor.Envelope(JujutsuEase.Snap(t, .16f) * .9f);
            })
            .Then(() => corridor?.Dismiss());
        // Shake strength follows the configured purple damage, not the charge.
        JujutsuFxShake.Directional(origin, axis.normalized, JujutsuFxScale.Weight(JujutsuConfig.PurpleDamage.Value));
        JujutsuFxHitStop.Hold(body, .05f, false);
        JujutsuMotes.Burst(OrbPosition, axis.normalized, colour, VisualRadius * 1.5f, JujutsuMoteKind.Spark, 20);
    }

    void FinishProjectile()
    {
        // Both FixedUpdate and OnExit call this, and the guard keeps the blast to one.
        if (finished)
            return;

        finished = true;
        finishedAt = fixedAge;
        if (NetworkServer.active)
            DamageSphereServer(FinalRadius, .35f, .35f);

        if (orbVisual)
        {
            orbVisual.BurstAndDestroy(FinalRadius, .32f);
            // Cleared so OnExit does not try to destroy an orb that is already bursting.
            orbVisual = null;
        }
        orbFlare?.Dismiss();
        orbVoid?.Dismiss();
        orbFlare = null;
        orbVoid = null;
        ShowDetonation();
        JujutsuSfxAssets.PlayHeavyWhoosh(OrbPosition, .72f);
        JujutsuFxShake.Detonation(OrbPosition, FinalRadius);
    }

    /// <summary>
    /// The detonation, shaped to the final radius.
    /// </summary>
    void ShowDetonation()
    {
        Color colour = GojoAssets.Purple;
        // Only the top of the charge range counts. LaunchCharge 0.64 or less maps to 0, 0.82 to
        // 0.5, and 1 to 1, giving power from 0.78 up to 1.
        float charge = Mathf.InverseLerp(.64f, 1f, Mathf.Clamp01(LaunchCharge));
        float power = Mathf.Clamp01(Mathf.Lerp(.78f, 1f, charge));
        // Everything below reads off the solved radius.
        float span = FinalRadius;
        float finalTier = Mathf.Clamp01(ChantTier);
        // Full charge and full chant give 1.3 × 1.3 = 1.69 seconds; zero of both gives 0.85.
        float lifetime = Mathf.Lerp(.85f, 1.3f, charge) * Mathf.Lerp(1f, 1.3f, finalTier);
        int seed = GojoFx.Seed(OrbPosition);
        int segments = GojoFx.Segments(span);

        // Settle the skirt just above the ground under the blast.
        JujutsuGroundField ground = GojoFx.Ground(OrbPosition, span);
        // With no ground found, the floor is the orb position and no skirt is built.
        Vector3 floor = ground != null ? ground.GroundUnder(OrbPosition, .12f) : OrbPosition;

        JujutsuImpact.Detonate(OrbPosition, colour, span, power, drawShapes: true, drawRing: true);
        if (ground != null)
            JujutsuImpact.Surface(floor, Vector3.up, span, transmit: false);

        // The expanding wall, the ground skirt and the contracting hole.
        GojoShape wall = GojoFx.Shape("GojoPurpleBlastWall", OrbPosition,
            Quaternion.LookRotation(Direction, GojoFx.Steady(Direction)), colour, JujutsuFxLayer.Core, lifetime);
        GojoFx.Cone(wall, 40, seed + 3);
        GojoShape skirt = ground != null
            ? GojoFx.Shape("GojoPurpleBlastSkirt", floor, Quaternion.identity, colour, JujutsuFxLayer.Body, lifetime)
            : null;
        GojoShape hole = GojoFx.Dark("GojoPurpleBlastVoid", OrbPosition, Quaternion.identity,
            new Color(.04f, .01f, .08f, 1f), lifetime * .6f, JujutsuFxTextures.Radial);
        GojoFx.Disc(hole, seed + 21);
        // Grows the wall, spreads the ground ring outward while it thins, and shrinks the dark
        // hole to 8% of its size, all driven by one progress value.
        void wave(float t)
        {
            if (wall != null && wall.Alive)
            {
                wall.Size(span * Mathf.Lerp(0.3f, 1.05f, JujutsuEase.OutQuint(t)),
                    span * Mathf.Lerp(.4f, 2.2f, JujutsuEase.OutExpo(t)));
                wall.Envelope(JujutsuEase.Snap(t, .14f));
            }
            if (skirt != null && skirt.Alive)
            {
                GojoFx.Ring(skirt, span * 1.2f * JujutsuEase.OutExpo(t),
                    span * Mathf.Lerp(0.3f, .05f, JujutsuEase.OutCubic(t)), segments, seed + 9, ground, floor.y);
                skirt.Envelope(JujutsuEase.Snap(t, .1f));
            }
            if (hole != null && hole.Alive)
            {
                GojoFx.FaceCamera(hole, OrbPosition);
                // The hole is capped at 9 across, however large the blast.
                hole.Size(Mathf.Min(span * .5f, 9f) * Mathf.Lerp(1f, .08f, JujutsuEase.InQuad(t)));
                hole.Envelope(1f - JujutsuEase.OutCubic(t));
            }
        }
        // Called once at zero, so the shapes have their starting size before the sequence first
        // ticks.
        wave(0f);
        JujutsuFxSequence.Run(lifetime)
            .While(wave)
            .At(.3f, () =>
            {
                JujutsuMotes.Burst(floor, Vector3.up, colour, span * .7f, JujutsuMoteKind.Dust, 0);
                JujutsuMotes.Burst(OrbPosition, Vector3.up, colour, span * .6f, JujutsuMoteKind.Smoke, 0);
            })
            .At(.55f, () => JujutsuMotes.Burst(OrbPosition, Vector3.up, colour, span * .5f, JujutsuMoteKind.Ember, 26))
            .Then(() =>
            {
                wall?.Dismiss();
                skirt?.Dismiss();
                hole?.Dismiss();
            });

        // Mass landing hard: a held beat and a flash, not a camera lurch. The flash
        // thins with distance, so the climactic cast keeps its size without putting the
        // whole screen white.
        JujutsuFxHitStop.Hold(characterBody, .09f, false);
        // Nearness is measured against twice the blast span, and the flash is skipped when it is
        // almost zero. At full charge, full chant and nearness 1, alpha is 0.5.
        float nearness = JujutsuFxScreen.Nearness(OrbPosition, span * 2f);
        if (nearness > .02f)
            JujutsuFxScreen.Flash(new Color(.82f, .68f, 1f, Mathf.Lerp(0f, .5f, charge)
                * Mathf.Lerp(.75f, 1f, finalTier) * nearness), 0.3f);
    }

    void DamageLaunchCorridorServer()
    {
        // Damages enemies along the line from the body's core to the orb's launch point, at the
        // flight DamageRadius and full damage and proc.
        ApplyToColliders(
            GojoDamageUtility.OverlapEnemiesBetween(characterBody.corePosition, OrbPosition, DamageRadius),
            1f, 1f);
    }

    void DamageSphereServer(float radius, float damageMultiplier, float procCoefficient)
    {
        Collider[] colliders = GojoDamageUtility.OverlapEnemies(OrbPosition, radius);
        ApplyToColliders(colliders, damageMultiplier, procCoefficient);
    }

    void ApplyToColliders(Collider[] colliders, float damageMultiplier, float procCoefficient)
    {
        TeamIndex team = GetTeam();

        // Every target in one pass takes the same amount. Base damage is scaled by config, charge,
        // chant output and the pass multiplier, for example 0.35 for the final blast.
        float damage = damageStat
            * JujutsuConfig.PurpleDamage.Value
            * GetChargeDamageMultiplier()
            * GojoChant.OutputScale(ChantTier, GojoChant.PurpleOutputBonus)
            * damageMultiplier;

        int reached = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            // Colliders that resolve to no enemy health component are skipped and do not count as
            // reached.
            HealthComponent health = GojoDamageUtility.FindEnemyHealth(colliders[i], team, victims);
            if (!health)
                continue;

            // Knockback pushes along the flight direction with a fixed strength of 3500.
            GojoDamageUtility.ApplyDamage(
                gameObject,
                health,
                damage,
                Direction * 3500f,
                IsCritical,
                procCoefficient,
                DamageTypeCombo.GenericSpecial,
                DamageColorIndex.Luminous,
                GojoAssets.Purple);
            reached++;
        }

        // Passes both the collider count and the number actually damaged for the pass.
        GojoDamageUtility.ReportSilentPass("Hollow Purple", colliders.Length, reached, damage, OrbPosition);
    }

    float GetChargeDamageMultiplier()
    {
        // Charge at or below 0.64 gives 1×. With a configured 2× and charge 0.82, the result is
        // 1.5×. The Max keeps a config below 1 from lowering damage.
        float charge = Mathf.InverseLerp(.64f, 1f, LaunchCharge);
        return Mathf.Lerp(1f, Mathf.Max(1f, JujutsuConfig.PurpleChargedDamageMultiplier.Value), charge);
    }

    public override void OnExit()
    {
        RootedArmorController.Find(characterBody)?.Pop();
        // A technique that cuts the flight short bursts the orb where it is, as Red does.
        if (!finished && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
            FinishProjectile();
        // Reached with a live orb only when FinishProjectile did not run, for example when the
        // caster is dead.
        if (orbVisual)
        {
            Destroy(orbVisual.gameObject);
            orbVisual = null;
        }
        orbFlare?.Dismiss();
        orbVoid?.Dismiss();
        orbFlare = null;
        orbVoid = null;
        base.OnExit();
    }

    /// <summary>
    /// The write order must match OnDeserialize field for field.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(OrbPosition);
        writer.Write(Direction);
        writer.Write(VisualRadius);
        writer.Write(LaunchCharge);
        writer.Write(ChantTier);
        writer.Write(IsCritical);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        OrbPosition = reader.ReadVector3();
        Direction = reader.ReadVector3();
        VisualRadius = reader.ReadSingle();
        LaunchCharge = reader.ReadSingle();
        ChantTier = reader.ReadSingle();
        IsCritical = reader.ReadBoolean();
    }

    // The throw is over the moment it launches, so early input buffers into
    // the next technique instead of waiting out the orb's travel.
    public override InterruptPriority GetMinimumInterruptPriority()
        => fixedAge < PoseFollowThroughDuration ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
}
