/*
 * Holds two static registries for the mod. The first is a list of asset root folders, one per
 * plugin directory, that Find searches in the order they were added. The second is a list of
 * JujutsuCharacter records that can be looked up by exact key or by body name prefix, or copied
 * out sorted by menu order. Register replaces an existing entry with the same key, so each key
 * appears at most once.
 */
using System.Collections.Generic;
using System.IO;
using GojoSatoruMod.Content;
using GojoSatoruMod.Guide;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace GojoSatoruMod
{
    internal static class JujutsuAssetPaths
    {
        private static readonly List<string> roots = new List<string>(4);

        /// <summary>
        /// Null or empty directories are ignored, and a repeated directory is not added twice, so
        /// the order of roots is the order of the first calls.
        /// </summary>
        internal static void AddPlugin(string pluginDirectory)
        {
            if (string.IsNullOrEmpty(pluginDirectory)) return;
            string root = Path.Combine(pluginDirectory, "assets");
            if (!roots.Contains(root)) roots.Add(root);
        }

        internal static IReadOnlyList<string> Roots { get { return roots; } }

        // A leading "assets" part is dropped; the first root holding the path wins,
        // otherwise the path under the first root is returned.
        internal static string Find(params string[] parts)
        {
            // With no parts this returns the first root, or an empty string when no root has been
            // added.
            if (parts == null || parts.Length == 0) return roots.Count > 0 ? roots[0] : string.Empty;
            int skip = string.Equals(parts[0], "assets", System.StringComparison.Ordinal) ? 1 : 0;
            string relative = parts.Length > skip
                ? Path.Combine(Trim(parts, skip)) : string.Empty;
            string first = null;
            foreach (string root in roots)
            {
                // Example: roots [A/assets, B/assets] and Find("assets", "snd", "x.ogg") check
                // A/assets/snd/x.ogg, then B/assets/snd/x.ogg. If neither exists, the A path is
                // returned anyway, so callers must still check that the file exists.
                string candidate = relative.Length == 0 ? root : Path.Combine(root, relative);
                if (first == null) first = candidate;
                if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
            }
            return first ?? string.Empty;
        }

        private static string[] Trim(string[] parts, int skip)
        {
            string[] output = new string[parts.Length - skip];
            System.Array.Copy(parts, skip, output, 0, output.Length);
            return output;
        }
    }

    internal sealed class JujutsuCharacter
    {
        internal string Key;
        internal string BodyPrefix;
        internal int MenuOrder;
        /// <summary>
        /// A default of 1 applies to characters that never set it.
        /// </summary>
        internal float EnergyRegenScale = 1f;
        internal float EnergyRegenScalePerLevel = 0f;
        internal float ActiveIncomeParity;
        internal System.Func<GuideBook> Guide;
        internal string[] GuideBodies = new string[0];
        internal SurvivorDef Survivor;
        internal Color EnergyColour;
        internal Color StrainedEnergyColour;
        internal string MenuSkin;
        internal System.Func<GojoAssets.DecodedAttackSound> SpawnLine;
        internal System.Action<Vector3> FlashVoice;
        internal System.Action<Vector3, float> EffortVoice;
        internal System.Action<CharacterBody, int> RewardFlash;
        internal bool ThrowsBlackFlash;
    }

    internal static class JujutsuCharacters
    {
        private static readonly List<JujutsuCharacter> registered = new List<JujutsuCharacter>(4);

        internal static void Register(JujutsuCharacter character)
        {
            // An entry with the same key is overwritten in place and keeps its list position, so
            // re-registering does not change Roster ties or ForBody priority.
            if (character == null || string.IsNullOrEmpty(character.Key)) return;
            for (int i = 0; i < registered.Count; i++)
                if (string.Equals(registered[i].Key, character.Key, System.StringComparison.Ordinal))
                { registered[i] = character; return; }
            registered.Add(character);
        }

        internal static JujutsuCharacter For(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (JujutsuCharacter c in registered)
                if (string.Equals(c.Key, key, System.StringComparison.Ordinal)) return c;
            return null;
        }

        internal static JujutsuCharacter ForBody(CharacterBody body)
        {
            if (!body) return null;
            string name = body.name;
            foreach (JujutsuCharacter c in registered)
                if (!string.IsNullOrEmpty(c.BodyPrefix) && name.StartsWith(c.BodyPrefix, System.StringComparison.Ordinal)) return c;
            return null;
        }

        internal static List<JujutsuCharacter> Roster()
        {
            // Sorts a copy, so callers can change the result without touching the registry.
            // List.Sort is not stable, so entries with equal MenuOrder may come out in any order.
            List<JujutsuCharacter> copy = new List<JujutsuCharacter>(registered);
            copy.Sort((a, b) => a.MenuOrder.CompareTo(b.MenuOrder));
            return copy;
        }

        internal static int Count { get { return registered.Count; } }
    }
}
