// Stand-in for Unity's player loop: the host driver that steps frames (FixedUpdate, Update, coroutines, Invoke, LateUpdate, end-of-frame destroys), sets input and keeps the live MonoBehaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        public static float FrameDelta = 1f / 60f;
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<(Object obj, float time)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        static GameObject prefabRoot;
        static double pendingTime;

        public static IReadOnlyList<MonoBehaviour> Behaviours => live;
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static event Action BeforeFrame, AfterFixedStep, AfterUpdate, AfterLateUpdate, AfterFrame;
        public static Action<GameObject, PrimitiveType> OnPrimitiveCreated;
        public static Action<GameObject, GameObject> OnInstantiated;

        static List<MonoBehaviour> ordered = new List<MonoBehaviour>();
        static bool orderDirty;
        internal static void Register(MonoBehaviour mb) { if (mb.registered) return; mb.registered = true; mb.execOrder = Order(mb); live.Add(mb); orderDirty = true; }
        internal static void Unregister(MonoBehaviour mb) { if (!mb.registered) return; mb.registered = false; live.Remove(mb); orderDirty = true; }
        internal static void QueueDestroy(Object o, float delay) => destroyQueue.Add((o, Time.time + delay));
        internal static void RecordException(Exception e) { lock (Exceptions) Exceptions.Add(e); }

        // An inactive, never-destroyed holder: objects parented under it behave like prefab assets (no Awake/Update, not found by FindObjectsOfType).
        public static GameObject PrefabRoot
        {
            get
            {
                if (!prefabRoot)
                {
                    prefabRoot = new GameObject("StandIn.Prefabs");
                    prefabRoot.SetActive(false);
                    prefabRoot.isSceneObject = false;
                    Object.DontDestroyOnLoad(prefabRoot);
                }
                return prefabRoot;
            }
        }

        // ---- input ----
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);
        public static void SetMouseButton(int button, bool down) => Input.SetKey(KeyCode.Mouse0 + button, down);
        public static void Scroll(float y) => Input.pendingScroll = new Vector2(0f, y);

        // ---- time ----
        public static void Step(float seconds)
        {
            if (seconds <= 0f) { Frame(0f); return; }
            pendingTime += seconds;
            int n = (int)Math.Floor(pendingTime / FrameDelta + 1e-6);
            if (n < 1) n = 1;
            pendingTime = Math.Max(0.0, pendingTime - n * FrameDelta);
            for (int i = 0; i < n; i++) Frame(FrameDelta);
        }
        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(FrameDelta); }

        static int Order(MonoBehaviour mb)
        {
            var t = mb.GetType();
            lock (orderCache)
            {
                if (!orderCache.TryGetValue(t, out int o))
                    orderCache[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
                return o;
            }
        }
        // The live behaviours in execution order (DefaultExecutionOrder, then creation); rebuilt only when the set changes, never mutated once handed out.
        static List<MonoBehaviour> Snapshot()
        {
            if (orderDirty)
            {
                ordered = live.Any(m => m.execOrder != 0) ? live.OrderBy(m => m.execOrder).ToList() : new List<MonoBehaviour>(live);
                orderDirty = false;
            }
            return ordered;
        }
        static bool Active(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabledValue && mb.gameObjectValue != null && !mb.gameObjectValue.destroyed && mb.gameObjectValue.activeInHierarchy;
        static void Call(List<MonoBehaviour> list, string message)
        {
            foreach (var mb in list)
                if (Active(mb) && MonoBehaviour.HasMessage(mb, message)) MonoBehaviour.CallMessage(mb, message);
        }
        static void RunStarts(List<MonoBehaviour> list) { foreach (var mb in list) if (!mb.started && Active(mb)) mb.RunStart(); }
        static void Coroutines(List<MonoBehaviour> list, Coroutine.Phase phase)
        {
            foreach (var mb in list)
            {
                if (mb.destroyed || mb.coroutines.Count == 0) continue;
                foreach (var c in mb.coroutines.ToArray()) if (!mb.destroyed && c.Ready(phase)) c.Advance();
            }
        }

        public static void Frame(float dt)
        {
            float scaled = dt * Time.timeScale;
            Time.frameCountV++;
            Time.unscaledDeltaV = dt; Time.unscaledTimeV += dt;
            Time.deltaV = scaled; Time.timeV += scaled;
            Input.BeginFrame();
            Safe(BeforeFrame);
            RunStarts(Snapshot());

            // Nothing caps the fixed steps in one frame: a long dt runs every fixed step it
            // covers. Unity bounds the time one frame may advance by Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0f && Time.fixedTimeV + Time.fixedDeltaTime <= Time.timeV + 1e-5f)
            {
                Time.fixedTimeV += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    var fl = Snapshot();
                    Call(fl, "FixedUpdate");
                    Safe(() => Physics.StepBodies(Time.fixedDeltaTime));
                    Coroutines(fl, Coroutine.Phase.Fixed);
                    Safe(AfterFixedStep);
                }
                finally { Time.inFixed = false; }
            }

            var list = Snapshot();
            RunStarts(list);
            Call(list, "Update");
            Safe(AfterUpdate);
            foreach (var mb in list) if (!mb.destroyed && mb.gameObjectValue != null && mb.gameObjectValue.activeInHierarchy) mb.TickInvokes();
            Coroutines(list, Coroutine.Phase.Update);
            Call(list, "LateUpdate");
            Safe(AfterLateUpdate);
            Safe(Application.RaiseBeforeRender);
            Safe(RenderCameras);
            Coroutines(Snapshot(), Coroutine.Phase.EndOfFrame);
            FlushDestroys();
            Safe(AfterFrame);
        }

        // Each enabled camera renders once a frame, lowest depth first; scripts on its object get OnPreCull/OnPreRender/OnPostRender.
        public static bool RenderEachFrame = true;
        static void RenderCameras()
        {
            if (!RenderEachFrame) return;
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth).ToArray())
            {
                if (!cam || !cam.isActiveAndEnabled) continue;
                var scripts = cam.gameObject.GetComponents<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToArray();
                foreach (var m in scripts) MonoBehaviour.CallMessage(m, "OnPreCull");
                foreach (var m in scripts) MonoBehaviour.CallMessage(m, "OnPreRender");
                cam.Render();
                foreach (var m in scripts) if (m) MonoBehaviour.CallMessage(m, "OnPostRender");
            }
        }

        // Sends a message (method name, no or one argument) to every live, active and enabled MonoBehaviour.
        public static void Broadcast(string message, object arg = null)
        {
            foreach (var mb in Snapshot()) if (Active(mb)) MonoBehaviour.CallMessage(mb, message, arg);
        }

        static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void FlushDestroys()
        {
            var due = destroyQueue.Where(d => d.time <= Time.time + 1e-6f).ToList();
            destroyQueue.RemoveAll(d => d.time <= Time.time + 1e-6f);
            foreach (var d in due) { try { Object.DestroyNow(d.obj); } catch (Exception e) { Debug.LogException(e); } }
        }

        // Destroys all scene objects (not prefabs, not DontDestroyOnLoad ones unless everything is asked), clears input and time.
        public static void Reset() => Reset(false);
        public static void Reset(bool everything)
        {
            foreach (var root in GameObject.Roots().ToList())
                if (everything || (!root.dontDestroyOnLoad && root != prefabRoot)) Object.DestroyNow(root);
            if (everything) { foreach (var o in Object.AllLive().OfType<GameObject>().Where(g => g.transform != null && g.transform.parent == null).ToList()) Object.DestroyNow(o); prefabRoot = null; Physics.ResetAll(); UnityEngine.SceneManagement.SceneManager.ResetAll(); }
            live.RemoveAll(m => m.destroyed);
            orderDirty = true;
            destroyQueue.Clear();
            Input.ResetAll();
            Time.timeV = Time.deltaV = Time.unscaledTimeV = Time.unscaledDeltaV = Time.fixedTimeV = 0f; Time.frameCountV = 0; Time.timeScale = 1f; Time.inFixed = false;
            pendingTime = 0;
            lock (Exceptions) Exceptions.Clear();
            Application.ResetQuit();
        }
    }
}
