/*
 * Builds short-lived visual effects such as sparks, wakes, sword swings, flying blades,
 * shockwaves, implosions and muzzle cones, each made of three stacked layers. Shape and Flare
 * reserve three budgeted mesh objects and return a Layered handle, or null when the budget is
 * short. Ring, GroundRing, Cone, Ribbon and Fin then fill each layer's mesh, and a
 * JujutsuFxSequence callback rescales, moves or fades the layers over the effect's life. Ribbon
 * geometry reads settings from static fields, and point lists come from one shared reusable
 * buffer, so each list must be used before the next one is requested. Any exception puts every
 * effect entry point into a twenty-second rest.
 */
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Effects built from three stacked meshes: a lit core, a glowing body and a faint haze.
    /// The three share one clock and one lifetime, so the stack never drifts apart and dies as a whole.
    /// </summary>
    internal static class SukunaFxKit
    {
        /// <summary>
        /// A bowed line of points across the centre, bulging toward <paramref name="back"/> in the middle.
        /// </summary>
        internal static System.Collections.Generic.List<UnityEngine.Vector3> Crescent(UnityEngine.Vector3 centre, UnityEngine.Vector3 across, UnityEngine.Vector3 back, float halfLength, float bow, int points)
        {
            System.Collections.Generic.List<UnityEngine.Vector3> from;
            int last;
            float stage;
            float lay;
            // The returned list is the shared buffer from Path, so the caller must consume it
            // before anything else calls Path or Crescent. With points = 14 the loop yields 15
            // points, and i = 7 gives stage 0.5 and lay 0, the full bow.
            from = SukunaFxKit.Path();
            last = UnityEngine.Mathf.Clamp(points, 3, 48);
            for (int i = 0; i <= last; i++)
            {
                stage = (float)i / last;
                lay = UnityEngine.Mathf.Lerp(-1f, 1f, stage);
                // The bulge is bow × (1 − lay²), so it is zero at both ends (lay = ±1) and largest
                // at the centre.
                from.Add(centre + across * (lay * halfLength) + back * (bow * (1f - lay * lay)));
            }
            return from;
        }

        /// <summary>
        /// Holds the three layers of one effect in parallel arrays: index 0 is the core, 1 the body
        /// and 2 the haze, matching Layers.
        /// </summary>
        internal sealed class Layered
        {
            internal readonly UnityEngine.GameObject[] Items = new UnityEngine.GameObject[3];

            /// <summary>
            /// Left null by Flare, so the mesh builders below skip flare layers, which only check
            /// these entries.
            /// </summary>
            internal readonly UnityEngine.Mesh[] Meshes = new UnityEngine.Mesh[3];

            internal readonly UnityEngine.Material[] Materials = new UnityEngine.Material[3];

            /// <summary>
            /// Per-layer colour from TintFor, passed to SetEnvelope on every fade step.
            /// </summary>
            internal readonly UnityEngine.Color[] Tints = new UnityEngine.Color[3];

            /// <summary>
            /// Per-layer multiplier applied by both Size overloads. It is 1 for Shape and
            /// FlareSpread for Flare.
            /// </summary>
            internal readonly float[] Sizes = new float[3];

            /// <summary>
            /// Uses Unity's object truth test on the body layer, so this turns false once that
            /// object is destroyed by its timed Destroy or by Cull.
            /// </summary>
            internal bool Alive => Items[1];

            /// <summary>
            /// Only alpha changes over time. Tint and glow stay fixed per layer, and layers whose
            /// material is gone are skipped.
            /// </summary>
            internal void Envelope(float alpha)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Materials[i])
                    {
                        JujutsuFxMaterials.SetEnvelope(Materials[i], Tints[i], alpha, JujutsuFxMaterials.GlowFor(SukunaFxKit.Layers[i]));
                    }
                }
            }

            internal void Place(UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Items[i])
                    {
                        Items[i].transform.SetPositionAndRotation(position, rotation);
                    }
                }
            }
            internal void Place(UnityEngine.Vector3 position)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Items[i])
                    {
                        Items[i].transform.position = position;
                    }
                }
            }
            /// <summary>
            /// The 0.0001 floor keeps a zero or negative size from producing a zero or flipped
            /// scale. The Vector3 overload below has no such floor.
            /// </summary>
            internal void Size(float size)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Items[i])
                    {
                        Items[i].transform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.0001f, size * Sizes[i]);
                    }
                }
            }
            /// <summary>
            /// Destroys all three layers right away and nulls the slots, so Alive is false and
            /// Place or Size calls afterwards do nothing.
            /// </summary>
            internal void Cull()
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Items[i])
                    {
                        UnityEngine.Object.Destroy(Items[i]);
                    }
                    Items[i] = null;
                }
            }

            /// <summary>
            /// Allows uneven scale, which Muzzle uses to stretch its unit cone into a set width and
            /// length.
            /// </summary>
            internal void Size(UnityEngine.Vector3 scale)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Items[i])
                    {
                        Items[i].transform.localScale = scale * Sizes[i];
                    }
                }
            }
        }

        internal const int LayerCount = 3;

        /// <summary>
        /// Seconds during which every effect entry point returns early after a caught exception.
        /// </summary>
        private const float FailureRest = 20f;

        private static readonly JujutsuFxLayer[] Layers = new JujutsuFxLayer[] { JujutsuFxLayer.Core, JujutsuFxLayer.Body, JujutsuFxLayer.Haze };

        /// <summary>
        /// Width multipliers per layer for rings, cones and ribbons: the core is about a third of
        /// the body and the haze about twice it.
        /// </summary>
        private static readonly float[] Spread = new float[] { 0.32f, 1f, 2.05f };

        private static readonly float[] FlareSpread = new float[] { 0.5f, 1f, 2.1f };

        /// <summary>
        /// Ring alpha goes from 0.1 at the inner edge to full at the middle and 0 at the outer
        /// edge.
        /// </summary>
        private static readonly Color RingInner = new Color(1f, 1f, 1f, 0.1f);

        private static readonly Color RingMiddle = Color.white;

        private static readonly Color RingOuter = new Color(1f, 1f, 1f, 0f);

        private static readonly Color ConeCore = new Color(1f, 1f, 1f, 0.92f);

        private static readonly Color ConeRim = new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// Single shared point buffer handed out by Path. Every Path or Crescent call clears it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> path = new System.Collections.Generic.List<Vector3>(64);

        /// <summary>
        /// These four values are read by the width and colour delegates below. Ribbon and Fin set
        /// them right before each JujutsuFxMesh.Ribbon call, so they only hold for that call.
        /// </summary>
        private static float ribbonWidth = 1f;

        private static float ribbonHead = 1f;

        private static float ribbonNear = 1f;

        private static float ribbonFar = 1f;

        /// <summary>
        /// Fin height share per layer: the core gets 14 % and the body 52 % of the haze's height.
        /// </summary>
        private static readonly float[] FinShare = new float[] { 0.14f, 0.52f, 1f };

        private static readonly System.Func<float, float> FinWidthOf = (float stage) => Mathf.Lerp(ribbonNear, ribbonFar, Mathf.Clamp01(stage));

        /// <summary>
        /// Width is sin(π·stage^0.6), which is zero at both ends and peaks near stage 0.315, where
        /// stage^0.6 = 0.5. The widest part therefore sits about a third of the way along.
        /// </summary>
        private static readonly System.Func<float, float> BladeWidthOf = (float stage) => ribbonWidth * Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(stage), 0.6f));

        /// <summary>
        /// An eased width with a floor of 2 % of ribbonWidth, so a tail ribbon never pinches to
        /// zero.
        /// </summary>
        private static readonly System.Func<float, float> TailWidthOf = (float stage) => ribbonWidth * Mathf.Max(0.02f, JujutsuEase.OutQuint(Mathf.Clamp01(stage)));

        /// <summary>
        /// Ribbon edges are fully transparent white, so colour only shows toward the spine.
        /// </summary>
        private static readonly System.Func<float, Color> EdgeOf = (float stage) => new Color(1f, 1f, 1f, 0f);

        /// <summary>
        /// With head = 1, spine alpha is 1 at the start and falls to 0.55 at the end.
        /// </summary>
        private static readonly System.Func<float, Color> BladeSpineOf = (float stage) => new Color(1f, 1f, 1f, Mathf.Clamp01(ribbonHead * (1f - Mathf.Clamp01(stage) * 0.45f)));

        /// <summary>
        /// The reverse of the blade spine: 6 % of head at the start, rising to full head at the
        /// end.
        /// </summary>
        private static readonly System.Func<float, Color> TailSpineOf = (float stage) => new Color(1f, 1f, 1f, Mathf.Clamp01(ribbonHead * Mathf.Lerp(0.06f, 1f, JujutsuEase.InQuad(Mathf.Clamp01(stage)))));

        /// <summary>
        /// Lifts a ring vertex by the ground height at that angle on the ring's middle radius,
        /// relative to liftBase. It returns 0 when no field is set.
        /// </summary>
        private static readonly System.Func<float, float> GroundLiftOf = (float angle) => liftField == null ? 0f : liftField.PointAt(angle, liftRadius).y - liftBase;

        /// <summary>
        /// Set only for the duration of a GroundRing call and cleared afterwards.
        /// </summary>
        private static JujutsuGroundField liftField;

        private static float liftRadius;

        private static float liftBase;

        /// <summary>
        /// Starts at 0, so nothing rests until the first Fail call.
        /// </summary>
        private static float restingUntil;

        private static bool failureLogged;

        private const float SwingOpenShare = 0.3f;

        /// <summary>
        /// Every public effect entry point checks this first and draws nothing while it is true.
        /// </summary>
        internal static bool Resting()
        {
            return Time.time < restingUntil;
        }

        /// <summary>
        /// Each failure pushes the rest twenty seconds past the current time. Only the first
        /// failure is logged, and later ones extend the rest silently.
        /// </summary>
        internal static void Fail(System.Exception exception)
        {
            restingUntil = Time.time + FailureRest;
            if (failureLogged)
            {
                return;
            }
            failureLogged = true;
            Plugin.Log?.LogWarning("sukuna fx: failed rest=" + FailureRest + "s gameplay=ok ex=" + exception);
        }

        internal static float Nearness(UnityEngine.Vector3 at, float reach)
        {
            return JujutsuFxScreen.Nearness(at, reach);
        }

        /// <summary>
        /// Returns the unnormalised vector from the point to the main camera. It falls back to
        /// world up when there is no main camera or the camera is within 0.01 units. The negated
        /// comparison also sends a NaN length to the fallback.
        /// </summary>
        internal static UnityEngine.Vector3 TowardCamera(UnityEngine.Vector3 at)
        {
            UnityEngine.Camera camera = UnityEngine.Camera.main;
            if (!camera || !camera.transform)
            {
                return UnityEngine.Vector3.up;
            }
            UnityEngine.Vector3 to = camera.transform.position - at;
            if (!(to.sqrMagnitude > 0.0001f))
            {
                return UnityEngine.Vector3.up;
            }
            return to;
        }

        /// <summary>
        /// Clears and returns the shared buffer, so any list handed out earlier is emptied by this
        /// call.
        /// </summary>
        internal static System.Collections.Generic.List<UnityEngine.Vector3> Path()
        {
            path.Clear();
            return path;
        }

        /// <summary>
        /// The core is pushed 78 % toward white with its alpha kept, so red (1,0,0,1) becomes
        /// (1,0.78,0.78,1). The haze is darkened 15 % with 45 % of the alpha. The body keeps the
        /// colour unchanged.
        /// </summary>
        private static UnityEngine.Color TintFor(UnityEngine.Color colour, GojoSatoruMod.Visuals.JujutsuFxLayer layer)
        {
            UnityEngine.Color tint = colour;
            switch (layer)
            {
                case JujutsuFxLayer.Core:
                    tint = UnityEngine.Color.Lerp(colour, UnityEngine.Color.white, 0.78f);
                    tint.a = colour.a;
                    break;
                case JujutsuFxLayer.Haze:
                    tint = UnityEngine.Color.Lerp(colour, UnityEngine.Color.black, 0.15f);
                    tint.a = colour.a * 0.45f;
                    break;
            }
            return tint;
        }

        /// <summary>
        /// Returns null unless three mesh slots are free, and every caller must check for that. The
        /// meshes start empty and are filled by Ring, Cone, Ribbon or Fin, while each object
        /// destroys itself after the clamped life.
        /// </summary>
        internal static GojoSatoruMod.States.SukunaFxKit.Layered Shape(string name, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, UnityEngine.Color colour, UnityEngine.Texture2D texture, float life)
        {
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 3) < 3)
            {
                return null;
            }
            life = Mathf.Clamp(life, 0.05f, 60f);
            GojoSatoruMod.States.SukunaFxKit.Layered shape = new GojoSatoruMod.States.SukunaFxKit.Layered();
            for (int index = 0; index < 3; index++)
            {
                // Each layer's object and material name ends with the layer name, so the three
                // stay distinguishable.
                UnityEngine.GameObject go = GojoSatoruMod.Visuals.JujutsuFxMesh.Object(name + GojoSatoruMod.States.SukunaFxKit.Layers[index], out UnityEngine.Mesh mesh, out UnityEngine.MeshRenderer view);
                go.transform.SetPositionAndRotation(position, rotation);
                UnityEngine.Material material = JujutsuFxMaterials.CreateLayerMaterial("mat" + name + GojoSatoruMod.States.SukunaFxKit.Layers[index], colour, GojoSatoruMod.States.SukunaFxKit.Layers[index], texture);
                view.sharedMaterial = material;
                JujutsuFxMaterials.Claim(go, material);
                // Hands the mesh to a keeper component on the same object, so the mesh's lifetime
                // is tied to the object's.
                go.AddComponent<GojoSatoruMod.States.SukunaFxMeshKeeper>().Own(mesh);
                UnityEngine.Object.Destroy(go, life);
                // Registering counts the object against the mesh budget that the Available check
                // at the top reads.
                JujutsuFxBudget.Register(go, GojoSatoruMod.Visuals.JujutsuFxBudget.Kind.Mesh);
                shape.Items[index] = go;
                shape.Meshes[index] = mesh;
                shape.Materials[index] = material;
                shape.Tints[index] = GojoSatoruMod.States.SukunaFxKit.TintFor(colour, GojoSatoruMod.States.SukunaFxKit.Layers[index]);
                shape.Sizes[index] = 1f;
            }
            return shape;
        }

        /// <summary>
        /// Three camera-facing quads with a radial texture instead of built meshes, sized by
        /// FlareSpread and then by size.
        /// </summary>
        internal static GojoSatoruMod.States.SukunaFxKit.Layered Flare(string name, UnityEngine.Vector3 position, UnityEngine.Color colour, float size, float spin, float life)
        {
            if (JujutsuFxBudget.Available(JujutsuFxBudget.Kind.Mesh, 3) < 3)
            {
                return null;
            }
            life = Mathf.Clamp(life, 0.05f, 60f);
            GojoSatoruMod.States.SukunaFxKit.Layered shape = new GojoSatoruMod.States.SukunaFxKit.Layered();
            for (int index = 0; index < 3; index++)
            {
                UnityEngine.GameObject go = JujutsuPrimitives.Quad(name + GojoSatoruMod.States.SukunaFxKit.Layers[index], position, false);
                // Each outer layer spins slower: for spin = 90 the core turns at 90, the body at
                // 58.5 and the haze at 27.
                go.AddComponent<JujutsuBillboard>().spin = spin * (1f - index * 0.35f);
                UnityEngine.MeshRenderer view = go.GetComponent<UnityEngine.MeshRenderer>();
                JujutsuFxMaterials.PrepareRenderer(view);
                UnityEngine.Material material = JujutsuFxMaterials.CreateLayerMaterial("mat" + name + GojoSatoruMod.States.SukunaFxKit.Layers[index], colour, GojoSatoruMod.States.SukunaFxKit.Layers[index], GojoSatoruMod.Visuals.JujutsuFxTextures.Radial);
                // The renderer is checked because Quad's result is not otherwise guarded, while
                // the material is still claimed and the object still timed for destruction.
                if (view)
                {
                    view.sharedMaterial = material;
                }
                JujutsuFxMaterials.Claim(go, material);
                UnityEngine.Object.Destroy(go, life);
                JujutsuFxBudget.Register(go, GojoSatoruMod.Visuals.JujutsuFxBudget.Kind.Mesh);
                shape.Items[index] = go;
                shape.Materials[index] = material;
                shape.Tints[index] = GojoSatoruMod.States.SukunaFxKit.TintFor(colour, GojoSatoruMod.States.SukunaFxKit.Layers[index]);
                shape.Sizes[index] = GojoSatoruMod.States.SukunaFxKit.FlareSpread[index];
            }
            shape.Size(size);
            return shape;
        }

        /// <summary>
        /// One flare that grows and fades over life. Any exception sends the kit into rest, and a
        /// null flare from a short budget just skips the effect.
        /// </summary>
        internal static void Spark(string name, UnityEngine.Vector3 position, UnityEngine.Color colour, float size, float life, float spin = 90f)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                GojoSatoruMod.States.SukunaFxKit.Layered flare = GojoSatoruMod.States.SukunaFxKit.Flare(name, position, colour, size, spin, life);
                if (flare == null)
                {
                    return;
                }
                JujutsuFxSequence.Run(life).While(delegate (float t)
                {
                    float eased = GojoSatoruMod.Visuals.JujutsuEase.Snap(t, 0.16f);
                    // The first growth factor is fed t × 4, so its easing gets an input of 1 at a
                    // quarter of the life. The same snapped value drives both the second factor
                    // and the alpha.
                    flare.Size(size * Mathf.Lerp(0.55f, 1f, GojoSatoruMod.Visuals.JujutsuEase.OutQuint(t * 4f)) * Mathf.Lerp(0.55f, 1f, eased));
                    flare.Envelope(eased);
                });
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// Rebuilds each layer's mesh as a band around the middle radius, with the band's
        /// half-width scaled by Spread. For inner 4 and outer 6 (centre 5, half 1), the core spans
        /// 4.68–5.32, the body 4–6 and the haze 2.95–7.05.
        /// </summary>
        internal static void Ring(GojoSatoruMod.States.SukunaFxKit.Layered shape, float inner, float outer, int segments, int seed, float tear = 0.4f, System.Func<float, float> lift = null)
        {
            if (shape == null)
            {
                return;
            }
            float center = (inner + outer) * 0.5f;
            // The half-width floor keeps a reversed or equal inner and outer from giving a
            // zero-width band.
            float radius = Mathf.Max(0.005f, (outer - inner) * 0.5f);
            for (int index = 0; index < 3; index++)
            {
                if (shape.Meshes[index])
                {
                    float half = radius * GojoSatoruMod.States.SukunaFxKit.Spread[index];
                    // Seed offsets of 17 per layer give each layer its own tear pattern while
                    // staying repeatable for one seed.
                    GojoSatoruMod.Visuals.JujutsuFxMesh.Ring(shape.Meshes[index], Mathf.Max(0.01f, center - half), Mathf.Max(0.02f, center + half), GojoSatoruMod.States.SukunaFxKit.RingInner, GojoSatoruMod.States.SukunaFxKit.RingMiddle, GojoSatoruMod.States.SukunaFxKit.RingOuter, segments, tear, seed + index * 17, lift);
                }
            }
        }

        /// <summary>
        /// Without a field it falls back to a flat ring. With a field, the statics read by
        /// GroundLiftOf are set only around the Ring call.
        /// </summary>
        internal static void GroundRing(GojoSatoruMod.States.SukunaFxKit.Layered shape, JujutsuGroundField field, float centreHeight, float inner, float outer, int segments, int seed, float tear = 0.4f)
        {
            if (field == null)
            {
                GojoSatoruMod.States.SukunaFxKit.Ring(shape, inner, outer, segments, seed, tear);
                return;
            }
            GojoSatoruMod.States.SukunaFxKit.liftField = field;
            // All heights are sampled on the middle radius, so the whole band rises and falls
            // together at each angle.
            GojoSatoruMod.States.SukunaFxKit.liftRadius = (inner + outer) * 0.5f;
            // centreHeight is normally the world height the effect object sits at, so lift values
            // come out relative to the object.
            GojoSatoruMod.States.SukunaFxKit.liftBase = centreHeight;
            GojoSatoruMod.States.SukunaFxKit.Ring(shape, inner, outer, segments, seed, tear, GojoSatoruMod.States.SukunaFxKit.GroundLiftOf);
            GojoSatoruMod.States.SukunaFxKit.liftField = null;
        }

        /// <summary>
        /// Radius per layer is lerp(1, Spread, 0.65): 0.558 for the core, 1 for the body and 1.6825
        /// for the haze. Length goes 0.86, 0.98, 1.1, so the haze cone is also the longest.
        /// </summary>
        internal static void Cone(GojoSatoruMod.States.SukunaFxKit.Layered shape, float radius, float length, int segments, int seed)
        {
            if (shape == null)
            {
                return;
            }
            for (int index = 0; index < 3; index++)
            {
                if (shape.Meshes[index])
                {
                    GojoSatoruMod.Visuals.JujutsuFxMesh.Cone(shape.Meshes[index], radius * Mathf.Lerp(1f, GojoSatoruMod.States.SukunaFxKit.Spread[index], 0.65f), length * Mathf.Lerp(0.86f, 1.1f, index * 0.5f), GojoSatoruMod.States.SukunaFxKit.ConeCore, GojoSatoruMod.States.SukunaFxKit.ConeRim, segments, 0.28f, seed + index * 11);
                }
            }
        }

        /// <summary>
        /// Needs at least two points. Pointed ribbons use the blade width and spine curves, the
        /// others the tail curves.
        /// </summary>
        internal static void Ribbon(GojoSatoruMod.States.SukunaFxKit.Layered shape, System.Collections.Generic.IList<UnityEngine.Vector3> along, UnityEngine.Vector3 up, float width, bool pointed, float head = 1f)
        {
            if (shape == null || along == null || along.Count < 2)
            {
                return;
            }
            GojoSatoruMod.States.SukunaFxKit.ribbonHead = Mathf.Clamp01(head);
            for (int index = 0; index < 3; index++)
            {
                if (shape.Meshes[index])
                {
                    // Set inside the loop because the width delegates read it while each layer's
                    // mesh is built.
                    GojoSatoruMod.States.SukunaFxKit.ribbonWidth = Mathf.Max(0.001f, width * GojoSatoruMod.States.SukunaFxKit.Spread[index]);
                    GojoSatoruMod.Visuals.JujutsuFxMesh.Ribbon(shape.Meshes[index], along, up, pointed ? GojoSatoruMod.States.SukunaFxKit.BladeWidthOf : GojoSatoruMod.States.SukunaFxKit.TailWidthOf, GojoSatoruMod.States.SukunaFxKit.EdgeOf, pointed ? GojoSatoruMod.States.SukunaFxKit.BladeSpineOf : GojoSatoruMod.States.SukunaFxKit.TailSpineOf);
                }
            }
        }

        /// <summary>
        /// Builds a tapering fin from from to to, standing upward, with per-layer height shares
        /// from FinShare.
        /// </summary>
        internal static void Fin(GojoSatoruMod.States.SukunaFxKit.Layered shape, UnityEngine.Vector3 from, UnityEngine.Vector3 to, float nearHeight, float farHeight, float head)
        {
            if (shape == null)
            {
                return;
            }
            UnityEngine.Vector3 delta = to - from;
            float length = delta.magnitude;
            // The negated test also rejects a NaN length, and lengths of 0.05 or less or 4000 or
            // more draw nothing.
            if (!(length > 0.05f) || !(length < 4000f))
            {
                return;
            }
            UnityEngine.Vector3 along = delta / length;
            // For a vertical from-to line, up × along vanishes, so forward × along is used
            // instead.
            UnityEngine.Vector3 across = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, along);
            if (across.sqrMagnitude < 0.0001f)
            {
                across = UnityEngine.Vector3.Cross(UnityEngine.Vector3.forward, along);
            }
            across.Normalize();
            // Point count grows with length: length 50 gives 10 + 6 = 16, so 17 points. It is held
            // between 8 and 28.
            int last = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(length * 0.2f) + 6, 8, 28);
            GojoSatoruMod.States.SukunaFxKit.ribbonHead = Mathf.Clamp01(head);
            for (int index = 0; index < 3; index++)
            {
                if (shape.Meshes[index])
                {
                    float share = GojoSatoruMod.States.SukunaFxKit.FinShare[index];
                    GojoSatoruMod.States.SukunaFxKit.ribbonNear = Mathf.Max(0.02f, nearHeight * share);
                    GojoSatoruMod.States.SukunaFxKit.ribbonFar = Mathf.Max(0.01f, farHeight * share);
                    // Each layer reuses the shared buffer, which is safe here because
                    // JujutsuFxMesh.Ribbon consumes it before the next pass.
                    System.Collections.Generic.List<UnityEngine.Vector3> spine = GojoSatoruMod.States.SukunaFxKit.Path();
                    for (int point = 0; point <= last; point++)
                    {
                        float stage = (float)point / last;
                        float width = Mathf.Lerp(GojoSatoruMod.States.SukunaFxKit.ribbonNear, GojoSatoruMod.States.SukunaFxKit.ribbonFar, stage) * 0.5f;
                        // The sideways bow peaks mid-fin: for length 50 it is 0.6 for the core,
                        // 0.84 for the body and 1.08 for the haze.
                        float reach = length * 0.012f * Mathf.Sin(stage * Mathf.PI) * (1f + index * 0.4f);
                        spine.Add(from + along * (length * stage) + UnityEngine.Vector3.up * width + across * reach);
                    }
                    GojoSatoruMod.Visuals.JujutsuFxMesh.Ribbon(shape.Meshes[index], spine, across, GojoSatoruMod.States.SukunaFxKit.FinWidthOf, GojoSatoruMod.States.SukunaFxKit.EdgeOf, GojoSatoruMod.States.SukunaFxKit.BladeSpineOf);
                }
            }
        }

        /// <summary>
        /// A straight streak from from to to that faces the camera at its midpoint and fades over
        /// life.
        /// </summary>
        internal static void Wake(UnityEngine.Vector3 from, UnityEngine.Vector3 to, UnityEngine.Color colour, float width, float life)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                UnityEngine.Vector3 delta = to - from;
                float length = delta.magnitude;
                if (!(length > 0.05f) || !(length < 4000f))
                {
                    return;
                }
                UnityEngine.Vector3 along = delta / length;
                UnityEngine.Vector3 toward = GojoSatoruMod.States.SukunaFxKit.TowardCamera(from + delta * 0.5f);
                // Placed at from with identity rotation, so the spine points below are offsets
                // from from.
                GojoSatoruMod.States.SukunaFxKit.Layered streak = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaWake", from, UnityEngine.Quaternion.identity, colour, GojoSatoruMod.Visuals.JujutsuFxTextures.Streak, life);
                if (streak == null)
                {
                    return;
                }
                System.Collections.Generic.List<UnityEngine.Vector3> spine = GojoSatoruMod.States.SukunaFxKit.Path();
                // Length 10 gives 6 + 3 = 9, so 10 points, held between 3 and 16.
                int last = Mathf.Clamp(Mathf.RoundToInt(length * 0.6f) + 3, 3, 16);
                for (int point = 0; point <= last; point++)
                {
                    spine.Add(along * (length * point / last));
                }
                // The camera direction is passed as the ribbon's up vector.
                GojoSatoruMod.States.SukunaFxKit.Ribbon(streak, spine, toward, width, false, 1f);
                JujutsuFxSequence.Run(life).While(delegate (float t)
                {
                    streak.Envelope(GojoSatoruMod.Visuals.JujutsuEase.Snap(t, 0.18f));
                });
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// An opening crescent slash. The ribbon meshes are rebuilt on every sequence tick rather
        /// than scaled.
        /// </summary>
        internal static void Swing(UnityEngine.Vector3 centre, UnityEngine.Vector3 aim, UnityEngine.Vector3 across, UnityEngine.Color colour, float reach, float width, float life)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                UnityEngine.Vector3 forward = aim.sqrMagnitude > 0.0001f ? aim.normalized : UnityEngine.Vector3.forward;
                // Only the part of across that is perpendicular to the aim is kept, with world up
                // and then world forward as fallbacks when that part vanishes.
                UnityEngine.Vector3 sweep = UnityEngine.Vector3.ProjectOnPlane(across, forward);
                if (sweep.sqrMagnitude < 0.0001f)
                {
                    sweep = UnityEngine.Vector3.Cross(forward, UnityEngine.Vector3.up);
                    if (sweep.sqrMagnitude < 0.0001f)
                    {
                        sweep = UnityEngine.Vector3.Cross(forward, UnityEngine.Vector3.forward);
                    }
                }
                sweep.Normalize();
                reach = Mathf.Clamp(reach, 0.2f, 40f);
                width = Mathf.Clamp(width, 0.05f, 12f);
                life = Mathf.Clamp(life, 0.08f, 2f);
                GojoSatoruMod.States.SukunaFxKit.Layered arc = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaSwing", centre, UnityEngine.Quaternion.identity, colour, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade, life);
                if (arc == null)
                {
                    return;
                }
                // Held flat against the stroke so the sheet stands on its edges.
                UnityEngine.Vector3 plane = UnityEngine.Vector3.Cross(sweep, forward).normalized;
                if (plane.sqrMagnitude < 0.0001f)
                {
                    plane = UnityEngine.Vector3.up;
                }
                JujutsuFxSequence.Run(life).While(delegate (float t)
                {
                    // The crescent opens over the first 30 % of the life (SwingOpenShare) and
                    // never drops below 8 %, so the first frame is not empty.
                    float open = Mathf.Max(0.08f, JujutsuEase.OutExpo(JujutsuEase.Window(t, 0f, SwingOpenShare)));
                    // The bow of 0.3 × reach bulges backward against the aim, and 14 gives 15
                    // points taken from the shared buffer that Ribbon consumes at once.
                    GojoSatoruMod.States.SukunaFxKit.Ribbon(arc, GojoSatoruMod.States.SukunaFxKit.Crescent(UnityEngine.Vector3.zero, sweep, -forward, reach * open, reach * 0.3f * open, 14), plane, width, true, 1f);
                    arc.Envelope(JujutsuEase.Snap(t, 0.28f));
                });
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// Moves a crescent blade in a straight line. arrival receives the end point after the
        /// flight time, even when the budget refused the visuals.
        /// </summary>
        internal static void FlyingBlade(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float speed, float distance, UnityEngine.Color colour, float length, float roll, System.Action<UnityEngine.Vector3> arrival = null)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                UnityEngine.Vector3 aim = direction.sqrMagnitude > 0.0001f ? direction.normalized : UnityEngine.Vector3.forward;
                speed = Mathf.Clamp(speed, 1f, 600f);
                distance = Mathf.Clamp(distance, 0.5f, 600f);
                length = Mathf.Clamp(length, 0.3f, 200f);
                // distance 60 at speed 120 flies for 0.5 s. The result is held between 0.1 and 2.6
                // s, so very long shots arrive early or the blade moves faster.
                float flightTime = Mathf.Clamp(distance / speed, 0.1f, 2.6f);
                // Near-vertical aims switch the look-up vector to world forward so LookRotation
                // stays well defined.
                UnityEngine.Vector3 up = Mathf.Abs(aim.y) > 0.985f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up;
                UnityEngine.Quaternion flat = UnityEngine.Quaternion.LookRotation(aim, up) * UnityEngine.Quaternion.Euler(0f, 0f, roll);
                // The extra 0.1 s keeps the objects alive until the final Place and the arrival
                // callback have run.
                GojoSatoruMod.States.SukunaFxKit.Layered blade = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaFlyingBlade", origin, flat, colour, GojoSatoruMod.Visuals.JujutsuFxTextures.Blade, flightTime + 0.1f);
                if (blade == null)
                {
                    if (arrival != null)
                    {
                        JujutsuFxSequence.Run(flightTime).Then(delegate
                        {
                            arrival(origin + aim * distance);
                        });
                    }
                    return;
                }
                // Speed 120 gives a trail width of 3.36, held between 0.5 and 6.
                float trail = Mathf.Clamp(speed * 0.028f, 0.5f, 6f);
                // Built in local space (right across, bowing back), so the blade's rotation
                // carries it. The point count follows length, held between 8 and 26.
                System.Collections.Generic.List<UnityEngine.Vector3> from = GojoSatoruMod.States.SukunaFxKit.Crescent(UnityEngine.Vector3.zero, UnityEngine.Vector3.right, UnityEngine.Vector3.back, length * 0.5f, length * 0.16f, Mathf.Clamp(Mathf.RoundToInt(length) + 6, 8, 26));
                GojoSatoruMod.States.SukunaFxKit.Ribbon(blade, from, UnityEngine.Vector3.up, trail, true, 1f);
                JujutsuFxSequence.Run(flightTime).While(delegate (float t)
                {
                    // Only the position changes, so the blade keeps the orientation it was given
                    // at creation.
                    blade.Place(origin + aim * (distance * t));
                    blade.Envelope(GojoSatoruMod.Visuals.JujutsuEase.Snap(t, 0.72f));
                }).Then(delegate
                {
                    arrival?.Invoke(origin + aim * distance);
                });
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// An expanding ring, laid on sampled ground when ground is set and a floor was found, and
        /// otherwise flat in the plane of normal.
        /// </summary>
        internal static void Shockwave(UnityEngine.Vector3 centre, UnityEngine.Vector3 normal, UnityEngine.Color colour, float radius, float life, bool ground)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                radius = Mathf.Clamp(radius, 0.2f, 140f);
                life = Mathf.Clamp(life, 0.1f, 4f);
                int seed = GojoSatoruMod.States.SukunaFxKit.Seed(centre);
                // Radius 20 gives 44 + 24 = 68 segments, held between 24 and 96.
                int segments = Mathf.Clamp(Mathf.RoundToInt(radius * 2.2f) + 24, 24, 96);
                JujutsuGroundField field = ground ? JujutsuGroundField.Sample(centre, radius, Mathf.Clamp(Mathf.RoundToInt(radius) + 10, 12, 28), 2) : null;
                // A field without a floor is dropped so the ring falls back to flat.
                if (field != null && !field.HasFloor)
                {
                    field = null;
                }
                UnityEngine.Quaternion flat = ground ? UnityEngine.Quaternion.identity : UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, normal.sqrMagnitude > 0.0001f ? normal.normalized : UnityEngine.Vector3.up);
                GojoSatoruMod.States.SukunaFxKit.Layered wave = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaShockwave", centre, flat, colour, null, life);
                if (wave == null)
                {
                    return;
                }
                System.Action<float> draw = delegate (float t)
                {
                    float edge = radius * JujutsuEase.OutExpo(t);
                    // The band is thick early (0.3 × radius) and thins to 0.06 × radius. Its outer
                    // side reaches only 0.4 × depth past the front, so most of the band trails
                    // inward.
                    float depth = radius * Mathf.Lerp(0.3f, 0.06f, JujutsuEase.OutCubic(t));
                    if (field != null)
                    {
                        SukunaFxKit.GroundRing(wave, field, centre.y, Mathf.Max(0.01f, edge - depth), Mathf.Max(0.02f, edge + depth * 0.4f), segments, seed);
                    }
                    else
                    {
                        SukunaFxKit.Ring(wave, Mathf.Max(0.01f, edge - depth), Mathf.Max(0.02f, edge + depth * 0.4f), segments, seed);
                    }
                    wave.Envelope(JujutsuEase.Snap(t, 0.1f));
                }; draw(0f);
                JujutsuFxSequence.Run(life).While(draw);
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// A circle that gathers instead of radiating. Follows the ground like the shockwave.
        /// </summary>
        internal static void Implosion(UnityEngine.Vector3 centre, UnityEngine.Color colour, float radius, float life, bool ground)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                radius = Mathf.Clamp(radius, 0.2f, 60f);
                life = Mathf.Clamp(life, 0.08f, 3f);
                int seed = GojoSatoruMod.States.SukunaFxKit.Seed(centre);
                int segments = Mathf.Clamp(Mathf.RoundToInt(radius * 2.4f) + 20, 20, 72);
                JujutsuGroundField field = ground ? JujutsuGroundField.Sample(centre, radius, Mathf.Clamp(Mathf.RoundToInt(radius) + 10, 12, 24), 2) : null;
                if (field != null && !field.HasFloor)
                {
                    field = null;
                }
                GojoSatoruMod.States.SukunaFxKit.Layered wave = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaImplosion", centre, UnityEngine.Quaternion.identity, colour, null, life);
                if (wave == null)
                {
                    return;
                }
                System.Action<float> draw = delegate (float t)
                {
                    float edge = Mathf.Lerp(radius, radius * 0.06f, JujutsuEase.InCubic(t));
                    float depth = radius * Mathf.Lerp(0.08f, 0.26f, JujutsuEase.InCubic(t));
                    if (field != null)
                    {
                        SukunaFxKit.GroundRing(wave, field, centre.y, Mathf.Max(0.01f, edge - depth), Mathf.Max(0.02f, edge + depth * 0.5f), segments, seed, 0.55f);
                    }
                    else
                    {
                        SukunaFxKit.Ring(wave, Mathf.Max(0.01f, edge - depth), Mathf.Max(0.02f, edge + depth * 0.5f), segments, seed, 0.55f);
                    }
                    // Alpha rises from 0.35 to 1, so the effect brightens toward the end instead
                    // of fading.
                    wave.Envelope(Mathf.Lerp(0.35f, 1f, JujutsuEase.InQuad(t)));
                }; draw(0f);
                JujutsuFxSequence.Run(life).While(draw);
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// A forward cone built once at unit size and then stretched by scale each tick, so the
        /// mesh is never rebuilt.
        /// </summary>
        internal static void Muzzle(UnityEngine.Vector3 at, UnityEngine.Vector3 direction, UnityEngine.Color colour, float radius, float reach, float life)
        {
            if (Resting())
            {
                return;
            }
            try
            {
                UnityEngine.Vector3 forward = direction.sqrMagnitude > 0.0001f ? direction.normalized : UnityEngine.Vector3.forward;
                UnityEngine.Vector3 up = Mathf.Abs(forward.y) > 0.985f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up;
                radius = Mathf.Clamp(radius, 0.05f, 40f);
                reach = Mathf.Clamp(reach, 0.1f, 90f);
                life = Mathf.Clamp(life, 0.06f, 2f);
                GojoSatoruMod.States.SukunaFxKit.Layered front = GojoSatoruMod.States.SukunaFxKit.Shape("SukunaMuzzle", at, UnityEngine.Quaternion.LookRotation(forward, up), colour, null, life);
                if (front == null)
                {
                    return;
                }
                // Unit radius and length let Size(Vector3) set the world size directly, since
                // Shape leaves Sizes at 1 and the layer differences come from Cone.
                GojoSatoruMod.States.SukunaFxKit.Cone(front, 1f, 1f, 20, SukunaFxKit.Seed(at));
                JujutsuFxSequence.Run(life).While(delegate (float t)
                {
                    float across = radius * Mathf.Lerp(0.2f, 1f, JujutsuEase.OutQuint(t));
                    float along = reach * Mathf.Lerp(0.25f, 1f, JujutsuEase.OutExpo(t));
                    front.Size(new Vector3(across, across, along));
                    front.Envelope(JujutsuEase.Snap(t, 0.08f));
                });
            }
            catch (System.Exception exception)
            {
                GojoSatoruMod.States.SukunaFxKit.Fail(exception);
            }
        }

        /// <summary>
        /// Quantises the position to 0.01 units, multiplies each axis by its own constant and XORs
        /// them. Int overflow wraps, so the same spot always gives the same seed: (0,0,0) gives 0
        /// and (0.01,0,0) gives 73856093.
        /// </summary>
        internal static int Seed(UnityEngine.Vector3 position)
        {
            return UnityEngine.Mathf.RoundToInt(position.x * 100f) * 73856093 ^ UnityEngine.Mathf.RoundToInt(position.y * 100f) * 19349663 ^ UnityEngine.Mathf.RoundToInt(position.z * 100f) * 83492791;
        }
    }
}
