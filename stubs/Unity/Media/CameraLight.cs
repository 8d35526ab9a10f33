// Stand-in for Unity's Camera, Light, RenderSettings and Font: plain data, projection done with real pinhole maths.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Cameras register themselves in a static list when constructed, and main and allCameras drop
    /// destroyed entries from it and return only enabled, active ones.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
        public static Camera current { get; private set; }

        private float? m_Aspect;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR = true;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;

        public Camera() { cameras.Add(this); }

        /// <summary>
        /// When set to follow player settings this is fixed at DeferredShading here, whereas Unity
        /// reads the project's player settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public int pixelWidth => Mathf.Max(1, Mathf.RoundToInt((targetTexture ? targetTexture.width : Screen.width) * rect.width));
        public int pixelHeight => Mathf.Max(1, Mathf.RoundToInt((targetTexture ? targetTexture.height : Screen.height) * rect.height));
        public Rect pixelRect
        {
            get => new Rect(rect.x * (targetTexture ? targetTexture.width : Screen.width), rect.y * (targetTexture ? targetTexture.height : Screen.height), pixelWidth, pixelHeight);
            set { float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
        }
        public float aspect { get => m_Aspect ?? (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        private static bool Usable(Camera c) => c && c.enabled && c.gameObject.activeInHierarchy;
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                // If no usable camera is tagged MainCamera, this falls back to the first usable
                // camera, while Unity returns null.
                return cameras.FirstOrDefault(c => Usable(c) && c.gameObject.CompareTag("MainCamera")) ?? cameras.FirstOrDefault(Usable);
            }
        }
        public static Camera[] allCameras { get { cameras.RemoveAll(c => !c); return cameras.Where(Usable).ToArray(); } }

        private Vector3 ToCameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCameraSpace(Vector3 local) => transform.position + transform.rotation * local;
        private float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCameraSpace(position);
            float half = orthographic ? orthographicSize : Mathf.Abs(local.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (half < 1e-6f) half = 1e-6f;
            float sign = orthographic || local.z >= 0f ? 1f : -1f;
            return new Vector3(0.5f + sign * local.x / (half * aspect) * 0.5f, 0.5f + sign * local.y / half * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float half = HalfHeightAt(position.z);
            return FromCameraSpace(new Vector3((position.x - 0.5f) * 2f * half * aspect, (position.y - 0.5f) * 2f * half, position.z));
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>
        /// Nothing is drawn. The three static callbacks run back to back, and a target texture is
        /// only filled with backgroundColor whatever clearFlags says, where Unity renders the
        /// scene.
        /// </summary>
        public void Render()
        {
            current = this;
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
            if (targetTexture) targetTexture.Fill(backgroundColor);
            current = null;
        }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; rect = other.rect; allowHDR = other.allowHDR; renderingPath = other.renderingPath;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public LightRenderMode renderMode = LightRenderMode.Auto;
        public int cullingMask = -1;
        public Flare flare;
    }

    public sealed class Flare : Object { }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static bool fog { get; set; }
    }

    public sealed class Font : Object
    {
        private readonly string[] faces;
        public int fontSize;
        public Material material;
        public int lineHeight;
        public Font() : this("Font") { }
        public Font(string name) { this.name = name; faces = new[] { name }; fontSize = 16; lineHeight = 19; }
        /// <summary>
        /// True for any non-control character whatever the font holds, whereas Unity checks the
        /// font's character set.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c);
    }
}
