/*
 * Replaces a character prefab's body with a model read from a custom binary file and a texture
 * file, both loaded once and held in static caches. Apply parses the data and copies a material
 * from the existing renderers as a template. It then builds one unskinned MeshRenderer per mesh
 * under a rotated, scaled container, swaps those into the CharacterModel's renderer list and
 * disables the old renderers. A GojoModelVisibilityController added alongside turns the old
 * renderers and any given lights off, and the new renderers on, at Awake, on each Configure call
 * and on every LateUpdate. Exceptions in Apply are logged and reported as a false result.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Visuals
{
    internal static class GojoImportedModel
    {
        private const string ModelFileName = "gojo.model";
        private const string TextureFileName = "gojo.png";

        /// <summary>
        /// Static, so every prefab shares one parsed model and one texture; a missing file or a
        /// failed parse is never cached.
        /// </summary>
        private static ModelData cachedModel;
        private static Texture2D cachedTexture;
        /// <summary>
        /// Holds the last template found; FindTemplateMaterial falls back to it when a model has no
        /// default material.
        /// </summary>
        private static Material cachedTemplateMaterial;

        internal static bool Apply(GameObject prefab)
        {
            try
            {
                CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
                if (!characterModel)
                {
                    Plugin.Log.LogWarning("apply: CharacterModel missing prefab=" + prefab.name);
                    return false;
                }

                // Collected before the imported objects are parented under the model, so the new
                // renderers are not in this list and are never hidden with it; it covers every
                // renderer under the model, not only those in baseRendererInfos.
                Renderer[] vanillaRenderers = characterModel.GetComponentsInChildren<Renderer>(true);
                ModelData modelData = LoadModel();
                Texture2D texture = LoadTexture();
                Material template = FindTemplateMaterial(characterModel);
                // Nothing has been created yet, so returning here leaves the prefab untouched.
                if (modelData == null || !texture || !template)
                {
                    return false;
                }

                GameObject visualRoot = new GameObject("GojoImportedModel");
                visualRoot.layer = characterModel.gameObject.layer;

                // The binary asset was exported as -Y up. Keep one animation root and
                // rotate it once rather than approximating that transform on bones.
                Transform container = visualRoot.transform;
                container.SetParent(characterModel.transform, false);
                container.localPosition = Vector3.zero;
                // The -90 degree turn about X and the uniform 0.82 scale apply to every mesh under
                // the container.
                container.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                container.localScale = Vector3.one * 0.82f;

                List<CharacterModel.RendererInfo> meshes = BuildStaticMeshes(modelData, container, template, texture);
                // BuildStaticMeshes throws instead of skipping a bad mesh, so this check rejects a
                // file that declares zero meshes.
                if (meshes.Count != modelData.Meshes.Length || meshes.Count == 0)
                {
                    Object.Destroy(visualRoot);
                    Plugin.Log.LogError("apply: static model validation failed prefab=" + prefab.name + " vanilla=visible");
                    return false;
                }

                // Vanilla renderers are retained but stay off, so the Commando
                // body never renders underneath the Gojo visual.
                for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
                {
                    CharacterModel.RendererInfo info = characterModel.baseRendererInfos[i];
                    if (info.renderer) info.renderer.enabled = false;
                }

                // The imported infos replace the list only after validation; the two flags are set
                // so the CharacterModel refreshes for the new renderers and materials.
                characterModel.baseRendererInfos = meshes.ToArray();
                characterModel.materialsDirty = true;
                characterModel.forceUpdate = true;
                // The controller gets both arrays so it can keep the vanilla renderers off and the
                // imported ones on every frame.
                GojoModelVisibilityController visibility = visualRoot.AddComponent<GojoModelVisibilityController>();
                Renderer[] gojoRenderers = new Renderer[meshes.Count];
                for (int a = 0; a < meshes.Count; a++) gojoRenderers[a] = meshes[a].renderer;
                visibility.Configure(vanillaRenderers, gojoRenderers);
                visualRoot.AddComponent<GojoModelAnimator>().Configure(characterModel, null, null);
                visualRoot.AddComponent<JujutsuFootPlanting>();
                visualRoot.AddComponent<JujutsuRagdoll>();

                Plugin.Log.LogInfo(
                    "apply: fallback model applied prefab=" + prefab.name +
                    " staticRenderers=" + meshes.Count +
                    " cpuSkinning=off vanillaHidden=" + vanillaRenderers.Length);
                return true;
            }
            catch (System.Exception exception)
            {
                // Load, validation and setup exceptions, including a truncated or malformed file,
                // all end here as a false result.
                Plugin.Log.LogError("apply: build failed ex=" + exception);
                return false;
            }
        }

        private static ModelData LoadModel()
        {
            // Once a load has succeeded the file is not opened again.
            if (cachedModel != null) return cachedModel;

            string path = JujutsuAssetPaths.Find("assets", ModelFileName);
            // A missing file is a soft failure returning null; a malformed one throws.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("load: model data missing path=" + path);
                return null;
            }

            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new BinaryReader(stream);

            // Layout, little-endian as BinaryReader reads it: this 8-byte ASCII tag, an int32
            // version, the bone table, then the mesh table.
            byte[] expectedHeader = Encoding.ASCII.GetBytes("GOJOMDL1");
            byte[] header = reader.ReadBytes(expectedHeader.Length);
            if (header.Length != expectedHeader.Length)
            {
                throw new InvalidDataException("Gojo model header is incomplete.");
            }

            for (int i = 0; i < expectedHeader.Length; i++)
            {
                if (header[i] != expectedHeader[i])
                {
                    throw new InvalidDataException("Gojo model header is invalid.");
                }
            }

            // Only version 1 is accepted; any other value throws.
            int version = reader.ReadInt32();
            if (version != 1)
            {
                throw new InvalidDataException("Unsupported Gojo model version " + version + ".");
            }

            // A negative count makes the array allocation throw, and a count that runs past the
            // end of the file makes a later read throw EndOfStreamException.
            int boneCount = reader.ReadInt32();
            ModelData modelData = new ModelData
            {
                BoneNames = new string[boneCount],
                ParentIndices = new int[boneCount],
                BonePositions = new Vector3[boneCount],
                BoneRotations = new Quaternion[boneCount],
                BoneScales = new Vector3[boneCount]
            };

            for (int i = 0; i < boneCount; i++)
            {
                // Per bone: a length-prefixed string, int32 parent index, position (3 floats),
                // rotation as x, y, z, w (4 floats) and scale (3 floats), so 44 bytes follow the
                // name.
                modelData.BoneNames[i] = reader.ReadString();
                modelData.ParentIndices[i] = reader.ReadInt32();
                modelData.BonePositions[i] = ReadVector3(reader);
                modelData.BoneRotations[i] = ReadQuaternion(reader);
                modelData.BoneScales[i] = ReadVector3(reader);
            }

            int meshCount = reader.ReadInt32();
            modelData.Meshes = new MeshData[meshCount];
            for (int i = 0; i < meshCount; i++)
            {
                // Per mesh: name, int32 material index, int32 vertex count, then 32 bytes per
                // vertex holding position, normal and UV.
                MeshData mesh = new MeshData { Name = reader.ReadString(), MaterialIndex = reader.ReadInt32() };

                int vertexCount = reader.ReadInt32();
                mesh.Vertices = new Vector3[vertexCount];
                mesh.Normals = new Vector3[vertexCount];
                mesh.Uvs = new Vector2[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    mesh.Vertices[v] = ReadVector3(reader);
                    mesh.Normals[v] = ReadVector3(reader);
                    mesh.Uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }

                // The index count is independent of the vertex count; ValidateStaticMesh later
                // checks it is a multiple of three and that every index is in range.
                int triangleIndexCount = reader.ReadInt32();
                mesh.Triangles = new int[triangleIndexCount];
                for (int t = 0; t < triangleIndexCount; t++) mesh.Triangles[t] = reader.ReadInt32();

                // These arrays are part of the binary schema. Static combat
                // rendering ignores them, but they must be consumed to keep
                // the mesh vertex streams aligned and to preserve the asset.
                int weightedBoneCount = reader.ReadInt32();
                mesh.SkeletonIndices = new int[weightedBoneCount];
                mesh.BindPoses = new Matrix4x4[weightedBoneCount];
                for (int b = 0; b < weightedBoneCount; b++)
                {
                    mesh.SkeletonIndices[b] = reader.ReadInt32();
                    mesh.BindPoses[b] = ReadAssimpMatrix(reader);
                }

                // One weight record per vertex: four int32 indices then four floats, 32 bytes
                // each.
                mesh.BoneWeights = new BoneWeight[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    mesh.BoneWeights[v] = new BoneWeight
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
                }

                modelData.Meshes[i] = mesh;
            }

            // Stored only after the whole file has parsed, so an exception leaves the cache empty
            // and the next call retries.
            cachedModel = modelData;
            return cachedModel;
        }

        private static Texture2D LoadTexture()
        {
            // Unity's overloaded bool test is false for a destroyed texture, so a destroyed cache
            // entry is reloaded.
            if (cachedTexture) return cachedTexture;

            string path = JujutsuAssetPaths.Find("assets", TextureFileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("load: texture missing path=" + path);
                return null;
            }

            Texture2D texture = JujutsuTextures.Load(path, "texGojoImported", TextureWrapMode.Repeat, true, null);
            // A file that exists but fails to decode throws, unlike a missing file, which returns
            // null.
            if (!texture) throw new InvalidDataException("Gojo texture could not be decoded.");

            cachedTexture = texture;
            return cachedTexture;
        }

        private static Material FindTemplateMaterial(CharacterModel characterModel)
        {
            // Takes the first renderer info with a default material; Apply calls this before
            // swapping in the imported infos, so it reads the original ones.
            for (int i = 0; i < characterModel.baseRendererInfos.Length; i++)
            {
                CharacterModel.RendererInfo info = characterModel.baseRendererInfos[i];
                if (!info.defaultMaterial) continue;

                cachedTemplateMaterial = info.defaultMaterial;
                return cachedTemplateMaterial;
            }

            // With no default material on this model, it returns whatever an earlier call stored,
            // or null if there was none, which makes Apply give up.
            return cachedTemplateMaterial;
        }

        /// <summary>
        /// Each bone is parented to the bone at its parent index, or to the container when that
        /// index is negative, so a parent must appear earlier in the table than its children.
        /// </summary>
        private static Transform[] BuildSkeleton(ModelData modelData, Transform container)
        {
            Transform[] bones = new Transform[modelData.BoneNames.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                GameObject bone = new GameObject(modelData.BoneNames[i]);
                Transform transform = bone.transform;
                int parentIndex = modelData.ParentIndices[i];
                transform.SetParent(parentIndex >= 0 ? bones[parentIndex] : container, false);
                transform.localPosition = modelData.BonePositions[i];
                transform.localRotation = modelData.BoneRotations[i];
                transform.localScale = modelData.BoneScales[i];
                bones[i] = transform;
            }

            return bones;
        }

        private static List<CharacterModel.RendererInfo> BuildStaticMeshes(
            ModelData modelData,
            Transform container,
            Material template,
            Texture2D texture)
        {
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(modelData.Meshes.Length);
            for (int i = 0; i < modelData.Meshes.Length; i++)
            {
                MeshData source = modelData.Meshes[i];
                // Validation runs before any Unity object is created for this mesh.
                ValidateStaticMesh(source);

                Mesh mesh = new Mesh
                {
                    name = "meshGojo_" + source.Name,
                    indexFormat = source.Vertices.Length > 65535 ?
                        UnityEngine.Rendering.IndexFormat.UInt32 :
                        UnityEngine.Rendering.IndexFormat.UInt16,
                    vertices = source.Vertices,
                    normals = source.Normals,
                    uv = source.Uvs,
                    triangles = source.Triangles
                };
                mesh.RecalculateBounds();

                // A per-mesh copy, so one mesh's texture and specular settings do not change the
                // template or the other meshes.
                Material material = Object.Instantiate(template);
                material.name = "matGojoImported_" + source.Name;
                ApplyTexture(material, texture, source.Name);

                GameObject meshObject = new GameObject(source.Name);
                meshObject.transform.SetParent(container, false);
                MeshFilter filter = meshObject.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;

                MeshRenderer renderer = meshObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.enabled = true;

                // ignoreOverlays is false so overlay materials are applied to these renderers.
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = material,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                });
            }

            return infos;
        }

        private static void ValidateStaticMesh(MeshData mesh)
        {
            // Requires at least one triangle and a whole number of them; e.g. 7 indices is
            // rejected.
            if (mesh.Vertices == null || mesh.Vertices.Length == 0 ||
                mesh.Triangles == null || mesh.Triangles.Length < 3 || mesh.Triangles.Length % 3 != 0)
            {
                throw new InvalidDataException("Gojo mesh " + mesh.Name + " does not contain valid geometry.");
            }

            for (int i = 0; i < mesh.Vertices.Length; i++)
            {
                Vector3 vertex = mesh.Vertices[i];
                // Each coordinate must be finite and within 20 units of the origin on every axis.
                if (!IsFinite(vertex.x) || !IsFinite(vertex.y) || !IsFinite(vertex.z) ||
                    Mathf.Abs(vertex.x) > 20f || Mathf.Abs(vertex.y) > 20f || Mathf.Abs(vertex.z) > 20f)
                {
                    throw new InvalidDataException(
                        "Gojo mesh " + mesh.Name + " contains an unsafe vertex at index " + i + ".");
                }
            }

            for (int i = 0; i < mesh.Triangles.Length; i++)
            {
                // The uint cast turns a negative index such as -1 into 4294967295, so one
                // comparison rejects both negative and too-large indices.
                if ((uint)mesh.Triangles[i] >= (uint)mesh.Vertices.Length)
                {
                    throw new InvalidDataException(
                        "Gojo mesh " + mesh.Name + " contains an invalid triangle index.");
                }
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void ApplyTexture(Material material, Texture2D texture, string meshName)
        {
            // Normal, emission and detail maps are cleared so only the imported texture shows;
            // both main-texture names are set because the template's shader may declare either.
            SetTextureIfPresent(material, "_NormalTex", null);
            SetTextureIfPresent(material, "_BumpMap", null);
            SetTextureIfPresent(material, "_EmTex", null);
            SetTextureIfPresent(material, "_EmissionMap", null);
            SetTextureIfPresent(material, "_DetailAlbedoMap", null);
            SetTextureIfPresent(material, "_DetailNormalMap", null);
            SetTextureIfPresent(material, "_MainTex", texture);
            SetTextureIfPresent(material, "_BaseColorMap", texture);
            SetColorIfPresent(material, "_Color", Color.white);
            SetColorIfPresent(material, "_MainColor", Color.white);
            SetColorIfPresent(material, "_EmissionColor", Color.black);
            SetColorIfPresent(material, "_EmColor", Color.black);
            material.DisableKeyword("_EMISSION");
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_NormalStrength")) material.SetFloat("_NormalStrength", 0f);

            if (material.HasProperty("_SpecularStrength"))
            {
                // Eyes use high strength for catchlights; all other surfaces
                // stay low enough that the flat cutout does not read shiny.
                bool eyeMesh = meshName.Contains("eye") || meshName.Contains("jingkuang") || meshName.Contains("jingpian");
                material.SetFloat("_SpecularStrength", eyeMesh ? 0.45f : 0.12f);
            }
            // In Unity's CullMode enum 0 is Off, so a shader reading _Cull this way draws both
            // faces of each triangle.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0f);
        }

        private static void SetTextureIfPresent(Material material, string propertyName, Texture texture)
        {
            // Only properties the shader declares are written; others are skipped.
            if (material.HasProperty(propertyName)) material.SetTexture(propertyName, texture);
        }

        private static void SetColorIfPresent(Material material, string propertyName, Color color)
        {
            if (material.HasProperty(propertyName)) material.SetColor(propertyName, color);
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            // Stored as x, y, z, w, the order Unity's Quaternion constructor takes.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Matrix4x4 ReadAssimpMatrix(BinaryReader reader)
        {
            // Sixteen floats filled row by row: the first four are row 0 (m00 to m03).
            Matrix4x4 matrix = new Matrix4x4();
            matrix.m00 = reader.ReadSingle(); matrix.m01 = reader.ReadSingle(); matrix.m02 = reader.ReadSingle(); matrix.m03 = reader.ReadSingle();
            matrix.m10 = reader.ReadSingle(); matrix.m11 = reader.ReadSingle(); matrix.m12 = reader.ReadSingle(); matrix.m13 = reader.ReadSingle();
            matrix.m20 = reader.ReadSingle(); matrix.m21 = reader.ReadSingle(); matrix.m22 = reader.ReadSingle(); matrix.m23 = reader.ReadSingle();
            matrix.m30 = reader.ReadSingle(); matrix.m31 = reader.ReadSingle(); matrix.m32 = reader.ReadSingle(); matrix.m33 = reader.ReadSingle();
            return matrix;
        }

        /// <summary>
        /// Bone arrays are parallel, indexed by bone number and sized by the bone count.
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
        /// Vertices, Normals, Uvs and BoneWeights all have the mesh's vertex count as their length.
        /// </summary>
        private sealed class MeshData
        {
            internal string Name;
            internal int MaterialIndex;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal int[] Triangles;
            internal int[] SkeletonIndices;
            internal Matrix4x4[] BindPoses;
            internal BoneWeight[] BoneWeights;
        }
    }

    /// <summary>
    /// The imported mesh replaces the vanilla model wholesale, so the
    /// vanilla renderers and lights are kept off every frame while the
    /// imported renderers are kept on.
    /// </summary>
    internal sealed class GojoModelVisibilityController : MonoBehaviour
    {
        /// <summary>
        /// Disabled on every ApplyVisibility; entries destroyed later are skipped.
        /// </summary>
        [SerializeField] private Renderer[] vanillaRenderers;
        // The imported mesh is the model, and it lives under this same
        // controller. Held explicitly rather than recognised from a name
        // or a transform scan at every reassertion.
        [SerializeField] private Renderer[] gojoRenderers;
        /// <summary>
        /// Optional; when null no lights are touched.
        /// </summary>
        [SerializeField] private Light[] vanillaLights;

        /// <summary>
        /// This overload sets only the vanilla list and leaves any earlier visible renderers and
        /// lights in place.
        /// </summary>
        internal void Configure(Renderer[] renderers)
        {
            vanillaRenderers = renderers;
            ApplyVisibility();
        }

        internal void Configure(Renderer[] renderers, Renderer[] visibleRenderers)
        {
            Configure(renderers, visibleRenderers, null);
        }

        internal void Configure(Renderer[] renderers, Renderer[] visibleRenderers, Light[] suppressedLights)
        {
            vanillaRenderers = renderers;
            gojoRenderers = visibleRenderers;
            vanillaLights = suppressedLights;
            ApplyVisibility();
        }

        internal string DescribeState()
        {
            // Diagnostic text such as "hiding 3 vanilla renderer(s) and 0 light(s), keeping 2:
            // ..."; null arrays count as zero.
            return "hiding " + (vanillaRenderers?.Length ?? 0) + " vanilla renderer(s) " +
                   "and " + (vanillaLights?.Length ?? 0) + " light(s), keeping " + Describe(gojoRenderers);
        }

        private static string Describe(Renderer[] renderers)
        {
            if (renderers == null || renderers.Length == 0) return "nothing";

            System.Text.StringBuilder description = new System.Text.StringBuilder();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (description.Length > 0) description.Append(", ");
                description.Append(renderers[i]
                    ? "'" + renderers[i].name + "' enabled=" + renderers[i].enabled
                    : "<destroyed>");
            }

            // e.g. "2: 'Body' enabled=True, <destroyed>".
            return renderers.Length + ": " + description;
        }

        internal void Reassert()
        {
            ApplyVisibility();
        }

        /// <summary>
        /// Swaps the set of renderers kept visible. The previous set is
        /// switched off before the new one is asserted.
        /// </summary>
        internal void ReplaceVisibleRenderers(Renderer[] visibleRenderers)
        {
            // The old set is switched off first; any renderer also in the new set is turned back
            // on by ApplyVisibility, so only dropped ones stay off.
            if (gojoRenderers != null)
            {
                for (int i = 0; i < gojoRenderers.Length; i++)
                {
                    if (gojoRenderers[i]) gojoRenderers[i].enabled = false;
                }
            }

            gojoRenderers = visibleRenderers;
            ApplyVisibility();
        }

        private void Awake()
        {
            // Reapplies whatever arrays are already set or serialized when the component wakes.
            ApplyVisibility();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so a vanilla renderer re-enabled by other code
            // during Update is switched off again.
            ApplyVisibility();
        }

        private void ApplyVisibility()
        {
            if (vanillaLights != null)
            {
                for (int i = 0; i < vanillaLights.Length; i++)
                {
                    // Lights are written only when currently enabled; the renderers below are
                    // written every time.
                    if (vanillaLights[i] && vanillaLights[i].enabled) vanillaLights[i].enabled = false;
                }
            }

            if (vanillaRenderers != null)
            {
                for (int i = 0; i < vanillaRenderers.Length; i++)
                {
                    if (vanillaRenderers[i])
                    {
                        vanillaRenderers[i].enabled = false;
                    }
                }
            }

            // Asserted, not assumed: the imported renderers are switched
            // back on every time visibility is applied.
            if (gojoRenderers == null) return;

            for (int i = 0; i < gojoRenderers.Length; i++)
            {
                if (gojoRenderers[i]) gojoRenderers[i].enabled = true;
            }
        }
    }
}
