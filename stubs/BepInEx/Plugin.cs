// Stand-in for BepInEx's plugin side: BaseUnityPlugin, the plugin attributes, PluginInfo, Paths and Chainloader's records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public static BepInPlugin FromType(Type type) =>
            (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var parsed) ? parsed : new Version();
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.FromType(GetType());
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");

            // The record is made here when a plugin is constructed and no entry exists for its
            // GUID; in BepInEx, the Chainloader fills PluginInfos as it loads plugins.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    TypeName = GetType().FullName,
                    Location = GetType().Assembly.Location,
                    Dependencies = GetType().GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                    Incompatibilities = GetType().GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray()
                };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Every path here is built from the working directory and the fixed name "Risk of Rain 2".
        /// BepInEx derives ProcessName and the game root from the path of the running executable.
        /// </summary>
        static Paths()
        {
            SetGameRoot(Directory.GetCurrentDirectory(), null);
        }

        public static string GameRootPath { get; internal set; }
        public static string ExecutablePath { get; internal set; }
        public static string ProcessName { get; internal set; }
        public static string ManagedPath { get; internal set; }
        public static string BepInExRootPath { get; internal set; }
        public static string BepInExAssemblyDirectory { get; internal set; }
        public static string BepInExAssemblyPath { get; internal set; }
        public static string BepInExConfigPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string CachePath { get; internal set; }
        public static string PatcherPluginPath { get; internal set; }
        public static string PluginPath { get; internal set; }

        // The game's folder layout under gameRoot; pluginPath null means BepInEx/plugins.
        internal static void SetGameRoot(string gameRoot, string pluginPath)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ProcessName = "Risk of Rain 2";
            ExecutablePath = Path.Combine(GameRootPath, ProcessName + ".exe");
            ManagedPath = Path.Combine(GameRootPath, ProcessName + "_Data", "Managed");
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            BepInExAssemblyPath = Path.Combine(BepInExAssemblyDirectory, "BepInEx.dll");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            PluginPath = pluginPath != null ? Path.GetFullPath(pluginPath) : Path.Combine(BepInExRootPath, "plugins");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<string> DependencyErrors { get; } = new List<string>();
        public static GameObject ManagerObject { get; internal set; }
    }
}
