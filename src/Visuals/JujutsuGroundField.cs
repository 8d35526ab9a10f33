using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Reads the ground around a point so a flat effect can cling to it. Nothing here draws:
    /// the effect that asks owns its meshes.
    /// The floor is sampled once on a polar grid of spokes by rings around the centre and
    /// answered in between by blending the nearest samples, so a mesh laid over the grid
    /// follows the floor instead of keeping its own height all the way across.
    /// </summary>
    internal sealed class JujutsuGroundField
    {
        // The probe starts this far above a sample point and reaches this far below it, so a
        // floor that rises toward the edge is still found and nothing high overhead is taken for it.
        private const float ProbeUp = 12f;
        private const float ProbeDown = 40f;
        /// <summary>
        /// Surfaces whose normal leans more than about 70 degrees from straight up are not taken as
        /// ground.
        /// </summary>
        private const float MinimumFloorNormal = 0.34f;

        private readonly Vector3 centre;
        private readonly float radius;
        private readonly int spokes;
        private readonly int rings;
        private readonly float[] heights;
        private readonly float[] coverage;
        private readonly Vector3[] normals;

        private JujutsuGroundField(Vector3 fieldCentre, float fieldRadius, int spokeCount, int ringCount)
        {
            centre = fieldCentre;
            radius = Mathf.Max(0.5f, fieldRadius);
            spokes = Mathf.Max(3, spokeCount);
            rings = Mathf.Max(1, ringCount);
            // Ring 0 is the centre, stored once per spoke so every spoke indexes the same way. For
            // example, 16 spokes and 4 rings give 80 entries.
            int total = spokes * (rings + 1);
            heights = new float[total];
            coverage = new float[total];
            normals = new Vector3[total];
        }

        internal Vector3 Centre { get { return centre; } }

        internal float Radius { get { return radius; } }

        internal int Spokes { get { return spokes; } }

        internal int Rings { get { return rings; } }

        /// <summary>Whether a surface was found under the centre at all.</summary>
        internal bool HasFloor { get; private set; }

        internal static JujutsuGroundField Sample(Vector3 around, float fieldRadius, int spokeCount, int ringCount)
        {
            JujutsuGroundField field = new JujutsuGroundField(around, fieldRadius, spokeCount, ringCount);
            field.Measure();
            return field;
        }

        private void Measure()
        {
            // A sample is kept only within this height of the centre: radius 10 allows 9, and no
            // field allows less than 3.
            float reach = Mathf.Max(3f, radius * 0.9f);
            float floor;
            Vector3 normal;
            HasFloor = Probe(centre, reach, out floor, out normal);

            for (int spoke = 0; spoke < spokes; spoke++)
            {
                int index = Index(spoke, 0);
                // Every spoke's ring 0 copies the single centre probe.
                heights[index] = HasFloor ? floor : 0f;
                normals[index] = HasFloor ? normal : Vector3.up;
                coverage[index] = HasFloor ? 1f : 0f;

                // Spoke 0 points along +x, and later spokes turn toward +z.
                float angle = spoke / (float)spokes * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (int ring = 1; ring <= rings; ring++)
                {
                    float distance = radius * (ring / (float)rings);
                    Vector3 at = centre + outward * distance;
                    int slot = Index(spoke, ring);
                    float height;
                    Vector3 face;
                    if (Probe(at, reach, out height, out face))
                    {
                        heights[slot] = height;
                        normals[slot] = face;
                        coverage[slot] = 1f;
                    }
                    else
                    {
                        // A miss sits at centre height with an upright normal and no coverage, so
                        // blending toward it flattens the surface and lowers coverage.
                        heights[slot] = 0f;
                        normals[slot] = Vector3.up;
                        coverage[slot] = 0f;
                    }
                }
            }
        }

        private bool Probe(Vector3 at, float maximumStep, out float height, out Vector3 normal)
        {
            height = 0f;
            normal = Vector3.up;
            RaycastHit hit;
            // Cast from 12 above to 40 below, 52 in all, against the world layer only and ignoring
            // triggers.
            if (!Physics.Raycast(at + Vector3.up * ProbeUp, Vector3.down, out hit, ProbeUp + ProbeDown,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (hit.normal.y < MinimumFloorNormal)
            {
                return false;
            }
            // Heights are stored relative to the centre's height, not the sample's own.
            float offset = hit.point.y - centre.y;
            if (Mathf.Abs(offset) > maximumStep)
            {
                return false;
            }
            height = offset;
            normal = hit.normal;
            return true;
        }

        /// <summary>One grid vertex's world position, lifted along its surface normal.</summary>
        internal Vector3 Vertex(int spoke, int ring, float lift)
        {
            int index = Index(spoke, ring);
            float angle = spoke / (float)spokes * Mathf.PI * 2f;
            float distance = radius * (ring / (float)rings);
            // Lift runs along the sampled normal, so on a slope the vertex also moves sideways.
            return centre + new Vector3(Mathf.Cos(angle) * distance, heights[index], Mathf.Sin(angle) * distance)
                   + normals[index] * lift;
        }

        internal float VertexCoverage(int spoke, int ring)
        {
            return coverage[Index(spoke, ring)];
        }

        /// <summary>How much this vertex's own height differs from its neighbours', so detail knows where the drop it wants is.</summary>
        internal float Relief(int spoke, int ring)
        {
            float here = heights[Index(spoke, ring)];
            // Neighbours wrap around the spokes. One off the ring range or without ground adds
            // nothing, and the result is never below 0.
            float worst = Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(0f, Step(here, spoke, ring - 1)),
                Step(here, spoke, ring + 1)),
                Step(here, (spoke + 1) % spokes, ring)),
                Step(here, (spoke + spokes - 1) % spokes, ring));
            return worst;
        }

        private float Step(float here, int spoke, int ring)
        {
            if (ring < 0 || ring > rings)
            {
                return 0f;
            }
            int index = Index(spoke, ring);
            if (coverage[index] < 0.5f)
            {
                return 0f;
            }
            return Mathf.Abs(heights[index] - here);
        }

        internal void HeightRange(out float lowest, out float highest)
        {
            lowest = float.MaxValue;
            highest = float.MinValue;
            for (int i = 0; i < heights.Length; i++)
            {
                // Samples without ground are left out; if none remain, both ends come back as 0.
                if (coverage[i] < 0.5f)
                {
                    continue;
                }
                lowest = Mathf.Min(lowest, heights[i]);
                highest = Mathf.Max(highest, heights[i]);
            }
            if (lowest > highest)
            {
                lowest = 0f;
                highest = 0f;
            }
        }

        internal Vector3 PointAt(float angle, float distance, float lift = 0f)
        {
            float height;
            Vector3 normal;
            float covered;
            Resolve(angle, distance, out height, out covered, out normal);
            return centre + new Vector3(Mathf.Cos(angle) * distance, height, Mathf.Sin(angle) * distance)
                   + normal * lift;
        }

        internal float CoverageAt(float angle, float distance)
        {
            float height;
            Vector3 normal;
            float covered;
            Resolve(angle, distance, out height, out covered, out normal);
            return covered;
        }

        /// <summary>
        /// The surface above or below an arbitrary point, answered from the same grid
        /// the effect was built on, for anything that should stand on it.
        /// </summary>
        internal Vector3 GroundUnder(Vector3 worldPosition, float lift = 0f)
        {
            Vector3 offset = worldPosition - centre;
            float along = new Vector2(offset.x, offset.z).magnitude;
            float angle = Mathf.Atan2(offset.z, offset.x);
            float height;
            Vector3 normal;
            float covered;
            Resolve(angle, along, out height, out covered, out normal);
            // Height is added to the centre's height, matching how Probe stored it.
            return new Vector3(worldPosition.x, centre.y + height, worldPosition.z) + normal * lift;
        }

        /// <summary>
        /// Between the four grid cells around the point, one bilinear blend applied once, so
        /// the result stays continuous where the surface turns without summing the same
        /// neighbours twice.
        /// </summary>
        private void Resolve(float angle, float distance, out float height, out float covered, out Vector3 normal)
        {
            // Clamped so a point past the radius reads the outer ring. At exactly the radius, ring
            // and outer are both the last ring and along is 0.
            float ringPosition = Mathf.Clamp01(distance / radius) * rings;
            int ring = Mathf.Clamp(Mathf.FloorToInt(ringPosition), 0, rings);
            int outer = Mathf.Min(ring + 1, rings);
            float along = ringPosition - ring;

            // Repeat folds Atan2's negative angles into a single turn.
            float arcPosition = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * spokes;
            // The modulo maps a value that rounds up to a full turn back onto spoke 0.
            int spoke = Mathf.FloorToInt(arcPosition) % spokes;
            int next = (spoke + 1) % spokes;
            float across = arcPosition - Mathf.Floor(arcPosition);

            int a = Index(spoke, ring), b = Index(next, ring), c = Index(spoke, outer), d = Index(next, outer);

            height = Mathf.Lerp(Mathf.Lerp(heights[a], heights[b], across), Mathf.Lerp(heights[c], heights[d], across), along);
            // Coverage blends too, so a value between 0 and 1 means part of the cell missed
            // ground.
            covered = Mathf.Lerp(Mathf.Lerp(coverage[a], coverage[b], across), Mathf.Lerp(coverage[c], coverage[d], across), along);
            // Slerp between unit normals stays unit length.
            normal = Vector3.Slerp(Vector3.Slerp(normals[a], normals[b], across), Vector3.Slerp(normals[c], normals[d], across), along);
        }

        private int Index(int spoke, int ring)
        {
            return spoke * (rings + 1) + ring;
        }
    }
}
