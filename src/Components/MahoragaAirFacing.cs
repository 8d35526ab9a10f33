using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // In the air, hold the flat forward the body had when it left the ground,
    // every FixedUpdate, until it lands again.

    [DefaultExecutionOrder(500)]
    internal sealed class MahoragaAirFacing : MonoBehaviour
    {
        private CharacterMotor motor;
        private CharacterDirection direction;
        private Vector3 held;
        private bool holding;

        private void Awake()
        {
            motor = GetComponent<CharacterMotor>();
            direction = GetComponent<CharacterDirection>();
        }

        private void FixedUpdate()
        {
            if (!motor || !direction)
            {
                return;
            }

            // Landing drops the hold, so the next takeoff captures a fresh heading.
            if (motor.isGrounded)
            {
                holding = false;
                return;
            }

            // Lock onto whatever direction the body was facing when it
            // left the ground, then hold that.
            if (!holding)
            {
                Vector3 flat = Vector3.ProjectOnPlane(direction.forward, Vector3.up);
                // When facing straight up or down there is no flat heading. Nothing is held, and
                // the next step tries again.
                if (flat.sqrMagnitude < 0.0001f)
                {
                    return;
                }
                held = flat.normalized;
                holding = true;
            }

            // Rewritten every airborne step, overriding any turn made earlier in the step, and the
            // move vector is pointed the same way.
            direction.forward = held;
            direction.moveVector = held;
        }
    }
}
