/*
 * Creates Mahoraga's seven buff definitions once and adds each one to the shared content pack.
 * Every buff uses the adapt icon. They differ only in colour and in their stacking, hidden and
 * growth-nectar flags.
 */
using UnityEngine;
using RoR2;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Mahoraga's buffs, all drawn with the wheel icon.
    /// </summary>
    internal static class MahoragaBuffs
    {
        /// <summary>The gilt tone most buffs share.</summary>
        internal static Color Colour { get { return MahoragaAssets.Brass; } }

        internal static BuffDef Adaptation { get; private set; }

        internal static BuffDef Novelty { get; private set; }

        internal static BuffDef Rising { get; private set; }

        internal static BuffDef Shelter { get; private set; }

        internal static BuffDef Worn { get; private set; }

        internal static BuffDef WornTurn { get; private set; }

        internal static BuffDef WorldSlash { get; private set; }

        internal static void Register()
        {
            // A second call returns early because Adaptation is already set, so no buff is added
            // twice.
            if (Adaptation) return;
            Adaptation = Define("bdMahoragaAdaptation", Colour, true, false, false);
            Novelty = Define("bdMahoragaNovelty", new Color(1f, 0.95f, 0.72f), false, false, false);
            Rising = Define("bdMahoragaRising", new Color(0.85f, 0.16f, 0.12f), false, false, false);
            Shelter = Define("bdMahoragaShelter", Colour, false, false, false);
            Worn = Define("bdMahoragaWorn", Colour, false, false, false);
            // WornTurn is the only buff that stacks, is hidden and ignores growth nectar.
            WornTurn = Define("bdMahoragaWornTurn", Colour, true, true, true);
            WorldSlash = Define("bdMahoragaWorldSlash", Colour, false, true, true);
        }

        private static BuffDef Define(string name, Color colour, bool stacks, bool hidden, bool ignoreNectar)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.buffColor = colour;
            // The icon is read when the buff is defined, so MahoragaAssets.Initialize must run
            // before Register or the buffs have no icon.
            def.iconSprite = MahoragaAssets.AdaptIcon;
            def.canStack = stacks;
            def.isDebuff = false;
            def.isCooldown = false;
            def.isHidden = hidden;
            def.ignoreGrowthNectar = ignoreNectar;
            // The definition is added to the shared Buffs list, which is how the content pack
            // registers it.
            JujutsuContentPack.Buffs.Add(def);
            return def;
        }
    }
}
