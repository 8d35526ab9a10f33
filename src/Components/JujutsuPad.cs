/*
 * Maps PadButton values onto the physical buttons of each connected Rewired joystick by matching
 * the names the hardware reports against alias lists, and marks a button taken when a game action
 * is bound to it. Resolve builds and caches that answer per joystick, dropping it when the
 * hardware name or the game's bindings change; Held, Usable and both Describe methods go through
 * it. Held adds a per-joystick latch so a counted press stays counted until released and a
 * diagonal D-pad press is refused. Install logs, at each run start, which mod keyboard keys sit on
 * game actions.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
namespace GojoSatoruMod.Components {
    internal static class JujutsuPad {
        /// <summary>
        /// Alias lists indexed by each PadButton's integer value and sized by the enum's value
        /// count, so the values must run from 0 without gaps; the matching loops start at 1,
        /// leaving index 0 to None's empty list.
        /// </summary>
        private static readonly string[][] Names = BuildNames();
        private static string[][] BuildNames() {
            string[][] names = new string[Enum.GetValues(typeof(PadButton)).Length][];
            names[(int)PadButton.None] = new string[0];
            names[(int)PadButton.DPadUp] = new string[] { "D-Pad Up", "DPad Up", "Dpad Up", "+Control Pad Up", "Up Button" };
            names[(int)PadButton.DPadDown] = new string[] { "D-Pad Down", "DPad Down", "Dpad Down", "+Control Pad Down", "Down Button" };
            names[(int)PadButton.DPadLeft] = new string[] { "D-Pad Left", "DPad Left", "Dpad Left", "+Control Pad Left", "Left Button" };
            names[(int)PadButton.DPadRight] = new string[] { "D-Pad Right", "DPad Right", "Dpad Right", "+Control Pad Right", "Right Button" };
            names[(int)PadButton.LeftStickPress] = new string[] { "Left Stick Button", "L3", "Left Stick Press", "Left Stick" };
            names[(int)PadButton.RightStickPress] = new string[] { "Right Stick Button", "R3", "Right Stick Press", "Right Stick" };
            // Matching ignores case, and a button takes the id of the first hardware element whose
            // name equals any of its aliases.
            names[(int)PadButton.A] = new string[] { "A", "Cross" };
            names[(int)PadButton.B] = new string[] { "B", "Circle" };
            names[(int)PadButton.X] = new string[] { "X", "Square" };
            names[(int)PadButton.Y] = new string[] { "Y", "Triangle" };
            names[(int)PadButton.LB] = new string[] { "Left Shoulder", "L1", "Left Bumper", "L" };
            names[(int)PadButton.RB] = new string[] { "Right Shoulder", "R1", "Right Bumper", "R" };
            names[(int)PadButton.Back] = new string[] { "Back", "View", "Share", "Create", "Select", "Minus", "-", "- Button" };
            names[(int)PadButton.Start] = new string[] { "Start", "Menu", "Options", "Plus", "+", "+ Button" };
            return names;
        }
        // Actions that may share a control with a button without taking it.
        private static readonly string[] SharedActions = { "UseKeyItem", "KeyItemChangeElement" };

        /// <summary>
        /// Resolve's answer per joystick id; cleared wholesale by the bindings hook and replaced
        /// for one id when that joystick's hardware name differs.
        /// </summary>
        private static readonly Dictionary<int, Resolved> resolved = new Dictionary<int, Resolved>();
        /// <summary>
        /// Last summary line logged per joystick id, so a rebuilt but unchanged answer is not
        /// logged again.
        /// </summary>
        private static readonly Dictionary<int, string> lastLogged = new Dictionary<int, string>();
        /// <summary>
        /// Held's press state per joystick id, created on first use and never removed.
        /// </summary>
        private static readonly Dictionary<int, Latch> latches = new Dictionary<int, Latch>();
        private static bool hooked;

        // A button counted once and kept until it's let go.
        private sealed class Latch {
            /// <summary>
            /// All three arrays are indexed by PadButton value, like Names.
            /// </summary>
            internal readonly bool[] Counted = new bool[Names.Length];
            // refused for sharing a control and stays refused until let go, so a second press counts whole.
            internal readonly bool[] Refused = new bool[Names.Length];
            /// <summary>
            /// Time.frameCount of the last Held call for each button on this pad; a gap of more
            /// than one frame resets that button's flags.
            /// </summary>
            internal readonly int[] PolledFrame = new int[Names.Length];
        }

        private static Latch LatchOf(int joystickId) {
            if (!latches.TryGetValue(joystickId, out Latch latch)) {
                latch = new Latch();
                latches[joystickId] = latch;
            }
            return latch;
        }

        /// <summary>
        /// Ids holds the hardware element id per button, -1 when no alias matched; TakenBy and
        /// SharedWith keep the name of the last matching action read.
        /// </summary>
        private sealed class Resolved {
            internal int JoystickId;
            internal string Hardware;
            internal int[] Ids;
            internal bool[] Taken;
            internal string[] TakenBy;
            // button -> the shared action its control sits on.
            internal string[] SharedWith;
        }

        // Drop the answers when the suite's bindings change, so a button taken while a menu was rebinding frees up again.
        private static void Hook() {
            // Runs lazily from Resolve. hooked is set before the attempt, so a failed subscription
            // is logged and not retried, and the cache then refreshes only on a hardware name
            // change.
            if (hooked) { return; }
            hooked = true;
            try {
                InputBindingDisplayController.onBindingsChanged += () => resolved.Clear();
            } catch (Exception e) {
                Plugin.Log.LogWarning("pad: bindings hook failed ex=" + e.GetType().Name + ": " + e.Message);
            }
        }

        // Whether a shadow is a control two actions share rather than one stolen from the suite.
        internal static bool IsSharedAction(string actionName) {
            // Exact, case-sensitive comparison against SharedActions.
            for (int a = 0; a < SharedActions.Length; a++) {
                if (string.Equals(actionName, SharedActions[a], StringComparison.Ordinal)) { return true; }
            }
            return false;
        }
        /// <summary>Whether the last player to press something did it on a gamepad.</summary>
        internal static bool IsGamepad {
            // Reads the first local user's event system; a missing user or event system, or any
            // exception, reads as not a gamepad.
            get {
                try {
                    LocalUser user = LocalUserManager.GetFirstLocalUser();
                    MPEventSystem events = user != null ? user.eventSystem : null;
                    return events && events.currentInputSource == MPEventSystem.InputSource.Gamepad;
                } catch (Exception) { return false; }
            }
        }

        /// <summary>The button going down now on any pad whose neighbouring D-pad buttons weren't going down with it.</summary>
        internal static bool Held(PadButton button) {
            // Level rather than edge: once a press is counted, Held returns true on every call
            // while it stays down, on any connected pad.
            if (button == PadButton.None) { return false; }
            try {
                Rewired.Player player = PlayerOf();
                if (player == null) { return false; }
                IList<Rewired.Joystick> joysticks = player.controllers.Joysticks;
                int index = (int)button;
                bool any = false;
                for (int a = 0; a < joysticks.Count; a++) {
                    Rewired.Joystick pad = joysticks[a];
                    if (pad == null || !pad.isConnected) { continue; }
                    Resolved found = Resolve(pad, player);
                    Latch held = LatchOf(pad.id);
                    // A button not polled for a frame counts as let go.
                    if (held.PolledFrame[index] < Time.frameCount - 1) { held.Counted[index] = false; held.Refused[index] = false; }
                    held.PolledFrame[index] = Time.frameCount;
                    // A physically released button clears both flags. A button still down but
                    // taken by a game action fails Down and leaves the latch untouched, counting
                    // for nothing.
                    if (!Pressed(pad, found, button)) { held.Counted[index] = false; held.Refused[index] = false; continue; }
                    if (!Down(pad, found, button)) { continue; }
                    // A press made while a neighbour is down is refused until let go.
                    bool shared = Pressed(pad, found, Neighbour(button, true)) || Pressed(pad, found, Neighbour(button, false));
                    // Once counted, a button stays counted even if a neighbour goes down later. A
                    // fresh press counts only with neither neighbour down and no refusal pending;
                    // e.g. Up pressed while Left is held is refused, and stays refused after Left
                    // lifts until Up itself is released. Buttons off the D-pad have neighbour
                    // None, which never reads as pressed.
                    if (held.Counted[index] || (!shared && !held.Refused[index])) { held.Counted[index] = true; any = true; continue; }
                    held.Refused[index] = true;
                }
                return any;
            } catch (Exception e) {
                // failureReported is shared by all buttons, so only the first read failure of any
                // button is logged.
                if (!failureReported) {
                    failureReported = true;
                    Plugin.Log.LogWarning("pad: read failed button=" + button + " ex=" + e.GetType().Name + ": " + e.Message);
                }
                // released so nothing stays down that was never counted
                foreach (Latch held in latches.Values) { held.Counted[(int)button] = false; held.Refused[(int)button] = false; }
            }
            return false;
        }

        private static bool failureReported;
        private static bool installed;

        /// <summary>Reports, at the start of each run, which of the mod's keyboard keys sit on game actions.</summary>
        internal static void Install() {
            // installed is set before hooking, so a failed hook is logged once and not retried.
            if (installed) { return; }
            installed = true;
            try {
                Run.onRunStartGlobal += _ => ReportKeyboard();
            } catch (Exception e) { Plugin.Log.LogWarning("pad: keyboard report hook failed ex=" + e.GetType().Name + ": " + e.Message); }
        }

        // What the mod's keyboard keys land on, so a shared one can be seen rather than guessed.
        private static void ReportKeyboard() {
            try {
                Rewired.Player player = PlayerOf();
                if (player == null) { return; }
                System.Text.StringBuilder report = new System.Text.StringBuilder("key: ");
                int sharing = 0;
                foreach (BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> bind in JujutsuInput.KeyBinds) {
                    // Only the shortcut's main key is compared; its modifier keys are ignored.
                    UnityEngine.KeyCode key = bind.Value.MainKey;
                    if (key == UnityEngine.KeyCode.None) { continue; }
                    foreach (Rewired.ControllerMap map in player.controllers.maps.GetAllMaps(Rewired.ControllerType.Keyboard)) {
                        // Maps in the UI category and actions named with a UI prefix are skipped;
                        // one key bound in several maps or to several actions gives one entry and
                        // one count each.
                        if (map == null || IsUiCategory(map.categoryId)) { continue; }
                        foreach (Rewired.ActionElementMap element in map.AllMaps) {
                            if (element == null || element.keyboardKeyCode != key) { continue; }
                            Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(element.actionId);
                            string name = action != null ? action.name : element.actionId.ToString();
                            if (name.StartsWith("UI", StringComparison.Ordinal)) { continue; }
                            sharing++;
                            // Each entry reads as the config key, =, the KeyCode, then also: or
                            // shared: before the action name.
                            report.Append(bind.Definition.Key).Append('=').Append(key).Append(' ').Append(IsSharedAction(name) ? "shared:" : "also:").Append(name).Append("  ");
                        }
                    }
                }
                // With no hits a fixed line is logged; otherwise the trailing separator spaces are
                // trimmed.
                Plugin.Log.LogInfo(sharing == 0 ? "key: no keyboard bind of the mod's sits on a game action" : report.ToString().TrimEnd());
            } catch (Exception e) { Plugin.Log.LogWarning("pad: keyboard report failed ex=" + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Rewired player of the first local user, or null when there is no local user.
        /// </summary>
        private static Rewired.Player PlayerOf() {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null ? user.inputPlayer : null;
        }

        // The control the button currently answers to, and whether the game also counts it as something.
        private static bool Down(Rewired.Joystick joystick, Resolved found, PadButton button) {
            if (button == PadButton.None) { return false; }
            int id = found.Ids[(int)button];
            // An id of -1 means no alias matched; a taken button is never Down even while
            // physically held.
            return id >= 0 && !found.Taken[(int)button] && joystick.GetButtonById(id);
        }

        // Down whether or not a game action also sits on the control.
        private static bool Pressed(Rewired.Joystick joystick, Resolved found, PadButton button) {
            if (button == PadButton.None) { return false; }
            int id = found.Ids[(int)button];
            // Ignores Taken, which lets Held tell a released button from one held but taken.
            return id >= 0 && joystick.GetButtonById(id);
        }

        // The D-pad buttons across the button's own axis, so a diagonal press isn't counted.
        private static PadButton Neighbour(PadButton button, bool first) {
            // Up and Down map to Left and Right and the reverse; any other button gets None, which
            // Down and Pressed read as false.
            switch (button) {
                case PadButton.DPadUp:
                case PadButton.DPadDown:
                    return first ? PadButton.DPadLeft : PadButton.DPadRight;
                case PadButton.DPadLeft:
                case PadButton.DPadRight:
                    return first ? PadButton.DPadUp : PadButton.DPadDown;
                default:
                    return PadButton.None;
            }
        }

        /// <summary>
        /// Returns the cached answer while the joystick's hardware name is unchanged; otherwise
        /// rebuilds ids and taken and shared marks, caches them under the joystick id and logs a
        /// summary line.
        /// </summary>
        private static Resolved Resolve(Rewired.Joystick joystick, Rewired.Player player) {
            Hook();
            if (resolved.TryGetValue(joystick.id, out Resolved cached) && cached.Hardware == joystick.hardwareName) { return cached; }
            int count = Names.Length;
            Resolved fresh = new Resolved { JoystickId = joystick.id, Hardware = joystick.hardwareName, Ids = new int[count], Taken = new bool[count], TakenBy = new string[count], SharedWith = new string[count] };
            for (int a = 0; a < count; a++) { fresh.Ids[a] = -1; }
            // The names this hardware reports its buttons under.
            IList<Rewired.ControllerElementIdentifier> identifiers = joystick.ButtonElementIdentifiers;
            for (int b = 1; b < count; b++) {
                string[] aliases = Names[b];
                // The loop condition ends the scan once an id is set, so later matching elements
                // are ignored.
                for (int c = 0; c < identifiers.Count && fresh.Ids[b] < 0; c++) {
                    string named = identifiers[c].name;
                    for (int d = 0; d < aliases.Length; d++) {
                        if (string.Equals(named, aliases[d], StringComparison.OrdinalIgnoreCase)) { fresh.Ids[b] = identifiers[c].id; break; }
                    }
                }
            }
            // The controls some game action is bound to on this joystick.
            try {
                // Only maps belonging to this joystick are read; other pads' bindings never mark
                // buttons here.
                foreach (Rewired.ControllerMap map in player.controllers.maps.GetAllMaps(Rewired.ControllerType.Joystick)) {
                    if (map == null || map.controllerId != joystick.id) { continue; }
                    // In the UI category only the pause action counts.
                    bool uiSet = IsUiCategory(map.categoryId);
                    foreach (Rewired.ActionElementMap element in map.AllMaps) {
                        if (element == null || element.elementType != Rewired.ControllerElementType.Button) { continue; }
                        Rewired.InputAction action = Rewired.ReInput.mapping.GetAction(element.actionId);
                        string name = action != null ? action.name : element.actionId.ToString();
                        // In the UI category only Pause can take a button; elsewhere names
                        // starting with UI or Cheat are skipped, so a button bound only to such
                        // actions stays free.
                        if (uiSet && !string.Equals(name, "Pause", StringComparison.Ordinal)) { continue; }
                        if (name.StartsWith("UI", StringComparison.Ordinal)) { continue; }
                        // The game's own debug chords.
                        if (name.StartsWith("Cheat", StringComparison.Ordinal)) { continue; }
                        for (int b = 1; b < count; b++) {
                            if (fresh.Ids[b] < 0 || fresh.Ids[b] != element.elementIdentifierId) { continue; }
                            // A shared action records itself in SharedWith but leaves the button
                            // free; any other action takes it.
                            if (IsSharedAction(name)) { fresh.SharedWith[b] = name; continue; }
                            fresh.Taken[b] = true;
                            fresh.TakenBy[b] = name;
                        }
                    }
                }
            } catch (Exception e) { Plugin.Log.LogWarning("pad: maps unread joystick=\"" + joystick.hardwareName + "\" ex=" + e.GetType().Name + ": " + e.Message); }
            // Cached even when the map read failed, so the ids stay usable but buttons may lack
            // their taken marks until the cache is dropped.
            resolved[joystick.id] = fresh;
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            line.Append("pad: joystick=\"").Append(joystick.hardwareName).Append("\" id=").Append(joystick.id);
            // Each button shows as missing, taken:<action>, <id>:shared:<action> or its bare id.
            for (int a = 1; a < count; a++) {
                line.Append(' ').Append((PadButton)a).Append('=');
                if (fresh.Ids[a] < 0) { line.Append("missing"); }
                else if (fresh.Taken[a]) { line.Append("taken:").Append(fresh.TakenBy[a]); }
                else if (fresh.SharedWith[a] != null) { line.Append(fresh.Ids[a]).Append(":shared:").Append(fresh.SharedWith[a]); }
                else { line.Append(fresh.Ids[a]); }
            }
            string text = line.ToString();
            if (!lastLogged.TryGetValue(joystick.id, out string previous) || !string.Equals(previous, text, StringComparison.Ordinal)) {
                lastLogged[joystick.id] = text;
                Plugin.Log.LogInfo(text);
            }
            return fresh;
        }

        /// <summary>
        /// A category counts as UI by its name, compared case-insensitively; an unknown id or an
        /// exception reads as not UI.
        /// </summary>
        private static bool IsUiCategory(int categoryId) {
            try {
                Rewired.InputMapCategory category = Rewired.ReInput.mapping.GetMapCategory(categoryId);
                return category != null && string.Equals(category.name, "UI", StringComparison.OrdinalIgnoreCase);
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// True when at least one connected pad has the button matched and not taken. With no local
        /// player, no connected pads, or an exception it answers true; None is never usable.
        /// </summary>
        internal static bool Usable(PadButton button) {
            if (button == PadButton.None) { return false; }
            try {
                Rewired.Player player = PlayerOf();
                if (player == null) { return true; }
                IList<Rewired.Joystick> joysticks = player.controllers.Joysticks;
                bool any = false;
                for (int a = 0; a < joysticks.Count; a++) {
                    Rewired.Joystick pad = joysticks[a];
                    if (pad == null || !pad.isConnected) { continue; }
                    any = true;
                    Resolved found = Resolve(pad, player);
                    if (found.Ids[(int)button] >= 0 && !found.Taken[(int)button]) { return true; }
                }
                // Reaching here with any set means pads exist but none offers the button free.
                return !any;
            } catch (Exception) { return true; }
        }

        /// <summary>
        /// Short label, or -- when Usable is false; with no pads connected the label still shows
        /// because Usable answers true.
        /// </summary>
        internal static string Describe(PadButton button) {
            if (!Usable(button)) { return "--"; }
            switch (button) {
                case PadButton.DPadUp: return "DpU";
                case PadButton.DPadDown: return "DpD";
                case PadButton.DPadLeft: return "DpL";
                case PadButton.DPadRight: return "DpR";
                case PadButton.LeftStickPress: return "LS";
                case PadButton.RightStickPress: return "RS";
                case PadButton.A: return "A";
                case PadButton.B: return "B";
                case PadButton.X: return "X";
                case PadButton.Y: return "Y";
                case PadButton.LB: return "LB";
                case PadButton.RB: return "RB";
                case PadButton.Back: return "Back";
                case PadButton.Start: return "Strt";
                default: return "--";
            }
        }

        /// <summary>
        /// Long label, or Unbound when not usable; buttons without a case, such as A or Start,
        /// print their enum name.
        /// </summary>
        internal static string DescribeFull(PadButton button) {
            if (!Usable(button)) { return "Unbound"; }
            switch (button) {
                case PadButton.DPadUp: return "D-Pad Up";
                case PadButton.DPadDown: return "D-Pad Down";
                case PadButton.DPadLeft: return "D-Pad Left";
                case PadButton.DPadRight: return "D-Pad Right";
                case PadButton.LeftStickPress: return "Left Stick press";
                case PadButton.RightStickPress: return "Right Stick press";
                case PadButton.LB: return "Left Bumper";
                case PadButton.RB: return "Right Bumper";
                default: return button.ToString();
            }
        }
    }
}
