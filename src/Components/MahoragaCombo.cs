using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Which swing is next, for the spin attack.

    internal sealed class MahoragaCombo : MonoBehaviour
    {
        internal const float ResetDelay = 2f;

        private int index;
        private float lastSwing;

        // Starts over from the first swing after ResetDelay seconds without one.
        internal int Next(int length)
        {
            if (length <= 0)
            {
                // A non-positive length returns 0 without touching the timer or the index.
                return 0;
            }
            if (Time.fixedTime - lastSwing > ResetDelay)
            {
                index = 0;
            }
            lastSwing = Time.fixedTime;

            // The modulo keeps the result in range if length shrinks between calls; for example,
            // index 4 at length 3 gives swing 1.
            int chosen = index % length;
            index = chosen + 1;
            return chosen;
        }
    }
}
