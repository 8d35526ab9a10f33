using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Routes the Reverse Cursed Technique key to the body's hidden slot. A press starts the channel;
    // JujutsuReverseState itself ends it when the key lets go.
    internal sealed class JujutsuReverseKeyController : MonoBehaviour
    {
        bool previousHeld;
        CharacterBody body;
        JujutsuReverseCursed reverse;

        void Update()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled
                || !Util.HasEffectiveAuthority(gameObject))
            {
                // Forgetting the key while blocked means a key still held when the block lifts
                // counts as a fresh press.
                previousHeld = false;
                return;
            }

            bool held = JujutsuInput.GetKey(JujutsuConfig.RctKey);
            // Only the press edge fires. Holding does nothing more, since the channel ends itself
            // on release.
            if (held && !previousHeld)
            {
                if (!reverse) reverse = GetComponent<JujutsuReverseCursed>();
                if (reverse && reverse.Slot) reverse.Slot.ExecuteIfReady();
            }
            previousHeld = held;
        }
    }
}
