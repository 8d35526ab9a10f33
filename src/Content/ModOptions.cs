using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace GojoSatoruMod.Content
{
    // The family's settings page in the game's options menu, built with RiskOfOptions when it is
    // installed. The options edit the same config entries the rest of the mod reads.
    internal static class ModOptions
    {
        // RiskOfOptions' own GUID. Without it installed the settings stay in the config file.
        internal const string PluginGuid = "com.rune580.riskofoptions";

        internal static void Apply()
        {
            // Checked first, and Register is kept in its own method, so RiskOfOptions' types are
            // only resolved when it is installed.
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                Plugin.Log.LogInfo("options: RiskOfOptions absent settings=config_file hint=install Rune580-Risk_Of_Options");
                return;
            }
            // Any failure while registering leaves the settings in the config file and lets the
            // game load on.
            try
            {
                Register();
                Plugin.Log.LogInfo("options: registered page=Jujutsu Kaisen Core");
            }
            catch (Exception caught)
            {
                Plugin.Log.LogWarning("options: register failed settings=config_file ex=" + caught);
            }
        }

        private static void Register()
        {
            ModSettingsManager.SetModDescription(
                "The shared library of the Jujutsu Kaisen survivors: cursed energy, domains, Black Flash, Mahoraga, the F1 guide and the binds. The audio settings here are the whole family's, not one character's: one voice level, one theme level and one mod volume, covering every installed survivor.");
            // The keyboard binds.
            Bind(JujutsuConfig.SideSkill1Key);
            Bind(JujutsuConfig.SideSkill2Key);
            Bind(JujutsuConfig.DomainKey);
            Bind(JujutsuConfig.StanceKey);
            Bind(JujutsuConfig.WheelKey);
            Bind(JujutsuConfig.RctKey);
            Bind(JujutsuConfig.IncarnationKey);
            // The same moves on a controller, named buttons rather than the keyboard's keys.
            Pad(JujutsuConfig.SideSkill1Pad);
            Pad(JujutsuConfig.SideSkill2Pad);
            Pad(JujutsuConfig.DomainPad);
            Pad(JujutsuConfig.StancePad);
            Pad(JujutsuConfig.WheelPad);
            Pad(JujutsuConfig.RctPad);
            Pad(JujutsuConfig.IncarnationPad);
            // Where the family's side button sits on screen.
            Slider(JujutsuConfig.StanceButtonAcross, -900f, 0f, 10f);
            Slider(JujutsuConfig.StanceButtonUp, 20f, 400f, 5f);
            Check(JujutsuConfig.GuideAutoOpen);
            Check(JujutsuConfig.EnergyBarEffects);
            // One set of levels under the family's name, scaling every survivor here equally.
            Slider(JujutsuConfig.ModVolume, 0f, 5f, 0.05f);
            Slider(JujutsuConfig.VoiceVolume, 0f, 2f, 0.05f);
            Slider(JujutsuConfig.ThemeVolume, 0f, 2f, 0.02f);
            Check(JujutsuConfig.FollowGameVolume);
        }

        private static void Slider(ConfigEntry<float> entry, float minimum, float maximum, float increment)
        {
            // A null entry is skipped, and the page is built without it.
            if (entry == null) return;
            StepSliderConfig config = new StepSliderConfig();
            config.min = minimum;
            config.max = maximum;
            config.increment = increment;
            ModSettingsManager.AddOption(new StepSliderOption(entry, config));
        }

        // A controller button is chosen from a list: a ChoiceOption over the enum is its bind control.
        private static void Pad(ConfigEntry<PadButton> entry)
        {
            if (entry == null) return;
            ModSettingsManager.AddOption(new ChoiceOption(entry));
        }

        private static void Bind(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return;
            ModSettingsManager.AddOption(new KeyBindOption(entry));
        }

        private static void Check(ConfigEntry<bool> entry)
        {
            if (entry == null) return;
            ModSettingsManager.AddOption(new CheckBoxOption(entry));
        }
    }
}
