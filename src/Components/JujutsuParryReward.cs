/*
 * Gives a living body the SureProc buff on the server, but only when the run enables the Parry
 * equipment's expansion or the equipment needs none. A body already holding the buff gets nothing
 * more, and only the first grant is logged.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components {
    /// <summary>Parry reward for the DLC3 "Sure Proc" buff, gated on the DLC3 expansion being enabled.</summary>
    internal static class JujutsuParryReward {
        /// <summary>
        /// Static and never reset, so only the first grant is logged.
        /// </summary>
        private static bool logged;

        internal static void Grant(CharacterBody body) {
            if (!NetworkServer.active || !body
                || !body.healthComponent || !body.healthComponent.alive
                || !Dlc3On()) {
                return;
            }

            BuffDef surePrize = DLC3Content.Buffs.SureProc;
            // Keeps repeated parries from stacking the buff.
            if (body.HasBuff(surePrize)) return;

            body.AddBuff(surePrize);
            if (!logged) { logged = true; Plugin.Log.LogInfo("parry reward: sure proc to " + body.GetDisplayName()); }
        }

        private static bool Dlc3On() {
            BuffDef buff = DLC3Content.Buffs.SureProc;
            EquipmentDef parry = DLC3Content.Equipment.Parry;
            Run run = Run.instance;

            // A buffIndex of None means the buff isn't registered. The expansion is read from the
            // Parry equipment, not from the buff.
            return buff && buff.buffIndex != BuffIndex.None && parry && run
                   && (!parry.requiredExpansion || run.IsExpansionEnabled(parry.requiredExpansion));
        }
    }
}
