using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // `jujutsu_grid` - stands a hundred copies of the same character in the title screen, laid
    // out ten across and ten down, each one built a different way.
    //
    //   material   As Is               - the prefab's own materials
    //              Body Material + Tex - a copy of the body material carrying the source's texture
    //              Shader Swapped      - a copy of the source material on the body shader
    //              Fresh From Shader   - `new Material(shader)` carrying the source's texture
    //              Body Material Raw   - the body's own material, assigned whole
    //
    //   strip      Nothing             - only the shared behaviours removed
    //              No CharacterModel   - CharacterModel taken off
    //              No Skin Controller  - ModelSkinController taken off
    //              Model + Skins       - both taken off
    //              Force Renderers On  - a per-frame guard re-enables every mesh renderer
    //
    //   geometry   Skinned Mesh        - left as authored
    //              Baked Mesh          - `BakeMesh` off the instance, drawn by a plain MeshRenderer
    //
    //   facing     each build once as-is and once mirrored about the vertical
    public static class JujutsuMenuGrid
    {
        /// <summary>
        /// The grid root's name. A previous grid is found by it and destroyed, and GameObject.Find
        /// sees only active objects.
        /// </summary>
        private const string MarkerName = "JujutsuMenuGrid";
        private const int Columns = 10;
        private const int Rows = 10;
        // Distance along the camera's forward axis at which the cells stand.
        private const float Depth = 24f;

        // On the title screen, `jujutsu_grid` builds the grid and logs every cell with its spot
        // and the methods that built it; `jujutsu_grid 0` clears it and puts the line-up back.
        [ConCommand(
            commandName = "jujutsu_grid",
            helpText = "jujutsu_grid [0] - stands a hundred differently built Gojos in the title screen, or with 0 clears them and puts the line-up back.")]
        public static void CcJujutsuGrid(ConCommandArgs args)
        {
            // No argument, or anything other than "0" or "false" in any case, builds the grid.
            bool on = args.Count == 0 || (args[0] != "0" && !args[0].Equals("false", StringComparison.OrdinalIgnoreCase));
            GameObject gridObject = GameObject.Find(MarkerName);
            if (gridObject) UnityEngine.Object.Destroy(gridObject);
            if (!on)
            {
                Debug.Log("jujutsu_grid: cleared; standing the line-up back up.");
                JujutsuMainMenuDisplay.Rebuild();
                return;
            }
            Camera camera = JujutsuMainMenuDisplay.FindMenuCamera();
            if (!camera)
            {
                Debug.Log("jujutsu_grid: no camera to measure the grid against. This belongs on the title screen.");
                return;
            }
            // The line-up is removed only once a camera is found, so a failed call leaves the menu
            // untouched.
            JujutsuMainMenuDisplay.DestroyLineUp();
            Build(camera);
            Debug.Log("jujutsu_grid: 100 copies standing. " +
                      "Every cell is in the log with its place on the screen and the four methods that made it. " +
                      "jujutsu_grid 0 puts the line-up back.");
        }

        internal static void Build(Camera camera)
        {
            GameObject gridObject = GameObject.Find(MarkerName);
            if (gridObject) UnityEngine.Object.Destroy(gridObject);

            GameObject prefab = FindGojoDisplayPrefab();
            if (!prefab)
            {
                Plugin.Log.LogWarning("grid: gojo displayPrefab=none");
                return;
            }
            Material bodyMaterial = FindBodyMaterial();
            Plugin.Log.LogInfo(
                "grid: building copies=100 " +
                "cell0=topLeft,shipped " +
                "fill=rowMajor " +
                "bodyMaterial=" + (bodyMaterial
                    ? "'" + bodyMaterial.name + "' shader='" + (bodyMaterial.shader ? bodyMaterial.shader.name : "none") + "'"
                    : "MISSING materialMethods=skipped"));

            GameObject root = new GameObject(MarkerName);
            // Cells are instantiated under this inactive parent, so their Awake and OnEnable wait
            // until Prepare has stripped and reworked them.
            GameObject nursery = new GameObject("JujutsuMenuGridNursery");
            nursery.transform.SetParent(root.transform, false);
            nursery.SetActive(false);

            // 5 materials × 5 strips × 2 geometries × 2 facings = 100, one per cell. Material is
            // the outer loop and facing the inner, so each build sits next to its mirror and each
            // material fills 20 cells, two rows. Adding an enum member breaks the count. Spot's
            // Lerp clamps, so extra cells would pile onto the bottom row.
            List<Variant> variants = new List<Variant>(100);
            foreach (MaterialMethod material in (MaterialMethod[])Enum.GetValues(typeof(MaterialMethod)))
                foreach (StripMethod strip in (StripMethod[])Enum.GetValues(typeof(StripMethod)))
                    foreach (GeometryMethod geometry in (GeometryMethod[])Enum.GetValues(typeof(GeometryMethod)))
                        for (int mirrored = 0; mirrored < 2; mirrored++)
                            variants.Add(new Variant
                            {
                                Material = material,
                                Strip = strip, Geometry = geometry, Mirrored = mirrored == 1,
                            });

            for (int i = 0; i < variants.Count; i++)
            {
                Variant variant = variants[i];
                variant.Cell = UnityEngine.Object.Instantiate(prefab, nursery.transform);
                variant.Cell.name = "GojoGrid" + i.ToString("000");
                variant.Spot = Spot(i);
                Prepare(variant, bodyMaterial);

                // This sets only the cell's own flag. Under the inactive nursery it is still not
                // live.
                variant.Cell.SetActive(true);
                Place(variant.Cell, camera, variant.Spot);

                // Parented after the spot is written, keeping its world placement.
                variant.Cell.transform.SetParent(root.transform, true);
                // Variant is a struct, so the copy must be written back or Cell and Spot are lost.
                variants[i] = variant;
            }

            // Baking runs once the cells are live.
            nursery.SetActive(true);
            for (int i = 0; i < variants.Count; i++)
            {
                // Baking reads the live pose, so it runs only after every cell is active.
                // Mirroring by negative scale is already in place.
                if (variants[i].Geometry == GeometryMethod.Baked)
                    Bake(variants[i].Cell);
                if (variants[i].Strip == StripMethod.ForceRenderersOn)
                    variants[i].Cell.AddComponent<GridRendererWatchdog>();
            }

            for (int i = 0; i < variants.Count; i++)
                Plugin.Log.LogInfo(
                    "grid: cell=" + i.ToString("000") + " spot=" +
                    "(" + variants[i].Spot.x.ToString("0.00") + ", " + variants[i].Spot.y.ToString("0.00") + ") " +
                    "material=" + variants[i].Material + " " +
                    "strip=" + variants[i].Strip + " " +
                    "geometry=" + variants[i].Geometry + " " +
                    "mirrored=" + (variants[i].Mirrored ? "yes" : "no") + " -> " +
                    Describe(variants[i].Cell));
        }

        // --------------------------------------------------------------
        // Placement
        // --------------------------------------------------------------

        // Viewport edges of the grid.
        private const float Left = 0.06f;
        private const float Right = 0.94f;
        private const float Top = 0.92f;
        private const float Bottom = 0.1f;

        // Row-major order, left to right, top to bottom - cell `0` is the top-left corner.
        private static Vector2 Spot(int index)
        {
            // For example, index 23 gives column 3 and row 2. That yields x = 0.06 + 0.88 × 3/9 ≈
            // 0.353 and y = 0.92 − 0.82 × 2/9 ≈ 0.738.
            int column = index % Columns, row = index / Columns;
            return new Vector2(
                Mathf.Lerp(Left, Right, column / (float)(Columns - 1)),
                Mathf.Lerp(Top, Bottom, row / (float)(Rows - 1)));
        }

        private static void Place(GameObject cell, Camera camera, Vector2 spot)
        {
            // The z of a viewport point is the distance from the camera in world units.
            Vector3 world = camera.ViewportToWorldPoint(new Vector3(spot.x, spot.y, Depth));

            // Faces the camera about the vertical only, so the camera's pitch doesn't tilt the cell.
            Vector3 toward = camera.transform.position - world;
            toward.y = 0f;
            // A camera straight above the cell leaves no horizontal direction. The camera's
            // flattened back vector is used instead, and world forward if that is vertical too.
            if (toward.sqrMagnitude < 1e-4f)
            {
                toward = -camera.transform.forward;
                toward.y = 0f;
            }

            cell.transform.SetPositionAndRotation(
                world, Quaternion.LookRotation(
                    toward.sqrMagnitude > 1e-4f ? toward.normalized : Vector3.forward,
                    Vector3.up));
        }

        // --------------------------------------------------------------
        // The variants
        // --------------------------------------------------------------

        // Every part of the build that varies happens here, while the cell is still inactive in
        // the nursery.
        private static void Prepare(Variant variant, Material bodyMaterial)
        {
            GameObject cell = variant.Cell;

            // Taken off every cell, so they are not part of what's under test.
            Strip<GojoSatoruMod.Visuals.GojoOutfitBuilder>(cell);
            Strip<SukunaMixamoAnimationDriver>(cell);
            Strip<JujutsuFootPlanting>(cell);
            Strip<JujutsuClothChains>(cell);
            Strip<GojoArmClearance>(cell);
            // Animators are switched off so no cell moves and the cells differ only in the methods
            // under test.
            foreach (Animator animator in cell.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;

            StripMethod strip = variant.Strip;
            if (strip == StripMethod.NoCharacterModel || strip == StripMethod.NoModelAndNoSkins)
                Strip<CharacterModel>(cell);
            if (strip == StripMethod.NoSkinController || strip == StripMethod.NoModelAndNoSkins)
                Strip<ModelSkinController>(cell);

            // Without a body material every cell keeps its own materials, whatever its material
            // method. The log line above reports this as skipped.
            if (variant.Material != MaterialMethod.AsIs && bodyMaterial)
            {
                Shader sourceShader = bodyMaterial.shader;
                foreach (Renderer renderer in cell.GetComponentsInChildren<Renderer>(true))
                {
                    // Only skinned renderers that have a material are rebuilt.
                    if (!(renderer is SkinnedMeshRenderer) || !renderer.sharedMaterial) continue;
                    renderer.sharedMaterial = BuildMaterial(
                        variant.Material, renderer.sharedMaterial, bodyMaterial, sourceShader);
                }
            }

            // The same geometry mirrored about the vertical.
            if (variant.Mirrored)
            {
                Vector3 scale = cell.transform.localScale;
                scale.x = -scale.x;
                cell.transform.localScale = scale;
            }
        }

        private static void Strip<T>(GameObject cell) where T : Component
        {
            foreach (T component in cell.GetComponentsInChildren<T>(true))
                UnityEngine.Object.DestroyImmediate(component);
        }

        // Every method but the raw one works on a fresh material and leaves the source's own
        // slots alone.
        private static Material BuildMaterial(
            MaterialMethod method, Material current, Material bodyMaterial, Shader shader)
        {
            // The texture is read before any copy is made. A material without _MainTex gives null,
            // and the new material keeps its own texture.
            Texture sourceTexture = current.HasProperty("_MainTex") ? current.GetTexture("_MainTex") : null;
            switch (method)
            {
                case MaterialMethod.BodyMaterialWithTexture:
                {
                    Material material = UnityEngine.Object.Instantiate(bodyMaterial);
                    material.name = "matGridBodyPlusTexture";
                    if (sourceTexture && material.HasProperty("_MainTex"))
                        material.SetTexture("_MainTex", sourceTexture);
                    return material;
                }
                case MaterialMethod.ShaderSwapped:
                {
                    Material material = UnityEngine.Object.Instantiate(current);
                    material.name = "matGridShaderSwapped";
                    if (shader) material.shader = shader;
                    return material;
                }
                case MaterialMethod.FreshFromShader:
                {
                    // With no shader there is nothing to build from, so the current material is
                    // kept.
                    if (!shader) return current;
                    Material material = new Material(shader) { name = "matGridFresh" };
                    if (sourceTexture && material.HasProperty("_MainTex"))
                        material.SetTexture("_MainTex", sourceTexture);
                    return material;
                }
                case MaterialMethod.BodyMaterialRaw:
                    // This is the very instance the body prefab uses, shared by every cell that
                    // takes it, not a copy.
                    return bodyMaterial;
                default:
                    return current;
            }
        }

        private struct Variant
        {
            internal MaterialMethod Material;
            internal StripMethod Strip;
            internal GeometryMethod Geometry;
            internal bool Mirrored;
            internal GameObject Cell;
            internal Vector2 Spot;
        }

        private enum MaterialMethod { AsIs, BodyMaterialWithTexture, ShaderSwapped, FreshFromShader, BodyMaterialRaw }
        private enum StripMethod { Nothing, NoCharacterModel, NoSkinController, NoModelAndNoSkins, ForceRenderersOn }
        private enum GeometryMethod { Skinned, Baked }

        private sealed class GridRendererWatchdog : MonoBehaviour
        {
            /// <summary>
            /// This runs late each frame, so a renderer disabled earlier in the frame is on again
            /// before drawing, with shadows forced on.
            /// </summary>
            private void LateUpdate()
            {
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                    renderer.enabled = true;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }
        }

        private static void Bake(GameObject cell)
        {
            foreach (SkinnedMeshRenderer skinned in cell.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Disabled renderers are skipped, so a renderer turned off beforehand gets no
                // baked copy.
                if (!skinned.sharedMesh || !skinned.enabled) continue;
                Mesh baked = new Mesh { name = "meshGridBaked" };
                try { skinned.BakeMesh(baked); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("grid: bake failed renderer=" + skinned.name + " ex=" + exception.Message);
                    continue;
                }
                GameObject holder = new GameObject(skinned.name + "Baked") { layer = skinned.gameObject.layer };
                // BakeMesh output is in the skinned renderer's local space, so the holder sits at
                // its local origin under it.
                holder.transform.SetParent(skinned.transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = baked;
                MeshRenderer rendererOut = holder.AddComponent<MeshRenderer>();
                rendererOut.sharedMaterial = skinned.sharedMaterial;
                rendererOut.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Disabling the skinned renderer leaves only the baked copy drawing.
                skinned.enabled = false;
            }
        }

        private static string Describe(GameObject cell)
        {
            int live = 0;
            HashSet<string> shaders = new HashSet<string>();
            foreach (Renderer renderer in cell.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                // Only renderers that are enabled and active in the hierarchy are counted as live.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                live++;
                if (renderer.sharedMaterial && renderer.sharedMaterial.shader)
                    shaders.Add(renderer.sharedMaterial.shader.name);
            }
            // The live renderers and the shaders the cell ended with.
            return "renderers=" + live + " shaders=[" + string.Join(" | ", shaders) + "]";
        }

        // --------------------------------------------------------------
        // Sources
        // --------------------------------------------------------------

        // The body prefab's first skinned renderer whose material can draw the skin.
        private static Material FindBodyMaterial()
        {
            GameObject body = GojoSurvivor.BodyPrefab;
            if (!body) return null;
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
                if (renderer is SkinnedMeshRenderer && MixamoCharacterModel.CanDrawSkin(renderer.sharedMaterial))
                    return renderer.sharedMaterial;
            return null;
        }

        private static GameObject FindGojoDisplayPrefab()
        {
            foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
                if (character.Key == "Gojo" && character.Survivor) return character.Survivor.displayPrefab;
            return null;
        }
    }
}
