/*
 * Produces display text for the guide: key labels, unit-suffixed numbers and strings with
 * placeholders filled. Label chooses a source for each key. Game actions are read as RoR2 keyboard
 * glyphs through the event system of the HUD's local user, mod keys come from BepInEx shortcut
 * entries, and scroll and aim use fixed words. Each source falls back to a default label when the
 * HUD, the player or the lookup is missing or fails. Resolve scans the braces and passes each name
 * through Placeholder, which reads a language token or a GuideKey label. ArrowKeysTaken and
 * WheelTurnsPages scan Rewired maps for arrow and wheel bindings, keep each answer per event
 * system for one second, and share one scratch list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    /*
        Labels for keys and numbers in the guide, and substitution of {Name}
        placeholders before a string reaches a TMP body.

        An unknown placeholder passes through unchanged and is logged once.
    */
    internal static class GuideText
    {
        // Game actions whose bindings are checked for the arrow keys and the mouse wheel.
        private static readonly string[] gameActions =
        {
            "MoveHorizontal", "MoveVertical", "Jump", "Sprint", "Interact",
            "Equipment", "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill",
            "Info", "Ping", "NextEquipment",
        };
        /// <summary>
        /// Built once from the GuideKey enum names and compared ordinally, so {Jump} matches and
        /// {jump} does not.
        /// </summary>
        private static readonly Dictionary<string, GuideKey> placeholders = BuildPlaceholders();
        /// <summary>
        /// Names already warned about, so each unknown name is logged once; ReportUnknown stops
        /// adding names at 64.
        /// </summary>
        private static readonly HashSet<string> unknownReported =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A scratch list shared by ReadWheel and ReadArrowKeys; it is cleared before each Rewired
        /// query and in their finally blocks, so no map is kept between calls.
        /// </summary>
        private static readonly List<Rewired.ActionElementMap> elementMaps =
            new List<Rewired.ActionElementMap>();
        /// <summary>
        /// Starting at negative infinity makes the first age check fail, so the first call always
        /// scans.
        /// </summary>
        private static float arrowsAskedAt = float.NegativeInfinity;
        /// <summary>
        /// The event system the cached arrow answer belongs to; a different local user forces a
        /// rescan.
        /// </summary>
        private static RoR2.UI.MPEventSystem arrowsAskedOf;
        /// <summary>
        /// The failure flags keep each kind of warning to a single log line.
        /// </summary>
        private static bool arrowsTaken, glyphFailureReported, arrowFailureReported;
        private static float wheelAskedAt = float.NegativeInfinity;
        private static RoR2.UI.MPEventSystem wheelAskedOf;
        /// <summary>
        /// The cached wheel answer and its owner, handled the same way as the arrow fields.
        /// </summary>
        private static bool wheelTaken, wheelFailureReported;
        // Element names of the mouse wheel start with this.
        private const string WheelElement = "Mouse Wheel";

        /// <summary>
        /// Rewired element names for the arrow keys; they are also the default labels of the page
        /// keys.
        /// </summary>
        private const string LeftArrowElement = "Left Arrow";
        private const string RightArrowElement = "Right Arrow";
        // Prefix of a placeholder that names a language token.
        private const string SkillPrefix = "Skill:";

        /// <summary>
        /// Formatting is delegated to StatText.Number; each helper only adds a unit.
        /// </summary>
        internal static string Seconds(float value) { return Number(value) + " s"; }
        internal static string Metres(float value) { return Number(value) + " m"; }
        // Coefficients read as percent.
        internal static string Damage(float coefficient) { return Number(coefficient * 100f) + "%"; }
        /// <summary>
        /// A fraction such as 0.25 is passed to Number as 25, followed by %.
        /// </summary>
        internal static string Share(float fraction) { return Number(fraction * 100f) + "%"; }
        internal static string Number(float value) { return GojoSatoruMod.Components.StatText.Number(value); }
        internal static string Energy(float value) { return Number(value) + " energy"; }
        internal static string PerSecond(float value) { return Number(value) + " a second"; }
        internal static string Degrees(float value)
        {
            string word = Number(value);
            // The singular form is chosen only when the formatted text is exactly "1", so any
            // value that Number writes as "1" reads "1 degree".
            return word == "1" ? "1 degree" : word + " degrees";
        }
        internal static string Times(float value)
        {
            string word = Number(value);
            return word == "1" ? "1 time" : word + " times";
        }

        /*
            The label of a key as the local player has it bound, with the usual
            default where nothing can be read.
        */
        internal static string Label(RoR2.UI.HUD hud, GuideKey key)
        {
            // With no HUD, gone is passed to Bind, so mod keys show their default shortcut instead
            // of the current setting.
            bool gone = !hud;
            switch (key)
            {
                // Buttons use the full axis range; the movement keys below split one axis by sign,
                // for example MoveVertical positive gives W and negative gives S.
                case GuideKey.Primary: return Game(hud, "PrimarySkill", Rewired.AxisRange.Full, "M1");
                case GuideKey.Secondary: return Game(hud, "SecondarySkill", Rewired.AxisRange.Full, "M2");
                case GuideKey.Utility: return Game(hud, "UtilitySkill", Rewired.AxisRange.Full, "Shift");
                case GuideKey.Special: return Game(hud, "SpecialSkill", Rewired.AxisRange.Full, "R");
                case GuideKey.Jump: return Game(hud, "Jump", Rewired.AxisRange.Full, "Space");
                case GuideKey.Sprint: return Game(hud, "Sprint", Rewired.AxisRange.Full, "Ctrl");
                case GuideKey.Interact: return Game(hud, "Interact", Rewired.AxisRange.Full, "E");
                case GuideKey.Equipment: return Game(hud, "Equipment", Rewired.AxisRange.Full, "Q");
                case GuideKey.Ping: return Game(hud, "Ping", Rewired.AxisRange.Full, "G");
                case GuideKey.MoveForward: return Game(hud, "MoveVertical", Rewired.AxisRange.Positive, "W");
                case GuideKey.MoveBack: return Game(hud, "MoveVertical", Rewired.AxisRange.Negative, "S");
                case GuideKey.MoveLeft: return Game(hud, "MoveHorizontal", Rewired.AxisRange.Negative, "A");
                case GuideKey.MoveRight: return Game(hud, "MoveHorizontal", Rewired.AxisRange.Positive, "D");
                // Mod keys are read from their config entries; the last argument is the label used
                // when the entry is missing or cannot be described.
                case GuideKey.Side1: return Bind(JujutsuConfig.SideSkill1Key, gone, "Z");
                case GuideKey.Side2: return Bind(JujutsuConfig.SideSkill2Key, gone, "X");
                case GuideKey.Domain: return Bind(JujutsuConfig.DomainKey, gone, "T");
                case GuideKey.Stance: return Bind(JujutsuConfig.StanceKey, gone, "B");
                case GuideKey.Rct: return Bind(JujutsuConfig.RctKey, gone, "C");
                case GuideKey.Wheel: return Bind(JujutsuConfig.WheelKey, gone, "N");
                case GuideKey.GuideOpen: return Bind(JujutsuConfig.HintsKey, gone, "F1");
                // A page key on an arrow that a game action also holds is named by
                // Page Down / Page Up instead; otherwise the binding is named.
                case GuideKey.GuideNext: return ArrowIgnored(hud, JujutsuConfig.GuideNextKey)
                    ? "Page Down" : Bind(JujutsuConfig.GuideNextKey, gone, RightArrowElement);
                case GuideKey.GuideBack: return ArrowIgnored(hud, JujutsuConfig.GuideBackKey)
                    ? "Page Up" : Bind(JujutsuConfig.GuideBackKey, gone, LeftArrowElement);
                // Scroll and aim have fixed words and are never looked up.
                case GuideKey.Scroll: return "Wheel";
                case GuideKey.ScrollUp: return "Wheel up";
                case GuideKey.ScrollDown: return "Wheel down";
                case GuideKey.Aim: return "Aim";
                // None, Literal and any unlisted value give an empty label.
                default: return string.Empty;
            }
        }

        /*
            Walks {TokenText} placeholders; unknown or unclosed names pass through unchanged.
        */
        internal static string Resolve(RoR2.UI.HUD hud, string text)
        {
            // Text with no brace is returned as the same instance without any scan.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // The builder is created only on the first replacement, so text whose placeholders are
            // all unknown also comes back as the original instance.
            StringBuilder builder = null;
            int copied = 0;
            int open = text.IndexOf('{');
            while (open >= 0)
            {
                int close = text.IndexOf('}', open + 1);
                // With no closing brace the loop stops, and the rest is copied as written.
                if (close < 0) break;
                // A nested open brace restarts the scan there.
                int nested = text.IndexOf('{', open + 1, close - open - 1);
                if (nested >= 0)
                {
                    open = nested;
                    continue;
                }
                // The name is taken verbatim without trimming, so "{ Jump }" is unknown.
                string name = text.Substring(open + 1, close - open - 1);
                string replacement = Placeholder(hud, name);
                if (replacement == null)
                {
                    ReportUnknown(name);
                    // copied is not advanced, so the unknown placeholder is copied later with the
                    // surrounding text.
                    open = text.IndexOf('{', close + 1);
                    continue;
                }
                if (builder == null) builder = new StringBuilder(text.Length + 16);
                // Copies the text between the last copy point and this brace, then appends the
                // replacement in place of the braces.
                builder.Append(text, copied, open - copied).Append(replacement);
                copied = close + 1;
                open = text.IndexOf('{', close + 1);
            }
            if (builder == null) return text;
            // Appends the tail after the last replaced placeholder.
            builder.Append(text, copied, text.Length - copied);
            return builder.ToString();
        }

        // Whether a game action is bound to the left or right arrow key.
        internal static bool ArrowKeysTaken(RoR2.UI.HUD hud)
        {
            RoR2.UI.MPEventSystem system = EventSystemOf(hud);
            // With no player to ask, the arrows count as free, so the page keys keep their bound
            // labels.
            if (!system) return false;
            // One Rewired map walk per second at most.
            const float lifetime = 1f;
            // Unscaled time keeps advancing while the game's time scale is 0, so the cache still
            // expires during a pause.
            float now = UnityEngine.Time.unscaledTime;
            if (system == arrowsAskedOf && now - arrowsAskedAt < lifetime) return arrowsTaken;
            arrowsAskedOf = system;
            arrowsAskedAt = now;
            arrowsTaken = ReadArrowKeys(system);
            return arrowsTaken;
        }

        /*
            Whether the mouse wheel turns the guide's pages: only when the setting
            is on and no game action is bound to the wheel.
        */
        internal static bool WheelTurnsPages(RoR2.UI.HUD hud)
        {
            // Setting off: the wheel never turns pages.
            if (JujutsuConfig.GuideWheel == null || !JujutsuConfig.GuideWheel.Value) return false;
            RoR2.UI.MPEventSystem system = EventSystemOf(hud);
            // No player to ask: the wheel keeps its page job.
            if (!system) return true;
            // Once a second, like the arrow scan.
            const float lifetime = 1f;
            float now = UnityEngine.Time.unscaledTime;
            // The cache holds whether the wheel is bound; the answer returned is the inverse.
            if (system == wheelAskedOf && now - wheelAskedAt < lifetime) return !wheelTaken;
            wheelAskedOf = system;
            wheelAskedAt = now;
            wheelTaken = ReadWheel(system);
            return !wheelTaken;
        }

        /// <summary>
        /// Returns true when any listed game action maps a mouse element whose name begins with
        /// WheelElement; a missing mouse or a failed lookup returns false, which leaves the wheel
        /// free to turn pages.
        /// </summary>
        private static bool ReadWheel(RoR2.UI.MPEventSystem system)
        {
            try
            {
                Rewired.Player player = system.player;
                Rewired.Controller mouse = player == null ? null : player.controllers.Mouse;
                if (mouse == null) return false;
                for (int i = 0; i < gameActions.Length; i++)
                {
                    Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(gameActions[i]);
                    // Actions that Rewired does not know are skipped rather than treated as
                    // failures.
                    if (action == null) continue;
                    elementMaps.Clear();
                    player.controllers.maps.GetElementMapsWithAction(mouse.type, mouse.id, action.id,
                        false, elementMaps);
                    for (int m = 0; m < elementMaps.Count; m++)
                    {
                        string element = elementMaps[m] == null ? null : elementMaps[m].elementIdentifierName;
                        if (element != null && element.StartsWith(WheelElement, StringComparison.Ordinal)) return true;
                    }
                }
                return false;
            }
            catch (Exception error)
            {
                if (!wheelFailureReported)
                {
                    wheelFailureReported = true;
                    // SourcePath adds this file's path to the log line.
                    Plugin.Log.LogWarning("guide: wheel check failed answer=free " +
                        "ex=" + error.GetType().Name + ": " + error.Message, SourcePath());
                }
                return false;
            }
            finally
            {
                elementMaps.Clear();
            }
        }

        // {Skill:TOKEN} reads a language token; any other name is a key label.
        private static string Placeholder(RoR2.UI.HUD hud, string name)
        {
            GuideKey key;
            if (name.StartsWith(SkillPrefix, StringComparison.Ordinal))
            {
                // The token is trimmed, so "{Skill: FOO }" looks up FOO.
                string token = name.Substring(SkillPrefix.Length).Trim();
                if (token.Length == 0) return null; // "{Skill:}" is a typo, not an answer
                string text;
                try { text = Language.GetString(token); }
                catch (Exception) { text = token; }
                return text;
            }
            // A null return tells Resolve to keep the placeholder and report it.
            if (!placeholders.TryGetValue(name, out key)) return null;
            return Label(hud, key);
        }

        private static void ReportUnknown(string name)
        {
            // After 64 distinct names, nothing more is logged and the set no longer grows.
            if (unknownReported.Count >= 64) return;
            if (unknownReported.Add(name))
            {
                Plugin.Log.LogWarning("guide: unknown placeholder name={" + name + "} kept=as-written", SourcePath());
            }
        }

        private static Dictionary<string, GuideKey> BuildPlaceholders()
        {
            Dictionary<string, GuideKey> names = new Dictionary<string, GuideKey>(StringComparer.Ordinal);
            // Each GuideKey becomes a placeholder under its enum name.
            foreach (GuideKey key in (GuideKey[])Enum.GetValues(typeof(GuideKey)))
            {
                // None and Literal are no placeholder names.
                if (key == GuideKey.None || key == GuideKey.Literal) continue;
                names[key.ToString()] = key;
            }
            return names;
        }

        // The event system of the local user the HUD shows.
        private static RoR2.UI.MPEventSystem EventSystemOf(RoR2.UI.HUD hud)
        {
            // Returns null when the HUD, the viewer, the event system or its Rewired player is
            // missing; callers treat null as a reason to use defaults.
            if (!hud) return null;
            LocalUser viewer = hud.localUserViewer;
            RoR2.UI.MPEventSystem sys = viewer == null ? null : viewer.eventSystem;
            // Mid-teardown a system can outlive its player.
            if (!sys || sys.player == null) return null;
            return sys;
        }

        private static string Game(RoR2.UI.HUD hud, string action, Rewired.AxisRange range, string usual)
        {
            RoR2.UI.MPEventSystem system = EventSystemOf(hud);
            if (!system) return usual;
            string glyph;
            // Asks for the keyboard glyph only, so a gamepad binding never appears here.
            try { glyph = RoR2.Glyphs.GetGlyphString(system, action, range, RoR2.UI.MPEventSystem.InputSource.Keyboard, false); }
            catch (Exception error)
            {
                // Report the failure once and fall back to the usual label.
                if (!glyphFailureReported)
                {
                    // A single flag covers all actions, so only the first failing action is
                    // logged.
                    glyphFailureReported = true;
                    Plugin.Log.LogWarning("guide: label failed action=" + action + " used=" + usual +
                        " ex=" + error.GetType().Name + ": " + error.Message, SourcePath());
                }
                return usual;
            }
            // An empty glyph or UNKNOWN falls back to the default label.
            if (string.IsNullOrEmpty(glyph) || glyph == "UNKNOWN") return usual;
            // A bracketed glyph means the action is unbound.
            if (glyph[0] == '[') return "Unbound";
            // The game writes the mouse wheel as MW.
            switch (glyph)
            {
                case "MW": return "Wheel";
                case "MW+": return "Wheel up";
                case "MW-": return "Wheel down";
                default: return glyph;
            }
        }

        /// <summary>
        /// When shipped is true, the entry's DefaultValue is described if it is a KeyboardShortcut,
        /// otherwise the current Value is used; any failure returns usual.
        /// </summary>
        private static string Bind(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry, bool shipped, string usual)
        {
            if (entry == null) return usual;
            try
            {
                if (shipped)
                {
                    object defaultValue = entry.DefaultValue;
                    BepInEx.Configuration.KeyboardShortcut value = defaultValue is BepInEx.Configuration.KeyboardShortcut shortcut ? shortcut : entry.Value;
                    return JujutsuInput.DescribeFull(value);
                }
                return JujutsuInput.DescribeFull(entry);
            }
            catch (Exception) { return usual; }
        }

        // Whether the entry's main key is the left or right arrow while a game action holds the arrows.
        private static bool ArrowIgnored(RoR2.UI.HUD hud, BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry)
        {
            // Only a main key of LeftArrow or RightArrow triggers the Rewired scan, because the &&
            // skips ArrowKeysTaken for other keys.
            if (!hud || entry == null) return false;
            try
            {
                UnityEngine.KeyCode key = entry.Value.MainKey;
                return (key == UnityEngine.KeyCode.LeftArrow || key == UnityEngine.KeyCode.RightArrow)
                    && ArrowKeysTaken(hud);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns true when any listed game action has a keyboard element named exactly Left Arrow
        /// or Right Arrow; a missing keyboard gives false.
        /// </summary>
        private static bool ReadArrowKeys(RoR2.UI.MPEventSystem system)
        {
            try
            {
                Rewired.Player player = system.player;
                Rewired.Controller keyboard = player == null ? null : player.controllers.Keyboard;
                if (keyboard == null) return false;
                for (int i = 0; i < gameActions.Length; i++)
                {
                    Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(gameActions[i]);
                    if (action == null) continue;
                    elementMaps.Clear();
                    player.controllers.maps.GetElementMapsWithAction(keyboard.type, keyboard.id, action.id,
                        false, elementMaps);
                    for (int m = 0; m < elementMaps.Count; m++)
                    {
                        string element = elementMaps[m] == null ? null : elementMaps[m].elementIdentifierName;
                        if (element == LeftArrowElement || element == RightArrowElement) return true;
                    }
                }
                return false;
            }
            catch (Exception error)
            {
                // Assume the keys are free: a broken lookup must not cost the guide the page bar.
                if (!arrowFailureReported)
                {
                    arrowFailureReported = true;
                    Plugin.Log.LogWarning("guide: arrow key check failed answer=free " +
                        "ex=" + error.GetType().Name + ": " + error.Message, SourcePath());
                }
                return false;
            }
            finally
            {
                elementMaps.Clear();
            }
        }

        /// <summary>
        /// CallerFilePath makes the parameter default to the calling file's path, so each call here
        /// gives this source file's path for the log.
        /// </summary>
        private static string SourcePath([System.Runtime.CompilerServices.CallerFilePath] string path = "")
        {
            return path;
        }
    }
}
