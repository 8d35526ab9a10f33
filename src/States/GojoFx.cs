/*
 * Builds short-lived mesh effects and returns handles that callers use to place, size, fade and
 * dismiss them: single meshes, three-layer flares with an optional solid sphere, and ring, disc,
 * cone and ribbon geometry. Each GojoFx factory first checks the shared mesh budget, then creates
 * the object, assigns a layer material, schedules its destruction after the lifetime and registers
 * it with the budget. The geometry helpers then fill the handle's mesh. GojoFxKeeper destroys an
 * owned mesh together with its object. The first exception caught by a builder sets a static flag,
 * and from then on the builders return early.
 */
using UnityEngine;
using GojoSatoruMod.Visuals;
using System.Collections.Generic;

namespace GojoSatoruMod.States
{
    // A single mesh effect with its own material.
    internal class GojoShape
    {
        /// <summary>
        /// The drawn object; Shape and Dark schedule its destruction, so every member here tests it
        /// before use.
        /// </summary>
        GameObject item;
        /// <summary>
        /// Handed to the geometry helpers to be rewritten; its destruction is left to the
        /// GojoFxKeeper on the object.
        /// </summary>
        Mesh mesh;
        Material material;
        /// <summary>
        /// Tint and glow are kept so Envelope can reapply them with only alpha changing; Shape
        /// stores the soft-look layer values, Dark stores the raw colour with glow 1.
        /// </summary>
        Color tint;
        float glow;

        internal GojoShape(
            GameObject drawn,
            Mesh owned,
            Material dressed,
            Color layerTint,
            float layerGlow)
        {
            item = drawn;
            mesh = owned;
            material = dressed;
            tint = layerTint;
            glow = layerGlow;
        }

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so this is false for null and also once the
        /// object has been destroyed.
        /// </summary>
        internal bool Alive => item;

        internal Mesh Mesh => mesh;

        /// <summary>
        /// Null once the object is gone, so callers must check it.
        /// </summary>
        internal Transform Transform => item ? item.transform : null;
        
        // Strength of the whole effect, 0 to 1.
        internal void Envelope(float alpha)
        {
            if (!material)
                return;

            JujutsuFxMaterials.SetEnvelope(
                material,
                tint,
                alpha,
                glow);
        }

        internal void Place(Vector3 position)
        {
            if (!item)
                return;

            item.transform.position = position;
        }

        internal void Place(Vector3 position, Quaternion rotation)
        {
            if (!item)
                return;

            item.transform.SetPositionAndRotation(position, rotation);
        }

        // Uniform size.
        internal void Size(float uniform)
        {
            if (!item)
                return;

            // The 0.0001 floor keeps the scale positive even when an animation drives it to zero
            // or below; Size(0) and Size(-2) both give 0.0001 on each axis.
            item.transform.localScale = Vector3.one * Mathf.Max(0.0001f, uniform);
        }

        // ACROSS on the two cross axes; ALONG on the third.
        internal void Size(float across, float along)
        {
            if (!item)
                return;

            // Size(0.5, 3) gives (0.5, 0.5, 3), so the along length lies on local z.
            item.transform.localScale = new Vector3(
                Mathf.Max(0.0001f, across),
                Mathf.Max(0.0001f, across),
                Mathf.Max(0.0001f, along));
        }

        internal void Dismiss()
        {
            // Because of the test, a second Dismiss, or one after the timed destruction, does
            // nothing.
            if (item)
                UnityEngine.Object.Destroy(item);
        }
    }

    // Three layered quads, with an optional solid sphere inside.
    internal sealed class GojoFlare
    {
        /// <summary>
        /// The sphere's scale as a share of the flare size; Set(10, a) scales the sphere to 3.
        /// </summary>
        const float SolidShare = 0.3f;

        /// <summary>
        /// Set reads Spread, materials, tints and glows at each quad index, so each array needs at
        /// least as many entries as quads; Flare builds three. With size 2 the quads scale to 0.84,
        /// 1.64 and 3.1.
        /// </summary>
        static readonly float[] Spread = new float[] { 0.42f, 0.82f, 1.55f };

        /// <summary>
        /// These four arrays run in layer order and share one index.
        /// </summary>
        readonly GameObject[] quads;
        readonly Material[] materials;
        readonly Color[] tints;
        readonly float[] glows;
        /// <summary>
        /// The sphere and both skins stay null when no solid was asked for or its build failed; Set
        /// checks solid first and calls the skins through ?. .
        /// </summary>
        readonly GameObject solid;
        readonly GojoSatoruMod.Visuals.GojoEffectVisual.Skin solidSkin;
        readonly GojoSatoruMod.Visuals.GojoEffectVisual.Skin heartSkin;

