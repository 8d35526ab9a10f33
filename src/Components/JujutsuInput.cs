/*
 * Decides whether the mod's keybinds may act this frame, and turns bindings into short and long
 * labels. The block flag is computed at most once per frame from window focus, pause state, game
 * UI focus, the chat and console input fields and any focused text field. The first read each
 * frame outside FixedUpdate also sweeps the paired keybinds. A binding seen held while blocked
 * stays suppressed until it is released. Keyboard bindings can be paired with a gamepad button,
 * and holds and labels fall back to the keyboard side when no pad button is set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuInput
    {
        /// <summary>
        /// Seconds of unscaled time between FindObjectOfType searches while the chat box or the
        /// console window is still uncached.
        /// </summary>
        private const float UiRescanInterval = 1.0f;

        private static ChatBox cachedChatBox;
        private static ConsoleWindow cachedConsoleWindow;
        /// <summary>
        /// Unscaled time before which RefreshUiCache will not search again.
        /// </summary>
        private static float nextUiScanTime;
        /// <summary>
        /// Cached result of Evaluate for the frame in evaluatedFrame. The starting value of -1
        /// forces an evaluation on the first read.
        /// </summary>
        private static bool blocked;
        private static int evaluatedFrame = -1;
        /// <summary>
        /// Set on the first "pressed while blocked" log and never cleared in this class, so that
        /// message appears at most once per run.
        /// </summary>
        private static bool reportedBlocked;

        internal static bool IsBlocked
        {
            get
            {
                // Evaluate searches UI state and may call FindObjectOfType, so the result is
                // reused for every read within the same frame.
                if (evaluatedFrame != Time.frameCount)
                {
                    evaluatedFrame = Time.frameCount;
                    blocked = Evaluate();
                }
                // Sweep reads blocked, so it must run after the evaluation above. A read from
                // FixedUpdate still gets the cached flag but leaves the swallowed set untouched.
                if (sweptFrame != Time.frameCount && !Time.inFixedTimeStep)
                {
                    sweptFrame = Time.frameCount;
                    Sweep();
                }
                return blocked;
            }
        }

        /// <summary>
        /// Reads IsBlocked first so that this frame's sweep has run before swallowed is consulted.
        /// Returns true only when the shortcut or its paired pad button is held, input is not
        /// blocked, and the binding is not swallowed. For example, a key held while chat is open is
        /// swallowed, and it keeps returning false after chat closes until it is released.
        /// </summary>
        internal static bool GetKey(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null) return false;
            bool blockedNow = IsBlocked;
            // IsHeld is used rather than Held so that a press during a block is logged once.
            bool held = IsHeld(key.Value) || (PadOf(key) is var pb && pb != PadButton.None && JujutsuPad.Held(pb));
            if (!held || blockedNow) return false;
            return !swallowed.Contains(key);
        }

        /// <summary>
        /// Adds every held, paired binding to swallowed while blocked, and drops each binding from
        /// the set once neither its keys nor its pad button are held.
        /// </summary>
        private static void Sweep()
        {
            foreach (ConfigEntry<KeyboardShortcut> key in pads.Keys)
            {
                bool held;
                try
                {
                    PadButton pb = PadOf(key);
                    held = Held(key.Value) || (pb != PadButton.None && JujutsuPad.Held(pb));
                }
                catch (Exception) { continue; }
                if (!held) { swallowed.Remove(key); continue; }
                // A binding held while not blocked keeps its current state, so a swallowed key
                // stays swallowed until it is released.
                if (blocked) swallowed.Add(key);
            }
        }

        private static int sweptFrame = -1;
        /// <summary>
        /// Bindings held during a block. GetKey(ConfigEntry) refuses them until Sweep sees them
        /// released.
        /// </summary>
        private static readonly HashSet<ConfigEntry<KeyboardShortcut>> swallowed = new HashSet<ConfigEntry<KeyboardShortcut>>();

        /// <summary>
        /// Maps each keyboard binding to its gamepad binding. Only keys in this map are swept, so
        /// an unpaired ConfigEntry is never swallowed.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<KeyboardShortcut>, ConfigEntry<PadButton>> pads
            = new Dictionary<ConfigEntry<KeyboardShortcut>, ConfigEntry<PadButton>>();

        /// <summary>
        /// A later call for the same key replaces the earlier pad binding. A null on either side is
        /// ignored.
        /// </summary>
        internal static void Pair(ConfigEntry<KeyboardShortcut> key, ConfigEntry<PadButton> pad)
        {
            if (key != null && pad != null) pads[key] = pad;
        }

        internal static System.Collections.Generic.IEnumerable<ConfigEntry<KeyboardShortcut>> KeyBinds => pads.Keys;

        /// <summary>
        /// Returns PadButton.None for a null or unpaired key, which callers treat as "no pad
        /// binding".
        /// </summary>
        internal static PadButton PadOf(ConfigEntry<KeyboardShortcut> key)
        {
            return key != null && pads.TryGetValue(key, out ConfigEntry<PadButton> p) ? p.Value : PadButton.None;
        }

        /// <summary>
        /// Shows the pad label only when a pad button is paired and JujutsuPad.IsGamepad is true.
        /// Otherwise it shows the short keyboard label. A null key gives "--".
        /// </summary>
        internal static string Describe(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null) return Describe(KeyCode.None);
            PadButton pb = PadOf(key);
            return pb != PadButton.None && JujutsuPad.IsGamepad ? JujutsuPad.Describe(pb) : Describe(key.Value);
        }

        /// <summary>
        /// Same choice as Describe, but uses the long forms. A null key still gives the short "--".
        /// </summary>
        internal static string DescribeFull(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null) return Describe(KeyCode.None);
            PadButton pb = PadOf(key);
            return pb != PadButton.None && JujutsuPad.IsGamepad ? JujutsuPad.DescribeFull(pb) : DescribeFull(key.Value);
        }

        /// <summary>
        /// Checks one key code with the block applied. Modifiers and the swallowed set are ignored.
        /// </summary>
        internal static bool GetKey(KeyCode key)
        {
            return key != KeyCode.None && !IsBlocked && Input.GetKey(key);
        }

        /// <summary>
        /// Logs when the main key is down while blocked, even if the modifiers are not. It then
        /// requires the whole shortcut and no block. The swallowed set does not apply here.
        /// </summary>
        internal static bool GetKey(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
            {
                return false;
            }

            if (Input.GetKey(key.MainKey) && IsBlocked && !reportedBlocked)
            {
                reportedBlocked = true;
                Plugin.Log.LogInfo($"bind: pressed while blocked key={key} owner=chat/console/textfield/menu/ui reported=once");
            }

            return !IsBlocked && Held(key);
        }

        /// <summary>
        /// Reports the physical hold without applying the block, so callers must check IsBlocked
        /// themselves. It only logs a blocked press once.
        /// </summary>
        internal static bool IsHeld(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
            {
                return false;
            }

            bool held = Held(key);
            if (held && IsBlocked && !reportedBlocked)
            {
                reportedBlocked = true;
                Plugin.Log.LogInfo($"bind: pressed while blocked key={key} owner=chat/console/textfield/menu/ui reported=once");
            }

            return held;
        }

        /// <summary>
        /// Requires the main key and every listed modifier. Other held keys are not checked, so
        /// holding Ctrl+Shift+A also satisfies Shift+A.
        /// </summary>
        private static bool Held(KeyboardShortcut key)
        {
            if (!Input.GetKey(key.MainKey))
            {
                return false;
            }

            foreach (KeyCode modifier in key.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts far in the past so that WheelClaimed is false from the first frame.
        /// </summary>
        private static int wheelClaimedFrame = -100;

        internal static void ClaimWheel()
        {
            wheelClaimedFrame = Time.frameCount;
        }

        /// <summary>
        /// True on the claiming frame and the two after it. A claim on frame 100 holds for frames
        /// 100 to 102 and lapses on 103.
        /// </summary>
        internal static bool WheelClaimed => Time.frameCount - wheelClaimedFrame <= 2;

        internal static string Describe(KeyboardShortcut key)
        {
            return Describe(key.MainKey);
        }

        /// <summary>
        /// Indexed by the offset from KeyCode.Alpha0 or KeyCode.Keypad0.
        /// </summary>
        private static readonly string[] digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        private static readonly string[] keypadDigits = { "K0", "K1", "K2", "K3", "K4", "K5", "K6", "K7", "K8", "K9" };

        /// <summary>
        /// Produces compact labels of four characters or fewer. Explicit cases come first, then the
        /// numeric ranges, then a truncated enum name.
        /// </summary>
        internal static string Describe(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0: return "M1";
                case KeyCode.Mouse1: return "M2";
                case KeyCode.Mouse2: return "M3";
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.Mouse5: return "M6";
                case KeyCode.Mouse6: return "M7";

                case KeyCode.None: return "--";
                case KeyCode.LeftShift: return "LSh";
                case KeyCode.RightShift: return "RSh";
                case KeyCode.LeftControl: return "LCtl";
                case KeyCode.RightControl: return "RCtl";
                case KeyCode.LeftAlt: return "LAlt";
                case KeyCode.RightAlt: return "RAlt";
                case KeyCode.LeftCommand: return "LCmd";
                case KeyCode.RightCommand: return "RCmd";
                case KeyCode.LeftWindows: return "LWin";
                case KeyCode.RightWindows: return "RWin";
                case KeyCode.Space: return "Spc";
                case KeyCode.Return: return "Ent";
                case KeyCode.Backspace: return "Bksp";
                case KeyCode.Tab: return "Tab";
                case KeyCode.CapsLock: return "Caps";
                case KeyCode.UpArrow: return "Up";
                case KeyCode.DownArrow: return "Down";
                case KeyCode.LeftArrow: return "Left";
                case KeyCode.RightArrow: return "Rght";
                case KeyCode.PageUp: return "PgUp";
                case KeyCode.PageDown: return "PgDn";
                case KeyCode.Home: return "Home";
                case KeyCode.End: return "End";
                case KeyCode.Insert: return "Ins";
                case KeyCode.Delete: return "Del";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.LeftParen: return "(";
                case KeyCode.RightParen: return ")";
                case KeyCode.LeftCurlyBracket: return "LCrl";
                case KeyCode.RightCurlyBracket: return "RCrl";
                case KeyCode.BackQuote: return "`";
                case KeyCode.Backslash: return "\\";
                case KeyCode.KeypadPeriod: return "K.";
                case KeyCode.KeypadDivide: return "K/";
                case KeyCode.KeypadMultiply: return "K*";
                case KeyCode.KeypadMinus: return "K-";
                case KeyCode.KeypadPlus: return "K+";
                case KeyCode.KeypadEnter: return "KEnt";
                case KeyCode.KeypadEquals: return "K=";
            }

            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return digits[key - KeyCode.Alpha0];
            }

            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return keypadDigits[key - KeyCode.Keypad0];
            }

            if (key >= KeyCode.JoystickButton0 && key <= KeyCode.JoystickButton19)
            {
                return "J" + (key - KeyCode.JoystickButton0);
            }

            // Each joystick has 20 consecutive codes. Joystick2Button3 gives index 23, and 23 / 20
            // + 1 = 2 with 23 % 20 = 3, so the label is "2B3".
            if (key >= KeyCode.Joystick1Button0 && key <= KeyCode.Joystick8Button19)
            {
                int index = key - KeyCode.Joystick1Button0;
                return (index / 20 + 1) + "B" + (index % 20);
            }

            string name = key.ToString();
            // Falls back to the first four characters of the enum name, for example Escape becomes
            // "Esca".
            return name.Length <= 4 ? name : name.Substring(0, 4);
        }

        /// <summary>
        /// Builds "Mod+Mod+Main" with modifiers in their listed order. Left and right variants of a
        /// modifier collapse into one name. For example, modifiers LeftControl and LeftShift with
        /// main key A give "Ctrl+Shift+A".
        /// </summary>
        internal static string DescribeFull(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
            {
                return "Unbound";
            }

            string main = FullName(key.MainKey, false);
            string modifiers = null;
            foreach (KeyCode modifier in key.Modifiers)
            {
                string name = FullName(modifier, true);
                if (modifiers == null)
                {
                    modifiers = name;
                }
                else if (("+" + modifiers + "+").IndexOf("+" + name + "+", StringComparison.Ordinal) < 0)
                {
                    modifiers = modifiers + "+" + name;
                }
            }

            return modifiers != null ? modifiers + "+" + main : main;
        }

        /// <summary>
        /// When asModifier is true, right-hand modifiers use the generic name. As a main key they
        /// keep their side, as in "Right Shift".
        /// </summary>
        private static string FullName(KeyCode key, bool asModifier)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                return Describe(key);
            }

            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return ((char)('0' + (key - KeyCode.Alpha0))).ToString();
            }

            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return "Keypad " + (char)('0' + (key - KeyCode.Keypad0));
            }

            switch (key)
            {
                case KeyCode.None: return "--";
                case KeyCode.LeftShift: return "Shift";
                case KeyCode.RightShift: return asModifier ? "Shift" : "Right Shift";
                case KeyCode.LeftControl: return "Ctrl";
                case KeyCode.RightControl: return asModifier ? "Ctrl" : "Right Ctrl";
                case KeyCode.LeftAlt: return "Alt";
                case KeyCode.RightAlt: return asModifier ? "Alt" : "Right Alt";
                case KeyCode.AltGr: return "Alt Gr";
                case KeyCode.LeftCommand: return "Cmd";
                case KeyCode.RightCommand: return asModifier ? "Cmd" : "Right Cmd";
                case KeyCode.LeftWindows: return "Win";
                case KeyCode.RightWindows: return asModifier ? "Win" : "Right Win";
                case KeyCode.Return: return "Enter";
                case KeyCode.Escape: return "Esc";
                case KeyCode.Numlock: return "Num Lock";
                case KeyCode.Print: return "Print Screen";
                case KeyCode.KeypadPeriod: return "Keypad .";
                case KeyCode.KeypadDivide: return "Keypad /";
                case KeyCode.KeypadMultiply: return "Keypad *";
                case KeyCode.KeypadMinus: return "Keypad -";
                case KeyCode.KeypadPlus: return "Keypad +";
                case KeyCode.KeypadEquals: return "Keypad =";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.BackQuote: return "`";
            }

            // Inserts a space where a lowercase letter meets an uppercase letter or digit, and
            // where a digit meets a letter. For example, PageUp becomes "Page Up" and
            // Joystick1Button0 becomes "Joystick 1 Button 0". F12 stays "F12" because its first
            // letter is uppercase.
            string raw = key.ToString();
            System.Text.StringBuilder spaced = new System.Text.StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (i > 0)
                {
                    char previous = raw[i - 1];
                    bool boundary = (char.IsLower(previous) && (char.IsUpper(c) || char.IsDigit(c)))
                        || (char.IsDigit(previous) && char.IsLetter(c));
                    if (boundary) spaced.Append(' ');
                }
                spaced.Append(c);
            }
            return spaced.ToString();
        }

        /// <summary>
        /// Returns true at the first reason to block, in this order: window unfocused, game paused,
        /// local user UI focus, chat input, console input, then any focused text field.
        /// </summary>
        private static bool Evaluate()
        {
            if (!Application.isFocused)
            {
                return true;
            }

            if (PauseManager.isPaused)
            {
                return true;
            }

            // An exception while reading the local user is ignored, and evaluation continues with
            // the chat and console checks.
            try
            {
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                if (localUser != null && localUser.eventSystem && localUser.isUIFocused)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            RefreshUiCache();
            if (cachedChatBox && cachedChatBox.inputField && cachedChatBox.inputField.isFocused)
            {
                return true;
            }

            if (cachedConsoleWindow && cachedConsoleWindow.inputField && cachedConsoleWindow.inputField.isFocused)
            {
                return true;
            }

            return IsTextFieldSelected();
        }

        /// <summary>
        /// Finds the chat box and console window, searching at most once per UiRescanInterval and
        /// only for whichever is missing.
        /// </summary>
        private static void RefreshUiCache()
        {
            // A destroyed Unity object compares as false, so a cached window that was destroyed is
            // searched for again.
            if (cachedChatBox && cachedConsoleWindow)
            {
                return;
            }

            if (Time.unscaledTime < nextUiScanTime)
            {
                return;
            }
            // Unscaled time keeps the rescan interval independent of the game's time scale.
            nextUiScanTime = Time.unscaledTime + UiRescanInterval;

            if (!cachedChatBox)
            {
                cachedChatBox = Object.FindObjectOfType<ChatBox>();
            }

            if (!cachedConsoleWindow)
            {
                cachedConsoleWindow = Object.FindObjectOfType<ConsoleWindow>();
            }
        }

        /// <summary>
        /// Scans every MPEventSystem's selected object for a focused TextMeshPro or legacy UI input
        /// field. A null instance list means no field is focused.
        /// </summary>
        private static bool IsTextFieldSelected()
        {
            List<MPEventSystem> eventSystems = MPEventSystem.instancesList;
            if (eventSystems == null)
            {
                return false;
            }

            for (int i = 0; i < eventSystems.Count; i++)
            {
                MPEventSystem eventSystem = eventSystems[i];
                GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
                if (!selected)
                {
                    continue;
                }

                TMP_InputField textMeshPro = selected.GetComponent<TMP_InputField>();
                if (textMeshPro && textMeshPro.isFocused)
                {
                    return true;
                }

                InputField inputField = selected.GetComponent<InputField>();
                if (inputField && inputField.isFocused)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
