/*
 * Runs one punch of a combo whose steps have three tunings, as an entity state. OnEnter takes the
 * step index from the body's side-skill controller, or 0 if there is none. It then sets timing,
 * damage, reach and knockback for that step, scales the duration by attack speed and starts the
 * wind-up visuals. FixedUpdate glides the body toward the blow. Once a fixed fraction of the
 * duration has passed, the authority fires one blast, rolls a Black Flash and refunds cursed
 * energy on a hit, and every instance draws the swing. The authority returns to the main state
 * when the duration ends.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// One step of the Gojo punch combo. <see cref="comboStep"/> chooses the hand, reach and weight
    /// of the swing; the first step pulls, the last is the heavy finisher.
    /// </summary>
    public sealed class GojoJabState : BaseSkillState
    {
        /// <summary>
        /// Damage coefficients, multiplied by the body's damage stat and the Black Flash
        /// multiplier: step 0 uses PullDamage, step 1 MiddleDamage and step 2 FinisherDamage.
        /// </summary>
        internal const float PullDamage = 2.8f;
        internal const float MiddleDamage = 3.2f;
        internal const float FinisherDamage = 6.4f;
        /// <summary>
        /// PullStandoff is how far along the aim line the pull's hit sphere is centred, and
        /// PullRadius is that sphere's radius.
        /// </summary>
        internal const float PullStandoff = 3.6f;
        internal const float PullRadius = 7.5f;
        internal const float PullReach = 11.1f;

        /// <summary>
        /// Fraction of the scaled duration at which the blow lands; the wind-up visuals also end
        /// here. For example, a 0.55 s pull at attack speed 1 hits at 0.209 s.
        /// </summary>
        private const float HitFrame = 0.38f;

        private float duration;
        private Vector3 aimDirection;
        /// <summary>
        /// Set once the hit frame passes, so the blow fires a single time and the interrupt
        /// priority relaxes afterward.
        /// </summary>
        private bool attacked;
        private bool rightHand;
        /// <summary>
        /// Step index from the side-skill controller. Any value other than 1 or 2 falls through to
        /// the pull tuning.
        /// </summary>
        private int comboStep;
        private float damageCoefficient;
        private float hitRadius;
        private float hitForce;
        private float verticalForce;
        private float stepDistance;
        /// <summary>
        /// True only for the default step. It moves the hit centre to PullStandoff, makes the swing
        /// ring collapse inward, swaps the cone for a dark well and sends the motes backward.
        /// </summary>
        private bool pull;

        private GojoFlightController flight;

        /// <summary>
        /// False when the body has no flight controller.
        /// </summary>
        private bool Flying => flight && flight.IsFlightActive;

        private const int LastStep = 2;

        public override void OnEnter()
        {
            base.OnEnter();

            flight = characterBody.GetComponent<GojoFlightController>();

            // Taking the step also consumes its credit.
            GojoSideSkillController controller = characterBody.GetComponent<GojoSideSkillController>();
            // Without a side-skill controller, every jab is step 0, the pull.
            comboStep = controller ? controller.ConsumeNextPunchStep() : 0;
            ConfigureComboStep();
            // The durations from ConfigureComboStep are unscaled until this division. The 0.1
            // floor caps the slowdown at ten times and avoids dividing by zero. Example: the 0.85
            // s finisher at attack speed 1.7 lasts 0.5 s.
            duration /= Mathf.Max(0.1f, attackSpeedStat);

            // The aim is captured once. The glide, hit line, fist point and swing all use this
            // fixed direction.
            aimDirection = GetAimRay().direction.normalized;
            // Keeps the aim pose 0.2 s past the end of the step.
            characterBody.SetAimTimer(duration + 0.2f);
            SetPlanarFacing();
            GojoModelAnimator pose = GojoModelAnimator.Find(characterBody);
            // Steps 0 and 2 swing the right hand and step 1 the left, so consecutive steps
            // alternate hands.
            rightHand = comboStep != 1;
            if (pose)
            {
                pose.TriggerPunch(rightHand, duration, comboStep, HitFrame, true);
            }

            JujutsuSfxAssets.PlayMeleeLight(characterBody.corePosition);

            // The gesture plays only when the model's animator has this layer.
            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "Gesture, Additive"))
            {
                PlayAnimation(
                    "Gesture, Additive",
                    rightHand ? "FirePistol, Right" : "FirePistol, Left");
            }

            // Called after duration is scaled, so the wind-up ends at the real hit frame.
            ShowWindUp();
        }

        /// <summary>
        /// Step tuning: pull's recoil drags its own target back toward the Gojo instead of
        /// shoving it away.
        /// </summary>
        private void ConfigureComboStep()
        {
            // Every case must assign duration, damageCoefficient, hitRadius, hitForce,
            // verticalForce, stepDistance and pull, because FixedUpdate and the visuals read all
            // of them.
            switch (comboStep)
            {
                case 1:
                    duration = 0.58f;
                    damageCoefficient = MiddleDamage;
                    hitRadius = 3.2f;
                    hitForce = 700f;
                    verticalForce = 0f;
                    stepDistance = 0.6f;
                    pull = false;
                    break;
                case 2:
                    duration = 0.85f;
                    damageCoefficient = FinisherDamage;
                    hitRadius = 3.8f;
                    // Finisher knockback becomes 4200 along the aim line plus 650 upward, the
                    // largest launch of the three steps.
                    hitForce = 4200f;
                    verticalForce = 650f;
                    stepDistance = 0.95f;
                    pull = false;
                    break;
                default:
                    duration = 0.55f;
                    damageCoefficient = PullDamage;
                    hitRadius = PullRadius;
                    // In FixedUpdate these become line * -3400 + up * -150, drawing the target
                    // inward and slightly downward.
                    hitForce = -3400f;
                    verticalForce = -150f;
                    stepDistance = 1.2f;
                    pull = true;
                    break;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, 0.75f);
            bool flying = Flying;
            // Passes the step's distance, the duration, the hit fraction and the flight flag, so
            // the glide is timed to the same hit frame as the blow.
            GojoStateUtils.GlideIntoBlow(
                characterMotor, isAuthority, aimDirection, stepDistance,
                fixedAge, duration, HitFrame, flying);

            // This check runs on every instance, so clients draw the swing. The blast itself is
            // limited to the authority below.
            if (!attacked && fixedAge >= duration * HitFrame)
            {
                // Set before the authority check, so non-authority instances also draw the swing
                // only once.
                attacked = true;
                if (isAuthority)
                {
                    // The hit is anchored on the aim line rather than burst out of the body.
                    Vector3 line = GojoStateUtils.AimLine(aimDirection, flying);
                    // A line shorter than 0.1 falls back to the body's forward.
                    if (line.sqrMagnitude < 0.01f)
                    {
                        line = characterBody.transform.forward;
                    }

                    // Centre distance is 3.6 for the pull; otherwise it is 1.35 + 0.18 × step,
                    // giving 1.53 for step 1 and 1.71 for the finisher.
                    Vector3 center = characterBody.corePosition
                        + line * (pull ? PullStandoff : 1.35f + comboStep * 0.18f);

                    // The Black Flash roll scales damage by its multiplier and supplies the proc
                    // chain mask. A landed flash always counts as a crit.
                    BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);
                    int hits = GojoMeleeAttackUtility.Fire(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        center,
                        hitRadius,
                        damageStat * damageCoefficient * flash.Multiplier,
                        line * hitForce + Vector3.up * verticalForce,
                        RollCrit() || flash.Landed,
                        DamageTypeCombo.GenericPrimary,
                        flash.ProcMask);

                    // The sound, the Black Flash landing and the energy refund all need at least
                    // one target hit; a miss gets none of them.
                    if (hits > 0)
                    {
                        if (flash.Landed)
                        {
                            BlackFlash.Land(center, "Gojo");
                            BlackFlash.Landed(characterBody, center);
                        }

                        JujutsuSfxAssets.PlayMeleeHeavy(center);
                        // The finisher refunds 14 and the other steps refund 9. Nothing is
                        // refunded when the body has no energy controller.
                        characterBody.GetComponent<CursedEnergyController>()?
                            .RestoreFromMelee(comboStep == LastStep ? 14f : 9f);
                    }
                }

                // The visual point uses 1.35 + 0.18 × step along the raw aim for every step,
                // including the pull, not the flight-adjusted line.
                ShowSwing(characterBody.corePosition + aimDirection.normalized * (1.35f + comboStep * 0.18f));
            }

            // Only the authority ends the step and hands control back to the main state.
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Gather at the fist before it swings.
        /// </summary>
        private void ShowWindUp()
        {
            // The wind-up is skipped without a body or when basic attack effects are turned off in
            // config.
            CharacterBody body = characterBody;
            if (!body || !JujutsuConfig.DrawBasicAttackEffects)
            {
                return;
            }

            // The gather lasts until the hit frame, and at least 0.06 s.
            float windUp = Mathf.Max(0.06f, duration * HitFrame);
            Color colour = SwingColour();
            float reach = JujutsuFxScale.Of(body, 0.8f);
            Vector3 launch = FistPoint(body, reach);
            int seed = GojoFx.Seed(launch);

            // Both shapes get 0.08 s more life than the sequence runs, and the Then callback
            // dismisses them when it ends.
            GojoFlare gather = GojoFx.Flare(
                "GojoWindGather", launch, colour, windUp + 0.08f, 140f, GojoFxLook.Soft);
            GojoShape collar = GojoFx.Shape(
                "GojoWindCollar", launch, Quaternion.identity, colour,
                JujutsuFxLayer.Haze, windUp + 0.08f);

            // Each tick recomputes the fist point, so the gather follows the moving body. Updates
            // stop once the body is destroyed.
            JujutsuFxSequence.Run(windUp).While(t =>
            {
                if (!body)
                {
                    return;
                }

                Vector3 fist = FistPoint(body, reach);
                Vector3 facing = GojoFx.Axis(aimDirection, body.transform.forward);
                // The cubic ease-in keeps the gather faint early and quickens it toward the hit.
                float gathered = JujutsuEase.InCubic(t);

                gather?.Place(fist);
                gather?.Set(reach * Mathf.Lerp(0.2f, 0.95f, gathered),
                    gathered * 0.85f * JujutsuEase.FlickerScaled(Time.time, 0.72f, 17f));

                if (collar != null && collar.Alive)
                {
                    collar.Place(fist,
                        Quaternion.FromToRotation(Vector3.up, facing));
                    // The collar ring tightens from 2.6 to 0.55 times reach while its width thins
                    // from 0.4 to 0.12 times reach.
                    GojoFx.Ring(collar, reach * Mathf.Lerp(2.6f, 0.55f, gathered),
                        reach * Mathf.Lerp(0.4f, 0.12f, gathered), 28, seed);
                    collar.Envelope(gathered * 0.7f);
                }
            }).Then(() =>
            {
                gather?.Dismiss();
                collar?.Dismiss();
            });
        }

        private Vector3 FistPoint(CharacterBody body, float reach)
        {
            // The fist sits 1.15 reach ahead and 0.45 reach to the side. With reach 1 and facing
            // along +z, the right hand lands at core + (0.45, 0, 1.15).
            Vector3 facing = GojoFx.Axis(aimDirection, body.transform.forward);
            // Cross(up, facing) points to the body's right. It vanishes when facing is vertical,
            // so the code falls back to transform.right.
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            if (side.sqrMagnitude < 0.0001f)
            {
                side = body.transform.right;
            }
            side.Normalize();

            return body.corePosition + facing * (reach * 1.15f)
                + side * (reach * (rightHand ? 0.45f : -0.45f));
        }

        /// <summary>
        /// Each step has its own colour: pull is blue, the middle punch grey and the finisher red.
        /// </summary>
        private Color SwingColour()
        {
            // Step 1 is grey and LastStep is red. Every other step, including any unexpected
            // index, is blue like the pull.
            switch (comboStep)
            {
                case 1:
                    return new Color(0.6f, 0.62f, 0.66f, 1f);
                case LastStep:
                    return GojoAssets.Red;
                default:
                    return GojoAssets.Blue;
            }
        }

        /// <summary>
        /// The swing reads out at the strike point: a ring, a blade arc, and a cone on forward
        /// punches or a dark well on the pull.
        /// </summary>
        private void ShowSwing(Vector3 point)
        {
            CharacterBody body = characterBody;
            // Uses world forward when the body is gone, so the swing can still be drawn.
            Vector3 facing = GojoFx.Axis(aimDirection, body ? body.transform.forward : Vector3.forward);

            if (!JujutsuConfig.DrawBasicAttackEffects)
            {
                // Without effects only the shake remains.
                JujutsuFxShake.Directional(
                    point, facing, JujutsuFxScale.Weight(damageCoefficient));
                return;
            }

            Color colour = SwingColour();
            // Weight comes from the step's damage coefficient, so the finisher gets the longest
            // life, brightest light and most motes. Mathf.Lerp clamps the weight, so each value
            // stays between its two end values.
            float weight = JujutsuFxScale.Weight(damageCoefficient);
            // The pull's span uses 1.3 and the forward punches use 1.1.
            float span = JujutsuFxScale.Of(body, pull ? 1.3f : 1.1f);
            float life = Mathf.Lerp(0.3f, 0.55f, weight);
            int seed = GojoFx.Seed(point);
            int segments = GojoFx.Segments(span);
            // Sideways axis for the blade arc. If facing is vertical, it is built against world
            // forward instead.
            Vector3 across = Vector3.Cross(facing, Vector3.up);
            if (across.sqrMagnitude < 0.0001f)
            {
                across = Vector3.Cross(facing, Vector3.forward);
            }
            across.Normalize();

            GojoFlare flash = GojoFx.Flare(
                "GojoSwingFlash", point, colour, life, 190f, GojoFxLook.Soft, false);
            GojoShape front = GojoFx.Shape(
                "GojoSwingFront", point, Quaternion.FromToRotation(Vector3.up, facing), colour,
                JujutsuFxLayer.Body, life);
            GojoShape arc = GojoFx.Shape(
                "GojoSwingArc", point, Quaternion.identity, colour,
                JujutsuFxLayer.Body, life, JujutsuFxTextures.Blade);
            // Forward punches get the cone and the pull gets the dark well. The other one is null,
            // and the frame and dismiss code skip it.
            GojoShape cone = pull ? null : GojoFx.Shape(
                "GojoSwingCone", point, Quaternion.LookRotation(facing, GojoFx.Steady(facing)),
                colour, JujutsuFxLayer.Body, life);

            // The cone opens out along the strike.
            GojoFx.Cone(cone, 20, seed + 7);
            GojoShape well = pull
                ? GojoFx.Dark("GojoSwingWell", point, Quaternion.identity,
                    new Color(0.02f, 0.05f, 0.14f, 0.9f), life, JujutsuFxTextures.Radial)
                : null;
            GojoFx.Disc(well, seed + 13);

            bool drawsPull = pull;
            // The same frame builder draws the first pose immediately and then every tick of the
            // sequence.
            System.Action<float> frame = t =>
            {
                float unfold = JujutsuEase.OutExpo(t);
                // Pull caves in instead of pushing out.
                float radius = drawsPull ? span * Mathf.Lerp(1.15f, 0.08f, unfold) : span * unfold;
                // The ring's thickness thins from 0.3 to 0.07 span as the cubic ease finishes.
                float thickness = span * Mathf.Lerp(0.3f, 0.07f, JujutsuEase.OutCubic(t));
                GojoFx.Ring(front, radius, thickness, segments, seed);
                front?.Envelope(JujutsuEase.Snap(t, 0.14f));

                // The arc stretches over the first 30% of progress. It is never shorter than 12%
                // of its full half-length of 0.8 span.
                float trail = Mathf.Max(0.12f, JujutsuEase.OutExpo(JujutsuEase.Window(t, 0f, 0.3f)));
                float half = span * 0.8f * trail;
                GojoFx.Ribbon(arc, point - across * half + facing * (span * 0.12f),
                    point + across * half + facing * (span * 0.12f),
                    span * 0.34f * Mathf.Lerp(1f, 0.25f, JujutsuEase.OutCubic(t)),
                    span * 0.22f, 14);
                arc?.Envelope(JujutsuEase.Snap(t, 0.2f));

                if (cone != null && cone.Alive)
                {
                    cone.Size(span * Mathf.Lerp(0.2f, 0.62f, JujutsuEase.OutQuint(t)),
                        span * Mathf.Lerp(0.3f, 1.25f, unfold));
                    cone.Envelope(JujutsuEase.Snap(t, 0.1f));
                }

                if (well != null && well.Alive)
                {
                    GojoFx.FaceCamera(well, point);
                    well.Size(span * 0.5f * JujutsuEase.OutBack(t, 0.25f));
                    well.Envelope(1f - JujutsuEase.InQuad(t));
                }

                flash?.Set(
                    span * Mathf.Lerp(0.35f, 0.6f, JujutsuEase.OutQuint(Mathf.Clamp01(t * 4f))),
                    JujutsuEase.Snap(t, 0.16f));
            };
            // Applies the t = 0 pose before the sequence's first tick.
            frame(0f);

            JujutsuFxShake.Directional(point, facing, weight);
            // The borrowed light is tinted 40% toward white. Its intensity runs from 4 to 11 and
            // its duration from 0.06 to 0.12 by weight, and its range is 2.4 span clamped to
            // 3..24, so span 5 gives range 12.
            JujutsuFxLights.Borrow(point,
                Color.Lerp(colour, Color.white, 0.4f),
                Mathf.Lerp(4f, 11f, weight),
                Mathf.Clamp(span * 2.4f, 3f, 24f),
                Mathf.Lerp(0.06f, 0.12f, weight));

            // Sparks fire at mark 0.1 and embers at 0.42, both toward the back for the pull. Spark
            // count runs from 7 to 20 and ember count from 4 to 12 with weight.
            JujutsuFxSequence.Run(life).While(frame)
                .At(0.1f, () => JujutsuMotes.Burst(
                    point, drawsPull ? -facing : facing, colour, span * 0.5f,
                    JujutsuMoteKind.Spark, Mathf.RoundToInt(Mathf.Lerp(7f, 20f, weight))))
                .At(0.42f, () => JujutsuMotes.Burst(
                    point, drawsPull ? -facing : facing, colour, span * 0.6f,
                    JujutsuMoteKind.Ember, Mathf.RoundToInt(Mathf.Lerp(4f, 12f, weight))))
                .Then(() =>
                {
                    flash?.Dismiss();
                    front?.Dismiss();
                    arc?.Dismiss();
                    cone?.Dismiss();
                    well?.Dismiss();
                });

            // Only the finisher earns a freeze, debris and a heavy whoosh.
            if (comboStep == LastStep)
            {
                JujutsuFxHitStop.Hold(body, 0.055f, false);
                JujutsuFxDebris.Throw(point, facing, colour, span * 0.7f, 8, 0f, 0.5f);
                JujutsuSfxAssets.PlayHeavyWhoosh(point, 0.55f);
            }
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            // Until the blow lands, only PrioritySkill or higher can interrupt; after that, any
            // interrupt is accepted.
            return attacked ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// Feet-first only: facing a swing along the aim pitch would roll the mesh while flying.
        /// </summary>
        private void SetPlanarFacing()
        {
            // Aiming straight up or down leaves a zero planar vector, which the magnitude check
            // skips, so the previous facing stays.
            Vector3 planar = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            if (characterDirection && planar.sqrMagnitude > 0.01f)
            {
                characterDirection.forward = planar;
            }
        }
    }
}
