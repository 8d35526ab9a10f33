using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Carries Gojo's outfit pieces on a survivor body. Each proxy bone copies the world
    // rotation of the body bone it rides, offset by the turn frozen at build time; only the
    // root also copies its position. The feet are then planted on the body's feet, and in
    // flight poses the hands are turned toward where the body's hands are.
    internal sealed class GojoOutfitRig : MonoBehaviour
    {
        Transform[] proxies;
        Transform[] sources;
        Quaternion[] offsets;
        int root;

        string label = "outfit";

        Transform rigLeftFoot;
        Transform rigRightFoot;
        Transform outfitLeftFoot;
        Transform outfitRightFoot;

        GojoCpuPose pose;
        bool poseAuthoredForSkin;

        // The head and hands among the proxies, resolved once; -1 where not found.
        int headBone = -1;
        int leftHandBone = -1;
        int rightHandBone = -1;
        GojoArmClearance clearance;
        /// <summary>
        /// Starts outside the default pose value, so the first report always goes through.
        /// </summary>
        GojoCpuPose reportedPose = (GojoCpuPose)(-1);

        // Which hand path was taken, logged only when it changes and once per combination.
        static readonly HashSet<string> reportedAnswers = new HashSet<string>(System.StringComparer.Ordinal);
        bool reportedMatched;
        bool reportedLeftAlone;
        bool armBonesResolved;

        // Proxies in the pieces' own order.
        internal Transform[] Bones => proxies;

        // The root proxy, or this transform when there is none.
        internal Transform Root => proxies != null && root < proxies.Length && proxies[root]
            ? proxies[root] : transform;

        /// <summary>
        /// sources and offsets are read at the same indices as bones and must be at least as long.
        /// </summary>
        internal void Configure(Transform[] bones, Transform[] drivenBones, Quaternion[] boneOffsets, int rootBone,
                                Transform rigLeft, Transform rigRight, Transform outfitLeft, Transform outfitRight)
        {
            proxies = bones;
            sources = drivenBones;
            offsets = boneOffsets;
            root = rootBone;
            rigLeftFoot = rigLeft;
            rigRightFoot = rigRight;
            outfitLeftFoot = outfitLeft;
            outfitRightFoot = outfitRight;

            // Places the pieces at once instead of waiting for the next LateUpdate.
            Sync();
        }

        // Called from LateUpdate once the body has been posed this frame. Copying world rotation
        // rather than local keeps the riding bone's orientation conventions out of the picture.
        internal void Sync()
        {
            if (proxies == null) return;

            for (int i = 0; i < proxies.Length; i++)
            {
                var driven = proxies[i];
                var source = sources[i];
                if (!driven || !source) continue;

                // The frozen offset is applied on the right, in the body bone's own frame.
                driven.rotation = source.rotation * offsets[i];

                // Only the root follows the body's position as well.
                if (i == root) driven.position = source.position;
            }

            // Runs after the rotations, which decide where the outfit's feet end up.
            PlantFeet();

            var flight = pose == GojoCpuPose.Flight || pose == GojoCpuPose.FlightCast;

            // A flight pose the outfit was authored for keeps its own arms.
            if (flight && poseAuthoredForSkin)
            {
                ReportPath(false, true);
                return;
            }

            var matched = flight && MatchHandsToRig();
            // Any pose but flight, or a flight pose with no hand matched, falls back to clearance.
            if (!matched) ClearArms();

            ReportPath(matched, false);
        }

        // The pose the body is in, and whether the outfit was authored for it.
        internal void SetPose(GojoCpuPose value, bool authoredForSkin = false)
        {
            pose = value;
            poseAuthoredForSkin = authoredForSkin;
        }

        // Reported once per change rather than every frame, so the log is not flooded.
        void ReportPath(bool matched, bool leftAlone)
        {
            if (matched == reportedMatched && leftAlone == reportedLeftAlone && pose == reportedPose) return;

            reportedMatched = matched;
            reportedLeftAlone = leftAlone;
            reportedPose = pose;

            var path = matched ? "matched" : leftAlone ? "own" : "clearance";
            var answer = label + "/" + pose + "/" + (matched ? "matched" : leftAlone ? "own" : "cleared");
            if (!reportedAnswers.Add(answer)) return;

            Plugin.Log.LogInfo($"outfit hands: path label={label} pose={pose} path=" + path);
        }

        void PlantFeet()
        {
            if (!rigLeftFoot || !rigRightFoot || !outfitLeftFoot || !outfitRightFoot
                || root >= proxies.Length || !proxies[root]) return;

            var wanted = (rigLeftFoot.position.y + rigRightFoot.position.y) * 0.5f;
            var got = (outfitLeftFoot.position.y + outfitRightFoot.position.y) * 0.5f;
            // Only height moves. Body feet at 0.1 and 0.3 average 0.2; outfit feet averaging 0.5
            // move the root down 0.3.
            proxies[root].position += Vector3.up * (wanted - got);
        }

        // Turns each upper arm so the piece's hand lands where the body's hand is, measured
        // from the head, optionally pushed sideways by the configured amount.
        bool MatchHandsToRig()
        {
            if (!ResolveArmBones()) return false;

            // ResolveArmBones returning true guarantees headBone is valid.
            var head = proxies[headBone];
            var src = sources[headBone];
            var driven = head && src;
            if (!driven) return false;

            // With no config entry the nudge is zero.
            float sideways = GojoSatoruMod.Content.JujutsuConfig.GojoOutfitHandSideways is { } over
                ? over.Value : 0f;
            var nudge = Vector3.zero;
            if (Mathf.Abs(sideways) > 0.0001f)
            {
                var leftUpArm = UpperArm(leftHandBone);
                var rightUpArm = UpperArm(rightHandBone);
                if (leftUpArm && rightUpArm)
                {
                    // Positive values move both hands toward the right upper arm's side.
                    var across = rightUpArm.position - leftUpArm.position;
                    if (across.sqrMagnitude > 0.000001f) nudge = across.normalized * sideways;
                }
            }

            bool leftMatched = MatchHand(leftHandBone, head, src, nudge);
            bool rightMatched = MatchHand(rightHandBone, head, src, nudge);

            // One matched hand is enough to skip clearance for the whole frame.
            return leftMatched || rightMatched;
        }

        // The hand's grandparent, or null when the chain is too shallow.
        Transform UpperArm(int handIndex)
        {
            if (handIndex < 0 || !proxies[handIndex]) return null;

            var hand = proxies[handIndex];
            return hand.parent ? hand.parent.parent : null;
        }

        bool MatchHand(int index, Transform outfitHead, Transform rigHead, Vector3 sideways)
        {
            if (index < 0) return false;

            var outfit = proxies[index];
            var rigSource = sources[index];
            if (!outfit || !rigSource) return false;

            // The hand's grandparent is the bone that gets turned.
            var upperArm = outfit.parent ? outfit.parent.parent : null;
            if (!upperArm) return false;

            // The body's hand offset from the body's head is applied at the outfit's head; a body
            // hand 0.3 right of its head puts the target 0.3 right of the outfit head.
            var wantedHand = outfitHead.position + (rigSource.position - rigHead.position) + sideways;
            var have = outfit.position - upperArm.position;
            var want = wantedHand - upperArm.position;
            // Near-zero vectors give no usable direction, so the arm is left as it is.
            if (have.sqrMagnitude < 0.000001f || want.sqrMagnitude < 0.000001f) return false;

            // Turning about the upper arm keeps the arm's length, so the hand lands on the line to
            // the target, not always on the target itself.
            upperArm.rotation = Quaternion.FromToRotation(have, want) * upperArm.rotation;
            return true;
        }

        // Finds the head and both hands among the proxies by name, ignoring any
        // `prefix:` a remapping pass put on them.
        bool ResolveArmBones()
        {
            // The search runs once; bones missing then stay missing for the life of this rig.
            if (armBonesResolved) return headBone >= 0 && (leftHandBone >= 0 || rightHandBone >= 0);
            armBonesResolved = true;

            if (proxies == null || sources == null) return false;

            for (int i = 0; i < proxies.Length && i < sources.Length; i++)
            {
                if (!proxies[i]) continue;

                var name = proxies[i].name;
                var colon = name.LastIndexOf(':');
                // A name ending in a colon is kept whole.
                if (colon >= 0 && colon + 1 < name.Length) name = name.Substring(colon + 1);

                // The first match wins, and else-if keeps one bone from taking two roles.
                if (headBone < 0 && name.Equals("Head", System.StringComparison.OrdinalIgnoreCase))
                    headBone = i;
                else if (leftHandBone < 0 && name.Equals("LeftHand", System.StringComparison.OrdinalIgnoreCase))
                    leftHandBone = i;
                else if (rightHandBone < 0 && name.Equals("RightHand", System.StringComparison.OrdinalIgnoreCase))
                    rightHandBone = i;
            }

            Plugin.Log.LogInfo($"outfit hands: bones label={label} " +
                               $"head={(headBone >= 0 ? proxies[headBone].name : "missing")} " +
                               $"left={(leftHandBone >= 0 ? proxies[leftHandBone].name : "missing")} " +
                               $"right={(rightHandBone >= 0 ? proxies[rightHandBone].name : "missing")} " +
                               $"mode={(headBone >= 0 && (leftHandBone >= 0 || rightHandBone >= 0) ? "match" : "clearance")}");
            return headBone >= 0 && (leftHandBone >= 0 || rightHandBone >= 0);
        }

        // Keeps the arms out of the way when the hands are not matched, creating the
        // clearance component on first use.
        void ClearArms()
        {
            if (clearance == null)
            {
                var root = Root;
                if (!root) return;

                // Created once and resolved against the root at that moment.
                clearance = gameObject.AddComponent<GojoArmClearance>();
                clearance.Label = label;
                clearance.Resolve(root);
            }

            clearance.Apply();
        }

        internal void SetLabel(string name)
        {
            label = name;
            // Keeps an existing clearance component's log label in step.
            if (clearance) clearance.Label = name;
        }

        void LateUpdate() => Sync();
    }
}
