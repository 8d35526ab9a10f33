using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Mouse wheel adjusts the red slider only while choosing or charging the orb. It
    /// never accumulates between uses and never claims the wheel during normal play.
    /// </summary>
    internal sealed class GojoOrbCameraController : MonoBehaviour
    {
        private float pendingScrollInput;

        internal bool IsControllingOrb { get; private set; }

        internal void BeginControl()
        {
            pendingScrollInput = 0f;
            IsControllingOrb = true;
        }

        internal void EndControl()
        {
            IsControllingOrb = false;
            pendingScrollInput = 0f;
        }

        private void Update()
        {
            // While input is blocked the wheel is neither claimed nor read.
            if (!IsControllingOrb || JujutsuInput.IsBlocked)
            {
                return;
            }
            JujutsuInput.ClaimWheel();
            // Positive wheel lengthens the chosen distance.
            pendingScrollInput = Mathf.Clamp(pendingScrollInput + Input.mouseScrollDelta.y, -12f, 12f);
        }

        /// <summary>
        /// Each read returns the pending scroll and resets it, so one scroll is applied once.
        /// </summary>
        internal float ConsumeScrollInput()
        {
            float result = pendingScrollInput;
            pendingScrollInput = 0f;
            return result;
        }
    }
}
