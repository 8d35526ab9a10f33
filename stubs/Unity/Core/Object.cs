// Stand-in for Unity's Object, GameObject, Component, Behaviour, ScriptableObject and Resources: identity, hierarchy, components, Instantiate/Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId = 1;
        static readonly Dictionary<int, Object> all = new Dictionary<int, Object>();
        static readonly Dictionary<int, Component> allComponents = new Dictionary<int, Component>();
        static readonly Dictionary<int, GameObject> allGameObjects = new Dictionary<int, GameObject>();
        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyQueued;
        [NonSerialized] internal bool dontDestroyOnLoad;
        [NonSerialized] string objName = "";
        internal HideFlags hideFlagsValue;

        public Object() => Init();
        // Also used for copies made without running a constructor (types with no parameterless one).
        internal void Init()
        {
            if (instanceId != 0) return;
            if (objName == null) objName = "";
            lock (all)
            {
                instanceId = nextId++;
                all[instanceId] = this;
                if (this is Component c) allComponents[instanceId] = c;
                else if (this is GameObject g) allGameObjects[instanceId] = g;
            }
            if (this is MonoBehaviour mb) { if (mb.coroutines == null) mb.coroutines = new List<Coroutine>(); if (mb.invokes == null) mb.invokes = new List<MonoBehaviour.InvokeEntry>(); }
            if (this is Transform tr && tr.children == null) tr.children = new List<Transform>();
        }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get => hideFlagsValue; set => hideFlagsValue = value; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);
        public override string ToString() => IsDead(this) ? "null" : $"{name} ({GetType().FullName})";

        internal static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        internal static IEnumerable<Object> AllLive()
        {
            Object[] copy;
            lock (all) copy = all.Values.ToArray();
            foreach (var o in copy) if (!o.destroyed) yield return o;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            if (t <= 0f) { if (!obj.destroyQueued) { obj.destroyQueued = true; StandIn.Engine.QueueDestroy(obj, 0f); } }
            else StandIn.Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, so every object is torn down at
        /// once. Unity instead refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsDead(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform tr) tr.gameObject.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else { obj.OnObjectDestroyed(); obj.MarkDestroyed(); }
        }
        internal virtual void OnObjectDestroyed() { }
        // Live objects are held here (as the engine holds scene objects and loaded assets) until destroyed.
        internal void MarkDestroyed() { destroyed = true; lock (all) { all.Remove(instanceId); allComponents.Remove(instanceId); allGameObjects.Remove(instanceId); } }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsDead(target)) return;
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) { go.transform.root.gameObject.dontDestroyOnLoad = true; go.transform.root.gameObject.sceneValue = SceneManagement.SceneManager.DontDestroyScene; }
            else target.dontDestroyOnLoad = true;
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var res = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                GameObject[] gos;
                lock (all) gos = allGameObjects.Values.ToArray();
                foreach (var g in gos) if (!g.destroyed && g.InScene && (includeInactive || g.activeInHierarchy)) res.Add(g);
                return res.ToArray();
            }
            IEnumerable<Component> pool;
            if (!includeInactive && typeof(MonoBehaviour).IsAssignableFrom(type)) pool = StandIn.Engine.Behaviours.ToArray();
            else if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object) || type == typeof(object)) { lock (all) pool = allComponents.Values.ToArray(); }
            else return res.ToArray();
            foreach (var c in pool)
            {
                if (c.destroyed || !type.IsInstanceOfType(c)) continue;
                var g = c.gameObjectValue;
                if (g == null || g.destroyed || !g.InScene || (!includeInactive && !g.activeInHierarchy)) continue;
                res.Add(c);
            }
            return res.ToArray();
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            MonoBehaviour.CallMessage(so, "Awake");
            MonoBehaviour.CallMessage(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => { try { return a.GetTypes().FirstOrDefault(x => x.Name == className || x.FullName == className); } catch { return null; } }).FirstOrDefault(x => x != null);
            return t == null ? null : CreateInstance(t);
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public void SetDirty() { }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfValue = true;
        [NonSerialized] internal SceneManagement.Scene sceneValue;
        [NonSerialized] internal bool isSceneObject = true;
        [NonSerialized] internal bool dying;
        [NonSerialized] Transform transformValue;
        public int layer;
        public string tagValue = "Untagged";

        internal GameObject(bool bare) { sceneValue = SceneManagement.SceneManager.GetActiveScene(); }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = SceneManagement.SceneManager.GetActiveScene();
            var trType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AttachComponent((Component)Activator.CreateInstance(trType, true));
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => transformValue;
        internal bool InScene => transformValue != null && transformValue.root.gameObjectValue.isSceneObject;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy { get { for (var t = transformValue; t != null; t = t.parentValue) { var g = t.gameObjectValue; if (!g.activeSelfValue || g.dying) return false; } return !destroyed; } }
        public bool isStatic { get; set; }
        public string tag { get => tagValue; set => tagValue = value; }
        public bool CompareTag(string t) => tagValue == t;
        public SceneManagement.Scene scene => transformValue?.root.gameObject.sceneValue ?? sceneValue;
        public bool active { get => activeSelf; set => SetActive(value); }

        internal void AttachComponent(Component c)
        {
            c.gameObjectValue = this;
            if (c is Transform tr)
            {
                if (transformValue != null)
                {
                    tr.CopyFrom(transformValue);
                    components[components.IndexOf(transformValue)] = tr;
                    transformValue.MarkDestroyed();
                }
                else components.Insert(0, tr);
                transformValue = tr;
            }
            else components.Add(c);
            if (c is Collider col) Physics.Register(col);
            if (c is Rigidbody rb) Physics.RegisterBody(rb);
        }

        public Component AddComponent(Type type)
        {
            if (IsDead(this) || type == null) return null;
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError($"AddComponent: '{type}' is not a component type that can be added"); return null; }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) { Debug.LogWarning($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!"); return null; }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == transformValue.GetType()) return transformValue;
                var nt = (Transform)Activator.CreateInstance(type, true);
                AttachComponent(nt);
                return nt;
            }
            foreach (var req in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && !typeof(Transform).IsAssignableFrom(rt) && GetComponent(rt) == null && !rt.IsAbstract) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb) mb.OnAdded();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) { foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) { foreach (var c in components) if (!c.destroyed && c.GetType().Name == type) return c; return null; }
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeSelfValue) yield break;
            yield return this;
            foreach (var ch in transformValue.children.ToArray())
                foreach (var g in ch.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) { return null; }
            foreach (var g in SelfAndDescendants(true)) { if (!includeInactive && !g.activeInHierarchy) continue; var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = transformValue; t != null; t = t.parentValue) { if (!includeInactive && !t.gameObject.activeInHierarchy) continue; var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var res = new List<Component>();
            for (var t = transformValue; t != null; t = t.parentValue) if (includeInactive || t.gameObject.activeInHierarchy) res.AddRange(t.gameObject.GetComponents(type));
            return res.ToArray();
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(object), includeInactive).OfType<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        public void SetActive(bool value)
        {
            if (IsDead(this) || activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (was != now) transformValue.OnHierarchyActiveChanged(now);
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var r in Roots()) if (r.name == parts[0]) { var t = parts.Length > 1 ? r.transform.Find(parts[1]) : r.transform; if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            foreach (var r in Roots()) foreach (var g in r.SelfAndDescendants(false)) if (g.name == name) return g;
            return null;
        }
        internal static IEnumerable<GameObject> Roots() => AllLive().OfType<GameObject>().Where(g => g.isSceneObject && g.transformValue != null && g.transformValue.parentValue == null).ToList();

        /// <summary>
        /// This stub adds only a collider matching the shape and no MeshFilter or MeshRenderer,
        /// unlike Unity, which also gives each primitive a mesh and a renderer.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>().localBounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().localBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            StandIn.Engine.OnPrimitiveCreated?.Invoke(go, type);
            return go;
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            var p = transformValue?.parentValue;
            bool wasActive = activeInHierarchy;
            dying = true;
            if (wasActive) transformValue.OnHierarchyActiveChanged(false);
            foreach (var g in SelfAndDescendants(true).Reverse().ToList())
            {
                foreach (var c in g.components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) mb.RunOnDestroy();
                    if (c is Collider col) Physics.Unregister(col);
                    if (c is Rigidbody rb) Physics.UnregisterBody(rb);
                    c.OnObjectDestroyed();
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
            if (p != null) p.children.Remove(transformValue);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectValue;
        public Component() { }
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;
        public override string name { get => gameObjectValue?.name ?? ""; set { if (gameObjectValue != null) gameObjectValue.name = value; } }
        public string tag { get => gameObjectValue.tag; set => gameObjectValue.tag = value; }
        public bool CompareTag(string t) => gameObjectValue.CompareTag(t);

        public Component GetComponent(Type type) => gameObjectValue.GetComponent(type);
        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public Component GetComponent(string type) => gameObjectValue.GetComponent(type);
        public Component[] GetComponents(Type type) => gameObjectValue.GetComponents(type);
        public T[] GetComponents<T>() => gameObjectValue.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectValue.GetComponents(results);
        public Component GetComponentInChildren(Type t) => gameObjectValue.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => gameObjectValue.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => gameObjectValue.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t) => gameObjectValue.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => gameObjectValue.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectValue.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectValue.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObjectValue.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObjectValue.GetComponentsInChildren(includeInactive, results);
        public Component GetComponentInParent(Type t) => gameObjectValue.GetComponentInParent(t);
        public T GetComponentInParent<T>() => gameObjectValue.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectValue.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => gameObjectValue.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => gameObjectValue.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObjectValue.GetComponentsInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb && mb.awoken)
            {
                if (mb.enabledValue && gameObjectValue.activeInHierarchy) mb.RunOnDisable();
                mb.RunOnDestroy();
            }
            if (this is Collider col) Physics.Unregister(col);
            if (this is Rigidbody rb) Physics.UnregisterBody(rb);
            OnObjectDestroyed();
            MarkDestroyed();
            gameObjectValue?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && mb.awoken && !destroyed && gameObjectValue != null && gameObjectValue.activeInHierarchy)
                { if (value) mb.RunOnEnable(); else mb.RunOnDisable(); }
                OnEnabledChanged(value);
            }
        }
        internal virtual void OnEnabledChanged(bool value) { }
        public bool isActiveAndEnabled => enabledValue && gameObjectValue != null && gameObjectValue.activeInHierarchy;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public static Func<string, Type, Object> Loader;
        public static void Register(string path, Object asset) => registered[path] = asset;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Assets are found only when passed to Register or returned by a Loader callback, unlike
        /// Unity, which loads from the project's Resources folders.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (registered.TryGetValue(path, out var o) && systemTypeInstance.IsInstanceOfType(o)) return o;
            if (Loader != null) foreach (Func<string, Type, Object> f in Loader.GetInvocationList()) { var r = f(path, systemTypeInstance); if (r != null) return r; }
            return null;
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive().Where(o => type.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().ToArray();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; set; }
        public float progress { get; set; }
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else completedHandlers += value; } remove => completedHandlers -= value; }
        internal Action<AsyncOperation> completedHandlers;
    }
}
