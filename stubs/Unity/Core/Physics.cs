// Stand-in for Unity's physics: LayerMask, Collider kinds, Rigidbody, RaycastHit and Physics queries (plain geometry against active colliders and a flat ground at y = 0).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity physics with plain geometry. Collider shapes register with Physics, and
    /// queries filter them by layer, trigger flag and active state, then test each shape
    /// analytically. Bodies are stepped by simple Euler integration, and an invisible plane at y =
    /// 0 acts as the ground.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    [Serializable]
    public struct LayerMask
    {
        int m;
        public int value { get => m; set => m = value; }
        public static implicit operator int(LayerMask mask) => mask.m;
        public static implicit operator LayerMask(int v) => new LayerMask { m = v };
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table and from Define, not from project settings as
            // in Unity.
            var n = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ragdoll", "FakeActor", "NoDraw", "World", "NoCollision", "Debris", "Projectile", "ManualRender", "Background", "TriggerZone", "CollideWithCharacterHullOnly", "Pickups", "Player", "Enemy", "EntityPrecise", "ProjectileWorldOnly" };
            for (int i = 0; i < 32; i++) names[i] = i < n.Length ? n[i] : "";
        }
        public static void Define(int layer, string name) { if (layer >= 0 && layer < 32) names[layer] = name ?? ""; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
        public override string ToString() => m.ToString();
    }

    public class PhysicMaterial : Object
    {
        public float bounciness;
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
        public Rigidbody rigidbody => col ? col.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb ? rb.transform : col ? col.transform : null; } }
    }

    public class Collider : Component
    {
        internal bool enabledValue = true;
        [NonSerialized] internal bool isGround;
        public bool enabled { get => enabledValue; set => enabledValue = value; }
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody => gameObjectValue ? gameObjectValue.GetComponentInParent<Rigidbody>(true) : null;
        public Bounds bounds { get { var b = WorldBounds(); return b; } }
        public Vector3 ClosestPoint(Vector3 p) => Physics.ClosestPointOn(this, p);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            if (Physics.Cast(this, ray.origin, ray.direction, 0f, maxDistance, out float t, out hitInfo)) { hitInfo.distance = t; return true; }
            return false;
        }
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius => radius * MaxAbs(transform.lossyScale);
        internal override Bounds WorldBounds() { float r = WorldRadius; return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(s[direction]);
            float other = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * other;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            var c = transform.TransformPoint(center);
            var d = (transform.rotation * axis) * half;
            a = c - d; b = c + d;
        }
        internal override Bounds WorldBounds() { Segment(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(r * 2f); return bb; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal virtual Vector3 LocalCenter => center;
        internal virtual Vector3 LocalSize => size;
        internal Vector3 HalfExtents { get { var s = transform.lossyScale; var z = LocalSize; return new Vector3(Math.Abs(z.x * s.x), Math.Abs(z.y * s.y), Math.Abs(z.z * s.z)) * 0.5f; } }
        internal Vector3 WorldCenter => transform.TransformPoint(LocalCenter);
        internal override Bounds WorldBounds()
        {
            if (isGround) return new Bounds(Vector3.zero, new Vector3(1e6f, 0f, 1e6f));
            var h = HalfExtents; var q = transform.rotation;
            var ax = q * new Vector3(h.x, 0, 0); var ay = q * new Vector3(0, h.y, 0); var az = q * new Vector3(0, 0, h.z);
            var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(WorldCenter, e * 2f);
        }
    }

    /// <summary>
    /// Queries treat a mesh collider as a box built from the mesh bounds, or from localBounds when
    /// no mesh is set. They hit that bounding box rather than the triangles Unity's MeshCollider
    /// tests.
    /// </summary>
    public class MeshCollider : BoxCollider
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        internal override Vector3 LocalCenter => sharedMesh ? sharedMesh.bounds.center : localBounds.center;
        internal override Vector3 LocalSize => sharedMesh ? sharedMesh.bounds.size : localBounds.size;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        [NonSerialized] bool sleeping;
        /// <summary>
        /// Writes the transform at once. In Unity, setting Rigidbody.position teleports the body
        /// and the transform only follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Nothing here clears sleeping, so after Sleep the body is never integrated again. In
        /// Unity a sleeping body wakes on contact, an added force or a changed property such as
        /// velocity.
        /// </summary>
        public void Sleep() { sleeping = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }

        /// <summary>
        /// Replaces the Unity simulation. Gravity and drag scale the velocity, frozen position axes
        /// zero it, and the only collision is with the y = 0 plane. Example: if the lowest
        /// non-trigger collider bound is 0.5 below the pivot, bottom is -0.5. A step that would end
        /// at y = 0.3 is then clamped to 0.5 and downward speed is zeroed, but only if the body
        /// started at or above y = 0.49.
        /// </summary>
        internal void Integrate(float dt)
        {
            if (isKinematic || sleeping || !gameObjectValue.activeInHierarchy) return;
            var v = velocity;
            if (useGravity) v += Physics.gravity * dt;
            if (drag > 0f) v *= 1f / (1f + drag * dt);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var p = transform.position + v * dt;
            float bottom = 0f;
            var cols = gameObjectValue.GetComponentsInChildren<Collider>().Where(c => c.enabledValue && !c.isTrigger).ToArray();
            if (cols.Length > 0) bottom = cols.Min(c => c.WorldBounds().min.y) - transform.position.y;
            if (p.y + bottom < 0f && transform.position.y + bottom >= -0.01f) { p.y = -bottom; if (v.y < 0f) v.y = 0f; }
            transform.position = p;
            var w = angularVelocity;
            if (angularDrag > 0f) w *= 1f / (1f + angularDrag * dt);
            if (!freezeRotation && w.sqrMagnitude > 1e-10f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            velocity = v; angularVelocity = w;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static int groundLayer = 0;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static readonly bool[,] ignoredLayers = new bool[32, 32];
        static GameObject groundObject;
        static Collider groundCollider;
        internal static void Register(Collider c) { if (!c.isGround) colliders.Add(c); }
        internal static void Unregister(Collider c) => colliders.Remove(c);
        internal static void RegisterBody(Rigidbody r) => bodies.Add(r);
        internal static void UnregisterBody(Rigidbody r) => bodies.Remove(r);
        internal static void StepBodies(float dt) { foreach (var b in bodies.ToArray()) if (!b.destroyed) b.Integrate(dt); Joint.SolveAll(); }
        internal static void ResetAll() { colliders.Clear(); bodies.Clear(); ignoredPairs.Clear(); Array.Clear(ignoredLayers, 0, ignoredLayers.Length); groundObject = null; groundCollider = null; }

        /// <summary>
        /// Unity has no such object. This lazily built box collider is an unbounded floor at y = 0,
        /// kept out of the collider list. Candidates appends it whenever groundEnabled is set and
        /// groundLayer is in the mask.
        /// </summary>
        public static Collider Ground
        {
            get
            {
                if (groundCollider == null)
                {
                    groundObject = new GameObject("Ground") { layer = groundLayer, hideFlags = HideFlags.HideInHierarchy, isSceneObject = false };
                    groundCollider = groundObject.AddComponent<BoxCollider>();
                    groundCollider.isGround = true;
                    colliders.Remove(groundCollider);
                    Object.DontDestroyOnLoad(groundObject);
                }
                return groundCollider;
            }
        }
        public static bool groundEnabled = true;

        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in colliders.ToArray())
            {
                if (c.destroyed || !c.enabledValue || c.gameObjectValue == null || !c.gameObjectValue.activeInHierarchy) continue;
                if ((mask & (1 << c.gameObjectValue.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
            if (groundEnabled && (mask & (1 << groundLayer)) != 0) { var g = Ground; g.gameObjectValue.layer = groundLayer; yield return g; }
        }

        // ---- geometry ----
        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        static void ClosestSegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den != 0f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); } else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        internal static Vector3 ClosestPointOn(Collider c, Vector3 p)
        {
            switch (c)
            {
                case Collider g when g.isGround: return p.y <= 0f ? p : new Vector3(p.x, 0f, p.z);
                case SphereCollider s: { var cc = s.WorldCenter; var d = p - cc; float r = s.WorldRadius; return d.sqrMagnitude <= r * r ? p : cc + d.normalized * r; }
                case CapsuleCollider k: { k.Segment(out var a, out var b, out var r); var q = ClosestOnSegment(a, b, p); var d = p - q; return d.sqrMagnitude <= r * r ? p : q + d.normalized * r; }
                case BoxCollider x:
                    {
                        var rot = x.transform.rotation; var h = x.HalfExtents; var l = Quaternion.Inverse(rot) * (p - x.WorldCenter);
                        l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                        return x.WorldCenter + rot * l;
                    }
                default: return c.transform.position;
            }
        }

        // distance from a segment (a==b for a point) to the collider's surface (<= 0 when inside)
        static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            switch (c)
            {
                case Collider g when g.isGround: return Math.Min(a.y, b.y);
                case SphereCollider s: { var cc = s.WorldCenter; return (ClosestOnSegment(a, b, cc) - cc).magnitude - s.WorldRadius; }
                case CapsuleCollider k: { k.Segment(out var p, out var q, out var r); ClosestSegSeg(a, b, p, q, out var c1, out var c2); return (c1 - c2).magnitude - r; }
                default:
                    {
                        float best = float.MaxValue;
                        // For boxes and mesh colliders, overlap tests sample 16 points along the
                        // capsule segment. A thin box lying between samples, farther than the
                        // radius from each, can be missed, where Unity tests the shapes exactly.
                        int n = (a - b).sqrMagnitude < 1e-10f ? 1 : 16;
                        for (int i = 0; i < n; i++)
                        {
                            var pt = n == 1 ? a : Vector3.Lerp(a, b, i / (float)(n - 1));
                            var cp = ClosestPointOn(c, pt);
                            float d = (cp - pt).magnitude;
                            if (d < 1e-6f && Inside(c, pt)) d = 0f;
                            best = Math.Min(best, d);
                        }
                        return best;
                    }
            }
        }
        static bool Inside(Collider c, Vector3 p) => (ClosestPointOn(c, p) - p).sqrMagnitude < 1e-10f;

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) { t = 0f; return true; }
            return true;
        }
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, out float t)
        {
            t = 0f;
            if ((ClosestOnSegment(pa, pb, o) - o).sqrMagnitude <= r * r) return true;
            var ba = pb - pa; var oa = o - pa;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
            float h = b * b - a * c;
            if (a > 1e-12f && h >= 0f)
            {
                float tt = (-b - (float)Math.Sqrt(h)) / a, y = baoa + tt * bard;
                if (y > 0f && y < baba && tt >= 0f) { t = tt; return true; }
            }
            bool hit = false; float best = float.MaxValue;
            if (RaySphere(o, d, pa, r, out var t1)) { hit = true; best = t1; }
            if (RaySphere(o, d, pb, r, out var t2) && t2 < best) { hit = true; best = t2; }
            t = best;
            return hit;
        }
        static bool RayBox(Vector3 o, Vector3 d, BoxCollider x, float R, out float t, out Vector3 n)
        {
            var rot = x.transform.rotation; var inv = Quaternion.Inverse(rot);
            var lo = inv * (o - x.WorldCenter); var ld = inv * d; var h = x.HalfExtents + new Vector3(R, R, R);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1f;
            t = 0f; n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i]; float s = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            n = rot * ln;
            t = Math.Max(0f, tmin);
            return true;
        }

        // sweep a sphere of radius R (0 = ray) along dir; t = distance travelled at first contact
        internal static bool Cast(Collider c, Vector3 o, Vector3 dir, float R, float maxDistance, out float t, out RaycastHit hit)
        {
            hit = default; t = 0f;
            var d = dir.normalized;
            if (d.sqrMagnitude < 1e-12f) return false;
            bool ok; Vector3 n = Vector3.up, pt;
            switch (c)
            {
                case Collider g when g.isGround:
                    if (o.y - R < 0f) { if (R <= 0f) return false; t = 0f; ok = true; break; }
                    if (d.y >= -1e-9f) return false;
                    t = (o.y - R) / -d.y; ok = true; n = Vector3.up; break;
                case SphereCollider s: ok = RaySphere(o, d, s.WorldCenter, s.WorldRadius + R, out t); break;
                case CapsuleCollider k: { k.Segment(out var a, out var b, out var r); ok = RayCapsule(o, d, a, b, r + R, out t); break; }
                case BoxCollider x: ok = RayBox(o, d, x, R, out t, out n); break;
                default: ok = false; break;
            }
            if (!ok || t > maxDistance) return false;
            if (t <= 0f && R <= 0f && !c.isGround) return false;
            var centre = o + d * t;
            if (c.isGround) pt = new Vector3(centre.x, 0f, centre.z);
            else if (c is BoxCollider) { pt = ClosestPointOn(c, centre); if (R > 0f && (centre - pt).sqrMagnitude > 1e-10f) n = (centre - pt).normalized; }
            else { pt = ClosestPointOn(c, centre); var off = centre - pt; if (off.sqrMagnitude > 1e-10f) n = off.normalized; else if (c is SphereCollider sc) n = (centre - sc.WorldCenter).normalized; }
            if (R <= 0f) pt = centre;
            hit = new RaycastHit { col = c, point = t <= 0f && R > 0f ? Vector3.zero : pt, normal = t <= 0f && R > 0f ? -d : n, distance = t };
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 o, Vector3 dir, float R, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var res = new List<RaycastHit>();
            if (float.IsNaN(maxDistance) || dir.sqrMagnitude < 1e-12f) return res;
            foreach (var c in Candidates(mask, q)) if (Cast(c, o, dir, R, maxDistance, out var t, out var h)) res.Add(h);
            res.Sort((a, b) => a.distance.CompareTo(b.distance));
            return res;
        }
        static bool CastFirst(Vector3 o, Vector3 dir, float R, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            var all = CastAll(o, dir, R, maxDistance, mask, q);
            if (R > 0f) all.RemoveAll(h => h.distance <= 0f && !h.collider.isGround);
            if (all.Count == 0) return false;
            hit = all[0];
            return true;
        }

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, 0f, maxDistance, layerMask, q, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, 0f, maxDistance, layerMask, q, out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, 0f, maxDistance, layerMask, q, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, 0f, maxDistance, layerMask, q, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        static int Fill<T>(T[] results, List<T> list) { int n = Math.Min(results.Length, list.Count); for (int i = 0; i < n; i++) results[i] = list[i]; return n; }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            if (d.sqrMagnitude < 1e-12f) { hitInfo = default; return false; }
            return CastFirst(start, d, 0f, d.magnitude, layerMask, q, out hitInfo);
        }

        // ---- SphereCast / CapsuleCast ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, q, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, q, out _);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastFirst(ray.origin, ray.direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, q, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);

        // ---- overlaps ----
        static List<Collider> OverlapSeg(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            var res = new List<Collider>();
            foreach (var c in Candidates(mask, q)) if (SegmentDistance(c, a, b) <= r) res.Add(c);
            return res;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(position, position, radius, layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(results, OverlapSeg(position, position, radius, layerMask, q));
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(point0, point1, radius, layerMask, q).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(start, end, radius, layerMask, q).Count > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var inv = Quaternion.Inverse(orientation);
            var res = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
            {
                var cp = ClosestPointOn(c, center);
                var l = inv * (cp - center);
                if (Math.Abs(l.x) <= halfExtents.x && Math.Abs(l.y) <= halfExtents.y && Math.Abs(l.z) <= halfExtents.z) { res.Add(c); continue; }
                // OverlapBox first tests only the point of each collider nearest the query centre.
                // For box colliders it then falls back to a bounds check, which can report boxes
                // that Unity's exact oriented test would not. It can also miss spheres and
                // capsules that overlap the box away from that nearest point.
                var bl = inv * (c.bounds.center - center); var be = c.bounds.extents;
                if (!c.isGround && Math.Abs(bl.x) <= halfExtents.x + be.x && Math.Abs(bl.y) <= halfExtents.y + be.y && Math.Abs(bl.z) <= halfExtents.z + be.z && c is BoxCollider) res.Add(c);
            }
            return res.ToArray();
        }
        /// <summary>
        /// The position and rotation arguments are ignored and the collider's current transform is
        /// used, whereas Unity places the collider at the given pose.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => ClosestPointOn(collider, point);
    }
}
