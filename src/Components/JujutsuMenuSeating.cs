using System.Collections.Generic;
using System.Globalization;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Where an extra companion stands in the main menu picture, as a pure function of who is already
    /// seated. Kept free of Unity types.
    /// </summary>
    internal static class JujutsuMenuSeating
    {
        /// <summary>How far apart two neighbours sit.</summary>
        internal const float Step = 0.56f;

        /// <summary>How far the front rank reaches either side of the centre, against the group's spread.</summary>
        internal const float SafeLeft = 0.25f;
        /// <summary>
        /// Both limits are divided by the spread: at the default 0.21 the front row runs from -1.19
        /// to 4.52.
        /// </summary>
        internal const float SafeRight = 0.95f;

        /// <summary>How far towards the camera each rank stands.</summary>
        internal static readonly float[] RowDepth = { 0f, 6f, 11f, 16f };

        /// <summary>The body a rank is drawn at, against the scale an ordinary hero gets.</summary>
        internal static readonly float[] RowSize = { 1f, 0.9f, 0.82f, 0.75f };

        /// <summary>The least a gap on each rank must span, in steps, for another companion to take a
        /// seat there. Front row first, then each row back in turn.</summary>
        internal static readonly float[] RowNeed = { 1f, 1f, 0.70f, 0.50f };

        /// <param name="deeper">The body's depth from the front of the picture.</param>
        /// <returns>The rank - 0 is the front, and each rank further back is smaller.</returns>
        internal static int RowOf(float deeper)
        {
            // Bands switch at 3.5, 8.5 and 13.5, so each RowDepth value maps back to its own rank.
            // Anything nearer than 3.5, negatives included, is the front, and anything past the
            // last band is the deepest.
            if (deeper < 3.5f) return 0;
            return System.Math.Min(1 + (int)System.Math.Floor((deeper - 3.5f) / 5f), RowDepth.Length - 1);
        }

        /// <summary>
        /// Seat the companions one at a time: on the front row a step past whichever end still has
        /// room, otherwise at the centre of the widest gap on the first rank behind that can take one,
        /// and failing all of those over the deepest rank's widest gap, with a note saying it overlaps.
        /// </summary>
        internal static List<Occupant> Seat(List<Occupant> placed, List<string> extras, float spread)
        {
            var seats = new List<Occupant>();
            // Nothing to seat gives an empty result and leaves placed alone.
            if (extras == null || extras.Count == 0) return seats;

            // A copy, since each new seat is appended for the next one to pack against; the
            // caller's list is not changed.
            var all = placed != null ? new List<Occupant>(placed) : new List<Occupant>();
            // A zero or negative spread would divide by zero or flip the bounds.
            if (spread <= 0f) spread = 0.21f;

            float safeLeft = -SafeLeft / spread;
            float safeRight = SafeRight / spread;

            // Half a Step of clearance before the safe limit. At spread 0.21 with a right end at
            // 0, 0 + 0.56 + 0.28 = 0.84 fits under 4.52.
            float margin = 0.28f;

            for (int n = 0; n < extras.Count; n++)
            {
                var key = extras[n];
                Occupant slot = null;

                // The two ends of the front row.
                float frontRightEdge = float.NegativeInfinity;
                float frontLeftEdge = float.PositiveInfinity;
                for (int i = 0; i < all.Count; i++)
                    if (all[i].Row == 0)
                    {
                        frontRightEdge = System.Math.Max(frontRightEdge, all[i].Across);
                        frontLeftEdge = System.Math.Min(frontLeftEdge, all[i].Across);
                    }
                // No one is on the front row yet.
                if (float.IsNegativeInfinity(frontRightEdge))
                {
                    slot = new Occupant
                    {
                        Key = key,
                        Across = 0f,
                        Row = 0,
                        Note = "first on an empty front row, in the middle"
                    };
                }
                else if (frontRightEdge + Step + margin <= safeRight)
                {
                    slot = new Occupant
                    {
                        Key = key,
                        Across = frontRightEdge + Step,
                        Row = 0,
                        Note = "front row, a step past the right end"
                    };
                }
                else if (frontLeftEdge - Step - margin >= safeLeft)
                {
                    slot = new Occupant
                    {
                        Key = key,
                        Across = frontLeftEdge - Step,
                        Row = 0,
                        Note = "front row, a step past the left end"
                    };
                }
                else
                {
                    // Ranks are tried front to back, and the first with a wide enough gap wins.
                    for (int r = 1; r < RowDepth.Length && slot == null; r++)
                    {
                        WidestGap(all, r, safeLeft, safeRight, out float gapStart, out float gapWidth);
                        // Row 2 needs 0.392 and row 3 needs 0.28, so back ranks take tighter gaps.
                        if (gapWidth < RowNeed[r] * Step) continue;

                        slot = new Occupant
                        {
                            Key = key,
                            Across = gapStart + gapWidth * 0.5f,
                            Row = r,
                            Note = $"row {r}, at the centre of a gap {Number(gapWidth / Step)} " +
                                   $"steps wide ({Number(RowNeed[r])} needed)"
                        };
                    }
                    if (slot == null)
                    {
                        // Nothing found at all. The last row overlaps, and is named as what it is
                        // rather than passed off as a fit.
                        int deepest = RowDepth.Length - 1;
                        // Seated whether it fits or not, so every extra gets exactly one seat.
                        WidestGap(all, deepest, safeLeft, safeRight, out float start, out float width);
                        slot = new Occupant
                        {
                            Key = key,
                            Across = start + width * 0.5f,
                            Row = deepest,
                            Note = $"row {deepest}, OVERLAPPING: the picture is " +
                                   $"full - the widest gap left is {Number(width / Step)}" +
                                   $" steps against the {Number(RowNeed[deepest])} a seat there needs." +
                                   " Lower Scale or widen Spread to make room."
                        };
                    }
                }

                // Depth and size always come from the rank tables, never from the gap.
                slot.Deeper = RowDepth[slot.Row];
                slot.Size = RowSize[slot.Row];
                slot.Seated = true;
                // Later companions are packed against this one too.
                all.Add(slot);
                seats.Add(slot);
            }

            return seats;
        }

        /// <summary>
        /// The widest run between the edges and the bodies on this row or any row in front of it,
        /// returning where it starts and how wide it is.
        /// </summary>
        static void WidestGap(List<Occupant> all, int row,
                              float leftEdge, float rightEdge,
                              out float start, out float width)
        {
            // Both limits are included, so there is always at least one gap.
            var edges = new List<float>(all.Count + 2);
            edges.Add(leftEdge);
            edges.Add(rightEdge);
            // Bodies in front count too, so a back seat avoids standing straight behind someone.
            for (int i = 0; i < all.Count; i++)
                if (all[i].Row <= row)
                    edges.Add(all[i].Across);
            edges.Sort();

            start = leftEdge;
            width = 0f;
            for (int i = 1; i < edges.Count; i++)
            {
                float gap = edges[i] - edges[i - 1];
                // Strictly greater, so of equal gaps the leftmost wins.
                if (gap > width) { width = gap; start = edges[i - 1]; }
            }
        }

        static string Number(float value)
        {
            // Invariant culture keeps a decimal point in the report whatever the machine's locale.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal sealed class Occupant
        {
            /// <summary>
            /// The extras entry this seat was made for.
            /// </summary>
            internal string Key;
            /// <summary>Where across the picture's middle the body sits, in world units.</summary>
            internal float Across;
            /// <summary>How far towards the camera, in world units.</summary>
            internal float Deeper;
            /// <summary>The body's scale relative to a rank-0 hero.</summary>
            internal float Size;
            /// <summary>The rank it stands in - 0 is the front, and each rank back is smaller.</summary>
            internal int Row;
            /// <summary>Seated for this picture, as opposed to held where something else put it.</summary>
            internal bool Seated;
            /// <summary>What was decided and why, for the report.</summary>
            internal string Note;
        }
    }
}
