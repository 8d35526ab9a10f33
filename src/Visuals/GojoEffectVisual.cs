/*
 * A MonoBehaviour base for effect visuals that builds child line renderers, billboarded quads and
 * mesh objects under its own transform, and frees the materials and meshes it tracks when it is
 * destroyed. Static helpers turn a colour, a layer and a look into a tint and a glow, and wrap
 * each resulting material in a Skin so its envelope can be reapplied later. Orb solid, rim and
 * heart skins take their numbers from a per-style Ball set and get fixed render queues so they
 * sort in a set order. The static Build methods do not claim what they create; the protected Make
 * wrappers claim materials and track meshes so OnDestroy releases them. Phase is read from age and
 * duration, which this class never sets.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Shared base for Gojo visuals: the materials and meshes an instance creates are tracked here and
    /// destroyed together with it.
    /// </summary>
    internal abstract class GojoEffectVisual : MonoBehaviour
    {
        /// <summary>
        /// Distance at which WeightFor reaches its full weight of 1.
        /// </summary>
        private const float DetonationMetres = 30f;

        /// <summary>
        /// Fixed render queues: within this class, dark tongue (3005) draws before solid (3010),
        /// heart (3015), rim (3020) and bolt (3025), so each later one draws over the earlier ones.
        /// </summary>
        private const int SolidQueue = 3010;
        private const int HeartQueue = 3015;
        private const int RimQueue = 3020;
        internal const int BoltQueue = 3025;
        internal const int DarkTongueQueue = 3005;

        private const float HaloGlow = 3f;

        /// <summary>
        /// Phase divides age by this value; with zero duration and a positive age the quotient is
        /// infinite and Phase clamps to 1.
        /// </summary>
        protected float duration;
        protected float age;
        /// <summary>
        /// Materials in this list are destroyed in OnDestroy; subclasses add to it through Claim.
        /// </summary>
        protected readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// Example: age 0.5 with duration 2 gives 0.25; an age past the duration stays at 1.
        /// </summary>
        protected float Phase { get { return Mathf.Clamp01(age / duration); } }

        /// <summary>
        /// The per-layer tables below are indexed by (int)layer, so each needs one entry for every
        /// layer value in enum order.
        /// </summary>
        protected static readonly JujutsuFxLayer[] Layers = { JujutsuFxLayer.Core, JujutsuFxLayer.Body,
            JujutsuFxLayer.Haze };

        protected LineRenderer MakeLine(string lineName, Material material, int points, float width)
        {
            // The child keeps local-space points, so the line follows this visual's transform; the
            // material is not claimed here.
            GameObject line = new GameObject(lineName);
            line.transform.SetParent(transform, false);
            LineRenderer renderer = line.AddComponent<LineRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            renderer.useWorldSpace = false;
            renderer.positionCount = points;
            renderer.numCornerVertices = 2;
            renderer.numCapVertices = 2;
            renderer.widthMultiplier = width;
            renderer.material = material;
            return renderer;
        }

        /// <summary>
        /// Null or destroyed materials are skipped, and the argument is returned unchanged so a
        /// call can be wrapped around a factory call.
        /// </summary>
        protected Material Claim(Material material)
        {
            if (material) materials.Add(material);
            return material;
        }

        /// <summary>
        /// Destroying the object runs OnDestroy, which releases the tracked materials and meshes.
        /// </summary>
        protected void Finish()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// An override that skips base.OnDestroy leaves these materials and meshes undestroyed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            for (int i = 0; i < materials.Count; i++)
                if (materials[i]) Destroy(materials[i]);
            materials.Clear();

            for (int i = 0; i < meshes.Count; i++)
                if (meshes[i]) Destroy(meshes[i]);
            meshes.Clear();
        }

        // Per-layer glow and deepening power of the orb look, indexed by layer.
        private static readonly float[] OrbGlows = { 1.3f, 0.9f, 0.35f };
        /// <summary>
        /// Used as Deepen exponents: a higher value darkens and saturates more, e.g. a 0.5 channel
        /// raised to 3 gives 0.125.
        /// </summary>
        private static readonly float[] OrbPurity = { 3f, 2f, 1.3f };

        /// <summary>
        /// Share of white mixed into a Soft look's core tint.
        /// </summary>
        internal const float CoreWhiten = 0.35f;
        internal const float CoreGlow = 2f;

        private static readonly float[] PaleGlows = { 0.55f, 1f, 0.4f };

        private const float PaleWhiten = 0.45f;

        private static readonly Color PurpleEdge = new Color(0.2f, 0.25f, 1f, 1f);

        /// <summary>
        /// Alpha is ignored; a colour within 0.02 per channel of any of the seven palette colours
        /// gets Soft, any other colour gets Family.
        /// </summary>
        internal static GojoFxLook LookFor(Color colour)
        {
            bool canon = false;
            if (Near(colour, GojoAssets.Red)) canon = true;
            if (Near(colour, GojoAssets.Blue)) canon = true;
            if (Near(colour, GojoAssets.Purple)) canon = true;
            if (Near(colour, GojoAssets.Infinity)) canon = true;
            if (Near(colour, GojoAssets.DomainGlow)) canon = true;
            if (Near(colour, GojoAssets.DomainVoid)) canon = true;
            if (Near(colour, GojoAssets.DomainStar)) canon = true;
            return canon ? GojoFxLook.Soft : GojoFxLook.Family;
        }

        /// <summary>
        /// Strict comparison, so a difference of exactly 0.02 counts as not near.
        /// </summary>
        private static bool Near(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.02f
                && Mathf.Abs(a.g - b.g) < 0.02f
                && Mathf.Abs(a.b - b.b) < 0.02f;
        }

        internal static GojoFxLook HeldLook(GojoTechniqueStyle style)
        {
            // Every style other than Blue gets the full Orb look.
            return style == GojoTechniqueStyle.Blue ? GojoFxLook.OrbPale : GojoFxLook.Orb;
        }

        internal static bool IsSolid(GojoTechniqueStyle style, GojoFxLook look)
        {
            // True only for an orb look combined with one of the three styles Red, Blue or Purple.
            if (look != GojoFxLook.Orb && look != GojoFxLook.OrbPale) return false;
            return style == GojoTechniqueStyle.Red || style == GojoTechniqueStyle.Blue
                || style == GojoTechniqueStyle.Purple;
        }

        /// <summary>
        /// Each channel is clamped to 0..1 and raised to the power; alpha is kept as is. Example:
        /// (1, 0.5, 0.2) with power 2 gives (1, 0.25, 0.04).
        /// </summary>
        internal static Color Deepen(Color colour, float power)
        {
            return new Color(
                Mathf.Pow(Mathf.Clamp01(colour.r), power),
                Mathf.Pow(Mathf.Clamp01(colour.g), power),
                Mathf.Pow(Mathf.Clamp01(colour.b), power), colour.a);
        }

        /// <summary>
        /// Deepening by look comes first, then the layer adjusts it. Example: Soft red (1, 0, 0) on
        /// Core lerps 35% towards white to (1, 0.35, 0.35); Orb on Core keeps the deepened colour;
        /// any look on Haze darkens by 15% and drops alpha to 45%.
        /// </summary>
        internal static Color LayerTint(Color colour, JujutsuFxLayer layer, GojoFxLook look = GojoFxLook.Soft)
        {
            Color tint = colour;

            switch (look)
            {
                case GojoFxLook.Orb:
                    tint = Deepen(colour, OrbPurity[(int)layer]);
                    break;
                case GojoFxLook.OrbPale:
                    // OrbPale deepens only the Body layer, using the Haze-slot exponent.
                    if (layer == JujutsuFxLayer.Body) tint = Deepen(colour, OrbPurity[2]);
                    break;
            }

            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    if (look != GojoFxLook.Orb)
                    {
                        // Whitening starts from the input colour, not the deepened tint; Family
                        // whitens most at 0.78.
                        tint = Color.Lerp(colour, Color.white,
                            look == GojoFxLook.OrbPale ? PaleWhiten
                                : look == GojoFxLook.Family ? 0.78f : CoreWhiten);
                    }
                    // Lerp also blends alpha towards white's 1, so the input alpha is restored.
                    tint.a = colour.a;
                    break;
                case JujutsuFxLayer.Haze:
                    tint = Color.Lerp(tint, Color.black, 0.15f);
                    tint.a = colour.a * 0.45f;
                    break;
            }

            return tint;
        }

        /// <summary>
        /// Orb and OrbPale read their own tables; Family uses the shared per-layer glow; Soft
        /// matches Family except the Core layer, which is fixed at CoreGlow.
        /// </summary>
        internal static float LayerGlow(JujutsuFxLayer layer, GojoFxLook look = GojoFxLook.Soft)
        {
            switch (look)
            {
                case GojoFxLook.Orb: return OrbGlows[(int)layer];
                case GojoFxLook.OrbPale: return PaleGlows[(int)layer];
            }
            if (look == GojoFxLook.Family) return JujutsuFxMaterials.GlowFor(layer);
            return layer == JujutsuFxLayer.Core ? CoreGlow : JujutsuFxMaterials.GlowFor(layer);
        }

        // A material together with the tint and glow it was built with.
        internal sealed class Skin
        {
            internal readonly Material Material;
            internal readonly Color Tint;
            internal readonly float Glow;

            internal Skin(Material material, Color tint, float glow)
            {
                Material = material;
                Tint = tint;
                Glow = glow;
            }

            internal void Envelope(float alpha)
            {
                if (!Material) return;
                JujutsuFxMaterials.SetEnvelope(Material, Tint, alpha, Glow);
            }
        }

        internal static Skin BuildSkin(string skinName, Color colour, JujutsuFxLayer layer,
            Texture2D texture)
        {
            // Defaults to the Soft look; the material is not claimed.
            return BuildSkin(skinName, colour, layer, texture, GojoFxLook.Soft);
        }

        internal static Skin BuildSkin(string skinName, Color colour, JujutsuFxLayer layer,
            Texture2D texture, GojoFxLook look)
        {
            Color tint = LayerTint(colour, layer, look);
            float glow = LayerGlow(layer, look);
            // The Skin is built even if material creation fails, so callers check skin.Material.
            return new Skin(JujutsuFxMaterials.CreateLineMaterial(skinName, tint, glow, texture), tint, glow);
        }

        /// <summary>
        /// Returns null when dark drawing is unavailable or the material cannot be made. Example
        /// for Red: purity 3 and shade 0.08 give a multiplier of 0.04, so colour (1, 0.5, 0)
        /// becomes tint (1, 0.125, 0) and dark (0.04, 0.005, 0) at alpha 0.55.
        /// </summary>
        internal static Skin BuildSolidSkin(string skinName, Color colour,
            GojoTechniqueStyle style = GojoTechniqueStyle.Red)
        {
            if (!JujutsuFxMaterials.CanDrawDark) return null;

            Ball ball = BallFor(style);
            Color tint = Deepen(colour, ball.Purity);

            float multiplier = ball.Shade * 0.5f;
            Color dark = new Color(tint.r * multiplier, tint.g * multiplier, tint.b * multiplier, 0.55f);
            Material material = JujutsuFxMaterials.CreateBlendedMaterial(skinName, dark, null);
            if (!material) return null;

            material.renderQueue = SolidQueue;

            return new Skin(material, dark, 1f);
        }

        internal static float SolidOpacity(float width)
        {
            // Widths of 2 or less give 1, widths of 7 or more give 0.6, and width 4.5 gives 0.8.
            return Mathf.Lerp(1f, 0.6f, Mathf.InverseLerp(2f, 7f, width));
        }

        // The rim whitens the colour; Purple leans towards its own blue edge instead of white.
        internal static Skin BuildRimSkin(string skinName, Color colour,
            GojoTechniqueStyle style = GojoTechniqueStyle.Red)
        {
            Ball ball = BallFor(style);
            Color tint = Color.Lerp(colour,
                style == GojoTechniqueStyle.Purple ? PurpleEdge : Color.white, ball.RimWhiten);
            // Forced opaque regardless of the input alpha.
            tint.a = 1f;

            // Unlike BuildSkin, this uses no texture and returns null when the material fails.
            Material material = JujutsuFxMaterials.CreateLineMaterial(skinName, tint, ball.RimGlow, null);
            if (!material) return null;

            material.renderQueue = RimQueue;

            return new Skin(material, tint, ball.RimGlow);
        }

        private static Ball BallFor(GojoTechniqueStyle style)
        {
            // Each call returns a new value; every style other than Blue and Purple, Red included,
            // gets the last set, which is the only one whose heart fills and deepens.
            switch (style)
            {
                case GojoTechniqueStyle.Blue:
                    return new Ball(2f, 0.7f, 0.35f, 0.4f, 0.8f, 0.8f, 0.9f, false);
                case GojoTechniqueStyle.Purple:
                    return new Ball(1.6f, 0.85f, 0.6f, 0.7f, 0.75f, 1.1f, 0.8f, false);
                default:
                    return new Ball(3f, 0.08f, 0.55f, 0.55f, -2f, 0.4f, 1f, true);
            }
        }

        /// <summary>
        /// Purity and Shade shape the solid skin, the Rim fields the rim skin, and the Heart fields
        /// the heart quad's colour, glow, scale and texture.
        /// </summary>
        private readonly struct Ball
        {
            internal readonly float Purity;
            internal readonly float Shade;
            internal readonly float RimWhiten;
            internal readonly float RimGlow;
            internal readonly float HeartWhiten;
            internal readonly float HeartGlow;
            internal readonly float HeartSpread;
            internal readonly bool HeartFills;

            // A negative HeartWhiten deepens the colour rather than lightening it towards white.
            internal Ball(float purity, float shade, float rimWhiten, float rimGlow,
                float heartWhiten, float heartGlow, float heartSpread, bool heartFills)
            {
                Purity = purity;
                Shade = shade;
                RimWhiten = rimWhiten;
                RimGlow = rimGlow;
                HeartWhiten = heartWhiten;
                HeartGlow = heartGlow;
                HeartSpread = heartSpread;
                HeartFills = heartFills;
            }
        }

        internal static float WeightFor(float metres)
        {
            // Metres of 1 or less, and NaN, give 0; above that the weight grows with the log, e.g.
            // about 5.48 m gives 0.5 and 30 m or more gives 1.
            if (!(metres > 1f)) return 0f;
            return Mathf.Clamp01(Mathf.Log(metres) / Mathf.Log(DetonationMetres));
        }

        internal static float ScreenShare(Vector3 point, float reach)
        {
            // Without a main camera there is no share.
            Camera lens = Camera.main;
            if (!lens) return 0f;

            float distance = (lens.transform.position - point).magnitude;
            // Gives 1 at the camera and falls to 0 at reach, eased by InQuad; reach is floored at
            // 1 to avoid dividing by a small or zero value.
            return 1f - JujutsuEase.InQuad(Mathf.Clamp01(distance / Mathf.Max(1f, reach)));
        }

        // The nearest body to the point, or null.
        internal static CharacterBody NearestBody(Vector3 point, float reach)
        {
            var bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return null;

            CharacterBody nearest = null;
            // Squared distances avoid square roots; because the test is strict, a body exactly at
            // reach is excluded, and on ties the earlier body in the list wins.
            float best = reach * reach;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (!body) continue;
                float distance = (body.corePosition - point).sqrMagnitude;
                if (distance < best) { best = distance; nearest = body; }
            }
            return nearest;
        }

        // The material is claimed, so it is destroyed with this visual.
        protected Skin MakeSkin(string skinName, Color colour, JujutsuFxLayer layer,
            Texture2D texture)
        {
            // Uses the instance look field, so a subclass sets look before calling.
            Skin skin = BuildSkin(skinName, colour, layer, texture, look);
            Claim(skin.Material);
            return skin;
        }

        /// <summary>
        /// Read by MakeSkin and MakeFlare when they pick tints and glows.
        /// </summary>
        protected GojoFxLook look;

        internal static Transform BuildHeart(Transform parent, string heartName, Color colour,
            GojoTechniqueStyle style, out Skin skin, bool star = false)
        {
            skin = null;
            Ball ball = BallFor(style);
            // A star heart is built only for Purple; on any early return skin stays null.
            if (ball.HeartGlow <= 0f || (star && style != GojoTechniqueStyle.Purple)) return null;

            // A negative HeartWhiten becomes a Deepen exponent, so the default set's -2 squares
            // each channel.
            Color heartColour = ball.HeartWhiten >= 0f
                ? Color.Lerp(colour, Color.white, ball.HeartWhiten)
                : Deepen(colour, -ball.HeartWhiten);
            heartColour.a = 1f;
            // Texture choice: a star uses Spark, a filling heart uses Fill, and every other heart
            // uses Radial.
            Material heartMaterial = JujutsuFxMaterials.CreateLineMaterial("mat" + heartName,
                heartColour, ball.HeartGlow,
                star ? JujutsuFxTextures.Spark
                    : ball.HeartFills ? JujutsuFxTextures.Fill : JujutsuFxTextures.Radial);
            // The material is checked before the quad exists, so a failure leaves nothing to clean
            // up.
            if (!heartMaterial) return null;

            heartMaterial.renderQueue = HeartQueue;

            GameObject heartObject = JujutsuPrimitives.Quad(heartName, Vector3.zero, false);
            heartObject.transform.SetParent(parent, false);
            heartObject.transform.localPosition = Vector3.zero;
            // A star is scaled 20% larger and spins at 40; other hearts do not spin.
            heartObject.transform.localScale = Vector3.one
                * (ball.HeartSpread * (star ? 1.2f : 1f));
            heartObject.AddComponent<JujutsuBillboard>().spin = star ? 40f : 0f;

            MeshRenderer heartRenderer = heartObject.GetComponent<MeshRenderer>();
            if (heartRenderer)
            {
                JujutsuFxMaterials.PrepareRenderer(heartRenderer);
                heartRenderer.sharedMaterial = heartMaterial;
            }

            skin = new Skin(heartMaterial, heartColour, ball.HeartGlow);
            return heartObject.transform;
        }

        // A billboarded radial glow around the ball.
        internal static Transform BuildHalo(Transform parent, string haloName, Color colour,
            out Skin skin)
        {
            // Deepened with the Core orb exponent, which is 3.
            Color haloColour = Deepen(colour, OrbPurity[0]);
            haloColour.a = 1f;

            GameObject haloObject = JujutsuPrimitives.Quad(haloName, Vector3.zero, false);
            haloObject.transform.SetParent(parent, false);
            haloObject.transform.localPosition = Vector3.zero;
            haloObject.AddComponent<JujutsuBillboard>();

            Material haloMaterial = JujutsuFxMaterials.CreateLineMaterial("mat" + haloName,
                haloColour, HaloGlow, JujutsuFxTextures.Radial);
            // The skin is assigned even when the material failed, so the out value is never null
            // here.
            skin = new Skin(haloMaterial, haloColour, HaloGlow);
            if (!haloMaterial)
            {
                // The quad already exists at this point, so it is destroyed rather than left
                // without a material.
                Destroy(haloObject);
                return null;
            }

            MeshRenderer haloRenderer = haloObject.GetComponent<MeshRenderer>();
            if (haloRenderer)
            {
                JujutsuFxMaterials.PrepareRenderer(haloRenderer);
                haloRenderer.sharedMaterial = haloMaterial;
            }
            return haloObject.transform;
        }

        protected Transform MakeFlare(string flareName, Color colour, JujutsuFxLayer layer, float spin,
            out Skin skin)
        {
            // If the flare fails, skin.Material is missing, so Claim skips it and null is
            // returned.
            Transform transform = BuildFlare(this.transform, flareName, colour, layer, spin, out skin, look);
            Claim(skin.Material);
            return transform;
        }

        internal static Transform BuildFlare(Transform parent, string flareName, Color colour,
            JujutsuFxLayer layer, float spin, out Skin skin)
        {
            return BuildFlare(parent, flareName, colour, layer, spin, out skin, GojoFxLook.Soft);
        }

        // One billboarded quad with a radial layer material.
        internal static Transform BuildFlare(Transform parent, string flareName, Color colour,
            JujutsuFxLayer layer, float spin, out Skin skin, GojoFxLook look)
        {
            // The quad is created before the material and removed again if the material fails.
            GameObject flareObject = JujutsuPrimitives.Quad(flareName, Vector3.zero, false);
            flareObject.transform.SetParent(parent, false);
            flareObject.transform.localPosition = Vector3.zero;
            flareObject.AddComponent<JujutsuBillboard>().spin = spin;

            skin = BuildSkin("mat" + flareName, colour, layer, JujutsuFxTextures.Radial, look);
            if (!skin.Material)
            {
                Destroy(flareObject);
                return null;
            }

            MeshRenderer flareRenderer = flareObject.GetComponent<MeshRenderer>();
            if (flareRenderer)
            {
                JujutsuFxMaterials.PrepareRenderer(flareRenderer);
                flareRenderer.sharedMaterial = skin.Material;
            }

            return flareObject.transform;
        }

        // The mesh is tracked and destroyed with this visual.
        protected GameObject MakeMeshChild(string childName, Material material, bool upright,
            out Mesh mesh)
        {
            // The mesh is tracked for OnDestroy and the object is registered with the effect
            // budget as a mesh.
            GameObject sweepObject = JujutsuFxMesh.Object(childName, out mesh,
                out MeshRenderer sweepRenderer);
            sweepRenderer.sharedMaterial = material;

            sweepObject.transform.SetParent(transform, false);
            sweepObject.transform.localPosition = Vector3.zero;
            // Upright sets the world rotation to identity, so it ignores any rotation of this
            // visual.
            if (upright) sweepObject.transform.rotation = Quaternion.identity;

            meshes.Add(mesh);
            JujutsuFxBudget.Register(sweepObject, JujutsuFxBudget.Kind.Mesh);
            return sweepObject;
        }

        protected JujutsuGroundField SampleGround(float outerRadius)
        {
            // Radius is floored at 0.5. Example: radius 4 gives 10 segments and 2 rings; segments
            // are kept within 8..24 and rings within 1..3.
            float effect = Mathf.Max(0.5f, outerRadius);

            int segments = Mathf.Clamp(Mathf.RoundToInt(effect) + 6, 8, 24);
            int rings = Mathf.Clamp(Mathf.RoundToInt(effect * 0.15f) + 1, 1, 3);
            return JujutsuGroundField.Sample(transform.position, effect, segments, rings);
        }
    }
}
