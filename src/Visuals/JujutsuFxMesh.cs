using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Procedural meshes for original Jujutsu Kaisen signature effects. Each
    /// effect owns one mesh, updates its vertices in place and destroys it with
    /// the effect.
    /// </summary>
    internal static class JujutsuFxMesh
    {
        /// <summary>
        /// These buffers are shared by every builder. Each build clears them in Begin and copies
        /// them in End, so a lift, width, point or shade callback must not start another build.
        /// </summary>
        private static readonly List<Vector3> vertices = new List<Vector3>(512);
        private static readonly List<Color> colours = new List<Color>(512);
        private static readonly List<Vector2> uvs = new List<Vector2>(512);
        /// <summary>
        /// Capacity fits a default Ring: 64 segments give 195 vertices and 64 × 2 quads × 2
        /// triangles × 2 windings × 3 = 1536 indices.
        /// </summary>
        private static readonly List<int> triangles = new List<int>(1536);

        internal static Mesh Create(string name)
        {
            return new Mesh { name = name, hideFlags = HideFlags.DontSave };
        }

        internal static GameObject Object(string name, out Mesh mesh, out MeshRenderer renderer)
        {
            GameObject owner = new GameObject(name);
            mesh = Create(name + "Mesh");
            MeshFilter filter = owner.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            renderer = owner.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return owner;
        }

        /// <summary>
        /// A flat annulus in the XZ plane, rebuilt every frame so the effect can
        /// inflate, tear and collapse. <paramref name="lift"/> returns the Y
        /// offset per angle, which lets an effect arrive in stepped layers.
        /// </summary>
        internal static void Ring(Mesh mesh, float innerRadius, float outerRadius, Color innerColour, Color midColour, Color outerColour,
            int segments = 64, float tear = 0.35f, int seed = 0, System.Func<float, float> lift = null)
        {
            if (!mesh)
                return;
            // The clamps bound vertex counts: 256 segments give 771 vertices, and the largest
            // Sheet has 25 × 97 = 2425, all under the 65535 limit of a 16-bit index buffer.
            segments = Mathf.Clamp(segments, 8, 256);
            Begin();
            // The floor keeps a zero or inverted band from collapsing the middle ring and the
            // fray.
            float bandWidth = Mathf.Max(0.001f, outerRadius - innerRadius);
            // The middle ring sits 45% across the band; inner 1 and outer 2 give 1.45.
            float middleRadius = innerRadius + bandWidth * 0.45f;
            // Running to segments inclusive duplicates the first column at u = 1, so the UVs run
            // 0..1 without wrapping back.
            for (int s = 0; s <= segments; s++)
            {
                float u = s / (float)segments;
                float angle = u * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // Noise lies in 0..1 and the weights sum to 1, so fray only pushes outward, by at
                // most tear × band: tear 0.35 on a band of 1 adds up to 0.35.
                float frayed = tear * bandWidth * (0.62f * Noise(u * 5f, seed) + 0.38f * Noise(u * 13f, seed + 41));
                float outer = outerRadius + frayed;
                float height = lift != null ? lift(angle) : 0f;
                Push(new Vector3(cos * innerRadius, height, sin * innerRadius), innerColour, new Vector2(u, 0f));
                Push(new Vector3(cos * middleRadius, height, sin * middleRadius), midColour, new Vector2(u, 0.5f));
                Push(new Vector3(cos * outer, height, sin * outer), outerColour, new Vector2(u, 1f));
            }
            for (int s = 0; s < segments; s++)
            {
                // Three vertices per column: inner, middle, outer.
                int i = s * 3;
                int j = (s + 1) * 3;
                Quad(i, i + 1, j + 1, j);
                Quad(i + 1, i + 2, j + 2, j + 1);
            }
            End(mesh);
        }

        /// <summary>Forward cone for a directed burst, pointing down +Z.</summary>
        internal static void Cone(Mesh mesh, float radius, float length, Color coreColour, Color rimColour,
            int segments = 24, float tear = 0.22f, int seed = 0)
        {
            if (!mesh)
                return;
            segments = Mathf.Clamp(segments, 6, 128);
            Begin();
            // Apex at the origin and rim at z = length, with no base cap, so the cone is open at
            // its far end.
            Push(Vector3.zero, coreColour, new Vector2(0f, 0.5f));
            for (int s = 0; s <= segments; s++)
            {
                float u = s / (float)segments;
                float angle = u * Mathf.PI * 2f;
                // The radius grows by up to tear: radius 1 with tear 0.22 gives 1 to 1.22.
                float r = radius * (1f + tear * (0.6f * Noise(u * 4f, seed) + 0.4f * Noise(u * 11f, seed + 17)));
                Push(new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, length), rimColour, new Vector2(1f, u));
            }
            for (int s = 0; s < segments; s++)
                Tri(0, 1 + s, 2 + s);
            End(mesh);
        }

        /// <summary>
        /// A tapered filament along <paramref name="path"/>, spread across the
        /// direction perpendicular to the path and <paramref name="up"/>. Width and
        /// colour vary per step, which is what lets one ribbon read as three
        /// different layers.
        /// </summary>
        internal static void Ribbon(Mesh mesh, IList<Vector3> path, Vector3 up,
            System.Func<float, float> width, System.Func<float, Color> edgeColour, System.Func<float, Color> spineColour)
        {
            if (!mesh || path == null || path.Count < 2)
                return;
            Begin();
            int count = path.Count;
            int last = count - 1;
            for (int s = 0; s < count; s++)
            {
                // Count is at least 2, so last is at least 1 and u runs 0..1.
                float u = s / (float)last;
                Vector3 point = path[s];
                // The last point has no successor, so it reuses the incoming direction.
                Vector3 tangent = s == last ? point - path[s - 1] : path[s + 1] - point;
                Vector3 across = Vector3.Cross(tangent.normalized, up).normalized;
                // A tangent parallel to up gives a zero cross product; forward supplies a usable
                // direction instead.
                if (across.sqrMagnitude < 0.0001f)
                    across = Vector3.Cross(tangent.normalized, Vector3.forward).normalized;
                float halfWidth = Mathf.Max(0.0001f, width(u)) * 0.5f;
                Color edge = edgeColour(u);
                Color spine = spineColour(u);
                Push(point - across * halfWidth, edge, new Vector2(u, 0f));
                Push(point, spine, new Vector2(u, 0.5f));
                Push(point + across * halfWidth, edge, new Vector2(u, 1f));
            }
            for (int s = 0; s < last; s++)
            {
                int i = s * 3;
                int j = (s + 1) * 3;
                Quad(i, i + 1, j + 1, j);
                Quad(i + 1, i + 2, j + 2, j + 1);
            }
            End(mesh);
        }

        /// <summary>
        /// A two-faced needle lying along Z, uneven across its width. Released
        /// radially, these arrowheads read as energy where a smooth ribbon reads
        /// as strand.
        /// </summary>
        internal static void Shard(Mesh mesh, float length, float width, Color tipColour, Color bodyColour, int seed = 0)
        {
            if (!mesh)
                return;
            Begin();
            float w = Mathf.Max(0.0005f, width);
            float half = Mathf.Max(0.001f, length) * 0.5f;
            // Subtracting 0.5 centres the noise, so each offset lies within ±0.8 × w.
            float offsetX = (Noise(0.31f, seed) - 0.5f) * w * 1.6f;
            float offsetY = (Noise(0.77f, seed + 9) - 0.5f) * w * 1.6f;
            // The body half-width is between 0.65w and 1.35w; w = 0.1 gives 0.065 to 0.135.
            float width2 = w * (0.65f + Noise(1.13f, seed + 23) * 0.7f);
            Push(new Vector3(0f, 0f, half), tipColour, new Vector2(0.5f, 1f));
            Push(new Vector3(-width2, offsetX, 0f), bodyColour, new Vector2(0f, 0.5f));
            Push(new Vector3(width2, offsetY, 0f), bodyColour, new Vector2(1f, 0.5f));
            // Three body vertices form a triangular cross-section at z = 0, with the tip at +half
            // and the tail at -0.7 × half.
            Push(new Vector3(offsetY * 0.5f, width2 * 0.6f, 0f), bodyColour, new Vector2(0.5f, 0.5f));
            Push(new Vector3(0f, 0f, -half * 0.7f), tipColour, new Vector2(0.5f, 0f));
            // Three faces run to the tip and three to the tail.
            Tri(0, 1, 3);
            Tri(0, 3, 2);
            Tri(0, 2, 1);
            Tri(4, 3, 1);
            Tri(4, 2, 3);
            Tri(4, 1, 2);
            End(mesh);
        }

        /// <summary>
        /// A grid of flat quads, each with its own position and orientation, so
        /// the pane can fragment into discrete pieces instead of melting
        /// uniformly.
        /// </summary>
        /// <param name="drift">Offset of a cell for its index, so a released fragment can move.</param>
        /// <param name="tumble">Orientation of a cell for its index, so a fragment can spin.</param>
        internal static void Pane(Mesh mesh, float halfWidth, float halfHeight, float border, Color rimColour, Color fillColour,
            int columns = 3, int rows = 3, System.Func<int, Vector3> drift = null, System.Func<int, Quaternion> tumble = null)
        {
            if (!mesh)
                return;
            columns = Mathf.Clamp(columns, 1, 8);
            rows = Mathf.Clamp(rows, 1, 8);
            halfWidth = Mathf.Max(0.001f, halfWidth);
            halfHeight = Mathf.Max(0.001f, halfHeight);
            Begin();
            // These are half extents of a cell: halfWidth 1 with 3 columns gives 0.333, with
            // centres at -0.667, 0 and 0.667.
            float cellWidth = halfWidth / columns;
            float cellHeight = halfHeight / rows;
            // A border has to stay thinner than a cell's half extent or the cells
            // collapse into each other.
            float inset = Mathf.Clamp(border, 0.0005f, Mathf.Min(cellWidth, cellHeight) * 0.7f);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    Vector3 home = new Vector3(-halfWidth + cellWidth * (2 * column + 1), -halfHeight + cellHeight * (2 * row + 1), 0f);
                    // The index runs row-major from 0 to rows × columns - 1 and is what drift and
                    // tumble receive.
                    Cell(row * columns + column, home, cellWidth, cellHeight, inset, halfWidth, halfHeight, rimColour, fillColour, drift, tumble);
                }
            }
            End(mesh);
        }

        private static void Cell(int index, Vector3 home, float cellWidth, float cellHeight, float inset,
            float halfWidth, float halfHeight, Color rimColour, Color fillColour,
            System.Func<int, Vector3> drift, System.Func<int, Quaternion> tumble)
        {
            Vector3 centre = home + (drift != null ? drift(index) : Vector3.zero);
            Quaternion tilt = tumble != null ? tumble(index) : Quaternion.identity;
            // Each cell adds 12 vertices, three per corner, starting at first.
            int first = vertices.Count;
            for (int c = 0; c < 4; c++)
            {
                Vector2 face = Corners[c];
                float local = face.x * cellWidth;
                float level = face.y * cellHeight;
                // Corners near the outer edge of the pane lean toward the rim
                // colour and are inset further.
                float lift = Mathf.Clamp01((Mathf.Max(Mathf.Abs(home.x + local) / halfWidth, Mathf.Abs(home.y + level) / halfHeight) - 0.55f) / 0.45f);
                Color fill = Color.Lerp(fillColour, rimColour, lift);
                Color rim = fill;
                // The outer vertex is transparent, so the border fades out toward the cell
                // outline.
                rim.a = 0f;
                // Shrinking the face along the pane is what turns a seam into a
                // lattice of gaps — what lets a target behind it show through.
                float shrink = inset * lift;
                float innerX = face.x * Mathf.Max(0.0001f, cellWidth - shrink);
                float innerY = face.y * Mathf.Max(0.0001f, cellHeight - shrink);
                // Scales the inner corner's UV to match the shrunk face; shrink 0 gives 1.
                float tX = 1f - shrink / Mathf.Min(cellWidth, cellHeight);
                Vector2 uvRim = new Vector2(0.5f + face.x * 0.5f, 0.5f + face.y * 0.5f);
                Vector2 uvFill = new Vector2(0.5f + face.x * 0.5f * tX, 0.5f + face.y * 0.5f * tX);
                Push(centre + tilt * new Vector3(local, level, 0f), rim, uvRim);
                Push(centre + tilt * new Vector3(innerX, innerY, 0f), fill, uvFill);
                // Same position as the previous vertex, but with the pure fill colour for the
                // plate; the previous vertex feeds the border strip's blend.
                Push(centre + tilt * new Vector3(innerX, innerY, 0f), fillColour, uvFill);
            }
            for (int c = 0; c < 4; c++)
            {
                int outer = first + c * 3;
                int next = first + ((c + 1) % 4) * 3;
                // Border strip from each corner's outer and inner vertices to the next corner's.
                Quad(outer, outer + 1, next + 1, next);
            }
            // The fill plate is shared by all four corners, so it is built once.
            Quad(first + 2, first + 5, first + 8, first + 11);
        }

        /// <summary>
        /// A disc of rings and spokes whose positions come from
        /// <paramref name="point"/> and colours from <paramref name="shade"/>, so a
        /// sheet can fold or open without changing its topology.
        /// </summary>
        internal static void Sheet(Mesh mesh, int rings, int spokes, float radius,
            System.Func<float, float, Vector3> point, System.Func<float, float, Color> shade)
        {
            if (!mesh || point == null || shade == null)
                return;
            rings = Mathf.Clamp(rings, 1, 24);
            spokes = Mathf.Clamp(spokes, 6, 96);
            Begin();
            for (int ring = 0; ring <= rings; ring++)
            {
                // Ring 0 has t = 0, so all its spokes map to the UV centre. point receives the
                // distance t × radius; shade receives t.
                float t = ring / (float)rings;
                for (int s = 0; s <= spokes; s++)
                {
                    float angle = s / (float)spokes * Mathf.PI * 2f;
                    Push(point(angle, t * radius), shade(angle, t), new Vector2(0.5f + Mathf.Cos(angle) * t * 0.5f, 0.5f + Mathf.Sin(angle) * t * 0.5f));
                }
            }
            // Rows hold spokes + 1 vertices because the seam is duplicated.
            int width = spokes + 1;
            for (int ring = 0; ring < rings; ring++)
                for (int s = 0; s < spokes; s++)
                {
                    int i = ring * width + s;
                    Quad(i, i + 1, i + width + 1, i + width);
                }
            End(mesh);
        }

        private static void Begin()
        {
            vertices.Clear();
            colours.Clear();
            uvs.Clear();
            triangles.Clear();
        }

        private static void Push(Vector3 position, Color colour, Vector2 uv)
        {
            vertices.Add(position);
            colours.Add(colour);
            uvs.Add(uv);
        }

        private static void Tri(int a, int b, int c)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            // Culling differs between materials, so geometry must not depend on it.
            triangles.Add(c); triangles.Add(b); triangles.Add(a);
        }

        private static void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        private static void End(Mesh mesh)
        {
            // Clear first: setting fewer vertices than the previous frame while old triangles
            // still index past them would make Unity reject the update.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0, true);
            // Normals are ignored by the unlit and particle materials; bounds are
            // recalculated because the mesh inflates well outside its starting region.
            mesh.RecalculateBounds();
        }

        /// <summary>Smooth 1D value noise for deterministic edge fray.</summary>
        private static float Noise(float x, int seed)
        {
            int cell = Mathf.FloorToInt(x);
            float f = JujutsuEase.InOut(x - cell);
            // Mathf.Lerp clamps its factor, so the result stays between the two neighbouring
            // hashes, within 0..1.
            return Mathf.Lerp(Hash(cell, seed), Hash(cell + 1, seed), f);
        }

        private static float Hash(int x, int seed)
        {
            // Int overflow wraps in C#'s default unchecked context, and the mixing relies on that.
            int h = x * 374761393 + seed * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            // The low 24 bits divided by 16777215 give a value from 0 to 1 inclusive.
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        // Normalised cell corners.
        private static readonly Vector2[] Corners =
        {
            new Vector2(-1f, -1f),
            new Vector2(1f, -1f),
            new Vector2(1f, 1f),
            new Vector2(-1f, 1f)
        };
    }

    /// <summary>Keeps a prop facing the camera while it tumbles about its normal.</summary>
    internal sealed class JujutsuBillboard : MonoBehaviour
    {
        internal float spin;
        private float roll;

        private void LateUpdate()
        {
            Camera camera = Camera.main;
            // With no camera tagged MainCamera, the prop keeps its last rotation.
            if (!camera)
                return;
            // spin is in degrees per second, because Euler takes degrees.
            roll += spin * UnityEngine.Time.deltaTime;
            // Copies the camera's rotation, so the prop faces the view and rolls about the view
            // axis.
            transform.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, roll);
        }
    }
}
