// Stand-in for Unity UI's layout system (LayoutElement, Horizontal/VerticalLayoutGroup, ContentSizeFitter, LayoutRebuilder, LayoutUtility): real sizes and positions from preferred sizes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Turns the min, preferred and flexible sizes reported by layout elements and groups into the
    /// sizes and anchored positions of child RectTransforms. Dirty components queue a root rect in
    /// a static pending list, which RebuildAll drains. Each rebuild runs the input calculations,
    /// then a horizontal pass and a vertical pass; each pass calls self controllers before other
    /// controllers on a rect, then recurses into its children.
    /// </summary>
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] private int m_LayoutPriority = 1;
        /// <summary>
        /// Every setter marks the layout dirty even when the value is unchanged, whereas Unity's
        /// LayoutElement setters do so only when the value actually changes.
        /// </summary>
        private void Dirty() { if (transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt); }
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; Dirty(); } }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; Dirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; Dirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; Dirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; Dirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; Dirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; Dirty(); } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; Dirty(); } }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) => GetLayoutProperty(rect, property, defaultValue, out _);
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (!rect) return 0f;
            float best = defaultValue;
            int bestPriority = int.MinValue;
            foreach (var element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < bestPriority) continue;
                float value = property(element);
                if (value < 0f) continue;
                if (priority > bestPriority) { best = value; bestPriority = priority; source = element; }
                else if (value > best) { best = value; source = element; }
            }
            return best;
        }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }
        protected RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Rebuilt on every read instead of cached by CalculateLayoutInputHorizontal as in Unity. A
        /// child is dropped if any active, enabled ignorer ignores layout, whereas Unity keeps a
        /// child as long as at least one of its ignorers reports ignoreLayout false.
        /// </summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform child in transform)
                {
                    if (!(child is RectTransform rt) || !child.gameObject.activeInHierarchy) continue;
                    if (child.GetComponents<ILayoutIgnorer>().Any(i => i.ignoreLayout && (!(i is Behaviour b) || b.isActiveAndEnabled))) continue;
                    list.Add(rt);
                }
                return list;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => GetTotal(0).x;
        public virtual float preferredWidth => GetTotal(0).y;
        public virtual float flexibleWidth => GetTotal(0).z;
        public virtual float minHeight => GetTotal(1).x;
        public virtual float preferredHeight => GetTotal(1).y;
        public virtual float flexibleHeight => GetTotal(1).z;
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
        internal abstract Vector3 GetTotal(int axis);

        protected void SetDirty() { if (rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float available = rectTransform.rect.size[axis];
            float surplus = available - required;
            float alignment = GetAlignmentOnAxis(axis);
            return (axis == 0 ? padding.left : padding.top) + surplus * alignment;
        }
        protected float GetAlignmentOnAxis(int axis)
        {
            int a = (int)childAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
        {
            if (!rect) return;
            SetChildAlongAxisWithScale(rect, axis, pos, rect.sizeDelta[axis], scaleFactor);
        }
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);
        /// <summary>
        /// Only the given axis's anchors are set, x to 0 or y to 1, whereas Unity sets both
        /// anchorMin and anchorMax to (0, 1) on every call; no driven-property tracking is done.
        /// </summary>
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (!rect) return;
            var min = rect.anchorMin; var max = rect.anchorMax;
            min[axis] = max[axis] = axis == 0 ? 0f : 1f;
            rect.anchorMin = min; rect.anchorMax = max;
            var sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd;
            var ap = rect.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * rect.pivot[axis] * scaleFactor : -pos - size * (1f - rect.pivot[axis]) * scaleFactor;
            rect.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
        [SerializeField] protected bool m_ReverseArrangement;
        public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        protected abstract bool IsVertical { get; }

        private void ChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float preferred, out float flexible)
        {
            if (!control) { min = child.sizeDelta[axis]; preferred = min; flexible = 0f; }
            else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
            if (expand) flexible = Mathf.Max(flexible, 1f);
        }

        internal override Vector3 GetTotal(int axis)
        {
            bool along = (axis == 1) == IsVertical;
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float totalMin = pad, totalPref = pad, totalFlex = 0f;
            var children = rectChildren;
            for (int i = 0; i < children.Count; i++)
            {
                ChildSizes(children[i], axis, control, expand, out float min, out float pref, out float flex);
                if (along)
                {
                    float space = i > 0 ? spacing : 0f;
                    totalMin += min + space; totalPref += pref + space; totalFlex += flex;
                }
                else
                {
                    totalMin = Mathf.Max(min + pad, totalMin); totalPref = Mathf.Max(pref + pad, totalPref); totalFlex = Mathf.Max(flex, totalFlex);
                }
            }
            return new Vector3(totalMin, Mathf.Max(totalMin, totalPref), totalFlex);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            var children = rectChildren;
            if (m_ReverseArrangement) children.Reverse();
            bool along = (axis == 1) == isVertical;
            if (!along)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    ChildSizes(child, axis, control, expand, out float min, out float pref, out float flex);
                    float required = Mathf.Clamp(inner, min, flex > 0f ? size : pref);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, GetStartOffset(axis, child.sizeDelta[axis]));
                }
                return;
            }
            var total = GetTotal(axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float itemFlexMultiplier = 0f, minMaxLerp = 0f;
            float surplus = size - total.y;
            if (surplus > 0f)
            {
                if (total.z == 0f) pos = GetStartOffset(axis, total.y - (axis == 0 ? padding.horizontal : padding.vertical));
                else itemFlexMultiplier = surplus / total.z;
            }
            if (total.x != total.y) minMaxLerp = Mathf.Clamp01((size - total.x) / (total.y - total.x));
            foreach (var child in children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float pref, out float flex);
                float childSize = Mathf.Lerp(min, pref, minMaxLerp) + flex * itemFlexMultiplier;
                // Children are always resized along the main axis, even with child control off.
                // Unity then keeps the child's own size and only offsets it within its cell, so
                // results differ when force expand is on and control is off.
                SetChildAlongAxis(child, axis, pos, childSize);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool IsVertical => false;
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool IsVertical => true;
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] private FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] private FitMode m_VerticalFit = FitMode.Unconstrained;
        public FitMode verticalFit { get => m_VerticalFit; set { m_VerticalFit = value; SetDirty(); } }
        private RectTransform rectTransform => transform as RectTransform;
        protected void SetDirty() { if (rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);
        private void Fit(int axis)
        {
            var mode = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            var rt = rectTransform;
            if (mode == FitMode.Unconstrained || !rt) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public class LayoutRebuilder : ICanvasElement
    {
        private static readonly List<RectTransform> pending = new List<RectTransform>();
        private readonly RectTransform m_Target;
        private LayoutRebuilder(RectTransform target) { m_Target = target; }
        public Transform transform => m_Target;
        public bool IsDestroyed() => !m_Target;
        public void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.Layout) ForceRebuildLayoutImmediate(m_Target); }
        public void LayoutComplete() { }
        public void GraphicUpdateComplete() { }

        private static bool IsLayoutRoot(Transform t) => t && t.GetComponents<ILayoutController>().Length > 0;

        /// <summary>
        /// Climbs through any ancestor with an ILayoutController, enabled or not. Unity climbs only
        /// through parents with an active, enabled ILayoutGroup, and it skips a rect that is its
        /// own root and has no enabled controller.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (!rect) return;
            Transform root = rect;
            for (var p = rect.parent; p && IsLayoutRoot(p); p = p.parent) root = p;
            if (root is RectTransform rt && !pending.Contains(rt)) pending.Add(rt);
            Canvas.EnsureFrameHook();
        }

        internal static void RebuildAll()
        {
            var list = pending.ToList();
            pending.Clear();
            foreach (var rt in list)
            {
                if (!rt) continue;
                try { ForceRebuildLayoutImmediate(rt); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot) return;
            // Both input passes run, parents before children, before any size is applied. Unity
            // calculates children first and computes vertical inputs only after the horizontal
            // layout pass, so heights that depend on widths can lag here.
            foreach (var element in layoutRoot.GetComponentsInChildren<ILayoutElement>(false)) { element.CalculateLayoutInputHorizontal(); element.CalculateLayoutInputVertical(); }
            Apply(layoutRoot, 0);
            Apply(layoutRoot, 1);
            pending.Remove(layoutRoot);
        }

        private static void Apply(RectTransform rect, int axis)
        {
            if (!rect || !rect.gameObject.activeInHierarchy) return;
            foreach (var controller in rect.GetComponents<ILayoutSelfController>())
                if (!(controller is Behaviour b) || b.isActiveAndEnabled) { if (axis == 0) controller.SetLayoutHorizontal(); else controller.SetLayoutVertical(); }
            foreach (var controller in rect.GetComponents<ILayoutController>())
                if (!(controller is ILayoutSelfController) && (!(controller is Behaviour b) || b.isActiveAndEnabled)) { if (axis == 0) controller.SetLayoutHorizontal(); else controller.SetLayoutVertical(); }
            foreach (Transform child in rect) if (child is RectTransform rc) Apply(rc, axis);
        }
    }
}
