using System;
using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// A beating heart that floats above another character's head on the main menu, anchored to a named
    /// bone of the body it belongs to - a chest for Itadori, a head for Nanami - so the marker stays with
    /// the person across every animation instead of darting to match a stream tracking its own previous
    /// frame. Placed before render so nothing trails behind a moving character, and turned toward the
    /// camera so it reads no matter the 3D menu's heading.
    /// </summary>
    internal sealed class JujutsuMenuHeart : MonoBehaviour
    {
        /// <summary>
        /// Rim and Middle are the two ends of the body's gradient; Glow is the halo colour, and its
        /// alpha is scaled by the beat.
        /// </summary>
        static readonly Color Rim = new Color(1f, 0.36f, 0.74f, 1f);
        static readonly Color Middle = new Color(1f, 0.84f, 0.95f, 1f);
        static readonly Color Glow = new Color(1f, 0.42f, 0.8f, 0.2f);

        /// <summary>
        /// The mesh is one unit wide, so at bone scale 1 the heart is 0.165 m across, and 0.0825 m
        /// on a body at half scale.
        /// </summary>
        const float Width = 0.165f;
        /// <summary>
        /// Thickness in mesh units before the width scale: 0.34 × 0.165 ≈ 0.056 m front to back at
        /// scale 1.
        /// </summary>
        const float Depth = 0.34f;
        const float Rise = 0.175f;
        const float Forward = 0.06f;
        const float BobHeight = 0.012f;
        /// <summary>
        /// Rates are cycles per second: the bob repeats every 2.7 s, the sway every 4.3 s, and a
        /// beat every 1.7 s, about 35 a minute.
        /// </summary>
        const float BobRate = 0.37f;
        /// <summary>
        /// Roll in degrees about the view axis, swinging between 8 and 16.
        /// </summary>
        const float Lean = 12f;
        const float LeanSway = 4f;
        const float LeanRate = 0.23f;
        const float BeatSeconds = 1.7f;
        const float BeatSwell = 0.09f;
        /// <summary>
        /// Multiplies the heart's own scale, because the halo is its child, so it grows with the
        /// beat too.
        /// </summary>
        const float HaloSpan = 1.8f;
        const float BodyEmission = 0.44f;

        /// <summary>
        /// Built once and shared by every heart.
        /// </summary>
        static Mesh sharedMesh;
        static Texture2D sharedShade;
        /// <summary>
        /// Keys already logged, so each label's staging and each missing label-and-bone pair is
        /// reported at most once.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);

        Transform bone;
        Camera lens;
        GameObject heart;
        Transform halo;
        Material haloMaterial;
        float born;
        bool failed;

        /// <summary>
        /// Point a heart at <paramref name="boneName"/> under <paramref name="instance"/> before the
        /// instance's first frame. An empty name removes the heart, so a character that stops carrying
        /// one needs nothing else to stop.
        /// </summary>
        internal static void Stage(GameObject instance, string boneName, Camera camera, string label)
        {
            // Unity's null test, so a destroyed instance is ignored too.
            if (!instance) return;

            var behaviour = instance.GetComponent<JujutsuMenuHeart>();
            if (string.IsNullOrEmpty(boneName))
            {
                if (behaviour)
                {
                    // Destroy waits for the end of the frame; disabling first runs OnDisable now,
                    // so the heart is hidden and Follow unsubscribed before the next render.
                    behaviour.enabled = false;
                    Destroy(behaviour);
                }
                return;
            }

            var found = Find(instance.transform, boneName);
            if (!found)
            {
                // No marker rather than a marker on the body: a heart left above the body's own origin
                // is exactly the miss this component exists to remove, so a bone a skeleton doesn't have
                // is reported once and draws nothing.
                if (behaviour)
                {
                    behaviour.enabled = false;
                    Destroy(behaviour);
                }
                if (reported.Add(label + "\n" + boneName))
                    Plugin.Log.LogWarning("heart: bone not found label=" + label + " bone='" + boneName + "'");
                return;
            }

            // Restaging reuses the component and only repoints it, so one instance never carries
            // two hearts.
            if (!behaviour) behaviour = instance.AddComponent<JujutsuMenuHeart>();
            behaviour.bone = found;
            behaviour.lens = camera;

            // Logged on the first staging of a label, with the width taken from the bone's scale
            // at that moment.
            if (reported.Add(label))
                Plugin.Log.LogInfo("heart: staged label=" + label + " bone='" + boneName + "' " +
                                    string.Format("width={0:0.00}m", Width * Mathf.Abs(found.lossyScale.y)));
        }

        void OnEnable()
        {
            // Reset on every enable, so bob, sway and beat start again from phase zero.
            born = Time.time;
            // onBeforeRender is static and holds this delegate, so every subscription here must be
            // matched in OnDisable.
            Application.onBeforeRender += Follow;
            // The heart is built lazily in Place, so it may not exist yet.
            if (heart) heart.SetActive(true);
        }

        void OnDisable()
        {
            Application.onBeforeRender -= Follow;
            if (heart) heart.SetActive(false);
        }

        void OnDestroy()
        {
            // The heart hangs under this object's parent, not under this object, so it is not
            // removed along with it.
            if (heart) Destroy(heart);
        }

        void Follow()
        {
            // A throw inside the render callback would repeat every frame; the first one is logged
            // and the component turns itself off.
            try { Place(); }
            catch (Exception ex)
            {
                if (!failed)
                {
                    failed = true;
                    Plugin.Log.LogWarning(string.Format("heart: stopped name={0} ex={1}", name, ex));
                }
                enabled = false;
            }
        }

        void Place()
        {
            // Without a bone the heart stays at its last pose.
            if (!bone) return;
            if (!lens)
            {
                // Looked up here when no camera was staged or it was destroyed, and retried every
                // frame until one exists.
                lens = JujutsuMainMenuDisplay.FindMenuCamera();
                if (!lens) return;
            }
            // Build fails only without a surface material; disabling stops it from being retried
            // every frame.
            if (!heart && !Build()) { enabled = false; return; }

            // Tracks the character's own scale, so a hero heart and a child guest's heart keep the
            // proportion the menu gave each body rather than both drawing at one size.
            float scale = Mathf.Abs(bone.lossyScale.y);
            // A collapsed bone would give a zero-size heart, so the last pose is kept instead.
            if (scale < 0.0001f) return;

            float now = Time.time - born;

            // Toward the camera, so the heart reads whichever way the menu's 3D camera is pointed at that
            // moment. Used for the forward push too: lifted along world-up and then faced head-on would
            // slide the marker off whatever bone it belongs to the moment the camera's yaw moves.
            Vector3 toward = lens.transform.position - bone.position;
            // With the camera sitting on the bone the direction is undefined, so the camera's own
            // backward direction is used.
            toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : -lens.transform.forward;

            float bob = Mathf.Sin(now * BobRate * 2f * Mathf.PI) * BobHeight;
            // At scale 1 this is 0.175 m up, plus or minus 0.012 m of bob, and 0.06 m toward the
            // camera.
            Vector3 position = bone.position
                             + Vector3.up * ((Rise + bob) * scale)
                             + toward * (Forward * scale);

            float pulse = Beat(now / BeatSeconds);
            float lean = Lean + Mathf.Sin(now * LeanRate * 2f * Mathf.PI) * LeanSway;

            Transform form = heart.transform;
            // The camera's rotation turns the mesh's -z half, the front, straight at the screen;
            // the lean is a roll on top of it.
            form.SetPositionAndRotation(position,
                lens.transform.rotation * Quaternion.Euler(0f, 0f, lean));
            // The swell reaches about 9% on the first beat and about 5% on the second.
            form.localScale = Vector3.one * (Width * scale * (1f + BeatSwell * pulse));

            // A screen-facing halo behind it, so the shape still reads where the body hides it in shadow.
            if (halo)
            {
                // 0.0825 is half of Width, so the disc sits half a heart-width behind the centre,
                // away from the camera; this offset does not swell.
                halo.SetPositionAndRotation(position - toward * (0.0825f * scale),
                                            lens.transform.rotation);
                if (haloMaterial)
                {
                    var glow = Glow;
                    // Alpha runs from 0.15 between beats to about 0.2 at the first beat.
                    glow.a *= 0.75f + 0.25f * pulse;
                    JujutsuFxMaterials.SetTint(haloMaterial, glow, 0.55f);
                }
            }
        }

        /// <summary>
        /// A lub-dub, the second beat a little over half as strong as the first: two Gaussian swells per
        /// cycle at fixed points, so the rhythm is the same now as a minute from now.
        /// </summary>
        static float Beat(float beats)
        {
            // Fraction of the current beat, in [0, 1) for negative input as well.
            float t = beats - Mathf.Floor(beats);
            // The first swell peaks a tenth into the cycle, 0.17 s at 1.7 s per beat; the second
            // peaks at 0.3, 0.51 s, and is a little broader.
            float lub = (t - 0.10f) / 0.055f;
            float dub = (t - 0.30f) / 0.070f;
            // Peaks come to about 1.0 and 0.55, since each Gaussian is negligible at the other's
            // centre.
            return Mathf.Exp(-lub * lub) + 0.55f * Mathf.Exp(-dub * dub);
        }

        bool Build()
        {
            var shell = JujutsuFxMaterials.CreateSurfaceMaterial("matJujutsuMenuHeart", Color.white);
            if (!shell)
            {
                Plugin.Log.LogWarning("heart: litMaterial=none");
                return false;
            }

            // Placed under the instance's parent rather than the instance, so it takes none of the
            // instance's rotation and its pose is set in world space each frame.
            heart = new GameObject("JujutsuMenuHeart");
            // Same layer, so the same camera culling mask draws it.
            heart.layer = gameObject.layer;
            heart.transform.SetParent(transform.parent, true);

            heart.AddComponent<MeshFilter>().sharedMesh = HeartMesh();
            var bodyRenderer = heart.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(bodyRenderer);

            var shade = Shade();
            // A white tint leaves the texture's colours as they are, and the same texture drives
            // emission so the gradient glows too.
            JujutsuFxMaterials.SetTint(shell, Color.white, BodyEmission);
            JujutsuFxTextures.Apply(shell, shade);
            // Only set where the shader has these properties.
            if (shell.HasProperty("_EmissionMap")) shell.SetTexture("_EmissionMap", shade);
            if (shell.HasProperty("_Glossiness")) shell.SetFloat("_Glossiness", 0.15f);

            bodyRenderer.sharedMaterial = shell;
            JujutsuFxMaterials.Claim(heart, shell);

            // Two crossed radial sheets would paint a star; one screen-facing sheet is a plain disc.
            haloMaterial = JujutsuFxMaterials.CreateLineMaterial("matJujutsuMenuHeartGlow", Glow,
                0.55f, JujutsuFxTextures.Radial);
            if (haloMaterial)
            {
                var disc = JujutsuPrimitives.Quad("JujutsuMenuHeartGlow",
                    heart.transform.position, false);
                disc.layer = heart.layer;
                halo = disc.transform;
                // Parented with its world position kept, so the scale below is relative to the
                // heart.
                halo.SetParent(heart.transform, true);
                halo.localScale = Vector3.one * HaloSpan;

                var discRenderer = disc.GetComponent<MeshRenderer>();
                JujutsuFxMaterials.PrepareRenderer(discRenderer);
                discRenderer.sharedMaterial = haloMaterial;
                JujutsuFxMaterials.Claim(heart, haloMaterial);
            }
            return true;
        }

        /// <summary>
        /// A pale core deepening to hot pink around the rim. It serves both as the lit surface's texture
        /// and as its own emission.
        /// </summary>
        static Texture2D Shade()
        {
            if (!sharedShade)
            {
                // Only u matters: 0 at the middle of each face and 1 at the silhouette. Below 0.15
                // it is all Middle, above 0.95 all Rim.
                sharedShade = JujutsuFxTextures.Build("texJujutsuMenuHeart", 32, (u, v) =>
                {
                    float r = Mathf.SmoothStep(0.15f, 0.95f, u);
                    return Color.Lerp(Middle, Rim, r);
                });
            }
            return sharedShade;
        }

        /// <summary>
        /// Rotational sweep of the parametric heart outline - every point lies on one curve from the
        /// cleft up to the tip and back down, so the silhouette reads from any heading - with the cleft
        /// cut straight down the middle. Centred on its own middle, which <see cref="Place"/> treats as
        /// the pivot.
        /// </summary>
        static Mesh HeartMesh()
        {
            if (sharedMesh) return sharedMesh;

            // Points around the curve; with Edge at 6 rings, each side has 6 × 56 + 1 = 337
            // vertices.
            const int Segments = 56;
            var outline = new Vector2[Segments];
            for (int i = 0; i < Segments; i++)
            {
                float t = i * 2f * Mathf.PI / Segments;
                float s = Mathf.Sin(t);
                float x = 16f * s * s * s;
                float y = 13f * Mathf.Cos(t) - 5f * Mathf.Cos(2f * t)
                        - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t);
                // x spans ±16 and y roughly -17 to 12; shifting y by 2.45 and dividing by 32 gives
                // a shape one unit wide and about ±0.45 tall around the origin.
                outline[i] = new Vector2(x, y + 2.45f) / 32f;
            }

            // 0 at the cut, 1 at the widest point, carried in the first texture coordinate.
            const int Edge = 6;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            for (int side = 0; side < 2; side++)
            {
                // 0 is the front and 1 the back, and the two must walk the rim in opposite directions.
                float sign = side == 0 ? -1f : 1f;
                // Index of this side's centre vertex; ring k's points start at cut + 1 + (k - 1) ×
                // Segments.
                int cut = vertices.Count;

                vertices.Add(new Vector3(0f, 0f, sign * Depth * 0.5f));
                uvs.Add(new Vector2(0f, 0.5f));

                for (int ring = 1; ring <= Edge; ring++)
                {
                    // Quarter-circle profile in 15° steps: ring 1 sits at radius sin 15° ≈ 0.26
                    // near the face's centre, ring 6 on the full outline at z = 0.
                    float angle = ring * (0.5f * Mathf.PI) / Edge;
                    float radius = Mathf.Sin(angle);
                    float z = sign * Depth * 0.5f * Mathf.Cos(angle);
                    for (int i = 0; i < Segments; i++)
                    {
                        vertices.Add(new Vector3(outline[i].x * radius, outline[i].y * radius, z));
                        uvs.Add(new Vector2(radius, 0.5f));
                    }
                }

                for (int i = 0; i < Segments; i++)
                {
                    // Wraps the last point back to the first to close each ring.
                    int j = (i + 1) % Segments;
                    // Fan from the centre vertex to the first ring.
                    Facet(triangles, side, cut, cut + 1 + i, cut + 1 + j);
                    for (int ring = 1; ring < Edge; ring++)
                    {
                        // Quad between the previous ring and this one, split into two triangles.
                        int a = cut + 1 + (ring - 1) * Segments;
                        int b = a + Segments;
                        Facet(triangles, side, a + i, b + i, b + j);
                        Facet(triangles, side, a + i, b + j, a + j);
                    }
                }
            }

            // HideAndDontSave keeps the cached mesh out of the scene and out of unused-asset
            // unloading, so the static reference stays valid.
            sharedMesh = new Mesh { name = "meshJujutsuMenuHeart", hideFlags = HideFlags.HideAndDontSave };
            sharedMesh.SetVertices(vertices);
            sharedMesh.SetUVs(0, uvs);
            // Explicit, so the skin faces outward on both halves instead of depending on which winding
            // the lathe happens to produce.
            sharedMesh.SetTriangles(triangles, 0);
            // Normals are derived from the triangles, so they must come after them.
            sharedMesh.RecalculateNormals();
            sharedMesh.RecalculateBounds();
            return sharedMesh;
        }

        /// <summary>
        /// Side 1 is the mirror of side 0, so its order is reversed to point outward too.
        /// </summary>
        static void Facet(List<int> triangles, int side, int a, int b, int c)
        {
            triangles.Add(a);
            if (side == 0) { triangles.Add(b); triangles.Add(c); }
            else { triangles.Add(c); triangles.Add(b); }
        }

        static Transform Find(Transform root, string boneName)
        {
            // Includes inactive children and the root itself; the first exact, case-sensitive
            // match in hierarchy order wins.
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] && string.Equals(all[i].name, boneName, StringComparison.Ordinal))
                    return all[i];
            return null;
        }
    }
}