        internal GojoFlare(
            GameObject[] built,
            Material[] dressed,
            Color[] layerTints,
            float[] layerGlows,
            GameObject ball = null,
            GojoSatoruMod.Visuals.GojoEffectVisual.Skin ballSkin = null,
            GojoSatoruMod.Visuals.GojoEffectVisual.Skin ballHeart = null)
        {
            quads = built;
            materials = dressed;
            tints = layerTints;
            glows = layerGlows;
            solid = ball;
            solidSkin = ballSkin;
            heartSkin = ballHeart;
        }

        /// <summary>
        /// True while any quad still exists; the sphere is not counted.
        /// </summary>
        internal bool Alive
        {
            get
            {
                for (int i = 0; i < quads.Length; i++)
                    if (quads[i])
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Only position changes; rotation is left as it is.
        /// </summary>
        internal void Place(Vector3 position)
        {
            for (int i = 0; i < quads.Length; i++)
                if (quads[i])
                    quads[i].transform.position = position;

            if (solid)
                solid.transform.position = position;
        }

        // Scales each layer by its spread and fades them all; the solid
        // fades in at twice the rate.
        internal void Set(float size, float alpha)
        {
            for (int i = 0; i < quads.Length; i++)
            {
                if (quads[i])
                    quads[i].transform.localScale = Vector3.one * Mathf.Max(0.0001f, size * Spread[i]);

                if (materials[i])
                    JujutsuFxMaterials.SetEnvelope(materials[i], tints[i], alpha, glows[i]);
            }

            if (solid)
            {
                solid.transform.localScale = Vector3.one * Mathf.Max(0.0001f, size * SolidShare);
                // Alpha is doubled for the sphere: 0.4 gives 0.8, and 0.6 or more clamps to 1.
                solidSkin?.Envelope(Mathf.Clamp01(alpha * 2f));
                heartSkin?.Envelope(Mathf.Clamp01(alpha * 2f));
            }
        }

        internal void Dismiss()
        {
            // Destroys at once, ahead of the destruction Flare scheduled for the end of the
            // lifetime.
            for (int i = 0; i < quads.Length; i++)
                if (quads[i])
                    UnityEngine.Object.Destroy(quads[i]);

            if (solid)
                UnityEngine.Object.Destroy(solid);
        }
    }

    // Destroys the effect object's owned mesh together with the object.
    internal class GojoFxKeeper : MonoBehaviour
    {
        /// <summary>
        /// Set by Own right after AddComponent; OnDestroy runs when the object goes, whether
        /// through the timed destruction or Dismiss.
        /// </summary>
        Mesh mesh;

        internal void Own(Mesh owned)
        {
            mesh = owned;
        }
    
        void OnDestroy()
        {
            // A mesh created at runtime is not freed with the object that shows it, so it is
            // destroyed here.
            if (mesh)
                UnityEngine.Object.Destroy(mesh);
        }
    };

    internal static class GojoFx
    {
        /// <summary>
        /// Passed to the ring builder in inner, middle, outer order: faint at the inner edge, full
        /// in the middle, transparent at the outer edge.
        /// </summary>
        internal static readonly Color RingInner = new Color(1.0f, 1.0f, 1.0f, 0.10f);
        internal static readonly Color RingMiddle = new Color(1.0f, 1.0f, 1.0f, 1.00f);
        internal static readonly Color RingOuter = new Color(1.0f, 1.0f, 1.0f, 0.00f);

        /// <summary>
        /// Cone colours: nearly opaque core, fully transparent rim.
        /// </summary>
        internal static readonly Color ConeCore = new Color(1.0f, 1.0f, 1.0f, 0.90f);
        internal static readonly Color ConeRim = new Color(1.0f, 1.0f, 1.0f, 0.00f);

        /// <summary>
        /// Ring writes these just before calling the mesh builder, and the single static RingLift
        /// delegate reads them. They keep the last call's values, ground field included, until the
        /// next Ring.
        /// </summary>
        static JujutsuGroundField ringGround;
        static float ringReach;
        static float ringCentreY;

        /// <summary>
        /// Height of the floor at this angle relative to the ring's centre; a floor point at y 1.3
        /// with centreY 1.0 gives 0.3. Zero when there is no field.
        /// </summary>
        private static readonly System.Func<float, float> RingLift =
            (float angle) => ringGround == null
                ? 0f
                : ringGround.PointAt(angle, ringReach, 0.06f).y - ringCentreY;

        /// <summary>
        /// Reused by each Ribbon call; points are clamped to 40, giving at most 41 entries, so the
        /// capacity of 48 is never exceeded.
        /// </summary>
        static readonly List<Vector3> ribbonPath = new List<Vector3>(48);
        static float ribbonWidth = 1f;

        /// <summary>
        /// Width times sin(pi times t to the 0.6): zero at both ends and widest where t to the 0.6
        /// is 0.5, about a third of the way along; at t = 0.5 it is about 0.88 of the width.
        /// </summary>
        private static readonly System.Func<float, float> RibbonWidthOf =
            (float t) => ribbonWidth * Mathf.Sin(
                Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.6f));

        /// <summary>
        /// The ribbon's edges are fully transparent over its whole length.
        /// </summary>
        private static readonly System.Func<float, Color> RibbonEdgeOf =
            (float t) => new Color(1.0f, 1.0f, 1.0f, 0f);

        /// <summary>
        /// Spine alpha runs from 1 at the start to 0.7 at the end.
        /// </summary>
        private static readonly System.Func<float, Color> RibbonSpineOf =
            (float t) => new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp01(1f - t * 0.30f));

