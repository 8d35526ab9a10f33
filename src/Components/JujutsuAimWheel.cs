using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Reads the mouse wheel while a skill is loaded, so the notches walk the option without
    // reaching for a key. The value gathered while listening is handed over on Consume and
    // cleared when listening ends.
    internal sealed class JujutsuAimWheel : MonoBehaviour
    {
        // Bounds what accumulates between reads, so a misreading cannot jump far.
        private const float MostNotchesPerTick = 16f;

        private float gathered;
        private bool listening;

        /// <summary>
        /// Returns the wheel already on the host, so a host never carries two. A missing host gives
        /// null.
        /// </summary>
        internal static JujutsuAimWheel Attach(GameObject host)
        {
            if (!host) return null;
            JujutsuAimWheel wheel = host.GetComponent<JujutsuAimWheel>();
            return wheel ? wheel : host.AddComponent<JujutsuAimWheel>();
        }

        internal void Begin()
        {
            gathered = 0f;
            listening = true;
        }

        internal void End()
        {
            listening = false;
            gathered = 0f;
        }

        // Notches accumulated since the last call, then reset. Fractional, so a slow spin that
        // never reaches a whole notch accrues instead of being lost, and positive is up.
        internal float Consume()
        {
            float notches = gathered;
            gathered = 0f;
            return notches;
        }

        void Update()
        {
            if (!listening) return;

            // While input is blocked, the wheel is neither claimed nor read, so those frames add
            // nothing.
            if (JujutsuInput.IsBlocked) return;

            // A used notch must not also select an item, so the wheel is claimed for this frame.
            JujutsuInput.ClaimWheel();

            // Clamped in both directions. For example, 15 gathered plus a 3-notch frame gives 16,
            // not 18.
            gathered = Mathf.Clamp(gathered + Input.mouseScrollDelta.y, -MostNotchesPerTick, MostNotchesPerTick);
        }

        void OnDisable()
        {
            // A disabled wheel stops listening and drops what it gathered, so enabling it again
            // needs a fresh Begin.
            End();
        }
    }
}
