// Stand-in for BepInEx's chainloader start: sets the game's paths, records the installed libraries, loads the plugin assembly and runs its plugin's Awake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    public static class Boot
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        // The libraries this stand-in provides, seen by plugins as installed plugins: GUID -> (name, version).
        // Remove one before LoadPlugin to play without it (e.g. RiskOfOptions absent).
        public static readonly Dictionary<string, (string name, string version)> Libraries = new Dictionary<string, (string, string)>
        {
            { "com.bepis.r2api", ("R2API", "5.3.0") },
            { RiskOfOptions.ModSettingsManager.PluginGuid, (RiskOfOptions.ModSettingsManager.PluginName, RiskOfOptions.ModSettingsManager.PluginVersion) }
        };

        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        // Loads every BepInPlugin type of the assembly onto the manager object (its Awake runs there) and returns the first.
        public static BaseUnityPlugin LoadPlugin(string assemblyPath, string gameRoot)
        {
            string location = Path.GetFullPath(assemblyPath);
            if (!File.Exists(location)) throw new FileNotFoundException("plugin assembly not found", location);
            Paths.SetGameRoot(gameRoot, Path.GetDirectoryName(location));
            Directory.CreateDirectory(Paths.ConfigPath);
            Log.LogMessage("Chainloader ready; game root " + Paths.GameRootPath + ", plugins " + Paths.PluginPath);

            foreach (var library in Libraries)
            {
                if (Chainloader.PluginInfos.ContainsKey(library.Key)) continue;
                Chainloader.PluginInfos[library.Key] = new PluginInfo
                {
                    Metadata = new BepInPlugin(library.Key, library.Value.name, library.Value.version),
                    Location = typeof(Boot).Assembly.Location,
                    TypeName = library.Value.name
                };
            }

            Assembly assembly = Assembly.LoadFrom(location);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // A BepInProcess filter on a type is ignored here, so its plugin loads whatever the
            // process. BepInEx skips plugins whose process filters don't name the running
            // executable.
            var pluginTypes = types
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && BepInPlugin.FromType(t) != null)
                .ToList();
            if (pluginTypes.Count == 0) throw new InvalidOperationException("no BaseUnityPlugin with [BepInPlugin] in " + location);

            if (!Chainloader.ManagerObject)
            {
                Chainloader.ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(Chainloader.ManagerObject);
            }

            BaseUnityPlugin first = null;
            // Plugins load here in the order the assembly lists their types. BepInEx's chainloader
            // sorts plugins by their dependencies before loading them. So a plugin that
            // hard-depends on another plugin in the same assembly, but comes first here, is
            // refused as missing that dependency.
            foreach (Type type in pluginTypes)
            {
                BaseUnityPlugin plugin = Load(type, location);
                if (first == null) first = plugin;
            }
            Log.LogMessage($"Chainloader startup complete: {Plugins.Count} plugin(s) loaded");

            R2API.Utils.NetworkCompatibilityHandler.BuildModList();
            return first;
        }

        private static BaseUnityPlugin Load(Type type, string location)
        {
            BepInPlugin metadata = BepInPlugin.FromType(type);
            var dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
            var incompatibilities = type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray();

            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance != null)
            {
                Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}] because a plugin with GUID {metadata.GUID} is already loaded");
                return null;
            }

            var missing = dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                .Where(d => !Chainloader.PluginInfos.TryGetValue(d.DependencyGUID, out var dep) || (dep.Metadata.Version != null && dep.Metadata.Version < d.MinimumVersion))
                .Select(d => d.DependencyGUID + (d.MinimumVersion > new Version() ? " (v" + d.MinimumVersion + " or newer)" : ""))
                .ToList();
            if (missing.Count > 0)
            {
                string error = $"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}";
                Chainloader.DependencyErrors.Add(error);
                Log.LogError(error);
                return null;
            }
            var clashes = incompatibilities.Where(i => Chainloader.PluginInfos.ContainsKey(i.IncompatibilityGUID)).Select(i => i.IncompatibilityGUID).ToList();
            if (clashes.Count > 0)
            {
                string error = $"Could not load [{metadata.Name} {metadata.Version}] because it is incompatible with: {string.Join(", ", clashes)}";
                Chainloader.DependencyErrors.Add(error);
                Log.LogError(error);
                return null;
            }

            var info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = dependencies,
                Incompatibilities = incompatibilities,
                Location = location,
                TypeName = type.FullName
            };
            Chainloader.PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)Chainloader.ManagerObject.AddComponent(type);
                info.Instance = plugin;
                Plugins.Add(plugin);
                return plugin;
            }
            catch (Exception e)
            {
                Chainloader.PluginInfos.Remove(metadata.GUID);
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                return null;
            }
        }
    }
}