        // After the first failure every builder returns nothing for the session.
        static bool failureLogged;

        // One log, not one per frame.
        static void Fail(System.Exception exception)
        {
            if (failureLogged)
                return;

            failureLogged = true;
            // Log may be null; then nothing is written, but the flag is still set.
            Plugin.Log?.LogWarning(
                $"fx: shapes failed off=session gameplay=ok ex={exception}");
        }

        // A single mesh in one layer's material that destroys itself after
        // `life`; null when out of budget or after a failure.
        internal static GojoShape Shape(
            string name,
            Vector3 at,
            Quaternion turn,
            Color colour,
            JujutsuFxLayer layer,
            float life,
            Texture2D texture = null)
        {
            // The budget is checked before anything is created, so a refused call allocates
            // nothing.
            if (failureLogged || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1)
                return null;
            try
            {
                GameObject drawn = JujutsuFxMesh.Object(name, out Mesh owned, out MeshRenderer look);
                drawn.transform.SetPositionAndRotation(at, turn);
                Material material = LayerMaterial("mat" + name, colour, layer, texture);
                // The material is still claimed for the object even when the renderer is missing.
                if (look)
                    look.sharedMaterial = material;
                JujutsuFxMaterials.Claim(drawn, material);

                // The keeper destroys the owned mesh along with the object.
                drawn.AddComponent<GojoFxKeeper>().Own(owned);

                // The lifetime floor means a zero or negative life still shows for 0.05 s.
                UnityEngine.Object.Destroy(drawn, Mathf.Max(0.05f, life));
                JujutsuFxBudget.Register(drawn, JujutsuFxBudget.Kind.Mesh);

                // The tint and glow match what LayerMaterial used with the default soft look, so
                // Envelope rebuilds the material's starting colour with only alpha changed.
                return new GojoShape(
                    drawn,
                    owned,
                    material,
                    LayerTint(colour, layer),
                    GojoEffectVisual.LayerGlow(layer, GojoFxLook.Soft));
            }
            catch (System.Exception exception) { Fail(exception); return null; }
        }

        // Like Shape, but in the blended dark material.
        internal static GojoShape Dark(
            string name,
            Vector3 at,
            Quaternion turn,
            Color colour,
            float life,
            Texture2D texture = null)
        {
            // A missing dark material returns null quietly, without setting the failure flag.
            if (failureLogged || !JujutsuFxMaterials.CanDrawDark)
                return null;

            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1)
                return null;
            try
            {
                GameObject drawn = JujutsuFxMesh.Object(name, out Mesh owned, out MeshRenderer look);
                drawn.transform.SetPositionAndRotation(at, turn);
                Material material = JujutsuFxMaterials.CreateBlendedMaterial("mat" + name, colour, texture);
                if (look)
                    look.sharedMaterial = material;
                JujutsuFxMaterials.Claim(drawn, material);
                drawn.AddComponent<GojoFxKeeper>().Own(owned);
                UnityEngine.Object.Destroy(drawn, Mathf.Max(0.05f, life));
                JujutsuFxBudget.Register(drawn, JujutsuFxBudget.Kind.Mesh);

                // Unlike Shape, the handle keeps the raw colour and a glow of 1.
                return new GojoShape(drawn, owned, material, colour, 1f);
            }
            catch (System.Exception exception) { Fail(exception); return null; }
        }

