/*
 * Loads a shrine model once from a binary file and caches its meshes and materials in static
 * fields. It then builds one child object per part under a caller's transform. TryBuild calls
 * EnsureLoaded, which calls Read to parse the file; Read calls BuildMaterial once for each
 * distinct texture name, and later builds reuse the cache. ModelBounds and ScaleFactor turn the
 * combined mesh bounds into one uniform scale, so each build is 13m tall with its base on the
 * parent's origin. A failed load is remembered and blocks every later attempt, and ReportPlacement
 * logs where a built shrine actually ended up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Visuals
{
    // The shrine monument: a model read from a binary file, painted with one texture per material and
    // scaled uniformly so its whole height is exactly 13m with the base on the parent's origin.
    //
    // File format: magic "SUKNMDL1", version 2, little-endian (same as BinaryReader).
    internal static class RuntimeShrineModel
    {
        const string ModelFileName   = "shrine.model";
        const string TextureFolder   = "shrine";   // textures are loaded from "shrine/<name>"
        const float  TargetHeight    = 13f;   // whole shrine top-to-base, metres

        /// <summary>
        /// Shared by every build, because each part's MeshFilter and MeshRenderer point at these
        /// same instances. Nothing built from them may modify or destroy them. Index i in both
        /// arrays refers to the same part.
        /// </summary>
        static Mesh[]     cachedMeshes;
        static Material[] cachedMaterials;
        /// <summary>
        /// Set on a missing file or a failed read, and only set in this class; after that TryBuild
        /// returns false at once without touching the disk again.
        /// </summary>
        static bool       loadFailed;

        // Builds the shrine parts under the parent. Returns false on a missing or corrupt file.
        internal static bool TryBuild(Transform parent, out float height)
        {
            height = 0f;
            if (loadFailed || parent == null) return false;
            if (!EnsureLoaded()) return false;
            // Worked example: a model spanning y = -0.4 to 2.2 is 2.6 tall, so scale = 13 / 2.6 =
            // 5 and lift = 0.4 * 5 = 2. That puts the base at 0 and the top at 13 in parent space.
            float scale = ScaleFactor;
            // Lifting by -minY*scale drops the model's base onto the parent's origin.
            float lift = -ModelBounds.min.y * scale;
            // Every part gets the same offset and scale, so the parts keep their relative layout
            // from the file. The children reference the cached mesh and material instead of
            // holding their own.
            for (int i = 0; i < cachedMeshes.Length; i++)
            {
                GameObject part = new GameObject("ShrinePart_" + i);
                part.transform.SetParent(parent, false);
                part.transform.localPosition = Vector3.up * lift;
                part.transform.localScale = Vector3.one * scale;
                part.AddComponent<MeshFilter>().sharedMesh = cachedMeshes[i];
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterial  = cachedMaterials[i];
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            // This is the target constant rather than a measurement; it matches the built size
            // because ScaleFactor maps the measured model height onto it.
            height = TargetHeight;
            return true;
        }

        // Diagnostic: what actually got built and where. Rate-limited to once every 5 seconds.
        internal static void ReportPlacement(Transform shrine, Transform domainRoot, Vector3 centre, float groundDrop)
        {
            // lastReportAt starts far negative, so the first call always logs. Later calls within
            // 5 seconds of game time return silently.
            if (shrine == null || domainRoot == null || Time.time - lastReportAt < 5f) return;
            lastReportAt = Time.time;
            MeshRenderer[] renderers = shrine.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0) { Plugin.Log.LogWarning("shrine: built renderers=0"); return; }
            // Renderer bounds are in world space, so the merged box describes the shrine as placed
            // in the scene, not the model as stored in the file.
            Bounds box = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) box.Encapsulate(renderers[i].bounds);
            Vector3 gap = box.center - centre;   // horizontal drift only
            gap.y = 0f;
            Plugin.Log.LogInfo($"shrine: placed center={box.center} size={box.size} "
                + $"base={box.min.y:0.0} top={box.max.y:0.0} "
                + $"domainCentre={centre} root={domainRoot.position} "
                + $"drift={gap.magnitude:0.0}m floorDrop={groundDrop:0.0}m");
            // Per-renderer state: name, enabled, vertex count and shader.
            System.Text.StringBuilder parts = new System.Text.StringBuilder();
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer r = renderers[i];
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (parts.Length > 0) parts.Append("; ");
                parts.Append($"{r.name} enabled={r.enabled} "
                    + $"mesh={(mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount.ToString() : "NONE")} "
                    + $"mat={(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "NONE")}");
            }
            Plugin.Log.LogInfo("shrine: parts " + parts);
        }

        static Bounds ModelBounds
        {
            get
            {
                // Combined local-space bounds of all parts. With zero parts, cachedMeshes[0]
                // throws; EnsureLoaded first evaluates this inside its try block through its log
                // line, so such a file ends as a failed load.
                Bounds box = cachedMeshes[0].bounds;
                for (int i = 1; i < cachedMeshes.Length; i++) box.Encapsulate(cachedMeshes[i].bounds);
                return box;
            }
        }

        static float ScaleFactor
        {
            get
            {
                float height = ModelBounds.size.y;
                return height > 0.001f ? TargetHeight / height : 1f;   // uniform scale -> height == TargetHeight
            }
        }

        // ---------------------------------------------------------------------------------- load

        static bool EnsureLoaded()
        {
            // Read assigns cachedMeshes only after every part has been parsed, so a non-null array
            // means the file was read completely.
            if (cachedMeshes != null) return true;
            string path = JujutsuAssetPaths.Find("assets", ModelFileName);
            if (!File.Exists(path))
            {
                loadFailed = true;
                Plugin.Log.LogWarning($"shrine: model not found path={path} fallback=blocks");
                return false;
            }
            try
            {
                Read(path);
                Plugin.Log.LogInfo($"shrine: loaded parts={cachedMeshes.Length} scale={ScaleFactor:0.0} height={TargetHeight}m");
                return true;
            }
            catch (Exception ex)
            {
                loadFailed = true;
                // Cleared so that a failure after Read has assigned the arrays, such as one in the
                // log line, leaves no cache that the next call would trust.
                cachedMeshes = null; cachedMaterials = null;
                Plugin.Log.LogWarning($"shrine: model read failed fallback=blocks ex={ex}");
                return false;
            }
        }

        static void Read(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // ReadChars decodes with the reader's default UTF-8 encoding. A short or
                // mismatched header fails the check and throws, which EnsureLoaded catches.
                string magic = new string(reader.ReadChars(8));
                if (magic != "SUKNMDL1") throw new InvalidDataException("Bad magic '" + magic + "'.");
                int version = reader.ReadInt32();
                if (version != 2) throw new InvalidDataException("Bad version " + version + ".");

                // Bone records are read and discarded only to move the stream on to the part list.
                // Each record is a length-prefixed string, one int and ten floats.
                int boneCount = reader.ReadInt32();
                for (int b = 0; b < boneCount; b++)
                {
                    reader.ReadString();                                  // unused
                    reader.ReadInt32();                                   // unused
                    for (int i = 0; i < 10; i++) reader.ReadSingle();     // unused
                }

                int partCount = reader.ReadInt32();
                List<Mesh> meshes        = new List<Mesh>(partCount);
                List<Material> materials = new List<Material>(partCount);
                Dictionary<string, Material> byTexture = new Dictionary<string, Material>(StringComparer.Ordinal);
                for (int p = 0; p < partCount; p++)
                {
                    // Strings use BinaryReader's length-prefixed format. The field order here must
                    // match the file exactly, since any mismatch shifts every later read.
                    string partName = reader.ReadString();
                    reader.ReadInt32();                               // unused
                    string materialName = reader.ReadString();
                    string textureName = reader.ReadString();
                    reader.ReadByte();                                // unused

                    int vertexCount = reader.ReadInt32();
                    Vector3[] verts = new Vector3[vertexCount];
                    Vector3[] norms = new Vector3[vertexCount];
                    Vector2[] uvs   = new Vector2[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        verts[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        norms[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uvs[v]   = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // After its position, normal and UV, each vertex carries four ints and
                        // four floats that this loader does not keep. They must still be consumed
                        // to stay aligned with the next vertex.
                        reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32();
                        reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle();
                    }
                    int indexCount = reader.ReadInt32();
                    int[] indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++) indices[i] = reader.ReadInt32();

                    // HideAndDontSave keeps the cached mesh out of scene saving and scene
                    // unloading, so it survives for later builds. The 32-bit index format is set
                    // here, before the vertices are assigned.
                    Mesh mesh = new Mesh
                    {
                        name = "meshShrine" + partName,
                        indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,   // large meshes need 32-bit indices
                        hideFlags   = HideFlags.HideAndDontSave
                    };
                    mesh.vertices  = verts;
                    mesh.normals   = norms;
                    mesh.uv        = uvs;
                    mesh.triangles = indices;
                    // ModelBounds and ScaleFactor read these per-mesh bounds to size the whole
                    // shrine.
                    mesh.RecalculateBounds();
                    meshes.Add(mesh);

                    // Materials are shared per texture name. A later part with the same texture
                    // reuses the first part's material even if its material name differs, and a
                    // null from BuildMaterial is cached and reused the same way.
                    if (!byTexture.TryGetValue(textureName, out Material material))
                    {
                        material = BuildMaterial(materialName, textureName);
                        byTexture[textureName] = material;
                    }
                    materials.Add(material);
                }
                cachedMeshes    = meshes.ToArray();
                cachedMaterials = materials.ToArray();
            }
        }

        // ---------------------------------------------------------------------------------- materials

        // Diffuse texture over the generic opaque surface material. Flat white so the texture shows its own colour.
        static Material BuildMaterial(string materialName, string textureName)
        {
            // A null from the factory is passed straight back; Read stores it, and that part's
            // renderer gets a null shared material.
            Material material = JujutsuFxMaterials.CreateSurfaceMaterial("matShrine" + materialName, Color.white);
            if (material == null) return null;
            material.hideFlags = HideFlags.HideAndDontSave;

            // If the texture or the _MainTex property is missing, the material stays plain white.
            Texture2D texture = GojoAssets.LoadPersistentTexture("shrine/" + textureName,
                "texShrine" + materialName);
            if (texture != null && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Emission is zeroed and its keyword turned off, so the surface shows only its lit
            // texture colour.
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// Game time of the last placement report, read and written only by ReportPlacement.
        /// </summary>
        static float lastReportAt = -999f;
    }
}
