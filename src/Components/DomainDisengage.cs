using GojoSatoruMod.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // A domain standing open can be put down before its timer runs out, by pressing its key again.
    internal static class DomainDisengage
    {
        // Below this a press is swallowed: it belongs to the key-down that opened the room,
        // not to the wish to close it.
        internal const   float MinStandSeconds = 0.4f;

        // Share of the entry cost handed back, scaled by the part of the clock left unused.
        internal const   float RefundShare = 0.5f;

        /// <summary>
        /// Must run on every peer before Announce is used, since R2API only handles message types
        /// it has registered.
        /// </summary>
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<DomainPressMessage>();
        }

        // True when something stood here and the press was taken.
        internal static bool Request(GameObject body, DomainPress reason)
        {
            if(!body)
            {
                return false;
            }

            // A body may carry several closable domains. The press counts if any one of them
            // stands.
            IDomainClosable[] all = body.GetComponents<IDomainClosable>();
            bool standing   = false;
            bool settled    = false;
            bool willRefund = false;
            bool willExtend = false;
            for(int i = 0; i < all.Length; i++)
            {
                if(all[i] == null || !all[i].DomainStanding)
                {
                    continue;
                }

                standing = true;
                // Only domains past the stand-off decide the refund and the extend. A fresh one
                // still makes the press count as taken.
                if(all[i].DomainStoodSeconds >= MinStandSeconds)
                {
                    settled = true;
                    willRefund |= all[i].DomainOnPaidTime;
                    willExtend |= all[i].DomainExtended;
                }
            }

            if(!standing)
            {
                return false;
            }

            // The press is taken but changes nothing, so the key-down that opened the room cannot
            // close it.
            if(!settled)
            {
                return true;
            }

            // While the domain is still on paid time, the press toggles whether it will be
            // sustained past its clock instead of closing it.
            if(reason == DomainPress.Disengage && willRefund)
            {
                // If any settled domain is already extended, the press becomes ExtendOff;
                // otherwise it becomes ExtendOn.
                reason = willExtend ? DomainPress.ExtendOff : DomainPress.ExtendOn;
                DomainKeyHold.Watch(body);
            }

            // Applied here first and sent on after, so the presser does not wait a round trip.
            ApplyLocally(body, reason);
            Announce(body, reason);
            return true;
        }

        // Closes without the stand-off check: there was no press to swallow.
        internal static void CloseNow(GameObject body)
        {
            if(!body)
            {
                return;
            }

            ApplyLocally(body, DomainPress.Disengage);
            Announce(body, DomainPress.Disengage);
        }

        internal static void ApplyLocally(GameObject body, DomainPress reason)
        {
            if(!body)
            {
                return;
            }

            IDomainClosable[] all = body.GetComponents<IDomainClosable>();
            for(int i = 0; i < all.Length; i++)
            {
                if(all[i] != null && all[i].DomainStanding)
                {
                    all[i].AcceptDomainPress(reason);
                }
            }
        }

        internal static void Announce(GameObject body, DomainPress reason)
        {
            if(!body)
            {
                return;
            }

            NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
            // A body without a NetworkIdentity keeps the local effect but is never announced.
            if(!identity)
            {
                return;
            }

            // The last argument is true only on messages the server sends.
            if(NetworkServer.active)
            {
                new DomainPressMessage(identity.netId, (byte)reason, true)
                    .Send(NetworkDestination.Clients);
                return;
            }

            new DomainPressMessage(identity.netId, (byte)reason, false).Send(NetworkDestination.Server);
        }

        internal static float EntryCost(CursedEnergyController energy, GenericSkill slot)
        {
            if(!energy)
            {
                return 0.0f;
            }

            float cost = energy.PeekRecordedSpend(slot);
            if(cost > 0.0f)
            {
                return cost;
            }

            // Nothing was recorded for this activation: fall back to 90% of the maximum.
            return energy.Maximum * CursedEnergyCosts.DomainFraction;
        }

        internal static void PayRefund(CharacterBody body, float entryCost, float remaining,
            float duration)
        {
            // Each guard ends with nothing restored. The duration check also keeps the division
            // below from dividing by zero.
            if(!body || entryCost <= 0.0f || remaining <= 0.0f || duration <= 0.0f)
            {
                return;
            }

            CursedEnergyController energy = body.GetComponent<CursedEnergyController>();
            if(!energy)
            {
                return;
            }

            // An entry cost of 100 with 6.5 of 13 s left gives 0.5 × 100 × 0.5 = 25. More time
            // left than the duration is clamped to the full half.
            float refund = RefundShare * entryCost * Mathf.Clamp01(remaining / duration);
            if(refund <= 0.0f)
            {
                return;
            }

            energy.Restore(refund);
            Plugin.Log.LogInfo(
                $"domain: closed early remaining={remaining:0.00}s " +
                $"duration={duration:0.00}s refund={refund:0.0} " +
                $"share={RefundShare:0.00} entry={entryCost:0.0} " +
                $"strain=kept");
        }
    }
}