        // Three billboarded, spinning quads, one per layer, each with the
        // radial mask; optionally a solid sphere with a heart inside.
        internal static GojoFlare Flare(
            string name,
            Vector3 at,
            Color colour,
            float life,
            float spin = 70f,
            GojoSatoruMod.Visuals.GojoFxLook look = GojoSatoruMod.Visuals.GojoFxLook.Soft,
            bool solid = false)
        {
            // Three slots are needed up front for the quads; the sphere asks for a fourth later,
            // so a flare can come back without its solid.
            if (failureLogged
                || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 3) < 3)
                return null;

            GameObject[] built = new GameObject[3];
            Material[] dressed = new Material[3];
            Color[] layerTints = new Color[3];
            float[] layerGlows = new float[3];

            try
            {
                for (int i = 0; i < 3; i++)
                {
                    // Relies on the first three layer values being 0, 1 and 2, in order.
                    JujutsuFxLayer layer = (JujutsuFxLayer)i;
                    GameObject quad = JujutsuPrimitives.Quad(name + layer, at, false);
                    MeshRenderer quadLook = quad.GetComponent<MeshRenderer>();
                    JujutsuFxMaterials.PrepareRenderer(quadLook);

                    // The outer layer turns against the other two.
                    quad.AddComponent<JujutsuBillboard>().spin = i == 2 ? -spin * 0.4f : spin * (1f - i * 0.4f);

                    Material material = LayerMaterial("mat" + name + layer, colour, layer, JujutsuFxTextures.Radial, look);
                    if (quadLook)
                        quadLook.sharedMaterial = material;
                    JujutsuFxMaterials.Claim(quad, material);

                    UnityEngine.Object.Destroy(quad, Mathf.Max(0.05f, life));
                    JujutsuFxBudget.Register(quad, JujutsuFxBudget.Kind.Mesh);

                    built[i] = quad;
                    dressed[i] = material;
                    layerTints[i] = GojoEffectVisual.LayerTint(colour, layer, look);
                    layerGlows[i] = GojoEffectVisual.LayerGlow(layer, look);
                }
            }
            catch (System.Exception exception)
            {
                // Quads made before the exception are destroyed, so no half-built flare is left
                // behind.
                for (int i = 0; i < built.Length; i++)
                    if (built[i])
                        UnityEngine.Object.Destroy(built[i]);
                Fail(exception);
                return null;
            }

            // A failed solid leaves the quads standing.
            GameObject skin = null;
            GojoSatoruMod.Visuals.GojoEffectVisual.Skin globe = null;
            GojoSatoruMod.Visuals.GojoEffectVisual.Skin heart = null;

