/*
 * Finds the hips, neck, head, hands and upper arms of a character rig by bone name and sizes a
 * chest column and a head sphere from their world positions. Apply then swings each upper arm so
 * its hand sits outside both shapes. Resolve must run first: until the bones are found, every
 * clearance step returns early on a missing transform. Apply reads live world positions, so it
 * acts on whatever pose the rig holds when it is called.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Keeps the raised hands of a pose clear of the body. The sizes are measured out of the rig's
    // own skeleton rather than typed in: the chest is half the distance between the upper arms, the
    // head is the neck-to-head span, and both are bounded by the length of the spine column.
    //
    // A hand that comes too close is pushed off the body, and the upper arm is turned so the hand
    // lands on the pushed point; the arm keeps its length.
    internal sealed class GojoArmClearance : MonoBehaviour
    {
        // Clearance, as a fraction of the radius each body part measures.
        private const float ChestClearance = 0.62f;
        /// <summary>
        /// With a chestRadius of 0.3 the hand is kept 0.186 from the spine column, and with a
        /// headRadius of 0.1 it is kept 0.135 from the head's pivot.
        /// </summary>
        private const float HeadClearance = 1.35f;

        private Transform hips;
        private Transform neck;
        private Transform head;
        private Transform leftArm;
        private Transform rightArm;
        private Transform leftHand;
        private Transform rightHand;
        private float chestRadius;
        private float headRadius;
        /// <summary>
        /// Set before the bone search, so the rig is scanned only once even if bones are missing. A
        /// null root returns before it is set, so a later call can try again.
        /// </summary>
        private bool resolved;
        private bool reported;

        internal string Label = "rig";

        internal void Resolve(Transform root)
        {
            if (resolved || !root) return;
            resolved = true;
            float chestSpan, headSpan, spine;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                string boneName = bone.name;
                // The first bone whose name contains Pelvis or Hips becomes the hips and skips the
                // other tests. Later bones with such names fall through to the neck, head and hand
                // tests.
                if (!hips)
                {
                    if (Mentions(boneName, "Pelvis") || Mentions(boneName, "Hips"))
                    {
                        hips = bone;
                        continue;
                    }
                }
                // After a prefix such as rig:, IsExactly accepts rig:Neck, but it rejects
                // NeckTwist because a letter follows the word.
                if (!neck && IsExactly(boneName, "Neck"))
                    neck = bone;
                else if (!head && IsExactly(boneName, "Head"))
                    head = bone;
                else if (IsHand(boneName))
                {
                    // The left test runs first, and a hand whose name shows neither side is
                    // skipped.
                    if (IsSide(boneName, 'l') && !leftHand)
                        leftHand = bone;
                    else if (IsSide(boneName, 'r') && !rightHand)
                        rightHand = bone;
                }
            }
            // A hand without a grandparent leaves its arm null, and that side is then skipped in
            // Apply.
            leftArm = UpFromHand(leftHand);
            rightArm = UpFromHand(rightHand);

            // Some rigs name the head bone loosely; take the neck's first child that reads as a head.
            if (!head && neck)
            {
                for (int i = 0; i < neck.childCount; i++)
                {
                    Transform child = neck.GetChild(i);
                    // Only a plain head child qualifies; names that also carry Buff, Loc or Over
                    // are passed over.
                    if (Mentions(child.name, "Head") && !Mentions(child.name, "Buff") &&
                        !Mentions(child.name, "Loc") && !Mentions(child.name, "Over"))
                    {
                        head = child;
                        break;
                    }
                }
            }

            chestSpan = leftArm && rightArm ? Vector3.Distance(leftArm.position, rightArm.position) * 0.5f : 0f;
            headSpan = neck && head ? Vector3.Distance(neck.position, head.position) : 0f;
            spine = hips && neck ? Vector3.Distance(hips.position, neck.position) : 0f;
            // A spine of 0.5 limits the chest to 0.075..0.3 and the head to 0.05..0.225, so a
            // headSpan of 0.3 becomes 0.225. Without hips or neck the raw spans are used, and a
            // span of 0 turns that push off.
            if (spine > 0.01f)
            {
                chestRadius = Mathf.Clamp(chestSpan, spine * 0.15f, spine * 0.6f);
                headRadius = Mathf.Clamp(headSpan, spine * 0.1f, spine * 0.45f);
            }
            else
            {
                chestRadius = chestSpan;
                headRadius = headSpan;
            }

            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo(
                    string.Format("arm clearance: measured label={0} spineM={1:0.000} ", Label, spine) +
                    string.Format("chestHalfWidthM={0:0.000} chestRaw={1:0.000} ", chestRadius, chestSpan) +
                    string.Format("headSpanM={0:0.000} headRaw={1:0.000} ", headRadius, headSpan) +
                    "armL=" + NameOf(leftArm) +
                    " armR=" + NameOf(rightArm) +
                    " handL=" + NameOf(leftHand) +
                    " handR=" + NameOf(rightHand) +
                    " hips=" + NameOf(hips) +
                    " neck=" + NameOf(neck) +
                    " headBone=" + NameOf(head));
            }
        }

        private static string NameOf(Transform bone)
        {
            return bone ? bone.name : "missing";
        }

        // The upper arm sits two links above the hand (hand <- forearm <- upper arm).
        private static Transform UpFromHand(Transform hand)
        {
            Transform forearm = hand ? hand.parent : null;
            if (!forearm) return null;
            return forearm.parent;
        }

        private static bool IsHand(string name)
        {
            // Finger, twist and attachment bones that also contain Hand, such as HandIndex1 or
            // HandTwist, are not taken as the hand.
            return Mentions(name, "Hand") && !Mentions(name, "Finger") && !Mentions(name, "Thumb") &&
                   !Mentions(name, "Index") && !Mentions(name, "Middle") && !Mentions(name, "Ring") &&
                   !Mentions(name, "Pinky") && !Mentions(name, "Buff") && !Mentions(name, "Weapon") &&
                   !Mentions(name, "Twist");
        }

        // The word stands on its own in the bone name (after any namespace prefix), and the name
        // is not much longer than the word.
        private static bool IsExactly(string name, string word)
        {
            int colon = name.LastIndexOf(':');
            if (colon >= 0 && colon + 1 < name.Length)
                name = name.Substring(colon + 1);
            int start = name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase);
            if (start < 0) return false;
            bool openBefore = start == 0 || !char.IsLetter(name[start - 1]);
            int end = start + word.Length;
            bool openAfter = end >= name.Length || !char.IsLetter(name[end]);
            // The name may run at most four characters past the word: Neck_01 (7 characters)
            // passes, while Head_End_Long (13) fails the length test.
            return openBefore & openAfter && !(name.Length > word.Length + 4);
        }

        private static bool Mentions(string name, string part)
        {
            return name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsSide(string name, char side)
        {
            // A left or right substring wins outright. Otherwise a lone side letter bounded by
            // non-alphanumerics counts: Hand_L and hand.l pass for 'l', while Hand1L fails because
            // a digit precedes the L.
            if (Mentions(name, side == 'l' ? "left" : "right")) return true;
            for (int i = 0; i < name.Length; i++)
            {
                if (char.ToLowerInvariant(name[i]) == side)
                {
                    bool openBefore = i == 0 || !char.IsLetterOrDigit(name[i - 1]);
                    bool openAfter = i == name.Length - 1 || !char.IsLetterOrDigit(name[i + 1]);
                    if (openBefore & openAfter) return true;
                }
            }
            return false;
        }

        internal void Apply()
        {
            Clear(leftArm, leftHand);
            Clear(rightArm, rightHand);
        }

        private void Clear(Transform arm, Transform hand)
        {
            if (!arm || !hand) return;
            Vector3 target = hand.position;
            target = PushOffSpine(target);
            target = PushOffHead(target);
            // Nothing moves unless the target shifted more than 1 mm (a squared length of 1e-06).
            if ((target - hand.position).sqrMagnitude < 1e-06f) return;
            Vector3 current = hand.position - arm.position;
            Vector3 wanted = target - arm.position;
            if (current.sqrMagnitude < 1e-06f || wanted.sqrMagnitude < 1e-06f) return;
            // The turn is pre-multiplied, so it happens in world space about the arm's pivot. The
            // hand swings onto the ray from the arm through the target and keeps its distance from
            // the arm.
            arm.rotation = Quaternion.FromToRotation(current, wanted) * arm.rotation;
        }

        // Pushes the point out sideways from the hips-to-neck column, keeping its height.
        private Vector3 PushOffSpine(Vector3 point)
        {
            if (!hips || !neck || chestRadius < 0.0001f) return point;
            float clearance = chestRadius * ChestClearance;
            // The test is horizontal distance from the nearest point of the hips-to-neck segment.
            // A hand above the neck or below the hips is therefore judged against that end point.
            Vector3 onSpine = ClosestOnSegment(hips.position, neck.position, point);
            Vector3 offset = point - onSpine;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance >= clearance) return point;
            // A hand exactly on the column has no outward direction, so it is pushed along this
            // object's forward axis; its height is restored afterwards either way.
            Vector3 direction = distance > 0.001f ? offset / distance : transform.forward;
            Vector3 pushed = onSpine + direction * clearance;
            pushed.y = point.y;
            return pushed;
        }

        private Vector3 PushOffHead(Vector3 point)
        {
            if (!head || headRadius < 0.0001f) return point;
            float clearance = headRadius * HeadClearance;
            Vector3 offset = point - head.position;
            float distance = offset.magnitude;
            // Unlike the spine push, this one moves the point in all three axes onto the sphere's
            // surface.
            if (distance >= clearance) return point;
            Vector3 direction = distance > 0.001f ? offset / distance : transform.forward;
            return head.position + direction * clearance;
        }

        private static Vector3 ClosestOnSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            Vector3 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            // A hips-to-neck segment shorter than 1 cm collapses to its start point.
            if (lengthSquared < 0.0001f) return start;
            float along = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
            return start + segment * along;
        }
    }
}
