/*
 * Scales down the experience the game awards to the mod's own survivors when every player in the
 * run plays one of them, and otherwise leaves the award untouched. Initialize installs a hook
 * around ExperienceManager.AwardExperience once, and the hook adjusts the amount before passing it
 * on to the original method.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuExperienceController
    {
        /// <summary>
        /// Example: an award of 100 becomes floor(35) = 35, while 2 becomes floor(0.7) = 0 and is
        /// raised to the minimum of 1.
        /// </summary>
        internal const float KillExperienceMultiplier = 0.35f;

        private static bool initialized;
        /// <summary>
        /// Set after the first mixed-lobby line so that note is logged only once per load.
        /// </summary>
        private static bool mixedLogged;

        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            On.RoR2.ExperienceManager.AwardExperience += AwardExperience;
        }

        private static void AwardExperience(
            On.RoR2.ExperienceManager.orig_AwardExperience original,
            ExperienceManager self, Vector3 origin, CharacterBody recipient, ulong amount)
        {
            // A zero award passes through unchanged, so scaling never turns zero into the minimum
            // of 1.
            if (recipient && IsOurs(recipient) && amount > 0)
            {
                if (EveryPlayerIsOurs())
                {
                    amount = (ulong)Mathf.Max(
                        1f, Mathf.Floor(amount * KillExperienceMultiplier));
                }
                else if (!mixedLogged)
                {
                    mixedLogged = true;
                    Plugin.Log.LogInfo(
                        "Experience: mixed lobby, vanilla curve for " + recipient.GetDisplayName() +
                        " (the team shares one level)");
                }
            }
            original(self, origin, recipient, amount);
        }

        private static bool IsOurs(CharacterBody body)
        {
            return body.GetComponent<CursedEnergyController>()
                || Content.JujutsuOurSurvivors.Includes(body);
        }

        private static bool EveryPlayerIsOurs()
        {
            // Players without a master or outside the Player team are ignored, and an empty player
            // list counts as all ours.
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc ? pcmc.master : null;
                if (!master || master.teamIndex != TeamIndex.Player)
                {
                    continue;
                }
                CharacterBody body = master.GetBody();
                if (body)
                {
                    if (IsOurs(body))
                    {
                        continue;
                    }
                    return false;
                }
                // A player with no live body is judged by its master's body prefab; with no prefab
                // either, that player does not block scaling.
                if (master.bodyPrefab && !Content.JujutsuOurSurvivors.Includes(
                        BodyCatalog.FindBodyIndex(master.bodyPrefab)))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
