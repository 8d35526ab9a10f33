/*
 * Builds one startup report for the mod family a frame after launch and logs it as a single info
 * entry. It lists the installed family packages and their folders, core contract checks, asset
 * roots with file counts, failed loading steps, packages BepInEx refused, the survivor count, the
 * lobby mod list status and the loaded NLayer assembly. Each probe that reads the file system or
 * an assembly catches its own errors and returns short text instead, so one unreadable item does
 * not stop the report. An error and a warning follow the report when the lobby list was not
 * reached or steps failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuStartupReport
    {
        /// <summary>
        /// Every member of this family and its exact version, read from the
        /// installed packages themselves rather than restated. The prefix
        /// is the author guid every member shares.
        /// </summary>
        private const string FamilyPrefix = "dev.draralix.";

        /// <summary>
        /// Only Run sits inside the try, because C# forbids a yield inside a try block that has a
        /// catch; an exception from Run is logged and the coroutine ends.
        /// </summary>
        internal static IEnumerator RunWhenEveryoneHasLoaded()
        {
            yield return null; // every plugin's Awake has run, in any order
            try
            {
                Run();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("startup report: build failed ex=" + e);
            }
        }

        private static void Run()
        {
            var sb = new StringBuilder();
            sb.Append("Jujutsu Kaisen startup report");

            sb.Append("\n  Packages:");
            var installed = 0;
            foreach (var p in Chainloader.PluginInfos)
            {
                // Ordinal prefix match on the plugin guid; null keys are skipped instead of
                // throwing.
                if (p.Key == null || !p.Key.StartsWith(FamilyPrefix, System.StringComparison.Ordinal)) continue;
                installed++;
                // Metadata can be missing, so the name falls back to the guid and the version to
                // "?".
                var meta = p.Value?.Metadata;
                sb.Append("\n    " + (meta?.Name ?? p.Key) + " " + (meta?.Version?.ToString() ?? "?")
                    + "  [" + p.Key + "]\n      " + Folder(p.Value));
            }
            // The placeholder line appears only when no guid matched the prefix.
            if (installed == 0) sb.Append("\n    none found (impossible: this line comes from one)");

            sb.Append(String.Format("\n  Core contract: {0}", Plugin.CoreContract));
            var checks = JujutsuCoreContract.Checked;
            // An empty check list gets a placeholder line; otherwise each entry is printed on its
            // own line.
            if (checks.Count == 0)
            {
                sb.Append("\n    none checked: no character installed or reached its first line");
            }
            else
            {
                foreach (var c in checks) sb.Append("\n    " + c);
            }

            sb.Append("\n  Asset roots:");
            var roots = JujutsuAssetPaths.Roots;
            if (roots.Count == 0)
            {
                sb.Append("\n    none: every asset will fail to resolve");
            }
            else
            {
                // Each root is followed by its recursive file count, or by a short reason when
                // none can be given.
                foreach (var r in roots) sb.Append("\n    " + r + "  (" + Count(r) + ")");
            }

            var failures = JujutsuStartup.Failures;
            // Names appear in the order JujutsuStartup recorded them, so three failures print as
            // "failed=3 a, b, c".
            sb.Append(failures.Count == 0
                ? "\n  Loading steps: all completed"
                : String.Format("\n  Loading steps: failed={0} ", failures.Count) + String.Join(", ", failures));

            // A member refused by the chainloader: its assets and effects fell
            // with it.
            var refused = new List<string>();
            // Dependency errors are plain strings, so family members are found by the prefix
            // appearing anywhere in the message.
            foreach (var err in Chainloader.DependencyErrors)
                if (err != null && err.Contains(FamilyPrefix)) refused.Add(err);
            if (refused.Count > 0)
            {
                sb.Append(String.Format("\n  Refused by BepInEx: {0} ", refused.Count)
                    + "(dev.draralix.satorugojo is the JujutsuKaisenCore package: update it, the mod manager keeps the installed copy)");
                foreach (var err in refused) sb.Append("\n    " + err);
            }

            sb.Append("\n  Survivors registered: " + String.Format("{0}", JujutsuContentPack.SurvivorDefs.Count));

            // The family's place in the lobby mod list.
            sb.Append("\n  Lobby mod list: " + GojoSatoruMod.Components.JujutsuLobbyCompat.Describe());

            string nlayer;
            // NLayer() already catches internally, but if the NLayer assembly cannot be resolved,
            // the failure can come when that method is compiled, before its own try runs.
            try { nlayer = Nlayer(); }
            catch (System.Exception e) { nlayer = "NLayer: load failed ex=" + e.GetType().Name + " sound=off"; }
            sb.Append("\n  " + nlayer);

            // One log entry keeps the whole report together in the log.
            Plugin.Log.LogInfo(sb.ToString());

            // The family never reached R2API's lobby mod list, so a mismatch
            // between lobbies goes undetected.
            if (!GojoSatoruMod.Components.JujutsuLobbyCompat.Reached)
            {
                Plugin.Log.LogError("lobby compat: family missing from R2API mod list"
                    + " mismatch=undetected needs_hard_dep=com.bepis.r2api"
                    + " r2api_expected=5.3.0");
            }

            if (failures.Count > 0)
            {
                // The failed step names are repeated after the report as a warning.
                Plugin.Log.LogWarning(String.Format("loading: steps failed count={0} ", failures.Count)
                    + "steps=" + String.Join(", ", failures) + " errors=above");
            }
        }

        private static string Folder(PluginInfo info)
        {
            // A plugin's directory is the mod root every discovery layer keys
            // off; the chainloader record carries the file it loaded from.
            try
            {
                var location = info?.Location;
                // GetDirectoryName turns the loaded file path into its folder.
                return string.IsNullOrEmpty(location) ? "<no location>" : System.IO.Path.GetDirectoryName(location);
            }
            catch (System.Exception e)
            {
                return "<unreadable: " + e.GetType().Name + ">";
            }
        }

        private static string Count(string root)
        {
            try
            {
                if (!System.IO.Directory.Exists(root)) return "does not exist";
                // AllDirectories counts files in every subfolder, not just the root.
                var files = System.IO.Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories).Length;
                // The singular is kept for one file: 1 gives "1 file", 3 gives "3 files".
                return files == 1 ? "1 file" : String.Format("{0}", files) + " files";
            }
            catch (System.Exception e)
            {
                return "unreadable: " + e.GetType().Name;
            }
        }

        private static string Nlayer()
        {
            try
            {
                // Reports the loaded NLayer's file version and location.
                var assembly = typeof(NLayer.MpegFile).Assembly;
                var location = assembly.Location;
                // An assembly with no location has no file to read a file version from, so its
                // assembly version is used instead.
                var fileVersion = string.IsNullOrEmpty(location)
                    ? assembly.GetName().Version?.ToString()
                    : System.Diagnostics.FileVersionInfo.GetVersionInfo(location).FileVersion;
                return "NLayer " + fileVersion + ": " + (string.IsNullOrEmpty(location) ? "<in memory>" : location);
            }
            catch (System.Exception e)
            {
                return "NLayer: load failed ex=" + e.GetType().Name + " sound=off";
            }
        }
    }
}
