using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // The room registry: who is standing, where, how big, and for whom. Open and close are the same calls on every
    // machine.
    public static class DomainRegistry
    {
        public sealed class Room
        {
            /// <summary>
            /// The owner's identity is the registry key: one room per owner.
            /// </summary>
            public object Owner;
            public CharacterBody Caster;
            public TeamIndex Team;
            public Func<Vector3> Centre;
            public Func<float> Radius;
            public float OpenedAt;
            // The radius at scale 1: the live radius divided back by the pooling scale.
            public float BaseRadius()
            {
                float reach = Radius != null ? Radius() : 0f;
                // For example, a live radius of 20 at scale 1.41 gives about 14.2. A scale of zero
                // or below returns the live radius unchanged.
                return Scale > 0f ? reach / Scale : reach;
            }
            // Callers that have not set the flags shelter, and the wall draws.
            public bool Shelters = true;
            public bool Walls = true;
            public Color Colour = Color.white;
            // 1.0 alone, sqrt(N) pooled with other casters.
            public float Scale = 1f;
            // The casters this room has pooled with. A caster pools once, not once per room.
            public readonly HashSet<int> PooledCasters = new HashSet<int>();
            // Whether an enemy body stands inside, as last recorded by the room's owner.
            public bool EnemyInside;
        }

        private static readonly List<Room> rooms = new List<Room>();
        private static bool reported;
        // Once only: a bad reading every frame must not flood the log.
        private static bool faultReported;

        public static IReadOnlyList<Room> Standing => rooms;

        public static Room Open(object owner, CharacterBody caster, Func<Vector3> centre, Func<float> radius,
            bool shelters = true, bool walls = true, Color? colour = null)
        {
            // Dead entries are pruned before the lookup, so a destroyed owner's entry is never
            // reused.
            Prune();
            Room room = null;
            for (int i = 0; i < rooms.Count; i++)
            {
                // Reopening by the same owner reuses the entry and resets it fully, including
                // scale and pooled casters.
                if (!ReferenceEquals(rooms[i].Owner, owner)) continue;
                room = rooms[i];
                break;
            }
            if (room == null)
            {
                room = new Room();
                rooms.Add(room);
            }
            room.Owner = owner;
            room.Caster = caster;
            // With no caster or team component the room gets TeamIndex.None, which never pools.
            room.Team = caster && caster.teamComponent ? caster.teamComponent.teamIndex : TeamIndex.None;
            room.Centre = centre;
            room.Radius = radius;
            room.Shelters = shelters;
            room.Walls = walls;
            room.Colour = colour ?? Color.white;
            room.OpenedAt = Time.time;
            room.Scale = 1f;
            room.PooledCasters.Clear();
            // The pooled id is the master's instance id where one exists, otherwise the body's.
            if (caster) room.PooledCasters.Add(caster.master ? caster.master.GetInstanceID() : caster.GetInstanceID());
            room.EnemyInside = false;
            try { DomainBarrier.Reset(room); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"domain registry: wall reset failed room=open ex={ex}"); }
            // Pooling runs after the entry is fully set, so a new room pools at once.
            try { DomainPooling.Recompute(); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"domain registry: pooling failed rooms=unchanged ex={ex}"); }
            if (!reported)
            {
                reported = true;
                Plugin.Log?.LogInfo($"domain registry: first room {(caster ? caster.GetDisplayName() : "?")} radius={SafeRadius(room):0.#} shelters={shelters} walls={walls}");
            }
            return room;
        }

        public static void Close(object owner)
        {
            // The loop runs backwards so RemoveAt keeps later indices valid. Every entry of the
            // owner is removed.
            for (int i = rooms.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(rooms[i].Owner, owner)) continue;
                Room closed = rooms[i];
                // The flag is cleared so anything still holding this Room reads no enemy.
                closed.EnemyInside = false;
                rooms.RemoveAt(i);
                // The wall belt is this room's alone.
                try { DomainBarrier.Forget(closed); }
                catch (Exception ex) { Plugin.Log?.LogWarning($"domain registry: wall forget failed room=closed ex={ex}"); }
            }
            Prune();
        }

        public static Room RoomAt(Vector3 point)
        {
            for (int i = 0; i < rooms.Count; i++)
            {
                // This returns the first room in registry order that contains the point, of any
                // team.
                if (!Contains(rooms[i], point)) continue;
                return rooms[i];
            }
            return null;
        }

        public static bool InsideAlliedRoom(CharacterBody body, out Room room)
        {
            room = null;
            if (!body || !body.teamComponent) return false;
            TeamIndex team = body.teamComponent.teamIndex;
            Vector3 point = body.corePosition;
            for (int i = 0; i < rooms.Count; i++)
            {
                Room candidate = rooms[i];
                // A caster's own room never counts as allied for that caster.
                if (candidate.Team != team || ReferenceEquals(candidate.Caster, body)) continue;
                if (!Contains(candidate, point)) continue;
                room = candidate;
                return true;
            }
            return false;
        }

        // A living body of another team whose core is inside the room.
        internal static bool AnyEnemyInside(Room room)
        {
            if (room == null) return false;
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> live = CharacterBody.readOnlyInstancesList;
            if (live == null) return false;
            for (int i = 0; i < live.Count; i++)
            {
                CharacterBody body = live[i];
                // Bodies of the room's team, and bodies without a team component, are not enemies.
                if (!body || !body.teamComponent || body.teamComponent.teamIndex == room.Team) continue;
                if (!body.healthComponent || !body.healthComponent.alive) continue;
                if (!Contains(room, body.corePosition)) continue;
                return true;
            }
            return false;
        }

        // Centre and radius through the room's own delegates. A delegate that throws is treated as outside rather
        // than letting the caller see the exception.
        internal static bool Contains(Room room, Vector3 point)
        {
            if (room == null) return false;
            if (Dead(room)) return false;
            if (room.Centre == null || room.Radius == null) return false;
            try
            {
                float radius = room.Radius();
                if (!(radius > 0f)) return false;
                // The boundary counts as inside here (<=), unlike the strict overlap test used for
                // pooling.
                return (point - room.Centre()).sqrMagnitude <= radius * radius;
            }
            catch (Exception ex)
            {
                if (!faultReported)
                {
                    faultReported = true;
                    Plugin.Log?.LogWarning($"domain registry: a room's centre or radius threw, room skipped ex={ex}");
                }
                return false;
            }
        }

        // An owner the world has destroyed, or no owner at all, leaves a dead entry.
        private static bool Dead(Room room)
        {
            if (room.Owner == null) return true;
            UnityEngine.Object holder = room.Owner as UnityEngine.Object;
            // Plain C# owners are never dead here. Unity owners are dead once destroyed.
            return (object)holder != null && !holder;
        }

        private static void Prune()
        {
            for (int i = rooms.Count - 1; i >= 0; i--)
            {
                if (!Dead(rooms[i])) continue;
                rooms.RemoveAt(i);
            }
        }

        // For the log line only: a delegate that cannot be read here must not take the open call down with it.
        private static float SafeRadius(Room room)
        {
            try { return room.Radius != null ? room.Radius() : 0f; }
            catch (Exception) { return 0f; }
        }
    }
}
