/*
 * Runs one diagnostic pass over the content the mod registered and reports the results to the
 * plugin log. RunAfterDelay waits, then calls Run, which walks skills, survivors, buffs, body
 * passives, the Mahoraga logbook page and item, and each expansion. Tokens are tested by asking
 * Language for their text, and icons and sprites by checking they are set. Problems collect in
 * lists, and each list becomes at most one log line. Skills that only AI masters use are set apart
 * first, so their empty icons are reported as info rather than as missing.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // One log line when something we built is wrong: stateless tokens, missing icons, unregistered states.
    internal static class ContentSelfCheck
    {
        private const float DelaySeconds = 12f;

        /// <summary>
        /// Meant to be started as a coroutine: it waits the fixed delay, then yields one frame at a
        /// time until the game reports loading finished, so the catalogues and language tables that
        /// Run queries are filled in.
        /// </summary>
        internal static IEnumerator RunAfterDelay()
        {
            yield return new WaitForSeconds(DelaySeconds);
            while (!RoR2Application.loadFinished)
            {
                yield return null;
            }

            Run();
        }

        internal static void Run()
        {
            List<string> missingTokens = new List<string>();
            List<string> missingIcons = new List<string>();
            List<string> unclaimedIcons = new List<string>();
            List<string> missingStates = new List<string>();
            // Skills reachable from master-driven bodies, minus every skill a survivor body also
            // offers. For example, a skill found in both a mob family and the survivor family is
            // removed here, so its icon is still required.
            HashSet<SkillDef> offeredByAMaster = SkillsOffered(BodiesOurMastersDrive());
            offeredByAMaster.ExceptWith(SkillsOffered(SurvivorBodies()));

            foreach (SkillDef skill in JujutsuContentPack.SkillDefs)
            {
                // Null or destroyed entries in the pack list are skipped rather than reported.
                if (!skill)
                {
                    continue;
                }

                Check(skill.skillNameToken, missingTokens);
                Check(skill.skillDescriptionToken, missingTokens);

                // The AI drives mobs with the full kit, so their cooldowns are icon-less on purpose.
                if (offeredByAMaster.Contains(skill))
                {
                    unclaimedIcons.Add(skill.skillName ?? "<unnamed skill>");
                }
                else if (!skill.icon)
                {
                    missingIcons.Add(skill.skillName ?? "<unnamed skill>");
                }

                // A skill with no activation state type is not checked; a type that is set but has
                // no catalogue index is reported as skillName:TypeName.
                System.Type stateType = skill.activationState.stateType;
                if (stateType != null && EntityStateCatalog.GetStateIndex(stateType) == EntityStateIndex.Invalid)
                {
                    missingStates.Add((skill.skillName ?? "<unnamed skill>") + ":" + stateType.Name);
                }
            }

            // Unregistered states are logged as an error straight away, before the pass-or-warn
            // decision further down.
            if (missingStates.Count > 0)
            {
                Plugin.Log.LogError(
                    $"selfcheck: activation states unregistered count={missingStates.Count}" +
                    " list=" + string.Join(", ", missingStates) +
                    " fix=JujutsuContentPack.EntityStates.Add in the package that owns the skill");
            }

            // The AI-only list is informational and never stops the pass from being reported as
            // passed.
            if (unclaimedIcons.Count > 0)
            {
                Plugin.Log.LogInfo(
                    $"selfcheck: icons skipped ai-only count={unclaimedIcons.Count}" +
                    " list=" + string.Join(", ", unclaimedIcons));
            }

            foreach (SurvivorDef survivor in JujutsuContentPack.SurvivorDefs)
            {
                if (!survivor)
                {
                    continue;
                }

                Check(survivor.displayNameToken, missingTokens);
                Check(survivor.descriptionToken, missingTokens);
                Check(survivor.outroFlavorToken, missingTokens);
            }

            foreach (BuffDef buff in JujutsuContentPack.Buffs)
            {
                if (buff && !buff.iconSprite)
                {
                    missingIcons.Add((buff.name ?? "<unnamed>") + " buff");
                }
            }

            foreach (GameObject body in JujutsuContentPack.BodyPrefabs)
            {
                SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
                // Only a passive marked enabled is expected to carry tokens and an icon.
                if (locator && locator.passiveSkill.enabled)
                {
                    Check(locator.passiveSkill.skillNameToken, missingTokens);
                    Check(locator.passiveSkill.skillDescriptionToken, missingTokens);
                    if (!locator.passiveSkill.icon)
                    {
                        missingIcons.Add(body.name + " passive");
                    }
                }
            }

            CheckMahoragasPage();
            CheckHisRingsPage();

            foreach (RoR2.ExpansionManagement.ExpansionDef expansion in JujutsuContentPack.Expansions)
            {
                CheckExpansionRow(expansion);
            }

            // The passed line depends on tokens, icons and states only; it returns early, so the
            // token and icon warnings below are reached only when something failed.
            if (missingTokens.Count == 0 && missingIcons.Count == 0 && missingStates.Count == 0)
            {
                Plugin.Log.LogInfo(
                    "selfcheck: passed" +
                    $" skills={JujutsuContentPack.SkillDefs.Count}" +
                    $" survivors={JujutsuContentPack.SurvivorDefs.Count}" +
                    " tokens=ok icons=ok states=ok");
                return;
            }

            if (missingTokens.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"selfcheck: tokens unresolved count={missingTokens.Count}" +
                    " list=" + string.Join(", ", missingTokens));
            }

            if (missingIcons.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"selfcheck: icons missing count={missingIcons.Count}" +
                    " list=" + string.Join(", ", missingIcons));
            }
        }

        // A heading is a row only if its display rule exists; if it doesn't, it's absent, not all-on.
        private static void CheckExpansionRow(RoR2.ExpansionManagement.ExpansionDef def)
        {
            if (!def)
            {
                return;
            }

            List<string> missing = new List<string>();
            Check(def.nameToken, missing);
            Check(def.descriptionToken, missing);
            if (missing.Count > 0)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: expansion tokens unresolved name=" + def.name + " list=" + string.Join(", ", missing));
            }

            // A blank tile draws nothing and the heading renders headless.
            if (!def.iconSprite || !def.disabledIconSprite)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: expansion icon missing name=" + def.name +
                    " which=" + (def.iconSprite ? "disabledIcon" : def.disabledIconSprite ? "icon" : "both") +
                    " lobby=blankTile");
            }

            if (def.enabledChoice is null)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: expansion rule not built name=" + def.name + " content=alwaysOn row=absent");
                return;
            }

            Plugin.Log.LogInfo(
                "selfcheck: expansion row in lobby name=" + def.name +
                (RoR2.Run.instance ? " run=" + (RoR2.Run.instance.IsExpansionEnabled(def) ? "on" : "off") : ""));
        }

        /// <summary>
        /// Skips silently when the logbook unlockable was never created, and also when the summon
        /// body or its name token is absent. Only the lore check depends on that body.
        /// </summary>
        private static void CheckMahoragasPage()
        {
            if (!MahoragaLogbook.Def)
            {
                return;
            }

            // An invalid catalogue index means the logbook page can never be opened.
            if (MahoragaLogbook.Def.index == UnlockableIndex.Invalid)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: unlockable not in catalogue name=Logs.MahoragaBody.0 logbook=unopenable");
            }

            CharacterBody body = MahoragaSummon.BodyPrefab ? MahoragaSummon.BodyPrefab.GetComponent<CharacterBody>() : null;
            if (!body || string.IsNullOrEmpty(body.baseNameToken))
            {
                return;
            }

            // Language.GetString hands an unregistered token back unchanged.
            string loreToken = body.baseNameToken.Replace("_NAME", "_LORE");
            if (Language.GetString(loreToken) == loreToken)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: lore token unregistered token=" + loreToken + " logbook=placeholder");
            }
        }

        /// <summary>
        /// The stages run in order and the first failure ends the check, so one run logs at most
        /// one ring line. The item must resolve to a droppable tier with a valid pickup, then have
        /// a pickup icon, before its discovery state is reported.
        /// </summary>
        private static void CheckHisRingsPage()
        {
            ItemDef ring = MahoragaItem.Def;
            if (!ring)
            {
                return;
            }

            ItemTierDef tier = ItemTierCatalog.GetItemTierDef(ring.tier);
            PickupIndex pickup = PickupCatalog.FindPickupIndex(ring.itemIndex);
            if (!tier || !tier.isDroppable || !pickup.isValid)
            {
                Plugin.Log.LogWarning(
                    "selfcheck: ring not in logbook tier=" +
                    (tier ? (tier.isDroppable ? "droppable" : "notDroppable") : "unresolved") +
                    " pickup=" + (pickup.isValid ? "valid" : "invalid"));
                return;
            }

            if (!ring.pickupIconSprite)
            {
                Plugin.Log.LogWarning("selfcheck: ring in logbook icon=null cell=empty");
                return;
            }

            // Discovery is per user profile.
            Plugin.Log.LogInfo(
                "selfcheck: ring in logbook tier=" + ring.tier.ToString() + " " + DiscoveryOf(pickup));
        }

        /// <summary>
        /// Counts the local users whose profile exists and how many of them have discovered the
        /// pickup. For example, two profiles with one discovery give discovered=1/2, and two
        /// discoveries give discovered=all.
        /// </summary>
        private static string DiscoveryOf(PickupIndex pickup)
        {
            int have = 0;
            int profiles = 0;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                // Users without a profile are not counted, so they neither add to nor lower the
                // total.
                UserProfile profile = user?.userProfile;
                if (profile is null)
                {
                    continue;
                }

                profiles++;
                if (profile.HasDiscoveredPickup(pickup))
                {
                    have++;
                }
            }

            if (profiles == 0)
            {
                return "discovered=unknown profiles=0";
            }

            return have == profiles ? "discovered=all" : have == 0 ? "discovered=none drawn=???" : $"discovered={have}/{profiles}";
        }

        // The survivor's own body AND the mob bodies that carry each master, kept apart, so the warning
        // can tell the cooldowns that really are stripped from the ones it is safe to skip.
        private static IEnumerable<GameObject> SurvivorBodies()
        {
            foreach (SurvivorDef survivor in JujutsuContentPack.SurvivorDefs)
            {
                if (survivor && survivor.bodyPrefab)
                {
                    yield return survivor.bodyPrefab;
                }
            }
        }

        /// <summary>
        /// Yields the body prefab of each master prefab that has a CharacterMaster with a body set.
        /// It is paired with SurvivorBodies to find the skills that only the AI uses.
        /// </summary>
        private static IEnumerable<GameObject> BodiesOurMastersDrive()
        {
            foreach (GameObject master in JujutsuContentPack.MasterPrefabs)
            {
                CharacterMaster characterMaster = master ? master.GetComponent<CharacterMaster>() : null;
                if (characterMaster && characterMaster.bodyPrefab)
                {
                    yield return characterMaster.bodyPrefab;
                }
            }
        }

        /// <summary>
        /// Gathers every skill variant from every GenericSkill family on the given bodies. The set
        /// removes duplicates when several bodies share a family. Both producers above yield only
        /// non-null bodies.
        /// </summary>
        private static HashSet<SkillDef> SkillsOffered(IEnumerable<GameObject> bodies)
        {
            HashSet<SkillDef> offered = new HashSet<SkillDef>();
            foreach (GameObject body in bodies)
            {
                foreach (GenericSkill cooldown in body.GetComponents<GenericSkill>())
                {
                    SkillFamily family = cooldown ? cooldown.skillFamily : null;
                    if (!family || family.variants is null)
                    {
                        continue;
                    }

                    foreach (SkillFamily.Variant variant in family.variants)
                    {
                        if (variant.skillDef)
                        {
                            offered.Add(variant.skillDef);
                        }
                    }
                }
            }

            return offered;
        }

        /// <summary>
        /// Appends one entry per failing token to the caller's list. An empty or null token is
        /// recorded as a placeholder entry because it has no name to report.
        /// </summary>
        private static void Check(string token, List<string> missing)
        {
            if (string.IsNullOrEmpty(token))
            {
                missing.Add("<empty token>");
                return;
            }

            // Language.GetString returns the token unchanged when nothing registered it.
            string text = Language.GetString(token);
            if (string.IsNullOrEmpty(text) || text == token)
            {
                missing.Add(token);
            }
        }
    }
}
