// Stand-in for Risk of Rain 2's static content lists (RoR2Content, DLC1Content, DLC2Content, DLC3Content): the buffs, items and equipment the mod names, built in code.
using UnityEngine;

namespace RoR2
{
    internal static class ContentDefs
    {
        public static BuffDef Buff(string name, bool canStack = false, bool isDebuff = false, bool isHidden = false, bool isElite = false, bool isCooldown = false)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = "bd" + name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isHidden = isHidden;
            def.isElite = isElite;
            def.isCooldown = isCooldown;
            return def;
        }

        /// <summary>
        /// Only the name, text tokens and tier are set: these items get no icon, tags or display
        /// model, unlike the game's item defs, which come from its asset bundles.
        /// </summary>
        public static ItemDef Item(string name, ItemTier tier)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            def.deprecatedTier = tier;
            return def;
        }

        public static EquipmentDef Equipment(string name, float cooldown)
        {
            EquipmentDef def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            def.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
            def.cooldown = cooldown;
            return def;
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef AffixHaunted = ContentDefs.Buff("AffixHaunted", isElite: true);
            public static BuffDef AffixPoison = ContentDefs.Buff("AffixPoison", isElite: true);
            public static BuffDef Cloak = ContentDefs.Buff("Cloak");
            public static BuffDef CloakSpeed = ContentDefs.Buff("CloakSpeed");
            public static BuffDef Cripple = ContentDefs.Buff("Cripple", isDebuff: true);
            public static BuffDef HealingDisabled = ContentDefs.Buff("HealingDisabled", isDebuff: true);
            public static BuffDef HiddenInvincibility = ContentDefs.Buff("HiddenInvincibility", isHidden: true);
            public static BuffDef Immune = ContentDefs.Buff("Immune");
            public static BuffDef NoCooldowns = ContentDefs.Buff("NoCooldowns");
            public static BuffDef Slow80 = ContentDefs.Buff("Slow80", isDebuff: true);
            public static BuffDef OnFire = ContentDefs.Buff("OnFire", canStack: true, isDebuff: true);
            public static BuffDef Bleeding = ContentDefs.Buff("Bleeding", canStack: true, isDebuff: true);

            public static BuffDef[] all => new[] { AffixHaunted, AffixPoison, Cloak, CloakSpeed, Cripple, HealingDisabled, HiddenInvincibility, Immune, NoCooldowns, Slow80, OnFire, Bleeding };
        }

        public static class Items
        {
            public static ItemDef SecondarySkillMagazine = ContentDefs.Item("SecondarySkillMagazine", ItemTier.Tier1);
            public static ItemDef UtilitySkillMagazine = ContentDefs.Item("UtilitySkillMagazine", ItemTier.Tier3);
            public static ItemDef Bandolier = ContentDefs.Item("Bandolier", ItemTier.Tier2);

            public static ItemDef[] all => new[] { SecondarySkillMagazine, UtilitySkillMagazine, Bandolier };
        }

        public static class Equipment
        {
            public static EquipmentDef[] all => new EquipmentDef[0];
        }
    }

    public static class DLC1Content
    {
        public static class Buffs
        {
            public static BuffDef EliteVoid = ContentDefs.Buff("EliteVoid", isElite: true);
            public static BuffDef[] all => new[] { EliteVoid };
        }

        public static class Items
        {
            public static ItemDef EquipmentMagazineVoid = ContentDefs.Item("EquipmentMagazineVoid", ItemTier.VoidTier2);
            /// <summary>
            /// StrengthenBurn sits in the void uncommon tier here, while in the game it is a plain
            /// uncommon (Tier2) item.
            /// </summary>
            public static ItemDef StrengthenBurn = ContentDefs.Item("StrengthenBurn", ItemTier.VoidTier2);
            public static ItemDef[] all => new[] { EquipmentMagazineVoid, StrengthenBurn };
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef EliteAurelionite = ContentDefs.Buff("EliteAurelionite", isElite: true);
            public static BuffDef EliteBead = ContentDefs.Buff("EliteBead", isElite: true);
            public static BuffDef EliteBeadCorruption = ContentDefs.Buff("EliteBeadCorruption", isDebuff: true);
            public static BuffDef HiddenRejectAllDamage = ContentDefs.Buff("HiddenRejectAllDamage", isHidden: true);
            public static BuffDef lunarruin = ContentDefs.Buff("lunarruin", canStack: true, isDebuff: true);
            public static BuffDef[] all => new[] { EliteAurelionite, EliteBead, EliteBeadCorruption, HiddenRejectAllDamage, lunarruin };
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static BuffDef EliteCollective = ContentDefs.Buff("EliteCollective", isElite: true);
            public static BuffDef SureProc = ContentDefs.Buff("SureProc");
            public static BuffDef[] all => new[] { EliteCollective, SureProc };
        }

        public static class Equipment
        {
            public static EquipmentDef Parry = ContentDefs.Equipment("Parry", 15f);
            public static EquipmentDef[] all => new[] { Parry };
        }
    }
}
