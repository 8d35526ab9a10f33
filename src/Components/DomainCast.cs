using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // One domain cast, followed from its announce to whatever ends it.
    internal sealed class DomainCast : IDomainFilmed
    {
        internal DomainControlHold Hold;
        private List<DomainCast> standIns;
        private static int serials;

        public CharacterBody Body { get; private set; }

        // The shot the caster performed.
        public DomainShotRow Row { get; private set; }
        public int Serial { get; private set; }
        public float SealAt { get; private set; }
        public float Age { get { return Time.time - StartedAt; } }

        // The caster's facing, folded onto the ground and set where the cast
        // is started; only an observer's copy follows the body afterwards.
        public Vector3 Ahead { get; private set; }
        public bool Frozen { get { return Sealed || Released; } }

        // When this machine started the cast.
        internal float StartedAt { get; private set; }
        /// <summary>
        /// The absolute time Sweep stops waiting. For example, started at 10 with SealAt 3, the
        /// deadline is 10 + 3 + 1.5 = 14.5.
        /// </summary>
        internal float Deadline { get { return StartedAt + SealAt + DomainCutIn.DeadlinePastSeal; } }
        /// <summary>
        /// Stays -1 until the cast is sealed or released.
        /// </summary>
        internal float SealedAt { get; private set; } = -1f;
        internal float EndedAt { get; private set; } = -1f;
        internal bool IsAuthorityCopy { get; private set; }
        internal bool Pageable { get; private set; }

        internal float FrozenAt
        {
            get { return Sealed ? SealedAt : Released ? EndedAt : -1f; }
        }

        /// <summary>
        /// Infinite while the cast is open, so an open cast always passes Collect's "ended before
        /// the anchor began" test.
        /// </summary>
        internal float EndOfCast
        {
            get { return Sealed ? SealedAt : Released ? EndedAt : float.PositiveInfinity; }
        }

        // What the scheduler still owes this cast, and what it has built.
        internal int StandInsDue { get; set; }
        internal int StandInsMade { get; private set; }

        // A stand-in stands in for the cast it was split from: same body,
        // same shot, same resolution, filmed from another side.
        internal bool StandIn { get; private set; }
        internal DomainCast Parent { get; private set; }

        internal bool Sealed { get; private set; }
        internal bool Released { get; private set; }
        internal DomainCastOutcome Outcome { get; private set; }

        internal DomainCast(CharacterBody body, DomainShotRow row, float sealAt, bool isAuthority)
        {
            Body = body;
            Row = row;
            Serial = ++serials;
            SealAt = sealAt;
            StartedAt = Time.time;
            IsAuthorityCopy = isAuthority;
            Ahead = DomainCutIn.FlatFacing(body);
        }

        // A phantom strip of one's own cast. It shares the parent's facing
        // and resolution time, with its shot row turned to its own side.
        private DomainCast(DomainCast parent, int index)
        {
            Body = parent.Body;
            // Index must stay below StandInSides.Length; Sweep checks that before calling
            // MakeStandIn.
            Row = parent.Row.WithStripSide(DomainCutIn.StandInSides[index]);
            Serial = ++serials;
            StartedAt = Time.time;
            SealAt = parent.StartedAt + parent.SealAt - Time.time;
            Ahead = parent.Ahead;
            StandIn = true;
            Parent = parent;
            Pageable = true;
            IsAuthorityCopy = true;
        }

        internal DomainCast MakeStandIn()
        {
            DomainCast stand = new DomainCast(this, StandInsMade);
            StandInsMade++;
            if (standIns == null)
            {
                // Capacity matches the three entries of StandInSides, which cap how many can be
                // made.
                standIns = new List<DomainCast>(3);
            }

            standIns.Add(stand);
            return stand;
        }

        // Set by the caller once the cast is built; a stand-in is pageable
        // the moment it exists.
        internal void SetPageable(bool pageable)
        {
            Pageable = pageable;
        }

        // An authority cast and its stand-ins keep the facing they started
        // with; an observer's strip follows the body gently. Never snapping,
        // so a mid-cast glance does not jerk it out from under the viewer.
        internal void Follow(float deltaTime)
        {
            if (IsAuthorityCopy || StandIn || !Body || deltaTime <= 0f)
            {
                return;
            }

            CharacterDirection direction = Body.characterDirection;
            if (!direction)
            {
                return;
            }

            Vector3 flat = direction.forward;
            flat.y = 0f;
            // A facing pointing straight up or down gives no ground direction to follow.
            if (flat.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Frame-rate independent easing. At 60 fps this closes about 1 - e^(-0.0167/0.1) ≈ 15%
            // of the gap per frame.
            Vector3 slewed = Vector3.Slerp(Ahead, flat.normalized,
                1f - Mathf.Exp(-deltaTime / DomainCutIn.FacingFollow));
            // Flattened and length-checked again so a degenerate blend never leaves Ahead zero or
            // tilted.
            slewed.y = 0f;
            if (slewed.sqrMagnitude > 0.0001f)
            {
                Ahead = slewed.normalized;
            }
        }

        internal void Seal()
        {
            // A released cast can never become sealed, and sealing twice keeps the first SealedAt.
            if (Sealed || Released)
            {
                return;
            }

            SealedAt = Time.time;
            Sealed = true;
            Outcome = DomainCastOutcome.Sealed;

            // A sealed cast means nobody needs what its stand-ins were for.
            if (standIns != null)
            {
                for (int i = 0; i < standIns.Count; i++)
                {
                    standIns[i].Seal();
                }
            }

            Plugin.Log.LogInfo("domain panel: seal caster=" + DomainCutIn.Name(Body) +
                " serial=" + Serial + " " +
                "age=" + DomainCutIn.Age(Age) + " live=" + DomainCutIn.LiveCount);
        }

        internal void Release()
        {
            Release("exit");
        }

        // Every end of the cast, with its cause logged.
        internal void Release(string cause)
        {
            // Only Released guards this, so a sealed cast still passes through here once to be
            // retired.
            if (Released)
            {
                return;
            }

            Released = true;
            EndedAt = Time.time;
            if (Hold != null)
            {
                Hold.Release(cause);
                Hold = null;
            }

            if (Sealed)
            {
                Outcome = DomainCastOutcome.Sealed;
            }
            else if (Age >= SealAt - DomainCutIn.OutranSlack)
            {
                Outcome = DomainCastOutcome.Outran;
            }
            else
            {
                Outcome = DomainCastOutcome.Interrupted;
            }

            // Outcome must be set before this, because Retire keeps only casts that were not
            // interrupted.
            DomainCutIn.Retire(this);

            if (standIns != null)
            {
                for (int i = 0; i < standIns.Count; i++)
                {
                    standIns[i].Release("parent");
                }
            }

            // These two causes come from Sweep's backstops, not a normal end, so they are logged
            // as warnings with the deadline.
            bool anomalous = cause == "expired" || cause == "bodyGone";
            string line = "domain panel: release caster=" + DomainCutIn.Name(Body) +
                " serial=" + Serial + " age=" + DomainCutIn.Age(Age) +
                " sealed=" + Sealed + " outcome=" + Outcome + " cause=" + cause +
                (anomalous ? " deadline=" + DomainCutIn.Age(Deadline - StartedAt) : "") +
                " live=" + DomainCutIn.LiveCount;
            if (anomalous)
            {
                Plugin.Log.LogWarning(line);
            }
            else
            {
                Plugin.Log.LogInfo(line);
            }
        }
    }
}
