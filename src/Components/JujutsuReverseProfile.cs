using UnityEngine;

namespace GojoSatoruMod.Components
{
    // One survivor's Reverse Cursed Technique, handed to JujutsuReverseCursed.Attach and found again by the body's name token.
    internal sealed class JujutsuReverseProfile
    {
        // Share of combined health healed each second at full focus.
        internal float HealRate;
        // Seconds of holding before focus is whole.
        internal float FocusSeconds;
        // Energy each second of the channel, before the surge.
        internal float RentPerSecond;
        // The reserve's cap, as a share of combined health.
        internal float BankCap;
        // Share of the health a hit takes that goes into the reserve.
        internal float BankFill;
        // A mobile channel walks at MobileSpeed of the body's speed; otherwise it roots.
        internal bool Mobile;
        /// <summary>
        /// Matters only when Mobile is set: 0.5 walks at half the body's speed.
        /// </summary>
        internal float MobileSpeed;
        internal Sprite Icon;
        internal Color Accent;
        internal string TokenPrefix;
        // Whether the channel may heal a hurt ally under the aim instead.
        internal bool Output;
    }
}
