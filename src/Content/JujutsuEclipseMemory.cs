/*
 * Keeps a second record of Eclipse progress for this mod's survivors in a separate config file and
 * reconciles it with the profile's own unlockables. Remember listens for granted unlockables,
 * parses rung names of the form Eclipse.<survivor>.<level>, and raises the stored cleared level.
 * On login, Restore waits until loading has finished, then Sweep compares the store with the rungs
 * the profile holds. If the profile is ahead, the store learns its level; if the store is ahead,
 * the missing rungs are granted back. The restoring flag keeps those re-grants from reaching
 * Remember, and Initialize must run first to create the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// This mod's own Eclipse memory: the highest cleared level is kept per
    /// profile and survivor in the mod's own config file, and missing rungs
    /// are granted back when the profile logs in.
    internal static class JujutsuEclipseMemory
    {
        private const string Prefix = "Eclipse.";
        /// <summary>
        /// Created by Initialize. EntryFor returns null while it is unset, so nothing is recorded
        /// before Initialize runs.
        /// </summary>
        private static ConfigFile store;
        /// <summary>
        /// Set only inside GrantThrough and cleared in its finally block, even if a grant throws.
        /// </summary>
        private static bool restoring;

        internal static void Initialize()
        {
            // The second argument saves the file as soon as the ConfigFile is created.
            store = new ConfigFile(Path.Combine(Paths.ConfigPath, "dev.draralix.satorugojo.eclipse.cfg"), true);
            UserProfile.onUnlockableGranted += Remember;
            On.RoR2.UserProfile.OnLogin += Restore;
        }

        #region Remember

        /// A granted rung Eclipse.<survivor>.<level> means level - 1 was
        /// cleared; the store only ever moves up.
        private static void Remember(UserProfile profile, UnlockableDef granted)
        {
            try
            {
                if (restoring || profile == null || !granted) return;
                string name;
                int level;
                if (!ReadRung(granted.cachedName, out name, out level) || !IsOurs(name)) return;
                ConfigEntry<int> config = EntryFor(profile, name);
                // With the store at 3, a grant of Eclipse.X.4 gives cleared 3, which is not above
                // the stored value, so nothing is written. A grant of Eclipse.X.6 would write 5.
                int cleared = level - 1;
                if (config == null || cleared <= config.Value) return;
                config.Value = cleared;
                // Written to disk immediately, not deferred to the next sweep.
                store.Save();
                Plugin.Log.LogInfo("eclipse: cleared survivor=" + name + " level=" + cleared);
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so a failure here does not propagate
                // into the code raising the unlock event.
                Plugin.Log.LogError("eclipse: write failed unlock=" + granted + " ex=" + e);
            }
        }
        #endregion

        #region Reapply

        /// Reconciles after login, deferred until the game has finished loading.
        private static void Restore(On.RoR2.UserProfile.orig_OnLogin orig, UserProfile self)
        {
            // The original login runs first, so the profile is loaded before its rungs are read or
            // granted.
            orig(self);
            if (self == null || string.IsNullOrEmpty(self.fileName)) return;
            // The sweep reads UnlockableCatalog, so when loading has not finished it is queued on
            // onLoad instead of running now.
            if (RoR2Application.loadFinished) Sweep(self);
            else RoR2Application.onLoad += delegate { Sweep(self); };
        }
        #endregion

        #region Reconcile
        private static void Sweep(UserProfile profile)
        {
            try
            {
                if (profile == null || !profile.loggedIn) return;
                List<string> moves = new List<string>();
                foreach (SurvivorDef sd in JujutsuContentPack.SurvivorDefs)
                {
                    if (!sd || string.IsNullOrEmpty(sd.cachedName)) continue;
                    string name = sd.cachedName;
                    ConfigEntry<int> config = EntryFor(profile, name);
                    if (config == null) continue;
                    // Three outcomes. Profile ahead (profile 5, store 3) raises the store to 5.
                    // Store ahead (store 5, profile 2) re-grants rungs. Equal does nothing.
                    int highest = HighestCleared(profile, name);
                    if (highest > config.Value)
                    {
                        config.Value = highest;
                        moves.Add(name + " learned=" + highest);
                    }
                    else if (config.Value > highest)
                    {
                        int regranted = GrantThrough(profile, name, config.Value);
                        moves.Add(name + " restored=" + config.Value + " over=" + highest + " rungs=" + regranted);
                    }
                }
                // The store is saved even when nothing moved.
                store.Save();
                if (moves.Count > 0) Plugin.Log.LogInfo("eclipse: reconciled profile=" + profile.fileName + " " + string.Join(", ", moves.ToArray()));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("eclipse: reconcile failed profile=" + (profile != null ? profile.fileName : null) + " ex=" + e);
            }
        }

        /// Highest cleared level named by the rungs the profile holds.
        private static int HighestCleared(UserProfile profile, string survivor)
        {
            // Keeps the level of the last held rung minus one. A gap in held rungs does not stop
            // the scan, so holding only rungs 2 and 3 gives 2.
            int highest = 0;
            for (int level = EclipseRun.minEclipseLevel + 1;
                level <= EclipseRun.maxEclipseLevel; level += 1)
            {
                // Stop at the first rung that is not in the catalog.
                UnlockableDef def = UnlockableCatalog.GetUnlockableDef(RungName(survivor, level));
                if (!def) break;
                if (profile.HasUnlockable(def)) highest = level - 1;
            }
            return highest;
        }

        /// Grants, in level order, every rung up to the one after the cleared
        /// level.
        private static int GrantThrough(UserProfile profile, string survivor, int cleared)
        {
            int granted = 0;
            restoring = true;
            try
            {
                // Capped at maxEclipseLevel. A cleared level of 3 grants rungs through 4, which
                // opens the next level; a cleared level at the maximum grants only up to the
                // maximum.
                int top = Math.Min(cleared + 1, EclipseRun.maxEclipseLevel);
                for (int level = EclipseRun.minEclipseLevel + 1; level <= top; level += 1)
                {
                    UnlockableDef def = UnlockableCatalog.GetUnlockableDef(RungName(survivor, level));
                    if (!def) break;
                    // Rungs the profile already holds are skipped, and only new grants are
                    // counted.
                    if (!profile.HasUnlockable(def)) { profile.GrantUnlockable(def); granted += 1; }
                }
            }
            finally { restoring = false; }
            // A save is requested only when at least one rung was granted.
            if (granted > 0) profile.RequestEventualSave();
            return granted;
        }
        #endregion

        #region Rungs

        private static string RungName(string survivor, int level)
        {
            return Prefix + survivor + "." + level;
        }

        /// Reads the survivor and the level off a rung's name.
        private static bool ReadRung(string name, out string survivor, out int level)
        {
            survivor = null;
            level = 0;
            // The ordinal comparison keeps the prefix match independent of culture.
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // The level is read after the last dot, so a survivor name that contains dots stays
            // whole: Eclipse.A.B.7 gives survivor A.B and level 7.
            int dot = name.LastIndexOf('.');
            // Rejects a name whose last dot is the prefix's own, such as Eclipse.7, because it has
            // no survivor part.
            if (dot <= Prefix.Length - 1) return false;
            if (!int.TryParse(name.Substring(dot + 1), out level)) return false;
            survivor = name.Substring(Prefix.Length, dot - Prefix.Length);
            return survivor.Length > 0;
        }

        /// Only this mod's own survivors' rungs are persisted.
        private static bool IsOurs(string survivor)
        {
            foreach (SurvivorDef sd in JujutsuContentPack.SurvivorDefs)
                if (sd && sd.cachedName == survivor) return true;
            return false;
        }
        #endregion

        #region Store
        /// One ConfigEntry per (profile, survivor) behind a dictionary. Section
        /// is the profile's own file name; key is the survivor's name.
        private static ConfigEntry<int> EntryFor(UserProfile profile, string survivor)
        {
            // A profile without a file name has no section to store under, so it gets null and
            // callers skip it.
            if (store == null || string.IsNullOrEmpty(profile.fileName)) return null;
            string section = Path.GetFileNameWithoutExtension(profile.fileName);
            // The cache key joins section and survivor, so the same survivor on two profiles gets
            // two separate entries.
            string key = section + "/" + survivor;
            ConfigEntry<int> entry;
            // Bind is called once per key; later calls reuse the cached entry.
            if (entries.TryGetValue(key, out entry)) return entry;
            entry = store.Bind(section, survivor, 0,
                "The highest Eclipse level this character has cleared on this profile. " +
                "Kept here because the game's own save drops these unlocks the moment " +
                "it is started without the mod; whichever of the two is further along " +
                "wins at login. 0 is none.");
            entries[key] = entry;
            return entry;
        }

        /// <summary>
        /// Filled lazily by EntryFor, one entry per profile and survivor pair.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> entries = new Dictionary<string, ConfigEntry<int>>();
        #endregion

    }
}
