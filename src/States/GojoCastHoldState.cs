using EntityStates;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The body's state while a domain is being cast.
    ///
    /// It holds the body on the Pain tier until the domain cast on the
    /// weapon machine has ended or its own deadline has passed.
    /// </summary>
    public sealed class GojoCastHoldState : BaseState
    {
        /// <summary>
        /// The extra second is a backstop that releases the body even if the weapon machine never
        /// leaves the domain cast.
        /// </summary>
        private const float Ceiling = DomainExpansionState.CastDuration + (1f);

        private EntityStateMachine weapon;

        public override void OnEnter()
        {
            base.OnEnter();
            // If no machine is named "Weapon", this stays null, casting reads false, and the hold
            // ends on the first authority tick.
            weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");

            // Running or sprint animations would play over the cast, and a
            // grounded motor would push the body along while it holds still.
            if (characterBody)
                characterBody.isSprinting = false;
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
                return;

            // Keep the motor still on every tick of the hold.
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }

            // Over when the weapon machine leaves the domain cast or when
            // the deadline passes.
            bool casting = weapon && weapon.state is DomainExpansionState;
            if (!casting || fixedAge >= Ceiling)
            {
                // A state already queued, such as one from an interrupt, is left in place rather
                // than overwritten with main.
                if (!outer.HasPendingState())
                    outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Only interrupts of Pain priority or higher can replace the hold.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }
}
