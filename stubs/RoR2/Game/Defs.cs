// Stand-in for Risk of Rain 2's content definitions: ItemDef, EquipmentDef, SurvivorDef, UnlockableDef, ExpansionDef, tiers, indices, run kinds.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum UnlockableIndex { Invalid = -1 }
    public enum EntityStateIndex { Invalid = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum ItemTierIndex { None = -1 }
    public enum ExpansionIndex { None = -1 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public enum ItemTag
    {
        Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, WorldUnique, LowHealth, AIBlacklist,
        Cleansable, BrotherBlacklist, CannotSteal, CannotCopy, CannotDuplicate, HoldoutZoneRelated, InteractableRelated,
        ObliterationRelated, OnStageBeginEffect, ScrapBlacklist, CannotSpeak, Scrap, PriorityScrap, Count
    }

    public enum DifficultyIndex
    {
        Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public bool isDroppable = true;
        public ItemTierIndex index = ItemTierIndex.None;
    }

    public static class ItemTierCatalog
    {
        private static readonly Dictionary<ItemTier, ItemTierDef> tiers = new Dictionary<ItemTier, ItemTierDef>();
        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            if (tier == ItemTier.NoTier || tier == ItemTier.AssignedAtRuntime) return null;
            // Any tier other than NoTier and AssignedAtRuntime gets a def created on first request
            // and cached, with its index equal to the enum value (Tier2 gives index 1). The game's
            // catalog instead returns only tier defs that were registered from content packs.
            if (!tiers.TryGetValue(tier, out ItemTierDef def) || !def)
            {
                def = ScriptableObject.CreateInstance<ItemTierDef>();
                def.name = tier + "Def";
                def.tier = tier;
                def.index = (ItemTierIndex)(int)tier;
                def.isDroppable = true;
                tiers[tier] = def;
            }
            return def;
        }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public ItemTier deprecatedTier = ItemTier.NoTier;
        public ItemTierDef _itemTierDef;
        public ItemTier tier
        {
            get => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
            set { deprecatedTier = value; _itemTierDef = ItemTierCatalog.GetItemTierDef(value); }
        }
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTag[] tags = new ItemTag[0];
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public UnlockableDef unlockableDef;
        public ExpansionDef requiredExpansion;
        public bool hidden;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public float cooldown = 45f;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public UnlockableDef unlockableDef;
        public ExpansionDef requiredExpansion;
        public bool isBoss;
        public Color32 colorIndex = new Color32(255, 128, 0, 255);
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public Color primaryColor = Color.white;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public bool hidden;
        public string skinDefParamsAddress;
    }

    public class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index { get; set; } = UnlockableIndex.Invalid;
        public string cachedName;
        public string nameToken;
        public bool hidden;
        public Func<string> getHowToUnlockString = () => "";
        public Func<string> getUnlockedString = () => "";
    }

    public class EffectDef
    {
        public EffectDef() { }
        public EffectDef(GameObject prefab)
        {
            if (!prefab) throw new ArgumentNullException(nameof(prefab));
            this.prefab = prefab;
        }
        private GameObject _prefab;
        public GameObject prefab { get => _prefab; set { _prefab = value; prefabName = value ? value.name : null; } }
        public string prefabName { get; private set; }
        public EffectIndex index { get; set; } = EffectIndex.Invalid;
    }

    public class EclipseRun : Run
    {
        public const int minEclipseLevel = 1;
        public const int maxEclipseLevel = 8;
    }

    public class WeeklyRun : Run { }
    public class InfiniteTowerRun : Run { }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public ExpansionIndex expansionIndex { get; set; } = ExpansionIndex.None;
        public string nameToken, descriptionToken;
        public Sprite iconSprite, disabledIconSprite;
        public RuleChoiceDef enabledChoice;
    }

    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }

    public static class ExpansionCatalog
    {
        public static readonly List<ExpansionDef> expansionDefsList = new List<ExpansionDef>();
        public static IReadOnlyList<ExpansionDef> expansionDefs => expansionDefsList;
        public static void SetExpansionDefs(IEnumerable<ExpansionDef> defs)
        {
            expansionDefsList.Clear();
            foreach (ExpansionDef d in defs)
            {
                d.expansionIndex = (ExpansionIndex)expansionDefsList.Count;
                expansionDefsList.Add(d);
                // The lobby builds one rule row per expansion: its "enabled" choice.
                if (d.enabledChoice == null) d.enabledChoice = new RuleChoiceDef { globalName = "Expansions." + d.name + ".On", extraData = d, tooltipNameToken = d.nameToken };
            }
        }
    }
}

namespace RoR2
{
    public class RuleChoiceDef
    {
        public string globalName;
        public string tooltipNameToken;
        public object extraData;
    }
}
