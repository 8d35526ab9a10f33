/*
 * Runs a single spinning kick as an entity state: a 0.7 s base timing scaled by attack speed, one
 * radial blast around the body at the hit frame, and ground-level wind-up and sweep visuals.
 * OnEnter captures the aim, faces the body along it, and starts the animation, sound and coil
 * effect. FixedUpdate slows movement and glides the body. After 48% of the duration, the authority
 * fires the blast and refunds cursed energy on a hit, and every instance draws the sweep. The
 * authority returns to the main state at the end.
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
    /// Gojo's spinning kick: a quick strike that lands all around himself.
    /// </summary>
    public sealed class GojoKickState : BaseSkillState
    {
        /// <summary>
        /// Damage is the coefficient on the damage stat and Radius is the blast radius. Impact only
        /// weights the sweep's visuals and shake.
        /// </summary>
        internal const float Damage = 5.0f;
        internal const float Impact = 6.8f;
        internal const float Radius = 6.0f;

        /// <summary>
        /// For example, at attack speed 2 the 0.35 s kick lands at 0.168 s.
        /// </summary>
        private const float HitFrame = 0.48f;
        /// <summary>
        /// Distance handed to the glide toward the blow.
        /// </summary>
        private const float TurnDistance = 2.6f;

        private float duration;
        private Vector3 aimDirection;
        private bool attacked;

        private GojoFlightController flight;

        public override void OnEnter()
        {
            base.OnEnter();

            flight = characterBody.GetComponent<GojoFlightController>();

            // With the 0.1 floor, the kick is at most 7 s long.
            duration = 0.7f / Mathf.Max(0.1f, attackSpeedStat);

            aimDirection = GetAimRay().direction.normalized;
            characterBody.SetAimTimer(duration + 0.25f);

            SetPlanarFacing();
            GojoModelAnimator.Find(characterBody)?.TriggerSpinKick(duration, HitFrame);

            // The heavy melee sound plays here at the start, and again on a hit.
            JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);

            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "FullBody, Override"))
            {
                PlayAnimation("FullBody, Override", "Roll");
            }

            ShowWindUp();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Keeps half of the movement, against the jab's 0.75.
            GojoStateUtils.SlowMovementDuringAttack(characterMotor, isAuthority, retainedFraction: 0.5f);
            GojoStateUtils.GlideIntoBlow(
                characterMotor, isAuthority, aimDirection, TurnDistance,
                fixedAge, duration, HitFrame, flight && flight.IsFlightActive);

            // The latch fires the kick once. It is set on every instance, so each one draws the
            // sweep once.
            if (!attacked && fixedAge >= duration * HitFrame)
            {
                attacked = true;

                if (isAuthority)
                {
                    BlackFlash.Prepared flash = BlackFlash.Roll(1f, characterBody);
                    // Centred 0.15 above the core with radius 6. The 3900 is the radial knockback
                    // and the 1000 is the upward push.
                    int hits = GojoMeleeAttackUtility.FireRadial(
                        gameObject,
                        characterBody,
                        GetTeam(),
                        characterBody.corePosition + Vector3.up * 0.15f,
                        Radius,
                        damageStat * Damage * flash.Multiplier,
                        3900f,
                        1000f,
                        RollCrit() || flash.Landed,
                        DamageTypeCombo.GenericSecondary,
                        flash.ProcMask);

                    if (hits > 0)
                    {
                        if (flash.Landed)
                        {
                            BlackFlash.Land(characterBody.corePosition, "Gojo");
                            BlackFlash.Landed(characterBody, characterBody.corePosition);
                        }

                        JujutsuSfxAssets.PlayMeleeHeavy(characterBody.corePosition);
                        // Refunds 12 cursed energy, only when something was hit.
                        characterBody.GetComponent<CursedEnergyController>()?.RestoreFromMelee(12f);
                    }
                }

                // Drawn on every instance, whether or not anything was hit.
                ShowSweep();
            }

            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Coil at the feet before the sweep.
        /// </summary>
        private void ShowWindUp()
        {
            CharacterBody body = characterBody;
            if (!body || !JujutsuConfig.DrawBasicAttackEffects)
            {
                return;
            }

            // The coil lasts until the hit frame, and at least 0.06 s.
            float windUp = Mathf.Max(0.06f, duration * HitFrame);
            Color colour = GojoAssets.Infinity;
            float span = JujutsuFxScale.Of(body, 1.3f);
            int seed = GojoFx.Seed(body.footPosition);

            GojoShape collar = GojoFx.Shape(
                "GojoKickWind", body.footPosition, Quaternion.identity,
                colour, JujutsuFxLayer.Haze, windUp + 0.08f);

            // Updates stop once the body or the collar is gone. The ring tightens from 1.25 to
            // 0.35 span and thins from 0.22 to 0.06 span, 0.08 above the feet.
            JujutsuFxSequence.Run(windUp).While(t =>
            {
                if (!body || collar == null || !collar.Alive)
                {
                    return;
                }

                float gathered = JujutsuEase.InCubic(t);
                collar.Place(body.footPosition + Vector3.up * 0.08f);
                GojoFx.Ring(collar, span * Mathf.Lerp(1.25f, 0.35f, gathered),
                    span * Mathf.Lerp(0.22f, 0.06f, gathered), 40, seed);
                collar.Envelope(gathered * 0.65f);
            }).Then(() => collar?.Dismiss());
        }

        /// <summary>
        /// The sweep reads out at the feet: a ring expanding along the ground to the kick's reach,
        /// with a trailing edge behind it.
        /// </summary>
        private void ShowSweep()
        {
            CharacterBody body = characterBody;
            // The sweep sits 0.1 above the feet, or at the state's transform if the body is gone.
            Vector3 centre = body ? body.footPosition + Vector3.up * 0.1f : transform.position;
            Vector3 facing = GojoFx.Axis(aimDirection, body ? body.transform.forward : Vector3.forward);

            // With effects off, only the tiered shake remains, weighted by Impact.
            if (!JujutsuConfig.DrawBasicAttackEffects)
            {
                JujutsuFxShake.Tier(centre, JujutsuFxScale.Weight(Impact));
                return;
            }

            Color colour = GojoAssets.Infinity;
            float weight = JujutsuFxScale.Weight(Impact);
            float span = JujutsuFxScale.Of(body, 1.4f);
            // Life runs from 0.35 to 0.7 s as the weight rises.
            float life = Mathf.Lerp(0.35f, 0.7f, weight);
            int seed = GojoFx.Seed(centre);
            int segments = GojoFx.Segments(span);
            // A ground field 1.2 span wide is passed to both rings, along with the centre's
            // height.
            JujutsuGroundField ground = GojoFx.Ground(centre, span * 1.2f);

            GojoFlare flash = GojoFx.Flare(
                "GojoKickFlash", centre, colour, life, 150f, GojoFxLook.Soft);
            GojoShape front = GojoFx.Shape(
                "GojoKickFront", centre, Quaternion.identity, colour, JujutsuFxLayer.Body, life);
            GojoShape edge = GojoFx.Shape(
                "GojoKickEdge", centre, Quaternion.identity, colour, JujutsuFxLayer.Body, life);

            System.Action<float> frame = t =>
            {
                float unfold = JujutsuEase.OutExpo(t);
                float radius = span * unfold;

                GojoFx.Ring(front, radius, span * Mathf.Lerp(0.3f, 0.07f, JujutsuEase.OutCubic(t)),
                    segments, seed, ground, centre.y);
                front?.Envelope(JujutsuEase.Snap(t, 0.12f));

                // The trailing edge only starts growing at 12% of progress, so it lags the front
                // ring, and it reaches a full span at the end.
                float sweep = span * JujutsuEase.OutQuint(JujutsuEase.Window(t, 0.12f, 1f));
                GojoFx.Ring(edge, sweep, span * 0.05f, segments, seed + 19, ground, centre.y);
                edge?.Envelope(JujutsuEase.Snap(t, 0.06f) * 0.85f);

                flash?.Set(
                    span * Mathf.Lerp(0.3f, 0.55f, JujutsuEase.OutQuint(Mathf.Clamp01(t * 5f))),
                    JujutsuEase.Snap(t, 0.14f));
            };
            frame(0f);

            JujutsuFxShake.Tier(centre, weight);
            JujutsuFxLights.Borrow(centre + Vector3.up * 0.6f,
                Color.Lerp(colour, Color.white, 0.4f),
                Mathf.Lerp(5f, 12f, weight),
                Mathf.Clamp(span * 2.6f, 4f, 30f),
                0.11f);
            // A 0.05 s hit stop plays on every sweep when effects are on, whether or not the kick
            // connected.
            JujutsuFxHitStop.Hold(body, 0.05f);

            // Sparks and debris appear at mark 0.08 and dust at 0.34. The end dismisses the flash,
            // front and edge.
            JujutsuFxSequence.Run(life).While(frame)
                .At(0.08f, () =>
                {
                    JujutsuMotes.Burst(centre, facing, colour, span * 0.6f,
                        JujutsuMoteKind.Spark, 18);
                    JujutsuFxDebris.Throw(centre, Vector3.up, colour, span * 0.5f, 9, 0f, 0.85f);
                })
                .At(0.34f, () => JujutsuMotes.Burst(centre, Vector3.up, colour, span * 0.8f,
                    JujutsuMoteKind.Dust, 0))
                .Then(() =>
                {
                    flash?.Dismiss();
                    front?.Dismiss();
                    edge?.Dismiss();
                });
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            // Fixed Skill priority for the whole kick, unlike the jab, which relaxes after its
            // hit.
            return InterruptPriority.Skill;
        }

        /// <summary>
        /// Faces the aim direction on the ground plane.
        /// </summary>
        private void SetPlanarFacing()
        {
            Vector3 planar = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            if (characterDirection && planar.sqrMagnitude > 0.01f)
            {
                characterDirection.forward = planar;
            }
        }
    }
}
