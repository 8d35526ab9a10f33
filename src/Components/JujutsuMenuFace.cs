/*
 * Swaps a character's skinned meshes for copies whose listed vertices and normals are moved to
 * positions read from a binary sidecar. Stage is the entry point. It loads the parsed parts
 * (cached per file name), adds the component and tries to wear them at once. Update keeps retrying
 * for SearchSeconds of unscaled time, then settles, and from then on puts the shaped mesh back on
 * any renderer that reverted. The worn list is the shared state: Shape appends to it, Wears and
 * the settle checks read it, and TakeOff (called from Stage and OnDestroy) restores the originals
 * and clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
using GojoSatoruMod.Content;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Components
{
    // Reshapes a character's face by moving mesh vertices, read from a sidecar file. Each part
    // names the renderer object it applies to; the shaped meshes are copies, and the originals
    // are handed back when the component goes away.
    internal sealed class JujutsuMenuFace : MonoBehaviour
    {
        /// <summary>
        /// One sidecar entry. Material holds the renderer object name it matches, and VertexCount
        /// is the count the target mesh must have. Index, Position and Normal are parallel arrays
        /// of equal length: each moved vertex with its new position and normal.
        /// </summary>
        private sealed class Part
        {
            internal string Material;
            internal int VertexCount;
            internal int[] Index;
            internal Vector3[] Position;
            internal Vector3[] Normal;
        }

        /// <summary>
        /// One matched renderer. Shaped stays null after a vertex-count mismatch, so the entry only
        /// marks the part as handled, and TakeOff leaves that renderer's mesh alone.
        /// </summary>
        private struct Worn
        {
            internal SkinnedMeshRenderer Renderer;
            internal Mesh Original;
            internal Mesh Shaped;
        }

        // How long the parts are searched for before the missing ones are reported.
        private const float SearchSeconds = 5f;

        /// <summary>
        /// Parsed sidecars by file name for the whole process. A missing or unreadable file is
        /// cached as null, so it is neither retried nor logged again.
        /// </summary>
        private static readonly Dictionary<string, Part[]> loaded =
            new Dictionary<string, Part[]>(StringComparer.Ordinal);

        private string file;
        private string label;
        private Part[] parts;
        /// <summary>
        /// Unscaled seconds spent searching, so the search still ends while game time is paused.
        /// </summary>
        private float searched;
        /// <summary>
        /// Set once the parts are all handled or the search times out. After that, Update only
        /// reasserts the shaped meshes.
        /// </summary>
        private bool settled;
        private readonly List<Worn> worn = new List<Worn>();

        // The one entry point. A costume with no file clears whatever was worn before, so
        // switching costume puts the original face back rather than keeping the last one's.
        internal static void Stage(GameObject instance, string fileName, string label)
        {
            if (!instance) return;
            JujutsuMenuFace current = instance.GetComponent<JujutsuMenuFace>();
            if (string.IsNullOrEmpty(fileName))
            {
                if (current) { current.TakeOff(); Destroy(current); }
                return;
            }
            // The same file already staged keeps its component as it is, even if the label
            // differs.
            if (current && current.file == fileName) return;
            if (current) { current.TakeOff(); Destroy(current); }

            Part[] reshape = Load(fileName);
            // A null here means a missing or broken file. The old face is already off, so the
            // shipped face shows.
            if (reshape == null) return;
            JujutsuMenuFace face = instance.AddComponent<JujutsuMenuFace>();
            face.file = fileName;
            face.label = label;
            face.parts = reshape;
            // Tried at once so renderers already present are shaped in the same frame.
            face.TryWear();
        }

        // Keeps searching for the named parts for a few seconds, then reports what was missing.
        private void Update()
        {
            if (settled)
            {
                // A renderer that got its original mesh back is handed the shaped one again.
                for (int i = 0; i < worn.Count; i++)
                    if (worn[i].Renderer && worn[i].Shaped && worn[i].Renderer.sharedMesh == worn[i].Original)
                        worn[i].Renderer.sharedMesh = worn[i].Shaped;
                return;
            }
            searched += Time.unscaledDeltaTime;
            TryWear();
            // Example: with three parts and two matched after five seconds, the warning reads
            // found=2/3. Mismatch entries are in worn too, so found counts parts handled, not only
            // parts reshaped.
            if (!settled && searched >= SearchSeconds)
            {
                settled = true;
                Plugin.Log.LogWarning(
                    "menu face: parts missing who=" + label + " file='" + file + "' " +
                    string.Format("found={0}/{1} ", worn.Count, parts.Length) +
                    "rest=shipped");
            }
        }

        private void OnDestroy()
        {
            TakeOff();
        }

        private void TryWear()
        {
            // Inactive children are included, so hidden face parts are matched as well.
            SkinnedMeshRenderer[] all = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int p = 0; p < parts.Length; p++)
            {
                if (Wears(parts[p].Material)) continue;
                for (int s = 0; s < all.Length; s++)
                {
                    SkinnedMeshRenderer r = all[s];
                    if (!r || !r.sharedMesh ||
                        !string.Equals(r.gameObject.name, parts[p].Material, StringComparison.Ordinal))
                        continue;
                    Shape(r, parts[p]);
                    // Only the first renderer with a matching object name is shaped. Others with
                    // the same name are left as they are.
                    break;
                }
            }

            // Matching every part ends the search early, and the success line is logged once.
            if (worn.Count == parts.Length && !settled)
            {
                settled = true;
                Plugin.Log.LogInfo("menu face: worn who=" + label + " file='" + file + "' " +
                    string.Format("parts={0}", worn.Count));
            }
        }

        private bool Wears(string material)
        {
            for (int i = 0; i < worn.Count; i++)
                if (worn[i].Renderer && worn[i].Renderer.gameObject.name == material) return true;
            return false;
        }

        // Copies the mesh before touching it, because the original is shared and because the
        // original is what's handed back.
        private void Shape(SkinnedMeshRenderer renderer, Part part)
        {
            Mesh mesh = renderer.sharedMesh;
            if (mesh.vertexCount != part.VertexCount)
            {
                // Recorded without a copy so the part counts as found and isn't reattempted each
                // frame, while the renderer keeps its own mesh.
                worn.Add(new Worn { Renderer = renderer, Original = mesh });
                Plugin.Log.LogWarning(
                    "menu face: vertex mismatch who=" + label + " part='" + part.Material + "' " +
                    string.Format("verts={0} file='{1}' ", mesh.vertexCount, file) +
                    string.Format("expected={0} ", part.VertexCount) +
                    "fix=rebuildFace left=shipped");
                return;
            }
            Mesh shaped = Object.Instantiate(mesh);
            shaped.name = mesh.name + "MenuFace";
            // Never saved; the copy is destroyed when the component goes.
            shaped.hideFlags = HideFlags.DontSave;
            Vector3[] vertices = shaped.vertices;
            Vector3[] normals = shaped.normals;
            // Normals are written only when the mesh has one per vertex; otherwise only positions
            // change.
            bool hasNormals = normals != null && normals.Length == vertices.Length;
            // Read rejected any index outside VertexCount, and VertexCount equals this mesh's
            // count here, so every write lands inside the arrays.
            for (int i = 0; i < part.Index.Length; i++)
            {
                int v = part.Index[i];
                vertices[v] = part.Position[i];
                if (hasNormals) normals[v] = part.Normal[i];
            }
            // Assigning the arrays back is what changes the mesh; edits to the local arrays alone
            // do nothing.
            shaped.vertices = vertices;
            if (hasNormals) shaped.normals = normals;
            renderer.sharedMesh = shaped;
            worn.Add(new Worn { Renderer = renderer, Original = mesh, Shaped = shaped });
        }

        private void TakeOff()
        {
            for (int i = 0; i < worn.Count; i++)
            {
                // The original goes back only if the renderer still shows this component's copy,
                // so a mesh set since by other code isn't overwritten. The copy is destroyed
                // either way.
                if (worn[i].Renderer && worn[i].Shaped && worn[i].Renderer.sharedMesh == worn[i].Shaped)
                    worn[i].Renderer.sharedMesh = worn[i].Original;
                if (worn[i].Shaped) Destroy(worn[i].Shaped);
            }
            worn.Clear();
        }

        private static Part[] Load(string fileName)
        {
            // A cached null also returns here, so a failed file is not read again.
            if (loaded.TryGetValue(fileName, out Part[] cached)) return cached;
            Part[] parsed = null;
            try
            {
                string path = JujutsuAssetPaths.Find("assets", fileName);
                if (!File.Exists(path))
                {
                    Plugin.Log.LogInfo("menu face: not installed file='" + fileName + "' face=shipped");
                }
                else
                {
                    // A truncated or malformed file throws out of Read, and the catch below logs
                    // it and caches null.
                    parsed = Read(path);
                }
            }
            catch (Exception exception)
            {
                parsed = null;
                Plugin.Log.LogWarning(
                    "menu face: read failed file='" + fileName + "' ignored=yes ex=" + exception.Message);
            }
            loaded[fileName] = parsed;
            return parsed;
        }

        private const string Magic = "JJKMORPH";
        private const int Version = 1;

        // Every count and index is checked: a bad vertex index would move some other part of
        // the mesh.
        private static Part[] Read(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Layout: eight ASCII header bytes, an int32 version and an int32 part count from
                // 1 to 64. Each part then has a length-prefixed string, an int32 vertex count from
                // 3 to 100000 and an int32 moved count, followed by an int32 index and two
                // three-float vectors per moved vertex. For example, a part moving 10 vertices
                // takes 10 × (4 + 12 + 12) = 280 bytes after its header.
                byte[] magic = reader.ReadBytes(Magic.Length);
                if (magic.Length != Magic.Length || Encoding.ASCII.GetString(magic) != Magic)
                    throw new InvalidDataException("not a face sidecar");
                int version = reader.ReadInt32();
                if (version != Version) throw new InvalidDataException("version " + version);
                int count = reader.ReadInt32();
                if (count < 1 || count > 64) throw new InvalidDataException(count + " parts");
                Part[] result = new Part[count];
                for (int p = 0; p < count; p++)
                {
                    Part part = new Part();
                    part.Material = reader.ReadString();
                    part.VertexCount = reader.ReadInt32();
                    int moved = reader.ReadInt32();
                    if (part.VertexCount < 3 || part.VertexCount > 100000 ||
                        moved < 0 || moved > part.VertexCount)
                        throw new InvalidDataException("'" + part.Material + "' moves " + moved +
                            " of " + part.VertexCount + " vertices");
                    part.Index = new int[moved];
                    part.Position = new Vector3[moved];
                    part.Normal = new Vector3[moved];
                    for (int k = 0; k < moved; k++)
                    {
                        int v = reader.ReadInt32();
                        if (v < 0 || v >= part.VertexCount)
                            throw new InvalidDataException("'" + part.Material + "' names vertex " + v);
                        part.Index[k] = v;
                        part.Position[k] = ReadVector(reader);
                        part.Normal[k] = ReadVector(reader);
                    }
                    result[p] = part;
                }
                return result;
            }
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            // Non-finite values are refused so no vertex gets a NaN or infinite position or
            // normal.
            Vector3 v = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y) ||
                float.IsNaN(v.z) || float.IsInfinity(v.z))
                throw new InvalidDataException("a vector that is not a number");
            return v;
        }
    }
}
