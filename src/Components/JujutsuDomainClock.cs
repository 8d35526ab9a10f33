using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A domain's clock as a strip slot draws it: paid time running down (full while the cast is still
    // being performed), or the rent paid each second while it is sustained past its paid time.
    internal struct JujutsuDomainClock
    {
        internal JujutsuDomainPhase Phase { get; private set; }
        internal bool Sustains { get; private set; }
        // How far a held close press has come, 0 to 1.
        internal float CloseProgress { get; set; }
        internal float Rent { get; private set; }
        internal float Seconds { get; private set; }
        internal float Fraction { get; private set; }

        internal static JujutsuDomainClock Of(float remaining, float full, bool casting, bool sustains, float rent)
        {
            JujutsuDomainClock clock = new JujutsuDomainClock { Sustains = sustains, Rent = rent };
            if (rent > 0f)
            {
                clock.Phase = JujutsuDomainPhase.Rented;
            }
            else if (remaining > 0f || casting)
            {
                clock.Phase = JujutsuDomainPhase.Paid;
                clock.Seconds = remaining > 0f ? remaining : Mathf.Max(0f, full);
                clock.Fraction = full > 0f ? Mathf.Clamp01(clock.Seconds / full) : 1f;
            }
            return clock;
        }
    }
}
