// Stand-in for Unity UI's interactive controls (Selectable, Button, Scrollbar, ScrollRect, InputField): state as plain data, events invocable.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        private static readonly List<Selectable> all = new List<Selectable>();

        [SerializeField] private bool m_Interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        private bool isPointerInside, isPointerDown, hasSelection;

        public bool interactable { get => m_Interactable; set { m_Interactable = value; DoStateTransition(currentSelectionState, false); } }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public Animator animator => GetComponent<Animator>();

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake() { base.Awake(); if (!targetGraphic) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); DoStateTransition(currentSelectionState, true); }
        protected override void OnDisable() { all.Remove(this); isPointerInside = isPointerDown = hasSelection = false; base.OnDisable(); }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
        protected bool IsPressed() => isPointerDown && IsInteractable();

        /// <summary>
        /// Only ColorTint does anything here: the SpriteSwap and Animation transitions leave the
        /// control unchanged, whereas Unity swaps sprites or sets animator triggers for them.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition != Transition.ColorTint || !targetGraphic) return;
            Color tint;
            switch (state)
            {
                case SelectionState.Highlighted: tint = colors.highlightedColor; break;
                case SelectionState.Pressed: tint = colors.pressedColor; break;
                case SelectionState.Selected: tint = colors.selectedColor; break;
                case SelectionState.Disabled: tint = colors.disabledColor; break;
                default: tint = colors.normalColor; break;
            }
            targetGraphic.CrossFadeColor(tint * colors.colorMultiplier, instant ? 0f : colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        /// <summary>
        /// Empty in this stub, so move events never change the selection, whereas Unity's
        /// Selectable navigates to the neighbouring selectable in the move direction.
        /// </summary>
        public virtual void OnMove(AxisEventData eventData) { }
        /// <summary>
        /// Selects on left press whenever the control is interactable; Unity also skips selection
        /// when the navigation mode is None.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; if (IsInteractable()) Select(); isPointerDown = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; isPointerDown = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
        /// <summary>
        /// A null eventData still triggers a press in this stub, while Unity reads the button first
        /// and so throws on null.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        [SerializeField] private float m_Value, m_Size = 0.2f;
        [SerializeField] private int m_NumberOfSteps;
        public RectTransform handleRect;
        public Direction direction = Direction.LeftToRight;
        public ScrollEvent onValueChanged = new ScrollEvent();
        public float value { get => m_NumberOfSteps > 1 ? Mathf.Round(m_Value * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1) : m_Value; set => Set(value, true); }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool send)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (send) onValueChanged.Invoke(value);
        }
        private void UpdateVisuals()
        {
            if (!handleRect) return;
            int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            float movement = value * (1f - m_Size);
            var min = Vector2.zero; var max = Vector2.one;
            if (reverse) { min[axis] = 1f - movement - m_Size; max[axis] = 1f - movement; }
            else { min[axis] = movement; max[axis] = movement + m_Size; }
            handleRect.anchorMin = min; handleRect.anchorMax = max;
        }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ILayoutGroup
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        /// <summary>
        /// Only the vertical scrollbar is ever given a listener, so moving the horizontal scrollbar
        /// does not scroll the content here, unlike Unity.
        /// </summary>
        [SerializeField] private Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        protected RectTransform viewRect => m_Viewport ? m_Viewport : transform as RectTransform;
        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalFromBar); m_VerticalScrollbar = value; if (value) value.onValueChanged.AddListener(SetVerticalFromBar); }
        }
        private void SetVerticalFromBar(float v) => SetNormalized(v, 1, false);

        // Content is measured in the viewport's space: normalized 0 shows the content's bottom/left edge, 1 its top/right edge.
        private bool Measure(int axis, out float contentMin, out float hidden, out float viewMin)
        {
            contentMin = hidden = viewMin = 0f;
            if (!m_Content || !viewRect) return false;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var toView = viewRect.worldToLocalMatrix;
            float a = toView.MultiplyPoint3x4(corners[0])[axis], b = toView.MultiplyPoint3x4(corners[2])[axis];
            contentMin = Mathf.Min(a, b);
            float contentSize = Mathf.Abs(b - a);
            var view = viewRect.rect;
            viewMin = axis == 0 ? view.xMin : view.yMin;
            hidden = contentSize - (axis == 0 ? view.width : view.height);
            return true;
        }
        private float GetNormalized(int axis)
        {
            if (!Measure(axis, out float contentMin, out float hidden, out float viewMin)) return 0f;
            if (hidden <= 0f) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }
        private void SetNormalized(float value, int axis, bool updateBar)
        {
            if (!Measure(axis, out float contentMin, out float hidden, out float viewMin)) return;
            float wantedMin = viewMin - value * Mathf.Max(0f, hidden);
            float delta = wantedMin - contentMin;
            if (Mathf.Abs(delta) < 1e-4f) return;
            var ap = m_Content.anchoredPosition;
            ap[axis] += delta / Mathf.Max(1e-6f, axis == 0 ? m_Content.lossyScale.x / viewRect.lossyScale.x : m_Content.lossyScale.y / viewRect.lossyScale.y);
            m_Content.anchoredPosition = ap;
            if (updateBar) { if (axis == 0 && m_HorizontalScrollbar) m_HorizontalScrollbar.SetValueWithoutNotify(value); if (axis == 1 && m_VerticalScrollbar) m_VerticalScrollbar.SetValueWithoutNotify(value); }
            onValueChanged.Invoke(normalizedPosition);
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0, true); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1, true); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0, true); SetNormalized(value.y, 1, true); }
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !m_Content) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            var ap = m_Content.anchoredPosition + delta * scrollSensitivity;
            m_Content.anchoredPosition = ap;
            // Elastic is clamped at once, just like Clamped; Unity lets elastic content overshoot
            // and springs it back over later frames.
            if (movementType == MovementType.Clamped || movementType == MovementType.Elastic)
            {
                if (vertical) SetNormalized(Mathf.Clamp01(verticalNormalizedPosition), 1, true);
                if (horizontal) SetNormalized(Mathf.Clamp01(horizontalNormalizedPosition), 0, true);
            }
            onValueChanged.Invoke(normalizedPosition);
        }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// Adds the raw pointer delta regardless of button, active state or movement type; Unity
        /// drags only with the left button and applies clamping or elasticity.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (m_Content) { var ap = m_Content.anchoredPosition; if (horizontal) ap.x += eventData.delta.x; if (vertical) ap.y += eventData.delta.y; m_Content.anchoredPosition = ap; } }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        /// <summary>
        /// The layout and rebuild calls are empty, so scrollbar sizes and visibility are never
        /// updated here, whereas Unity's ScrollRect updates them during layout.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate executing) { }
    }

    public class InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        public int characterLimit;
        public Graphic placeholder;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool isFocused { get; private set; }
        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_Text) return;
                m_Text = v;
                onValueChanged.Invoke(m_Text);
            }
        }
        /// <summary>
        /// Focus takes effect immediately here; Unity's isFocused turns true only on a later
        /// update.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { if (isFocused) { isFocused = false; onEndEdit.Invoke(m_Text); } }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
    }
}
