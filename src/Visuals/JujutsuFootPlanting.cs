using System;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The feet follow the ground instead of the animation.
    //
    // A clip places the soles where they were when it was authored, wherever the
    // character actually stands. On slopes, stairs and ramps that shows as hovering soles
    // and toes sinking into the geometry.
    //
    // So each frame, while the body is standing or walking on the ground, we cast down
    // under every foot, lift it onto the surface, tilt the sole toward the ground and
    // bend the knee with a two-bone solve. The pelvis lowers by up to half the height gap
    // between the feet, so the lower foot can still reach.
    //
    // The drop is written into the pelvis's own Transform, so it is taken off again
    // before the next frame, or the pelvis would drift further down every frame.
    [DefaultExecutionOrder(500)]
    internal sealed class JujutsuFootPlanting : MonoBehaviour
    {
        // How far above and below the foot the ground is looked for.
        private const float ProbeUp = 0.75f;
        /// <summary>
        /// The ray spans 2.15 in all, starting 0.75 above the foot.
        /// </summary>
        private const float ProbeDown = 1.4f;
        private const float MaxPelvisDrop = 0.6f;
        // Height gap between the feet, as a share of the leg's length, over which the
        // effect fades out.
        private const float MaxFootSpreadShare = 0.55f;
        /// <summary>
        /// Example: with a leg of 1.0, a gap of 0.45 sets the target spread to 0.5; at a gap of
        /// 0.35 or less it stays 1.
        /// </summary>
        private const float FootSpreadFadeShare = 0.35f;
        /// <summary>
        /// Offsets ramp at 14 units a second.
        /// </summary>
        private const float Responsiveness = 14f;
        /// <summary>
        /// Weight and spread go from 0 to 1 in about 0.14 seconds.
        /// </summary>
        private const float WeightSpeed = 7f;
        private const float MaxTilt = 45f;
        private const float MaxAnkleRoll = 14f;
        // Never lift a foot more than half the leg's length.
        private const float MaxReachShare = 0.5f;
        private const float KneeSideShare = 0.5f;
        // How much room the bend must have beyond the posed offset before the knee turns
        // fully toward the solved heading.
        private const float HeadingEase = 0.05f;
        // Posed knee offsets, as a share of the thigh, over which the knee stops turning
        // away from the pose's own side.
        private const float PosePlaneFrom = 0.2f;
        private const float PosePlaneFull = 0.5f;
        // Shares of the toe's line across the leg over which the toes take over from the
        // facing as the knee's heading.
        private const float ToesAlongLeg = 0.35f;
        private const float ToesAcrossLeg = 0.65f;

        /// <summary>
        /// A search runs every half second for 30 tries, so the legs are given up on after about 15
        /// seconds.
        /// </summary>
        private const float SearchInterval = 0.5f;
        private const int SearchAttempts = 30;

        /// <summary>
        /// Toe is optional; without it, the knee heading and the roll axis fall back to the facing.
        /// </summary>
        private struct Leg
        {
            internal Transform Upper, Knee, Foot, Toe;
            /// <summary>
            /// The foot's current lift, eased toward its target and scaled by Applied when used.
            /// </summary>
            internal float Offset;
            /// <summary>
            /// The smoothed ground tilt, as a world-space rotation.
            /// </summary>
            internal Quaternion Tilt;

            internal bool Valid =>
                Upper && Knee && Foot;
        }

        private CharacterBody body;
        private CharacterMotor motor;
        private Transform facing;
        private Transform hips;
        private Leg left;
        private Leg right;
        private bool resolved;
        private bool gaveUp;
        private float nextSearchAt;
        private int attempts;
        private float weight;
        /// <summary>
        /// Starts at 1 so the first grounded frame is not held back by the gap fade.
        /// </summary>
        private float spread = 1f;
        private Vector3 undroppedLocal;
        private Vector3 droppedLocal;
        private bool dropOn;

        // Strength of the effect: how settled the stance is times how close the feet are
        // in height.
        private float Applied => weight * spread;

        // --- discovery ---

        private void Awake()
        {
            body = GetComponentInParent<CharacterBody>();
            motor = body ? body.characterMotor : null;

            // The character model's transform gives the facing.
            var model = GetComponentInParent<CharacterModel>();
            facing = model ? model.transform : null;

            // A default Quaternion is all zeros rather than identity, so the tilts are set here
            // before the first Slerp reads them.
            left.Tilt = right.Tilt = Quaternion.identity;
        }

        /// <summary>
        /// Falls back to the body's forward, then to world forward.
        /// </summary>
        private Vector3 Facing =>
            facing ? facing.forward : body ? body.transform.forward : Vector3.forward;

        /// <summary>
        /// Runs after the Animator has posed the bones, so these edits sit on top of this frame's
        /// pose.
        /// </summary>
        private void LateUpdate()
        {
            if (!resolved)
            {
                Resolve();
                if (!resolved) return;
            }

            // Sampled every frame, grounded or not, so the estimate is current when the feet plant
            // again.
            ObserveVelocity();
            var move = motor && motor.isGrounded ? Settling() : 0f;
            weight = Mathf.MoveTowards(weight, move, WeightSpeed * Time.deltaTime);
            // The drop is still taken off while idle, or the pelvis would keep last frame's
            // offset.
            if (weight <= 0.001f)
            {
                LiftDrop();
                return;
            }

            var leftGround = Probe(left, out var leftHit, out var leftNormal);
            var rightGround = Probe(right, out var rightHit, out var rightNormal);
            // Both feet need ground under them; otherwise the lifts ease back to zero.
            if (!leftGround || !rightGround)
            {
                Relax();
                return;
            }

            var lowest = Mathf.Min(leftHit, rightHit);
            var gap = Mathf.Abs(leftHit - rightHit);
            var longest = Mathf.Max(LegLength(left), LegLength(right));

            // Fades out gradually as the height gap between the feet grows against the
            // leg's length.
            var posedSpread = longest > 0.0001f
                ? 1f - Mathf.Clamp01((gap / longest - FootSpreadFadeShare) /
                    Mathf.Max(0.0001f, MaxFootSpreadShare - FootSpreadFadeShare))
                : 1f;
            spread = Mathf.MoveTowards(spread, posedSpread, WeightSpeed * Time.deltaTime);
            if (Applied <= 0.001f)
            {
                Relax();
                return;
            }

            var legLength = Mathf.Max(LegLength(left), LegLength(right));

            // The drop is half the gap, bounded by the fixed cap and a quarter of the
            // longer leg.
            var drop = -Mathf.Min(gap * 0.5f,
                Mathf.Min(MaxPelvisDrop, legLength * 0.5f * MaxReachShare)) * Applied;

            // The previous frame's drop has to come off before the undropped position is read, or
            // each frame would lower the pelvis from an already lowered spot.
            LiftDrop();
            undroppedLocal = hips.localPosition;
            hips.position += Vector3.up * drop;
            // Kept in local space so LiftDrop can tell, by exact match, whether anything moved the
            // pelvis since.
            droppedLocal = hips.localPosition;
            dropOn = true;

            // The knees' spread before the plant, for the trace only.
            var posedGap = JujutsuLog.Verbose ? KneeGap() : 0f;

            PlantFoot(ref left, leftHit, lowest, drop, leftNormal);
            PlantFoot(ref right, rightHit, lowest, drop, rightNormal);
            Trace(leftHit, rightHit, drop, leftNormal, rightNormal, posedGap);
        }

        private float KneeGap()
        {
            var side = Vector3.Cross(Vector3.up, Facing);
            if (side.sqrMagnitude < 0.000001f) return 0f;
            return Mathf.Abs(Vector3.Dot(left.Knee.position - right.Knee.position, side.normalized));
        }

        // Up to TraceFrames samples in all, taken only while standing still and only with
        // verbose logging on.
        private int traced;
        private const int TraceFrames = 120;

        private void Trace(float leftGround, float rightGround, float drop,
            Vector3 leftNormal, Vector3 rightNormal, float posedGap)
        {
            if (traced >= TraceFrames || !motor || !JujutsuLog.Verbose) return;
            var vel = motor.velocity;
            vel.y = 0f;
            if (vel.magnitude > 0.5f) return;
            traced++;

            var fmt = "0.0000";
            Plugin.Log.LogDetail(
                $"foot trace: n={traced:000} " +
                $"groundL={leftGround.ToString(fmt)} groundR={rightGround.ToString(fmt)} " +
                $"drop={drop.ToString(fmt)} " +
                $"offL={left.Offset.ToString(fmt)} offR={right.Offset.ToString(fmt)} " +
                $"weight={weight.ToString("0.000")} spread={spread.ToString("0.000")} " +
                $"tiltL={Vector3.Angle(Vector3.up, leftNormal).ToString("0.00")} " +
                $"tiltR={Vector3.Angle(Vector3.up, rightNormal).ToString("0.00")} " +
                $"kneeL={left.Knee.position.y.ToString(fmt)} " +
                $"kneeR={right.Knee.position.y.ToString(fmt)} " +
                $"kneeGap={posedGap.ToString("0.000")}->{KneeGap().ToString("0.000")} " +
                $"name={gameObject.name}");
        }

        // The body's speed measured from its position, smoothed.
        private Vector3 observedVelocity;
        private bool hasLastBodyPosition;

        private void ObserveVelocity()
        {
            if (!body) return;
            var position = body.transform.position;
            // No sample is taken on the first frame or while time is paused, where it would divide
            // by zero.
            if (hasLastBodyPosition && Time.deltaTime > 0f)
            {
                var sample = (position - lastBodyPosition) / Time.deltaTime;
                // Moves about 0.18 of the way per frame at 60 frames a second; the exponent keeps
                // the smoothing the same across frame rates.
                observedVelocity = Vector3.Lerp(observedVelocity, sample,
                    1f - Mathf.Exp(-12f * Time.deltaTime));
            }
            lastBodyPosition = position;
            hasLastBodyPosition = true;
        }

        private Vector3 lastBodyPosition;

        // --- settling ---

        // Speeds, as shares of the body's move speed, between which the effect fades out.
        private const float WalkingShare = 0.75f;
        private const float RunningShare = 1.45f;

        // Bone names per role, in two rig naming styles.
        private static readonly string[][] BoneNames =
        {
            new[] { "Hips", "Bip001 Pelvis" },
            new[] { "LeftUpLeg", "Bip001 L Thigh" },
            new[] { "LeftLeg", "Bip001 L Calf" },
            new[] { "LeftFoot", "Bip001 L Foot" },
            new[] { "RightUpLeg", "Bip001 R Thigh" },
            new[] { "RightLeg", "Bip001 R Calf" },
            new[] { "RightFoot", "Bip001 R Foot" },
            new[] { "LeftToeBase", "Bip001 L Toe0" },
            new[] { "RightToeBase", "Bip001 R Toe0" },
        };

        private float Settling()
        {
            // Without a motor or body, the stance counts as fully settled.
            if (!motor || !body) return 1f;

            // The motor's velocity where this client has authority over the body;
            // elsewhere the one measured from its position.
            var velocity = body.hasEffectiveAuthority ? motor.velocity : observedVelocity;
            velocity.y = 0f;
            // At least 1 in the divisor, so a zero or tiny move speed cannot blow up the share.
            var speed = velocity.magnitude / Mathf.Max(1f, body.moveSpeed);

            // Full strength up to 0.75 of the move speed and none from 1.45. Example: a speed
            // equal to the move speed gives 1 - 0.25/0.7, about 0.64.
            return 1f - Mathf.Clamp01((speed - WalkingShare) / (RunningShare - WalkingShare));
        }

        // Along the bones, so a bent leg is measured at its full length.
        private static float LegLength(Leg leg) =>
            leg.Valid
                ? Vector3.Distance(leg.Upper.position, leg.Knee.position) +
                  Vector3.Distance(leg.Knee.position, leg.Foot.position)
                : 0f;

        /// <summary>
        /// Lifts ease back at the same rate; weight, spread and tilt are left as they are.
        /// </summary>
        private void Relax()
        {
            LiftDrop();

            left.Offset = Mathf.MoveTowards(left.Offset, 0f, Responsiveness * Time.deltaTime);
            right.Offset = Mathf.MoveTowards(right.Offset, 0f, Responsiveness * Time.deltaTime);
        }

        // Takes the pelvis drop off again. Restored only while the pelvis still holds the
        // dropped value, so anything else that moved it in between is kept.
        private void LiftDrop()
        {
            // Vector3.Equals compares exactly, unlike ==, so any change to the pelvis, however
            // small, is left alone.
            if (dropOn && hips && hips.localPosition.Equals(droppedLocal))
                hips.localPosition = undroppedLocal;
            // Cleared even when not restored, so a stale drop is never undone later.
            dropOn = false;
        }

        /// <summary>
        /// Casts down at the sole and reports the surface under it. The ray starts
        /// above the foot, so a foot already below the floor still finds it.
        /// </summary>
        private bool Probe(Leg leg, out float ground, out Vector3 normal)
        {
            ground = 0f;
            normal = Vector3.up;
            if (!leg.Valid) return false;

            var origin = leg.Foot.position + Vector3.up * ProbeUp;
            // Only the world layer is hit, and triggers are skipped.
            if (!Physics.Raycast(origin, Vector3.down, out var hit,
                    ProbeUp + ProbeDown, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return false;

            ground = hit.point.y;
            normal = hit.normal;
            return true;
        }

        /// <summary>Lifts one foot to the ground under it and levels its sole.</summary>
        private void PlantFoot(ref Leg leg, float ground, float baseline, float drop,
            Vector3 normal)
        {
            if (!leg.Valid) return;

            // Never drops below the lowest foot; on flat ground the two converge.
            var wanted = ground - baseline - drop;
            // Lifts only; a foot is never pushed down here.
            wanted = Mathf.Max(0f, wanted);
            wanted = Mathf.Min(wanted, LegLength(leg) * MaxReachShare);

            // Ramps to it rather than jumping.
            leg.Offset = Mathf.MoveTowards(leg.Offset, wanted, Responsiveness * Time.deltaTime);

            // Tiny offsets skip the solve, so a flat-ground stance is left as posed.
            if (leg.Offset > 0.0005f)
            {
                var target = leg.Foot.position + Vector3.up * (leg.Offset * Applied);
                SolveTwoBone(leg.Upper, leg.Knee, leg.Foot, leg.Toe, target, Facing);
            }

            // The ground's tilt is followed fully up to 27 degrees and faded out by 45,
            // so a steep surface under a foot does not tip it over.
            const float TrustAngle = MaxTilt * 0.6f;
            var trust = Mathf.Clamp01((Vector3.Angle(Vector3.up, normal) - TrustAngle) / 18f);
            // The foot's long axis for the roll limit: heel to toe, or the facing when there is no
            // toe.
            var posed = (leg.Toe ? leg.Toe.position - leg.Foot.position : Facing);
            var target2 = LimitRoll(Quaternion.FromToRotation(Vector3.up, normal), posed);
            target2 = Quaternion.Slerp(target2, Quaternion.identity, trust);
            // Moves about 0.23 of the way per frame at 60 frames a second.
            leg.Tilt = Quaternion.Slerp(leg.Tilt, target2, Mathf.Clamp01(Responsiveness * Time.deltaTime));
            // Applied in world space ahead of the posed rotation, and scaled by how strongly the
            // effect applies.
            leg.Foot.rotation = Quaternion.Slerp(Quaternion.identity, leg.Tilt, Applied) * leg.Foot.rotation;
        }

        /// <summary>
        /// Limits the roll of a tilt about the foot's long axis (its direction in the
        /// horizontal plane) to MaxAnkleRoll, leaving the rest of the tilt as it is.
        /// The twist about that axis is split off the tilt and, where it rolls too far,
        /// replaced by a clamped one.
        /// </summary>
        private static Quaternion LimitRoll(Quaternion tilt, Vector3 longAxis)
        {
            var axis = Vector3.ProjectOnPlane(longAxis, Vector3.up);
            // A foot pointing straight up or down has no horizontal long axis, so the tilt passes
            // through.
            if (axis.sqrMagnitude < 0.0001f) return tilt;
            axis.Normalize();

            // The twist - the rotation about that axis alone: the quaternion's vector
            // part projected onto the axis, with its own scalar part.
            var vector = Vector3.Project(new Vector3(tilt.x, tilt.y, tilt.z), axis);
            var twist = new Quaternion(vector.x, vector.y, vector.z, tilt.w);

            // No twist to read.
            if (twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w < 1e-8f)
                return tilt;
            twist = Quaternion.Normalize(twist);
            twist.ToAngleAxis(out var degrees, out var twistAxis);
            // ToAngleAxis gives 0 to 360 degrees; this maps it to -180..180 so the clamp sees the
            // roll's sign.
            if (degrees > 180f) degrees -= 360f;
            if (Mathf.Abs(degrees) <= MaxAnkleRoll) return tilt;

            // Only how much is rolled is changed - the sense carries over.
            var limited = Quaternion.AngleAxis(Mathf.Clamp(degrees, -MaxAnkleRoll, MaxAnkleRoll), twistAxis);
            // The tilt is swing times twist, so taking the twist off the right and appending the
            // clamped one leaves the swing unchanged.
            return tilt * Quaternion.Inverse(twist) * limited;
        }

        /// <summary>
        /// Two-bone IK that bends the knee toward a heading from the toes or the facing,
        /// keeping part of the pose's own sideways knee offset.
        /// </summary>
        private static void SolveTwoBone(Transform upper, Transform knee, Transform foot,
            Transform toe, Vector3 target, Vector3 facing)
        {
            var up = upper.position;
            var bone0 = Vector3.Distance(up, knee.position);
            var bone1 = Vector3.Distance(knee.position, foot.position);
            var offset = target - up;
            var dist = offset.magnitude;
            if (bone0 <= 0.0001f || bone1 <= 0.0001f || dist <= 0.0001f) return;

            var toward = offset / dist;
            // Kept strictly between the bones' difference and sum, so the triangle always exists
            // and the leg is never fully straight or folded. With bones of 0.5 and 0.45, the reach
            // lies between 0.0501 and 0.9499.
            var reach = Mathf.Clamp(dist, Mathf.Abs(bone0 - bone1) + 0.0001f, bone0 + bone1 - 0.0001f);

            // The clip's knee, swung along with the leg onto the new hip-foot line, and its
            // part off that line.
            var planeOffset = Vector3.ProjectOnPlane(
                Quaternion.FromToRotation(foot.position - up, target - up) * (knee.position - up), toward);
            var planeLength = planeOffset.magnitude;

            // Without a heading, the leg stays as the clip posed it.
            if (!TryKneeHeading(foot, toe, toward, facing, planeOffset, out var ahead)) return;
            var side = Vector3.Cross(toward, ahead);

            // Law of cosines: where the knee falls along the hip-foot line.
            var x = (bone0 * bone0 - bone1 * bone1 + reach * reach) / (2f * reach);
            var y = Mathf.Sqrt(Mathf.Max(0f, bone0 * bone0 - x * x));

            // The pose's sideways offset is kept, up to half the bend, and the rest of the
            // bend goes along the heading.
            var posedZ = Mathf.Clamp(
                Vector3.Dot(planeOffset, side), -y * 0.5f, y * 0.5f);
            // side and ahead are unit length and perpendicular, so zCos stays a unit vector.
            var planeZ = Mathf.Sqrt(Mathf.Max(0f, y * y - posedZ * posedZ));
            // A straight leg has no bend to split, so only the heading is used.
            var zCos = y > 0.00001f
                ? (side * posedZ + ahead * planeZ) / y
                : ahead;

            // The knee starts from the pose's own side and turns toward the solved one
            // only where the bend has room beyond the posed offset and that offset is
            // small against the thigh.
            if (planeLength > 0.0001f)
            {
                // The first factor runs from 0, when the bend is no larger than the posed offset,
                // to 1 at 0.05 beyond it. The second runs from 1 at a posed offset of 0.2 of the
                // thigh to 0 at 0.5; the 0.3 is PosePlaneFull minus PosePlaneFrom.
                var turn = Mathf.SmoothStep(0f, 1f, (y - planeLength) / HeadingEase) *
                    (1f - Mathf.SmoothStep(0f, 1f, (planeLength / bone0 - PosePlaneFrom) / 0.3f));
                // With a turn of 0 the knee keeps the pose's side exactly; with 1 it takes the
                // solved direction.
                var tilt = Vector3.SignedAngle(planeOffset / planeLength, zCos, toward) * turn;
                zCos = Quaternion.AngleAxis(tilt, toward) * (planeOffset / planeLength);
            }

            var knee2 = up + toward * x + zCos * y;

            // The foot keeps the rotation it had before the solve.
            var footRotation = foot.rotation;

            // Rotating the thigh moves the knee and foot with it, so the calf below reads the
            // knee's new position.
            upper.rotation = Quaternion.FromToRotation(knee.position - up, knee2 - up) * upper.rotation;
            knee.rotation = Quaternion.FromToRotation(foot.position - knee.position, target - knee.position) * knee.rotation;

            // Both rotations above turned the foot as a child; restoring its world rotation undoes
            // that.
            foot.rotation = footRotation;
        }

        /// <summary>
        /// The direction the knee is told to point, as a unit vector off the hip-to-foot
        /// line. The facing is used first, blended toward the toes' direction where they
        /// lie across the leg, and the posed offset where neither gives a direction.
        /// Returns false if no direction makes sense.
        /// </summary>
        private static bool TryKneeHeading(Transform foot, Transform toe, Vector3 toward,
            Vector3 facing, Vector3 posedOffset, out Vector3 ahead)
        {
            var candidate = Vector3.ProjectOnPlane(facing, toward);
            candidate = candidate.sqrMagnitude > 0.000001f ? candidate.normalized : Vector3.zero;

            if (toe)
            {
                var along = toe.position - foot.position;
                var length = along.magnitude;
                if (length > 0.0001f)
                {
                    var across = Vector3.ProjectOnPlane(along, toward);
                    // Toes lying close to the leg's line say little about where the knee should
                    // point. Example: across over length of 0.5 gives a trust of 0.5.
                    var trust = Mathf.SmoothStep(0f, 1f,
                        (across.magnitude / length - ToesAlongLeg) / (ToesAcrossLeg - ToesAlongLeg));
                    if (trust > 0f) candidate = Vector3.Lerp(candidate, across.normalized, trust);
                }
            }

            // posedOffset already lies off the hip-foot line, so it needs no projection.
            if (candidate.sqrMagnitude < 0.000001f) candidate = posedOffset;

            if (candidate.sqrMagnitude < 0.00000001f)
            {
                ahead = Vector3.zero;
                return false;
            }

            ahead = candidate.normalized;
            return true;
        }

        // --- discovery ---

        private void Resolve()
        {
            // Searches are throttled, and once given up, no more run.
            if (gaveUp || Time.time < nextSearchAt) return;
            nextSearchAt = Time.time + SearchInterval;
            attempts++;

            // This object's own hierarchy is searched first; the root only when that
            // finds no legs.
            if (!TrySearch(transform) && transform.root != transform)
                TrySearch(transform.root);

            if (!hips || !left.Valid || !right.Valid)
            {
                if (attempts >= SearchAttempts)
                {
                    gaveUp = true;
                    Plugin.Log.LogInfo(
                        $"foot planting: no legs name={gameObject.name} tries={attempts} " +
                        "feet=animated");
                }
                return;
            }

            resolved = true;
            Plugin.Log.LogInfo(
                $"foot planting: ready name={gameObject.name} " +
                $"knees={(left.Toe && right.Toe ? "toes" : "facing")} " +
                $"facing={(facing ? facing.name : body ? "body" : "world")}");
        }

        private bool TrySearch(Transform scope)
        {
            hips = FindBone(scope, 0);
            left.Upper = FindBone(scope, 1);
            left.Knee = FindBone(scope, 2);
            left.Foot = FindBone(scope, 3);
            right.Upper = FindBone(scope, 4);
            right.Knee = FindBone(scope, 5);
            right.Foot = FindBone(scope, 6);
            // Toes are looked for only under their own foot.
            left.Toe = left.Foot ? FindBone(left.Foot, 7) : null;
            right.Toe = right.Foot ? FindBone(right.Foot, 8) : null;

            return hips && left.Valid && right.Valid;
        }

        private static Transform FindBone(Transform scope, int role)
        {
            // Includes inactive children and the scope itself. Names match by suffix, so prefixed
            // bone names are found too. Each name is tried across the whole hierarchy before the
            // next, and the first hit in hierarchy order wins.
            var all = scope.GetComponentsInChildren<Transform>(true);
            foreach (var name in BoneNames[role])
                foreach (var t in all)
                    if (t.name.EndsWith(name, StringComparison.Ordinal))
                        return t;
            return null;
        }
    }
}
