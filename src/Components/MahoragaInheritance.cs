using System;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Mahoraga carries the items his summoner carries, picked up as they pick them up, all but
    /// the ring that calls him. What he carries is borrowed, so nothing may steal it from him.
    /// </summary>
    internal sealed class MahoragaInheritance : MonoBehaviour
    {
        private static bool reportedSteal;

        private CharacterMaster master;
        private Inventory lender;

        /// <summary>Mithrix's theft passes over him: his items are copies, and taking them would double what is stolen.</summary>
        internal static void InstallStealGuard()
        {
            On.RoR2.ItemStealController.StartSteal += Guard;
            Plugin.Log.LogInfo("inheritance: steal guard installed skips=mahoraga");
        }

        private static void Guard(On.RoR2.ItemStealController.orig_StartSteal original, ItemStealController self, Func<CharacterMaster, bool> filter)
        {
            original(self, candidate => filter(candidate) && !candidate.GetComponent<MahoragaInheritance>());
            if (!reportedSteal)
            {
                reportedSteal = true;
                Plugin.Log.LogInfo("inheritance: steal started mahoraga=skipped");
            }
        }

        internal void Bind(CharacterMaster summoner)
        {
            master = GetComponent<CharacterMaster>();
            lender = summoner ? summoner.inventory : null;
            if (!lender)
            {
                return;
            }

            lender.onInventoryChanged += Copy;
            Copy();
            Plugin.Log.LogInfo("inheritance: bound summoner=" + summoner.name + " ring=kept");
        }

        private void Copy()
        {
            master.inventory.CopyItemsFrom(lender, index => !MahoragaItem.Def || index != MahoragaItem.Def.itemIndex);
        }

        private void OnDestroy()
        {
            if (lender)
            {
                lender.onInventoryChanged -= Copy;
            }
        }
    }
}
