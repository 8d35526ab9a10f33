// Stand-in for Unity's Time, Input (state set by StandIn.Engine), Application, Debug, Screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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
        public static float realtimeSinceStartup => unscaledTimeV;
        public static float timeSinceLevelLoad => timeV - levelLoadTime;
        public static bool inFixedTimeStep => inFixed;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>();
        internal static string typed = "", pendingTyped = "";
        internal static Vector2 scroll, pendingScroll, mouseDelta;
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
            if (isDown) { held.Add(k); if (k >= KeyCode.Space && k <= KeyCode.Tilde) pendingTyped += (char)k; else if (k == KeyCode.Return) pendingTyped += "\n"; else if (k == KeyCode.Backspace) pendingTyped += "\b"; }
            else held.Remove(k);
        }
        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in held) if (!prev.Contains(k)) down.Add(k);
            foreach (var k in prev) if (!held.Contains(k)) up.Add(k);
            prev.Clear(); prev.UnionWith(held);
            scroll = pendingScroll; pendingScroll = Vector2.zero;
            typed = pendingTyped; pendingTyped = "";
        }
        internal static void ResetAll() { held.Clear(); down.Clear(); up.Clear(); prev.Clear(); typed = pendingTyped = ""; scroll = pendingScroll = mouseDelta = Vector2.zero; mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static Vector3 mousePosition { get; set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta => scroll;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public static event Action onBeforeRender;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string msg, string trace, LogType t) { logMessageReceived?.Invoke(msg, trace, t); logMessageReceivedThreaded?.Invoke(msg, trace, t); }
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = 60;
        public static string productName { get; set; } = "Risk of Rain 2";
        public static string companyName { get; set; } = "Hopoo Games";
        public static string version { get; set; } = "1.3.9";
        public static string unityVersion => "2021.3.33f1";
        public static string identifier => "com.hopoogames.riskofrain2";
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Risk of Rain 2_Data");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ror2-standin");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;
        public static bool isQuitting { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            isQuitting = true; StandIn.Engine.Broadcast("OnApplicationQuit"); quitting?.Invoke();
        }
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        internal static void ResetQuit() => isQuitting = false;
        internal static void SetFocus(bool f) { isFocused = f; focusChanged?.Invoke(f); }
    }

    public static class Debug
    {
        public static Action<LogType, string> Sink;
        internal static void Write(LogType t, string msg)
        {
            var prefix = t == LogType.Log ? "" : t == LogType.Warning ? "[Warning] " : t == LogType.Exception ? "[Exception] " : "[Error] ";
            if (Sink != null) Sink(t, msg); else Console.Out.WriteLine(prefix + msg);
            Application.RaiseLog(msg, "", t);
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
        public static void Break() { }
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }
}
