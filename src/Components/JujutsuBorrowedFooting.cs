using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Lends a body fall-damage immunity while a dash runs, then keeps it for a short linger,
    // or until the body lands when the dash ends in the air.
    [DefaultExecutionOrder(-150)]
    internal sealed class JujutsuBorrowedFooting : MonoBehaviour
    {
        internal const float Linger = 1f;

        // The longest wait for landing before the linger starts anyway.
        internal const float Airborne = 4f;

        // A grounded reading this soon after release may be left over from takeoff.
        const float StaleGround = 0.25f;

        CharacterBody body;
        CharacterMotor motor;
        bool borrowed;
        float lingerLeft;
        bool waiting;
        float waitLeft;

        /// <summary>
        /// Releasing with untilLanded waits up to 4 s for landing, then lingers 1 s. Releasing
        /// without it lingers 1 s. A body with no rider ignores a release. The body must not be
        /// null.
        /// </summary>
        internal static void Borrow(CharacterBody body, bool borrowing, bool untilLanded = false)
        {
            JujutsuBorrowedFooting rider = body.GetComponent<JujutsuBorrowedFooting>();
            if (!rider)
            {
                if (!borrowing) return;
                rider = body.gameObject.AddComponent<JujutsuBorrowedFooting>();
            }
            rider.borrowed = borrowing;
            rider.lingerLeft = borrowing ? 0f : Linger;
            rider.waiting = !borrowing && untilLanded;
            rider.waitLeft = rider.waiting ? Airborne : 0f;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        void FixedUpdate()
        {
            if (!body || (!borrowed && !waiting && lingerLeft <= 0f)) return;

            if (!borrowed && waiting)
            {
                waitLeft -= Time.fixedDeltaTime;
                // Landing is ignored during the first 0.25 s. Since waitLeft starts at 4, a
                // grounded reading counts only from 3.75. When the wait ends, the linger set at
                // release follows.
                if (waitLeft <= 0f || (motor && motor.isGrounded && waitLeft <= Airborne - StaleGround)) waiting = false;
            }
            else if (!borrowed)
            {
                lingerLeft -= Time.fixedDeltaTime;
                if (lingerLeft <= 0f)
                {
                    Drop();
                    return;
                }
            }

            // Set again every tick, so a flag cleared elsewhere during the hold comes back by the
            // next tick.
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        void Drop()
        {
            // A permanent sure footing keeps the flag; dropping it there would re-open the fall
            // window it exists to close.
            if (!JujutsuSureFooting.Permanent(body)) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
        }
    }
}
