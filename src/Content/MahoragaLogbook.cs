using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Mahoraga's logbook page, under the Monsters tab. It is carried on the body's DeathRewards, and can also be granted directly to
    /// the player who calls him.
    /// </summary>
    internal static class MahoragaLogbook
    {
        /// <summary>
        /// Unlocks are stored by this name. Renaming it takes the page away from players who
        /// already hold it.
        /// </summary>
        internal const string UnlockableName = "Logs.MahoragaBody.0";

        internal static UnlockableDef Def { get; private set; }

        /// <summary>Once, while the content is being built.</summary>
        internal static void Initialize()
        {
            // A second call returns here, so the page is never added to the content pack twice.
            if (Def)
            {
                return;
            }

            Def = ScriptableObject.CreateInstance<UnlockableDef>();
            Def.cachedName = UnlockableName;
            Def.nameToken = "CODEX_MAHORAGA_LOG_NAME";

            // Not hidden: before it is held it shows its own how-to line, which says what opens it.
            Def.hidden = false;
            Def.getHowToUnlockString = () => Language.GetString("CODEX_MAHORAGA_LOG_HOWTO");
            Def.getUnlockedString = () => Language.GetString("CODEX_MAHORAGA_LOG_NAME");

            JujutsuContentPack.Unlockables.Add(Def);
            Plugin.Log.LogInfo($"logbook: page registered name={UnlockableName}");
        }

        /// <summary>
        /// Puts the page on the body prefab's DeathRewards, adding the component if the prefab has none.
        /// </summary>
        internal static void Attach(GameObject bodyPrefab)
        {
            // Called before Initialize, this does nothing, and the prefab gets no page.
            if (!bodyPrefab || !Def)
            {
                return;
            }

            var rewards = bodyPrefab.GetComponent<DeathRewards>();
            if (!rewards)
            {
                rewards = bodyPrefab.AddComponent<DeathRewards>();
            }

            rewards.logUnlockableDef = Def;

            // The prefab never drops the page by itself; MakeHisLogCertain raises the chance on a given body.
            rewards.useLogbookDropChanceOverride = true;
            // With the override set to zero, a plain kill never drops the page. Only bodies passed
            // to MakeHisLogCertain can drop it.
            rewards.logbookDropChanceOverride = 0f;
            Plugin.Log.LogInfo("logbook: page attached target=body_prefab tab=monsters");
        }

        /// <summary>
        /// Makes this body certain to drop the page when it dies, if it carries one.
        /// </summary>
        internal static void MakeHisLogCertain(CharacterBody body)
        {
            if (!body)
            {
                return;
            }

            var rewards = body.GetComponent<DeathRewards>();
            // Bodies whose prefab was never given the page are left untouched.
            if (!rewards || !rewards.logUnlockableDef)
            {
                return;
            }

            rewards.useLogbookDropChanceOverride = true;
            // The override is a percentage, so 100 makes the drop certain.
            rewards.logbookDropChanceOverride = 100f;
        }

        /// <summary>
        /// Grants the page to the player who called him. Server only.
        /// </summary>
        internal static void Met(CharacterBody summoner)
        {
            // GrantUnlockToSinglePlayer needs a live run. Outside one, nothing is granted.
            if (!NetworkServer.active || !Def || !summoner || !Run.instance)
            {
                return;
            }

            // Only the summoner gets the page here. Other players still need his death drop.
            Run.instance.GrantUnlockToSinglePlayer(Def, summoner);
            Plugin.Log.LogInfo($"logbook: page granted player={summoner.GetDisplayName()} via=summon");
        }
    }
}
