using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    /// <summary>
    /// What the player has already been taught, stored beside the rest of their settings in the BepInEx
    /// configuration folder, in a file of its own. Kept machine wide rather than per run on purpose: a
    /// player who has read the cursed energy page nine times is not taught it again and again just
    /// because they started a new run.
    ///
    /// Everything is held in memory, loaded once, and read before anything is shown. A missing or
    /// corrupt file cannot stop anyone arriving: every read falls back to "not read" and the tour plays
    /// as if new. Saves happen a moment after something is marked and once more at shutdown; a save that
    /// keeps failing is retried a few times and then left, never retried every frame.
    /// </summary>
    internal static class GuideMemory
    {
        /// <summary>
        /// The config description quotes this value, so changing it changes the text written into
        /// the file.
        /// </summary>
        internal const int MaximumNudges = 3;

        const string SharedSection = "Shared";
        /// <summary>
        /// Matched case-sensitively: "shared.cast" is shared, but "Shared.cast" is kept as a
        /// survivor's own page.
        /// </summary>
        const string SharedPrefix = "shared.";
        /// <summary>
        /// Seconds of unscaled time between the first unsaved change and the save.
        /// </summary>
        const float SaveDelay = 2f;
        /// <summary>
        /// Counts failures in a row only. A successful save resets the count. After three failures
        /// in a row, saving stops for the session and memory alone carries on.
        /// </summary>
        const int MostSaveFailures = 3;

        static ConfigFile store;
        /// <summary>
        /// Exact-key cache in front of bySection. Several keys can point at one Record.
        /// </summary>
        static readonly Dictionary<string, Record> byKey = new Dictionary<string, Record>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive, so "Gojo" and "gojo" reach the same Record and the same file section.
        /// </summary>
        static readonly Dictionary<string, Record> bySection = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
        static Record shared;
        static bool initialized;
        static bool dirty;
        static float dirtySince;
        static int saveFailures;

        /// <summary>
        /// Rises by one for every record forgotten. "all" with two survivor records adds three, one
        /// more for the shared section.
        /// </summary>
        internal static int Resets;

        /// <summary>Called once at startup, before anyone can be shown the guide.</summary>
        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // Set before the file is opened, so a file that failed to open is not tried again. The
            // store stays null and every Write becomes a no-op.
            initialized = true;

            string path = Path.Combine(Paths.ConfigPath, "dev.draralix.satorugojo.guide.cfg");

            try
            {
                // The false stops BepInEx writing the file just because it was opened. With
                // SaveOnConfigSet off, entry writes stay in memory until Save.
                store = new ConfigFile(path, false);
                store.SaveOnConfigSet = false;
            }
            catch (Exception e)
            {
                store = null;
                Plugin.Log.LogError("guide: memory unreadable file=" + path + " kept=memory ex=" + e);
            }

            try
            {
                // Writes out changes that are still inside the SaveDelay wait when the game
                // closes.
                Application.quitting += OnQuitting;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("guide: memory quit hook failed ex=" + e.Message);
            }

            // Loads the shared section now, so the log line can report its counts.
            Record sharedMemory = Shared();

            Plugin.Log.LogInfo("guide: memory file=" + (store == null ? "none" : path) + " " +
                "sharedRead=" + sharedMemory.Read.Count + " moments=" + sharedMemory.Moments.Count);
        }

        internal static Tour TourOf(string survivorKey)
        {
            Record record = Survivor(survivorKey);
            // An empty or null key has no record and reads as New.
            return record == null ? Tour.New : record.Tour;
        }

        internal static void SetTour(string survivorKey, Tour value)
        {
            Record record = Survivor(survivorKey);
            // Setting the same value again writes nothing and does not start a save.
            if (record == null || record.Tour == value)
            {
                return;
            }

            record.Tour = value;
            Write(record.TourEntry, value.ToString());
            Touch();
        }

        internal static bool HasRead(string survivorKey, string pageId)
        {
            // Guards IsShared, which would throw on null.
            if (string.IsNullOrEmpty(pageId))
            {
                return false;
            }

            // A "shared." page goes to the shared record whatever survivor is asked about, so
            // survivorKey may be empty here.
            Record record = IsShared(pageId) ? Shared() : Survivor(survivorKey);
            return record != null && record.ReadSet.Contains(pageId);
        }

        internal static void MarkRead(string survivorKey, string pageId)
        {
            // A refused id is never stored, so HasRead keeps answering false and the page is
            // taught each time.
            if (!Storable(pageId))
            {
                return;
            }

            Record record = IsShared(pageId) ? Shared() : Survivor(survivorKey);
            if (record == null)
            {
                return;
            }

            // A repeat mark changes nothing and does not start a save.
            if (!record.ReadSet.Add(pageId))
            {
                return;
            }

            record.Read.Add(pageId);
            // The whole list is rewritten in first-read order, for example "a,b" after reading a
            // and then b.
            Write(record.ReadEntry, string.Join(",", record.Read));
            Touch();
        }

        internal static int Nudges(string survivorKey)
        {
            Record record = Survivor(survivorKey);
            return record == null ? 0 : record.Nudges;
        }

        internal static void CountNudge(string survivorKey)
        {
            Record record = Survivor(survivorKey);
            if (record == null)
            {
                return;
            }

            record.Nudges++;
            Write(record.NudgesEntry, record.Nudges);
            Touch();
        }

        internal static bool MomentShown(string momentId)
        {
            // A null or empty id counts as not shown.
            return !string.IsNullOrEmpty(momentId) && Shared().MomentSet.Contains(momentId);
        }

        internal static void MarkMoment(string momentId)
        {
            if (!Storable(momentId))
            {
                return;
            }

            Record record = Shared();
            if (!record.MomentSet.Add(momentId))
            {
                return;
            }

            record.Moments.Add(momentId);
            Write(record.MomentsEntry, string.Join(",", record.Moments));
            Touch();
        }

        /// <summary>
        /// Forgets what has been learnt: one survivor, the shared pages, or everyone. The reset is
        /// remembered like it, so opening the guide again teaches everything again instead of treating
        /// the forgotten pages as read.
        /// </summary>
        internal static string Reset(string what)
        {
            // Null is treated the same as empty.
            string asked = what == null ? string.Empty : what.Trim();
            if (asked.Length == 0)
            {
                return "nothing forgotten: name a survivor, " + SharedSection.ToLowerInvariant() +
                    " or all. Survivors: " + Known();
            }

            string answer;
            if (string.Equals(asked, "all", StringComparison.OrdinalIgnoreCase))
            {
                // Keys that differ only in case or punctuation share one Record. This set makes
                // sure each Record is forgotten and counted once.
                HashSet<Record> wiped = new HashSet<Record>();
                int pages = 0;

                foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
                {
                    Record record = Survivor(character.Key);
                    if (record != null && wiped.Add(record))
                    {
                        pages += Forget(record);
                    }
                }

                // Also reaches sections loaded for keys that are not on the roster. Shared is
                // skipped here because ForgetShared clears it separately.
                foreach (Record record in new List<Record>(bySection.Values))
                {
                    if (!ReferenceEquals(record, shared) && wiped.Add(record))
                    {
                        pages += Forget(record);
                    }
                }

                string sharedNote = ForgetShared();
                // wiped.Count counts records, not roster keys.
                answer = "forgot every survivor (" + wiped.Count + ", " + pages + " pages " +
                    "read) and " + sharedNote + ". Every guide starts its tour again at the next stage.";
            }
            else if (string.Equals(asked, SharedSection, StringComparison.OrdinalIgnoreCase))
            {
                answer = "forgot " + ForgetShared() + ".";
            }
            else
            {
                string key = Match(asked);
                if (key == null)
                {
                    // Returns before the log line and Flush, because nothing changed.
                    return "nothing forgotten: no survivor called '" + asked + "'. Survivors: " + Known();
                }

                Record record = Survivor(key);
                // Match never returns an empty key, so in practice a record is always found or
                // loaded.
                int pages = record == null ? 0 : Forget(record);
                answer = "forgot " + key + ": tour back to New (it starts at the next stage), " +
                    pages + " pages unread again, reminders reset.";
            }

            Plugin.Log.LogInfo("guide: memory reset what=" + asked);
            // Saves at once instead of waiting SaveDelay, so a reset survives an immediate quit.
            Flush();
            return answer;
        }

        // The guide calls this every frame; most of them it does nothing. Saving is throttled because BepInEx
        // writes a whole INI file per save, and a moment that just finished tends to be followed by another
        // one arriving on the same frame.
        internal static void Tick()
        {
            // Unscaled time keeps the timer running while the game is paused. Marked at 10.0, the
            // file is saved on the first tick at or after 12.0.
            if (!dirty || Time.unscaledTime - dirtySince < SaveDelay)
            {
                return;
            }

            Save();
        }

        internal static void Flush()
        {
            if (dirty)
            {
                Save();
            }
        }

        static void OnQuitting()
        {
            try
            {
                Flush();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("guide: memory save at quit failed ex=" + e);
            }
        }

        static void Touch()
        {
            // Keeps the earliest timestamp, so a steady stream of marks cannot push the save back
            // forever.
            if (dirty)
            {
                return;
            }

            dirty = true;
            dirtySince = Time.unscaledTime;
        }

        static void Save()
        {
            // Cleared before the early return, so a missing store or a stop after failures does
            // not keep Tick calling Save every frame.
            dirty = false;

            if (store == null || saveFailures >= MostSaveFailures)
            {
                return;
            }

            try
            {
                store.Save();

                if (saveFailures > 0)
                {
                    Plugin.Log.LogInfo("guide: memory saved after failures=" + saveFailures);
                    saveFailures = 0;
                }
            }
            catch (Exception e)
            {
                saveFailures++;

                // Only the first failure logs the full exception, which keeps the log from filling
                // with repeats.
                if (saveFailures == 1)
                {
                    Plugin.Log.LogError("guide: memory save failed ex=" + e);
                }

                if (saveFailures >= MostSaveFailures)
                {
                    Plugin.Log.LogError("guide: memory save off failures=" + saveFailures + " kept=memory");
                    return;
                }

                // Still alive: try again a little later rather than never.
                dirty = true;
                // A fresh timestamp means the retry waits another SaveDelay. A failure at 12
                // retries at 14 and again at 16, and a third failure ends saving.
                dirtySince = Time.unscaledTime;
            }
        }

        // The shared cards (how to cast, damage reduction, what dodging refunds) are the same for every
        // survivor, so reading one once is reading it for every survivor. Ids starting "shared." are kept
        // in the shared section.
        static bool IsShared(string pageId)
        {
            return pageId.StartsWith(SharedPrefix, StringComparison.Ordinal);
        }

        // These ids are letters, digits and a single dot by convention, but a config value still joins on
        // commas and ends on new lines, so anything that could not survive the round trip is refused rather
        // than silently corrupting the file. A refused page is simply taught every time, like a new one.
        static bool Storable(string id)
        {
            return !string.IsNullOrEmpty(id) && id.IndexOf(',') < 0 && id.IndexOf('\n') < 0 && id.IndexOf('\r') < 0;
        }

        static Record Shared()
        {
            // Loaded lazily, and Load also registers it in bySection under "Shared".
            if (shared == null)
            {
                shared = Load(SharedSection, true);
            }

            return shared;
        }

        static Record Survivor(string survivorKey)
        {
            if (string.IsNullOrEmpty(survivorKey))
            {
                return null;
            }

            Record record;
            // Checked by exact key first, then by section, so a new spelling of a known survivor
            // reuses that survivor's Record.
            if (byKey.TryGetValue(survivorKey, out record))
            {
                return record;
            }

            string section = SectionFor(survivorKey);
            if (!bySection.TryGetValue(section, out record))
            {
                record = Load(section, false);
            }

            // Cached even when Load failed, so a broken section is not read again.
            byKey[survivorKey] = record;
            return record;
        }

        // The section is the key with everything but letters and digits dropped, so keys that differ only in
        // punctuation or case share one page history. A key that would come out as the shared section's name
        // is prefixed, so no survivor ever lands in the shared memory.
        static string SectionFor(string survivorKey)
        {
            StringBuilder name = new StringBuilder(survivorKey.Length);
            foreach (char c in survivorKey)
            {
                // ASCII only: accented and other non-ASCII letters are dropped too.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    name.Append(c);
                }
            }

            // "go-jo" gives "gojo". "--" gives "Survivor". "shared!" gives "Survivorshared", so it
            // stays out of the shared section.
            string body = name.Length > 0 ? name.ToString() : "Survivor";
            return string.Equals(body, SharedSection, StringComparison.OrdinalIgnoreCase) ? "Survivor" + body : body;
        }

        static Record Load(string section, bool isShared)
        {
            Record record = new Record();
            record.Section = section;
            // Registered before the file is read, so a section that fails or has no store is still
            // reused, not loaded again.
            bySection[section] = record;

            if (store == null)
            {
                return record;
            }

            try
            {
                if (isShared)
                {
                    // The shared section binds no Tour or Nudges entries. Those stay null and
                    // Write skips them.
                    record.ReadEntry = store.Bind(section, "Read", string.Empty,
                        "Ids of the pages every survivor's guide shares (cursed energy and the other common rules) " +
                        "already read on this machine, comma separated.");

                    record.MomentsEntry = store.Bind(section, "Moments", string.Empty,
                        "Ids of the one-off tips already shown on this machine, comma separated. Each is shown once.");

                    Fill(record.Moments, record.MomentSet, record.MomentsEntry.Value);
                }
                else
                {
                    record.TourEntry = store.Bind(section, "Tour", Tour.New.ToString(),
                        "Whether this survivor's guide has been walked through: New (never opened), Open (closed before " +
                        "its last page) or Done. New starts the tour again at the next stage.");

                    record.ReadEntry = store.Bind(section, "Read", string.Empty,
                        "Ids of this survivor's guide pages already read, comma separated. Remove one to be taught that " +
                        "page again.");

                    record.NudgesEntry = store.Bind(section, "Nudges", 0,
                        "How many times the unfinished tour has reminded of itself; it stops at " + MaximumNudges + ".");

                    record.Tour = ParseTour(record.TourEntry.Value);
                    // A negative count edited into the file reads as 0.
                    record.Nudges = Math.Max(0, record.NudgesEntry.Value);
                }

                Fill(record.Read, record.ReadSet, record.ReadEntry.Value);
            }
            catch (Exception e)
            {
                // One bad section must not take the others with it: this survivor falls back to being taught
                // from nothing, which is what a new survivor is.
                record.TourEntry = null;
                // With every entry null, Write does nothing for this section, so a half-read
                // section is never written back.
                record.ReadEntry = null;
                record.NudgesEntry = null;
                record.MomentsEntry = null;
                Plugin.Log.LogError("guide: memory section failed section=" + section + " kept=memory ex=" + e);
            }

            return record;
        }

        static Tour ParseTour(string value)
        {
            Tour parsed;
            // IsDefined rejects numbers such as "7", which TryParse would accept. Names are
            // trimmed and matched without regard to case.
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out parsed) &&
                Enum.IsDefined(typeof(Tour), parsed))
            {
                return parsed;
            }

            return Tour.New;
        }

        static void Fill(List<string> into, HashSet<string> set, string list)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }

            // Items are trimmed, and empties and repeats are dropped: "a, b,,a" loads as a and b.
            string[] items = list.Split(',');
            foreach (string raw in items)
            {
                string item = raw.Trim();
                if (item.Length == 0 || !set.Add(item))
                {
                    continue;
                }

                into.Add(item);
            }
        }

        // Forgetting is counted, and the number of pages it cleared is returned so the answer can say how
        // much reading went with it.
        static int Forget(Record record)
        {
            Resets++;

            int pages = record.Read.Count;

            record.Tour = Tour.New;
            record.Nudges = 0;
            record.Read.Clear();
            record.ReadSet.Clear();

            // Entries that are null because there is no store or the section failed are skipped.
            // The in-memory reset still takes effect.
            Write(record.TourEntry, Tour.New.ToString());
            Write(record.NudgesEntry, 0);
            Write(record.ReadEntry, string.Empty);
            Touch();

            return pages;
        }

        static string ForgetShared()
        {
            Resets++;

            Record record = Shared();
            int pages = record.Read.Count;
            int moments = record.Moments.Count;

            record.Read.Clear();
            record.ReadSet.Clear();
            record.Moments.Clear();
            record.MomentSet.Clear();

            Write(record.ReadEntry, string.Empty);
            Write(record.MomentsEntry, string.Empty);
            Touch();

            return "the shared pages (" + pages + " read) and one-off tips (" + moments + " shown)";
        }

        // Finds the roster entry a typed name refers to: its key, or any spelling of it that would name the
        // same record. "Gojo", "gojo" and "go-jo" all name the same record.
        static string Match(string asked)
        {
            // Both sides are reduced the same way, so "go-jo" matches a key of "Gojo". The first
            // roster entry that matches wins.
            string wanted = SectionFor(asked);
            foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
            {
                if (string.IsNullOrEmpty(character.Key))
                {
                    continue;
                }

                if (string.Equals(character.Key, asked, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(SectionFor(character.Key), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return character.Key;
                }
            }

            return null;
        }

        static string Known()
        {
            List<string> names = new List<string>();
            foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
            {
                if (!string.IsNullOrEmpty(character.Key))
                {
                    names.Add(character.Key);
                }
            }

            return names.Count > 0 ? string.Join(", ", names) : "none registered";
        }

        /// <summary>
        /// entry is null when there is no store or its section failed to load.
        /// </summary>
        static void Write<T>(ConfigEntry<T> entry, T value)
        {
            if (entry == null)
            {
                return;
            }

            try
            {
                // SaveOnConfigSet is off, so this changes only the in-memory value. The file is
                // written by Save.
                entry.Value = value;
            }
            catch (Exception e)
            {
                // The in memory value still holds, so this survivor is taught normally the rest of the
                // session; only the saving failed.
                Plugin.Log.LogError("guide: memory write failed key=" + entry.Definition + " ex=" + e.Message);
            }
        }

        sealed class Record
        {
            internal string Section;
            internal Tour Tour;
            internal int Nudges;
            internal ConfigEntry<string> TourEntry;
            internal ConfigEntry<string> ReadEntry;
            internal ConfigEntry<int> NudgesEntry;
            internal ConfigEntry<string> MomentsEntry;

            // id -> in memory, plus the list it came from, so a membership test never rescans the text a
            // config entry holds.
            internal readonly List<string> Read = new List<string>();
            internal readonly HashSet<string> ReadSet = new HashSet<string>(StringComparer.Ordinal);

            internal readonly List<string> Moments = new List<string>();
            internal readonly HashSet<string> MomentSet = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// ParseTour falls back to New for any name it does not know, so renaming a member resets
        /// every stored tour that used the old name.
        /// </summary>
        internal enum Tour : int
        {
            // The values are stored in a human readable file by name.
            New = 0,
            Open = 1,
            Done = 2
        }
    }
}
