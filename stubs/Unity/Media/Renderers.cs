// Stand-in for Unity's Renderer family (MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, TrailRenderer): plain data, bounds from real geometry.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's renderer types as plain data: materials and meshes are copied into
    /// per-renderer instances on first access to material or mesh, and bounds come from the actual
    /// mesh, line or trail points. Skinning is done on the CPU in BakeMesh, but line and trail
    /// geometry is simplified, and trails do not record points as the object moves.
    /// </summary>
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum LineAlignment { View, Local, TransformZ = 1 }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Renderer : Component
    {
        private Material[] m_Shared = new Material[0];
        private Material[] m_Instances;
        private MaterialPropertyBlock m_Block;
        private bool m_Enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        public int sortingOrder;
        public bool forceRenderingOff;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy && !forceRenderingOff;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial
        {
            get => m_Shared.Length > 0 ? m_Shared[0] : null;
            set
            {
                if (m_Shared.Length == 0) m_Shared = new Material[1];
                m_Shared[0] = value;
                if (m_Instances != null && m_Instances.Length > 0) m_Instances[0] = null;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Shared.Clone();
            set { m_Shared = value == null ? new Material[0] : (Material[])value.Clone(); m_Instances = null; }
        }

        private Material Instance(int index)
        {
            if (index >= m_Shared.Length || m_Shared[index] == null) return null;
            if (m_Instances == null || m_Instances.Length != m_Shared.Length) m_Instances = new Material[m_Shared.Length];
            var current = m_Instances[index];
            if (current != null && ReferenceEquals(m_Shared[index], current)) return current;
            var copy = new Material(m_Shared[index]);
            copy.name = m_Shared[index].name + " (Instance)";
            m_Shared[index] = copy;
            m_Instances[index] = copy;
            return copy;
        }

        public Material material
        {
            get => Instance(0);
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Shared.Length; i++) Instance(i); return (Material[])m_Shared.Clone(); }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            if (m_Block == null) m_Block = new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }
        /// <summary>
        /// The material index is ignored, so one block is shared by every material slot, unlike
        /// Unity, which keeps a separate block for each index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) return;
            if (m_Block == null) dest.Clear(); else dest.CopyFrom(m_Block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        protected virtual Bounds LocalGeometryBounds() => new Bounds(Vector3.zero, Vector3.zero);
        protected virtual bool GeometryInWorldSpace => false;

        public virtual Bounds localBounds
        {
            get => LocalGeometryBounds();
            // Assigning localBounds or bounds does nothing here, while Unity uses the assigned
            // value in place of the computed bounds.
            set { }
        }

        public virtual Bounds bounds
        {
            get
            {
                var local = LocalGeometryBounds();
                if (GeometryInWorldSpace) return local;
                return TransformBounds(transform, local);
            }
            set { }
        }

        internal static Bounds TransformBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 first = t.TransformPoint(c - e);
            var result = new Bounds(first, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(t.TransformPoint(c + corner));
            }
            return result;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_Shared;
        private Mesh m_Instance;
        public Mesh sharedMesh { get => m_Shared; set { m_Shared = value; m_Instance = null; } }
        public Mesh mesh
        {
            get
            {
                if (m_Shared == null) { m_Shared = new Mesh(); m_Instance = m_Shared; return m_Shared; }
                if (m_Instance != null && ReferenceEquals(m_Instance, m_Shared)) return m_Instance;
                var copy = m_Shared.CloneMesh();
                copy.name = m_Shared.name + " Instance";
                m_Shared = copy; m_Instance = copy;
                return copy;
            }
            set => sharedMesh = value;
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalGeometryBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = new Transform[0];
        private Bounds? m_LocalBounds;
        public Mesh sharedMesh;
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality = SkinQuality.Auto;
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }

        public override Bounds localBounds
        {
            get => m_LocalBounds ?? (sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            set => m_LocalBounds = value;
        }
        protected override Bounds LocalGeometryBounds() => localBounds;
        public override Bounds bounds
        {
            get => TransformBounds(rootBone ? rootBone : transform, localBounds);
            set { }
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale is ignored here; Unity uses it to decide whether the transform's scale is
        /// applied to the baked vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh == null) return;
            var source = sharedMesh;
            var verts = source.vertices;
            var normals = source.normals;
            var weights = source.boneWeights;
            var bind = source.bindposes;
            var toLocal = transform.worldToLocalMatrix;
            bool skin = weights.Length == verts.Length && m_Bones.Length > 0 && bind.Length > 0;
            var outVerts = new Vector3[verts.Length];
            var outNormals = new Vector3[normals.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                if (!skin) { outVerts[i] = verts[i]; if (i < normals.Length) outNormals[i] = normals[i]; continue; }
                var w = weights[i];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                Accumulate(ref p, ref n, verts[i], i < normals.Length ? normals[i] : Vector3.up, w.boneIndex0, w.weight0, bind, toLocal);
                Accumulate(ref p, ref n, verts[i], i < normals.Length ? normals[i] : Vector3.up, w.boneIndex1, w.weight1, bind, toLocal);
                Accumulate(ref p, ref n, verts[i], i < normals.Length ? normals[i] : Vector3.up, w.boneIndex2, w.weight2, bind, toLocal);
                Accumulate(ref p, ref n, verts[i], i < normals.Length ? normals[i] : Vector3.up, w.boneIndex3, w.weight3, bind, toLocal);
                outVerts[i] = p;
                if (i < outNormals.Length) outNormals[i] = n.sqrMagnitude > 0f ? n.normalized : Vector3.up;
            }
            mesh.vertices = outVerts;
            mesh.normals = outNormals;
            mesh.uv = source.uv;
            mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; s++) mesh.SetIndices(source.GetIndices(s), source.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }

        private void Accumulate(ref Vector3 p, ref Vector3 n, Vector3 v, Vector3 normal, int bone, float weight, Matrix4x4[] bind, Matrix4x4 toLocal)
        {
            if (weight <= 0f || bone < 0 || bone >= m_Bones.Length || bone >= bind.Length || !m_Bones[bone]) return;
            var m = toLocal * m_Bones[bone].localToWorldMatrix * bind[bone];
            p += m.MultiplyPoint3x4(v) * weight;
            n += m.MultiplyVector(normal) * weight;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient = new Gradient();
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public LineAlignment alignment = LineAlignment.View;
        public int numCornerVertices;
        public int numCapVertices;

        public int positionCount
        {
            get => m_Positions.Length;
            set { var next = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, next, Math.Min(next.Length, m_Positions.Length)); m_Positions = next; }
        }
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        private void SetWidths(float start, float end) { widthMultiplier = 1f; widthCurve = AnimationCurve.Linear(0f, start, 1f, end); }
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetColours(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetColours(startColor, value); }
        private void SetColours(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            colorGradient = g;
        }
        public void SetColors(Color start, Color end) => SetColours(start, end);
        public void SetWidth(float start, float end) => SetWidths(start, end);
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new IndexOutOfRangeException($"LineRenderer.SetPosition index {index} out of bounds (count {m_Positions.Length})");
            m_Positions[index] = position;
        }
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }
        public void BakeMesh(Mesh mesh, bool useTransform = false) => BakeMesh(mesh, null, useTransform);
        /// <summary>
        /// The camera and useTransform are ignored, and each point is widened along world up with
        /// no corner or cap vertices, unlike Unity, which builds camera-facing strips that honour
        /// the alignment and vertex counts.
        /// </summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            if (mesh == null) return;
            mesh.Clear();
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < m_Positions.Length; i++)
            {
                float t = m_Positions.Length > 1 ? (float)i / (m_Positions.Length - 1) : 0f;
                float half = widthCurve.Evaluate(t) * widthMultiplier * 0.5f;
                verts.Add(m_Positions[i] + Vector3.up * half);
                verts.Add(m_Positions[i] - Vector3.up * half);
                if (i > 0) { int b = (i - 1) * 2; tris.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 }); }
            }
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
        }

        protected override bool GeometryInWorldSpace => useWorldSpace;
        protected override Bounds LocalGeometryBounds()
        {
            if (m_Positions.Length == 0) return new Bounds(useWorldSpace ? transform.position : Vector3.zero, Vector3.zero);
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            b.Expand(widthMultiplier);
            return b;
        }
    }

    /// <summary>
    /// No points are added as the transform moves and none expire after time, and autodestruct is
    /// never applied, unlike Unity's TrailRenderer; points change only through SetPosition,
    /// SetPositions and Clear.
    /// </summary>
    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> m_Points = new List<Vector3>();
        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public bool autodestruct;
        public bool emitting = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient = new Gradient();
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public LineAlignment alignment = LineAlignment.View;
        public int numCornerVertices;
        public int numCapVertices;

        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set { widthMultiplier = 1f; widthCurve = AnimationCurve.Linear(0f, value, 1f, endWidth); } }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set { var s = startWidth; widthMultiplier = 1f; widthCurve = AnimationCurve.Linear(0f, s, 1f, value); } }
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetColours(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetColours(startColor, value); }
        private void SetColours(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            colorGradient = g;
        }
        public int positionCount => m_Points.Count;
        public void SetPosition(int index, Vector3 position) { m_Points[index] = position; }
        public void SetPositions(Vector3[] positions) { m_Points.Clear(); if (positions != null) m_Points.AddRange(positions); }
        public void Clear() { m_Points.Clear(); }
        protected override bool GeometryInWorldSpace => true;
        protected override Bounds LocalGeometryBounds()
        {
            var b = new Bounds(transform.position, Vector3.zero);
            foreach (var p in m_Points) b.Encapsulate(p);
            return b;
        }
    }
}
