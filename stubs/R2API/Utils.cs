// Stand-in for R2API.Utils' network compatibility: the attribute, its levels, and the handler that lists such plugins in the game's mod list.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; internal set; }
        public VersionStrictness VersionStrictness { get; internal set; }
    }

    // Adds "guid" or "guid;version" of every loaded plugin whose class or assembly asks everyone to have it.
    public static class NetworkCompatibilityHandler
    {
        public static void BuildModList()
        {
            var list = (RoR2.NetworkModCompatibilityHelper.networkModList ?? Enumerable.Empty<string>()).ToList();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance == null || info.Metadata == null) continue;
                Type type = info.Instance.GetType();
                var attribute = (NetworkCompatibility)Attribute.GetCustomAttribute(type, typeof(NetworkCompatibility))
                    ?? (NetworkCompatibility)Attribute.GetCustomAttribute(type.Assembly, typeof(NetworkCompatibility));
                if (attribute == null || attribute.CompatibilityLevel != CompatibilityLevel.EveryoneMustHaveMod) continue;
                string entry = attribute.VersionStrictness == VersionStrictness.EveryoneNeedSameModVersion
                    ? info.Metadata.GUID + ";" + info.Metadata.Version
                    : info.Metadata.GUID;
                if (!list.Contains(entry)) list.Add(entry);
            }
            RoR2.NetworkModCompatibilityHelper.networkModList = list;
        }
    }
}
