/*
 * Replaces a game character prefab's visible model with a skinned rig read from a custom binary
 * model file, and keeps the prefab's own renderers visible if any stage fails. Apply drives the
 * whole path: LoadModel parses and validates the file once per instance, BuildSkeleton and
 * BuildOutfitGroups create the transform hierarchy, BuildMeshes turns each mesh record into a
 * SkinnedMeshRenderer with a compacted bone list and a shared material, and StandOnTheGround
 * shifts the result vertically to meet the lowest foot-like transform. Materials are cloned from a
 * template found on the prefab. Textures come through a per-instance cache whose load callback
 * later decides alpha cutout. When named outfits are supplied, each outfit group becomes a SkinDef
 * that activates only its own group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// One instance holds the parsed model, the remembered template material and the texture and
    /// cutout caches, so repeated Apply calls on different prefabs reuse one file read and one set
    /// of textures.
    /// </summary>
    internal sealed class MixamoCharacterModel
    {
        /// <summary>
        /// File name that LoadModel looks up under the assets folder through
        /// JujutsuAssetPaths.Find.
        /// </summary>
        private readonly string modelFileName;
        /// <summary>
        /// Subfolder of assets that LoadTexture searches for each mesh's texture name.
        /// </summary>
        private readonly string textureDirectoryName;
        /// <summary>
        /// Keyed ordinally by texture name. It also holds null for textures that were missing or
        /// failed to decode, so each name is searched, audited and warned about at most once per
        /// instance.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Prefixes every created object, mesh, material, texture and skin name and appears in each
        /// log line.
        /// </summary>
        private readonly string label;
        /// <summary>
        /// Uniform factor on the imported container, so it also scales the heights that
        /// StandOnTheGround measures and the lift it computes.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Handed to the animation driver in Apply before the driver is given its bones.
        /// </summary>
        private readonly string animationFileName;
        /// <summary>
        /// Assigned only after a complete parse; a file that throws leaves it null, so the next
        /// Apply reads the file again.
        /// </summary>
        private ModelData cachedModel;
        /// <summary>
        /// Last drawable template found by FindTemplateMaterial, offered as a fallback when a later
        /// prefab has no drawable material of its own.
        /// </summary>
        private Material cachedTemplateMaterial;

        /// <summary>
        /// Optional; when null, Apply attaches no cloth chains.
        /// </summary>
        internal JujutsuClothChains.Lattice ClothLattice { get; set; }
        /// <summary>
        /// Indexed by outfit group number; it names groups, mesh objects and skins, and must have
        /// at least as many entries as there are groups for skins to be built.
        /// </summary>
        internal Outfit[] Outfits { get; set; }
        /// <summary>
        /// Prepended to SKIN_&lt;name&gt;_NAME to form each skin's name token.
        /// </summary>
        internal string TokenPrefix { get; set; }
        /// <summary>
        /// Becomes true only once ConfigureSkins has assigned the new skin array to the controller.
        /// </summary>
        internal bool BuiltSkins { get; private set; }

        /// <summary>
        /// Only stores its arguments; no file, texture or scene object is touched until Apply runs.
        /// </summary>
        internal MixamoCharacterModel(
            string label,
            string modelFileName,
            string textureDirectoryName,
            float scale,
            string animationFileName)
        {
            this.label = label;
            this.modelFileName = modelFileName;
            this.textureDirectoryName = textureDirectoryName;
            this.scale = scale;
            this.animationFileName = animationFileName;
        }

        /// <summary>
        /// Returns true when the imported rig has replaced the prefab's renderers, and false when
        /// any stage declines or throws; on false the prefab keeps its original renderers visible.
        /// The steps that only read or build run before the original renderer list is touched, so
        /// an early failure needs nothing but the new root destroyed.
        /// </summary>
        internal bool Apply(GameObject prefab)
        {
            // Declared outside the try so the catch block can undo partial work: the new root to
            // destroy, and the original renderer list, main renderer and renderers this call
            // switched off.
            GameObject importedRoot = null;
            CharacterModel restoreModel = null;
            CharacterModel.RendererInfo[] vanillaInfos = null;
            SkinnedMeshRenderer vanillaMain = null;
            List<Renderer> disabledRenderers = new List<Renderer>();

            try
            {
                // Searched including inactive children; the CharacterModel's transform becomes the
                // parent of everything created below.
                CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
                if (!characterModel)
                {
                    Plugin.Log.LogWarning(
                        "apply: CharacterModel missing model=" + label + " prefab=" + prefab.name);
                    return false;
                }

                ModelData modelData = LoadModel();
                if (modelData == null)
                {
                    Plugin.Log.LogError(
                        "apply: model data load failed model=" + label + " prefab=" + prefab.name + " vanilla=visible");
                    return false;
                }

                // Chosen before anything is built, so a prefab without any usable material leaves
                // no objects behind.
                Material template = FindTemplateMaterial(characterModel);
                if (!template)
                {
                    Plugin.Log.LogError(
                        "apply: no safe material template prefab=" + prefab.name + " vanilla=visible");
                    return false;
                }

                Plugin.Log.LogInfo(
                    "apply: data loaded model=" + label +
                    " prefab=" + prefab.name +
                    " bones=" + modelData.BoneNames.Length +
                    " meshes=" + modelData.Meshes.Length);

                // Captured before the imported root exists, so these arrays hold only the prefab's
                // own renderers and lights for the visibility controller.
                Renderer[] originalRenderers = characterModel.GetComponentsInChildren<Renderer>(true);
                Light[] originalLights = characterModel.GetComponentsInChildren<Light>(true);

                importedRoot = new GameObject(label + "ImportedModel");
                // The root, and every bone, group and mesh object created under it, share the
                // CharacterModel's layer.
                importedRoot.layer = characterModel.gameObject.layer;

                Transform container = importedRoot.transform;
                container.SetParent(characterModel.transform, false);
                container.localPosition = Vector3.zero;

                // The Mixamo export is Z-up. Rotate it into Unity's Y-up.
                container.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                container.localScale = Vector3.one * scale;

                // The skeleton and outfit groups must exist before BuildMeshes, which parents mesh
                // objects to the groups and computes bind poses from the bone transforms.
                Transform[] skeleton = BuildSkeleton(modelData, container);
                GameObject[] outfitGroups = BuildOutfitGroups(modelData, container);
                List<CharacterModel.RendererInfo> rendererInfos = BuildMeshes(
                    modelData,
                    skeleton,
                    container,
                    outfitGroups,
                    template,
                    characterModel.gameObject.layer);
                // Moving the container after bind poses were computed leaves them valid, because
                // bones and meshes move together under it.
                StandOnTheGround(characterModel, container, modelData, skeleton);

                // An empty list would leave the character with nothing to draw, so the new root is
                // discarded and the original renderers stay untouched.
                if (rendererInfos.Count == 0)
                {
                    UnityEngine.Object.DestroyImmediate(importedRoot);
                    Plugin.Log.LogError(
                        "apply: no usable renderers model=" + label + " prefab=" + prefab.name);
                    return false;
                }

                // From here on the prefab itself is modified, so the values needed to undo the
                // change are recorded first for the catch block.
                restoreModel = characterModel;
                vanillaInfos = characterModel.baseRendererInfos;
                vanillaMain = characterModel.mainSkinnedMeshRenderer;
                // Only renderers that were enabled are remembered, so a rollback re-enables
                // exactly those and leaves ones that were already hidden switched off.
                foreach (CharacterModel.RendererInfo inherited in characterModel.baseRendererInfos)
                {
                    if (inherited.renderer)
                    {
                        if (inherited.renderer.enabled)
                        {
                            disabledRenderers.Add(inherited.renderer);
                        }

                        inherited.renderer.enabled = false;
                    }
                }

                // The same array becomes the base renderer list, is passed to
                // JujutsuImportedMaterials, and later serves as every skin's renderer infos.
                CharacterModel.RendererInfo[] importedInfos = rendererInfos.ToArray();
                characterModel.baseRendererInfos = importedInfos;
                JujutsuImportedMaterials.Remember(characterModel, importedInfos);
                // FindMainRenderer relies on importedInfos being in the same order as
                // modelData.Meshes, which BuildMeshes keeps by emitting one entry per mesh.
                characterModel.mainSkinnedMeshRenderer = FindMainRenderer(modelData, importedInfos);
                characterModel.materialsDirty = true;
                characterModel.forceUpdate = true;

                // Extracted in mesh order for the visibility controller, alongside the original
                // renderers and lights captured before the build.
                Renderer[] importedRenderers = new Renderer[importedInfos.Length];
                for (int index = 0; index < importedInfos.Length; index++)
                {
                    importedRenderers[index] = importedInfos[index].renderer;
                }

                importedRoot.AddComponent<GojoModelVisibilityController>()
                    .Configure(originalRenderers, importedRenderers, originalLights);

                // Drive the imported rig with the local Mixamo clip.
                SukunaMixamoAnimationDriver legacyAnimation = importedRoot.AddComponent<SukunaMixamoAnimationDriver>();
                // The clip file is set before Configure hands the driver the bone names and
                // transforms.
                legacyAnimation.UseAnimationFile(animationFileName);
                legacyAnimation.Configure(modelData.BoneNames, skeleton);

                // Receives the same bone name and transform arrays as the animation driver,
                // matched index for index.
                importedRoot.AddComponent<GojoModelAnimator>().Configure(
                    characterModel, modelData.BoneNames, skeleton);

                importedRoot.AddComponent<JujutsuFootPlanting>();

                if (ClothLattice != null)
                {
                    JujutsuClothChains.Attach(importedRoot, skeleton, ClothLattice, label);
                }

                importedRoot.AddComponent<JujutsuRagdoll>();

                // Runs last, once the renderers are in place; single-outfit models return from it
                // without building skins.
                ConfigureSkins(characterModel, prefab, outfitGroups, importedInfos);

                Plugin.Log.LogInfo(
                    "apply: rig applied model=" + label +
                    " prefab=" + prefab.name +
                    " bones=" + modelData.BoneNames.Length +
                    " renderers=" + importedInfos.Length);

                return true;
            }
            catch (Exception exception)
            {
                // Restoring happens only when the exception came after the renderer swap began;
                // before that point vanillaInfos is still null and nothing on the prefab has
                // changed.
                if (restoreModel && vanillaInfos != null)
                {
                    restoreModel.baseRendererInfos = vanillaInfos;
                    restoreModel.mainSkinnedMeshRenderer = vanillaMain;
                    restoreModel.materialsDirty = true;
                    foreach (Renderer disabled in disabledRenderers)
                    {
                        if (disabled)
                        {
                            disabled.enabled = true;
                        }
                    }
                }

                // Destroying the root removes the skeleton, meshes, outfit groups and every
                // component added above in one step.
                if (importedRoot)
                {
                    UnityEngine.Object.DestroyImmediate(importedRoot);
                }

                Plugin.Log.LogError(
                    "apply: failed model=" + label + " prefab=" + prefab.name + " ex=" + exception);
                return false;
            }
        }

        /// <summary>
        /// The lowest foot, toe or ankle transform of the vanilla rig.
        /// </summary>
        private static Transform FindVanillaSole(CharacterModel characterModel)
        {
            // Scans every transform under the CharacterModel, inactive ones included, matching
            // foot, toe or ankle anywhere in the lower-cased name and keeping the lowest world
            // height; on a tie the first one found stays, and null is returned when no name
            // matches.
            Transform lowest = null;
            Transform[] transforms = characterModel.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                string name = transforms[index].name.ToLowerInvariant();
                if (name.Contains("foot") || name.Contains("toe") || name.Contains("ankle"))
                {
                    if (!lowest || transforms[index].position.y < lowest.position.y)
                    {
                        lowest = transforms[index];
                    }
                }
            }

            return lowest;
        }

        /// <summary>
        /// Heights are compared in the CharacterModel's local space: each raw vertex passes through
        /// the container's rotation and scale to world space and back, which works because mesh
        /// objects and outfit groups sit at the container's origin. For example, soleY 0.020 and
        /// meshBottom -0.080 give a lift of +0.100, added to the container's local y, whose parent
        /// is that same space.
        /// </summary>
        private void StandOnTheGround(
            CharacterModel characterModel,
            Transform container,
            ModelData modelData,
            Transform[] skeletonForGrounding)
        {
            // Lift the imported mesh so its lowest vertex meets the vanilla sole.
            Transform modelRoot = characterModel.transform;
            // Without any foot-like transform there is no reference height, so the mesh stays at
            // its unlifted position.
            Transform sole = FindVanillaSole(characterModel);
            if (!sole)
            {
                Plugin.Log.LogWarning("ground: vanilla foot bone missing model=" + label + " lift=none");
                return;
            }

            // Sentinels that the first vertex replaces; meshTop is tracked only to report the
            // height in the log.
            float meshBottom = float.MaxValue;
            float meshTop = float.MinValue;
            float soleY, delta;
            for (int meshIndex = 0; meshIndex < modelData.Meshes.Length; meshIndex++)
            {
                Vector3[] vertices = modelData.Meshes[meshIndex].Vertices;
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    // Rest-pose vertices from the file are measured, not an animated pose.
                    float y = modelRoot.InverseTransformPoint(container.TransformPoint(vertices[vertex])).y;
                    if (y < meshBottom)
                    {
                        meshBottom = y;
                    }
                    if (y > meshTop)
                    {
                        meshTop = y;
                    }
                }
            }

            // Still at its sentinel only when no mesh contributed a vertex.
            if (meshBottom == float.MaxValue)
            {
                return;
            }

            soleY = modelRoot.InverseTransformPoint(sole.position).y;
            delta = soleY - meshBottom;
            // A lift beyond 0.35 either way is not applied: soleY 0.010 with meshBottom -0.500
            // gives +0.510, so the container keeps its position and a warning is logged.
            if (Mathf.Abs(delta) > 0.35f)
            {
                Plugin.Log.LogWarning(
                    "ground: lift too large model=" + label +
                    " lift=" + delta.ToString("+0.000;-0.000") +
                    " sole=" + sole.name + " " +
                    "soleY=" + soleY.ToString("0.000") +
                    " meshBottom=" + meshBottom.ToString("0.000") + " kept=current");
                return;
            }

            container.localPosition += new Vector3(0f, delta, 0f);
            Plugin.Log.LogInfo(
                "ground: grounded model=" + label +
                " meshBottom=" + meshBottom.ToString("0.000") +
                " sole=" + sole.name +
                " soleY=" + soleY.ToString("0.000") + " " +
                "lift=" + delta.ToString("+0.000;-0.000") +
                " height=" + (meshTop - meshBottom).ToString("0.000") +
                " scale=" + scale.ToString("0.00"));
        }

        /// <summary>
        /// Returns null only when the file is missing. A short or malformed file throws
        /// InvalidDataException, or EndOfStreamException from BinaryReader, and Apply's catch turns
        /// either into a false result. The layout is an 8-byte signature, an Int32 version that
        /// must be 2, the bone count and bone records, then the mesh count and mesh records.
        /// </summary>
        private ModelData LoadModel()
        {
            if (cachedModel != null)
            {
                return cachedModel;
            }

            string path = JujutsuAssetPaths.Find("assets", modelFileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(
                    "load: model data missing model=" + label + " path=" + path);
                return null;
            }

            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                byte[] header =
                {
                    0x53, 0x55, 0x4B, 0x4E, 0x4D, 0x44, 0x4C, 0x31
                };

                // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the
                // explicit length check.
                byte[] actual = reader.ReadBytes(header.Length);
                if (actual.Length != header.Length)
                {
                    throw new InvalidDataException(label + " model header is incomplete.");
                }

                for (int index = 0; index < header.Length; index++)
                {
                    if (actual[index] != header[index])
                    {
                        throw new InvalidDataException(label + " model header is invalid.");
                    }
                }

                int version = reader.ReadInt32();
                if (version != 2)
                {
                    throw new InvalidDataException(
                        "Unsupported " + label + " model version " + version + ".");
                }

                // Each count is bounded before any array is allocated, so a corrupt count cannot
                // request a huge allocation.
                int boneCount = ReadSafeCount(reader, 1, 1024, "bone");
                ModelData data = new ModelData
                {
                    BoneNames = new string[boneCount],
                    ParentIndices = new int[boneCount],
                    BonePositions = new Vector3[boneCount],
                    BoneRotations = new Quaternion[boneCount],
                    BoneScales = new Vector3[boneCount]
                };

                // Each bone record holds a length-prefixed name, an Int32 parent index, a position
                // of 3 floats, a rotation of 4 floats and a scale of 3 floats.
                for (int bone = 0; bone < boneCount; bone++)
                {
                    data.BoneNames[bone] = reader.ReadString();
                    data.ParentIndices[bone] = reader.ReadInt32();
                    data.BonePositions[bone] = ReadVector3(reader);
                    data.BoneRotations[bone] = ReadQuaternion(reader);
                    data.BoneScales[bone] = ReadVector3(reader);

                    // A parent must come earlier in the list, or be -1 for a root, which
                    // guarantees BuildSkeleton has already created it; bone 0 can therefore only
                    // be a root. For example, bone 3 may have parent -1, 0, 1 or 2, but not 3 or
                    // 4.
                    if (data.ParentIndices[bone] >= bone || data.ParentIndices[bone] < -1)
                    {
                        throw new InvalidDataException(
                            label + " bone " + bone + " has an invalid parent.");
                    }
                }

                int meshCount = ReadSafeCount(reader, 1, 128, "mesh");
                data.Meshes = new MeshData[meshCount];

                for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                {
                    // The mesh header fields are read in the order the initializer lists them:
                    // name, outfit index, material name, texture name and a boolean flag.
                    MeshData mesh = new MeshData
                    {
                        Name = reader.ReadString(),
                        OutfitIndex = reader.ReadInt32(),
                        MaterialName = reader.ReadString(),
                        TextureName = reader.ReadString(),
                        IsDecal = reader.ReadBoolean()
                    };

                    // Up to 100000 vertices are accepted, more than 16-bit indices can address,
                    // which is why BuildMeshes may switch to 32-bit indices.
                    int vertexCount = ReadSafeCount(reader, 3, 100000, "vertex");
                    mesh.Vertices = new Vector3[vertexCount];
                    mesh.Normals = new Vector3[vertexCount];
                    mesh.Uvs = new Vector2[vertexCount];
                    mesh.BoneWeights = new BoneWeight[vertexCount];

                    // Per vertex: position, normal, two UV floats, then four Int32 bone indices
                    // followed by four float weights.
                    for (int vertex = 0; vertex < vertexCount; vertex++)
                    {
                        mesh.Vertices[vertex] = ReadVector3(reader);
                        mesh.Normals[vertex] = ReadVector3(reader);
                        mesh.Uvs[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());

                        BoneWeight weight = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(),
                            boneIndex1 = reader.ReadInt32(),
                            boneIndex2 = reader.ReadInt32(),
                            boneIndex3 = reader.ReadInt32(),
                            weight0 = reader.ReadSingle(),
                            weight1 = reader.ReadSingle(),
                            weight2 = reader.ReadSingle(),
                            weight3 = reader.ReadSingle()
                        };

                        // The first bone index must name an existing bone; a violation aborts the
                        // whole load, and nothing is cached.
                        if (weight.boneIndex0 < 0 || weight.boneIndex0 >= boneCount)
                        {
                            throw new InvalidDataException(
                                label + " mesh " + mesh.Name + " vertex " + vertex + " " +
                                "references a bone that does not exist.");
                        }

                        mesh.BoneWeights[vertex] = weight;
                    }

                    // Triangle indices are read as one flat list, and each must fall inside this
                    // mesh's own vertex range.
                    int indexCount = ReadSafeCount(reader, 3, 400000, "index");
                    mesh.Triangles = new int[indexCount];

                    for (int index = 0; index < indexCount; index++)
                    {
                        int value = reader.ReadInt32();
                        if (value < 0 || value >= vertexCount)
                        {
                            throw new InvalidDataException(
                                label + " mesh " + mesh.Name + " has an index out of range.");
                        }

                        mesh.Triangles[index] = value;
                    }

                    data.Meshes[meshIndex] = mesh;
                }

                cachedModel = data;
                return data;
            }
        }

        /// <summary>
        /// Reads one Int32 and accepts it only within the inclusive range; with minimum 1 and
        /// maximum 128, a stored 0 or 129 throws and 128 passes.
        /// </summary>
        private static int ReadSafeCount(
            BinaryReader reader,
            int minimum,
            int maximum,
            string what)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
            {
                throw new InvalidDataException("Implausible " + what + " count " + value + ".");
            }

            return value;
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Components are read in x, y, z, w order to match the Quaternion constructor, and the
        /// rotation is used as stored.
        /// </summary>
        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            return new Quaternion(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
        }

        /// <summary>
        /// Creates one GameObject per bone in file order, parents it to its already-built parent
        /// or, for a root, to the container, then applies the stored local transform. The returned
        /// array keeps file indices, so bone weights, bone names and skeleton[i] all refer to the
        /// same bone.
        /// </summary>
        private Transform[] BuildSkeleton(ModelData modelData, Transform container)
        {
            Transform[] bones = new Transform[modelData.BoneNames.Length];

            for (int index = 0; index < bones.Length; index++)
            {
                GameObject boneObject = new GameObject(modelData.BoneNames[index]);
                boneObject.layer = container.gameObject.layer;
                Transform boneTransform = boneObject.transform;

                int parentIndex = modelData.ParentIndices[index];
                boneTransform.SetParent(parentIndex >= 0 ? bones[parentIndex] : container, false);
                boneTransform.localPosition = modelData.BonePositions[index];
                boneTransform.localRotation = modelData.BoneRotations[index];
                boneTransform.localScale = modelData.BoneScales[index];

                bones[index] = boneTransform;
            }

            return bones;
        }

        /// <summary>
        /// The group count is one more than the highest outfit index, so indices 0, 0 and 2 give
        /// three groups, with group 1 left empty; negative indices do not raise the count.
        /// </summary>
        private GameObject[] BuildOutfitGroups(ModelData modelData, Transform container)
        {
            int outfitCount = 0;
            for (int index = 0; index < modelData.Meshes.Length; index++)
            {
                int group = modelData.Meshes[index].OutfitIndex;
                if (group >= outfitCount)
                {
                    outfitCount = group + 1;
                }
            }

            // A model whose meshes all share outfit 0 gets no groups; its
            // mesh nodes go straight under the container.
            if (outfitCount <= 1)
            {
                return null;
            }

            GameObject[] groups = new GameObject[outfitCount];
            for (int index = 0; index < outfitCount; index++)
            {
                // Names go through OutfitName, so they fall back to the index when no outfit name
                // is set.
                groups[index] = new GameObject(label + "Outfit" + OutfitName(index));
                groups[index].layer = container.gameObject.layer;
                groups[index].transform.SetParent(container, false);
                // Only the base outfit starts visible.
                groups[index].SetActive(index == 0);
            }

            return groups;
        }

        /// <summary>
        /// Falls back to the index as invariant text, such as "2", when Outfits is unset or too
        /// short, or holds a null or empty entry for that index.
        /// </summary>
        private string OutfitName(int index)
        {
            if (Outfits != null && index < Outfits.Length && Outfits[index] != null &&
                !string.IsNullOrEmpty(Outfits[index].Name))
            {
                return Outfits[index].Name;
            }

            return index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Emits one RendererInfo per mesh record, in file order, with none skipped. Meshes with
        /// the same material and texture name share one material instance, but the cache is created
        /// per call, so each Apply gets its own materials.
        /// </summary>
        private List<CharacterModel.RendererInfo> BuildMeshes(
            ModelData modelData,
            Transform[] skeleton,
            Transform container,
            GameObject[] outfitGroups,
            Material template,
            int layer)
        {
            List<CharacterModel.RendererInfo> rendererInfos =
                new List<CharacterModel.RendererInfo>(modelData.Meshes.Length);
            Dictionary<string, Material> materialCache = new Dictionary<string, Material>(StringComparer.Ordinal);

            for (int meshIndex = 0; meshIndex < modelData.Meshes.Length; meshIndex++)
            {
                MeshData meshData = modelData.Meshes[meshIndex];
                // The initializer assigns in order, so the index format is set before the
                // triangles; meshes above 65535 vertices need 32-bit indices to hold their larger
                // index values.
                Mesh mesh = new Mesh
                {
                    name = "mesh" + label + "_" + meshData.MaterialName,
                    indexFormat = meshData.Vertices.Length > 65535
                        ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16,
                    vertices = meshData.Vertices,
                    normals = meshData.Normals,
                    uv = meshData.Uvs,
                    triangles = meshData.Triangles
                };

                // When groups exist the outfit name is appended, keeping object names distinct
                // across outfits that reuse a material name.
                GameObject meshObject = new GameObject(
                    outfitGroups == null ? meshData.MaterialName : meshData.MaterialName + "_" + OutfitName(meshData.OutfitIndex));
                meshObject.layer = layer;
                Transform meshTransform = meshObject.transform;
                // An outfit index outside the group range, including a negative one, falls back to
                // the container, so no skin toggles that mesh.
                meshTransform.SetParent(
                    outfitGroups != null && (uint)meshData.OutfitIndex < (uint)outfitGroups.Length
                        ? outfitGroups[meshData.OutfitIndex].transform
                        : container,
                    false);

                // Remap each sub-mesh to only the bones it references instead
                // of binding the whole rig.
                BoneWeight[] compactWeights;
                Transform[] compactBones;
                Matrix4x4[] compactBindPoses;
                BuildCompactSkinningData(
                    meshData.BoneWeights,
                    skeleton,
                    out compactWeights,
                    out compactBones,
                    out compactBindPoses);
                mesh.boneWeights = compactWeights;

                // Bind poses come from the bones' current world transforms relative to the mesh
                // object, so the mesh renders undeformed in the pose BuildSkeleton just created.
                Matrix4x4 meshToContainer = meshTransform.localToWorldMatrix;
                for (int index = 0; index < compactBones.Length; index++)
                {
                    compactBindPoses[index] = compactBones[index].worldToLocalMatrix * meshToContainer;
                }

                mesh.bindposes = compactBindPoses;
                mesh.RecalculateBounds();

                // The newline separator keeps pairs such as material "ab" with texture "c" apart
                // from material "a" with texture "bc".
                string materialKey = meshData.MaterialName + "\n" + meshData.TextureName;
                if (!materialCache.TryGetValue(materialKey, out Material material))
                {
                    material = CreateMaterial(template, meshData.MaterialName, meshData.TextureName);
                    materialCache.Add(materialKey, material);
                }

                SkinnedMeshRenderer renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.bones = compactBones;
                // Bone 0 is the root bone of every renderer, and BuildCompactSkinningData includes
                // it in each compact bone list.
                renderer.rootBone = skeleton[0];
                renderer.sharedMaterial = material;
                renderer.updateWhenOffscreen = false;

                // With offscreen updates off, these fixed local bounds decide culling, so they are
                // padded by 3 units of total size, 1.5 on each side, to cover animated poses
                // beyond the rest pose.
                Bounds bounds = mesh.bounds;
                bounds.Expand(3f);
                renderer.localBounds = bounds;

                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = material,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                });
            }

            return rendererInfos;
        }

        /// <summary>
        /// Collects every bone index with a positive weight, plus bone 0, assigns local indices in
        /// ascending order and rewrites each vertex's indices into that local range. For example,
        /// weights on bones 5 and 12 give the list {0, 5, 12}, and a vertex with (5, 0.7), (12,
        /// 0.3) and two zero weights becomes (1, 0.7), (2, 0.3), (0, 0), (0, 0). The bind pose
        /// array is only sized here; BuildMeshes fills it.
        /// </summary>
        private static void BuildCompactSkinningData(
            BoneWeight[] sourceWeights,
            Transform[] skeleton,
            out BoneWeight[] compactWeights,
            out Transform[] compactBones,
            out Matrix4x4[] bindPoses)
        {
            // Seeding with bone 0 keeps the list non-empty even for a mesh without positive
            // weights, and makes local index 0 stand for source bone 0, which Remap falls back to.
            SortedSet<int> used = new SortedSet<int> { 0 };
            for (int vertex = 0; vertex < sourceWeights.Length; vertex++)
            {
                BoneWeight weight = sourceWeights[vertex];
                AddUsedBone(used, weight.boneIndex0, weight.weight0);
                AddUsedBone(used, weight.boneIndex1, weight.weight1);
                AddUsedBone(used, weight.boneIndex2, weight.weight2);
                AddUsedBone(used, weight.boneIndex3, weight.weight3);
            }

            int[] sourceIndices = new int[used.Count];
            Dictionary<int, int> localIndex = new Dictionary<int, int>(used.Count);
            int nextIndex = 0;
            foreach (int sourceIndex in used)
            {
                sourceIndices[nextIndex] = sourceIndex;
                localIndex[sourceIndex] = nextIndex;
                nextIndex++;
            }

            compactBones = new Transform[sourceIndices.Length];
            bindPoses = new Matrix4x4[sourceIndices.Length];
            for (int i = 0; i < sourceIndices.Length; i++)
            {
                compactBones[i] = skeleton[sourceIndices[i]];
            }

            compactWeights = new BoneWeight[sourceWeights.Length];
            for (int vertex = 0; vertex < sourceWeights.Length; vertex++)
            {
                BoneWeight weight = sourceWeights[vertex];
                compactWeights[vertex] = new BoneWeight
                {
                    boneIndex0 = Remap(localIndex, weight.boneIndex0, weight.weight0),
                    boneIndex1 = Remap(localIndex, weight.boneIndex1, weight.weight1),
                    boneIndex2 = Remap(localIndex, weight.boneIndex2, weight.weight2),
                    boneIndex3 = Remap(localIndex, weight.boneIndex3, weight.weight3),
                    weight0 = weight.weight0,
                    weight1 = weight.weight1,
                    weight2 = weight.weight2,
                    weight3 = weight.weight3
                };
            }
        }

        /// <summary>
        /// A zero or negative weight, or a negative index, adds nothing, so such slots never pull a
        /// bone into the list.
        /// </summary>
        private static void AddUsedBone(SortedSet<int> used, int index, float weight)
        {
            if (weight > 0f && index >= 0)
            {
                used.Add(index);
            }
        }

        /// <summary>
        /// A slot with no positive weight, or whose index was never collected, maps to local index
        /// 0; the caller copies the weights as they are.
        /// </summary>
        private static int Remap(Dictionary<int, int> localIndex, int index, float weight)
        {
            return weight > 0f && localIndex.TryGetValue(index, out int value) ? value : 0;
        }

        /// <summary>
        /// Clones the template, clears its normal, emission and detail maps and their keywords,
        /// puts the albedo into whichever of _MainTex or _BaseColorMap exists, and forces a white
        /// tint and black emission. Properties the shader lacks are skipped. A missing texture
        /// leaves the albedo null, and null is assigned as well.
        /// </summary>
        private Material CreateMaterial(Material template, string materialName, string textureName)
        {
            Material material = Material.Instantiate(template);
            material.name = "mat" + label + "_" + materialName;

            Texture2D albedo = LoadTexture(textureName);
            SetTextureIfPresent(material, "_NormalTex", null);
            SetTextureIfPresent(material, "_BumpMap", null);
            SetTextureIfPresent(material, "_EmTex", null);
            SetTextureIfPresent(material, "_EmissionMap", null);
            SetTextureIfPresent(material, "_DetailAlbedoMap", null);
            SetTextureIfPresent(material, "_DetailNormalMap", null);
            SetTextureIfPresent(material, "_MainTex", albedo);
            SetTextureIfPresent(material, "_BaseColorMap", albedo);
            SetColorIfPresent(material, "_Color", Color.white);
            SetColorIfPresent(material, "_MainColor", Color.white);
            SetColorIfPresent(material, "_EmissionColor", Color.black);
            SetColorIfPresent(material, "_EmColor", Color.black);
            material.DisableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");

            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);

            // Cutout is decided from the texture's own transparency once it
            // has loaded.
            AwaitCutoutVerdict(material, textureName);

            return material;
        }

        /// <summary>
        /// Materials still waiting for a verdict, keyed by the texture whose pixels have not
        /// arrived yet.
        /// </summary>
        private readonly Dictionary<string, List<Material>> cutoutWaiting =
            new Dictionary<string, List<Material>>(StringComparer.Ordinal);
        /// <summary>
        /// Per texture name, whether alpha cutout was judged necessary; once an entry exists, later
        /// materials are settled at once.
        /// </summary>
        private readonly Dictionary<string, bool> cutoutDecided =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Called right after LoadTexture, so if the load callback has already run, the stored
        /// verdict is applied at once; otherwise the material is queued for SettleCutout. Materials
        /// without a texture name never get cutout.
        /// </summary>
        private void AwaitCutoutVerdict(Material material, string textureName)
        {
            if (!material || string.IsNullOrEmpty(textureName))
            {
                return;
            }

            if (cutoutDecided.TryGetValue(textureName, out bool masked))
            {
                if (masked)
                {
                    EnableCutout(material);
                }
                return;
            }

            if (!cutoutWaiting.TryGetValue(textureName, out List<Material> waiting))
            {
                waiting = new List<Material>();
                cutoutWaiting[textureName] = waiting;
            }

            waiting.Add(material);
        }

        /// <summary>
        /// Cutout turns on when JujutsuTextures.MaskedShare reports at least 5 percent: a share of
        /// 0.05 enables it, 0.049 does not. The verdict is stored before the queue is drained, the
        /// queue entry is removed either way, and destroyed materials in the queue are skipped.
        /// </summary>
        private void SettleCutout(string textureName, Texture2D texture)
        {
            float share = JujutsuTextures.MaskedShare(texture);
            bool enable = share >= 0.05f;
            cutoutDecided[textureName] = enable;

            if (!cutoutWaiting.TryGetValue(textureName, out List<Material> waiting))
            {
                return;
            }
            cutoutWaiting.Remove(textureName);
            if (!enable)
            {
                return;
            }

            int enabled = 0;
            foreach (Material material in waiting)
            {
                if (material)
                {
                    EnableCutout(material);
                    enabled++;
                }
            }

            Plugin.Log.LogInfo(
                "cutout: alpha test on model=" + label + " texture=" + textureName +
                " masked=" + (share * 100f).ToString("F1") + "% materials=" + enabled);
        }

        /// <summary>
        /// The float is set only when the shader exposes it, but the keyword is always enabled.
        /// </summary>
        private static void EnableCutout(Material material)
        {
            if (material.HasProperty("_EnableCutout")) material.SetFloat("_EnableCutout", 1f);
            material.EnableKeyword("CUTOUT");
        }

        /// <summary>
        /// Guards each clearing step so a template whose shader lacks the property is left alone
        /// for it.
        /// </summary>
        private static void SetTextureIfPresent(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property)) material.SetTexture(property, texture);
        }

        /// <summary>
        /// Same guard for colour properties, used for the white tint and black emission.
        /// </summary>
        private static void SetColorIfPresent(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        /// <summary>
        /// Returns null for an empty name or a missing or undecodable file, and caches that null so
        /// the file is not searched again. TextureAudit records presence only on the first request
        /// for each name, since later requests return from the cache.
        /// </summary>
        private Texture2D LoadTexture(string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
            {
                return null;
            }

            if (textureCache.TryGetValue(textureName, out Texture2D cached))
            {
                return cached;
            }

            string path = JujutsuAssetPaths.Find("assets", textureDirectoryName, textureName);
            Texture2D texture = null;

            bool present = File.Exists(path);
            TextureAudit.Record(textureDirectoryName, textureName, present);

            if (present)
            {
                // The callback settles the cutout verdict once the pixels arrive.
                texture = JujutsuTextures.Load(
                    path,
                    "tex" + label + "_" + Path.GetFileNameWithoutExtension(textureName),
                    TextureWrapMode.Clamp,
                    false,
                    arrived => { SettleCutout(textureName, arrived); });

                // A null result right after Load is logged as a decode failure, and the null is
                // still cached below.
                if (!texture)
                {
                    Plugin.Log.LogWarning(
                        "texture: decode failed model=" + label + " texture=" + textureName);
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    "texture: missing model=" + label + " path=" + path);
            }

            textureCache[textureName] = texture;
            return texture;
        }

        // Rejects effect and distortion shaders and those without a main texture.
        internal static bool CanDrawSkin(Material material)
        {
            // A missing material or shader counts as undrawable.
            if (!material || !material.shader)
            {
                return false;
            }

            // The /FX/ match is case-sensitive, while Distortion matches in any letter case.
            string shader = material.shader.name;
            if (shader.Contains("/FX/") || shader.IndexOf("Distortion", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return material.HasProperty("_MainTex");
        }

        /// <summary>
        /// Tries three sources in order: the first drawable material on this prefab, the drawable
        /// template remembered from an earlier Apply on this instance, then any material at all on
        /// this prefab. A null result makes Apply stop before building anything.
        /// </summary>
        private Material FindTemplateMaterial(CharacterModel characterModel)
        {
            Material material = FirstMaterial(characterModel, true);
            string source = "self";

            // Fall back to the template of a previously applied model.
            if (!material && CanDrawSkin(cachedTemplateMaterial))
            {
                material = cachedTemplateMaterial;
                source = "previous-model";
            }
            if (!material)
            {
                material = FirstMaterial(characterModel, false);
                source = "self-undrawable invisible=maybe";
            }
            // A material from the last fallback is stored only if it is drawable, so a later
            // prefab cannot inherit an undrawable template.
            if (material && CanDrawSkin(material))
            {
                cachedTemplateMaterial = material;
            }

            if (material)
            {
                Plugin.Log.LogInfo(
                    "template: model=" + label + " material=" + material.name +
                    " shader=" + (material.shader ? material.shader.name : "none") +
                    " from=" + source);
            }

            return material;
        }

        /// <summary>
        /// Checks the CharacterModel's base renderer infos first, then every renderer under it
        /// including inactive ones, returning the first match; with mustDrawSkin false, any
        /// non-null material qualifies.
        /// </summary>
        private static Material FirstMaterial(CharacterModel characterModel, bool mustDrawSkin)
        {
            foreach (CharacterModel.RendererInfo rendererInfo in characterModel.baseRendererInfos)
            {
                if (rendererInfo.defaultMaterial && (!mustDrawSkin || CanDrawSkin(rendererInfo.defaultMaterial)))
                {
                    return rendererInfo.defaultMaterial;
                }
            }

            Renderer[] renderers = characterModel.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] && renderers[index].sharedMaterial && (!mustDrawSkin || CanDrawSkin(renderers[index].sharedMaterial)))
                {
                    return renderers[index].sharedMaterial;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the base-outfit renderer whose mesh has the most vertices; on equal counts the
        /// earlier mesh wins. Returns null when no outfit-0 entry has a skinned renderer with a
        /// mesh.
        /// </summary>
        private static SkinnedMeshRenderer FindMainRenderer(
            ModelData modelData,
            CharacterModel.RendererInfo[] rendererInfos)
        {
            SkinnedMeshRenderer best = null;
            int bestVertices = -1;
            // Both arrays are aligned by index; the minimum only guards against a length mismatch.
            int count = Math.Min(modelData.Meshes.Length, rendererInfos.Length);

            for (int index = 0; index < count; index++)
            {
                // Only base-outfit meshes may be the main renderer.
                if (modelData.Meshes[index].OutfitIndex != 0)
                {
                    continue;
                }

                if (!(rendererInfos[index].renderer is SkinnedMeshRenderer renderer) || !renderer.sharedMesh)
                {
                    continue;
                }

                int vertices = renderer.sharedMesh.vertexCount;
                if (vertices > bestVertices)
                {
                    best = renderer;
                    bestVertices = vertices;
                }
            }

            return best;
        }

        // One SkinDef per outfit group, activating exactly its group and
        // leaving the rest hidden.
        private void ConfigureSkins(
            CharacterModel characterModel,
            GameObject prefab,
            GameObject[] outfitGroups,
            CharacterModel.RendererInfo[] rendererInfos)
        {
            // Skins are built only for multi-outfit models with Outfits set; otherwise the
            // prefab's skin setup is left as it is.
            if (outfitGroups == null || Outfits == null)
            {
                return;
            }

            // Every group needs an Outfit entry for its name and icon, so too few entries skip
            // skins entirely and only log a warning.
            if (Outfits.Length < outfitGroups.Length)
            {
                Plugin.Log.LogWarning(
                    "skins: outfits unnamed model=" + label +
                    " outfits=" + outfitGroups.Length + " named=" + Outfits.Length + " offered=default");
                return;
            }

            // An existing controller anywhere under the prefab is reused; otherwise one is added
            // to the CharacterModel's object.
            ModelSkinController controller = prefab.GetComponentInChildren<ModelSkinController>(true);
            if (!controller)
            {
                controller = characterModel.gameObject.AddComponent<ModelSkinController>();
            }

            controller.characterModel = characterModel;

            SkinDef[] skins = new SkinDef[outfitGroups.Length];
            for (int index = 0; index < outfitGroups.Length; index++)
            {
                string name = OutfitName(index);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + label + name;
                // The prefix and outfit name are joined directly, so prefix P_ and outfit name 2
                // give P_SKIN_2_NAME.
                skin.nameToken = TokenPrefix + "SKIN_" + name + "_NAME";
                skin.icon = LoadSkinIcon(Outfits[index].IconFile);
                skin.rootObject = characterModel.gameObject;
                skin.baseSkins = Array.Empty<SkinDef>();
                skin.unlockableDef = null;

                SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
                parameters.name = "skinParams" + label + name;
                // Every skin shares the same renderer info array; skins differ only in which group
                // is active.
                parameters.rendererInfos = rendererInfos;
                // Each skin lists every group; with three groups, skin 1 activates group 1 and
                // deactivates groups 0 and 2.
                parameters.gameObjectActivations = new SkinDefParams.GameObjectActivation[outfitGroups.Length];
                for (int group = 0; group < outfitGroups.Length; group++)
                {
                    parameters.gameObjectActivations[group] = new SkinDefParams.GameObjectActivation
                    {
                        gameObject = outfitGroups[group],
                        shouldActivate = group == index
                    };
                }
                // The remaining replacement lists are given empty arrays rather than left null.
                parameters.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
                parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
                parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
                parameters.lightReplacements = Array.Empty<CharacterModel.LightInfo>();

                skin.skinDefParams = parameters;
                // Bake runs once per skin, after its params are attached.
                skin.Bake();
                skins[index] = skin;
            }

            controller.skins = skins;
            BuiltSkins = true;

            Plugin.Log.LogInfo(
                "skins: registered model=" + label + " prefab=" + prefab.name + " count=" + skins.Length);
            // The per-skin log reports each group's direct child count, which is its number of
            // mesh objects.
            for (int index = 0; index < skins.Length; index++)
            {
                Plugin.Log.LogInfo(
                    "  skin=" + index + " token=" + skins[index].nameToken +
                    " group=" + outfitGroups[index].name +
                    " renderers=" + outfitGroups[index].transform.childCount +
                    " active=" + outfitGroups[index].activeSelf +
                    " icon=" + (skins[index].icon ? "loaded" : "<none>"));
            }
        }

        // Outfit portrait for the skin menu; a missing file leaves the slot blank.
        private Sprite LoadSkinIcon(string iconFile)
        {
            // An empty icon name skips loading and yields no icon, without a log line.
            if (string.IsNullOrEmpty(iconFile))
            {
                return null;
            }

            // The supplied fallback returns null, and a missing sprite is logged below as no
            // portrait.
            Sprite icon = GojoAssets.LoadIcon(iconFile, () => null);
            if (!icon)
            {
                Plugin.Log.LogInfo(
                    "skins: no portrait model=" + label + " path=ui/icons/" + iconFile + ".png icon=none");
            }
            return icon;
        }

        /// <summary>
        /// Supplied by the caller, one per outfit group: Name labels group objects, mesh objects
        /// and skins, and IconFile names the portrait passed to LoadSkinIcon.
        /// </summary>
        internal sealed class Outfit
        {
            internal string Name;
            internal string IconFile;
        }

        /// <summary>
        /// All bone arrays share one length and index, and each ParentIndices entry is -1 or an
        /// earlier bone, as LoadModel enforces.
        /// </summary>
        private sealed class ModelData
        {
            internal string[] BoneNames;
            internal int[] ParentIndices;
            internal Vector3[] BonePositions;
            internal Quaternion[] BoneRotations;
            internal Vector3[] BoneScales;
            internal MeshData[] Meshes;
        }

        /// <summary>
        /// The per-vertex arrays all share the vertex count; Triangles holds indices into them,
        /// range-checked in LoadModel, and OutfitIndex selects the group that BuildMeshes parents
        /// the mesh to.
        /// </summary>
        private sealed class MeshData
        {
            internal string Name;
            internal int OutfitIndex;
            internal string MaterialName;
            internal string TextureName;
            internal bool IsDecal;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] BoneWeights;
            internal int[] Triangles;
        }
    }
}
