// Stand-in for Unity's Material, Shader (the game's built-in shaders loaded at start), MaterialPropertyBlock and UnityEngine.Rendering enums: plain property data, no GPU.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace System.Runtime.CompilerServices
{
    // Lets the stand-in make the game's built-in shaders when the assembly loads (netstandard2.1 lacks this attribute).
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find builds and caches a shader for any non-empty name and guesses its declared
    /// properties and default render queue from that name. Material and MaterialPropertyBlock keep
    /// values in dictionaries keyed by name, and integer property IDs are mapped back to those
    /// names.
    /// </summary>
    internal static class MediaModuleInit
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Shader.EnsureBuiltins();
            PrimitiveMeshes.Install();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> idsByName = new Dictionary<string, int>();
        private static readonly List<string> namesById = new List<string>();

        private static readonly string[] CommonProperties = { "_Color", "_MainTex" };
        private static readonly string[] StandardProperties = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_BumpMap", "_BumpScale",
            "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_DetailAlbedoMap", "_DetailNormalMap", "_OcclusionMap", "_Parallax" };
        private static readonly string[] HopooProperties = { "_Color", "_MainTex", "_NormalStrength", "_NormalTex", "_EmColor", "_EmTex", "_EmPower", "_Smoothness",
            "_ForceSpecOn", "_RampInfo", "_DecalLayer", "_SpecularStrength", "_SpecularExponent", "_Cull", "_DitherOn", "_FadeBias", "_FEON", "_FresnelRamp",
            "_FresnelPower", "_FresnelMask", "_FresnelBoost", "_EnableCutout", "_Cutoff", "_PrintOn", "_SplatmapOn", "_FlowmapOn", "_LimbRemovalOn" };
        private static readonly string[] ParticleProperties = { "_TintColor", "_MainTex", "_InvFade", "_Color" };
        private static readonly string[] HopooCloudProperties = { "_TintColor", "_MainTex", "_RemapTex", "_Cloud1Tex", "_Cloud2Tex", "_InvFade", "_Boost", "_AlphaBoost",
            "_AlphaBias", "_SrcBlend", "_DstBlend", "_Cull", "_ZTest", "_ZWrite", "_FadeCloseOn", "_FadeCloseDistance", "_DisableRemapOn", "_VertexColorOn", "_Color" };
        private static readonly string[] UrpProperties = { "_BaseMap", "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_Cutoff", "_EmissionColor", "_EmissionMap" };

        private HashSet<string> properties = new HashSet<string>();
        public int renderQueue = 2000;
        /// <summary>
        /// isSupported and passCount are fixed at true and 1 here, while Unity reports them from
        /// the compiled shader.
        /// </summary>
        public bool isSupported => true;
        public int passCount => 1;

        // The shaders a running game has loaded, so Resources.FindObjectsOfTypeAll<Shader>() finds them as it would in the game.
        private static readonly string[] BuiltinNames =
        {
            "Hopoo Games/Deferred/Standard", "Hopoo Games/Deferred/Snow Topped", "Hopoo Games/Deferred/Triplanar Terrain Blend",
            "Hopoo Games/FX/Cloud Remap", "Hopoo Games/FX/Cloud Intersection Remap", "Hopoo Games/FX/Opaque Cloud Remap", "Hopoo Games/FX/Solid Parallax",
            "Hopoo Games/UI/Default Overbrighten", "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Alpha Blended Premultiply", "Legacy Shaders/Particles/Multiply", "Legacy Shaders/Diffuse", "Standard",
            "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Sprites/Default", "UI/Default", "Skybox/Procedural",
            "TextMeshPro/Distance Field", "TextMeshPro/Mobile/Distance Field", "TextMeshPro/Sprite", "Hidden/InternalErrorShader",
        };
        private static bool builtinsMade;
        internal static void EnsureBuiltins()
        {
            if (builtinsMade) return;
            builtinsMade = true;
            foreach (var n in BuiltinNames) Find(n);
        }

        private Shader() { }
        private Shader(string shaderName, IEnumerable<string> declared)
        {
            name = shaderName;
            properties = new HashSet<string>(declared);
        }

        internal bool Declares(string property) => properties.Contains(property);

        /// <summary>
        /// Unity returns null for a shader it cannot find, but here any non-empty name yields a
        /// shader, built on first request and cached by its exact name. Its property list and
        /// render queue come from the name's prefix or substrings, not from shader source. Example:
        /// 'Legacy Shaders/Particles/Additive' contains 'particles/', so it declares
        /// ParticleProperties and, because it contains 'particles', gets queue 3000.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out var found) && found) return found;
            string lower = name.ToLowerInvariant();
            IEnumerable<string> declared = CommonProperties;
            if (lower.StartsWith("hopoo games/fx/")) declared = HopooCloudProperties;
            else if (lower.StartsWith("hopoo games/")) declared = HopooProperties;
            else if (lower.Contains("particles/")) declared = ParticleProperties;
            else if (lower == "standard" || lower.StartsWith("standard ")) declared = StandardProperties;
            else if (lower.Contains("universal") || lower.Contains("urp") || lower.Contains("hdrp")) declared = UrpProperties;
            var shader = new Shader(name, declared);
            shader.renderQueue = lower.Contains("particles") || lower.Contains("transparent") || lower.Contains("/fx/") || lower.StartsWith("ui") || lower.StartsWith("sprites") ? 3000 : 2000;
            byName[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!idsByName.TryGetValue(name, out int id))
            {
                id = namesById.Count;
                namesById.Add(name);
                idsByName[name] = id;
            }
            return id;
        }
        internal static string NameOf(int id) => id >= 0 && id < namesById.Count ? namesById[id] : "#" + id;
    }

    // Property bag shared by Material and MaterialPropertyBlock.
    [Serializable]
    public class ShaderPropertyBag
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        internal readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        internal readonly Dictionary<string, Matrix4x4> matrices = new Dictionary<string, Matrix4x4>();
        internal readonly Dictionary<string, float[]> floatArrays = new Dictionary<string, float[]>();
        internal readonly Dictionary<string, Vector4[]> vectorArrays = new Dictionary<string, Vector4[]>();

        internal bool Holds(string n) => floats.ContainsKey(n) || ints.ContainsKey(n) || colors.ContainsKey(n) || vectors.ContainsKey(n)
            || textures.ContainsKey(n) || matrices.ContainsKey(n) || floatArrays.ContainsKey(n) || vectorArrays.ContainsKey(n);

        internal void CopyFrom(ShaderPropertyBag other)
        {
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.ints) ints[p.Key] = p.Value;
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
            foreach (var p in other.offsets) offsets[p.Key] = p.Value;
            foreach (var p in other.scales) scales[p.Key] = p.Value;
            foreach (var p in other.matrices) matrices[p.Key] = p.Value;
            foreach (var p in other.floatArrays) floatArrays[p.Key] = (float[])p.Value.Clone();
            foreach (var p in other.vectorArrays) vectorArrays[p.Key] = (Vector4[])p.Value.Clone();
        }

        internal void ClearAll()
        {
            floats.Clear(); ints.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); offsets.Clear(); scales.Clear();
            matrices.Clear(); floatArrays.Clear(); vectorArrays.Clear();
        }

        internal float Float(string n)
        {
            if (floats.TryGetValue(n, out var f)) return f;
            if (ints.TryGetValue(n, out var i)) return i;
            return 0f;
        }
        internal void SetFloatValue(string n, float v) { floats[n] = v; ints.Remove(n); }
        internal void SetIntValue(string n, int v) { ints[n] = v; floats[n] = v; }
        internal int Int(string n) => ints.TryGetValue(n, out var i) ? i : (int)Float(n);
        internal Color ColorOf(string n, Color fallback)
        {
            if (colors.TryGetValue(n, out var c)) return c;
            if (vectors.TryGetValue(n, out var v)) return new Color(v.x, v.y, v.z, v.w);
            return fallback;
        }
        internal Texture TextureOf(string n) => textures.TryGetValue(n, out var t) && t ? t : null;
    }

    public class Material : Object
    {
        private Shader m_Shader;
        internal ShaderPropertyBag bag = new ShaderPropertyBag();
        private readonly List<string> keywords = new List<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private int m_RenderQueue = -1;
        public bool enableInstancing;
        public bool doubleSidedGI;

        static Material() { Shader.EnsureBuiltins(); }
        private Material() { }
        public Material(Shader shader) { m_Shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            CopyAll(source);
        }

        private void CopyAll(Material source)
        {
            m_Shader = source.m_Shader;
            bag.ClearAll();
            bag.CopyFrom(source.bag);
            keywords.Clear();
            keywords.AddRange(source.keywords);
            tags.Clear();
            foreach (var t in source.tags) tags[t.Key] = t.Value;
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public int passCount => 1;

        /// <summary>
        /// Unity answers HasProperty from the shader alone. Here any name already set on this
        /// material, of any type, also counts, and HasFloat runs the same test rather than checking
        /// for a float property.
        /// </summary>
        public bool HasProperty(string name) => bag.Holds(name) || (m_Shader && m_Shader.Declares(name));
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int id) => HasProperty(id);

        public void SetFloat(string name, float value) => bag.SetFloatValue(name, value);
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        /// <summary>
        /// A name never set reads as 0 here, not as the shader's default value as in Unity.
        /// </summary>
        public float GetFloat(string name) => bag.Float(name);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int value) => bag.SetIntValue(name, value);
        public void SetInt(int id, int value) => SetInt(Shader.NameOf(id), value);
        public void SetColor(string name, Color value) { bag.colors[name] = value; bag.vectors.Remove(name); }
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        /// <summary>
        /// Unset colours fall back to white for _Color, _TintColor and _BaseColor and to
        /// transparent black otherwise, in place of the shader defaults Unity would return.
        /// </summary>
        public Color GetColor(string name) => bag.ColorOf(name, name == "_Color" || name == "_TintColor" || name == "_BaseColor" ? Color.white : new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetTexture(string name, Texture value) { bag.textures[name] = value; }
        public void SetTexture(int id, Texture value) => SetTexture(Shader.NameOf(id), value);
        public Texture GetTexture(string name) => bag.TextureOf(name);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTextureOffset(string name, Vector2 value) { bag.offsets[name] = value; }
        public void SetTextureOffset(int id, Vector2 value) => SetTextureOffset(Shader.NameOf(id), value);
        public void SetTextureScale(string name, Vector2 value) { bag.scales[name] = value; }
        public void SetTextureScale(int id, Vector2 value) => SetTextureScale(Shader.NameOf(id), value);

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        /// <summary>
        /// Only floats and colours present on end are blended, and start's missing ones are read as
        /// 0 or the colour fallback. Unity interpolates every colour and float property.
        /// </summary>
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var p in end.bag.floats) SetFloat(p.Key, Mathf.Lerp(start.GetFloat(p.Key), p.Value, t));
            foreach (var p in end.bag.colors) SetColor(p.Key, Color.Lerp(start.GetColor(p.Key), p.Value, t));
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderPropertyBag bag = new ShaderPropertyBag();
        public void Clear() => bag.ClearAll();
        public void SetFloat(string name, float value) => bag.SetFloatValue(name, value);
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public float GetFloat(string name) => bag.Float(name);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int value) => bag.SetIntValue(name, value);
        public void SetInt(int id, int value) => SetInt(Shader.NameOf(id), value);
        public void SetColor(string name, Color value) { bag.colors[name] = value; bag.vectors.Remove(name); }
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        public Color GetColor(string name) => bag.ColorOf(name, new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetTexture(string name, Texture value) { bag.textures[name] = value; }
        public void SetTexture(int id, Texture value) => SetTexture(Shader.NameOf(id), value);
        public Texture GetTexture(string name) => bag.TextureOf(name);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public bool HasProperty(string name) => bag.Holds(name);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasFloat(string name) => bag.floats.ContainsKey(name);
        public bool HasFloat(int id) => HasFloat(Shader.NameOf(id));
        internal void CopyFrom(MaterialPropertyBlock other) { bag.ClearAll(); bag.CopyFrom(other.bag); }
    }
}
