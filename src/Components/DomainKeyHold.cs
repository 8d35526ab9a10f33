using RoR2;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Components
{
    // End the room early, but only if the key is held this long. Timed on unscaled time.
    internal sealed class DomainKeyHold : MonoBehaviour
    {
        internal const float HoldSeconds = 0.5f;

        /// <summary>
        /// This is static, so only one body's hold is tracked at a time. Another body's Watch
        /// replaces it.
        /// </summary>
        private static DomainKeyHold watching;

        private float pressedAt;

        internal static float ProgressFor(GameObject body)
        {
            if (!watching || !body || watching.gameObject != body) return 0f;
            // For example, 0.25 s after the press this gives 0.5. Past HoldSeconds it stays at 1.
            return Mathf.Clamp01((Time.unscaledTime - watching.pressedAt) / HoldSeconds);
        }

        // One accumulator at a time. A second press arriving while it is counting rebases it.
        internal static void Watch(GameObject body)
        {
            if (!body) return;
            DomainKeyHold hold = body.GetComponent<DomainKeyHold>();
            if (!hold) hold = body.AddComponent<DomainKeyHold>();
            hold.pressedAt = Time.unscaledTime;
            // A hold left disabled by a release is resumed here, and starting one takes the singleton over.
            hold.enabled = true;
            watching = hold;
        }

        private void Update()
        {
            // A component whose place was taken by another Watch switches itself off without
            // acting.
            if (watching != this) { enabled = false; return; }
            // Letting go, blocked input or lost authority cancels the hold without closing
            // anything.
            if (JujutsuInput.IsBlocked || !Util.HasEffectiveAuthority(gameObject) || !JujutsuInput.GetKey(JujutsuConfig.DomainKey))
            {
                Release();
                return;
            }
            if (Time.unscaledTime - pressedAt < HoldSeconds) return;
            // Release comes before the close, so one hold closes at most once and not on every
            // later frame.
            Release();
            IDomainClosable[] rooms = GetComponents<IDomainClosable>();
            for (int i = 0; i < rooms.Length; i++)
            {
                // The room closes only if some closable on the body is standing and on paid time.
                // The break makes sure CloseNow runs once.
                if (rooms[i] == null || !rooms[i].DomainStanding || !rooms[i].DomainOnPaidTime) continue;
                DomainDisengage.CloseNow(gameObject);
                break;
            }
        }

        private void Release()
        {
            if (watching == this) watching = null;
            enabled = false;
        }

        private void OnDisable()
        {
            if (watching == this) watching = null;
        }
    }
}
