// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus modifiers, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Deserialize takes the first key that is not a modifier as the main key when the string
    /// starts with a modifier; BepInEx itself always takes the first key as the main key.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        // Main key first, then the modifiers in key-code order without duplicates.
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None)
            {
                allKeys = new[] { KeyCode.None };
                return;
            }
            allKeys = new[] { mainKey }
                .Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => (int)k))
                .ToArray();
        }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => allKeys != null ? allKeys.Skip(1) : Enumerable.Empty<KeyCode>();

        // Reads "Z + LeftShift" (the file form) and "LeftShift + Z" alike: the one key that is not a modifier is the main key.
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true))
                    .ToList();
                if (keys.Count == 0) return Empty;
                int main = 0;
                if (ModifierKeys.Contains(keys[0]))
                {
                    int plain = keys.FindIndex(k => !ModifierKeys.Contains(k));
                    if (plain > 0) main = plain;
                }
                KeyCode mainKey = keys[main];
                keys.RemoveAt(main);
                return new KeyboardShortcut(mainKey, keys.ToArray());
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => string.Join(" + ", (allKeys ?? new[] { KeyCode.None }).Select(k => k.ToString()));

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        private bool ModifiersHeld()
        {
            foreach (KeyCode modifier in Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Enumerable.Reverse(allKeys).Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers) hash = hash * 31 + (int)modifier;
            return hash;
        }

        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
