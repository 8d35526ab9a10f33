/*
 * Keeps bodies on one side of each walled room's spherical wall. Each fixed step, Snapshot
 * rebuilds the walls from DomainRegistry.Standing, holds rigidbody-driven bodies, seats riders and
 * now and then prunes stale records. Kinematic motors are clamped by Hold after each motor update.
 * All clamping goes through Resolve, which reads and updates per-room Ledgers of per-body Entries;
 * the Entries are created the first time Seat meets a body. The teleport and summon hooks read
 * those same walls and Entries, and a body's seated side counts for more than where it stands now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Components
{
    // Territory Expansion's walls. There is one spherical wall per standing room with Room.Walls.
    // Rooms are found through DomainRegistry.Standing, and the list is rebuilt every fixed step.
    //
    // Each body is seated on the side of a wall it first stood on. A motor that crosses is held on
    // the line, and the velocity component that would carry it through is removed. A body that went
    // deeper than one step can explain, or was not simulated on the previous tick, is put back at
    // its last legal point with its velocity cleared.
    //
    // Teleports re-seat a body on the side it arrives on. Only the out-of-bounds rescue does this
    // while that hook is installed; other teleports that cross are held back. A summon asked to
    // appear across a wall from its summoner appears at the summoner's feet instead.
    internal static class DomainBarrier
    {
        /// <summary>
        /// Smallest clearance kept between a body and a wall; a larger capsule or body radius
        /// replaces it.
        /// </summary>
        const float MinMargin = 0.5f;
        /// <summary>
        /// The depth past which a crossing counts as deep is max(DeepFloor, DeepTicks × speed ×
        /// delta time). At 30 m/s and 0.02 s that is max(1.5, 1.2) = 1.5; at 60 m/s it is 2.4.
        /// </summary>
        const float DeepFloor = 1.5f;
        const float DeepTicks = 2f;
        /// <summary>
        /// More than one pass is needed because pushing a point off one wall can push it into
        /// another.
        /// </summary>
        const int MaxPasses = 3;
        /// <summary>
        /// Tolerance that stops a body resting exactly on the hold radius from being clamped again
        /// every tick.
        /// </summary>
        const float Settled = 0.01f;
        /// <summary>
        /// Wider than Settled, so a point held at the hold radius still counts as legal and can
        /// become LastLegal.
        /// </summary>
        const float LegalSlack = 0.05f;
        /// <summary>
        /// Start size, end size and lifetime of the ripple shell passed to GojoEffects.Shell.
        /// </summary>
        const float RippleFrom = 1.6f;
        const float RippleTo = 0.6f;
        const float RippleLife = 0.25f;
        /// <summary>
        /// Shortest time between two ripples from the same body's Entry.
        /// </summary>
        const float BodyRippleGap = 0.25f;
        /// <summary>
        /// At most this many ripples per room in each RippleWindow-second window; further touches
        /// in that window draw nothing.
        /// </summary>
        const int RoomRipplesPerSecond = 12;
        const float RippleWindow = 1f;
        /// <summary>
        /// Prune runs once every this many Snapshot ticks.
        /// </summary>
        const int PruneEveryTicks = 60;
        const float Tiny = 0.0001f;
        const float TinySquared = 1e-8f;

        /// <summary>
        /// Counts Snapshot calls; compared with Entry.LastSimTick to detect bodies that skipped a
        /// tick.
        /// </summary>
        static int tick;
        static bool installed;
        /// <summary>
        /// Each fault latch lets WarnOnce log only the first exception of its kind.
        /// </summary>
        static bool clampFault;
        static bool snapshotFault;
        static bool reseatFault;
        static bool touchFault;
        static bool roomFault;
        static bool summonFault;
        /// <summary>
        /// Session-wide, not per room, unlike the Ledger log flags.
        /// </summary>
        static bool reseatLogged;
        static bool heldLogged;
        /// <summary>
        /// Above zero while MapZone.TeleportBody is running; a counter rather than a flag, so
        /// nested calls unwind correctly.
        /// </summary>
        static int rescueDepth;
        /// <summary>
        /// True only when the rescue hook installed; without it rescues can't be told apart, so
        /// ReseatBody re-seats every teleport.
        /// </summary>
        static bool holdTeleports;

        /// <summary>
        /// Index i here matches seated[i] inside Resolve; any Rebuild changes the indices.
        /// </summary>
        static readonly List<Wall> walls = new List<Wall>(4);
        static readonly Dictionary<DomainRegistry.Room, Ledger> ledgers = new Dictionary<DomainRegistry.Room, Ledger>();
        static readonly List<DomainRegistry.Room> roomScratch = new List<DomainRegistry.Room>();
        static readonly List<CharacterBody> bodyScratch = new List<CharacterBody>();
        /// <summary>
        /// Scratch array parallel to walls, grown to a power of two when too short and nulled after
        /// each Resolve.
        /// </summary>
        static Entry[] seated = new Entry[4];

        /// <summary>
        /// Runs once; later calls return at once. The motor clamp and the teleport re-seat are
        /// always hooked, while the rescue and summon rules depend on Install succeeding.
        /// </summary>
        internal static void Init()
        {
            if (installed) return;
            installed = true;

            RoR2Application.onFixedUpdate += Snapshot;
            On.RoR2.CharacterMotor.AfterCharacterUpdate += Hold;
            holdTeleports = Install("out-of-bounds rescue", InstallRescue);
            On.RoR2.TeleportHelper.OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool += Reseat;
            bool summonsKept = Install("summon placement", InstallSummon);
            Plugin.Log?.LogInfo("domain wall: installed (clamp inside the motor's simulation, snapshot at the fixed step, "
                + (holdTeleports ? "rescues re-seat, other teleports held" : "every teleport re-seats")
                + (summonsKept ? ", summons on their summoner's side)" : ")"));
        }

        /// <summary>
        /// Runs one hook installer; a failure is logged and returns false, so only that rule is off
        /// and the rest still install.
        /// </summary>
        static bool Install(string what, Action install)
        {
            try
            {
                install();
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning($"domain wall: the {what} hook could not be installed and that rule is off "
                    + $"ex={exception}");
                return false;
            }
        }

        static void InstallRescue() => On.RoR2.MapZone.TeleportBody += Rescue;
        static void InstallSummon() => On.RoR2.MasterSummon.Perform += Summon;

        internal static int WalledCount
        {
            get { return walls.Count; }
        }

        /// <summary>
        /// Prefers the kinematic motor's TransientPosition, its position during simulation, which
        /// can differ from the transform mid-update. Falls back to the rigidbody position, then to
        /// the transform.
        /// </summary>
        internal static Vector3 Point(CharacterBody body)
        {
            if (!body) return Vector3.zero;
            CharacterMotor characterMotor = body.characterMotor;
            if (characterMotor)
            {
                KinematicCharacterMotor motor = characterMotor.Motor;
                if (!motor || !motor.enabled) return body.transform.position;
                return motor.TransientPosition;
            }
            RigidbodyMotor rigidbodyMotor = body.GetComponent<RigidbodyMotor>();
            if (rigidbodyMotor && rigidbodyMotor.rigid) return rigidbodyMotor.rigid.position;
            return body.transform.position;
        }

        /// <summary>
        /// A room with no standing wall is tested by DomainRegistry.Contains geometry; a walled
        /// room uses the body's seated side through SideOf.
        /// </summary>
        internal static bool Inside(DomainRegistry.Room room, CharacterBody body)
        {
            if (!body || room == null) return false;
            int index = IndexOf(room);
            if (index < 0) return DomainRegistry.Contains(room, Point(body));
            return SideOf(walls[index], body);
        }

        /// <summary>
        /// Returns the first wall, in Standing order, that has a and b on different sides by pure
        /// geometry, or null.
        /// </summary>
        internal static DomainRegistry.Room Divides(Vector3 a, Vector3 b)
        {
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                if (Contains(wall, a) != Contains(wall, b)) return wall.Room;
            }
            return null;
        }

        /// <summary>
        /// Uses SideOf, so an authoritative body counts on its seated side even if it stands across
        /// the wall; a body is never divided from itself.
        /// </summary>
        internal static DomainRegistry.Room Divides(CharacterBody a, CharacterBody b)
        {
            if (walls.Count == 0 || !a || !b || ReferenceEquals(a, b)) return null;
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                if (SideOf(wall, a) != SideOf(wall, b)) return wall.Room;
            }
            return null;
        }

        /// <summary>
        /// Compares a body's side with a plain point's geometric side.
        /// </summary>
        internal static DomainRegistry.Room Divides(CharacterBody a, Vector3 b)
        {
            if (walls.Count == 0 || !a) return null;
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                if (SideOf(wall, a) != Contains(wall, b)) return wall.Room;
            }
            return null;
        }

        /// <summary>
        /// Finds the earliest wall the segment crosses and stops margin short of it along the path.
        /// Example: from (0,0,0) to (10,0,0) inside a wall at the origin with radius 4 gives t =
        /// 0.4; with margin 1 the result is (3,0,0). On false, at stays equal to to.
        /// </summary>
        internal static bool FirstWall(Vector3 from, Vector3 to, float margin, out Vector3 at, out DomainRegistry.Room room)
        {
            at = to;
            room = null;
            if (walls.Count == 0) return false;
            Vector3 path = to - from;
            float length = path.magnitude;
            if (length < Tiny) return false;
            float nearest = float.MaxValue;
            int nearestIndex = -1;
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                float t;
                if (Crossing(from, to, wall.C, wall.R, Contains(wall, from), out t) && t < nearest)
                {
                    nearest = t;
                    nearestIndex = i;
                }
            }
            if (nearestIndex < 0) return false;
            // Clamped at zero, so a margin longer than the distance to the wall leaves at on from.
            float distance = Mathf.Max(0f, nearest * length - Mathf.Max(0f, margin));
            at = from + path * (distance / length);
            room = walls[nearestIndex].Room;
            return true;
        }

        internal static bool Allows(CharacterBody body, Vector3 to)
        {
            return Divides(body, to) == null;
        }

        /// <summary>
        /// Draws a ripple only for rooms whose wall is standing, under the per-room cap.
        /// </summary>
        internal static void Touch(DomainRegistry.Room room, Vector3 at)
        {
            if (room == null || !room.Walls || !Finite(at) || IndexOf(room) < 0) return;
            try
            {
                Ledger ledger = LedgerOf(room);
                float now = Time.time;
                // The window also restarts if time has gone backwards, so a reset clock can't
                // block ripples until it catches up.
                if (now - ledger.WindowStart >= RippleWindow || now < ledger.WindowStart)
                {
                    ledger.WindowStart = now;
                    ledger.WindowRipples = 0;
                }
                if (ledger.WindowRipples >= RoomRipplesPerSecond) return;
                ledger.WindowRipples++;
                Color colour = room.Colour;
                colour.a = 1f;
                GojoEffects.Shell(at, colour, RippleFrom, RippleTo, RippleLife, false);
            }
            catch (Exception exception)
            {
                WarnOnce(ref touchFault, "ripple", exception);
            }
        }

        /// <summary>
        /// Dropping the ledger makes every body be seated afresh on its current side. Rebuild puts
        /// the wall in place now instead of at the next fixed step.
        /// </summary>
        internal static void Reset(DomainRegistry.Room room)
        {
            if (room == null) return;
            ledgers.Remove(room);
            Rebuild();
            int index = IndexOf(room);
            if (index >= 0)
            {
                Wall wall = walls[index];
                Plugin.Log?.LogInfo("domain wall: raised room=" + CasterName(room)
                    + " radius=" + wall.R.ToString("0.#", CultureInfo.InvariantCulture)
                    + " standing=" + walls.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Bodies seated outside that the larger sphere now contains are switched to inside.
        /// Without this, the next Resolve would push them back out through the grown wall.
        /// </summary>
        internal static void Grew(DomainRegistry.Room room)
        {
            if (room == null || !room.Walls) return;
            Rebuild();
            int index = IndexOf(room);
            if (index < 0) return;
            Wall wall = walls[index];
            int swallowed = 0;
            Ledger ledger;
            if (ledgers.TryGetValue(room, out ledger))
            {
                foreach (KeyValuePair<CharacterBody, Entry> pair in ledger.Entries)
                {
                    Entry entry = pair.Value;
                    CharacterBody body = pair.Key;
                    if (entry != null && !entry.Inside && body)
                    {
                        Vector3 point = Point(body);
                        if (Finite(point) && Contains(wall, point))
                        {
                            entry.Inside = true;
                            // Their last legal point is pulled in to the inner hold radius, so a
                            // restore would land inside.
                            entry.LastLegal = OnLegalInside(wall, point, Margin(body));
                            swallowed++;
                        }
                    }
                }
            }
            Plugin.Log?.LogInfo("domain wall: grew swallowed=" + swallowed.ToString(CultureInfo.InvariantCulture)
                + " room=" + CasterName(room)
                + " radius=" + wall.R.ToString("0.#", CultureInfo.InvariantCulture)
                + " scale=" + room.Scale.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Uses the same clearance rule as HoldMotor and HoldDrifters, so Grew's legal points agree
        /// with the clamp.
        /// </summary>
        static float Margin(CharacterBody body)
        {
            CharacterMotor characterMotor = body.characterMotor;
            if (characterMotor)
            {
                KinematicCharacterMotor motor = characterMotor.Motor;
                return Mathf.Max(MinMargin, motor && motor.Capsule ? motor.Capsule.radius : 0f);
            }
            return Mathf.Max(MinMargin, body.radius);
        }

        /// <summary>
        /// Pulls a point radially to R − margin. Example: R 10, margin 1, a point 12 from the
        /// centre is scaled to 9. A point at the centre is returned unchanged.
        /// </summary>
        static Vector3 OnLegalInside(Wall wall, Vector3 point, float margin)
        {
            Vector3 offset = point - wall.C;
            float distance = offset.magnitude;
            float limit = Mathf.Max(0f, wall.R - margin);
            if (distance <= limit || distance < Tiny) return point;
            return wall.C + offset * (limit / distance);
        }

        internal static void Forget(DomainRegistry.Room room)
        {
            if (room == null) return;
            ledgers.Remove(room);
            Rebuild();
        }

        /// <summary>
        /// Any exception is caught and logged once, so a fault can't break the fixed-update chain.
        /// </summary>
        static void Snapshot()
        {
            try
            {
                // The tick advances before any hold in this step, so entries stamped last step
                // read as tick − 1.
                tick++;
                Rebuild();
                if (walls.Count > 0) HoldDrifters();
                if (tick % PruneEveryTicks == 0) Prune();
            }
            catch (Exception exception)
            {
                WarnOnce(ref snapshotFault, "snapshot", exception);
            }
        }

        /// <summary>
        /// Keeps only rooms with walls, a live owner and both delegates. A non-positive or infinite
        /// radius or a non-finite centre drops the room for this step.
        /// </summary>
        static void Rebuild()
        {
            walls.Clear();
            IReadOnlyList<DomainRegistry.Room> rooms = DomainRegistry.Standing;
            if (rooms == null) return;
            for (int i = 0; i < rooms.Count; i++)
            {
                DomainRegistry.Room room = rooms[i];
                // Rooms failing these checks get no wall this step and are skipped by every query
                // here.
                if (room == null || !room.Walls || Dead(room) || room.Centre == null || room.Radius == null) continue;
                Vector3 centre;
                float radius;
                try
                {
                    centre = room.Centre();
                    radius = room.Radius();
                }
                catch (Exception exception)
                {
                    WarnOnce(ref roomFault, "a room's centre or radius", exception);
                    continue;
                }
                if (radius > 0f && !float.IsInfinity(radius) && Finite(centre))
                {
                    walls.Add(new Wall { Room = room, C = centre, R = radius });
                }
            }
        }

        // Bodies without a CharacterMotor move by their rigidbody, so they are held here at the
        // fixed step; riders are only seated.
        static void HoldDrifters()
        {
            IReadOnlyList<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return;
            float deltaTime = Time.fixedDeltaTime;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (!body) continue;
                if (body.currentVehicle)
                {
                    // Riders are not clamped while riding, but seating them records the side they
                    // were on.
                    SeatRider(body);
                }
                else if (!body.characterMotor)
                {
                    RigidbodyMotor motor = body.GetComponent<RigidbodyMotor>();
                    Rigidbody rigid = motor ? motor.rigid : null;
                    if (rigid && motor.enabled && !rigid.isKinematic && !Skipped(body))
                    {
                        Vector3 position = rigid.position;
                        Vector3 velocity = rigid.velocity;
                        float margin = Mathf.Max(MinMargin, body.radius);
                        if (Resolve(body, ref position, ref velocity, margin, deltaTime) != Outcome.Free)
                        {
                            rigid.position = position;
                            rigid.velocity = velocity;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only authoritative, living bodies outside a scripted arena are seated; each wall gets an
        /// Entry if the body has none yet.
        /// </summary>
        static void SeatRider(CharacterBody body)
        {
            if (!body.hasEffectiveAuthority || Unsealed(body)) return;
            Vector3 point = Point(body);
            if (!Finite(point)) return;
            for (int i = 0; i < walls.Count; i++)
            {
                Seat(walls[i], body, point);
            }
        }

        /// <summary>
        /// The clamp runs after the original update, so it corrects the position the motor has just
        /// simulated.
        /// </summary>
        static void Hold(On.RoR2.CharacterMotor.orig_AfterCharacterUpdate orig, CharacterMotor self, float deltaTime)
        {
            orig(self, deltaTime);
            if (walls.Count == 0) return;
            try
            {
                HoldMotor(self, deltaTime);
            }
            catch (Exception exception)
            {
                WarnOnce(ref clampFault, "clamp", exception);
            }
        }

        /// <summary>
        /// Dead bodies, riders and bodies in a scripted arena are left alone. The clearance is the
        /// capsule radius, with MinMargin as the floor.
        /// </summary>
        static void HoldMotor(CharacterMotor self, float deltaTime)
        {
            if (!self) return;
            KinematicCharacterMotor motor = self.Motor;
            if (!motor) return;
            CharacterBody body = self.GetComponent<CharacterBody>();
            if (!body || Skipped(body)) return;
            float margin = Mathf.Max(MinMargin, motor.Capsule ? motor.Capsule.radius : 0f);
            Vector3 position = motor.TransientPosition;
            Vector3 velocity = self.velocity;
            Outcome outcome = Resolve(body, ref position, ref velocity, margin, deltaTime);
            if (outcome == Outcome.Free) return;
            motor.SetTransientPosition(position);
            if (outcome == Outcome.Restored)
            {
                // On a restore the motor's starting position for this tick is moved too, so it no
                // longer lies across the wall.
                motor.InitialTickPosition = position;
            }
            self.velocity = velocity;
            // Both the CharacterMotor velocity and the kinematic motor's base velocity are set, so
            // the next simulation starts from the clipped velocity.
            motor.BaseVelocity = velocity;
            self.disableAirControlUntilCollision = false;
        }

        /// <summary>
        /// Seats the body on every wall, then holds it or restores it. It rewrites point and
        /// velocity and returns Free, Held or Restored; LastLegal and LastSimTick are updated on
        /// every wall.
        /// </summary>
        static Outcome Resolve(CharacterBody body, ref Vector3 point, ref Vector3 velocity, float margin, float deltaTime)
        {
            int count = walls.Count;
            if (seated.Length < count)
            {
                seated = new Entry[Mathf.NextPowerOfTwo(count)];
            }
            for (int i = 0; i < count; i++)
            {
                seated[i] = Seat(walls[i], body, point);
            }

            float deep = Mathf.Max(DeepFloor, DeepTicks * velocity.magnitude * Mathf.Max(0f, deltaTime));
            int heldIndex = -1;
            float heldDepth = 0f;
            int restoredIndex = -1;
            string reason = null;

            for (int pass = 0; pass < MaxPasses && restoredIndex < 0; pass++)
            {
                bool held = false;
                for (int i = 0; i < count; i++)
                {
                    Wall wall = walls[i];
                    Entry entry = seated[i];
                    if (!Violates(wall, entry.Inside, point, margin)) continue;

                    float distance = (point - wall.C).magnitude;
                    float depth = entry.Inside ? distance - wall.R : wall.R - distance;
                    // A new Entry starts at tick − 1 and so counts as simulated. A body missing
                    // from the previous tick, or marked tick − 2 by ReseatBody, is not.
                    bool unsimulated = entry.LastSimTick < tick - 1;
                    // A restore needs a last legal point that is still legal; otherwise the body
                    // is held instead.
                    if ((unsimulated || depth > deep) && Legal(wall, entry.Inside, entry.LastLegal, margin))
                    {
                        point = entry.LastLegal;
                        restoredIndex = i;
                        reason = unsimulated ? "unsimulated" : "deep";
                        break;
                    }

                    point = HoldOn(wall, entry, point, margin);
                    Vector3 through = Through(wall, entry.Inside, point);
                    // Only the part of the velocity heading through the wall is removed. Example:
                    // a body seated inside with velocity (5,2,0) and outward normal (1,0,0) keeps
                    // (0,2,0); velocity moving away from the wall is kept whole.
                    velocity = velocity - through * Mathf.Max(0f, Vector3.Dot(velocity, through));
                    held = true;
                    if (heldIndex < 0)
                    {
                        heldIndex = i;
                        // depth + margin is how far the body went past the hold line, as recorded
                        // for the first wall that held it.
                        heldDepth = depth + margin;
                    }
                }
                // The loop stops once a pass holds nothing; otherwise it tries again, since a hold
                // can break another wall.
                if (!held) break;
            }

            // If passes run out with a wall still violated, the first such wall with a usable last
            // legal point restores the body.
            if (restoredIndex < 0)
            {
                for (int i = 0; i < count; i++)
                {
                    Entry entry = seated[i];
                    if (Violates(walls[i], entry.Inside, point, margin) && Legal(walls[i], entry.Inside, entry.LastLegal, margin))
                    {
                        point = entry.LastLegal;
                        restoredIndex = i;
                        reason = "overlap";
                        break;
                    }
                }
            }

            Outcome outcome = Outcome.Free;
            int reportIndex = -1;
            if (restoredIndex >= 0)
            {
                velocity = Vector3.zero;
                outcome = Outcome.Restored;
                reportIndex = restoredIndex;
            }
            else if (heldIndex >= 0)
            {
                outcome = Outcome.Held;
                reportIndex = heldIndex;
            }

            Entry reportEntry = reportIndex >= 0 ? seated[reportIndex] : null;
            // LastLegal moves only for walls whose rule the final point meets, so a failed hold
            // leaves the old legal point in place.
            for (int i = 0; i < count; i++)
            {
                Entry entry = seated[i];
                if (Legal(walls[i], entry.Inside, point, margin))
                {
                    entry.LastLegal = point;
                }
                entry.LastSimTick = tick;
                // Cleared so the scratch array holds no Entries between calls.
                seated[i] = null;
            }
            if (reportEntry != null)
            {
                Report(body, outcome, walls[reportIndex], reportEntry, heldDepth, reason, point);
            }
            return outcome;
        }

        /// <summary>
        /// First backs the point along its path from LastLegal to margin short of the crossing. If
        /// it still violates, it is projected radially to the hold radius; at the exact centre the
        /// direction comes from LastLegal, or from forward if that is centred too.
        /// </summary>
        static Vector3 HoldOn(Wall wall, Entry entry, Vector3 point, float margin)
        {
            float t;
            if (Crossing(entry.LastLegal, point, wall.C, wall.R, entry.Inside, out t))
            {
                Vector3 path = point - entry.LastLegal;
                float length = path.magnitude;
                if (length > Tiny)
                {
                    float distance = Mathf.Max(0f, t * length - margin);
                    point = entry.LastLegal + path * (distance / length);
                }
            }
            if (Violates(wall, entry.Inside, point, margin))
            {
                Vector3 offset = point - wall.C;
                float distance = offset.magnitude;
                Vector3 direction;
                if (distance > Tiny)
                {
                    direction = offset / distance;
                }
                else
                {
                    Vector3 legalOffset = entry.LastLegal - wall.C;
                    direction = legalOffset.sqrMagnitude > TinySquared ? legalOffset.normalized : Vector3.forward;
                }
                float radius = entry.Inside ? Mathf.Max(0f, wall.R - margin) : wall.R + margin;
                point = wall.C + direction * radius;
            }
            return point;
        }

        /// <summary>
        /// Unit direction that would carry a point through the wall from its seated side: outward
        /// when inside, inward when outside. Returns zero at the centre.
        /// </summary>
        static Vector3 Through(Wall wall, bool inside, Vector3 point)
        {
            Vector3 offset = inside ? point - wall.C : wall.C - point;
            float length = offset.magnitude;
            if (!(length > Tiny)) return Vector3.zero;
            return offset / length;
        }

        /// <summary>
        /// Solves |from + t·path − centre|² = r² using the half-b form. From inside the larger root
        /// is the exit; from outside the smaller root is the entry. Only t in [0, 1] counts.
        /// </summary>
        static bool Crossing(Vector3 from, Vector3 to, Vector3 centre, float radius, bool fromInside, out float t)
        {
            t = 0f;
            Vector3 path = to - from;
            float a = Vector3.Dot(path, path);
            if (a < TinySquared) return false;
            Vector3 offset = from - centre;
            float b = Vector3.Dot(offset, path);
            float c = Vector3.Dot(offset, offset) - radius * radius;
            float discriminant = b * b - a * c;
            if (discriminant < 0f) return false;
            float root = Mathf.Sqrt(discriminant);
            t = fromInside ? (-b + root) / a : (-b - root) / a;
            return t >= 0f && t <= 1f;
        }

        /// <summary>
        /// Inside the limit is R − margin + Settled, outside it is R + margin − Settled. Example: R
        /// 10, margin 1 means inside violates beyond 9.01 and outside violates below 10.99.
        /// </summary>
        static bool Violates(Wall wall, bool inside, Vector3 point, float margin)
        {
            float squared = (point - wall.C).sqrMagnitude;
            if (inside)
            {
                float limit = Mathf.Max(0f, wall.R - margin + Settled);
                return squared > limit * limit;
            }
            float floor = wall.R + margin - Settled;
            return squared < floor * floor;
        }

        /// <summary>
        /// Looser than Violates by LegalSlack. With R 10 and margin 1, inside is legal up to 9.05
        /// and outside from 10.95.
        /// </summary>
        static bool Legal(Wall wall, bool inside, Vector3 point, float margin)
        {
            float distance = (point - wall.C).magnitude;
            if (!inside) return distance >= wall.R + margin - LegalSlack;
            return distance <= wall.R - margin + LegalSlack;
        }

        /// <summary>
        /// A body's side is decided once, by geometry at first sight; it changes only through Grew,
        /// ReseatBody or a dropped ledger.
        /// </summary>
        static Entry Seat(Wall wall, CharacterBody body, Vector3 point)
        {
            Ledger ledger = LedgerOf(wall.Room);
            Entry entry;
            if (!ledger.Entries.TryGetValue(body, out entry))
            {
                entry = new Entry { Inside = Contains(wall, point), LastLegal = point, LastSimTick = tick - 1 };
                ledger.Entries[body] = entry;
            }
            return entry;
        }

        /// <summary>
        /// Logs the first hold and first restore for each room, then shows a ripple at the wall
        /// point nearest the body, throttled per body and per room.
        /// </summary>
        static void Report(CharacterBody body, Outcome outcome, Wall wall, Entry entry, float depth, string reason, Vector3 point)
        {
            Ledger ledger = LedgerOf(wall.Room);
            if (outcome == Outcome.Held && !ledger.HoldLogged)
            {
                ledger.HoldLogged = true;
                Plugin.Log?.LogInfo("domain wall: first hold body=" + BodyName(body)
                    + " side=" + (entry.Inside ? "inside" : "outside")
                    + " room=" + CasterName(wall.Room)
                    + " depth=" + depth.ToString("0.00", CultureInfo.InvariantCulture));
            }
            else if (outcome == Outcome.Restored && !ledger.RestoreLogged)
            {
                ledger.RestoreLogged = true;
                Plugin.Log?.LogInfo("domain wall: first restore body=" + BodyName(body)
                    + " side=" + (entry.Inside ? "inside" : "outside")
                    + " room=" + CasterName(wall.Room)
                    + " reason=" + (reason ?? "?"));
            }
            float now = Time.time;
            if (now < entry.NextRipple) return;
            entry.NextRipple = now + BodyRippleGap;
            Vector3 offset = point - wall.C;
            if (offset.sqrMagnitude < TinySquared) return;
            Touch(wall.Room, wall.C + offset.normalized * wall.R);
        }

        /// <summary>
        /// Runs after the original teleport, so the body is already at newPosition when it is
        /// re-seated.
        /// </summary>
        static void Reseat(On.RoR2.TeleportHelper.orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool orig, GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation)
        {
            orig(gameObject, newPosition, delta, newRotation, useRotation);
            if (walls.Count == 0) return;
            try
            {
                ReseatBody(gameObject, newPosition);
            }
            catch (Exception exception)
            {
                WarnOnce(ref reseatFault, "teleport re-seat", exception);
            }
        }

        /// <summary>
        /// Only affects walls where the body already has an Entry. A teleport that stays on its
        /// side just refreshes the legal point. A crossing is accepted during a rescue, or always
        /// when rescues can't be detected.
        /// </summary>
        static void ReseatBody(GameObject gameObject, Vector3 at)
        {
            CharacterBody body = gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            if (!body || !body.hasEffectiveAuthority || !Finite(at)) return;
            bool reseatAll = rescueDepth > 0 || !holdTeleports;
            for (int i = 0; i < walls.Count; i++)
            {
                Wall wall = walls[i];
                Ledger ledger;
                Entry entry;
                if (!ledgers.TryGetValue(wall.Room, out ledger) || !ledger.Entries.TryGetValue(body, out entry)) continue;
                bool inside = Contains(wall, at);
                bool crossed = entry.Inside != inside;
                if (reseatAll || !crossed)
                {
                    entry.Inside = inside;
                    entry.LastLegal = at;
                    entry.LastSimTick = tick;
                    if (crossed && !reseatLogged)
                    {
                        reseatLogged = true;
                        Plugin.Log?.LogInfo("domain wall: first teleport re-seat body=" + BodyName(body)
                            + " side=" + (inside ? "inside" : "outside")
                            + " room=" + CasterName(wall.Room));
                    }
                }
                else
                {
                    // Marked as not simulated, so the next hold puts the body back at its last legal point.
                    entry.LastSimTick = tick - 2;
                    if (!heldLogged)
                    {
                        heldLogged = true;
                        Plugin.Log?.LogInfo("domain wall: first teleport held body=" + BodyName(body)
                            + " side=" + (entry.Inside ? "inside" : "outside")
                            + " room=" + CasterName(wall.Room));
                    }
                }
            }
        }

        /// <summary>
        /// finally lowers the counter even if the rescue throws, so later teleports aren't treated
        /// as rescues.
        /// </summary>
        static void Rescue(On.RoR2.MapZone.orig_TeleportBody orig, MapZone self, CharacterBody characterBody)
        {
            rescueDepth++;
            try
            {
                orig(self, characterBody);
            }
            finally
            {
                rescueDepth--;
            }
        }

        /// <summary>
        /// Runs on the server only and changes the spawn position before the original summon runs.
        /// </summary>
        static CharacterMaster Summon(On.RoR2.MasterSummon.orig_Perform orig, MasterSummon self)
        {
            if (walls.Count > 0 && self != null && NetworkServer.active)
            {
                try
                {
                    KeepSummonerSide(self);
                }
                catch (Exception exception)
                {
                    WarnOnce(ref summonFault, "summon placement", exception);
                }
            }
            return orig(self);
        }

        /// <summary>
        /// If any wall lies between the summoner's side and the requested position, the summon is
        /// moved to the summoner's feet.
        /// </summary>
        static void KeepSummonerSide(MasterSummon summon)
        {
            GameObject summonerObject = summon.summonerBodyObject;
            CharacterBody summoner = summonerObject ? summonerObject.GetComponent<CharacterBody>() : null;
            if (!summoner || !Finite(summon.position)) return;
            DomainRegistry.Room room = Divides(summoner, summon.position);
            if (room == null) return;
            Vector3 asked = summon.position;
            summon.position = summoner.footPosition;
            Ledger ledger = LedgerOf(room);
            if (!ledger.SummonLogged)
            {
                ledger.SummonLogged = true;
                Plugin.Log?.LogInfo("domain wall: first summon kept on its summoner's side summoner=" + BodyName(summoner)
                    + " room=" + CasterName(room)
                    + " moved=" + Vector3.Distance(asked, summon.position).ToString("0.0", CultureInfo.InvariantCulture) + "m");
            }
        }

        /// <summary>
        /// Removes ledgers for rooms with no standing wall, then entries for destroyed or dead
        /// bodies. Keys are gathered in scratch lists first because a dictionary can't be changed
        /// while it is enumerated.
        /// </summary>
        static void Prune()
        {
            roomScratch.Clear();
            foreach (KeyValuePair<DomainRegistry.Room, Ledger> pair in ledgers)
            {
                if (IndexOf(pair.Key) < 0) roomScratch.Add(pair.Key);
            }
            for (int i = 0; i < roomScratch.Count; i++)
            {
                ledgers.Remove(roomScratch[i]);
            }
            roomScratch.Clear();
            foreach (KeyValuePair<DomainRegistry.Room, Ledger> pair in ledgers)
            {
                bodyScratch.Clear();
                foreach (KeyValuePair<CharacterBody, Entry> entry in pair.Value.Entries)
                {
                    CharacterBody body = entry.Key;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) bodyScratch.Add(body);
                }
                for (int i = 0; i < bodyScratch.Count; i++)
                {
                    pair.Value.Entries.Remove(bodyScratch[i]);
                }
            }
            bodyScratch.Clear();
        }

        /// <summary>
        /// The seated side is used only for authoritative, sealed bodies with an Entry; any other
        /// body is judged by geometry at Point.
        /// </summary>
        static bool SideOf(Wall wall, CharacterBody body)
        {
            Ledger ledger;
            Entry entry;
            if (body.hasEffectiveAuthority && !Unsealed(body)
                && ledgers.TryGetValue(wall.Room, out ledger) && ledger.Entries.TryGetValue(body, out entry))
            {
                return entry.Inside;
            }
            return Contains(wall, Point(body));
        }

        static bool Skipped(CharacterBody body)
        {
            return Unsealed(body) || body.currentVehicle;
        }

        /// <summary>
        /// True for a missing or dead health component, or a body inside a scripted arena; such
        /// bodies are never clamped.
        /// </summary>
        static bool Unsealed(CharacterBody body)
        {
            HealthComponent health = body.healthComponent;
            return !health || !health.alive || JujutsuWorldRules.ScriptedArena(body);
        }

        /// <summary>
        /// Strict comparison, so a point exactly at distance R counts as outside.
        /// </summary>
        static bool Contains(Wall wall, Vector3 point)
        {
            return (point - wall.C).sqrMagnitude < wall.R * wall.R;
        }

        static int IndexOf(DomainRegistry.Room room)
        {
            for (int i = 0; i < walls.Count; i++)
            {
                if (ReferenceEquals(walls[i].Room, room)) return i;
            }
            return -1;
        }

        static Ledger LedgerOf(DomainRegistry.Room room)
        {
            Ledger ledger;
            if (!ledgers.TryGetValue(room, out ledger))
            {
                ledger = new Ledger();
                ledgers[room] = ledger;
            }
            return ledger;
        }

        /// <summary>
        /// A null owner is dead. A Unity object owner is dead once destroyed, which Unity's bool
        /// conversion reports; any other owner is alive.
        /// </summary>
        static bool Dead(DomainRegistry.Room room)
        {
            if (room.Owner == null) return true;
            Object owner = room.Owner as Object;
            return !ReferenceEquals(owner, null) && !owner;
        }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        static string BodyName(CharacterBody body)
        {
            if (!body) return "?";
            return body.GetDisplayName();
        }

        static string CasterName(DomainRegistry.Room room)
        {
            if (room == null || !room.Caster) return "?";
            return room.Caster.GetDisplayName();
        }

        static void WarnOnce(ref bool latch, string what, Exception exception)
        {
            if (latch) return;
            latch = true;
            Plugin.Log?.LogWarning($"domain wall: {what} threw and was skipped ex={exception}");
        }

        /// <summary>
        /// One body's record for one wall: seated side, last legal point, last tick it was
        /// resolved, and its next allowed ripple time.
        /// </summary>
        sealed class Entry
        {
            public bool Inside;
            public Vector3 LastLegal;
            public int LastSimTick;
            public float NextRipple;
        }

        sealed class Ledger
        {
            public int WindowRipples;
            public bool HoldLogged;
            public bool RestoreLogged;
            public bool SummonLogged;
            /// <summary>
            /// Keyed by reference through ByReference, so lookups don't go through
            /// UnityEngine.Object's own equality.
            /// </summary>
            public readonly Dictionary<CharacterBody, Entry> Entries = new Dictionary<CharacterBody, Entry>(ByReference.Instance);
            /// <summary>
            /// Starts at negative infinity, so the first Touch always opens a new window.
            /// </summary>
            public float WindowStart = float.NegativeInfinity;
        }

        sealed class ByReference : IEqualityComparer<CharacterBody>
        {
            /// <summary>
            /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, which
            /// ignores any Equals or GetHashCode override.
            /// </summary>
            internal static readonly ByReference Instance = new ByReference();

            public bool Equals(CharacterBody a, CharacterBody b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(CharacterBody body)
            {
                return RuntimeHelpers.GetHashCode(body);
            }
        }

        enum Outcome
        {
            Free = 0,
            Held = 1,
            Restored = 2,
        }

        /// <summary>
        /// Centre and radius are read at Rebuild, so a room that moves or grows is seen only after
        /// the next rebuild.
        /// </summary>
        struct Wall
        {
            public DomainRegistry.Room Room;
            public Vector3 C;
            public float R;
        }
    }
}
