using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A skill state crosses the network as its activating slot's index in SkillLocator.allSkills. The hidden
    // slots a body gains after its locator was filled are missing there, so their states would arrive with no
    // slot; RegisterExtraSkills appends them, and every copy of the prefab carries the fuller list.
    internal static class JujutsuSkillNetworkFix
    {
        private static readonly Dictionary<string, int> registered = new Dictionary<string, int>();
        private static bool installed;

        internal static void Initialize()
        {
            if (installed)
            {
                return;
            }
            installed = true;
            RoR2Application.onLoad += Report;
        }

        internal static void RegisterExtraSkills(GameObject bodyPrefab)
        {
            SkillLocator locator = bodyPrefab ? bodyPrefab.GetComponent<SkillLocator>() : null;
            if (!locator)
            {
                return;
            }
            List<GenericSkill> all = new List<GenericSkill>(locator.allSkills ?? Array.Empty<GenericSkill>());
            int extras = 0;
            foreach (GenericSkill skill in bodyPrefab.GetComponents<GenericSkill>())
            {
                if (!skill || locator.FindSkillSlot(skill) != SkillSlot.None)
                {
                    continue;
                }
                extras++;
                if (!all.Contains(skill))
                {
                    all.Add(skill);
                }
            }
            locator.allSkills = all.ToArray();
            registered[bodyPrefab.name] = extras;
        }

        private static void Report()
        {
            foreach (KeyValuePair<string, int> body in registered)
            {
                Plugin.Log?.LogInfo("skill networking: registered body=" + body.Key + " extras=" + body.Value);
            }
        }
    }
}
