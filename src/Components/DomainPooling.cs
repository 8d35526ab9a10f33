/*
 * Groups the standing rooms into clusters with a union-find over a fixed seat array. Two rooms
 * join a cluster when they share a real team, have different casters and their spheres overlap.
 * Each cluster merges its caster sets, and rooms whose owner can grow are raised to the square
 * root of the caster count. Recompute repeats passes until no room grows or the pass budget runs
 * out. All buffers are static and reused: the seats are emptied after each pass and the grown list
 * after each run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RoR2;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Components
{
    // Overlapping rooms of one team pool into one larger one: the scale is the square root of the number of pooled
    // casters, capped at MaxPooledRooms. Membership is recorded per caster, so a caster pools once, not once per room.
    internal static class DomainPooling
    {
        /// <summary>
        /// Caps the scale: ScaleFor(9) clamps to 4 and returns 2.
        /// </summary>
        internal const int MaxPooledRooms = 4;
        private const int MaxRuns = 5;
        /// <summary>
        /// Seat capacity; rooms past this many are not read in a pass.
        /// </summary>
        private const int MaxRooms = 16;
        /// <summary>
        /// Cluster sizes above this share one log bit.
        /// </summary>
        private const int MaxLoggedSize = 8;

        private struct Seat
        {
            public DomainRegistry.Room Room;
            public Vector3 Centre;
            public float Radius;
        }

        private static readonly Seat[] seats = new Seat[MaxRooms];
        private static readonly int[] parent = new int[MaxRooms];
        /// <summary>
        /// Scratch set holding one cluster's casters at a time.
        /// </summary>
        private static readonly HashSet<int> pooled = new HashSet<int>();
        /// <summary>
        /// Rooms whose scale rose this pass, grown only after every cluster is settled.
        /// </summary>
        private static readonly List<DomainRegistry.Room> grown = new List<DomainRegistry.Room>(MaxRooms);
        /// <summary>
        /// Bitmask of cluster sizes already logged, one bit per size.
        /// </summary>
        private static int loggedSizes;
        private static bool running;
        private static bool again;
        private static bool growFault;
        private static bool wallFault;
        private static bool roomFault;
        private static bool overflowLogged;

        /// <summary>
        /// ScaleFor(2) is about 1.414 and ScaleFor(3) about 1.732; zero or negative counts clamp to
        /// 1 and give 1.
        /// </summary>
        internal static float ScaleFor(int rooms)
        {
            return Mathf.Sqrt(Mathf.Clamp(rooms, 1, MaxPooledRooms));
        }

        internal static void Recompute()
        {
            // A grow can re-enter here through the registry before the outer pass finishes. The re-entry only asks
            // for another pass.
            if (running) { again = true; return; }
            running = true;
            try
            {
                // The budget counts passes.
                int pass = 0;
                do
                {
                    again = false;
                    // The flag is cleared before the pass and then OR-ed with its result. A
                    // re-entry during the pass sets it, and so does any growth, and either one
                    // asks for another pass.
                    again |= Pass();
                    pass++;
                }
                while (again && pass < MaxRuns);
            }
            finally
            {
                running = false;
                again = false;
                // Clears the state even if a pass throws, so the next Recompute is not taken for a
                // re-entry.
                grown.Clear();
            }
        }

        private static bool Pass()
        {
            grown.Clear();
            int count = Read();
            // One room or none cannot pool, but any seat that was filled is still released.
            if (count < 2) { Release(count); return false; }
            for (int i = 0; i < count; i++) parent[i] = i;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (!Touch(seats[i], seats[j])) continue;
                    Join(i, j);
                }
            }
            for (int i = 0; i < count; i++)
            {
                // Only a root starts a cluster, so each cluster is handled once.
                if (Find(i) != i) continue;
                pooled.Clear();
                for (int j = 0; j < count; j++)
                {
                    if (Find(j) != i) continue;
                    pooled.UnionWith(seats[j].Room.PooledCasters);
                }
                int size = pooled.Count;
                // A lone room, or a cluster with a single distinct caster, is left at its scale.
                if (size < 2) continue;
                Report(i, size, count);
                float scale = ScaleFor(size);
                for (int j = 0; j < count; j++)
                {
                    if (Find(j) != i) continue;
                    DomainRegistry.Room room = seats[j].Room;
                    // Casters are only ever added here, and a scale is only raised, never lowered.
                    room.PooledCasters.UnionWith(pooled);
                    // Rooms whose owner cannot grow still record the pooled casters but keep their
                    // scale.
                    if (scale <= room.Scale || !(room.Owner is IDomainGrowable)) continue;
                    room.Scale = scale;
                    grown.Add(room);
                }
            }
            pooled.Clear();
            Release(count);
            // Every scale settles first, then the rooms grow.
            bool changed = grown.Count > 0;
            for (int i = 0; i < grown.Count; i++) Grow(grown[i]);
            return changed;
        }

        // The seats drop their room references so a later pass does not hold on to them.
        private static void Release(int count)
        {
            for (int i = 0; i < count; i++) seats[i].Room = null;
        }

        private static int Read()
        {
            IReadOnlyList<DomainRegistry.Room> standing = DomainRegistry.Standing;
            if (standing == null) return 0;
            int count = 0;
            for (int k = 0; k < standing.Count; k++)
            {
                DomainRegistry.Room room = standing[k];
                // A room with a missing delegate or no owner is skipped. So is one whose Unity
                // owner is destroyed: a non-null reference that compares false.
                if (room == null || room.Centre == null || room.Radius == null || room.Owner == null) continue;
                UnityEngine.Object holder = room.Owner as UnityEngine.Object;
                if ((object)holder != null && !holder) continue;
                // Past the cap the surplus rooms keep their own scale.
                if (count >= MaxRooms)
                {
                    if (overflowLogged) break;
                    // Warns only once; later overflows break silently.
                    overflowLogged = true;
                    Plugin.Log?.LogWarning($"domain pooling: more than {MaxRooms.ToString(CultureInfo.InvariantCulture)} rooms standing, the rest keep their scale");
                    break;
                }
                Vector3 centre;
                float radius;
                try
                {
                    // The room's own delegates. A throw here is contained to that room.
                    centre = room.Centre();
                    radius = room.Radius();
                }
                catch (Exception ex)
                {
                    if (!roomFault) { roomFault = true;
                        Plugin.Log?.LogWarning($"domain pooling: a room's centre or radius threw, room left out ex={ex}"); }
                    continue;
                }
                // Non-finite or non-positive readings are left out.
                if (!(radius > 0f) || float.IsInfinity(radius) || float.IsNaN(centre.x)
                    || float.IsNaN(centre.y) || float.IsNaN(centre.z)
                    || float.IsInfinity(centre.x) || float.IsInfinity(centre.y) || float.IsInfinity(centre.z)) continue;
                // Only finite centres and positive finite radii reach a seat.
                seats[count++] = new Seat { Room = room, Centre = centre, Radius = radius };
            }
            return count;
        }

        // Same team, a real team, different casters, and overlapping spheres.
        private static bool Touch(Seat a, Seat b)
        {
            if (a.Room.Team != b.Room.Team) return false;
            // Rooms with no team never pool, even with each other.
            if (a.Room.Team == TeamIndex.None) return false;
            if (SameCaster(a.Room, b.Room)) return false;
            float reach = a.Radius + b.Radius;
            // The test is strict: radii 5 and 3 with centres 8 apart give 64 < 64, which is false,
            // so spheres that just touch do not join.
            return (a.Centre - b.Centre).sqrMagnitude < reach * reach;
        }

        private static bool SameCaster(DomainRegistry.Room a, DomainRegistry.Room b)
        {
            // A room with no caster never counts as the same caster, so two casterless rooms can
            // pool.
            return (object)a.Caster != null && ReferenceEquals(a.Caster, b.Caster);
        }

        private static int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each step links a node to its grandparent, which keeps later
                // lookups short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Join(int a, int b)
        {
            int ra = Find(a);
            int rb = Find(b);
            // The second root hangs under the first; the first index seen becomes the cluster
            // root.
            if (ra != rb) parent[rb] = ra;
        }

        private static void Grow(DomainRegistry.Room room)
        {
            // Each step has its own try, so the wall is still updated when the owner's grow
            // throws.
            try
            {
                (room.Owner as IDomainGrowable)?.DomainGrow(room.Scale);
            }
            catch (Exception ex)
            {
                // One member's failure must not stop the rest: logged once, and the pass continues.
                if (!growFault) { growFault = true;
                    Plugin.Log?.LogWarning($"domain pooling: a room's grow threw room={CasterName(room)} ex={ex}"); }
            }
            try
            {
                // A grow can re-enter Recompute through the registry; that re-entry only sets the
                // flag for another pass.
                DomainBarrier.Grew(room);
            }
            catch (Exception ex)
            {
                // Logged once; the pool pass never throws out.
                if (!wallFault) { wallFault = true;
                    Plugin.Log?.LogWarning($"domain pooling: the wall's swallow threw room={CasterName(room)} ex={ex}"); }
            }
        }

        private static void Report(int root, int size, int count)
        {
            // Size 3 sets bit 8. Every size from 8 up shares bit 256, so those clusters log only
            // the first time.
            int bit = 1 << Mathf.Min(size, MaxLoggedSize);
            if ((loggedSizes & bit) != 0) return;
            loggedSizes |= bit;
            StringBuilder who = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                // Runs before the seats are released, so the room references are still in place.
                if (seats[i].Room == null || Find(i) != root) continue;
                if (who.Length > 0) who.Append(',');
                who.Append(CasterName(seats[i].Room));
            }
            Plugin.Log?.LogInfo($"domain pooling: cluster rooms={size.ToString(CultureInfo.InvariantCulture)} scale={ScaleFor(size).ToString("0.00", CultureInfo.InvariantCulture)} casters={who}");
        }

        private static string CasterName(DomainRegistry.Room room)
        {
            // Rooms with no caster, or a destroyed one, show as "?".
            return room?.Caster ? room.Caster.GetDisplayName() : "?";
        }
    }
}
