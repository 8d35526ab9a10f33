/*
 * Keeps skills that sit on a body but outside its four locator slots in step with the primary
 * skill. These skills inherit the primary's cooldown scale and flat reduction, take extra stock
 * from stock items according to a declared family, and are locked by the game's disabled-skill
 * override while the body has all skills disabled. Apply adds the component to a body prefab, and
 * Awake gathers the unslotted skills once. Initialize hooks CharacterBody.RecalculateStats; after
 * each original recalculation, the hook calls Mirror, which applies cooldowns, stock, disable
 * state and a one-time log in that order.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class JujutsuExtraSkillCooldowns : MonoBehaviour
    {
        /// <summary>
        /// Static map from skill definition to stock family, filled by DeclareFamily and shared by
        /// every body.
        /// </summary>
        private static readonly Dictionary<SkillDef, JujutsuStockFamily> families =
            new Dictionary<SkillDef, JujutsuStockFamily>();

        internal const int AfterburnerChargesPerStack = 2;

        private RoR2.CharacterBody body;
        private bool disabledWorn;
        /// <summary>
        /// Seconds added on top of the primary's own flat reduction; for example, a primary
        /// reduction of 0.5 gives the extras 1.5.
        /// </summary>
        internal const float InheritedFlatReduction = 1f;
        /// <summary>
        /// Number of enabled instances; the hook skips all work while it is zero.
        /// </summary>
        private static int active;
        private static bool hooked;

        private SkillLocator locator;
        private GenericSkill[] extras;

        internal static void DeclareFamily(SkillDef skillDef, JujutsuStockFamily family)
        {
            // Null definitions and the None family are ignored, and declaring a definition again
            // replaces its family.
            if (!skillDef || family == JujutsuStockFamily.None)
            {
                return;
            }
            families[skillDef] = family;
        }

        internal static JujutsuStockFamily FamilyOf(SkillDef skillDef)
        {
            JujutsuStockFamily family;
            // Null or undeclared definitions fall back to None, which MirrorStock skips.
            return skillDef && families.TryGetValue(skillDef, out family)
                ? family
                : JujutsuStockFamily.None;
        }

        private static readonly HashSet<string> reportedOnce = new HashSet<string>();

        /// <summary>
        /// Per-slot flags, parallel to extras, so each slot logs its first positive bonus only once
        /// per instance.
        /// </summary>
        private bool[] stockLogged;

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += MirrorOntoExtraSkills;
        }

        internal static void Apply(GameObject bodyPrefab)
        {
            if (bodyPrefab && !bodyPrefab.GetComponent<JujutsuExtraSkillCooldowns>())
            {
                bodyPrefab.AddComponent<JujutsuExtraSkillCooldowns>();
            }
        }

        private void Awake()
        {
            locator = GetComponent<SkillLocator>();
            body = GetComponent<RoR2.CharacterBody>();
            // Extras are gathered only here, so skills added to the body afterwards are not
            // mirrored.
            extras = Collect();
            stockLogged = new bool[extras.Length];
        }

        private void OnEnable() { active++; }
        /// <summary>
        /// Clamped so the count cannot drop below zero.
        /// </summary>
        private void OnDisable() { active = Mathf.Max(0, active - 1); }

        private GenericSkill[] Collect()
        {
            if (!locator)
            {
                return Array.Empty<GenericSkill>();
            }
            GenericSkill[] all = GetComponents<GenericSkill>();
            List<GenericSkill> spare = new List<GenericSkill>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                // FindSkillSlot returns None for a skill not assigned to any of the locator's
                // slots, and those are the ones kept.
                if (all[i] && locator.FindSkillSlot(all[i]) == SkillSlot.None)
                {
                    spare.Add(all[i]);
                }
            }
            return spare.ToArray();
        }

        private bool mirrorLogged;

        private void Mirror()
        {
            if (extras == null || extras.Length == 0)
            {
                return;
            }
            GenericSkill primary = locator ? locator.primary : null;
            if (!primary)
            {
                return;
            }
            // The primary is the reference for every extra; if it is missing, nothing changes this
            // recalculation.
            float scale = primary.cooldownScale;
            float flat = InheritedFlatReduction + primary.flatCooldownReduction;
            for (int i = 0; i < extras.Length; i++)
            {
                GenericSkill extra = extras[i];
                if (!extra)
                {
                    continue;
                }
                extra.cooldownScale = scale;
                extra.flatCooldownReduction = flat;
            }
            MirrorStock();
            MirrorDisable();
            Report(scale, flat);
        }

        private void MirrorStock()
        {
            Inventory inventory = body ? body.inventory : null;
            for (int i = 0; i < extras.Length; i++)
            {
                GenericSkill extra = extras[i];
                if (!extra)
                {
                    continue;
                }
                JujutsuStockFamily family = FamilyOf(extra.skillDef);
                if (family == JujutsuStockFamily.None)
                {
                    continue;
                }
                // The bonus is set even when it is zero, so losing the items removes the extra
                // stock on the next recalculation.
                int bonus = 0;
                if (inventory)
                {
                    switch (family)
                    {
                        case JujutsuStockFamily.Secondary:
                            bonus = inventory.GetItemCountEffective(
                                RoR2Content.Items.SecondarySkillMagazine);
                            break;
                        case JujutsuStockFamily.Utility:
                            // Each stack gives two charges; for example, three stacks give a bonus
                            // of 6.
                            bonus = inventory.GetItemCountEffective(
                                RoR2Content.Items.UtilitySkillMagazine) * AfterburnerChargesPerStack;
                            break;
                        case JujutsuStockFamily.Special:
                            bonus = inventory.GetItemCountEffective(
                                DLC1Content.Items.EquipmentMagazineVoid);
                            break;
                    }
                }
                extra.SetBonusStockFromBody(bonus);
                if (bonus > 0 && !stockLogged[i])
                {
                    stockLogged[i] = true;
                    if (reportedOnce.Add(BodyName() + "/stock/" + extra.skillName))
                    {
                        Plugin.Log.LogInfo(
                            "stock family: body=" + BodyName() + " slot=" + extra.skillName + " " +
                            "skill=" + extra.skillDef.skillName + " family=" + family + " " +
                            "bonus=+" + bonus + " maxStock=" + extra.maxStock + " once=perSlot");
                    }
                }
            }
        }

        private void MirrorDisable()
        {
            if (!body)
            {
                return;
            }
            bool worn = body.allSkillsDisabled;
            // Only a change in the disabled state is acted on, with the last applied state kept in
            // disabledWorn.
            if (worn == disabledWorn)
            {
                return;
            }
            SkillDef disabled = CharacterBody.CommonAssets.disabledSkill;
            if (!disabled)
            {
                return;
            }
            // Without effective authority the override is not applied and disabledWorn stays
            // unchanged, so the check repeats at each recalculation; removal is not gated this
            // way.
            if (worn && !body.hasEffectiveAuthority)
            {
                return;
            }
            for (int i = 0; i < extras.Length; i++)
            {
                GenericSkill extra = extras[i];
                if (!extra)
                {
                    continue;
                }
                if (worn)
                {
                    // This component is the override source, so the matching UnsetSkillOverride
                    // with the same definition and priority removes exactly this override.
                    extra.SetSkillOverride(this, disabled, GenericSkill.SkillOverridePriority.Contextual);
                }
                else
                {
                    extra.UnsetSkillOverride(this, disabled, GenericSkill.SkillOverridePriority.Contextual);
                }
            }
            disabledWorn = worn;
            // Keyed by body name and direction, so each name logs at most one on line and one off
            // line per load.
            if (reportedOnce.Add(BodyName() + (worn ? "/disable/on" : "/disable/off")))
            {
                string[] slots = new string[extras.Length];
                for (int i = 0; i < extras.Length; i++)
                {
                    GenericSkill extra = extras[i];
                    slots[i] = extra
                        ? extra.skillName + ":" + extra.baseStock + "/" + extra.maxStock
                          + "@" + extra.baseRechargeStopwatch.ToString("0.0") + "s"
                        : "<missing>";
                }
                Plugin.Log.LogInfo(
                    "skills disabled: body=" + BodyName() + " worn=" + worn + " " +
                    "slots=[" + string.Join(", ", slots) + "] once=perBody");
            }
        }

        private string BodyName()
        {
            return body ? body.name : gameObject.name;
        }

        private static readonly HashSet<string> reported = new HashSet<string>();

        private void Report(float scale, float flat)
        {
            // Logged once per instance, and through the static set only once per body name across
            // all instances.
            if (mirrorLogged)
            {
                return;
            }
            mirrorLogged = true;
            string name = BodyName();
            if (!reported.Add(name))
            {
                return;
            }
            string[] slots = new string[extras.Length];
            for (int i = 0; i < extras.Length; i++)
            {
                slots[i] = extras[i] ? extras[i].skillName : "<missing>";
            }
            Plugin.Log.LogInfo(
                "cooldowns: mirrored body=" + name + " slots=" + extras.Length + " " +
                "names=[" + string.Join(", ", slots) + "] scale=" +
                scale.ToString("0.###") + " flat=" +
                flat.ToString("0.##") + "s once=perBody");
        }

        private static void MirrorOntoExtraSkills(On.RoR2.CharacterBody.orig_RecalculateStats original, RoR2.CharacterBody self)
        {
            // The original runs first, so the values copied from the primary are the ones this
            // recalculation produced.
            original(self);
            if (active <= 0 || !self)
            {
                return;
            }
            JujutsuExtraSkillCooldowns cooldowns = self.GetComponent<JujutsuExtraSkillCooldowns>();
            if (cooldowns)
            {
                cooldowns.Mirror();
            }
        }
    }
}
