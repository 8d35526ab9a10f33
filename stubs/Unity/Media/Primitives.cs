// Stand-in for the rendering half of Unity's GameObject.CreatePrimitive: real primitive meshes with MeshFilter, MeshRenderer and the default material.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        internal static void Install() => StandIn.Engine.OnPrimitiveCreated += Dress;

        internal static Material DefaultMaterial => defaultMaterial ? defaultMaterial : (defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        private static void Dress(GameObject go, PrimitiveType type)
        {
            var filter = go.GetComponent<MeshFilter>() ?? go.AddComponent<MeshFilter>();
            filter.sharedMesh = Get(type);
            var renderer = go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = DefaultMaterial;
        }

        internal static Mesh Get(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var cached) && cached) return cached;
            Mesh mesh;
            switch (type)
            {
                case PrimitiveType.Sphere: mesh = Lathe(24, 16, 0.5f, 0f); break;
                case PrimitiveType.Capsule: mesh = Lathe(24, 16, 0.5f, 1f); break;
                case PrimitiveType.Cylinder: mesh = Cylinder(20); break;
                case PrimitiveType.Plane: mesh = Plane(10); break;
                case PrimitiveType.Quad: mesh = Quad(); break;
                default: mesh = Cube(); break;
            }
            mesh.name = type.ToString();
            mesh.RecalculateBounds();
            meshes[type] = mesh;
            return mesh;
        }

        private static Mesh Build(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh();
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            return m;
        }

        private static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var normal in normals)
            {
                Vector3 side = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 other = Vector3.Cross(normal, side);
                int b = v.Count;
                v.Add((normal - side - other) * 0.5f); v.Add((normal - side + other) * 0.5f); v.Add((normal + side + other) * 0.5f); v.Add((normal + side - other) * 0.5f);
                for (int i = 0; i < 4; i++) n.Add(normal);
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
                t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            return FixWinding(Build(v, n, uv, t));
        }

        private static Mesh Quad()
        {
            var v = new List<Vector3> { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            var n = new List<Vector3> { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            var uv = new List<Vector2> { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            return FixWinding(Build(v, n, uv, new List<int> { 0, 3, 1, 3, 0, 2 }));
        }

        private static Mesh Plane(int cells)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3(5f - 10f * x / cells, 0f, 5f - 10f * z / cells));
                    n.Add(Vector3.up);
                    uv.Add(new Vector2((float)x / cells, (float)z / cells));
                }
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x, b = a + 1, c = a + cells + 1, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            return FixWinding(Build(v, n, uv, t));
        }

        // A sphere of the given radius, stretched apart by `stretch` above and below the equator (a capsule when stretch > 0).
        private static Mesh Lathe(int segments, int rings, float radius, float stretch)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            int rows = rings + (stretch > 0f ? 1 : 0);
            for (int r = 0; r <= rows; r++)
            {
                int ring = stretch > 0f && r > rings / 2 ? r - 1 : r;
                float phi = Mathf.PI * ring / rings;
                float y = Mathf.Cos(phi), ringRadius = Mathf.Sin(phi);
                float offset = stretch > 0f ? (r <= rings / 2 ? stretch * 0.5f : -stretch * 0.5f) : 0f;
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    var normal = new Vector3(ringRadius * Mathf.Cos(theta), y, ringRadius * Mathf.Sin(theta));
                    v.Add(normal * radius + new Vector3(0f, offset, 0f));
                    n.Add(normal);
                    uv.Add(new Vector2((float)s / segments, 1f - (float)r / rows));
                }
            }
            for (int r = 0; r < rows; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + 1, c = a + segments + 1, d = c + 1;
                    t.AddRange(new[] { a, b, c, b, d, c });
                }
            return FixWinding(Build(v, n, uv, t));
        }

        private static Mesh Cylinder(int segments)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= segments; s++)
            {
                float theta = 2f * Mathf.PI * s / segments;
                var dir = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                v.Add(dir * 0.5f + Vector3.up); v.Add(dir * 0.5f + Vector3.down);
                n.Add(dir); n.Add(dir);
                uv.Add(new Vector2((float)s / segments, 1f)); uv.Add(new Vector2((float)s / segments, 0f));
            }
            for (int s = 0; s < segments; s++) { int a = s * 2; t.AddRange(new[] { a, a + 2, a + 1, a + 2, a + 3, a + 1 }); }
            foreach (float y in new[] { 1f, -1f })
            {
                int centre = v.Count;
                v.Add(new Vector3(0f, y, 0f)); n.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Cos(theta) * 0.5f, y, Mathf.Sin(theta) * 0.5f)); n.Add(new Vector3(0f, y, 0f));
                    uv.Add(new Vector2(0.5f + Mathf.Cos(theta) * 0.5f, 0.5f + Mathf.Sin(theta) * 0.5f));
                }
                for (int s = 0; s < segments; s++) t.AddRange(new[] { centre, centre + 1 + s, centre + 2 + s });
            }
            return FixWinding(Build(v, n, uv, t));
        }

        // Turns every triangle so its face normal agrees with its vertices' normals (Unity winds clockwise seen from outside).
        private static Mesh FixWinding(Mesh m)
        {
            var v = m.vertices; var n = m.normals; var t = m.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                Vector3 wanted = n[t[i]] + n[t[i + 1]] + n[t[i + 2]];
                if (Vector3.Dot(face, wanted) < 0f) { int swap = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = swap; }
            }
            m.SetTriangles(t, 0);
            return m;
        }
    }
}
