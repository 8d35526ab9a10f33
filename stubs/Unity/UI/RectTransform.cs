// Stand-in for Unity's RectTransform, RectTransformUtility, RectOffset, TextAnchor and RenderMode: anchors, pivot and rect computed from the parent's rect.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Derives each rect from its anchors, pivot and sizeDelta and the parent's rect. Sync keeps
    /// anchoredPosition in step with localPosition, and it reruns on anchor, pivot, size and parent
    /// changes and on the children of a resized rect. A non-world-space root canvas reports its
    /// rect and sizeDelta from ScreenSize.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - bottom, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + bottom, rect.width - horizontal, rect.height - vertical);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Anchored;
        private Vector2 m_Written;
        private bool m_HasWritten;

        public RectTransform() { }

        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin; m_AnchorMax = r.m_AnchorMax; m_Pivot = r.m_Pivot; m_SizeDelta = r.m_SizeDelta;
                m_Anchored = r.m_Anchored; m_Written = r.m_Written; m_HasWritten = r.m_HasWritten;
            }
            else
            {
                Vector3 lp = localPositionValue;
                Vector2 reference = AnchorReference();
                m_Anchored = new Vector2(lp.x - reference.x, lp.y - reference.y);
                m_Written = new Vector2(lp.x, lp.y);
                m_HasWritten = true;
            }
        }

        internal override void OnParentChanged()
        {
            base.OnParentChanged();
            Sync();
        }

        private RectTransform ParentRect => parent as RectTransform;

        private Canvas DrivingCanvas
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                if (canvas && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas) return canvas;
                return null;
            }
        }

        private Rect ParentRectValue
        {
            get
            {
                var p = ParentRect;
                return p ? p.rect : new Rect(0f, 0f, 0f, 0f);
            }
        }

        private Vector2 AnchorReference()
        {
            var pr = ParentRectValue;
            float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
            float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
        }

        // Keeps localPosition and anchoredPosition consistent; a direct localPosition write wins over the stored anchoredPosition.
        private void Sync()
        {
            var canvas = DrivingCanvas;
            if (canvas) { canvas.DriveRoot(this); return; }
            Vector3 lp = localPositionValue;
            Vector2 reference = AnchorReference();
            if (m_HasWritten && (Mathf.Abs(lp.x - m_Written.x) > 1e-4f || Mathf.Abs(lp.y - m_Written.y) > 1e-4f))
                m_Anchored = new Vector2(lp.x - reference.x, lp.y - reference.y);
            Vector2 wanted = reference + m_Anchored;
            if (!m_HasWritten || Mathf.Abs(lp.x - wanted.x) > 1e-4f || Mathf.Abs(lp.y - wanted.y) > 1e-4f)
                localPosition = new Vector3(wanted.x, wanted.y, lp.z);
            m_Written = wanted;
            m_HasWritten = true;
        }

        private void Changed(bool resized)
        {
            Sync();
            if (resized)
                foreach (Transform child in this)
                    if (child is RectTransform rc) rc.Sync();
        }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(true); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(true); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(true); } }
        public Vector2 sizeDelta
        {
            get { var c = DrivingCanvas; return c ? c.ScreenSize() : m_SizeDelta; }
            set { m_SizeDelta = value; Changed(true); }
        }
        public Vector2 anchoredPosition
        {
            get { Sync(); return m_Anchored; }
            set { Sync(); m_Anchored = value; Changed(false); }
        }

        public Rect rect
        {
            get
            {
                var canvas = DrivingCanvas;
                if (canvas)
                {
                    var screen = canvas.ScreenSize();
                    return new Rect(-screen.x * m_Pivot.x, -screen.y * m_Pivot.y, screen.x, screen.y);
                }
                var pr = ParentRectValue;
                float w = pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            // Uses the stored size even on a root canvas, where sizeDelta reports the screen size
            // instead; Unity computes the offsets from the reported sizeDelta.
            get { var a = anchoredPosition; return new Vector2(a.x - m_SizeDelta.x * m_Pivot.x, a.y - m_SizeDelta.y * m_Pivot.y); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_Anchored += new Vector2(offset.x * (1f - m_Pivot.x), offset.y * (1f - m_Pivot.y));
                Changed(true);
            }
        }
        public Vector2 offsetMax
        {
            get { var a = anchoredPosition; return new Vector2(a.x + m_SizeDelta.x * (1f - m_Pivot.x), a.y + m_SizeDelta.y * (1f - m_Pivot.y)); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_Anchored += new Vector2(offset.x * m_Pivot.x, offset.y * m_Pivot.y);
                Changed(true);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRectValue;
            int i = (int)axis;
            var sd = m_SizeDelta;
            if (i == 0) sd.x = size - pr.width * (m_AnchorMax.x - m_AnchorMin.x);
            else sd.y = size - pr.height * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = sd;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            SyncChain();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        internal void SyncChain()
        {
            var p = ParentRect;
            if (p) p.SyncChain();
            Sync();
        }
    }

    public static class RectTransformUtility
    {
        private static Vector2 ToScreen(Camera cam, Vector3 world) => cam ? (Vector2)cam.WorldToScreenPoint(world) : new Vector2(world.x, world.y);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => ToScreen(cam, worldPoint);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (!rect) return false;
            rect.SyncChain();
            // With no camera, the screen point becomes world x and y at the rect's z, without any
            // plane intersection. Unity casts a forward ray from the point and intersects the
            // rect's rotated plane, so the two differ for tilted rects.
            if (!cam) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            var ray = cam.ScreenPointToRay(screenPoint);
            var normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            // A distance of exactly zero counts as a hit here, while Unity's Plane.Raycast
            // requires a positive distance.
            if (t < 0f) return false;
            worldPoint = ray.origin + ray.direction * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        }
    }
}
