// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and CanvasScaler: plain data, root canvas sized to the screen, rebuilds on request.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;

        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public bool overrideSorting;
        public int sortingOrder;
        public float referencePixelsPerUnit = 100f;
        private float m_ScaleFactor = 1f;

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c && c.enabled) return false;
                }
                return true;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c && c.enabled) root = c;
                }
                return root;
            }
        }
        /// <summary>
        /// For a non-world-space root canvas, the getter recomputes the value from an enabled
        /// CanvasScaler on every read, and a nested canvas returns its root's value. While such a
        /// scaler is active, the setter has no visible effect. In Unity, the CanvasScaler instead
        /// pushes its value into Canvas.scaleFactor during its own update.
        /// </summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var scaler = GetComponent<CanvasScaler>();
                return scaler && scaler.enabled && renderMode != RenderMode.WorldSpace ? scaler.ComputeScale() : m_ScaleFactor;
            }
            set => m_ScaleFactor = Mathf.Max(0.0001f, value);
        }
        /// <summary>
        /// Always covers the full screen, even in camera render mode, where Unity reports the
        /// camera's pixel rectangle.
        /// </summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        internal Vector2 ScreenSize()
        {
            float s = scaleFactor;
            return new Vector2(Screen.width / s, Screen.height / s);
        }

        internal void DriveRoot(RectTransform rt)
        {
            float s = scaleFactor;
            var wantedPos = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (renderMode == RenderMode.ScreenSpaceCamera && worldCamera)
            {
                if (rt.position != worldCamera.transform.position + worldCamera.transform.forward * planeDistance)
                    rt.position = worldCamera.transform.position + worldCamera.transform.forward * planeDistance;
                return;
            }
            if (rt.localPositionValue != wantedPos) rt.localPosition = wantedPos;
            var scale = new Vector3(s, s, s);
            if (rt.localScaleValue != scale) rt.localScale = scale;
        }

        public static Material GetDefaultCanvasMaterial() => defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        private static Material defaultMaterial;

        public static void ForceUpdateCanvases()
        {
            preWillRenderCanvases?.Invoke();
            LayoutRebuilder.RebuildAll();
            Graphic.RebuildDirty();
            willRenderCanvases?.Invoke();
        }

        // Like Unity's end-of-frame canvas update: pending layouts and dirty graphics are rebuilt after LateUpdate.
        private static bool hooked;
        internal static void EnsureFrameHook()
        {
            if (hooked) return;
            hooked = true;
            StandIn.Engine.AfterLateUpdate += ForceUpdateCanvases;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private float m_Alpha = 1f;
        private readonly List<Material> materials = new List<Material>();
        private Texture m_Texture;
        public bool cull;
        public int absoluteDepth { get; internal set; }
        public bool hasRectClipping { get; private set; }
        public Rect clipRect { get; private set; }
        public Mesh mesh { get; private set; }
        public int vertexCount => mesh ? mesh.vertexCount : 0;

        public Color GetColor() => m_Color;
        public void SetColor(Color color) { m_Color = color; }
        public void SetAlpha(float alpha) { m_Alpha = alpha; }
        public float GetInheritedAlpha()
        {
            float a = m_Alpha * m_Color.a;
            for (var t = transform; t; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    a *= group.alpha;
                    if (group.ignoreParentGroups) return a;
                }
            }
            return a;
        }
        public int materialCount { get => materials.Count; set { while (materials.Count < value) materials.Add(null); while (materials.Count > value) materials.RemoveAt(materials.Count - 1); } }
        public void SetMaterial(Material material, int index) { materialCount = Math.Max(materialCount, index + 1); materials[index] = material; }
        public void SetMaterial(Material material, Texture texture) { SetMaterial(material, 0); m_Texture = texture; }
        public void SetTexture(Texture texture) { m_Texture = texture; }
        public Texture GetTexture() => m_Texture;
        public void SetMesh(Mesh mesh) { this.mesh = mesh; }
        public void Clear() { mesh = null; materials.Clear(); m_Texture = null; }
        public void EnableRectClipping(Rect rect) { hasRectClipping = true; clipRect = rect; }
        public void DisableRectClipping() { hasRectClipping = false; }
    }
}

namespace UnityEngine.UI
{
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public float referencePixelsPerUnit = 100f;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;

        internal float ComputeScale()
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    float rw = Mathf.Max(1f, referenceResolution.x), rh = Mathf.Max(1f, referenceResolution.y);
                    float w = Screen.width, h = Screen.height;
                    switch (screenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(w / rw, h / rh);
                        case ScreenMatchMode.Shrink: return Mathf.Max(w / rw, h / rh);
                        default:
                            float logW = Mathf.Log(w / rw, 2f), logH = Mathf.Log(h / rh, 2f);
                            return Mathf.Pow(2f, Mathf.Lerp(logW, logH, matchWidthOrHeight));
                    }
                }
                // Fixed at 1 in this stub, while Unity derives the factor from Screen.dpi and the
                // physical-unit settings of the scaler.
                case ScaleMode.ConstantPhysicalSize: return 1f;
                default: return Mathf.Max(0.0001f, scaleFactor);
            }
        }
    }
}
