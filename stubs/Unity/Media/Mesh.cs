// Stand-in for Unity's Mesh and BoneWeight: real vertex/index arrays, bounds and normals computed from them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps its arrays private and hands out copies on each array get and set, so edits to a
    /// returned array do not reach the mesh. Index lists are stored per submesh with their topology
    /// and are checked against the current vertex count when set.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object obj) => obj is BoneWeight o && Equals(o);
        public override int GetHashCode() => boneIndex0 ^ (boneIndex1 << 8) ^ (boneIndex2 << 16) ^ (boneIndex3 << 24) ^ weight0.GetHashCode();
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private Vector4[][] m_UVs = { new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0], new Vector4[0] };
        private readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private readonly List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private readonly List<string> m_BlendShapes = new List<string>();
        public Bounds bounds;
        public IndexFormat indexFormat = IndexFormat.UInt16;
        /// <summary>
        /// Always true here, while Unity reports false for a mesh imported with Read/Write
        /// disabled.
        /// </summary>
        public bool isReadable { get; private set; } = true;
        public bool isDynamic { get; private set; }

        public Mesh() { name = ""; }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        public int vertexCount => m_Vertices.Length;
        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
        public Color32[] colors32
        {
            get => m_Colors.Select(c => (Color32)c).ToArray();
            set => m_Colors = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray();
        }
        private Vector2[] GetUV2(int channel) => m_UVs[channel].Select(v => new Vector2(v.x, v.y)).ToArray();
        private void SetUV2(int channel, Vector2[] value) => m_UVs[channel] = value == null ? new Vector4[0] : value.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray();
        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public BoneWeight[] boneWeights { get => Copy(m_BoneWeights); set => m_BoneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(m_Bindposes); set => m_Bindposes = Copy(value); }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                value = Math.Max(0, value);
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Count; i++) if (m_Topologies[i] == MeshTopology.Triangles) all.AddRange(m_SubMeshes[i]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        private void CheckIndices(int[] indices)
        {
            foreach (int index in indices)
                if (index < 0 || index >= m_Vertices.Length)
                    throw new ArgumentException($"Mesh.SetTriangles: index {index} out of bounds (vertex count {m_Vertices.Length}) in mesh '{name}'");
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            if (triangles == null) triangles = new int[0];
            if (triangles.Length % 3 != 0) throw new ArgumentException("Mesh.SetTriangles: index count must be a multiple of 3");
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Mesh.SetTriangles: submesh {submesh} of {m_SubMeshes.Count}");
            var indices = triangles.Select(i => i + baseVertex).ToArray();
            CheckIndices(indices);
            m_SubMeshes[submesh] = indices;
            m_Topologies[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            indices = (indices ?? new int[0]).Select(i => i + baseVertex).ToArray();
            CheckIndices(indices);
            m_SubMeshes[submesh] = indices;
            m_Topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public int[] GetIndices(int submesh) => Copy(m_SubMeshes[submesh]);
        public MeshTopology GetTopology(int submesh) => m_Topologies[submesh];

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, List<Vector3> uvs) => m_UVs[channel] = uvs == null ? new Vector4[0] : uvs.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => m_UVs[channel] = uvs == null ? new Vector4[0] : uvs.ToArray();
        public void SetUVs(int channel, Vector4[] uvs) => m_UVs[channel] = Copy(uvs);

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here. In Unity it only decides whether the vertex attribute
        /// layout survives.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = new Vector4[0];
            m_BoneWeights = new BoneWeight[0];
            for (int i = 0; i < m_SubMeshes.Count; i++) m_SubMeshes[i] = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                var tris = m_SubMeshes[s];
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[tris[i]] += face; sums[tris[i + 1]] += face; sums[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].sqrMagnitude > 0f ? sums[i].normalized : Vector3.up;
            m_Normals = sums;
        }

        public void MarkDynamic() { isDynamic = true; }

        internal Mesh CloneMesh()
        {
            var copy = new Mesh { name = name };
            copy.m_Vertices = Copy(m_Vertices);
            copy.m_Normals = Copy(m_Normals);
            copy.m_Tangents = Copy(m_Tangents);
            copy.m_Colors = Copy(m_Colors);
            for (int i = 0; i < m_UVs.Length; i++) copy.m_UVs[i] = Copy(m_UVs[i]);
            copy.subMeshCount = subMeshCount;
            for (int i = 0; i < m_SubMeshes.Count; i++) { copy.m_SubMeshes[i] = Copy(m_SubMeshes[i]); copy.m_Topologies[i] = m_Topologies[i]; }
            copy.m_BoneWeights = Copy(m_BoneWeights);
            copy.m_Bindposes = Copy(m_Bindposes);
            copy.m_BlendShapes.AddRange(m_BlendShapes);
            copy.bounds = bounds;
            copy.indexFormat = indexFormat;
            return copy;
        }
    }
}
