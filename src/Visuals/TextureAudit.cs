/*
 * Collects which texture files each asset folder was asked for and whether they were found, then
 * writes one report to the log. For each folder it lists the missing names and every top-level
 * .png nobody requested, with its size in MB. It also logs a total and the skins noted. The report
 * runs once, either 40 seconds after ReportAfterDelay starts or when the console command is used,
 * which clears the once-only guard first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class TextureAudit
    {
        private const float ReportDelaySeconds = 40f;

        /// <summary>
        /// Skin descriptions noted during the session, listed at the end of the report.
        /// </summary>
        private static readonly HashSet<string> SkinsSeen = new HashSet<string>();
        /// <summary>
        /// Maps each folder to its requested file names. These keys decide which folders the report
        /// scans.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Requested =
            new Dictionary<string, HashSet<string>>();
        private static readonly Dictionary<string, HashSet<string>> Missing =
            new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Set at the start of Report, even when nothing was requested, so later calls return early
        /// until the command clears it.
        /// </summary>
        private static bool reported;

        [ConCommand(commandName = "jujutsu_textures",
            helpText = "jujutsu_textures - lists the shipped texture files nothing has asked for this session.")]
        public static void CcJujutsuTextures(ConCommandArgs args)
        {
            // Deliberately ignores the once-only guard, so the survivor
            // can repeat the measurement without leaving a session.
            reported = false;
            Report();
        }

        internal static void NoteSkin(string description)
        {
            if (!string.IsNullOrEmpty(description))
                SkinsSeen.Add(description);
        }

        internal static void Record(string directory, string fileName, bool found)
        {
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
                return;

            Add(Requested, directory, fileName);
            if (!found)
                Add(Missing, directory, fileName);
        }

        private static void Add(Dictionary<string, HashSet<string>> into,
            string directory, string fileName)
        {
            HashSet<string> names;
            if (!into.TryGetValue(directory, out names))
            {
                // Names compare case-insensitively, so a request in one casing matches a file in
                // another.
                names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                into[directory] = names;
            }
            // Only the file name is kept, which matches the names Report takes from the folder
            // listing.
            names.Add(Path.GetFileName(fileName));
        }

        internal static IEnumerator ReportAfterDelay()
        {
            yield return new WaitForSeconds(ReportDelaySeconds);
            Report();
        }

        internal static void Report()
        {
            if (reported)
                return;
            reported = true;

            // With no requests there is nothing to compare against, so no folder is scanned.
            if (Requested.Count == 0)
            {
                Plugin.Log.LogInfo("texture audit: no requests unused=unknown");
                return;
            }

            Plugin.Log.LogInfo("texture audit: delay=" + StatTextSeconds()
                + "s folders=" + Requested.Count + " scope=session-loads");

            long wastedBytes = 0;
            foreach (KeyValuePair<string, HashSet<string>> folder in Requested)
            {
                string directory = folder.Key;
                string fullPath = JujutsuAssetPaths.Find("assets", directory);

                if (!Directory.Exists(fullPath))
                {
                    Plugin.Log.LogWarning("  " + directory + ": folder missing path=" + fullPath);
                    continue;
                }

                HashSet<string> missing;
                if (Missing.TryGetValue(directory, out missing) && missing.Count > 0)
                {
                    Plugin.Log.LogWarning("  " + directory + ": missing count="
                        + missing.Count + " files=" + string.Join(", ", missing));
                }

                long wastedInFolder = 0;
                int unreferenced = 0;
                // Only .png files directly in the folder are checked. Each one not requested
                // counts as idle; a 2,097,152-byte file logs as 2.00 MB.
                foreach (string path in Directory.GetFiles(fullPath, "*.png"))
                {
                    string name = Path.GetFileName(path);
                    if (folder.Value.Contains(name))
                        continue;

                    long size = new FileInfo(path).Length;
                    unreferenced++;
                    wastedInFolder += size;
                    Plugin.Log.LogInfo("    unused mb="
                        + (size / 1024f / 1024f).ToString("0.00") + " file=" + name);
                }

                wastedBytes += wastedInFolder;
                Plugin.Log.LogInfo("  " + directory +
                    ": requested=" + folder.Value.Count +
                    " unrequested=" + unreferenced + " " +
                    "idleMb=" + (wastedInFolder / 1024f / 1024f).ToString("0.00"));
            }

            Plugin.Log.LogInfo("texture audit: total idleMb="
                + (wastedBytes / 1024f / 1024f).ToString("0.00"));
            // Lists the skins seen, since the textures of skins not worn this session also show up
            // as unrequested.
            Plugin.Log.LogInfo(SkinsSeen.Count == 0
                ? "  skins: worn=0 unused=meaningless"
                : "  skins: worn=" + SkinsSeen.Count + " names=" +
                    string.Join(", ", new List<string>(SkinsSeen))
                    + " unworn=counted-unused action=cycle-every-skin-before-deleting");
        }

        private static string StatTextSeconds()
        {
            // Invariant culture keeps the decimal point fixed whatever the locale.
            return ReportDelaySeconds.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
