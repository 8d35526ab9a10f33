// Stand-in for RiskOfOptions: the mod options page, each option kept with its config entry and settings, listed per mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public const string PluginGuid = "com.rune580.riskofoptions";
        public const string PluginName = "Risk Of Options";
        public const string PluginVersion = "2.8.2";

        // Every option added, in order; and each mod's page description by its GUID.
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static readonly Dictionary<string, string> ModDescriptions = new Dictionary<string, string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option)
        {
            var (guid, name) = ModOf(Assembly.GetCallingAssembly());
            AddOption(option, guid, name);
        }

        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            if (option == null) throw new ArgumentNullException(nameof(option));
            option.ModGuid = modGuid;
            option.ModName = modName;
            option.SetProperties();
            if (Options.Any(o => o.Identifier == option.Identifier))
                throw new ArgumentException("An option with the identifier " + option.Identifier + " was already added");
            Options.Add(option);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description)
        {
            var (guid, name) = ModOf(Assembly.GetCallingAssembly());
            SetModDescription(description, guid, name);
        }

        public static void SetModDescription(string description, string modGuid, string modName)
        {
            ModDescriptions[modGuid] = description ?? "";
        }

        public static IEnumerable<BaseOption> OptionsOf(string modGuid) => Options.Where(o => o.ModGuid == modGuid);

        // The page as text: each mod with its description, then its options by category with their current values.
        public static string Describe()
        {
            var text = new StringBuilder();
            var guids = Options.Select(o => o.ModGuid).Concat(ModDescriptions.Keys).Distinct().ToList();
            if (guids.Count == 0) return "Mod options: none";
            foreach (string guid in guids)
            {
                var options = OptionsOf(guid).ToList();
                string name = options.FirstOrDefault()?.ModName ?? guid;
                text.Append("Mod options: ").Append(name).Append(" [").Append(guid).Append("] ").Append(options.Count).Append(" options\n");
                if (ModDescriptions.TryGetValue(guid, out string description)) text.Append("  ").Append(description).Append('\n');
                foreach (var category in options.GroupBy(o => o.Category))
                {
                    text.Append("  [").Append(category.Key).Append("]\n");
                    foreach (var option in category) text.Append("    ").Append(option.Describe()).Append('\n');
                }
            }
            return text.ToString().TrimEnd('\n');
        }

        private static (string guid, string name) ModOf(Assembly assembly)
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance != null && info.Instance.GetType().Assembly == assembly)
                    return (info.Metadata.GUID, info.Metadata.Name);
            }
            foreach (Type type in SafeTypes(assembly))
            {
                var metadata = BepInEx.BepInPlugin.FromType(type);
                if (metadata != null) return (metadata.GUID, metadata.Name);
            }
            throw new InvalidOperationException("No BepInPlugin found in " + assembly.GetName().Name + "; pass the mod's GUID and name");
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name = "";
        public string description = "";
        public string category = "";
        public bool restartRequired;
        public bool hidden;
    }

    public class CheckBoxConfig : BaseOptionConfig { }

    public class KeyBindConfig : BaseOptionConfig { }

    public class ChoiceConfig : BaseOptionConfig { }

    public class SliderConfig : BaseOptionConfig
    {
        public float min = 0f;
        public float max = 100f;
    }

    public class StepSliderConfig : SliderConfig
    {
        public float increment = 1f;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase configEntry, BaseOptionConfig config)
        {
            ConfigEntry = configEntry ?? throw new ArgumentNullException(nameof(configEntry));
            Config = config ?? new BaseOptionConfig();
        }

        public abstract string OptionTypeName { get; }
        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }
        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string Category { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Identifier { get; private set; }

        // The control's value, read from and written to the config entry (so the entry's SettingChanged fires).
        public object Value
        {
            get => ConfigEntry.BoxedValue;
            set => ConfigEntry.BoxedValue = Accept(value);
        }

        protected virtual object Accept(object value) =>
            value is string text && ConfigEntry.SettingType != typeof(string)
                ? TomlTypeConverter.ConvertToValue(text, ConfigEntry.SettingType)
                : value;

        internal void SetProperties()
        {
            Category = string.IsNullOrEmpty(Config.category) ? ConfigEntry.Definition.Section : Config.category;
            Name = string.IsNullOrEmpty(Config.name) ? ConfigEntry.Definition.Key : Config.name;
            Description = string.IsNullOrEmpty(Config.description) ? ConfigEntry.Description.Description : Config.description;
            Identifier = $"{ModGuid}.{Category}.{Name}.{OptionTypeName}".Replace(" ", "_").ToUpperInvariant();
        }

        public virtual string Describe() =>
            $"{OptionTypeName} \"{Name}\" = {ConfigEntry.GetSerializedValue()}" + (Config.restartRequired ? " (restart required)" : "");
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, bool restartRequired) : this(configEntry, new CheckBoxConfig { restartRequired = restartRequired }) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
        public override string OptionTypeName => "checkbox";
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : this(configEntry, new KeyBindConfig()) { }
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, bool restartRequired) : this(configEntry, new KeyBindConfig { restartRequired = restartRequired }) { }
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, KeyBindConfig config) : base(configEntry, config) { }
        public override string OptionTypeName => "key_bind";

        public override string Describe() => $"{OptionTypeName} \"{Name}\" = {ConfigEntry.BoxedValue}" + (Config.restartRequired ? " (restart required)" : "");
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : this(configEntry, new ChoiceConfig()) { }
        public ChoiceOption(ConfigEntryBase configEntry, bool restartRequired) : this(configEntry, new ChoiceConfig { restartRequired = restartRequired }) { }
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config)
        {
            if (!configEntry.SettingType.IsEnum)
                throw new ArgumentException("ChoiceOption needs a config entry of an enum type, not " + configEntry.SettingType.Name);
        }

        public override string OptionTypeName => "choice";

        // The names offered in the dropdown, in the enum's order.
        public string[] Choices => Enum.GetNames(ConfigEntry.SettingType);

        protected override object Accept(object value)
        {
            if (value is int index) return Enum.ToObject(ConfigEntry.SettingType, Enum.GetValues(ConfigEntry.SettingType).GetValue(index));
            return base.Accept(value);
        }

        public override string Describe() => base.Describe() + " of " + string.Join("|", Choices);
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry) : this(configEntry, new StepSliderConfig()) { }
        public StepSliderOption(ConfigEntry<float> configEntry, bool restartRequired) : this(configEntry, new StepSliderConfig { restartRequired = restartRequired }) { }
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config)
        {
            if (config.max <= config.min) throw new ArgumentException("StepSliderConfig.max must be above min");
            if (config.increment <= 0f) throw new ArgumentException("StepSliderConfig.increment must be above 0");
        }

        public override string OptionTypeName => "step_slider";

        private StepSliderConfig Slider => (StepSliderConfig)Config;

        // A slider value lands on min + k * increment, inside [min, max].
        protected override object Accept(object value)
        {
            float wanted = Convert.ToSingle(base.Accept(value), CultureInfo.InvariantCulture);
            float steps = (float)Math.Round((wanted - Slider.min) / Slider.increment);
            float snapped = Slider.min + steps * Slider.increment;
            return Math.Max(Slider.min, Math.Min(Slider.max, snapped));
        }

        public override string Describe() =>
            base.Describe() + string.Format(CultureInfo.InvariantCulture, " [{0} .. {1} step {2}]", Slider.min, Slider.max, Slider.increment);
    }
}
