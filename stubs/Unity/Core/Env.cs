// Stand-in for Unity's Time, Input (state set by StandIn.Engine), Application, Debug, Screen.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class Time
    {
        internal static float timeV, deltaV, unscaledTimeV, unscaledDeltaV, fixedTimeV, levelLoadTime;
        internal static bool inFixed;
        internal static int frameCountV;
        public static float time => inFixed ? fixedTimeV : timeV;
        public static float deltaTime => inFixed ? fixedDeltaTime : deltaV;
        public static float unscaledTime => unscaledTimeV;
        public static float unscaledDeltaTime => inFixed ? fixedUnscaledDeltaTime : unscaledDeltaV;
        public static float fixedTime => fixedTimeV;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frameCountV;
        /// <summary>
        /// This returns the last value set for unscaled time rather than reading a clock, so it
        /// does not advance within a frame, unlike Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTimeV;
        public static float timeSinceLevelLoad => timeV - levelLoadTime;
        public static bool inFixedTimeStep => inFixed;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>();
        internal static Vector2 scroll, pendingScroll;
        static readonly Dictionary<string, KeyCode> names = BuildNames();
        static Dictionary<string, KeyCode> BuildNames()
        {
            var d = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            for (char c = 'a'; c <= 'z'; c++) d[c.ToString()] = (KeyCode)c;
            for (int i = 0; i <= 9; i++) { d[i.ToString()] = KeyCode.Alpha0 + i; d[$"[{i}]"] = KeyCode.Keypad0 + i; }
            for (int i = 1; i <= 15; i++) d["f" + i] = KeyCode.F1 + i - 1;
            for (int i = 0; i <= 6; i++) d["mouse " + i] = KeyCode.Mouse0 + i;
            foreach (var kv in new (string, KeyCode)[] {
                ("space", KeyCode.Space), ("return", KeyCode.Return), ("enter", KeyCode.KeypadEnter), ("escape", KeyCode.Escape), ("tab", KeyCode.Tab), ("backspace", KeyCode.Backspace),
                ("delete", KeyCode.Delete), ("insert", KeyCode.Insert), ("home", KeyCode.Home), ("end", KeyCode.End), ("page up", KeyCode.PageUp), ("page down", KeyCode.PageDown),
                ("up", KeyCode.UpArrow), ("down", KeyCode.DownArrow), ("left", KeyCode.LeftArrow), ("right", KeyCode.RightArrow),
                ("left shift", KeyCode.LeftShift), ("right shift", KeyCode.RightShift), ("left ctrl", KeyCode.LeftControl), ("right ctrl", KeyCode.RightControl),
                ("left alt", KeyCode.LeftAlt), ("right alt", KeyCode.RightAlt), ("left cmd", KeyCode.LeftCommand), ("right cmd", KeyCode.RightCommand),
                ("caps lock", KeyCode.CapsLock), ("`", KeyCode.BackQuote), ("-", KeyCode.Minus), ("=", KeyCode.Equals), ("[", KeyCode.LeftBracket), ("]", KeyCode.RightBracket),
                ("\\", KeyCode.Backslash), (";", KeyCode.Semicolon), ("'", KeyCode.Quote), (",", KeyCode.Comma), (".", KeyCode.Period), ("/", KeyCode.Slash) })
                d[kv.Item1] = kv.Item2;
            return d;
        }
        internal static KeyCode Parse(string name)
        {
            if (name == null) throw new ArgumentException("Input Key named: null is unknown");
            if (names.TryGetValue(name.Trim(), out var k)) return k;
            if (Enum.TryParse(name.Replace(" ", ""), true, out k)) return k;
            throw new ArgumentException($"Input Key named: {name} is unknown");
        }
        internal static void SetKey(KeyCode k, bool isDown)
        {
            if (isDown) held.Add(k); else held.Remove(k);
        }
        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var k in held) if (!prev.Contains(k)) down.Add(k);
            prev.Clear(); prev.UnionWith(held);
            scroll = pendingScroll; pendingScroll = Vector2.zero;
        }
        internal static void ResetAll() { held.Clear(); down.Clear(); prev.Clear(); scroll = pendingScroll = Vector2.zero; mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        /// <summary>
        /// This has a setter here, unlike Unity, where mousePosition is read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta => scroll;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public static event Action onBeforeRender;
        public static event Action quitting;
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        /// <summary>
        /// This has a setter here, unlike Unity, where isFocused is read-only.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        public static bool isQuitting { get; private set; }
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true; StandIn.Engine.Broadcast("OnApplicationQuit"); quitting?.Invoke();
        }
        internal static void ResetQuit() => isQuitting = false;
    }

    public static class Debug
    {
        public static Action<LogType, string> Sink;
        internal static void Write(LogType t, string msg)
        {
            var prefix = t == LogType.Log ? "" : t == LogType.Warning ? "[Warning] " : t == LogType.Exception ? "[Exception] " : "[Error] ";
            if (Sink != null) Sink(t, msg); else Console.Out.WriteLine(prefix + msg);
        }
        static string S(object o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "Null";
        public static void Log(object message) => Write(LogType.Log, S(message));
        public static void Log(object message, Object context) => Write(LogType.Log, S(message));
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception) { StandIn.Engine.RecordException(exception); Write(LogType.Exception, exception?.ToString()); }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, S(message)); }
        /// <summary>
        /// This body is empty, whereas Unity pauses the Editor.
        /// </summary>
        public static void Break() { }
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static class Screen
    {
        /// <summary>
        /// Width and height have setters here, unlike Unity, where they are read-only and change
        /// through Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }
}
