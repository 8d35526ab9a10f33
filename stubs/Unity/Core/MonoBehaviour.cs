// Stand-in for Unity's MonoBehaviour lifecycle, coroutines (yield instructions) and Invoke, run by StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, onDestroyRun, registered;
        [NonSerialized] internal int execOrder;
        [NonSerialized] internal List<Coroutine> coroutines = new List<Coroutine>();
        [NonSerialized] internal List<InvokeEntry> invokes = new List<InvokeEntry>();

        public MonoBehaviour() { }

        internal class InvokeEntry { public string method; public float time; public float rate; }

        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<string> lifecycle = new HashSet<string> { "Awake", "Start", "Update", "FixedUpdate", "LateUpdate", "OnEnable", "OnDisable", "OnDestroy", "OnValidate", "Reset" };
        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Behaviour) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == name && x.GetParameters().Length <= (lifecycle.Contains(name) ? 0 : 1) && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                    if (m != null) break;
                }
                cache[(type, name)] = m;
                return m;
            }
        }
        internal static bool HasMessage(Object o, string name) => FindMessage(o.GetType(), name) != null;
        internal static object CallMessage(Object target, string name, object arg = null)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) });
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); return null; }
        }

        internal void OnAdded()
        {
            StandIn.Engine.Register(this);
            if (gameObjectValue != null && gameObjectValue.activeInHierarchy) RunAwake();
        }
        internal void RunAwake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            if (!registered) StandIn.Engine.Register(this);
            CallMessage(this, "Awake");
            if (!destroyed && enabledValue && gameObjectValue != null && gameObjectValue.activeInHierarchy) RunOnEnable();
        }
        internal void RunOnEnable() => CallMessage(this, "OnEnable");
        internal void RunOnDisable() => CallMessage(this, "OnDisable");
        internal void RunStart()
        {
            if (started) return;
            started = true;
            if (CallMessage(this, "Start") is IEnumerator e) StartCoroutine(e);
        }
        internal void RunOnDestroy()
        {
            if (onDestroyRun) return;
            onDestroyRun = true;
            StopAllCoroutines();
            invokes.Clear();
            CallMessage(this, "OnDestroy");
            StandIn.Engine.Unregister(this);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || destroyed) return null;
            if (gameObjectValue != null && !gameObjectValue.activeInHierarchy) { Debug.LogWarning($"Coroutine couldn't be started because the the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = FindMessage(GetType(), methodName);
            // A method name that matches nothing gives null here without a message, unlike Unity,
            // which logs an error that the coroutine couldn't be started.
            if (m == null) return null;
            var e = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) as IEnumerator;
            var c = StartCoroutine(e);
            if (c != null) c.methodName = methodName;
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); coroutines.Clear(); }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => invokes.Add(new InvokeEntry { method = methodName, time = Time.time + Math.Max(0f, time), rate = -1f });
        internal void TickInvokes()
        {
            if (invokes.Count == 0) return;
            foreach (var i in invokes.ToArray())
            {
                if (destroyed || !invokes.Contains(i) || Time.time < i.time) continue;
                if (i.rate > 0f) i.time += i.rate; else invokes.Remove(i);
                // An Invoke naming a method that does not exist does nothing here (CallMessage
                // returns null), unlike Unity, which logs an error that the method couldn't be
                // called.
                CallMessage(this, i.method);
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal string methodName;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object wait;
        int resumeFrame;
        float resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
        internal void Stop() { done = true; stack.Clear(); owner?.coroutines.Remove(this); }

        internal bool Ready(Phase phase)
        {
            if (done) return false;
            switch (wait)
            {
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= resumeTime;
                case Coroutine c: return phase == Phase.Update && c.done;
                case AsyncOperation a: return phase == Phase.Update && a.isDone;
                default: return phase == Phase.Update && Time.frameCount >= resumeFrame;
            }
        }

        internal void Advance()
        {
            while (!done)
            {
                if (stack.Count == 0) { Finish(); return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); Finish(); return; }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested && !(cur is Coroutine)) { stack.Push(nested); continue; }
                if (cur is Coroutine cc && cc.done) continue;
                wait = cur;
                if (cur is WaitForSeconds ws) resumeTime = Time.time + ws.seconds;
                resumeFrame = Time.frameCount + 1;
                return;
            }
        }
        void Finish() { done = true; stack.Clear(); owner?.coroutines.Remove(this); }
    }
}
