/*
 * Runs a three-second domain cast as a skill state. On entry it stops the caster and turns gravity
 * off if it was on, puts the body machine into GojoCastHoldState, starts the cut-in and the armor,
 * and builds the cast visuals. Each fixed tick zeroes motion again, adds closing barrier shells
 * and drives the visuals until age 3. At that point the seal fires once: it activates the field,
 * plays the seal effects and drops the cast visuals. The authority leaves at age 3.4. Exit undoes
 * gravity, cut-in and armor, and refunds the skill if the seal never formed.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    public sealed class DomainExpansionState : BaseSkillState
    {
        /// <summary>
        /// Age at which the seal fires. It equals CastDuration, so AnimationPhase reaches 1 on the
        /// same tick.
        /// </summary>
        internal const float ActivateAt = 3f;
        internal const float CastDuration = 3f;
        /// <summary>
        /// Spacing between closing shells: shell n appears once age reaches 0.4 times n, so the
        /// seven shells land at 0, 0.4, up to 2.4 seconds, all before the seal at 3.
        /// </summary>
        internal const float Settle = 0.4f;
        /// <summary>
        /// Distance handed to JujutsuFxScreen.Nearness when deciding how strong the seal's screen
        /// flash is.
        /// </summary>
        private const float ScreenReach = 40f;

        private Vector3 lockedFacing;
        private int closedShells;
        /// <summary>
        /// Set once when the seal fires. After that the barrier shells and cast visuals stop
        /// advancing, and OnExit no longer refunds the skill.
        /// </summary>
        private bool activated;
        /// <summary>
        /// True only if this state turned gravity off, so OnExit never switches on gravity for a
        /// motor that had it off.
        /// </summary>
        private bool gravitySuspended;
        private DomainCast cutIn;
        private GojoFlare castFlare;
        private GojoShape castRing;
        private ParticleSystem castMotes;
        /// <summary>
        /// Shared by the cast ring and, offset by 31, by the seal wave.
        /// </summary>
        private int castSeed;

        /// <summary>
        /// Cast progress from 0 to 1: at age 1.5 it is 0.5, and it stays at 1 from age 3 on.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / CastDuration);

        public override void OnEnter()
        {
            base.OnEnter();
            // An aim timer of 3.5 seconds spans the whole 3.4-second state.
            characterBody.SetAimTimer(CastDuration + (0.5f));
            // Facing is flattened onto the horizontal plane. A forward pointing straight up or
            // down gives a near-zero vector, which LockMovement's length check then ignores.
            lockedFacing = characterDirection
                ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up).normalized
                : Vector3.ProjectOnPlane(characterBody.transform.forward, Vector3.up).normalized;

            // Gravity is suspended for the cast and restored on exit.
            if (characterMotor && characterMotor.useGravity)
            {
                gravitySuspended = true;
                characterMotor.useGravity = false;
            }

            // Called on enter as well as on every tick, so the caster stops on the very first
            // frame.
            LockMovement();

            HoldBody();
            cutIn = DomainCutIn.Announce(characterBody, DomainShots.Gojo, CastDuration, isAuthority);
            // Paired with the Pop in OnExit.
            RootedArmorController.Find(characterBody)?.Push();
            if (GojoAssets.DomainSound != null)
                GojoAssets.PlayAttackSound(GojoAssets.DomainSound, characterBody.corePosition,
                    1f, 0f, "Gojo", false, false, true);
            else
                Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
            // The cast animation plays only when the model's animator has that layer.
            if (GojoStateUtils.HasAnimatorLayer(GetModelAnimator(), "FullBody, Override"))
                this.PlayAnimation("FullBody, Override", "Cast1");

            BuildCastVisuals();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            LockMovement();

            // Before the seal, the closing shells and the cast visuals advance each tick; after
            // it, neither runs again.
            if (!activated)
            {
                UpdateClosingBarrier();
                DriveCastVisuals(Mathf.Clamp01(fixedAge / CastDuration));
            }

            // The activated flag makes the seal, the field activation and the seal visuals happen
            // once, even though age keeps rising past 3.
            if (!activated && fixedAge >= ActivateAt)
            {
                activated = true;
                cutIn?.Seal();
                // The field is centred on the caster's core at the moment of sealing and gets the
                // current damage stat.
                characterBody.GetComponent<DomainFieldController>()
                    ?.Activate(characterBody.corePosition, damageStat);
                DomainBarrierVisual.SpawnSeal(characterBody.corePosition, GojoAssets.DomainGlow,
                    32f, GojoTechniqueStyle.Purple);
                ShowSeal();
                DropCastVisuals();
            }

            // Only the authority ends the state, 0.4 seconds after the seal. Other copies do not
            // end it here.
            if (fixedAge >= (CastDuration + (0.4f)) && isAuthority)
                outer.SetNextStateToMain();
        }

        // The cast tells it before the seal keeps it: a star brightening at
        // the caster, and a ring drawn on the floor under the caster. All
        // of it is dismissed the moment the seal forms - the seal has
        // its own set, and nothing may linger once the domain is up.
        private void BuildCastVisuals()
        {
            if (!characterBody)
                return;

            float life = 4f;
            castSeed = GojoFx.Seed(characterBody.corePosition);

            castFlare = GojoFx.Flare("GojoDomainCastFlare", characterBody.corePosition,
                GojoAssets.DomainStar, life, 35f, GojoFxLook.Soft, false);
            castRing = GojoFx.Shape("GojoDomainCastRing", characterBody.footPosition,
                Quaternion.identity, GojoAssets.DomainGlow, JujutsuFxLayer.Body, life);
            castMotes = JujutsuMotes.Attach(characterBody.transform, GojoAssets.DomainStar,
                JujutsuFxScale.Of(characterBody, 2.4f), JujutsuMoteKind.Ember);

            DriveCastVisuals(0f);
        }

        private void DriveCastVisuals(float cast)
        {
            CharacterBody body = characterBody;
            if (!body)
                return;

            // The eased value drives the flare's growth, the ring's thickness and its envelope.
            // The ring's shrink follows its own InOut curve of the raw progress.
            float eased = JujutsuEase.InCubic(cast);
            float reach = JujutsuFxScale.Of(body, 6f);

            castFlare?.Place(body.corePosition);
            // Flare size moves from 0.6 to 2.4 body-scaled units along the eased value. Its
            // strength is the eased value times a flicker of the current time.
            castFlare?.Set(JujutsuFxScale.Of(body, Mathf.Lerp(0.6f, 2.4f, eased)),
                eased * JujutsuEase.FlickerScaled(Time.time, 0.8f, 6f));

            // Once the ring has been dismissed or is no longer alive, only the flare keeps
            // updating.
            if (castRing == null || !castRing.Alive)
                return;

            castRing.Place(body.footPosition + (Vector3.up * 0.1f));

            // The ring starts wide and draws in as the cast completes.
            float collapse = Mathf.Lerp(1f, 0.22f, JujutsuEase.InOut(cast));
            // The ring's radius is reach times a factor moving from 1 toward 0.22. Its thickness
            // goes from 14% to 4% of reach, drawn with 52 segments.
            GojoFx.Ring(castRing, reach * collapse, reach * Mathf.Lerp(0.14f, 0.04f, eased),
                52, castSeed);
            castRing.Envelope(Mathf.Lerp(0.2f, 0.95f, eased));
        }

        private void ShowSeal()
        {
            CharacterBody body = characterBody;
            // Falls back to the state's own transform if the body is gone.
            Vector3 at = body ? body.corePosition : transform.position;
            Color colour = GojoAssets.DomainStar;
            float radius = 32f;
            // Offset from the cast seed so the wave's pattern differs from the cast ring's.
            int seed = castSeed + 31;
            int segments = GojoFx.Segments(radius);

            // The wave and the motes keep to the ground, so they are laid on
            // its collision or they rise to sit in the roof of a cavern.
            JujutsuGroundField ground = GojoFx.Ground(at, radius);
            Vector3 floor = ground != null ? ground.GroundUnder(at, 0.12f) : at;

            GojoShape wave = GojoFx.Shape("GojoDomainSealWave", floor, Quaternion.identity,
                colour, JujutsuFxLayer.Core, 1.1f);
            // The 1.1-second sequence matches the wave's life. At 0.25 it raises a dust burst of
            // radius 9.6 (30% of 32) from the floor, and it dismisses the wave at the end.
            JujutsuFxSequence.Run(1.1f)
                .While(t =>
                {
                    if (wave == null || !wave.Alive)
                        return;

                    // The radius grows out to 32 while the thickness thins from 10% to 2% of it.
                    // Passing the ground and floor height lets the ring follow the terrain.
                    GojoFx.Ring(wave,
                        radius * JujutsuEase.OutExpo(t),
                        radius * Mathf.Lerp(0.10f, 0.02f, JujutsuEase.OutCubic(t)),
                        segments, seed, ground, floor.y);
                    wave.Envelope(JujutsuEase.Snap(t, 0.16f));
                })
                .At(0.25f, () => JujutsuMotes.Burst(floor, Vector3.up, colour, radius * 0.30f,
                    JujutsuMoteKind.Dust, 0))
                .Then(() => wave?.Dismiss());

            JujutsuFxShake.Domain(at, radius);
            // A 0.07-second hit stop on the caster marks the seal.
            JujutsuFxHitStop.Hold(body, 0.07f);
            JujutsuFxLights.Borrow(at, Color.Lerp(colour, Color.white, 0.3f),
                14f, radius * 0.6f, 0.35f);

            float nearness = JujutsuFxScreen.Nearness(at, ScreenReach);
            // The flash weakens with distance: a nearness of 0.5 gives alpha 0.275, and below 0.02
            // no flash is made.
            if (nearness > 0.02f)
                JujutsuFxScreen.Flash(new Color(0.82f, 0.7f, 1f, 0.55f * nearness), 0.35f);
        }

        private void DropCastVisuals()
        {
            // Null-conditional, and the fields are nulled right after, so calling this at the seal
            // and again in OnExit dismisses the flare and the ring at most once.
            castFlare?.Dismiss();
            castRing?.Dismiss();
            castFlare = null;
            castRing = null;

            // The star and the ring mean the cast; the sphere means the
            // field that the seal now keeps up.
            JujutsuMotes.Stop(castMotes);
            castMotes = null;
        }

        private void UpdateClosingBarrier()
        {
            // At most one shell spawns per tick. Shell n needs age of at least 0.4 times n, and no
            // shell spawns after the seventh.
            if (closedShells >= 7 || fixedAge < Settle * closedShells)
                return;

            // Even shells use the glow colour and odd shells the star colour. The shell index is
            // passed along as well.
            DomainBarrierVisual.SpawnClosingShell(characterBody.corePosition,
                closedShells % 2 == 0 ? GojoAssets.DomainGlow : GojoAssets.DomainStar,
                32f, closedShells, GojoTechniqueStyle.Purple);
            closedShells++;
        }

        private void LockMovement()
        {
            // Non-authority copies leave the motor and the direction alone.
            if (!isAuthority)
                return;
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }

            // Skips re-facing when lockedFacing is near zero, so a vertical forward at entry never
            // zeroes the facing.
            if (characterDirection && lockedFacing.sqrMagnitude > 0.01f)
            {
                characterDirection.moveVector = lockedFacing;
                characterDirection.forward = lockedFacing;
            }
        }

        // Puts the body machine into a hold state for the length of the
        // cast, so moving cannot pull the body out of it.
        private void HoldBody()
        {
            if (!isAuthority)
                return;

            EntityStateMachine body = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!body)
                return;

            // When the body machine already has a pending state that only a
            // priority skill may interrupt, and the utility runs on it,
            // refund the utility's charge.
            if (body.HasPendingState()
                && !body.CanInterruptState(InterruptPriority.Any)
                && body.CanInterruptState(InterruptPriority.PrioritySkill)
                && skillLocator && skillLocator.utility
                && skillLocator.utility.stateMachine == body)
            {
                CursedEnergySkillDef.Refund(skillLocator.utility);
            }

            // Asks to replace the body machine's current state at Pain priority. A refusal is
            // logged, and the cast goes on without the hold.
            if (!body.SetInterruptState(new GojoCastHoldState(), InterruptPriority.Pain))
            {
                Plugin.Log.LogWarning("domain: body hold refused running="
                    + (body.state?.GetType().Name ?? "nothing"));
            }
        }

        public override void OnExit()
        {
            if (gravitySuspended)
            {
                gravitySuspended = false;
                if (characterMotor)
                    characterMotor.useGravity = true;
            }
            cutIn?.Release();
            cutIn = null;
            RootedArmorController.Find(characterBody)?.Pop();

            // Said before the refund branch so the reason is never hidden
            // behind the refund that will happen just after it.
            if (!activated && !isAuthority && NetworkServer.active)
            {
                Plugin.Log.LogWarning("domain: server copy exited unsealed age="
                    + fixedAge.ToString("0.000") + "s seal=" + CastDuration.ToString("0.#")
                    + "s cause=interrupt-or-outran");
            }

            // Authority only, so the charge comes back once per cast when the seal never formed.
            if (!activated && isAuthority)
                CursedEnergySkillDef.Refund(activatorSkillSlot);

            // Clears the cast visuals if the state ends before the seal.
            DropCastVisuals();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Anything below PrioritySkill cannot cut the cast.
            return InterruptPriority.PrioritySkill;
        }
    }
}
