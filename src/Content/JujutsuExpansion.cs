/*
 * Builds one ExpansionDef for the mod, with its language strings and two icons, and adds it to the
 * content pack's expansion list. Initialize returns early once Def exists, so repeat calls
 * register nothing new. Enabled reports whether the current run includes the expansion.
 */
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// The mod's own run expansion.
    internal static class JujutsuExpansion
    {
        /// Code and asset name.
        internal const string ExpansionName = "JujutsuSurvivors";
        internal const string Prefix = "CODEX_JUJUTSU_";

        internal static RoR2.ExpansionManagement.ExpansionDef Def { get; private set; }

        /// True while the expansion has no run choice yet; otherwise whether
        /// the current run holds it.
        internal static bool Enabled
        {
            get
            {
                // An expansion not yet built, or one with no enabledChoice, counts as enabled.
                if (!Def || Def.enabledChoice == null) return true;
                Run run = Run.instance;
                // When a choice exists but no run is active, this returns false.
                return run && run.IsExpansionEnabled(Def);
            }
        }

        internal static void Initialize()
        {
            if (Def) return;
            LanguageAPI.Add(Prefix + "EXPANSION_NAME", "Jujutsu Survivors");
            LanguageAPI.Add(Prefix + "EXPANSION_DESCRIPTION",
                "What this mod adds to every run, whoever is being played: Mahoraga's shrine in " +
                "the stage rotation, the ring he is bound to, and the shikigami himself. " +
                "Disabling this empties the run of him. The survivors are picked, not rolled, " +
                "so they are always available either way.");
            Def = ScriptableObject.CreateInstance<ExpansionDef>();
            Def.name = ExpansionName;
            Def.nameToken = Prefix + "EXPANSION_NAME";
            Def.descriptionToken = Prefix + "EXPANSION_DESCRIPTION";
            // Each icon call is given a drawing delegate. The enabled icon uses brass with the
            // flag false; the disabled icon uses mid grey with the flag true.
            Def.iconSprite = GojoAssets.LoadIcon("mahoraga-expansion", delegate
            {
                return MahoragaAssets.DrawWheelIcon(MahoragaAssets.Brass, false, "texJujutsuExpansion");
            });
            Def.disabledIconSprite = GojoAssets.LoadIcon("mahoraga-expansion-off", delegate
            {
                return MahoragaAssets.DrawWheelIcon(
                    new Color(0.5f, 0.5f, 0.5f, 1f), true, "texJujutsuExpansionOff");
            });
            // Must run before the content pack's LoadStaticContentAsync copies the Expansions
            // list, or the expansion is left out of the pack.
            JujutsuContentPack.Expansions.Add(Def);
            Plugin.Log.LogInfo("expansion: registered name=" + ExpansionName +
                " rule=game_built");
        }
    }
}
