using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // One standing domain's sustain, as a plain object: the toggle that decides whether it is sustained, and the rent.
    //
    // Both machines construct the same object and feed it the same press stream.
    internal sealed class DomainSustain
    {
        // Off authority, the sustain ends after this many seconds.
        internal const float OffAuthorityFailSafeSeconds = 1200f;
        // The extra lifetime added to the room's duration for its ceiling.
        internal const float UnboundedLifetimeSeconds = 1200f;

        // The rent grows as 1 + RentGrowth * (sustained / base duration).
        internal const float RentGrowth = 2f;

        private float baseDuration;
        private float upkeepPerSecond;
        private float rentPerSecond;
        private float sustained;
        private bool active;
        // What the caster set the toggle to last, on whichever machine is deciding.
        private bool wanted;
        /// <summary>
        /// float.MaxValue means no cap until Arm is called.
        /// </summary>
        private float armedCap = float.MaxValue;

        internal bool Wanted { get { return wanted; } }

        // Only the extension presses count, and the toggle only moves while the sustain is not running.
        internal bool AcceptPress(DomainPress reason)
        {
            if (reason != DomainPress.ExtendOn && reason != DomainPress.ExtendOff) return false;
            // While running, presses are accepted but do not change the toggle.
            if (!active) wanted = reason == DomainPress.ExtendOn;
            return true;
        }

        internal bool Active { get { return active; } }

        internal float Sustained { get { return sustained; } }
        internal float RentPerSecond { get { return rentPerSecond; } }

        // The current rent while the sustain runs, zero otherwise.
        internal float LiveRent
        {
            get { return active ? rentPerSecond : 0f; }
        }

        // The most seconds the authority sustains before the cap is reached.
        internal void Arm(float sustainSeconds)
        {
            // A negative value clamps to 0, which ends the sustain on the first tick.
            armedCap = Mathf.Max(0f, sustainSeconds);
        }

        internal float Remaining
        {
            get { return 0f; }
        }

        // A flat 90 CE spread over the duration as a per second cost.
        internal static float UpkeepFor(float duration)
        {
            // For example, a 30 s duration costs 3 CE per second. A duration of zero or less costs
            // nothing.
            return duration > 0f ? 90f / duration : 0f;
        }

        // The longest a room runs: its duration plus the fixed ceiling allowance.
        internal static float CeilingLifetime(float duration)
        {
            // For example, a 30 s duration gives 1230 s.
            return Mathf.Max(0f, duration) + UnboundedLifetimeSeconds;
        }

        internal static float CeilingLifetime(float duration, bool authority)
        {
            return authority ? CeilingLifetime(duration) : Mathf.Max(0f, duration) + UnboundedLifetimeSeconds;
        }

        internal bool Begin(float roomDuration, float rent, bool authority)
        {
            // The authority only begins a sustain the caster asked for.
            if (authority && !wanted) return false;
            baseDuration = Mathf.Max(0f, roomDuration);
            upkeepPerSecond = Mathf.Max(0f, rent);
            rentPerSecond = upkeepPerSecond;
            sustained = 0f;
            // A zero duration never becomes active.
            active = baseDuration > 0f;
            return active;
        }

        // One frame of sustaining. Never destroys anything; ending leaves cleanup to the owner.
        internal DomainSustainStep Tick(float deltaTime, CursedEnergyController energy, bool authority)
        {
            if (!active) return DomainSustainStep.Continue;
            // A negative delta adds nothing.
            sustained += Mathf.Max(0f, deltaTime);
            // The authority ends at the armed cap, everyone else at the fail safe.
            float limit = authority ? armedCap : OffAuthorityFailSafeSeconds;
            // The test is >=, so a cap of 0 ends on the first tick.
            if (sustained >= limit)
            {
                active = false;
                return DomainSustainStep.CapReached;
            }
            // The rent grows with how long this room has run. Only the authority spends it.
            rentPerSecond = upkeepPerSecond * (1f + RentGrowth * (baseDuration > 0f ? sustained / baseDuration : 0f));
            if (!authority) return DomainSustainStep.Continue;
            // A missing controller or a failed spend ends the sustain as Exhausted.
            if (!energy || !energy.TrySpendUnstrained(rentPerSecond * Mathf.Max(0f, deltaTime))) { active = false; return DomainSustainStep.Exhausted; }
            return DomainSustainStep.Continue;
        }

        internal void Stop()
        {
            active = false;
            // The toggle is cleared too, so the authority needs a fresh ExtendOn before the next
            // Begin.
            wanted = false;
            sustained = 0f;
            baseDuration = 0f;
            upkeepPerSecond = 0f;
            rentPerSecond = 0f;
            armedCap = float.MaxValue;
        }
    }
}
