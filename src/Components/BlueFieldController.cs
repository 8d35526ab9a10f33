/*
 * Runs a lingering sphere that damages and holds enemies, either fixed at a point or carried in a
 * circle around its body. Activate clears any earlier field, derives radius, damage multiplier and
 * orbit offset from the charge, then builds the visuals. Each FixedUpdate moves and redraws the
 * sphere. On the server it also damages everything inside at a fixed tick and pulls caught bodies
 * toward the centre. The authoritative copy pays cursed energy every step, and the field ends by
 * collapsing, by running dry and lingering, or by being consumed into Hollow Purple.
 * BlueFieldEndMessage carries those endings between host and clients.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class BlueFieldController : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the field collapses on its own; DriveFieldVisuals also fades the sphere
        /// over the last 1.2 of these.
        /// </summary>
        internal const float FieldDuration = 8f;
        /// <summary>
        /// Charged per fixed step as DrainPerSecond * fixedDeltaTime, so at a 0.02s step each step
        /// asks for 0.3.
        /// </summary>
        internal const float DrainPerSecond = 15f;
        /// <summary>
        /// Damage coefficient for the collapse burst, scaled by damageMultiplier and then by the
        /// owner's damage stat in Burst.
        /// </summary>
        internal const float CollapseDamage = 20f;
        internal const float HollowPurpleDamage = 20f;
        /// <summary>
        /// Hollow Purple's burst radius as a multiple of the field radius, so a 7.5m field becomes
        /// a 30m sphere.
        /// </summary>
        internal const float HollowPurpleRadiusScale = 4f;
        private const float MinimumFieldRadius = 7.5f;
        /// <summary>
        /// Charge lerps the radius between the minimum and this value before the chant scale;
        /// charge 0.5 gives 18.25m.
        /// </summary>
        internal const float MaximumFieldRadius = 29f;
        /// <summary>
        /// Seconds between damage ticks, about 6.7 ticks per second.
        /// </summary>
        private const float TickInterval = 0.15f;
        /// <summary>
        /// An orbiting field turns 150 degrees per second around the caster, a full lap in 2.4s.
        /// </summary>
        private const float OrbitDegreesPerSecond = 150f;
        /// <summary>
        /// An orbiting field is shrunk to 65% of its normal radius, so a full charge gives 29 *
        /// 0.65 = 18.85m.
        /// </summary>
        internal const float OrbitFieldScale = 0.65f;
        /// <summary>
        /// Bounds on the orbit distance from the caster's core; a 2m touch is pushed out to 4m and
        /// a 20m touch pulled in to 16m.
        /// </summary>
        internal const float MinimumOrbitRadius = 4f;
        internal const float MaximumOrbitRadius = 16f;
        /// <summary>
        /// Distance the field is kept short of a domain wall, also added past the field when
        /// probing for one.
        /// </summary>
        internal const float WallStandOff = 1.2f;

        /// <summary>
        /// Passed to FindEnemyHealth during every overlap scan and cleared at the start of each
        /// scan, so one scan's bookkeeping never carries into the next.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        /// <summary>
        /// Burst collects every victim here before dealing any damage, so one crit roll can serve
        /// them all.
        /// </summary>
        private readonly List<HealthComponent> burstCaught = new List<HealthComponent>();
        /// <summary>
        /// Bodies currently held by the field. DamageInside adds them, while HoldInside and
        /// ReleaseCatch remove them; the 32 is only the starting capacity.
        /// </summary>
        private readonly List<CharacterBody> caught = new List<CharacterBody>(32);
        private CharacterBody body;
        private RuntimeOrbVisual fieldVisual;
        private GojoFlare fieldFlare;
        private GojoShape fieldWell;
        private GojoShape fieldEdge;
        private ParticleSystem fieldMotes;
        private JujutsuGroundField fieldGround;
        /// <summary>
        /// Derived from the field's starting position; fixed offsets are added to it to vary each
        /// shape's pattern.
        /// </summary>
        private int fieldSeed;
        private Vector3 fieldPosition;
        private float damageStat;
        private float fieldRadius;
        private float damageMultiplier;
        /// <summary>
        /// Overcharge clamped to 0..1; it drives radius, damage multiplier and hold strength.
        /// </summary>
        private float charge;
        /// <summary>
        /// The orb's drawn radius, 30% of the field radius; the damage sphere itself uses
        /// fieldRadius.
        /// </summary>
        private float visualRadius;
        private float age;
        /// <summary>
        /// Starts at TickInterval so the first step after activation deals a tick at once.
        /// </summary>
        private float tickStopwatch;
        private bool active;
        /// <summary>
        /// Static, so the diagnostic crit line is logged once for all controllers, not once per
        /// field.
        /// </summary>
        private static bool reportedTickCrit;
        private bool orbiting;
        private Vector3 orbitOffset;
        /// <summary>
        /// Field movement per second, handed to JujutsuPull.Hold so held bodies travel with an
        /// orbiting sphere.
        /// </summary>
        private Vector3 fieldVelocity;

        /// <summary>
        /// How long a spent field lingers before collapsing, so the moment it runs dry is seen as a
        /// failure rather than as the end of a technique that simply ran its course.
        /// </summary>
        internal const float SpentGrace = 2f;
        /// <summary>
        /// Set once energy runs out; while set the field only animates until SpentGrace elapses.
        /// </summary>
        private bool spent;
        private float spentFor;

        /// <summary>
        /// The sign flips the force built from the centre-to-target direction, so a collapse shoves
        /// the opposite way to Hollow Purple.
        /// </summary>
        private const float CollapseShove = -650f;
        private const float HollowPurpleShove = 1800f;
        /// <summary>
        /// Multiplier on the per-tick force toward the centre, far smaller than either burst's
        /// shove.
        /// </summary>
        private const float PullMark = 2f;

        /// <summary>
        /// Must run before any BlueFieldEndMessage is sent or received, since delivery depends on
        /// the registration.
        /// </summary>
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<BlueFieldEndMessage>();
        }

        private void Awake()
        {
            // May be null when no CharacterBody sits on the object; most paths test body before
            // using it.
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// When any domain walls exist, casts from the caster's point toward the field. If a wall
        /// lies in between, the field is moved to the point FirstWall reports, so the sphere cannot
        /// sit on the far side of a barrier.
        /// </summary>
        private void KeepOnCasterSide()
        {
            if (!body || DomainBarrier.WalledCount == 0)
            {
                return;
            }
            Vector3 from = DomainBarrier.Point(body);
            // The probe runs WallStandOff past the field centre along the caster-to-field
            // direction, so a wall just beyond the centre still counts.
            if (DomainBarrier.FirstWall(from, fieldPosition + (fieldPosition - from).normalized * WallStandOff,
                    WallStandOff, out Vector3 held, out _))
            {
                fieldPosition = held;
            }
        }

        /// <summary>
        /// Starts a new field. With overchargeFraction 1.4, charge clamps to 1, giving a 29m radius
        /// times the chant scale and a 2.5x damage multiplier. With orbit set the radius drops to
        /// 65% and the position becomes core plus the clamped offset.
        /// </summary>
        internal void Activate(Vector3 position, float ownerDamageStat, bool isCrit, float overchargeFraction,
            bool orbit = false, float chantTier = 0f)
        {
            // Tears down any field already running, without a burst, so its visuals and held
            // bodies are released before the new state is written.
            StopField(false);
            charge = Mathf.Clamp01(overchargeFraction);
            fieldPosition = position;
            damageStat = ownerDamageStat;
            fieldRadius = Mathf.Lerp(MinimumFieldRadius, MaximumFieldRadius, charge)
                * GojoChant.OrbSizeScale(chantTier);
            // Orbiting needs a body to circle, so without one the field stays fixed at position.
            orbiting = orbit && body;
            if (orbiting)
            {
                // Keep the offset the caster touched it at, so the sphere appears under the caster's
                // hand rather than snapping behind them, and carry the field with the caster instead.
                Vector3 offset = Vector3.ProjectOnPlane(position - body.corePosition, Vector3.up);
                // A touch point within 0.1m horizontally of the core has no usable direction, so
                // the caster's facing is used instead.
                if (offset.sqrMagnitude < 0.01f)
                {
                    offset = body.transform.forward;
                }
                orbitOffset = offset.normalized * Mathf.Clamp(offset.magnitude, MinimumOrbitRadius, MaximumOrbitRadius);
                fieldRadius *= OrbitFieldScale;
                fieldPosition = body.corePosition + orbitOffset;
            }
            KeepOnCasterSide();
            // Charge 0 gives 1x and charge 0.5 gives 1.75x; this scales both the per-tick damage
            // and the collapse burst.
            damageMultiplier = Mathf.Lerp(1f, 2.5f, charge);
            caught.Clear();
            visualRadius = fieldRadius * 0.30f;
            age = 0f;
            tickStopwatch = TickInterval;
            spent = false;
            spentFor = 0f;
            active = true;
            // The orb is created first; BuildFieldVisuals then adds the well, edge, flare and
            // motes around it.
            fieldVisual = RuntimeVisuals.CreateOrb(
                fieldPosition,
                GojoAssets.Blue,
                visualRadius,
                0f,
                GojoTechniqueStyle.Blue,
                GojoEffectVisual.HeldLook(GojoTechniqueStyle.Blue));
            BuildFieldVisuals();
        }

        // A near-black radial well rather than an energy bloom, ringed by an edge and a few fading motes.
        private void BuildFieldVisuals()
        {
            // Creation size only; DriveFieldVisuals resizes the shapes every step.
            float span = 11f;
            fieldSeed = GojoFx.Seed(fieldPosition);
            // An orbiting field travels with the caster, so it gets no fixed ground.
            fieldGround = orbiting ? null : GojoFx.Ground(fieldPosition, fieldRadius);
            fieldFlare = GojoFx.Flare("GojoBlueFieldFlare", fieldPosition, GojoAssets.Blue, span,
                -60f, GojoFxLook.OrbPale, false);
            fieldWell = GojoFx.Dark("GojoBlueFieldWell", fieldPosition, Quaternion.identity,
                new Color(0.010f, 0.030f, 0.110f), span, JujutsuFxTextures.Radial);
            GojoFx.Disc(fieldWell, fieldSeed + 3);
            fieldEdge = GojoFx.Shape("GojoBlueFieldEdge", fieldPosition, Quaternion.identity,
                GojoAssets.Blue, JujutsuFxLayer.Haze, span, null);
            // Motes follow the caster's transform rather than the field centre, and are skipped
            // when there is no body.
            fieldMotes = body
                ? JujutsuMotes.Attach(body.transform, GojoAssets.Blue, fieldRadius * 0.35f, JujutsuMoteKind.Ember)
                : null;
            // Run once now so the shapes are sized and placed before the first FixedUpdate.
            DriveFieldVisuals();
        }

        private void DriveFieldVisuals()
        {
            float t = Time.time;
            // The field fades out over its last moments rather than snapping off.
            float swell = Mathf.Clamp01((FieldDuration - age) / 1.2f);
            fieldFlare?.Place(fieldPosition);
            fieldFlare?.Set(visualRadius * 3.2f, JujutsuEase.FlickerScaled(t, 0.75f, FieldDuration)
                * swell);
            // Capped, so a charged field's well stays vivid rather than opaque.
            float wellCap = Mathf.Min(visualRadius * 1.6f, 5f);
            if (fieldWell != null && fieldWell.Alive)
            {
                GojoFx.FaceCamera(fieldWell, fieldPosition);
                fieldWell.Size(wellCap);
                fieldWell.Envelope(0.80f * swell);
            }
            if (fieldEdge != null && fieldEdge.Alive)
            {
                // A fixed field's ring sits on the ground below it; an orbiting field has no
                // ground and rings its own centre.
                Vector3 rim = fieldGround != null ? fieldGround.GroundUnder(fieldPosition, 0.1f) : fieldPosition;
                fieldEdge.Place(rim);
                // The ring's radius flickers between 96% and 100% of the damage radius, with a
                // thickness of 6% of it.
                GojoFx.Ring(fieldEdge, fieldRadius * Mathf.Lerp(0.96f, 1f, JujutsuEase.Flicker(t, 3f)),
                    fieldRadius * 0.06f, 40, fieldSeed + 19, fieldGround, rim.y);
                fieldEdge.Envelope(0.80f * swell);
            }
        }

        /// <summary>
        /// Dismisses each shape and nulls its reference, so a second call does nothing further; the
        /// motes are stopped too.
        /// </summary>
        private void DropFieldVisuals()
        {
            fieldFlare?.Dismiss();
            fieldWell?.Dismiss();
            fieldEdge?.Dismiss();
            fieldFlare = null;
            fieldWell = null;
            fieldEdge = null;
            fieldGround = null;
            JujutsuMotes.Stop(fieldMotes);
            fieldMotes = null;
        }

        /// <summary>
        /// Per-step order: advance age, move the orbit, redraw, then either count down the spent
        /// grace or tick damage, hold, drain and check the duration.
        /// </summary>
        private void FixedUpdate()
        {
            if (!active)
            {
                return;
            }
            age += Time.fixedDeltaTime;
            // Kept so fieldVelocity can be taken from this step's movement.
            Vector3 previous = fieldPosition;
            if (orbiting && body)
            {
                // At a 0.02s step this turns the offset 3 degrees about the vertical axis.
                orbitOffset = Quaternion.AngleAxis(OrbitDegreesPerSecond * Time.fixedDeltaTime, Vector3.up) * orbitOffset;
                fieldPosition = body.corePosition + orbitOffset;
                KeepOnCasterSide();
            }
            // The zero-step guard avoids dividing by zero when time is paused.
            fieldVelocity = Time.fixedDeltaTime > 0f
                ? (fieldPosition - previous) / Time.fixedDeltaTime
                : Vector3.zero;
            if (fieldVisual)
            {
                fieldVisual.SetPosition(fieldPosition);
                // The orb wobbles by 13% of its radius, at 9 radians per second of age.
                fieldVisual.SetRadius(visualRadius + Mathf.Sin(age * 9f) * visualRadius * 0.13f);
            }
            // Redrawn before the spent check, so a spent sphere keeps animating through its grace
            // period.
            DriveFieldVisuals();

            // Returns before damage, hold, drain and the duration check, so a spent field ends
            // only after SpentGrace or an explicit Collapse.
            if (spent)
            {
                // The sphere lingers for a beat so the failure reads, draining nothing and holding nobody.
                spentFor += Time.fixedDeltaTime;
                if (spentFor >= SpentGrace)
                {
                    Collapse();
                }
                return;
            }

            // Subtracting the interval keeps the remainder, but at most one tick fires per fixed
            // step.
            tickStopwatch += Time.fixedDeltaTime;
            if (tickStopwatch >= TickInterval)
            {
                tickStopwatch -= TickInterval;
                // Damage and holding run only on the server; clients only move and draw the
                // sphere.
                if (NetworkServer.active)
                {
                    DamageInside();
                }
            }
            if (NetworkServer.active)
            {
                HoldInside();
            }

            // Only the authoritative copy pays for the field or declares it spent.
            if (RoR2.Util.HasEffectiveAuthority(gameObject) && !Drain())
            {
                MarkSpent();
                Announce(exhausted: true);
            }
            else if (age >= FieldDuration)
            {
                Collapse();
            }
        }

        /// <summary>
        /// With no CursedEnergyController the field counts as paid and never runs dry; otherwise
        /// TrySpendPriced's result decides.
        /// </summary>
        private bool Drain()
        {
            CursedEnergyController pool = GetComponent<CursedEnergyController>();
            return !pool || pool.TrySpendPriced(DrainPerSecond * Time.fixedDeltaTime);
        }

        /// <summary>
        /// The field is out of energy: it catches nothing further and lets go of what it had, but the
        /// sphere is left to be seen to fail rather than snuffed the instant the meter hits zero.
        /// </summary>
        private void MarkSpent()
        {
            // Repeat calls, such as an exhaustion message reaching a copy already spent, change
            // nothing.
            if (!active || spent)
            {
                return;
            }
            spent = true;
            spentFor = 0f;
            // Holding stops at once even though the sphere stays visible.
            ReleaseCatch();
        }

        /// <summary>
        /// The wielder has released blue themselves, so they declare the field finished and everyone
        /// else is told.
        /// </summary>
        internal void RequestCollapse()
        {
            if (!active)
            {
                return;
            }
            // Other copies are told before the local collapse; Collapse itself sends nothing.
            Announce(exhausted: false);
            Collapse();
        }

        private void Announce(bool exhausted)
        {
            // The host tells every client; a client tells the host, which relays it on.
            // `relayed` stops the host re-sending what it fanned out.
            if (!body || !body.networkIdentity)
            {
                return;
            }
            if (NetworkServer.active)
            {
                // Sent as relayed so receiving clients act on it and do not send it on again.
                new BlueFieldEndMessage(body.networkIdentity.netId, exhausted, relayed: true).Send(NetworkDestination.Clients);
            }
            else
            {
                // Sent unrelayed so the host both acts on it and fans it out to every client.
                new BlueFieldEndMessage(body.networkIdentity.netId, exhausted, relayed: false).Send(NetworkDestination.Server);
            }
            JujutsuDiagnostics.Sent("blue-field-end");
        }

        /// <summary>
        /// Exhausted endings get the lingering spent phase; deliberate ones collapse immediately.
        /// </summary>
        internal void AcceptEnd(bool exhausted)
        {
            if (exhausted)
            {
                MarkSpent();
            }
            else
            {
                Collapse();
            }
        }

        /// <summary>
        /// Ends the field with an inward burst. Only the server deals damage: with a 1.75
        /// multiplier the coefficient is 20 * 1.75 = 35, times the damage stat. Every copy plays
        /// the visuals and sound, then StopField shatters the orb.
        /// </summary>
        internal void Collapse()
        {
            if (!active)
            {
                return;
            }
            ReleaseCatch();
            if (NetworkServer.active)
            {
                Burst(fieldPosition, fieldRadius, CollapseDamage * damageMultiplier,
                    DamageColorIndex.Default, GojoAssets.Blue, CollapseShove);
            }
            ShowCollapse();
            JujutsuSfxAssets.PlayHeavyWhoosh(fieldPosition, 0.8f);
            StopField(burst: true);
        }

        // The field shuts in on itself, inside 0.6s.
        private void ShowCollapse()
        {
            Color colour = GojoAssets.Blue;
            // The multiplier is floored at 1 for weighting, so effect strength never drops below
            // the base damage.
            float weight = JujutsuFxScale.Weight(CollapseDamage * Mathf.Max(1f, damageMultiplier));
            float span = fieldRadius;
            int seed = fieldSeed + 61;
            int segments = GojoFx.Segments(span);
            // An orbiting field kept no ground, so one is probed here at the field's current
            // position.
            JujutsuGroundField ground = fieldGround ?? GojoFx.Ground(fieldPosition, span);
            Vector3 floor = ground != null ? ground.GroundUnder(fieldPosition, 0.1f) : fieldPosition;
            Vector3 at = fieldPosition;

            JujutsuImpact.Detonate(at, colour, span, weight, true, true);
            if (ground != null)
            {
                JujutsuImpact.Surface(floor, Vector3.up, span * 0.7f, transmit: false);
            }
            GojoShape shut = GojoFx.Shape("GojoBlueCollapseRing", at, Quaternion.identity,
                colour, JujutsuFxLayer.Core, 0.6f, null);
            GojoShape mouth = GojoFx.Dark("GojoBlueCollapseWell", at, Quaternion.identity,
                new Color(0.010f, 0.030f, 0.110f), 0.6f, JujutsuFxTextures.Radial);
            GojoFx.Disc(mouth, seed + 7);

            JujutsuFxSequence.Run(0.6f)
                .While(t =>
                {
                    float e = JujutsuEase.OutExpo(t);
                    GojoFx.FaceCamera(shut, at);
                    // The ring shrinks from the full radius to 4% of it and thins from 14% to 3%;
                    // a 20m field closes to 0.8m.
                    GojoFx.Ring(shut, span * Mathf.Lerp(1f, 0.04f, e),
                        span * Mathf.Lerp(0.14f, 0.03f, e), segments, seed, null, 0f);
                    shut?.Envelope(JujutsuEase.Snap(t, 0.35f));
                    if (mouth != null && mouth.Alive)
                    {
                        GojoFx.FaceCamera(mouth, at);
                        // The dark mouth is capped at 7m and peaks around 55% of the run.
                        mouth.Size(Mathf.Min(span * 0.5f, 7f) * JujutsuEase.Spike(t, 0.55f));
                        mouth.Envelope(JujutsuEase.Spike(t, 0.55f));
                    }
                })
                .At(0.55f, () =>
                {
                    JujutsuFxShake.Tier(at, weight);
                    JujutsuFxHitStop.Hold(body, 0.05f, false);
                    JujutsuMotes.Burst(floor, Vector3.up, colour, span * 0.6f, JujutsuMoteKind.Dust, 0);
                })
                .At(0.75f, () =>
                {
                    JujutsuMotes.Burst(at, Vector3.up, colour, span * 0.5f, JujutsuMoteKind.Ember, 20);
                })
                .Then(() =>
                {
                    shut?.Dismiss();
                    mouth?.Dismiss();
                });
        }

        /// <summary>
        /// Remains true during the spent grace period, until StopField runs.
        /// </summary>
        internal bool Standing => active;

        /// <summary>
        /// Point-in-sphere test on squared distances; with a 10m radius a point 9m away is caught
        /// and one 10.5m away is not.
        /// </summary>
        internal bool Catches(Vector3 point)
        {
            return active && (point - fieldPosition).sqrMagnitude <= fieldRadius * fieldRadius;
        }

        /// <summary>
        /// Consumes a standing field into a purple burst of four times its radius. Its coefficient
        /// is HollowPurpleDamage times the red multiplier floored at 1, so 0.5 still gives 20. The
        /// field's own charge multiplier is not used. Returns false, doing nothing, when no field
        /// stands.
        /// </summary>
        internal bool TryHollowPurple(float redDamageMultiplier)
        {
            if (!active)
            {
                return false;
            }
            float radius = fieldRadius * HollowPurpleRadiusScale;
            // Held bodies are let go before the burst, so the burst's shove is not fought by the
            // hold.
            ReleaseCatch();
            if (NetworkServer.active)
            {
                Burst(fieldPosition, radius, HollowPurpleDamage * Mathf.Max(1f, redDamageMultiplier),
                    DamageColorIndex.WeakPoint, GojoAssets.Purple, HollowPurpleShove);
            }
            ShowHollowPurple(radius, redDamageMultiplier);
            JujutsuFxShake.Detonation(fieldPosition, radius);
            JujutsuSfxAssets.PlayHeavyWhoosh(fieldPosition, 1f);
            Plugin.Log?.LogInfo($"hollow purple: from blue field={fieldRadius:0.0}m "
                + $"sphere={radius:0.0}m at={fieldPosition} damagePct={HollowPurpleDamage * Mathf.Max(1f, redDamageMultiplier):0}");
            GojoAssets.PlayAttackSound(GojoAssets.PurpleSound, fieldPosition, 1f, 60f, "Gojo");
            // The field is consumed by releasing red: it does not keep burning underneath the sweep.
            StopField(burst: false);
            return true;
        }

        // A shell, a skirt along the ground and a collapsing void, all reclaimed inside 1.15s.
        private void ShowHollowPurple(float radius, float redDamageMultiplier)
        {
            Color colour = GojoAssets.Purple;
            // Boosted by a quarter over the damage weight and clamped to 1.
            float weight = Mathf.Clamp01(JujutsuFxScale.Weight(HollowPurpleDamage * Mathf.Max(1f, redDamageMultiplier)) * 1.25f);
            int seed = fieldSeed + 97;
            int segments = GojoFx.Segments(radius);
            // Probed fresh at the purple radius, which can far exceed the field's own ground.
            JujutsuGroundField ground = GojoFx.Ground(fieldPosition, radius);
            Vector3 at = fieldPosition;
            Vector3 floor = ground != null ? ground.GroundUnder(at, 0.12f) : at;

            JujutsuImpact.Detonate(at, colour, radius, weight, true, true);
            if (ground != null)
            {
                JujutsuImpact.Surface(floor, Vector3.up, radius, transmit: false);
            }
            GojoShape shell = GojoFx.Shape("GojoBluePurpleShell", at, Quaternion.identity, colour, JujutsuFxLayer.Core, 1.15f, null);
            GojoShape skirt = ground != null
                ? GojoFx.Shape("GojoBluePurpleSkirt", floor, Quaternion.identity, colour, JujutsuFxLayer.Body, 1.15f, null)
                : null;
            GojoShape hole = GojoFx.Dark("GojoBluePurpleVoid", at, Quaternion.identity,
                new Color(0.04f, 0.01f, 0.08f), 0.805f, JujutsuFxTextures.Radial);
            GojoFx.Disc(hole, seed + 11);

            JujutsuFxSequence.Run(1.15f)
                .While(t =>
                {
                    float e = JujutsuEase.OutExpo(t);
                    GojoFx.FaceCamera(shell, at);
                    // The shell grows from nothing to the full radius while thinning from 22% to
                    // 3% of it.
                    GojoFx.Ring(shell, radius * e, radius * Mathf.Lerp(0.22f, 0.03f, JujutsuEase.OutCubic(t)),
                        segments, seed, null, 0f);
                    shell?.Envelope(JujutsuEase.Snap(t, 0.18f));
                    if (skirt != null && skirt.Alive)
                    {
                        // The skirt runs out along the ground to 110% of the radius at 12%
                        // thickness.
                        GojoFx.Ring(skirt, radius * 1.10f * JujutsuEase.OutQuint(t),
                            radius * 0.12f, segments, seed + 5, ground, floor.y);
                        skirt.Envelope(JujutsuEase.Snap(t, 0.14f) * 0.85f);
                    }
                    if (hole != null && hole.Alive)
                    {
                        GojoFx.FaceCamera(hole, at);
                        // Capped at 11m, then shrunk to 8% on an accelerating curve while fading
                        // out.
                        hole.Size(Mathf.Min(radius * 0.40f, 11f)
                            * Mathf.Lerp(1f, 0.08f, JujutsuEase.InQuad(t)));
                        hole.Envelope(1f - JujutsuEase.OutCubic(t));
                    }
                })
                .At(0.28f, () =>
                {
                    JujutsuMotes.Burst(floor, Vector3.up, colour, radius * 0.5f, JujutsuMoteKind.Dust, 0);
                    JujutsuMotes.Burst(at, Vector3.up, colour, radius * 0.45f, JujutsuMoteKind.Smoke, 0);
                })
                .At(0.50f, () =>
                {
                    JujutsuMotes.Burst(at, Vector3.up, colour, radius * 0.4f, JujutsuMoteKind.Ember, 30);
                })
                .Then(() =>
                {
                    shell?.Dismiss();
                    skirt?.Dismiss();
                    hole?.Dismiss();
                });
            JujutsuFxHitStop.Hold(body, 0.09f, false);
            // Nearness is measured against twice the radius, and the flash is skipped when barely
            // visible.
            float nearness = JujutsuFxScreen.Nearness(at, 2f * radius);
            if (nearness > 0.02f)
            {
                JujutsuFxScreen.Flash(new Color(0.8f, 0.66f, 1f, 0.5f * nearness), 0.32f);
            }
        }

        /// <summary>
        /// Gathers every enemy health in the sphere first, then damages each with one shared crit
        /// roll. The force is shove times the axis derived from the burst centre to the target's
        /// core. Does nothing without a body, since the team and crit come from it.
        /// </summary>
        private void Burst(Vector3 at, float radius, float coefficient, DamageColorIndex colour, Color contactTint, float shove)
        {
            if (!body)
            {
                return;
            }
            victims.Clear();
            burstCaught.Clear();
            // Only the first count entries of hits belong to this query, so the loop stops there.
            int count = GojoDamageUtility.OverlapEnemiesNonAlloc(at, radius, out Collider[] hits);
            // With no team component, TeamIndex.None is used for the enemy test.
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            for (int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(hits[i], team, victims);
                if (health)
                {
                    burstCaught.Add(health);
                }
            }
            // Decide once, then reuse, rather than rolling one crit per victim.
            bool critical = body.RollCrit();
            for (int i = 0; i < burstCaught.Count; i++)
            {
                HealthComponent target = burstCaught[i];
                // Targets destroyed, dead or bodiless by now are skipped.
                if (!target || !target.alive || !target.body)
                {
                    continue;
                }
                GojoDamageUtility.ApplyDamage(
                    gameObject,
                    target,
                    damageStat * coefficient,
                    GojoFx.Axis(target.body.corePosition - at, Vector3.up) * shove,
                    critical,
                    0.2f,
                    DamageTypeCombo.GenericSecondary,
                    colour,
                    contactTint);
            }
        }

        /// <summary>
        /// One damage tick. Every enemy found inside takes perTick, a small force toward the centre
        /// and its own crit roll, and is added to caught so HoldInside starts holding it.
        /// </summary>
        private void DamageInside()
        {
            if (!body)
            {
                return;
            }
            victims.Clear();
            int count = GojoDamageUtility.OverlapEnemiesNonAlloc(fieldPosition, fieldRadius, out Collider[] hits);
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            // The per-tick rate scales with the owner's damage stat and the field's charge.
            float perTick = damageStat * JujutsuConfig.BlueDamagePerTick.Value * damageMultiplier;
            for (int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(hits[i], team, victims);
                if (!health)
                {
                    continue;
                }
                // A body already being held is not added twice, so HoldInside handles each body
                // once per step.
                if (!caught.Contains(health.body))
                {
                    caught.Add(health.body);
                }
                Vector3 pull = fieldPosition - health.body.corePosition;
                // Unlike Burst, each victim gets its own crit roll on every tick.
                bool critical = body.RollCrit();
                // Log the first tick's crit roll once.
                if (!reportedTickCrit)
                {
                    reportedTickCrit = true;
                    Plugin.Log?.LogInfo($"blue field: crit rolled per tick victim={health.body.GetDisplayName()} "
                        + $"chance={body.crit:0.#}% crit={critical}");
                }
                GojoDamageUtility.ApplyDamage(
                    gameObject,
                    health,
                    perTick,
                    GojoFx.Axis(pull, Vector3.up) * PullMark,
                    critical,
                    0.2f,
                    DamageTypeCombo.GenericSecondary,
                    DamageColorIndex.Default,
                    GojoAssets.Blue);
            }
        }

        /// <summary>
        /// Walks caught backwards so RemoveAt keeps the remaining indices valid. Dead or destroyed
        /// bodies are dropped; bodies beyond 110% of the radius are let go, so a 10m field releases
        /// past 11m. The rest are held toward the moving centre.
        /// </summary>
        private void HoldInside()
        {
            float holdRadius = fieldRadius * 1.10f;
            for (int i = caught.Count - 1; i >= 0; i--)
            {
                CharacterBody target = caught[i];
                if (!target || !target.healthComponent || !target.healthComponent.alive)
                {
                    caught.RemoveAt(i);
                    continue;
                }
                Vector3 offset = target.corePosition - fieldPosition;
                if (offset.sqrMagnitude > holdRadius * holdRadius)
                {
                    // It walked or was blown back out under its own power: that is not a fight against
                    // the field, so it is let go first rather than flung again as it re-enters.
                    JujutsuPull.LetGo(target, false);
                    caught.RemoveAt(i);
                    continue;
                }
                // fieldVelocity lets held bodies move with an orbiting sphere, and charge sets how
                // firmly they are held.
                JujutsuPull.Hold(target, fieldPosition, charge, 1f, Time.fixedDeltaTime, fieldVelocity,
                    2.2f, 3.2f, false);
            }
        }

        /// <summary>
        /// Only the server lets bodies go, matching where they were held, but every copy clears its
        /// list.
        /// </summary>
        private void ReleaseCatch()
        {
            if (NetworkServer.active)
            {
                for (int i = 0; i < caught.Count; i++)
                {
                    JujutsuPull.LetGo(caught[i], false);
                }
            }
            caught.Clear();
        }

        /// <summary>
        /// Marks the field inactive before anything else, so guards in Collapse, MarkSpent and the
        /// FixedUpdate checks stop at once. Held bodies are then released and all visuals removed.
        /// </summary>
        private void StopField(bool burst)
        {
            active = false;
            orbiting = false;
            ReleaseCatch();
            if (fieldVisual)
            {
                if (burst)
                {
                    // A bursting end shatters the orb over its short timings; otherwise it is
                    // destroyed immediately.
                    fieldVisual.BurstAndDestroy(0.1f, 0.35f);
                }
                else
                {
                    Destroy(fieldVisual.gameObject);
                }
                fieldVisual = null;
            }
            DropFieldVisuals();
        }

        private void OnDisable()
        {
            // Ends the field locally only, with no burst, damage or network message.
            StopField(false);
        }
    }

    /// <summary>Tells every copy that a blue field has ended or run dry.</summary>
    public sealed class BlueFieldEndMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Network id of the caster's object, used on receipt to find its BlueFieldController.
        /// </summary>
        private NetworkInstanceId caster;
        private bool exhausted;
        /// <summary>
        /// True once the host has fanned the message out, so it is not relayed again.
        /// </summary>
        private bool relayed;

        /// <summary>
        /// The receiving side builds an empty instance and then fills it through Deserialize.
        /// </summary>
        public BlueFieldEndMessage()
        {
        }

        public BlueFieldEndMessage(NetworkInstanceId caster, bool exhausted, bool relayed = false)
        {
            this.caster = caster;
            this.exhausted = exhausted;
            this.relayed = relayed;
        }

        /// <summary>
        /// Fields are written in the same order Deserialize reads them; changing one order breaks
        /// the other.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(caster);
            writer.Write(exhausted);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            caster = reader.ReadNetworkId();
            exhausted = reader.ReadBoolean();
            relayed = reader.ReadBoolean();
        }

        /// <summary>
        /// Decides who acts on an ending. The owning copy always ignores it, because it already
        /// ended its own field. The host acts on a client's unrelayed message and relays it, while
        /// clients act on relayed copies from the host. If the host gets a relayed copy itself, it
        /// neither acts nor re-sends.
        /// </summary>
        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("blue-field-end RECEIVED");
            GameObject wearer = RoR2.Util.FindNetworkObject(caster);
            // An object that no longer exists, or lacks the controller, ends handling here.
            BlueFieldController field = wearer ? wearer.GetComponent<BlueFieldController>() : null;
            if (!field)
            {
                return;
            }
            // The wielder sends this to end their own field, so they ignore their own copy of it.
            // Everyone else does end theirs.
            bool ownersOwn = RoR2.Util.HasEffectiveAuthority(wearer);
            bool fromServer = NetworkServer.active;
            if (!ownersOwn && (!fromServer || !relayed))
            {
                field.AcceptEnd(exhausted);
            }
            // The host relays what a client sent on to every client.
            if (fromServer && !relayed)
            {
                new BlueFieldEndMessage(caster, exhausted, relayed: true).Send(NetworkDestination.Clients);
            }
        }
    }
}
