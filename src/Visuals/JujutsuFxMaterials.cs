using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Shared shader setup for original Jujutsu Kaisen effects. All signature
    /// materials use vertex-colour unlit shaders so they stay bright, readable
    /// and cooperative with RoR2's post-processing.
    /// </summary>
    internal static class JujutsuFxMaterials
    {
        // Glow per layer: the core burns white-hot, the stream keeps its colour,
        // the haze only pushes it.
        internal const float DefaultLineGlow = 1.5f;
        internal const float CoreGlow = 4.4f;
        internal const float BodyGlow = 1.6f;
        internal const float HazeGlow = 0.55f;
        private static Material lineTemplate;
        private static Material blendedTemplate;
        private static Material surfaceTemplate;
        /// <summary>
        /// Each resolved flag makes its lookup run once per session, even when it finds nothing. A
        /// null template then stays null, and every later call takes the fallback branch without
        /// searching again.
        /// </summary>
        private static bool lineTemplateResolved;
        private static bool blendedTemplateResolved;
        private static bool surfaceTemplateResolved;
        private static bool reported;

        /// <summary>Whether <see cref="CreateLineMaterial"/> gets a vertex-colour shader.</summary>
        internal static bool VertexColoursSupported => LineTemplate;

        /// <summary>
        /// Returns a per-effect copy tinted with glow, or null when neither a line template nor a
        /// surface template exists.
        /// </summary>
        internal static Material CreateLineMaterial(string name, Color colour, float glow = DefaultLineGlow, Texture2D texture = null)
        {
            Material template = LineTemplate;
            if (!template)
            {
                // Lit surface fallback made transparent; _Color still tints it
                // when vertex colours are unavailable.
                Material fallback = CreateSurfaceMaterial(name, colour);
                // The fallback is lit and opaque, so it has to be switched to alpha blending or
                // alpha fades would do nothing.
                ConfigureTransparent(fallback);
                JujutsuFxTextures.Apply(fallback, texture);
                return fallback;
            }

            // A copy, so tints never reach the shared template or other effects.
            Material material = new Material(template) { name = name };
            SetTint(material, colour, glow);
            JujutsuFxTextures.Apply(material, texture);
            return material;
        }

        /// <summary>
        /// An alpha-blended material that can darken what is behind it. Falls back
        /// to a transparent surface material when no blended shader exists.
        /// </summary>
        internal static Material CreateBlendedMaterial(string name, Color colour, Texture2D texture = null)
        {
            Material template = BlendedTemplate;
            if (!template)
            {
                Material fallback = CreateSurfaceMaterial(name, colour);
                ConfigureTransparent(fallback);
                JujutsuFxTextures.Apply(fallback, texture);
                return fallback;
            }

            Material material = new Material(template) { name = name };
            // Both names are set because the blended shader may read either. Unlike SetTint, no
            // glow scaling is applied.
            SetColour(material, "_Color", colour);
            SetColour(material, "_TintColor", colour);
            JujutsuFxTextures.Apply(material, texture);
            return material;
        }

        /// <summary>Whether <see cref="CreateBlendedMaterial"/> has a shader of its own at all.</summary>
        internal static bool CanDrawDark => BlendedTemplate;

        /// <summary>
        /// A coloured lit surface copied from the default primitive material, for
        /// effects that are not made of particles and as the fallback when no
        /// particle shader is available. Null when there is no such material.
        /// </summary>
        internal static Material CreateSurfaceMaterial(string name, Color colour)
        {
            Material template = SurfaceTemplate;
            if (!template)
                return null;

            Material material = new Material(template) { name = name };
            SetTint(material, colour, 1f);
            return material;
        }

        /// <summary>
        /// Tints a material by particle convention: unlit particle shaders read
        /// `_TintColor`, lit materials read `_Color` and emission.
        /// A material covers both so a shader swap never drops to flat black.
        /// </summary>
        internal static void SetTint(Material material, Color colour, float glow = 1f)
        {
            if (!material)
                return;
            if (IsUnlit(material))
            {
                // Unlit shaders have no emission: glow has to push the tint itself or
                // every layer collapses to the same flat colour.
                Color core = new Color(colour.r * glow, colour.g * glow, colour.b * glow, colour.a);
                SetColour(material, "_Color", core);
                SetColour(material, "_TintColor", core);
                return;
            }
            SetColour(material, "_Color", colour);
            SetColour(material, "_BaseColor", colour);
            SetColour(material, "_MainColor", colour);
            SetColour(material, "_TintColor", colour);
            // Color times float scales alpha as well. At glow 1 the emission is 2.4 times the
            // colour; at BodyGlow 1.6 it is 3.84 times.
            SetColour(material, "_EmissionColor", colour * (2.4f * glow));
            // The keyword makes emission render in Standard-style shaders; it is only enabled when
            // the property exists.
            if (material.HasProperty("_EmissionColor"))
                material.EnableKeyword("_EMISSION");
        }

        /// <summary>
        /// Tints a material with its alpha scaled by the envelope. Fades are
        /// material alpha envelopes, never renderer disable.
        /// </summary>
        internal static void SetEnvelope(Material material, Color baseColour, float alpha, float glow = DefaultLineGlow)
        {
            Color colour = baseColour;
            // With base alpha 0.8, an alpha of 1.5 stays at 0.8 and an alpha of -0.2 gives 0.
            colour.a *= Mathf.Clamp01(alpha);
            SetTint(material, colour, glow);
        }

        /// <summary>
        /// The core is overbright so it reads as light, the stream runs a touch
        /// under it, and the haze is dim so it adds weight without washing the
        /// composition out.
        /// </summary>
        internal static float GlowFor(JujutsuFxLayer layer)
        {
            switch (layer)
            {
                case JujutsuFxLayer.Core: return CoreGlow;
                case JujutsuFxLayer.Haze: return HazeGlow;
                // Body and any other layer value use the body glow.
                default: return BodyGlow;
            }
        }

        /// <summary>
        /// Body, core and haze read differently on purpose: the core whitens
        /// toward overbright, the haze keeps its colour but loses most of its
        /// weight.
        /// </summary>
        internal static Material CreateLayerMaterial(string name, Color colour, JujutsuFxLayer layer, Texture2D texture = null)
        {
            Color tint = colour;
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    // Lerp also moves alpha toward white's 1, so alpha is restored afterwards. Red
                    // (1, 0, 0) becomes (1, 0.78, 0.78).
                    tint = Color.Lerp(colour, Color.white, 0.78f);
                    tint.a = colour.a;
                    break;
                case JujutsuFxLayer.Haze:
                    // Red (1, 0, 0) becomes (0.85, 0, 0), and alpha drops to 45%, e.g. 1 to 0.45.
                    // Body falls through unchanged.
                    tint = Color.Lerp(colour, Color.black, 0.15f);
                    tint.a = colour.a * 0.45f;
                    break;
            }
            return CreateLineMaterial(name, tint, GlowFor(layer), texture);
        }

        /// <summary>
        /// A burst lands and then fades. The hold keeps the strike readable for
        /// a beat before the tail, instead of fading through the impact itself.
        /// </summary>
        internal static void SetEnvelopeSnap(Material material, Color baseColour, float t, float glow = DefaultLineGlow, float hold = 0.12f)
        {
            SetEnvelope(material, baseColour, JujutsuEase.Snap(t, hold), glow);
        }

        /// <summary>
        /// Lighting probes, reflections and shadows are unneeded for glowing
        /// unlit particle geometry, and skipping them keeps every effect
        /// renderer identical under every scene's ambient light.
        /// </summary>
        internal static void PrepareRenderer(Renderer renderer)
        {
            if (!renderer)
                return;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        /// <summary>
        /// Switches a lit fallback material to standard alpha blending so it can
        /// fade. Unlit template materials are already transparent and left alone.
        /// </summary>
        internal static void ConfigureTransparent(Material material)
        {
            if (!material)
                return;
            if (IsUnlit(material))
                return;
            // Each property is set only when present, because this shader is whatever the default
            // primitive material used. Mode 3 and the three keywords follow the Standard shader's
            // transparent setup.
            if (material.HasProperty("_Mode"))
                material.SetFloat("_Mode", 3f);
            if (material.HasProperty("_SrcBlend"))
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend"))
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            // No depth writes, so a fading surface does not hide what is behind it.
            if (material.HasProperty("_ZWrite"))
                material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            material.renderQueue = 3000;
        }

        // Vertex-colour particle shaders, in order of preference, so the
        // per-vertex fade of the meshes stays visible.
        private static readonly string[] VertexColourShaders =
        {
            "Particles/Additive",
            "Legacy Shaders/Particles/Additive",
            "Particles/Alpha Blended",
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Unlit",
            "Sprites/Default",
        };

        // Alpha blending is what pushes a colour toward black, so the Dark layer
        // cannot live on an additive shader: driving a red circle into black just
        // leaves another red circle. It needs a shader that is alpha blended on
        // its own, or there is no dark layer at all.
        private static readonly string[] BlendedShaders =
        {
            "Particles/Alpha Blended",
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Alpha Blended Premultiply",
            "Legacy Shaders/Particles/Alpha Blended Premultiply",
            "Particles/Standard Unlit",
            "Sprites/Default",
        };

        private static Material LineTemplate
        {
            get
            {
                if (lineTemplateResolved)
                    return lineTemplate;
                // Set before the lookup, so a throw inside the try still counts as resolved and is
                // never retried.
                lineTemplateResolved = true;
                try
                {
                    // Prefer the shader a LineRenderer already draws with; otherwise
                    // look the loaded shaders up by name.
                    Shader shader = TakeLineRendererShader() ?? FindVertexColourShader();
                    if (shader)
                    {
                        // HideAndDontSave keeps the template out of the hierarchy and from being
                        // unloaded with scene changes, so later copies can still be made from it.
                        lineTemplate = new Material(shader) { name = "matJujutsuFxLine", hideFlags = HideFlags.HideAndDontSave };
                        SetColour(lineTemplate, "_TintColor", Color.white);
                        SetColour(lineTemplate, "_Color", Color.white);
                        lineTemplate.renderQueue = 3000;
                    }
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning($"fx: vertex-colour shader failed fallback=lit fades=off ex={e}"); }
                Report();
                return lineTemplate;
            }
        }

        /// <summary>
        /// The shader a real <see cref="LineRenderer"/> draws with. Its
        /// <c>sharedMaterial</c>'s shader is read before the probe object is destroyed.
        /// </summary>
        private static Shader TakeLineRendererShader()
        {
            GameObject probe = null;
            try
            {
                probe = new GameObject("JujutsuFxLineTemplateProbe");
                LineRenderer line = probe.AddComponent<LineRenderer>();
                // Disabled so the probe never draws in the frame before its deferred destroy.
                line.enabled = false;
                Material shared = line.sharedMaterial;
                return shared ? shared.shader : null;
            }
            finally
            {
                // In finally, so the probe is removed even when AddComponent or the material read
                // throws.
                if (probe)
                    Object.Destroy(probe);
            }
        }

        /// <summary>
        /// The loaded vertex-colour shaders by name; reports candidates when none
        /// of them is found.
        /// </summary>
        private static Shader FindVertexColourShader()
        {
            return FindShader(VertexColourShaders, report: true);
        }

        private static Shader FindShader(string[] wantedNames, bool report)
        {
            Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
            // The wanted list is the outer loop, so list order decides the preference, not the
            // order shaders were loaded.
            for (int w = 0; w < wantedNames.Length; w++)
                for (int i = 0; i < loaded.Length; i++)
                    if (loaded[i] && loaded[i].name == wantedNames[w])
                        return loaded[i];
            if (report)
                ReportCandidates(loaded);
            return null;
        }

        private static Material BlendedTemplate
        {
            get
            {
                if (blendedTemplateResolved)
                    return blendedTemplate;
                blendedTemplateResolved = true;
                try
                {
                    // FindVertexColourShader returns the additive list first, which would
                    // leave dark == explode. Only ask for the blended ones.
                    Shader shader = FindShader(BlendedShaders, report: false);
                    // A second material on the very same shader would add nothing,
                    // so the dark layer needs a distinct shader.
                    if (shader && shader != lineTemplate?.shader)
                    {
                        blendedTemplate = new Material(shader) { name = "matJujutsuFxBlended", hideFlags = HideFlags.HideAndDontSave };
                        SetColour(blendedTemplate, "_TintColor", Color.white);
                        SetColour(blendedTemplate, "_Color", Color.white);
                        // 2995 sorts ahead of the line materials at 3000, so the darkening is
                        // drawn first and additive layers land on top of it.
                        blendedTemplate.renderQueue = 2995;
                    }
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning($"fx: alpha-blended shader failed dark=off ex={e}"); }
                Plugin.Log?.LogInfo(blendedTemplate
                    ? $"fx: dark shader={blendedTemplate.shader?.name} dark=on"
                    : "fx: no distinct alpha-blended shader dark=skipped");
                return blendedTemplate;
            }
        }

        private static void ReportCandidates(Shader[] loaded)
        {
            System.Text.StringBuilder candidates = new System.Text.StringBuilder();
            int shown = 0;
            // At most 12 names keep the warning to one readable line.
            for (int i = 0; i < loaded.Length && shown < 12; i++)
            {
                if (!loaded[i])
                    continue;
                string name = loaded[i].name;
                // The first letter is left off so both capitalisations match under ordinal
                // comparison: "Particles" and "particle" both contain "article".
                if (name.IndexOf("article", System.StringComparison.Ordinal) >= 0
                    || name.IndexOf("prite", System.StringComparison.Ordinal) >= 0
                    || name.IndexOf("nlit", System.StringComparison.Ordinal) >= 0)
                {
                    if (shown > 0)
                        candidates.Append("; ");
                    candidates.Append(name);
                    shown++;
                }
            }
            Plugin.Log?.LogWarning($"fx: expected shaders missing expected={VertexColourShaders.Length} loaded={loaded.Length} candidates=" + (shown > 0 ? candidates.ToString() : "none"));
        }

        private static Material SurfaceTemplate
        {
            get
            {
                if (surfaceTemplateResolved)
                    return surfaceTemplate;
                surfaceTemplateResolved = true;
                GameObject probe = null;
                try
                {
                    // CreatePrimitive also adds a collider; the whole probe is destroyed in
                    // finally.
                    probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Renderer renderer = probe.GetComponent<Renderer>();
                    if (renderer && renderer.sharedMaterial)
                    {
                        // Copy the default primitive material; no bundle asset needed.
                        surfaceTemplate = new Material(renderer.sharedMaterial)
                        {
                            name = "matJujutsuFxSurface",
                            hideFlags = HideFlags.HideAndDontSave
                        };
                    }
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning($"fx: default material failed ex={e}"); }
                finally
                {
                    if (probe)
                        Object.Destroy(probe);
                }
                return surfaceTemplate;
            }
        }

        /// <summary>Attaches effect-owned materials to the transient visual root.</summary>
        internal static void Claim(GameObject owner, Material material)
        {
            if (!owner || !material)
                return;
            // One tracker per owner, added on the first claim.
            JujutsuFxMaterialOwner tracker = owner.GetComponent<JujutsuFxMaterialOwner>();
            if (!tracker)
                tracker = owner.AddComponent<JujutsuFxMaterialOwner>();
            tracker.Claim(material);
        }

        private static bool IsUnlit(Material material)
        {
            if (!material)
                return false;
            // Unlit here means built from one of the two templates. Lit fallbacks from the surface
            // template never match, so SetTint gives them the emission path and
            // ConfigureTransparent gives them the blend setup.
            return (lineTemplate && material.shader == lineTemplate.shader)
                || (blendedTemplate && material.shader == blendedTemplate.shader);
        }

        private static void SetColour(Material material, string property, Color colour)
        {
            // Properties the shader lacks are skipped; the material itself must not be null.
            if (material.HasProperty(property))
                material.SetColor(property, colour);
        }

        private static void Report()
        {
            if (reported)
                return;
            reported = true;
            // Runs once per session because of the reported flag.
            Plugin.Log?.LogInfo(lineTemplate
                ? $"fx: line shader={lineTemplate.shader?.name} vertexColours=on"
                : "fx: no line material fallback=lit fades=off");
        }
    }

    /// <summary>Destroys generated Materials with the transient effect that owns them.</summary>
    internal sealed class JujutsuFxMaterialOwner : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<Material> owned = new System.Collections.Generic.List<Material>();

        internal void Claim(Material material)
        {
            // Contains keeps a material from being destroyed twice.
            if (material && !owned.Contains(material))
                owned.Add(material);
        }

        private void OnDestroy()
        {
            for (int i = 0; i < owned.Count; i++)
                if (owned[i])
                    Destroy(owned[i]);
            owned.Clear();
        }
    }
}
