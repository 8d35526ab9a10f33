/*
 * Wraps a BepInEx log source so each line is prefixed with the calling source file's name, and
 * limits repeated Info, Message, Debug and Warning lines. Exact repeats are counted instead of
 * printed, and lines that differ only in their digits share a per-minute print allowance. Install
 * must run first to set the instance that prints fold notices and to hook scene changes, which
 * reset the limits. When diagnostic logging is on, nothing is limited, and the jujutsu_log console
 * command lists which kinds of line were folded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace GojoSatoruMod.Content
{
    internal sealed class JujutsuLog
    {
        /// <summary>
        /// Printed lines allowed per line family in each window: 6 for ordinary levels, 12 for
        /// warnings.
        /// </summary>
        private const int Burst = 6;
        private const int WarningBurst = 12;
        private const float Window = 60f;
        /// <summary>
        /// Once this many exact lines are remembered, the memory is cleared and old lines can print
        /// again.
        /// </summary>
        private const int MostRemembered = 8000;

        private readonly ManualLogSource sink;
        /// <summary>
        /// Set by Install; fold notices and scene markers are printed only when it is set.
        /// </summary>
        private static JujutsuLog instance;

        internal JujutsuLog(ManualLogSource source)
        {
            this.sink = source;
        }

        internal ManualLogSource Source { get { return this.sink; } }
        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        internal static bool Verbose { get { return JujutsuConfig.DiagnosticLogging != null && JujutsuConfig.DiagnosticLogging.Value; } }

        public void LogInfo(object data, [CallerFilePath] string from = null) { Write(LogLevel.Info, data, from, Burst); }
        public void LogMessage(object data, [CallerFilePath] string from = null) { Write(LogLevel.Message, data, from, Burst); }
        public void LogDebug(object data, [CallerFilePath] string from = null) { Write(LogLevel.Debug, data, from, Burst); }
        public void LogWarning(object data, [CallerFilePath] string from = null) { Write(LogLevel.Warning, data, from, WarningBurst); }
        /// <summary>
        /// Errors and fatals bypass Allowed, so they are never folded, even when repeated.
        /// </summary>
        public void LogError(object data, [CallerFilePath] string from = null) { this.sink.Log(LogLevel.Error, Tagged(data, from)); }
        public void LogFatal(object data, [CallerFilePath] string from = null) { this.sink.Log(LogLevel.Fatal, Tagged(data, from)); }
        /// <summary>
        /// Printed only with diagnostic logging on, and never counted or folded.
        /// </summary>
        public void LogDetail(object data, [CallerFilePath] string from = null) { if (JujutsuLog.Verbose) this.sink.Log(LogLevel.Info, Tagged(data, from)); }

        public void Log(LogLevel level, object data, [CallerFilePath] string from = null)
        {
            if (level == LogLevel.Error || level == LogLevel.Fatal) { this.sink.Log(level, Tagged(data, from)); return; }
            Write(level, data, from, level == LogLevel.Warning ? WarningBurst : Burst);
        }

        private void Write(LogLevel level, object data, string from, int burst)
        {
            string tag = Tag(from);
            string text = data == null ? "null" : data.ToString();
            // In verbose mode Allowed is skipped, so nothing is counted or folded.
            if (!JujutsuLog.Verbose && !Allowed(tag, text, burst)) return;
            this.sink.Log(level, "[" + tag + "] " + text);
        }

        private string Tagged(object data, string from)
        {
            return "[" + Tag(from) + "] " + (data == null ? "null" : data.ToString());
        }

        private static bool Allowed(string tag, string text, int burst)
        {
            // The key joins the tag and the full text, so the same text from two files is counted
            // separately.
            string exact = tag + "|" + text;
            lock (JujutsuLog.gate)
            {
                Group group;
                // An exact repeat is never printed again until the memory clears; its count goes
                // to its family's group.
                if (JujutsuLog.said.TryGetValue(exact, out group)) { group.Total++; group.Folded++; return false; }
                if (JujutsuLog.said.Count >= MostRemembered) JujutsuLog.said.Clear();

                string family = tag + "|" + Family(text);
                // A new family's window starts the first time a line of that family is seen.
                if (!JujutsuLog.families.TryGetValue(family, out group)) { group = new Group { Opened = JujutsuLog.Now }; JujutsuLog.families[family] = group; }
                JujutsuLog.said[exact] = group;

                // Windows are fixed 60-second blocks counted from Opened, not a sliding minute.
                if (JujutsuLog.Now - group.Opened >= Window) { group.Opened = JujutsuLog.Now; group.InWindow = 0; }
                group.Total++;
                // With a burst of 6, distinct lines "hit 1" to "hit 7" in one minute print six
                // times; the seventh is folded and triggers the one-time notice.
                if (group.InWindow >= burst)
                {
                    group.Folded++;
                    // The notice prints once per family and is re-armed only by a scene change,
                    // not by a new window.
                    if (!group.Announced)
                    {
                        group.Announced = true;
                        if (JujutsuLog.instance != null) JujutsuLog.instance.sink.Log(LogLevel.Info, "[JujutsuLog] fold: start tag=" + tag + " burst=" + burst + "/min list=jujutsu_log off=\"Diagnostic logging\" first=" + Short(text));
                    }
                    return false;
                }
                group.InWindow++;
                return true;
            }
        }

        /// <summary>
        /// Replaces each run of digits with one '#', so "hit 12 for 3.5" becomes "hit # for #.#".
        /// No builder is made until the first digit, so text without digits is returned unchanged.
        /// </summary>
        private static string Family(string text)
        {
            StringBuilder builder = null;
            bool digit = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c >= '0' && c <= '9')
                {
                    // On the first digit, copies the text before it into the builder.
                    builder = builder ?? new StringBuilder(text.Length).Append(text, 0, i);
                    if (!digit) { digit = true; builder.Append('#'); }
                    continue;
                }
                digit = false;
                if (builder != null) builder.Append(c);
            }
            return builder == null ? text : builder.ToString();
        }

        private static string Short(string text) { return text.Length > 120 ? text.Substring(0, 117) + "..." : text; }
        private static readonly char[] separators = new char[] { '\\', '/' };

        /// <summary>The source file's name without its extension.</summary>
        private static string Tag(string path)
        {
            // Lines with no caller path are tagged "Jujutsu".
            if (string.IsNullOrEmpty(path)) return "Jujutsu";
            lock (JujutsuLog.gate)
            {
                string tag;
                if (JujutsuLog.tags.TryGetValue(path, out tag)) return tag;
                // For "C:\src\Content\JujutsuLog.cs" the last slash gives start 15 and the dot
                // gives "JujutsuLog". A dot that falls before the last slash is ignored.
                int slash = path.LastIndexOfAny(JujutsuLog.separators);
                int dot = path.LastIndexOf('.');
                int start = slash + 1;
                tag = dot > start ? path.Substring(start, dot - start) : path.Substring(start);
                // Cached under the lock, so each path is parsed only once.
                JujutsuLog.tags[path] = tag;
                return tag;
            }
        }

        internal static void Install(JujutsuLog log)
        {
            JujutsuLog.instance = log;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private static void OnSceneChanged(Scene went, Scene arrived)
        {
            lock (JujutsuLog.gate)
            {
                JujutsuLog.said.Clear();
                // Total and Folded are kept, so jujutsu_log still reports counts for the whole
                // session.
                foreach (KeyValuePair<string, Group> entry in JujutsuLog.families) { entry.Value.InWindow = 0; entry.Value.Opened = JujutsuLog.Now; entry.Value.Announced = false; }
            }
            if (JujutsuLog.instance != null) JujutsuLog.instance.sink.Log(LogLevel.Info, "[JujutsuLog] --- " + (arrived.IsValid() ? arrived.name : "?") + " --- scene: fold reset");
        }

        [ConCommand(commandName = "jujutsu_log", flags = ConVarFlags.None, helpText = "Lists the mod's repeated log lines and how many copies of each were folded away.")]
        public static void CcJujutsuLog(ConCommandArgs args)
        {
            List<KeyValuePair<string, Group>> ranked;
            // The families are copied under the lock and sorted afterwards, so logging is not held
            // up while sorting.
            lock (JujutsuLog.gate) { ranked = new List<KeyValuePair<string, Group>>(JujutsuLog.families); }
            // Sorts by folded count, largest first.
            ranked.Sort(delegate(KeyValuePair<string, Group> first, KeyValuePair<string, Group> second) { return second.Value.Folded.CompareTo(first.Value.Folded); });
            int shown = 0;
            Debug.Log("jujutsu_log: " + ranked.Count + " kinds of line this session. Folded copies are ones that were counted and not printed.");
            foreach (KeyValuePair<string, Group> entry in ranked)
            {
                // Lists at most 30 families and skips any that never folded. Each key is shown as
                // tag|family text.
                if (entry.Value.Folded == 0 || shown >= 30) continue;
                shown++;
                Debug.Log("  " + entry.Value.Total + " said, " + entry.Value.Folded + " folded  |  " + Short(entry.Key));
            }
            if (shown == 0) Debug.Log("  Nothing was folded; the log has all of it.");
            Debug.Log("  \"Diagnostic logging\" in the mod's config prints every one of them verbatim instead.");
        }

        /// <summary>
        /// Seconds since the class first started its stopwatch. Opened values share this clock.
        /// </summary>
        private static float Now { get { return (float)JujutsuLog.clock.Elapsed.TotalSeconds; } }
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Group> said = new Dictionary<string, Group>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Group> families = new Dictionary<string, Group>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> tags = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Total counts every line that reached Allowed for the family, Folded counts the ones held
        /// back, and InWindow counts the ones printed since Opened.
        /// </summary>
        private sealed class Group { internal int Total; internal int InWindow; internal int Folded; internal float Opened; internal bool Announced; }
    }
}
