/*
 * Builds short-lived cut effects as Unity objects. Static factories create a GameObject, attach a
 * RuntimeSlashVisual or RuntimeFlyingSlashVisual and initialise it, returning null if setup
 * throws. Each visual places, turns and scales its own transform every LateUpdate. It asks
 * SukunaCut.Dress to hang up to four mesh strands beneath that transform, and the strands then
 * draw themselves in its local space. JujutsuFxBudget limits how many strands a layered cut gets,
 * and the two ribbon meshes are built on first use and shared by every cut. Cross, flare and spark
 * helpers add extra slashes, a growing quad and a throttled mote burst.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Factory helpers for the slash, held slash, flying slash, cross and flare visuals.
    /// Each helper disables itself after its first failure; gameplay is unaffected.
    /// </summary>
    internal static class SukunaVisuals
    {
        /// <summary>
        /// Its luminance is about 0.040 (0.035×0.299 + 0.040×0.587 + 0.055×0.114), which is below
        /// SukunaCut's 0.12 threshold, so layered cuts in this tint take the dark dressing.
        /// </summary>
        internal static readonly Color DarkSlash = new Color(0.035f, 0.040f, 0.055f, 0.96f);
        /// <summary>
        /// Luminance is about 0.368, above 0.12, so cuts in this tint are dressed as bright.
        /// </summary>
        internal static readonly Color GreySlash = new Color(0.34f, 0.37f, 0.43f, 0.90f);

        /// <summary>
        /// CreateSlash and CreateHeldSlash share this flag. It only stops repeat warnings; later
        /// calls still try to build a visual.
        /// </summary>
        private static bool slashVisualFailureLogged;
        private static bool flyingSlashVisualFailureLogged;
        /// <summary>
        /// Unlike the two flags above, this one also makes Flare return early once it is set.
        /// </summary>
        private static bool flareFailureLogged;

        /// <summary>Time of the last spark burst; bursts are emitted at most once per interval.</summary>
        private static float nextSparksAt = -999f;
        /// <summary>
        /// Because nextSparksAt starts at -999, the first burst always passes the interval test.
        /// After that, a burst needs at least 0.12 seconds since the previous one.
        /// </summary>
        private const float SparkInterval = 0.12f;
        /// <summary>
        /// Sparks are skipped for cuts narrower than 0.18 or shorter than 2.5.
        /// </summary>
        private const float SparkWidth = 0.18f;
        private const float SparkLength = 2.5f;

        /// <summary>
        /// Builds a layered cut that opens, then fades over lifetime seconds. If setup throws, the
        /// half-built object is destroyed and null is returned, so callers must null-check the
        /// result.
        /// </summary>
        internal static RuntimeSlashVisual CreateSlash(Vector3 start, Vector3 end, float width, float lifetime,
            Color color, bool withLight = true)
        {
            // The object is created before the try so the catch can destroy it.
            GameObject gameObject = new GameObject("SukunaDismantleSlash");
            try
            {
                RuntimeSlashVisual visual = gameObject.AddComponent<RuntimeSlashVisual>();
                visual.Initialize(start, end, width, lifetime, color, withLight);
                return visual;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Object.Destroy(gameObject);
                if (!slashVisualFailureLogged)
                {
                    slashVisualFailureLogged = true;
                    Plugin.Log?.LogWarning($"slash visual: disabled after failure gameplay=ok ex={ex}");
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a single unlayered jet with no light and no sparks. It stays fully shown until
        /// Release is called, and fade is the number of seconds its fade takes after that.
        /// </summary>
        internal static RuntimeSlashVisual CreateHeldSlash(Vector3 start, Vector3 end, float width, float fade,
            Color color)
        {
            GameObject gameObject = new GameObject("JujutsuHeldSlash");
            try
            {
                RuntimeSlashVisual visual = gameObject.AddComponent<RuntimeSlashVisual>();
                visual.Initialize(start, end, width, fade, color, withLight: false, layered: false);
                // A hold of float.MaxValue keeps age minus hold negative. Life therefore stays at
                // 0, and the object is never destroyed until Release sets hold back to zero.
                visual.HoldFor(float.MaxValue);
                return visual;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Object.Destroy(gameObject);
                if (!slashVisualFailureLogged)
                {
                    slashVisualFailureLogged = true;
                    Plugin.Log?.LogWarning($"held slash visual: disabled after failure gameplay=ok ex={ex}");
                }
                return null;
            }
        }

        /// <summary>
        /// Has the same failure handling as CreateSlash, but keeps its own warning flag.
        /// </summary>
        internal static RuntimeFlyingSlashVisual CreateFlyingSlash(Vector3 start, Vector3 direction, float speed,
            float lifetime, float length, float width, float rollDegrees, Color color)
        {
            GameObject gameObject = new GameObject("SukunaFlyingSlash");
            try
            {
                RuntimeFlyingSlashVisual visual = gameObject.AddComponent<RuntimeFlyingSlashVisual>();
                visual.Initialize(start, direction, speed, lifetime, length, width, rollDegrees, color);
                return visual;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Object.Destroy(gameObject);
                if (!flyingSlashVisualFailureLogged)
                {
                    flyingSlashVisualFailureLogged = true;
                    Plugin.Log?.LogWarning($"flying slash visual: disabled after failure gameplay=ok ex={ex}");
                }
                return null;
            }
        }

        /// <summary>
        /// With right=(1,0,0) and up=(0,1,0), the vector (1,0.72,0) normalises to about
        /// (0.81,0.58,0). Each arm therefore sits about 36° off right, and the two arms meet at
        /// about 72°. With radius 2, the first cut runs from about (-1.62,-1.17) to (1.62,1.17)
        /// around center.
        /// </summary>
        internal static void CreateCross(Vector3 center, Vector3 right, Vector3 up, float radius, Color color)
        {
            Vector3 firstAxis = (right + up * 0.72f).normalized * radius;
            Vector3 secondAxis = (right - up * 0.72f).normalized * radius;
            // The first arm has width 0.30 and lifetime 0.24 and comes with a light, because
            // withLight defaults to true.
            CreateSlash(center - firstAxis, center + firstAxis, 0.30f, 0.24f, color);
            Flare(center, color, radius * 0.42f, 0.26f, 90f);
            // The second arm is scheduled 0.05 seconds into a 0.30-second sequence, so the cross
            // appears as two quick cuts. center and secondAxis are not reassigned after capture,
            // so the delayed cut uses this call's values.
            JujutsuFxSequence.Run(0.30f).AtSeconds(0.05f,
                () => CreateSlash(center - secondAxis, center + secondAxis, 0.30f, 0.24f, color));
        }

        /// <summary>A throttled spark burst off a slash that is wide and long enough.</summary>
        internal static void CutSparks(Vector3 centre, Vector3 axis, Color colour, float width, float length)
        {
            // All three tests must pass. Time.time minus nextSparksAt is the number of seconds
            // since the last burst.
            if (width < SparkWidth || length < SparkLength || Time.time - nextSparksAt < SparkInterval)
            {
                return;
            }
            // Recording the current time here means several cuts made in the same frame produce
            // only one burst.
            nextSparksAt = Time.time;
            // The spark colour is pushed 60% toward white and made fully opaque.
            Color spark = Color.Lerp(colour, Color.white, 0.6f);
            spark.a = 1f;
            // Example: width 0.2 and length 3 give a size of clamp(0.8, 0.4, 3) = 0.8 and a count
            // of round(3.6)+4 = 8, which lies within the 5–16 clamp.
            JujutsuMotes.Burst(centre, axis, spark, Mathf.Clamp(width * 4f, 0.4f, 3f),
                JujutsuMoteKind.Spark, Mathf.Clamp(Mathf.RoundToInt(length * 1.2f) + 4, 5, 16));
        }

        /// <summary>
        /// A brief flare at a slash's centre: it grows quickly to its full size and its
        /// material envelope is driven over its lifetime.
        /// </summary>
        internal static void Flare(Vector3 position, Color colour, float size, float life, float spin = 70f)
        {
            // Returns early once a flare has failed, or when the mesh budget reports no free slot.
            if (flareFailureLogged || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1)
            {
                return;
            }

            try
            {
                Color hot = Color.Lerp(colour, Color.white, 0.72f);
                hot.a = 1f;
                // The size is floored at 0.05 so the quad never scales to nothing, and the life is
                // kept between 0.05 and 4 seconds.
                float peak = Mathf.Max(0.05f, size);
                float duration = Mathf.Clamp(life, 0.05f, 4f);

                // A null or destroyed result ends the call quietly, without logging or setting the
                // flag.
                GameObject quad = JujutsuPrimitives.Flare("SukunaFlare", position, hot, peak, spin);
                if (!quad)
                {
                    return;
                }

                MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
                Material material = renderer ? renderer.sharedMaterial : null;
                Transform shape = quad.transform;
                // The timed destroy removes the quad even if the sequence outlives it. That is why
                // the per-frame callback checks shape first.
                UnityEngine.Object.Destroy(quad, duration);
                // Registering the quad lets later budget queries count it while it lives.
                JujutsuFxBudget.Register(quad, JujutsuFxBudget.Kind.Mesh);

                // Eases out to its full size, then snaps.
                JujutsuFxSequence.Run(duration).While(t =>
                {
                    if (!shape)
                    {
                        return;
                    }
                    // The input is t×6, clamped, so growth completes once t reaches 1/6. Before
                    // then the size eases up from 42% of peak.
                    float grow = JujutsuEase.OutQuint(Mathf.Clamp01(t * 6f));
                    float fade = JujutsuEase.Snap(t, 0.16f);
                    // The growth factor (0.42 to 1) is multiplied by a Snap-driven factor (0.5 to
                    // 1). For example, peak 1, grow 1 and fade 0.5 give a scale of 0.75. The 1e-4
                    // floor avoids a zero scale.
                    shape.localScale = Vector3.one * Mathf.Max(1e-4f,
                        peak * Mathf.Lerp(0.42f, 1f, grow) * Mathf.Lerp(0.5f, 1f, fade));
                    // The same fade value drives the material envelope, with a glow of 4.4, so
                    // size and brightness move together.
                    JujutsuFxMaterials.SetEnvelope(material, hot, fade, 4.4f);
                });
            }
            catch (System.Exception ex)
            {
                // Setting the flag here means no later flare is attempted.
                flareFailureLogged = true;
                Plugin.Log?.LogWarning($"flare: disabled after failure gameplay=ok ex={ex}");
            }
        }

        /// <summary>
        /// A null or destroyed material, or a shader without the property, is left untouched.
        /// </summary>
        internal static void SetColor(Material material, string property, Color color)
        {
            if (material && material.HasProperty(property))
            {
                material.SetColor(property, color);
            }
        }

        internal static Material CreateSafeMaterial(string name, Color color)
        {
            Material material = JujutsuFxMaterials.CreateSurfaceMaterial(name, color);
            // The emission colour is twice the tint, so channels can exceed 1. It is only set when
            // the shader has _EmColor.
            SetColor(material, "_EmColor", color * 2f);
            return material;
        }

        internal static void ConfigureTransparent(Material material)
        {
            JujutsuFxMaterials.ConfigureTransparent(material);
        }

        /// <summary>Whether the main camera is within the given distance of a position.</summary>
        internal static bool NearCamera(Vector3 position, float within)
        {
            Camera camera = Camera.main;
            if (!camera)
            {
                return false;
            }
            // within is floored at 1, so 0.5 behaves like 1. Squared lengths are compared, so
            // within 10 tests sqrMagnitude < 100.
            float distance = Mathf.Max(1f, within);
            return (camera.transform.position - position).sqrMagnitude < distance * distance;
        }
    }

    /// <summary>
    /// One strand of a cut. Its width eases from WidthFrom to WidthTo over its life and its
    /// alpha follows its fade mode.
    /// </summary>
    internal sealed class SukunaCutStrand
    {
        /// <summary>
        /// A child of the visual's transform. Its local scale is rewritten on every Draw.
        /// </summary>
        internal Transform Item;
        /// <summary>
        /// Created per strand in SukunaCut.Add and destroyed by the owning visual's OnDestroy.
        /// </summary>
        internal Material Material;
        internal Color Tint;
        /// <summary>
        /// Passed to SetEnvelope every frame. SukunaCut.Add forces it to 1 for blended strands.
        /// </summary>
        internal float Glow;
        internal float WidthFrom = 1f;
        internal float WidthTo = 1f;
        /// <summary>
        /// The local Z scale, as a fraction of the holder's length. For example, 0.92 leaves the
        /// strand slightly short at both ends.
        /// </summary>
        internal float Reach = 1f;
        /// <summary>
        /// Chooses the alpha curve in Draw. Any value other than Edge or Wound uses the Snap curve.
        /// </summary>
        internal SukunaCutFade Fade;

        /// <summary>
        /// life is the owning visual's normalised progress from 0 to 1, and envelope is its opening
        /// factor, which scales every strand's alpha.
        /// </summary>
        internal void Draw(float life, float envelope)
        {
            if (Item)
            {
                // For example, with WidthFrom 1 and WidthTo 0.55, the width is 1 at life 0 and
                // 0.55 at life 1. OutCubic makes most of the change happen early.
                float width = Mathf.Lerp(WidthFrom, WidthTo, JujutsuEase.OutCubic(life));
                Item.localScale = new Vector3(Mathf.Max(1e-4f, width), 1f, Reach);
            }
            if (!Material)
            {
                return;
            }

            float alpha;
            switch (Fade)
            {
                case SukunaCutFade.Edge:
                    // Edge strands take one minus an OutCubic-eased Window over life 0 to 0.34.
                    alpha = 1f - JujutsuEase.OutCubic(JujutsuEase.Window(life, 0f, 0.34f));
                    break;
                case SukunaCutFade.Wound:
                    // This is a sine arch: 0 at life 0, 1 at life 0.5 and 0 again at life 1, so
                    // wounds peak halfway through rather than at the open.
                    alpha = Mathf.Sin(Mathf.Clamp01(life) * Mathf.PI);
                    break;
                default:
                    alpha = JujutsuEase.Snap(life, 0.18f);
                    break;
            }
            // Because envelope multiplies alpha, every strand is dimmed while the cut is still
            // opening, whatever its fade mode.
            JujutsuFxMaterials.SetEnvelope(Material, Tint, alpha * envelope, Glow);
        }
    }

    /// <summary>
    /// Creates a cut's strand children, choosing layers from darkness, layering, budget and
    /// dark-drawing support. It also owns the two cached ribbon meshes.
    /// </summary>
    internal static class SukunaCut
    {
        /// <summary>Below this width a cut is thin and asks the budget for fewer strands.</summary>
        private const float ThinWidth = 0.1f;

        /// <summary>Luminance below which a colour is treated as dark.</summary>
        private const float DarkLuminance = 0.12f;

        /// <summary>
        /// 22 segments give 23 path points from z = -0.5 to +0.5, each about 0.045 apart.
        /// </summary>
        private const int Points = 22;

        /// <summary>
        /// Zero at both ends. It peaks where t^0.78 = 0.5, which is t ≈ 0.41, so the widest point
        /// sits a little before the middle.
        /// </summary>
        private static readonly System.Func<float, float> CutWidth =
            t => Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.78f));

        /// <summary>
        /// At t = 0 the width is 0.5, and it reaches full width by t = 0.25. The second factor,
        /// driven by Window(t, 0.72, 1), lowers the tail toward 0.22.
        /// </summary>
        private static readonly System.Func<float, float> JetWidth =
            t => Mathf.Lerp(0.5f, 1f, JujutsuEase.OutCubic(Mathf.Clamp01(t * 4f))) *
                 Mathf.Lerp(1f, 0.22f, JujutsuEase.InQuad(JujutsuEase.Window(t, 0.72f, 1f)));

        // Edges are transparent white, the spine opaque white.
        private static readonly System.Func<float, Color> Edge = t => new Color(1f, 1f, 1f, 0f);
        private static readonly System.Func<float, Color> Spine = t => new Color(1f, 1f, 1f, 1f);

        /// <summary>One pinched ribbon of unit length.</summary>
        internal static Mesh Stroke
        {
            // Unity's bool test on a Mesh treats a destroyed mesh as false, so a lost cache is
            // rebuilt on the next access. Otherwise one mesh is shared by all strands, so no
            // strand may modify or destroy it.
            get { return cut ? cut : cut = Sheet("meshSukunaCut", CutWidth); }
        }

        /// <summary>A ribbon that opens quickly, holds, then narrows toward its end.</summary>
        internal static Mesh Jet
        {
            // Cached and rebuilt the same way as Stroke.
            get { return jet ? jet : jet = Sheet("meshSukunaJet", JetWidth); }
        }

        private static Mesh cut;
        private static Mesh jet;
        /// <summary>
        /// A reused scratch list sized for all 23 points; Sheet clears it before every build.
        /// </summary>
        private static readonly List<Vector3> path = new List<Vector3>(Points + 1);

        /// <summary>A unit-length ribbon along Z, centred, facing up.</summary>
        private static Mesh Sheet(string name, System.Func<float, float> width)
        {
            Mesh mesh = JujutsuFxMesh.Create(name);
            path.Clear();
            for (int point = 0; point <= Points; point++)
            {
                // Point 0 maps to -0.5, point 11 to 0 and point 22 to +0.5. The mesh is therefore
                // one unit long and centred, so the holder's Z scale sets its true length.
                path.Add(new Vector3(0f, 0f, point / (float)Points - 0.5f));
            }

            // The face normal is up. That is local Y, the axis the visuals turn toward the camera.
            JujutsuFxMesh.Ribbon(mesh, path, Vector3.up, width, Edge, Spine);
            return mesh;
        }

        /// <summary>
        /// Dress a strand holder as a cut. The caller has already scaled width and length on
        /// its holder, so every child here is expressed in that holder's local space.
        /// </summary>
        internal static void Dress(Transform parent, List<SukunaCutStrand> into, Color colour, float width,
            bool layered)
        {
            // With no holder or no list, nothing is added and the visual draws no strands.
            if (!parent || into == null)
            {
                return;
            }

            bool dark = IsDark(colour);

            // A thin cut asks the budget for 2 slots instead of 4.
            bool thin = width < ThinWidth;

            // Read once so every strand in this call follows the same choice.
            bool canDarken = JujutsuFxMaterials.CanDrawDark;
            // The unlayered path skips the budget altogether and always adds exactly one Jet
            // strand.
            if (!layered)
            {
                // A single jet strand: blended when the colour is dark and can be drawn dark.
                if (dark && canDarken)
                {
                    // A blended strand gets a glow of 1. Its width stays at 1, with offset 0 and
                    // full reach.
                    Add(parent, into, "BeamGap", Jet, colour, 1f, 1f, 1f, 0f, 1f, SukunaCutFade.Body, blended: true);
                }
                else
                {
                    Color bodyTint = Layer(colour, JujutsuFxLayer.Body, out float bodyGlow);
                    Add(parent, into, "BeamBody", Jet, bodyTint, bodyGlow, 1f, 1f, 0f, 1f,
                        SukunaCutFade.Body, blended: false);
                }
                return;
            }

            // Only draw what the effect budget allows.
            int query = thin ? 2 : 4;
            // allowed is compared against into.Count after each Add. For example, allowed 2 gives
            // a bright cut only its body and core. The wound needs room for a fourth strand, or
            // for a third on the dark path when no gap band is drawn.
            int allowed = JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, query);
            // With no slots, no strands are added; the visual still runs its lifetime and then
            // destroys itself.
            if (allowed <= 0)
            {
                return;
            }

            if (dark)
            {
                DressDark(parent, into, colour, allowed, canDarken);
            }
            else
            {
                DressBright(parent, into, colour, allowed, canDarken);
            }
        }

        /// <summary>
        /// A bright cut: an additive body, a near-white core and a haze, followed by the wound
        /// where dark drawing is available.
        /// </summary>
        private static void DressBright(Transform parent, List<SukunaCutStrand> into, Color colour, int allowed,
            bool canDarken)
        {
            // The body is always added first, even when allowed is 1.
            Color bodyTint = Layer(colour, JujutsuFxLayer.Body, out float bodyGlow);
            // The body narrows from 1 to 0.55 of the cut width over its life.
            Add(parent, into, "CutBody", Stroke, bodyTint, bodyGlow, 1, 0.55f, 0f, 1f, SukunaCutFade.Body,
                blended: false);
            if (into.Count >= allowed)
            {
                return;
            }

            Color coreTint = Layer(colour, JujutsuFxLayer.Core, out float coreGlow);
            // The core runs 0.26 to 0.1 wide, reaches 0.99 of the length and uses the Edge fade.
            Add(parent, into, "CutCore", Stroke, coreTint, coreGlow, 0.26f,
                0.1f, 0f, 0.99f, SukunaCutFade.Edge, blended: false);
            if (into.Count >= allowed)
            {
                return;
            }

            Color hazeTint = Layer(colour, JujutsuFxLayer.Haze, out float hazeGlow);
            // The haze widens from 2.4 to 3.1 and reaches 0.92 of the length.
            Add(parent, into, "CutHaze", Stroke, hazeTint, hazeGlow, 2.4f,
                3.1f, 0f, 0.92f, SukunaCutFade.Body, blended: false);
            if (into.Count >= allowed)
            {
                return;
            }

            // Reached only when allowed is at least 4, since three strands are already present.
            AddWound(parent, into, canDarken);
        }

        /// <summary>
        /// A dark cut: a blended gap band where dark drawing is available, a light rail on
        /// each flank, then the wound.
        /// </summary>
        private static void DressDark(Transform parent, List<SukunaCutStrand> into, Color colour, int allowed,
            bool canDarken)
        {
            if (canDarken)
            {
                // The gap keeps the colour but drops to 45% alpha, and it narrows from 1 to 0.62.
                Color gap = colour;
                gap.a = colour.a * 0.45f;
                Add(parent, into, "CutGap", Stroke, gap, 1f, 1f, 0.62f, 0f, 1f, SukunaCutFade.Body, blended: true);
                if (into.Count >= allowed)
                {
                    return;
                }
            }

            // Example: DarkSlash gives a rail of about (0.92, 0.92, 0.92, 1).
            Color rail = Color.Lerp(colour, Color.white, 0.92f);
            rail.a = 1f;

            Color railNear = Layer(rail, JujutsuFxLayer.Core, out float railNearGlow);
            // The offset of +0.46 is in holder space, where X is scaled by the cut width, so this
            // rail sits 0.46 widths to one side of the centre line.
            Add(parent, into, "CutRailNear", Stroke, railNear, railNearGlow, 0.20f, 0.08f, 0.46f, 0.98f,
                SukunaCutFade.Edge, blended: false);
            if (into.Count >= allowed)
            {
                return;
            }

            Color railFar = Layer(rail, JujutsuFxLayer.Body, out float railFarGlow);
            // The far rail mirrors the near one at -0.46. It is slightly narrower and shorter, and
            // it uses Body glow instead of Core glow.
            Add(parent, into, "CutRailFar", Stroke, railFar, railFarGlow, 0.16f, 0.06f, -0.46f, 0.94f,
                SukunaCutFade.Edge, blended: false);
            if (into.Count >= allowed)
            {
                return;
            }

            AddWound(parent, into, canDarken);
        }

        /// <summary>A blended dark red strand, drawn only where dark drawing is available.</summary>
        private static void AddWound(Transform parent, List<SukunaCutStrand> into, bool canDarken)
        {
            // Without dark drawing, the wound is simply left out.
            if (!canDarken)
            {
                return;
            }

            // The wound is 30% alpha, widens from 1.5 to 2.2, reaches 0.88 and follows the
            // sine-arch Wound fade.
            Add(parent, into, "CutWound", Stroke, new Color(0.55f, 0.03f, 0.05f, 0.3f), 1, 1.5f, 2.2f, 0f, 0.88f,
                SukunaCutFade.Wound, blended: true);
        }

        /// <summary>
        /// The colour and glow of one layer: the core is lifted toward white, the haze is
        /// slightly darkened and more transparent, the body keeps the colour.
        /// </summary>
        private static Color Layer(Color colour, JujutsuFxLayer layer, out float glow)
        {
            // The glow level comes from JujutsuFxMaterials for each layer. Body keeps the input
            // colour unchanged.
            glow = JujutsuFxMaterials.GlowFor(layer);
            Color result = colour;
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    // Example: (1,0,0,1) becomes (1, 0.78, 0.78, 1).
                    result = Color.Lerp(colour, Color.white, 0.78f);
                    result.a = colour.a;
                    break;
                case JujutsuFxLayer.Haze:
                    // Example: (1,0,0,1) becomes (0.85, 0, 0, 0.45).
                    result = Color.Lerp(colour, Color.black, 0.15f);
                    result.a = colour.a * 0.45f;
                    break;
            }
            return result;
        }

        /// <summary>True when the colour's perceptual luminance is below DarkLuminance.</summary>
        internal static bool IsDark(Color colour)
        {
            // Uses the Rec. 601 luma weights and ignores alpha.
            float luminance = colour.r * 0.299f + colour.g * 0.587f + colour.b * 0.114f;
            return luminance < DarkLuminance;
        }

        /// <param name="blended">
        /// Draw with an alpha-blended material instead of an additive line material; a blended
        /// strand always uses a glow of 1.
        /// </param>
        private static void Add(Transform parent, List<SukunaCutStrand> into, string name, Mesh mesh, Color tint,
            float glow, float widthFrom, float widthTo, float offset, float reach, SukunaCutFade fade, bool blended)
        {
            if (blended)
            {
                glow = 1;
            }

            GameObject board = new GameObject("SukunaCut" + name);
            // worldPositionStays is false, so the position and scale set below are in holder
            // space.
            board.transform.SetParent(parent, false);
            // X is the cut's width axis, so the offset moves the strand sideways across the cut.
            board.transform.localPosition = new Vector3(offset, 0f, 0f);
            // This scale lasts only until the first SukunaCutStrand.Draw overwrites it.
            board.transform.localScale = new Vector3(widthFrom, 1f, reach);

            board.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = board.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            // Each strand gets a fresh material, which the owning visual destroys. The mesh is
            // shared and is not destroyed.
            Material material = blended
                ? JujutsuFxMaterials.CreateBlendedMaterial("mat" + name, tint, JujutsuFxTextures.Streak)
                : JujutsuFxMaterials.CreateLineMaterial("mat" + name, tint, glow, JujutsuFxTextures.Streak);
            renderer.sharedMaterial = material;

            // Registering the strand lets later Available calls see that this slot is taken.
            JujutsuFxBudget.Register(board, JujutsuFxBudget.Kind.Mesh);
            into.Add(new SukunaCutStrand
            {
                Item = board.transform,
                Material = material,
                Tint = tint,
                Glow = glow,
                WidthFrom = widthFrom,
                WidthTo = widthTo,
                Reach = reach,
                Fade = fade
            });
        }
    }

    /// <summary>
    /// A cut between two points that opens quickly, can be held, and then fades out.
    /// </summary>
    internal sealed class RuntimeSlashVisual : MonoBehaviour
    {
        /// <summary>
        /// The length grows from 34% to full over 0.085 seconds. The strand envelope finishes in
        /// 60% of that time.
        /// </summary>
        private const float OpenSeconds = 0.085f;

        private Vector3 centre;
        private Vector3 axis = Vector3.forward;
        private Color color;
        private readonly List<SukunaCutStrand> strands = new List<SukunaCutStrand>(4);
        private float length = 1f;
        /// <summary>
        /// Floored at 0.03. It also sets the spark and budget decisions made at Initialize.
        /// </summary>
        private float initialWidth;
        /// <summary>
        /// Multiplies only the drawn X scale; the strand layout chosen at Initialize does not
        /// change.
        /// </summary>
        private float widthScale = 1f;
        private float lifetime;
        /// <summary>
        /// The number of seconds the fade waits. float.MaxValue means the fade waits until Release.
        /// </summary>
        private float hold;
        private float age;
        /// <summary>
        /// Time since creation. Release does not reset it, so a released cut does not open again.
        /// </summary>
        private float opening;

        internal void SetWidthScale(float scale)
        {
            // Floored at 0.05 so the cut never collapses to zero width.
            widthScale = Mathf.Max(0.05f, scale);
        }

        /// <summary>
        /// Moves the cut. The new centre takes effect at once, and the rotation and length are
        /// updated in the next LateUpdate.
        /// </summary>
        internal void SetEnds(Vector3 start, Vector3 end)
        {
            Place(start, end);
        }

        internal void HoldFor(float seconds)
        {
            hold = Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Zeroing age restarts life from 0, so the full fade plays from this moment.
        /// </summary>
        internal void Release()
        {
            hold = 0f;
            age = 0f;
        }

        /// <summary>
        /// Must run once, right after AddComponent. Place sets the centre, axis and length before
        /// Dress, the sparks and the light use them, and Draw shapes the holder before the first
        /// frame.
        /// </summary>
        internal void Initialize(Vector3 start, Vector3 end, float width, float duration, Color tint,
            bool withLight = true, bool layered = true)
        {
            color = tint;
            initialWidth = Mathf.Max(0.03f, width);
            lifetime = Mathf.Max(0.05f, duration);
            Place(start, end);
            SukunaCut.Dress(transform, strands, tint, initialWidth, layered);
            // Drawing here gives the first rendered frame the correct rotation and the opening
            // scale.
            Draw();

            // Only layered cuts throw sparks.
            if (layered)
            {
                // Uses the unscaled initial width and length against the spark thresholds.
                SukunaVisuals.CutSparks(centre, axis, tint, initialWidth, length);
            }

            if (!withLight)
            {
                return;
            }
            // Example: length 20 gives a range of 6. Lengths under 10 give a range of 3, and the
            // range caps at 16 from a length of about 53.3.
            JujutsuFxLights.TryAddMinor(gameObject, color,
                intensity: 2.2f, range: Mathf.Min(16f, Mathf.Max(3f, length * 0.3f)), effectRadius: length);
        }

        private void Place(Vector3 start, Vector3 end)
        {
            // A zero-length segment keeps the previous axis (forward at first), and its length is
            // floored at 0.05.
            Vector3 delta = end - start;
            float measured = delta.magnitude;
            length = Mathf.Max(0.05f, measured);
            centre = (start + end) * 0.5f;
            if (measured > 0.0001f)
            {
                axis = delta / measured;
            }
            transform.position = centre;
        }

        private void Draw()
        {
            Camera camera = Camera.main;
            // LookRotation points local Z along the axis and local Y toward the camera, projected
            // off the axis, so the ribbon's face turns to the viewer.
            Vector3 toCamera = Vector3.ProjectOnPlane(camera
                ? camera.transform.position - centre : Vector3.up, axis);
            // If the camera lies on the cut's line, up is used instead, and right if the axis is
            // vertical.
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                toCamera = Vector3.ProjectOnPlane(Vector3.up, axis);
            }
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                toCamera = Vector3.ProjectOnPlane(Vector3.right, axis);
            }
            transform.rotation = Quaternion.LookRotation(axis, toCamera.normalized);

            // Example: after 0.0425 seconds, opening01 is 0.5. OutExpo then maps it into the
            // 0.34–1 length factor.
            float opening01 = Mathf.Clamp01(opening / OpenSeconds);
            float opened = Mathf.Lerp(0.34f, 1f, JujutsuEase.OutExpo(opening01));
            transform.localScale = new Vector3(
                Mathf.Max(0.0005f, initialWidth * widthScale), 1f, Mathf.Max(0.01f, length * opened));
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            opening += dt;
            // Example: with lifetime 0.24 and hold 0, life is 0.5 at age 0.12. With hold 1, life
            // stays at 0 until age 1.
            float life = Mathf.Clamp01(Mathf.Max(0f, age - hold) / lifetime);
            // Completes after 0.051 seconds (0.085 × 0.6).
            float openEnvelope = JujutsuEase.OutQuint(Mathf.Clamp01(opening / (OpenSeconds * 0.6f)));
            Draw();

            for (int strand = 0; strand < strands.Count; strand++)
            {
                strands[strand].Draw(life, openEnvelope);
            }

            // Both tests are needed. While a float.MaxValue hold is in place, age never passes
            // hold.
            if (life >= 1f && age > hold)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Frees each strand's own material. The child objects go with this GameObject, and the
        /// shared meshes are left alone.
        /// </summary>
        private void OnDestroy()
        {
            for (int index = 0; index < strands.Count; index++)
            {
                if (strands[index].Material)
                {
                    Destroy(strands[index].Material);
                }
            }
            strands.Clear();
        }
    }

    /// <summary>
    /// A cut that travels along a direction, rolled about it, thinning and lengthening over
    /// its life while facing the main camera.
    /// </summary>
    internal sealed class RuntimeFlyingSlashVisual : MonoBehaviour
    {
        /// <summary>
        /// The strand envelope reaches full over 0.07 seconds.
        /// </summary>
        private const float OpenSeconds = 0.070f;

        private Vector3 center;
        private Vector3 direction;
        /// <summary>
        /// The direction of the cut's length, perpendicular to its travel.
        /// </summary>
        private Vector3 slashAxis;
        private Color color;
        private readonly List<SukunaCutStrand> strands = new List<SukunaCutStrand>(4);
        private float speed;
        private float lifetime;
        private float halfLength;
        private float initialWidth;
        private float age;

        internal void Initialize(Vector3 start, Vector3 travelDirection, float travelSpeed, float duration,
            float length, float width, float rollDegrees, Color tint)
        {
            center = start;
            // A zero travel direction falls back to forward.
            direction = travelDirection.sqrMagnitude > 0.001f ? travelDirection.normalized : Vector3.forward;
            // Speed is floored at 1.
            speed = Mathf.Max(1f, travelSpeed);
            lifetime = Mathf.Max(0.05f, duration);
            // halfLength is floored at 0.25, so the cut is at least 0.5 long.
            halfLength = Mathf.Max(0.25f, length * 0.5f);
            initialWidth = Mathf.Max(0.03f, width);
            color = tint;

            Vector3 worldUp = Vector3.up;
            // This gives a horizontal perpendicular. For vertical travel the cross product is near
            // zero, so right is used instead.
            Vector3 right = Vector3.Cross(worldUp, direction);
            if (right.sqrMagnitude < 0.001f)
            {
                right = Vector3.right;
            }
            right.Normalize();
            Vector3 up = Vector3.Cross(direction, right).normalized;
            float radians = rollDegrees * Mathf.Deg2Rad;
            // The roll turns the axis from right toward up: 0° gives a horizontal cut, 90° a
            // vertical one and 45° a diagonal.
            slashAxis = (right * Mathf.Cos(radians) + up * Mathf.Sin(radians)).normalized;

            // Always layered, so the budget limits its strands.
            SukunaCut.Dress(transform, strands, tint, initialWidth, layered: true);
            Draw(0f);

            // Sparks are thrown at the starting point using the full length.
            SukunaVisuals.CutSparks(center, slashAxis, tint, initialWidth, halfLength * 2f);

            // Example: halfLength 2 gives a range of 3, and the range caps at 18 from halfLength
            // 18.
            JujutsuFxLights.TryAddMinor(gameObject, color, intensity: 2.4f,
                range: Mathf.Min(18f, Mathf.Max(3f, halfLength)), effectRadius: halfLength * 2f);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            center += direction * speed * dt;
            // There is no hold here, so the cut is destroyed exactly when age reaches lifetime.
            float life = Mathf.Clamp01(age / lifetime);
            // Uses age directly rather than a separate opening timer.
            float openEnvelope = JujutsuEase.OutQuint(Mathf.Clamp01(age / OpenSeconds));
            Draw(life);

            for (int strand = 0; strand < strands.Count; strand++)
            {
                strands[strand].Draw(life, openEnvelope);
            }

            if (life >= 1f)
            {
                Destroy(gameObject);
            }
        }

        private void Draw(float normalized)
        {
            Camera camera = Camera.main;
            // Falls back first to the travel direction, then to up.
            Vector3 toCamera = Vector3.ProjectOnPlane(camera
                ? camera.transform.position - center : Vector3.up, slashAxis);
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                toCamera = Vector3.ProjectOnPlane(direction, slashAxis);
            }
            if (toCamera.sqrMagnitude < 0.000001f)
            {
                toCamera = Vector3.ProjectOnPlane(Vector3.up, slashAxis);
            }

            transform.position = center;
            transform.rotation = Quaternion.LookRotation(slashAxis, toCamera.normalized);
            // Example: length 4 and width 0.3 give a scale of (0.3, 1, 2.8) at the start and
            // (0.036, 1, 5) at the end.
            transform.localScale = new Vector3(
                Mathf.Max(0.0005f, initialWidth * Mathf.Lerp(1f, 0.12f, JujutsuEase.OutCubic(normalized))),
                1f, halfLength * 2f * Mathf.Lerp(0.7f, 1.25f, JujutsuEase.OutExpo(normalized)));
        }

        /// <summary>
        /// Same cleanup as RuntimeSlashVisual: each strand's own material is freed, and the shared
        /// meshes are kept.
        /// </summary>
        private void OnDestroy()
        {
            for (int index = 0; index < strands.Count; index++)
            {
                if (strands[index].Material)
                {
                    Destroy(strands[index].Material);
                }
            }
            strands.Clear();
        }
    }
}
