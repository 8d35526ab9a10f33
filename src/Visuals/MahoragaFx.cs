/*
 * Builds short-lived visual pieces for the shikigami wheel: tinted planes and star-disc glares
 * wrapped in Piece handles, a bowed ribbon rebuilt into a piece's mesh, and a trail parented to a
 * moving figure that EndTrail later detaches. Shape, Glare and Trail first check a shared resting
 * window, and any caught exception goes to Fail, which pushes that window twenty seconds forward
 * so new effects return null instead of retrying. Shape and Glare also ask JujutsuFxBudget for one
 * mesh slot and register what they create. Stroke writes static width and taper fields that the
 * cached WidthOf delegate reads, so those fields are set before the ribbon is built.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The shikigami wheel's effect vocabulary: shaped planes, star-disc glares, a ribbon stroke
    // and one trail.
    internal static class MahoragaFx
    {
        internal static readonly Color Steel = new Color(0.58f, 0.66f, 0.82f, 1f);
        internal static Color Brass => MahoragaAssets.Brass;
        internal static readonly Color Cut = new Color(0.78f, 0.73f, 1f, 1f);
        /// <summary>
        /// The three ring colours differ only in alpha (0.10, 1, 0), so they carry opacity while
        /// the colour stays white.
        /// </summary>
        internal static readonly Color RingInner = new Color(1f, 1f, 1f, 0.10f);
        internal static readonly Color RingMiddle = new Color(1f, 1f, 1f, 1f);
        internal static readonly Color RingOuter = new Color(1f, 1f, 1f, 0f);
        internal static readonly Color EdgeClear = new Color(1f, 1f, 1f, 0f);

        // A failed effect rests for twenty seconds and logs once.
        private const float FailureRest = 20f;
        /// <summary>
        /// Starts at zero, so nothing rests until the first Fail.
        /// </summary>
        private static float restingUntil;
        /// <summary>
        /// Only ever set to true, so just the first failure of the session is logged; later
        /// failures still extend the rest.
        /// </summary>
        private static bool failureLogged;

        /// <summary>
        /// Reused on every Stroke call instead of allocating a list; 64 covers the largest stroke,
        /// 48 segments giving 49 points.
        /// </summary>
        private static readonly List<Vector3> stroke = new List<Vector3>(64);
        /// <summary>
        /// Stroke sets these two fields just before building the ribbon; WidthOf reads them.
        /// </summary>
        private static float strokeWidth = 1f;
        private static float strokeTaper = 0.65f;
        /// <summary>
        /// Width is zero at both ends and peaks where t^taper is 0.5; with taper 0.65 that is t ≈
        /// 0.344, so the widest part sits nearer the start, and a taper above 1 moves it toward the
        /// end.
        /// </summary>
        private static readonly Func<float, float> WidthOf = t => strokeWidth *
            Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), strokeTaper));
        private static readonly Func<float, Color> EdgeOf = t => EdgeClear;
        /// <summary>
        /// Spine alpha falls linearly from 1 at the start to 0.65 at the end.
        /// </summary>
        private static readonly Func<float, Color> SpineOf = t =>
            new Color(1f, 1f, 1f, Mathf.Clamp01(1f - t * 0.35f));

        internal static bool Resting() => Time.time < restingUntil;

        internal static void Fail(string what, Exception exception)
        {
            // Every failure extends the rest, even once the log line has already been written.
            restingUntil = Time.time + FailureRest;
            if (failureLogged) return;
            failureLogged = true;
            Plugin.Log?.LogWarning($"fx: failed what={what} rest={FailureRest}s " +
                $"gameplay=ok ex={exception}");
        }

        // One floating plane in the given colour through the layer material. The supplied
        // texture is the layer's own mask. A positive life destroys the shape after that time.
        internal static Piece Shape(string name, Vector3 position, Quaternion rotation,
            Color colour, JujutsuFxLayer layer, float life, Texture2D texture = null)
        {
            // Returns null while resting or when the budget has no mesh slot left, so callers must
            // accept a missing piece.
            if (Resting() || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1) return null;
            try
            {
                var body = JujutsuFxMesh.Object(name, out Mesh mesh, out MeshRenderer renderer);
                body.transform.SetPositionAndRotation(position, rotation);
                // The material gets full alpha; the Piece keeps the layer-adjusted tint, which for
                // Haze carries alpha 0.45.
                var tint = colour; tint.a = 1f;
                var material = JujutsuFxMaterials.CreateLayerMaterial("mat" + name, tint,
                    layer, texture);
                renderer.sharedMaterial = material;
                JujutsuFxMaterials.Claim(body, material);
                // Keeper destroys the mesh when the body goes, so the mesh lives exactly as long
                // as the object.
                body.AddComponent<Keeper>().Own(mesh);
                // With a life of zero or less the shape stays until Discard or some other destroy.
                if (life > 0) UnityEngine.Object.Destroy(body, life);
                JujutsuFxBudget.Register(body, JujutsuFxBudget.Kind.Mesh);
                return new Piece(body, mesh, material, LayerTint(tint, layer),
                    JujutsuFxMaterials.GlowFor(layer));
            }
            catch (Exception exception)
            {
                Fail("A shikigami effect shape", exception);
                return null;
            }
        }

        // One star-disc glare; the piece keeps the flare's own material.
        internal static Piece Glare(string name, Vector3 position, Color colour,
            float size, float life, float spin = 0)
        {
            if (Resting() || JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 1) < 1) return null;
            try
            {
                var tint = colour; tint.a = 1f;
                // Size is floored at 0.02 so a zero or negative size still produces a visible
                // flare.
                var body = JujutsuPrimitives.Flare(name, position, tint,
                    Mathf.Max(0.02f, size), spin);
                // A null or destroyed flare returns null without calling Fail.
                if (!body) return null;
                var renderer = body.GetComponent<MeshRenderer>();
                // Material may be null, and Envelope then does nothing.
                var material = renderer ? renderer.sharedMaterial : null;
                if (life > 0) UnityEngine.Object.Destroy(body, life);
                JujutsuFxBudget.Register(body, JujutsuFxBudget.Kind.Mesh);
                // No mesh is handed over, so Stroke ignores glares; the tint skips LayerTint and
                // the glow is a fixed 4.4.
                return new Piece(body, null, material, tint, 4.4f);
            }
            catch (Exception exception)
            {
                Fail("A shikigami flare", exception);
                return null;
            }
        }

        /// <summary>
        /// For a Shape piece, destroying the object also frees its mesh through Keeper.
        /// </summary>
        internal static void Discard(Piece piece)
        {
            if (piece != null && piece.Item)
                UnityEngine.Object.Destroy(piece.Item);
        }

        /// <summary>
        /// Core lerps 78% toward white and keeps alpha, so Steel's red 0.58 becomes 0.58 + 0.78 ×
        /// 0.42 ≈ 0.91; Haze darkens by 15% and scales alpha by 0.45.
        /// </summary>
        private static Color LayerTint(Color colour, JujutsuFxLayer layer)
        {
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    var core = Color.Lerp(colour, Color.white, 0.78f);
                    core.a = colour.a;
                    return core;
                case JujutsuFxLayer.Haze:
                    var haze = Color.Lerp(colour, Color.black, 0.15f);
                    haze.a = colour.a * 0.45f;
                    return haze;
                default:
                    return colour;
            }
        }

        internal static bool NearCamera(Vector3 point, float metres)
        {
            var camera = Camera.main;
            // False when there is no main camera; squared distances avoid a square root, and a
            // point exactly at the limit counts as not near.
            return camera && (camera.transform.position - point).sqrMagnitude < metres * metres;
        }

        internal static int Seed(Vector3 position)
        {
            // Coordinates are rounded to centimetres before mixing, so positions within the same
            // centimetre give the same seed; (0.5, 0, 0) yields 50 × 73856093, since the other two
            // terms are zero.
            return Mathf.RoundToInt(position.x * 100f) * 73856093
                ^ Mathf.RoundToInt(position.y * 100f) * 19349663
                ^ Mathf.RoundToInt(position.z * 100f) * 83492791;
        }

        // Draws the piece's mesh as a bowed, tapered ribbon from one point toward another.
        internal static void Stroke(Piece piece, Vector3 from, Vector3 to, Vector3 across,
            float width, float drawn, float bow = 0.05f, float taper = 0.65f,
            int points = 0)
        {
            // Glares and destroyed pieces are skipped silently.
            if (piece == null || !piece.Alive || !piece.Mesh) return;
            Vector3 chord = to - from;
            float length = chord.magnitude;
            // The negated comparisons also reject a NaN length; chords under 1 cm or over 100000
            // are not drawn.
            if (!(length > 0.01f) || !(length < 100000f)) return;
            Vector3 forward = chord / length;
            // Drawn is clamped to 0..1 with a 6% floor, so a stroke that has just started still
            // shows; length 10 and drawn 0.3 give a reach of 3.
            float reach = Mathf.Max(0.06f, Mathf.Clamp01(drawn)) * length;
            // An explicit point count is clamped to 4..48; otherwise it is round(length × 0.8) + 6
            // clamped to 6..40, so length 10 gives 14 segments and 15 points.
            int count = points > 0 ? Mathf.Clamp(points, 4, 48)
                : Mathf.Clamp(Mathf.RoundToInt(length * 0.8f) + 6, 6, 40);
            // These must be written before the Ribbon call because WidthOf reads them while
            // building.
            strokeWidth = Mathf.Max(0.001f, width);
            strokeTaper = Mathf.Clamp(taper, 0.2f, 3f);
            stroke.Clear();
            for (int i = 0; i <= count; i++)
            {
                float t = i / (float)count;
                // The bow follows a sine arch that peaks at mid-stroke; reach 3 and bow 0.05 lift
                // the middle by 0.15 along across.
                float lift = Mathf.Sin(t * Mathf.PI) * reach * bow;
                // Points are relative to from, because the object is moved to from below.
                stroke.Add(forward * (t * reach) + across * lift);
            }
            piece.Item.transform.position = from;
            // The cross product is perpendicular to both the chord and across, giving the normal
            // of the plane the ribbon bows in.
            JujutsuFxMesh.Ribbon(piece.Mesh, stroke, Vector3.Cross(forward, across),
                WidthOf, EdgeOf, SpineOf);
        }

        // One streak trailing the parent through the given layer. A null return (resting,
        // no parent, any fault) leaves the figure untrailed.
        internal static TrailRenderer Trail(Transform parent, Vector3 localOffset, Color colour,
            JujutsuFxLayer layer, float width, float seconds)
        {
            // Unlike Shape and Glare, the trail takes no budget slot.
            if (Resting() || !parent) return null;
            try
            {
                var body = new GameObject("MahoragaTrail");
                // Passing false keeps local values, so localOffset is measured from the parent.
                body.transform.SetParent(parent, false);
                body.transform.localPosition = localOffset;
                var trail = body.AddComponent<TrailRenderer>();
                var tint = colour; tint.a = 1f;
                var material = JujutsuFxMaterials.CreateLayerMaterial("matMahoragaTrail", tint,
                    layer, JujutsuFxTextures.Streak);
                trail.sharedMaterial = material;
                JujutsuFxMaterials.Claim(body, material);
                // Duration and width are floored so zero or negative inputs still give a visible
                // trail.
                trail.time = Mathf.Max(0.05f, seconds);
                // Width eases down along the trail, and the 0.02 floor keeps the tail from
                // narrowing to nothing.
                trail.widthCurve = JujutsuEase.Curve(t => Mathf.Max(0.02f, 1f - JujutsuEase.InQuad(t)));
                trail.widthMultiplier = Mathf.Max(0.02f, width);
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                trail.numCapVertices = 2;
                trail.minVertexDistance = 0.12f;
                // With autodestruct off, the trail survives while the figure stands still;
                // EndTrail is what removes it.
                trail.autodestruct = false;
                JujutsuFxMaterials.PrepareRenderer(trail);
                return trail;
            }
            catch (Exception exception)
            {
                Fail("A shikigami trail", exception);
                return null;
            }
        }

        // Lets the streak thin out where it was rather than follow its parent.
        internal static void EndTrail(TrailRenderer trail)
        {
            if (!trail) return;
            try
            {
                trail.emitting = false;
                var transform = trail.transform;
                // Passing true keeps the world position, so the streak fades where it was instead
                // of jumping with the parent.
                if (transform.parent) transform.SetParent(null, true);
                // The extra 0.2 s lets the last segments finish fading before the object goes.
                UnityEngine.Object.Destroy(transform.gameObject, trail.time + 0.2f);
            }
            catch (Exception exception)
            {
                Fail("Ending a shikigami trail", exception);
            }
        }

        // Releases the owned mesh when the object is destroyed, whether the caller kept a
        // Piece or let the destroy timer run.
        private sealed class Keeper : MonoBehaviour
        {
            private Mesh mesh;
            internal void Own(Mesh owned) => mesh = owned;
            private void OnDestroy()
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }

        internal sealed class Piece
        {
            internal readonly GameObject Item;
            // The shape's mesh, handed to the per-frame ribbon; null for the flares.
            internal readonly Mesh Mesh;
            internal readonly Material Material;
            internal readonly Color Tint;
            internal readonly float Glow;
            internal Piece(GameObject item, Mesh mesh, Material material, Color tint, float glow)
            {
                Item = item; Mesh = mesh; Material = material; Tint = tint; Glow = glow;
            }
            /// <summary>
            /// Unity's object truth test makes this false once Item has been destroyed.
            /// </summary>
            internal bool Alive => Item;
            internal void Envelope(float alpha)
            {
                if (!Material) return;
                JujutsuFxMaterials.SetEnvelope(Material, Tint, alpha, Glow);
            }
            internal void Place(Vector3 position, Quaternion rotation)
            {
                if (Item) Item.transform.SetPositionAndRotation(position, rotation);
            }
        }
    }
}