            // The solid needs one more budget slot; without one, the flare is returned with quads
            // only.
            if (solid && JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) >= 1)
            {
                try
                {
                    // The style is fixed at Red; only the colour varies.
                    globe = GojoSatoruMod.Visuals.GojoEffectVisual.BuildSolidSkin(
                        "mat" + name + "Solid",
                        colour,
                        GojoSatoruMod.Visuals.GojoTechniqueStyle.Red);

                    // A null skin means no sphere is created.
                    if (globe != null)
                    {
                        skin = JujutsuPrimitives.Sphere(name + "Solid", at, false);
                        Renderer solidLook = skin.GetComponent<Renderer>();

                        if (solidLook)
                        {
                            JujutsuFxMaterials.PrepareRenderer(solidLook);
                            solidLook.sharedMaterial = globe.Material;
                        }

                        JujutsuFxMaterials.Claim(skin, globe.Material);
                        UnityEngine.Object.Destroy(skin, Mathf.Max(0.05f, life));
                        JujutsuFxBudget.Register(skin, JujutsuFxBudget.Kind.Mesh);

                        if (GojoSatoruMod.Visuals.GojoEffectVisual.BuildHeart(
                            skin.transform,
                            name + "Heart",
                            colour,
                            GojoSatoruMod.Visuals.GojoTechniqueStyle.Red,
                            out heart,
                            false))
                        {
                            // The heart's material is claimed only when BuildHeart reports
                            // success.
                            JujutsuFxMaterials.Claim(skin, heart.Material);
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // A failed solid is torn down and the flag is set, but the quads built above
                    // are still returned.
                    if (skin)
                        UnityEngine.Object.Destroy(skin);
                    skin = null;
                    globe = null;
                    heart = null;
                    Fail(exception);
                }
            }

            return new GojoFlare(built, dressed, layerTints, layerGlows, skin, globe, heart);
        }

        // A layer's tint in the soft look.
        internal static Color LayerTint(Color colour, JujutsuFxLayer layer)
        {
            // Shape uses this to store the tint its material was created with.
            return GojoSatoruMod.Visuals.GojoEffectVisual.LayerTint(
                colour, layer, GojoSatoruMod.Visuals.GojoFxLook.Soft);
        }

        static Material LayerMaterial(string name, Color colour, JujutsuFxLayer layer, Texture2D texture, GojoFxLook look = GojoFxLook.Soft)
        {
            return JujutsuFxMaterials.CreateLineMaterial(
                name,
                GojoSatoruMod.Visuals.GojoEffectVisual.LayerTint(colour, layer, look),
                GojoSatoruMod.Visuals.GojoEffectVisual.LayerGlow(layer, look),
                texture);
        }

        // A band around `reach`; with a ground field, each angle is lifted
        // to the floor relative to centreY.
        internal static void Ring(
            GojoShape shape,
            float reach,
            float band,
            int segments,
            int seed,
            GojoSatoruMod.Visuals.JujutsuGroundField ground = null,
            float centreY = 0f)
        {
            // Needs a live shape that has a mesh to rewrite.
            if (failureLogged || shape == null || !shape.Alive || !shape.Mesh)
                return;

            try
            {
                // Must be set before the builder runs, because RingLift reads these fields for
                // each angle.
                ringGround = ground;
                ringReach = Mathf.Max(0.01f, reach);
                ringCentreY = centreY;

                // Inner radius is reach minus band and outer is reach plus 0.35 of band: reach 10
                // and band 2 give 8 to 10.7. With both at zero, the floors give 0.01 to 0.02.
                GojoSatoruMod.Visuals.JujutsuFxMesh.Ring(
                    shape.Mesh,
                    Mathf.Max(0.01f, reach - band),
                    Mathf.Max(0.02f, reach + band * 0.35f),
                    RingInner,
                    RingMiddle,
                    RingOuter,
                    segments,
                    0.4f,
                    seed,
                    ground != null ? RingLift : null);
            }
            catch (System.Exception exception)
            {
                Fail(exception);
            }
        }

        // A filled disc of radius one; the caller scales it.
        internal static void Disc(GojoShape shape, int seed)
        {
            if (failureLogged || shape == null || !shape.Mesh)
                return;

            try
            {
                // An inner radius of 0.001 fills the centre: opaque there, 0.9 alpha in the
                // middle, transparent at the rim, over 40 segments.
                GojoSatoruMod.Visuals.JujutsuFxMesh.Ring(
                    shape.Mesh, 0.001f, 1f,
                    new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0.9f),
                    new Color(1f, 1f, 1f, 0f), 40, 0.18f, seed, null);
            }
            catch (System.Exception exception)
            {
                Fail(exception);
            }
        }

        // Turns the shape's up axis toward the main camera.
        internal static void FaceCamera(GojoShape shape, Vector3 at)
        {
            if (failureLogged || shape == null || !shape.Alive)
                return;

            Camera camera = Camera.main;
            // Camera.main can be null; the shape then points straight up.
            Vector3 toCamera = camera
                ? camera.transform.position - at
                : Vector3.up;

            // Axis also falls back to up when the camera sits on the point itself.
            shape.Place(at, Quaternion.FromToRotation(Vector3.up, GojoFx.Axis(toCamera, Vector3.up)));
        }

        // A unit cone.
        internal static void Cone(GojoShape shape, int segments, int seed)
        {
            if (failureLogged || shape == null || !shape.Mesh)
                return;

            try
            {
                GojoSatoruMod.Visuals.JujutsuFxMesh.Cone(
                    shape.Mesh, 1f, 1f,
                    ConeCore, ConeRim, segments, 0.26f, seed);
            }
            catch (System.Exception exception)
            {
                Fail(exception);
            }
        }

        // The normalized direction, or the fallback when its length is
        // zero, tiny, huge or NaN.
        internal static Vector3 Axis(Vector3 direction, Vector3 fallback)
        {
            // Compares squared length: 1e-6 is a length of 0.001 and 1e12 is a length of 1e6. The
            // negated comparisons also reject NaN, because any comparison with NaN is false.
            float magnitude = direction.sqrMagnitude;

            if (!(magnitude > 1e-6f) || !(magnitude < 1e12f))
                return fallback;

            return direction.normalized;
        }

        // A ribbon along a sine-bowed path from `from` to `to`, built into
        // the shape's own mesh.
        internal static void Ribbon(
            GojoShape shape,
            Vector3 from,
            Vector3 to,
            float width,
            float bow,
            int points)
        {
            if (failureLogged || shape == null || !shape.Alive || !shape.Mesh)
                return;

            Vector3 offset = to - from;
            float length = offset.magnitude;

            // The negated test also rejects NaN lengths and ends shorter than 0.01.
            if (!(length > 0.01f))
                return;

            try
            {
                Vector3 direction = offset / length;

                // Straight up crosses to zero; fall back to forward.
                Vector3 normal = Vector3.Cross(direction, Vector3.up);
                // The threshold treats directions within about 0.6 degrees of vertical as straight
                // up.
                if (normal.sqrMagnitude < 1e-4f)
                    normal = Vector3.Cross(direction, Vector3.forward);
                normal.Normalize();

                // 3 to 40 segments give 4 to 41 path points.
                points = Mathf.Clamp(points, 3, 40);

                ribbonWidth = Mathf.Max(0.01f, width);
                ribbonPath.Clear();
                // Path points are offsets from `from`; the bow pushes sideways by sin(t pi) times
                // bow, so bow 2 gives 2 at the midpoint and 0 at both ends.
                for (int i = 0; i <= points; i++)
                {
                    float t = i / (float)points;
                    ribbonPath.Add(direction * (length * t)
                        + normal * (Mathf.Sin(t * Mathf.PI) * bow));
                }

                // The path starts at the origin, so the object is moved to `from`.
                shape.Place(from);
                JujutsuFxMesh.Ribbon(
                    shape.Mesh,
                    ribbonPath,
                    Vector3.Cross(direction, normal),
                    RibbonWidthOf,
                    RibbonEdgeOf,
                    RibbonSpineOf);
            }
            catch (System.Exception exception)
            {
                Fail(exception);
            }
        }

        // Samples the floor around a point; null when there is none.
        internal static GojoSatoruMod.Visuals.JujutsuGroundField Ground(
            Vector3 around,
            float radius)
        {
            if (failureLogged)
                return null;

            try
            {
                // The two sample counts grow with radius within 12 to 28 and 2 to 4: radius 4
                // gives 14 and 3, and radius 120 gives 28 and 4.
                radius = Mathf.Clamp(radius, 0.5f, 120f);

                GojoSatoruMod.Visuals.JujutsuGroundField field =
                    GojoSatoruMod.Visuals.JujutsuGroundField.Sample(
                        around,
                        radius,
                        Mathf.Clamp(Mathf.RoundToInt(radius) + 10, 12, 28),
                        Mathf.Clamp(Mathf.RoundToInt(radius * 0.15f) + 2, 2, 4));

                // Returning null when there is no floor lets callers pass the result straight to
                // Ring's ground argument.
                return field.HasFloor
                    ? field
                    : null;
            }
            catch (System.Exception exception)
            {
                Fail(exception);
                return null;
            }
        }

        // Segment count grows with radius.
        internal static int Segments(float radius)
        {
            // Radius 8 gives 42 segments, radius 30 caps at 96, and any radius of zero or less
            // gives 22.
            return Mathf.Clamp(
                Mathf.RoundToInt(radius * 2.5f) + 22, 22, 96);
        }

        // A hash of the position, so the same spot builds the same shape.
        internal static int Seed(Vector3 at)
        {
            // Positions are rounded to centimetres, so points closer than about 0.005 on each axis
            // share a seed; (0.01, 0, 0) gives 73856093. Int multiplication wraps in the default
            // unchecked context.
            return Mathf.RoundToInt(at.x * 100f) * 73856093
                 ^ Mathf.RoundToInt(at.y * 100f) * 19349663
                 ^ Mathf.RoundToInt(at.z * 100f) * 83492791;
        }

        // A reference axis: forward when aiming near-vertically, else world up.
        internal static Vector3 Steady(Vector3 aim)
        {
            // For a unit aim, 0.985 is roughly within ten degrees of vertical, where up would be
            // almost parallel to the aim.
            return Mathf.Abs(aim.y) > 0.985f ? Vector3.forward : Vector3.up;
        }
    }
}
