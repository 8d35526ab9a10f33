// Stand-in for Unity UI's Graphic family (Graphic, MaskableGraphic, Image, RawImage, Mask, RectMask2D, Shadow/Outline) and VertexHelper: colour, sprite, fill as plain data; meshes built on rebuild.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface IMaskable { void RecalculateMasking(); }
    public interface IClippable { GameObject gameObject { get; } void RecalculateClipping(); RectTransform rectTransform { get; } void Cull(Rect clipRect, bool validRect); void SetClipRect(Rect value, bool validRect); }

    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();
        public VertexHelper() { }
        /// <summary>
        /// Copies only positions, colours and the first UV channel, with a fixed backward normal,
        /// while Unity reads every vertex channel of the mesh.
        /// </summary>
        public VertexHelper(Mesh m)
        {
            var p = m.vertices; var c = m.colors32; var uv = m.uv;
            for (int i = 0; i < p.Length; i++)
                verts.Add(new UIVertex { position = p[i], color = i < c.Length ? c[i] : new Color32(255, 255, 255, 255), uv0 = i < uv.Length ? (Vector4)uv[i] : Vector4.zero, normal = Vector3.back });
            indices.AddRange(m.triangles);
        }
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void Dispose() => Clear();
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
            => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
            => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => AddVert(position, color, uv0, Vector4.zero, Vector3.back, new Vector4(1f, 0f, 0f, -1f));
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, (Vector4)uv0);
        public void AddVert(UIVertex v) => verts.Add(v);
        /// <summary>
        /// Checks each index against the current vertex count and throws when one is out of range,
        /// while Unity's VertexHelper stores the indices without this check.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            foreach (int i in new[] { idx0, idx1, idx2 })
                if (i < 0 || i >= verts.Count) throw new ArgumentOutOfRangeException(nameof(idx0), $"VertexHelper.AddTriangle: index {i} with {verts.Count} vertices");
            indices.Add(idx0); indices.Add(idx1); indices.Add(idx2);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts) { int b = currentVertCount; this.verts.AddRange(verts); for (int i = 0; i < verts.Count; i++) indices.Add(b + i); }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (int i in indices) stream.Add(verts[i]); }
        /// <summary>
        /// Writes only positions, colours, the first UV channel and normals. Unity also fills uv1
        /// to uv3 and tangents, and throws once there are 65000 or more vertices; this stub does
        /// neither.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = verts.Select(v => v.position).ToArray();
            mesh.colors32 = verts.Select(v => v.color).ToArray();
            mesh.uv = verts.Select(v => new Vector2(v.uv0.x, v.uv0.y)).ToArray();
            mesh.normals = verts.Select(v => v.normal).ToArray();
            mesh.triangles = indices.ToArray();
            mesh.RecalculateBounds();
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private static readonly List<Graphic> dirty = new List<Graphic>();
        protected static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture;
        protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        private CanvasRenderer m_CanvasRenderer;
        [NonSerialized] private Mesh m_Mesh;
        [NonSerialized] protected bool m_VertsDirty = true, m_MaterialDirty = true;
        public int rebuildCount { get; private set; }

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = Canvas.GetDefaultCanvasMaterial());
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material { get => m_Material ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering
        {
            get
            {
                var m = material;
                foreach (var modifier in GetComponents<IMaterialModifier>()) m = modifier.GetModifiedMaterial(m);
                return m;
            }
        }
        public virtual Texture mainTexture => s_WhiteTexture ?? (s_WhiteTexture = Texture2D.whiteTexture);
        public int depth => canvasRenderer.absoluteDepth;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (!m_CanvasRenderer) m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }
        public RectTransform rectTransform
        {
            get
            {
                var rt = transform as RectTransform;
                return rt ? rt : gameObject.AddComponent<RectTransform>();
            }
        }

        protected override void Awake() { base.Awake(); _ = rectTransform; _ = canvasRenderer; }
        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { dirty.Remove(this); canvasRenderer.Clear(); base.OnDisable(); }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; MarkDirty(); }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; MarkDirty(); }
        private void MarkDirty() { if (!dirty.Contains(this)) dirty.Add(this); Canvas.EnsureFrameHook(); }

        internal static void RebuildDirty()
        {
            var list = dirty.ToList();
            dirty.Clear();
            foreach (var g in list)
            {
                if (!g || !g.IsActive()) continue;
                try { g.Rebuild(CanvasUpdate.PreRender); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
            rebuildCount++;
        }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var modifier in GetComponents<IMeshModifier>())
                if (!(modifier is Behaviour b) || b.isActiveAndEnabled) modifier.ModifyMesh(vh);
            if (m_Mesh == null) m_Mesh = new Mesh { name = "UI Mesh" };
            vh.FillMesh(m_Mesh);
            canvasRenderer.SetMesh(m_Mesh);
        }
        protected virtual void UpdateMaterial()
        {
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Tests the point against the graphic's own rect and then walks the CanvasGroups of every
        /// ancestor up to the root. Unity's Graphic.Raycast leaves the rect test to
        /// GraphicRaycaster, consults each ICanvasRaycastFilter, and stops climbing at a canvas
        /// that overrides sorting.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera)) return false;
            for (var t = transform; t; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the plain rect, while Unity snaps it to whole pixels when the canvas is
        /// pixel-perfect and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// Sets the colour at once and ignores both duration and ignoreTimeScale, while Unity
        /// tweens towards the target colour over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var current = canvasRenderer.GetColor();
            canvasRenderer.SetColor(new Color(useRGB ? targetColor.r : current.r, useRGB ? targetColor.g : current.g, useRGB ? targetColor.b : current.b, useAlpha ? targetColor.a : current.a));
        }
    }

    public abstract class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier
    {
        [Serializable] public class CullStateChangedEvent : UnityEvent<bool> { }
        public CullStateChangedEvent onCullStateChanged = new CullStateChangedEvent();
        /// <summary>
        /// Returns the base material untouched, while Unity swaps in a stencil material when the
        /// graphic sits under a Mask.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        /// <summary>
        /// Tests overlap against the graphic's local rect, while Unity compares the clip rect with
        /// the graphic's rect in root-canvas space.
        /// </summary>
        public virtual void Cull(Rect clipRect, bool validRect)
        {
            bool cull = !validRect || !clipRect.Overlaps(rectTransform.rect);
            if (canvasRenderer.cull != cull) { canvasRenderer.cull = cull; onCullStateChanged.Invoke(cull); }
        }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { if (validRect) canvasRenderer.EnableRectClipping(clipRect); else canvasRenderer.DisableRectClipping(); }
        /// <summary>
        /// Empty here, so no RectMask2D parent is ever found, while Unity registers the graphic
        /// with its nearest RectMask2D.
        /// </summary>
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { SetMaterialDirty(); }
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        public bool preserveAspect;
        public bool fillClockwise = true;
        public int fillOrigin;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public Sprite overrideSprite { get => m_OverrideSprite ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { if (m_Type != value) { m_Type = value; SetVerticesDirty(); } } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod != value) { m_FillMethod = value; fillOrigin = 0; SetVerticesDirty(); } } }
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (m_FillAmount != v) { m_FillAmount = v; SetVerticesDirty(); } } }
        public float pixelsPerUnit
        {
            get
            {
                float spritePPU = overrideSprite ? overrideSprite.pixelsPerUnit : 100f;
                float refPPU = canvas ? canvas.referencePixelsPerUnit : 100f;
                return spritePPU / refPPU;
            }
        }
        public override Texture mainTexture
        {
            get
            {
                var s = overrideSprite;
                if (s && s.texture) return s.texture;
                if (m_Material && m_Material.mainTexture) return m_Material.mainTexture;
                return base.mainTexture;
            }
        }

        /// <summary>
        /// Sliced, Tiled and radial fills all draw a single quad over the rect, with UVs spanning 0
        /// to 1 rather than the sprite's atlas rect. A radial fill draws the whole quad for any
        /// amount above zero. Unity builds nine-slice, tiled and radial geometry from the sprite
        /// instead.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var s = overrideSprite;
            if (preserveAspect && s && s.rect.height > 0f && r.height > 0f)
            {
                float spriteRatio = s.rect.width / s.rect.height, rectRatio = r.width / r.height;
                if (spriteRatio > rectRatio) { float h = r.width / spriteRatio; r.y += (r.height - h) * rectTransform.pivot.y; r.height = h; }
                else { float w = r.height * spriteRatio; r.x += (r.width - w) * rectTransform.pivot.x; r.width = w; }
            }
            if (m_Type == Type.Filled && (m_FillMethod == FillMethod.Horizontal || m_FillMethod == FillMethod.Vertical))
            {
                if (m_FillAmount <= 0f) return;
                if (m_FillMethod == FillMethod.Horizontal) { float w = r.width * m_FillAmount; if (fillOrigin == 1) r.x += r.width - w; r.width = w; }
                else { float h = r.height * m_FillAmount; if (fillOrigin == 1) r.y += r.height - h; r.height = h; }
            }
            else if (m_Type == Type.Filled && m_FillAmount <= 0f) return;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => overrideSprite ? overrideSprite.rect.width / pixelsPerUnit : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => overrideSprite ? overrideSprite.rect.height / pixelsPerUnit : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture != value) { m_Texture = value; SetAllDirty(); } } }
        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture ? m_Texture : (m_Material && m_Material.mainTexture ? m_Material.mainTexture : base.mainTexture);
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            var uv = m_UVRect;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    /// <summary>
    /// Performs no masking: the material passes through unchanged and showMaskGraphic is never
    /// read, while Unity builds stencil materials for the mask and its children.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, IMaterialModifier
    {
        public bool showMaskGraphic = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    /// <summary>
    /// Only works out its rect in canvas space and clips nothing, unlike Unity's RectMask2D, which
    /// clips and culls its child graphics.
    /// </summary>
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding;
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect
        {
            get
            {
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                var canvas = GetComponentInParent<Canvas>();
                var toCanvas = canvas ? canvas.transform.worldToLocalMatrix : Matrix4x4.identity;
                Vector3 a = toCanvas.MultiplyPoint3x4(corners[0]), b = toCanvas.MultiplyPoint3x4(corners[2]);
                return Rect.MinMaxRect(Mathf.Min(a.x, b.x) + padding.x, Mathf.Min(a.y, b.y) + padding.y, Mathf.Max(a.x, b.x) - padding.z, Mathf.Max(a.y, b.y) - padding.w);
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        protected override void OnEnable() { base.OnEnable(); if (graphic) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic) graphic.SetVerticesDirty(); base.OnDisable(); }
        public abstract void ModifyMesh(VertexHelper vh);
        public virtual void ModifyMesh(Mesh mesh) { var vh = new VertexHelper(mesh); ModifyMesh(vh); vh.FillMesh(mesh); }
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic) graphic.SetVerticesDirty(); } }
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; i++)
            {
                var v = verts[i];
                verts.Add(v);
                v.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                var c = color;
                if (useGraphicAlpha) c.a = (byte)(c.a * verts[i].color.a / 255);
                v.color = c;
                verts[i] = v;
            }
        }
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            ApplyShadow(stream, effectColor, 0, stream.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(stream);
        }
    }

    /// <summary>
    /// Adds two offset copies, at (x, y) and (x, -y), while Unity's Outline adds four, also at (-x,
    /// y) and (-x, -y).
    /// </summary>
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            int n = stream.Count;
            ApplyShadow(stream, effectColor, 0, n, effectDistance.x, effectDistance.y);
            ApplyShadow(stream, effectColor, n, stream.Count, effectDistance.x, -effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(stream);
        }
    }

}
