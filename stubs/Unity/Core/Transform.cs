// Stand-in for Unity's Transform: parent/children hierarchy, local and world position/rotation/scale with real maths, Find, siblings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        internal Vector3 localPositionValue = Vector3.zero;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;
        public bool hasChanged { get; set; } = true;
        public Transform() { }

        internal virtual void CopyFrom(Transform o)
        {
            localPositionValue = o.localPositionValue; localRotationValue = o.localRotationValue; localScaleValue = o.localScaleValue;
            parentValue = o.parentValue;
            if (parentValue != null) { int i = parentValue.children.IndexOf(o); if (i >= 0) parentValue.children[i] = this; }
            children = o.children; o.children = new List<Transform>();
            foreach (var c in children) c.parentValue = this;
        }
        void Changed() { hasChanged = true; }

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; Changed(); } }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = value.Normalized(); Changed(); } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; Changed(); } }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { var q = localRotationValue; for (var t = parentValue; t != null; t = t.parentValue) q = t.localRotationValue * q; return q; }
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the parent's lossy scale axis by axis and ignores rotation, so under a
        /// rotated parent with non-uniform scale this can differ from Unity, which reads the scale
        /// out of the world matrix.
        /// </summary>
        public Vector3 lossyScale => parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Matrix4x4 localToWorldMatrix => parentValue == null ? Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue) : parentValue.localToWorldMatrix * Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

        // Each level applies its own local scale, rotation and position (exactly what the TRS matrices do), without building matrices.
        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.parentValue) p = t.localPositionValue + t.localRotationValue * Vector3.Scale(t.localScaleValue, p);
            return p;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue != null) p = parentValue.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(localRotationValue) * (p - localPositionValue), localScaleValue);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v)
        {
            for (var t = this; t != null; t = t.parentValue) v = t.localRotationValue * Vector3.Scale(t.localScaleValue, v);
            return v;
        }
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        static Vector3 InvScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo ? relativeTo.TransformDirection(translation) : translation;
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = localRotationValue * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        // ---- hierarchy ----
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, null) == false && p.destroyed) p = null;
            if (p == parentValue) return;
            if (p != null && p.IsChildOf(this)) return;
            bool wasActive = gameObjectValue.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (p == null) gameObjectValue.sceneValue = SceneManagement.SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                if (p != null) { var ps = p.lossyScale; localScaleValue = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
                else localScaleValue = ws;
            }
            Changed();
            bool nowActive = gameObjectValue.activeInHierarchy;
            if (wasActive != nowActive) OnHierarchyActiveChanged(nowActive);
            OnParentChanged();
        }
        internal virtual void OnParentChanged() { }
        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        internal void OnHierarchyActiveChanged(bool active, bool isRoot = true)
        {
            var go = gameObjectValue;
            if (!isRoot && !go.activeSelfValue) return;
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || !(c is MonoBehaviour mb)) continue;
                if (active)
                {
                    if (!mb.awoken) mb.RunAwake();
                    else if (mb.enabledValue) mb.RunOnEnable();
                }
                else if (mb.awoken)
                {
                    if (mb.enabledValue) mb.RunOnDisable();
                    mb.StopAllCoroutines();
                }
                if (go.activeInHierarchy != active) return;
            }
            foreach (var ch in children.ToArray()) if (!ch.destroyed) ch.OnHierarchyActiveChanged(active, false);
        }

        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => index >= 0 && index < children.Count ? children[index] : throw new UnityException("Transform child out of bounds");
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentValue) if (t == p) return true; return false; }
        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, while Unity reorders root objects among the
            // scene's roots.
            if (parentValue == null) return;
            var l = parentValue.children; l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.parentValue; if (t == null) return null; continue; }
                t = t.children.FirstOrDefault(c => !c.destroyed && c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
}
