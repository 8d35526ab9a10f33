// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager with activeSceneChanged/sceneLoaded events) and UnityEngine.Events (UnityEvent, UnityAction).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes here are only handles and names. LoadScene runs synchronously; in Single mode it
    /// destroys non-persistent roots before raising the change events.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int handleV; internal string nameV;
        public int handle => handleV;
        public string name { get => nameV ?? ""; set => nameV = value; }
        /// <summary>
        /// The path is built from the name, not taken from a real asset.
        /// </summary>
        public string path => nameV == null ? "" : "Assets/Scenes/" + nameV + ".unity";
        /// <summary>
        /// Derived from the handle, so it counts loads rather than reading Build Settings.
        /// LoadScene(3) yields a scene named scene3 whose buildIndex depends on how many loads came
        /// before it.
        /// </summary>
        public int buildIndex => handleV - 1;
        public bool IsValid() => handleV != 0;
        public static bool operator ==(Scene a, Scene b) => a.handleV == b.handleV;
        public static bool operator !=(Scene a, Scene b) => a.handleV != b.handleV;
        public bool Equals(Scene o) => handleV == o.handleV;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handleV;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        static int nextHandle = 2;
        static Scene active = new Scene { handleV = 1, nameV = "title" };
        static readonly List<Scene> loaded = new List<Scene> { active };
        internal static readonly Scene DontDestroyScene = new Scene { handleV = -1, nameV = "DontDestroyOnLoad" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int buildIndex) => LoadScene("scene" + buildIndex, LoadSceneMode.Single);
        /// <summary>
        /// Completes before returning, whereas Unity finishes a LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = active;
            var s = new Scene { handleV = nextHandle++, nameV = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                foreach (var root in GameObject.Roots()) if (!root.dontDestroyOnLoad && root.sceneValue.handleV != DontDestroyScene.handleV) Object.DestroyNow(root);
                foreach (var u in loaded.ToArray()) { loaded.Remove(u); sceneUnloaded?.Invoke(u); }
                loaded.Add(s); active = s; Time.levelLoadTime = Time.timeV;
                activeSceneChanged?.Invoke(old, s);
            }
            else loaded.Add(s);
            sceneLoaded?.Invoke(s, mode);
        }
        internal static void ResetAll() { active = new Scene { handleV = 1, nameV = "title" }; loaded.Clear(); loaded.Add(active); nextHandle = 2; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();
        protected void Fire(params object[] args)
        {
            foreach (var d in listeners.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var d in listeners.ToArray()) { try { ((UnityAction)d)(); } catch (Exception e) { Debug.LogException(e); } } }
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in listeners.ToArray()) { try { ((UnityAction<T0>)d)(arg0); } catch (Exception e) { Debug.LogException(e); } } }
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var d in listeners.ToArray()) { try { ((UnityAction<T0, T1>)d)(arg0, arg1); } catch (Exception e) { Debug.LogException(e); } } }
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) { if (call != null) listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) => listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var d in listeners.ToArray()) { try { ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); } catch (Exception e) { Debug.LogException(e); } } }
    }
}
