/*
 * Builds item-display attachment points on a custom rig that shares a prefab with a stock game
 * model. Build wraps Place, which reads the CharacterModel's ChildLocator and splits the hierarchy
 * into two parts: our rig, under the model child whose name ends in the container suffix, and the
 * donor skeleton around it. Place measures both bodies to get frames, side mirroring and scale
 * ratios, then maps each locator entry it has a rule for onto a new child of one of our bones.
 * Torso and head entries move by body-frame offsets, limb entries by the frame of their limb.
 * Locator entries are repointed only after every socket exists, and Say lets through just the
 * first log line per prefab name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Gives a display-only character a full set of item sockets.
    //
    // Each socket is built as our own child under the nearest matching bone and named like the donor's ChildLocator entry,
    // which is then pointed at it. Torso and head roles are carried over by the body frames and the measured body ratios,
    // limb roles by the frame of the limb they sit on.
    internal static class JujutsuItemDisplaySockets
    {
        /// <summary>
        /// Reference lengths for each supported donor, in the order ankle-to-shoulder,
        /// hip-joint-to-shoulder, head-to-crown and neck-to-crown. Only ratios matter: the measured
        /// donor stature divided by the first value gives a scale that turns the head values into
        /// expected world lengths. The hip-joint value is only printed in the log.
        /// </summary>
        private static readonly DonorSet Merc = new DonorSet("merc", 1.425f, 0.465f, 0.264f, 0.397f);
        private static readonly DonorSet Commando = new DonorSet("commando", 1.526f, 0.564f, 0.387f, 0.387f);

        /// <summary>
        /// Prefix of every bone name on our rig. Lookups in our bone map prepend it, while donor
        /// names are looked up bare.
        /// </summary>
        private const string Mix = "mixamorig:";
        private const string ContainerSuffix = "ImportedModel";
        /// <summary>
        /// Sockets are named with this prefix plus the locator role, so FindOrCreate can find and
        /// reuse a socket on a later build instead of adding a second one.
        /// </summary>
        internal const string SocketPrefix = "IDS_";
        /// <summary>
        /// Largest allowed relative spread of the target bone's world scale, tested as max/min - 1.
        /// A scale of (1, 1, 1.01) gives 0.01 and is refused.
        /// </summary>
        private const float UniformTolerance = 0.001f;
        /// <summary>
        /// Fraction of the body-scaled donor head size that our measured head height must reach.
        /// Below it, the head is re-measured from the neck or scaled with the body ratio instead.
        /// </summary>
        private const float HeadPlausibility = 0.5f;

        /// <summary>
        /// Locator roles placed by whole-body offsets. Each entry names the donor bone that must
        /// exist, whether it is scaled around the skull rather than the hips, and our candidate
        /// parent bones without the prefix; the candidate nearest in height wins. The clavicle
        /// entries have no fixed parents and are resolved by the drawn side.
        /// </summary>
        private static readonly Dictionary<string, TorsoRole> TorsoRoles = new Dictionary<string, TorsoRole>(StringComparer.Ordinal)
        {
            { "Base", new TorsoRole("base", false, new[] { "Hips" }) },
            { "Pelvis", new TorsoRole("pelvis", false, new[] { "Hips" }) },
            { "Stomach", new TorsoRole("stomach", false, new[] { "Spine", "Spine1" }) },
            { "Chest", new TorsoRole("chest", false, new[] { "Spine1", "Spine2" }) },
            { "Neck", new TorsoRole("neck", false, new[] { "Neck", "Spine2" }) },
            { "SwordBase", new TorsoRole("chest", false, new[] { "Spine1", "Spine2" }) },
            { "Head", new TorsoRole("head", true, new[] { "Head" }) },
            { "HeadCenter", new TorsoRole("head", true, new[] { "Head" }) },
            { "ClavicleL", new TorsoRole("clavicle.l", false, null, "l") },
            { "ClavicleR", new TorsoRole("clavicle.r", false, null, "r") },
        };

        /// <summary>
        /// Locator roles that ride on a limb: the donor bone whose frame is matched, the suffix of
        /// our bone after Left/Right, and the donor side letter. The gun entries share the hand
        /// rule, so they keep their own offset from the hand.
        /// </summary>
        private static readonly Dictionary<string, LimbRole> LimbRoles = new Dictionary<string, LimbRole>(StringComparer.Ordinal)
        {
            { "ThighL", new LimbRole("thigh.l", "UpLeg", "l") },
            { "ThighR", new LimbRole("thigh.r", "UpLeg", "r") },
            { "CalfL", new LimbRole("calf.l", "Leg", "l") },
            { "CalfR", new LimbRole("calf.r", "Leg", "r") },
            { "FootL", new LimbRole("foot.l", "Foot", "l") },
            { "FootR", new LimbRole("foot.r", "Foot", "r") },
            { "UpperArmL", new LimbRole("upper_arm.l", "Arm", "l") },
            { "UpperArmR", new LimbRole("upper_arm.r", "Arm", "r") },
            { "LowerArmL", new LimbRole("lower_arm.l", "ForeArm", "l") },
            { "LowerArmR", new LimbRole("lower_arm.r", "ForeArm", "r") },
            { "HandL", new LimbRole("hand.l", "Hand", "l") },
            { "HandR", new LimbRole("hand.r", "Hand", "r") },
            { "GunL", new LimbRole("hand.l", "Hand", "l") },
            { "GunR", new LimbRole("hand.r", "Hand", "r") },
            { "Finger22R", new LimbRole("finger2.2.r", "HandMiddle2", "r") },
            { "Finger42R", new LimbRole("finger4.2.r", "HandPinky2", "r") },
        };

        // Where each limb runs to: our bone's suffix and the donor bone's name format.
        private static readonly Dictionary<string, string[]> LimbTips = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "UpLeg", new[] { "Leg", "calf.{0}" } },
            { "Leg", new[] { "Foot", "foot.{0}" } },
            { "Foot", new[] { "ToeBase", "toe.{0}" } },
            { "Arm", new[] { "ForeArm", "lower_arm.{0}" } },
            { "ForeArm", new[] { "Hand", "hand.{0}" } },
            { "Hand", new[] { "HandMiddle1", "finger2.1.{0}" } },
            { "HandMiddle2", new[] { "HandMiddle3", "finger2.3.{0}" } },
            { "HandPinky2", new[] { "HandPinky3", "finger4.3.{0}" } }
        };

        // Limbs with a palm, rolled by the line across their knuckles.
        private static readonly HashSet<string> PalmRoles = new HashSet<string>(StringComparer.Ordinal)
            { "ForeArm", "Hand", "HandMiddle2", "HandPinky2" };

        /// <summary>
        /// Roles that never get a socket. They are counted under noRule, and their locator entries
        /// keep pointing at the donor's transforms.
        /// </summary>
        private static readonly HashSet<string> LeaveAlone = new HashSet<string>(StringComparer.Ordinal)
        {
            "Root", "MuzzleCenter", "MuzzleLeft", "MuzzleRight", "GroundLight1", "GroundLight2", "GroundLight3",
            "DashCenter", "WhirlwindGround", "WhirlwindAir", "PreDashEffect", "LeftJet", "RightJet",
            "ReloadFXL", "ReloadFXR", "GunMeshL", "GunMeshR", "HealthBarOrigin",
        };

        /// <summary>
        /// Bones each rig must have before anything is measured. FirstMissing reports the first
        /// absent one; our list is looked up with the prefix, the donor list bare.
        /// </summary>
        private static readonly string[] OurLandmarks = new[] { "Hips", "Head", "LeftArm", "RightArm", "LeftFoot", "RightFoot", "LeftUpLeg", "RightUpLeg", "LeftHand" };
        private static readonly string[] DonorLandmarks = new[] { "pelvis", "chest", "head", "upper_arm.l", "upper_arm.r", "foot.l", "foot.r", "thigh.l", "thigh.r", "hand.l" };
        /// <summary>
        /// Candidates for the top of our spine, in order of preference. The first present one,
        /// together with Hips, sets our body's up axis.
        /// </summary>
        private static readonly string[] SpineTop = new[] { "Spine2", "Spine1", "Spine" };
        /// <summary>
        /// Prefab names that have already logged. The set is static, so each prefab name produces
        /// at most one message through Say, even across repeated builds.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Fixed reference lengths and log tag of one donor model.
        /// </summary>
        private sealed class DonorSet
        {
            internal DonorSet(string tag, float ankleToShoulder, float hipJointToShoulder, float headToCrown, float neckToCrown)
            {
                Tag = tag;
                AnkleToShoulder = ankleToShoulder;
                HipJointToShoulder = hipJointToShoulder;
                HeadToCrown = headToCrown;
                NeckToCrown = neckToCrown;
            }

            internal string Tag { get; }

            internal float AnkleToShoulder { get; }

            internal float HipJointToShoulder { get; }

            internal float HeadToCrown { get; }

            internal float NeckToCrown { get; }
        }

        // Where an item bone belongs. `Parents` may be null with `SideLetter` set: the parent is then chosen by the drawn side.
        private sealed class TorsoRole
        {
            internal TorsoRole(string donorBone, bool headRegion, string[] parents, string sideLetter = null)
            {
                DonorBone = donorBone;
                HeadRegion = headRegion;
                Parents = parents;
                SideLetter = sideLetter;
            }

            internal string DonorBone { get; }

            internal bool HeadRegion { get; }

            internal string[] Parents { get; }

            internal string SideLetter { get; }
        }

        /// <summary>
        /// Fixed rule for a limb-mounted role; the fields are the three columns of LimbRoles.
        /// </summary>
        private sealed class LimbRole
        {
            internal LimbRole(string donorBone, string roleBase, string letter)
            {
                DonorBone = donorBone;
                RoleBase = roleBase;
                Letter = letter;
            }

            internal string DonorBone { get; }

            internal string RoleBase { get; }

            internal string Letter { get; }
        }

        /// <summary>
        /// Any exception from Place is caught and logged directly, bypassing the once-per-prefab
        /// filter, so a throw never reaches the caller. Sockets created before the throw stay in
        /// the hierarchy, but a throw before the final repointing loop leaves the locator entries
        /// unchanged.
        /// </summary>
        internal static void Build(GameObject prefab)
        {
            try
            {
                Place(prefab);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"sockets: build threw prefab={(prefab ? prefab.name : "<null>")} entries=donor ex={ex}");
            }
        }

        /// <summary>
        /// Runs its checks in a fixed order and returns with one log line at the first failure:
        /// locator, container, donor, landmarks, body frames, facing, then positive heights. The
        /// hierarchy is touched only after all of them pass.
        /// </summary>
        private static void Place(GameObject prefab)
        {
            if (!prefab)
                return;

            string name = prefab.name;

            // The search includes inactive children, and the locator must sit on the same object
            // as the CharacterModel.
            CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            if (!model || !locator || locator.transformPairs == null || locator.transformPairs.Length == 0)
            {
                Say(name, $"sockets: skipped prefab={name} reason=noLocatorEntries");
                return;
            }

            Transform root = model.transform;
            // Only direct children of the model are searched, and the first one whose name ends in
            // the suffix holds our rig.
            Transform container = FindContainer(root);
            if (!container)
            {
                Say(name, $"sockets: skipped prefab={name} reason=noContainer suffix={ContainerSuffix} root={root.name}");
                return;
            }

            DonorSet donor = DonorSetFor(root.name);
            if (donor == null)
            {
                Say(name, $"sockets: skipped prefab={name} reason=unknownDonor model={root.name}");
                return;
            }

            // Our bones come from the container's subtree. The donor's come from the rest of the
            // model, with the container and everything under it left out, so the two name maps
            // never share a transform.
            Dictionary<string, Transform> ours = Bones(container, null);
            Dictionary<string, Transform> theirs = Bones(root, container);
            // Our landmarks are checked first, so when both rigs lack something only our missing
            // bone is named. FirstMissing returns the prefixed name, while FirstPresent returns
            // the bare one that is later prefixed again.
            string missing = FirstMissing(ours, Mix, OurLandmarks) ?? FirstMissing(theirs, string.Empty, DonorLandmarks);
            string spineTop = FirstPresent(ours, Mix, SpineTop);
            if (missing != null || spineTop == null)
            {
                // When no landmark is missing, the skip can only come from the absent spine bone,
                // so the log lists every spine candidate.
                Say(name, $"sockets: skipped prefab={name} missing={missing ?? "all:" + string.Join("/", SpineTop)}");
                return;
            }

            // Both frames project the same root forward, so the two frames differ only by how each
            // spine leans. A spine lying along that forward gives no usable frame and stops the
            // build.
            if (!BodyFrame(Bone(ours, Mix + "Hips").position, Bone(ours, Mix + spineTop).position, root.forward, out Vector3 oUp, out Vector3 oFwd, out Vector3 oRight, out Quaternion oFrame)
                 || !BodyFrame(Bone(theirs, "pelvis").position, Bone(theirs, "chest").position, root.forward, out Vector3 dUp, out Vector3 dFwd, out Vector3 dRight, out Quaternion dFrame))
            {
                Say(name, $"sockets: skipped prefab={name} reason=spineParallelToForward");
                return;
            }

            string refusal = FacingCheck(ours, theirs, oFwd, dFwd);
            if (refusal != null)
            {
                Say(name, $"sockets: refused prefab={name} {refusal}");
                return;
            }

            // Body midpoints halfway between hips and head, used as the origin for the side test.
            Vector3 oMid = (Bone(ours, Mix + "Hips").position + Bone(ours, Mix + "Head").position) * 0.5f;
            Vector3 dMid = (Bone(theirs, "pelvis").position + Bone(theirs, "head").position) * 0.5f;
            // Sums the offsets of three left-side bones along the body's right axis, so one bone
            // on the wrong side can be outvoted by the other two. The rigs count as mirrored when
            // the sums have opposite signs, e.g. +0.3 against -0.28; a zero sum on either rig
            // counts as kept.
            float oLateral = Vector3.Dot(Bone(ours, Mix + "LeftUpLeg").position - oMid, oRight)
                           + Vector3.Dot(Bone(ours, Mix + "LeftArm").position - oMid, oRight)
                           + Vector3.Dot(Bone(ours, Mix + "LeftHand").position - oMid, oRight);
            float dLateral = Vector3.Dot(Bone(theirs, "thigh.l").position - dMid, dRight)
                           + Vector3.Dot(Bone(theirs, "upper_arm.l").position - dMid, dRight)
                           + Vector3.Dot(Bone(theirs, "hand.l").position - dMid, dRight);

            // The sides are read off the bones rather than the matrix.
            bool mirrored = oLateral * dLateral < 0;

            // Heights are taken along each rig's own up axis. Stature is the shoulder midpoint
            // minus the foot midpoint; torso is the shoulder midpoint minus the hip-joint
            // midpoint.
            Vector3 oShoulders = (Bone(ours, Mix + "LeftArm").position + Bone(ours, Mix + "RightArm").position) * 0.5f;
            Vector3 oFeet = (Bone(ours, Mix + "LeftFoot").position + Bone(ours, Mix + "RightFoot").position) * 0.5f;
            Vector3 oHips = (Bone(ours, Mix + "LeftUpLeg").position + Bone(ours, Mix + "RightUpLeg").position) * 0.5f;
            Vector3 dShoulders = (Bone(theirs, "upper_arm.l").position + Bone(theirs, "upper_arm.r").position) * 0.5f;
            Vector3 dFeet = (Bone(theirs, "foot.l").position + Bone(theirs, "foot.r").position) * 0.5f;
            Vector3 dHips = (Bone(theirs, "thigh.l").position + Bone(theirs, "thigh.r").position) * 0.5f;
            float oStature = Vector3.Dot(oShoulders - oFeet, oUp);
            float dStature = Vector3.Dot(dShoulders - dFeet, dUp);
            float oTorso = Vector3.Dot(oShoulders - oHips, oUp);
            float dTorso = Vector3.Dot(dShoulders - dHips, dUp);
            // dStature and dTorso are divisors below, and oStature must be positive for kBody to
            // be positive.
            if (dStature <= 0 || dTorso <= 0 || oStature <= 0)
            {
                Say(name, $"sockets: skipped prefab={name} reason=zeroHeight");
                return;
            }

            // kBody scales general offsets and item sizes, while kTorso scales only upward offsets
            // above the hips. donorScale compares the measured donor stature with its reference:
            // Merc measured at 2.85 gives 2.0, so the expected donor head-to-crown becomes 2.0 ×
            // 0.264 = 0.528.
            float kBody = oStature / dStature;
            float kTorso = oTorso / dTorso;
            float donorScale = dStature / donor.AnkleToShoulder;
            float headSize = donorScale * donor.HeadToCrown;

            // The crown is the highest vertex skinned mainly to our head bone.
            Transform oHead = Bone(ours, Mix + "Head");
            // Crown returns float.MinValue when no vertex qualifies, which leaves oHeight at 0 and
            // sends the code to the stature fallback below.
            float oCrown = Crown(container, oHead, oUp);
            float oHeight = oCrown > float.MinValue ? oCrown - Vector3.Dot(oHead.position, oUp) : 0;

            string headFix = string.Empty;
            Vector3 oSkull = oHead ? oHead.position : Vector3.zero;
            Vector3 dSkull = Bone(theirs, "head").position;

            float kHead;

            // Normally kHead is our head height over the expected donor head height. For example,
            // with kBody 1 and headSize 0.264, a measured 0.1 is under 0.5 × 1 × 0.264 = 0.132, so
            // it counts as implausible and the neck is tried.
            if (oHeight > 0 && headSize > 0)
            {
                kHead = oHeight / headSize;
                if (oHeight < HeadPlausibility * kBody * headSize)
                {
                    // A head too short for the body is measured from the neck instead.
                    Transform oNeck = Bone(ours, Mix + "Neck");
                    Transform dNeck = Bone(theirs, "neck");
                    float dNeckSize = donorScale * donor.NeckToCrown;

                    // The neck route needs a neck bone that sits farther below the crown than the
                    // head bone does. Both skull anchors then slide down to their neck heights
                    // along their own up axes, keeping their sideways and forward position, and
                    // the neck-to-crown lengths form the ratio. The donor anchor stays at its head
                    // if the donor has no neck.
                    float oFromNeck = oNeck ? oCrown - Vector3.Dot(oNeck.position, oUp) : 0;
                    if (oNeck && oFromNeck > oHeight && dNeckSize > 0)
                    {
                        headFix = $" headFix=neck kHeadWas={kHead:0.000}";
                        oHeight = oFromNeck;
                        headSize = dNeckSize;
                        kHead = oFromNeck / dNeckSize;
                        oSkull = Slide(oSkull, oNeck.position, oUp);
                        if (dNeck)
                            dSkull = Slide(dSkull, dNeck.position, dUp);
                    }
                    else
                    {
                        headFix = $" headFix=stature reason=noNeck kHeadWas={kHead:0.000}";
                        // No usable neck, so head sockets are scaled like the rest of the body.
                        kHead = kBody;
                    }
                }
            }
            else
            {
                // With no head vertices or no expected head size, head sockets take the body
                // ratio.
                kHead = kBody;
                headFix = $" headFix=stature reason=noHeadVertices";
            }

            // The hip anchors keep the hips bone's sideways and forward position but take the
            // height of the hip-joint midpoint, the same point torso heights are measured from.
            Vector3 oHipMid = Slide(Bone(ours, Mix + "Hips").position, oHips, oUp);
            Vector3 dHipMid = Slide(Bone(theirs, "pelvis").position, dHips, dUp);

            // aboutItsOwn turns a world vector into the donor body frame (x right, y up, z
            // forward), and oFrame turns it back out in ours. frameChange does both for rotations,
            // so a donor bone's tilt relative to the donor body is carried over onto our body.
            Quaternion frameChange = oFrame * Quaternion.Inverse(dFrame);
            Quaternion aboutItsOwn = Quaternion.Inverse(dFrame);

            ChildLocator.NameTransformPair[] pairs = locator.transformPairs;
            // Built sockets by role name. The map also guards against duplicates, so only the
            // first entry with a given name is placed.
            Dictionary<string, Transform> builtPairs = new Dictionary<string, Transform>(pairs.Length, StringComparer.Ordinal);
            List<string> noRule = new List<string>();
            List<string> noBone = new List<string>();
            StringBuilder report = new StringBuilder();

            // Each entry's donor transform is read here before any entry is repointed, so every
            // offset is measured on the donor skeleton.
            for (int i = 0; i < pairs.Length; i++)
            {
                string roleName = pairs[i].name;
                Transform donorBone = pairs[i].transform;
                if (string.IsNullOrEmpty(roleName) || builtPairs.ContainsKey(roleName))
                    continue;

                if (!donorBone)
                {
                    noBone.Add(roleName + " (donor entry null)");
                    continue;
                }

                if (LeaveAlone.Contains(roleName))
                {
                    noRule.Add(roleName);
                    continue;
                }

                // Item scale follows the absolute world x scale of the donor bone, multiplied by
                // the matching ratio below.
                float srcScale = Mathf.Abs(donorBone.lossyScale.x);

                Transform to;
                Vector3 place;
                Quaternion facing;
                float item;
                string how;
                bool turned = false;
                if (TorsoRoles.TryGetValue(roleName, out TorsoRole body))
                {
                    // The named donor bone must exist, even though the offset below is measured
                    // from the locator entry's own transform.
                    if (!Bone(theirs, body.DonorBone))
                    {
                        noBone.Add(roleName + " (donor has no " + body.DonorBone + ")");
                        continue;
                    }

                    string[] parents = body.Parents;
                    // Side roles pick our shoulder on the drawn side, with Spine2 as the other
                    // candidate, and turned marks the swap in the report. For example, ClavicleR
                    // on a mirrored rig gets LeftShoulder.
                    if (body.SideLetter != null)
                    {
                        string drawn = DrawnSide(body.SideLetter, mirrored);
                        turned = drawn != (body.SideLetter == "l" ? "Left" : "Right");
                        parents = new[] { drawn + "Shoulder", "Spine2" };
                    }

                    if (body.HeadRegion)
                    {
                        // Head offsets are measured from the donor skull anchor in the donor
                        // frame, scaled evenly by kHead, and rebuilt around our skull anchor.
                        Vector3 fromSkull = aboutItsOwn * (donorBone.position - dSkull);
                        place = oSkull + oFrame * (fromSkull * kHead);
                        item = kHead * srcScale;
                        how = "head";
                    }
                    else
                    {
                        // Above the hips the torso ratio applies, below them the body ratio.
                        Vector3 fromHip = aboutItsOwn * (donorBone.position - dHipMid);
                        // With kBody 1.2 and kTorso 0.9, a donor offset (0.1, 0.4, 0.05) becomes
                        // (0.12, 0.36, 0.06), and (0.1, -0.2, 0) becomes (0.12, -0.24, 0).
                        float kUp = fromHip.y >= 0 ? kTorso : kBody;
                        fromHip = new Vector3(fromHip.x * kBody, fromHip.y * kUp, fromHip.z * kBody);
                        place = oHipMid + oFrame * fromHip;
                        item = kBody * srcScale;
                        how = "body";
                    }

                    facing = frameChange * donorBone.rotation;
                    // The parent is chosen only after the position is known, by height along our
                    // up axis. If none of the candidates exist, the role is reported and skipped.
                    to = NearestByHeight(ours, parents, oUp, place);
                    if (!to)
                    {
                        noBone.Add(roleName + " (rig has no " + string.Join("/", parents) + ")");
                        continue;
                    }
                }
                else if (LimbRoles.TryGetValue(roleName, out LimbRole end))
                {
                    Transform limb = Bone(theirs, end.DonorBone);
                    if (!limb)
                    {
                        noBone.Add(roleName + " (donor has no " + end.DonorBone + ")");
                        continue;
                    }

                    // Our limb bone comes from the drawn side, while the donor limb and tip keep
                    // the entry's own letter. On a mirrored rig this pairs the donor's left limb
                    // with our right one.
                    string drawn = DrawnSide(end.Letter, mirrored);
                    turned = drawn != (end.Letter == "l" ? "Left" : "Right");
                    to = Bone(ours, Mix + drawn + end.RoleBase);
                    if (!to)
                    {
                        noBone.Add(roleName + " (rig has no mixamorig:" + drawn + end.RoleBase + ")");
                        continue;
                    }

                    // Every RoleBase used in LimbRoles has a LimbTips entry. The primary axis runs
                    // from the bone to its tip and falls back to the bone's own up when the tip is
                    // absent.
                    string[] tipNames = LimbTips[end.RoleBase];
                    Transform oTip = Bone(ours, Mix + drawn + tipNames[0]);
                    Transform dTip = Bone(theirs, string.Format(tipNames[1], end.Letter));
                    Vector3 oPrimary = oTip ? oTip.position - to.position : to.up;
                    Vector3 dPrimary = dTip ? dTip.position - limb.position : limb.up;

                    RollAxis(ours, theirs, end, drawn, dPrimary, oUp, oFwd, dUp, dFwd, out Vector3 oSecond, out Vector3 dSecond, out string secondUsed);

                    // Each limb frame looks along this cross product, with the limb as up. A
                    // near-zero cross product means the limb lies along the roll axis, so the
                    // frame would be undefined and the role is skipped.
                    Vector3 oZ = Vector3.Cross(oPrimary, oSecond), dZ = Vector3.Cross(dPrimary, dSecond);
                    if (oZ.sqrMagnitude < 1e-12f || dZ.sqrMagnitude < 1e-12f)
                    {
                        noBone.Add(roleName + " (bone parallel to roll axis)");
                        continue;
                    }

                    Quaternion oFacing = Quaternion.LookRotation(oZ, oPrimary), dFacing = Quaternion.LookRotation(dZ, dPrimary);
                    // limbFrameChange rotates the donor limb frame onto ours. The entry's offset
                    // from the donor limb bone is turned by it and scaled by kBody, so an offset
                    // of 0.1 along the donor limb lands 0.1 × kBody along ours.
                    Quaternion limbFrameChange = oFacing * Quaternion.Inverse(dFacing);

                    place = to.position + limbFrameChange * (donorBone.position - limb.position) * kBody;
                    facing = limbFrameChange * donorBone.rotation;
                    item = kBody * srcScale;
                    how = secondUsed;
                }
                else
                {
                    noRule.Add(roleName);
                    continue;
                }

                // A non-uniform scale here would stamp off-axis shear into the socket.
                Vector3 parentScale = to.lossyScale;
                float parentMax = Mathf.Max(Mathf.Abs(parentScale.x), Mathf.Max(Mathf.Abs(parentScale.y), Mathf.Abs(parentScale.z)));
                float parentMin = Mathf.Min(Mathf.Abs(parentScale.x), Mathf.Min(Mathf.Abs(parentScale.y), Mathf.Abs(parentScale.z)));
                // A zero minimum also fails here, before it could be divided by.
                if (parentMin <= 0 || parentMax / parentMin - 1 > UniformTolerance)
                {
                    noBone.Add(roleName + " (" + to.name + " is scaled non-uniformly, " + parentScale + ")");
                    continue;
                }

                Matrix4x4 world = Matrix4x4.TRS(place, facing, Vector3.one * item);
                // The socket's world pose is expressed in the parent's local space. The matrix
                // columns give the socket's local axes with scale included.
                Matrix4x4 local = to.worldToLocalMatrix * world;

                Vector3 relX = local.GetColumn(0), relY = local.GetColumn(1), relZ = local.GetColumn(2);
                // Reusing an existing socket of the same name means a second build overwrites its
                // pose.
                Transform socket = FindOrCreate(to, SocketPrefix + roleName);
                socket.localPosition = local.GetColumn(3);
                // Rotation is rebuilt from the z and y columns. When the matrix has a negative
                // determinant, as when the parent's world scale is reflected, x is negated so the
                // scale carries the reflection that a rotation cannot.
                socket.localRotation = Quaternion.LookRotation(relZ, relY);
                Vector3 relScale = new Vector3(relX.magnitude, relY.magnitude, relZ.magnitude);
                if (local.determinant < 0)
                    relScale.x = -relScale.x;
                socket.localScale = relScale;

                builtPairs[roleName] = socket;

                // The report gives each socket's position in the model root's space, signed to
                // three decimals, followed by its scale and the rule used.
                Vector3 atLocal = root.InverseTransformPoint(place);
                report.Append("\n  ")
                    .Append(roleName.PadRight(11)).Append(" -> ").Append(to.name.PadRight(26))
                    .Append(turned ? " swapped at (" : " at (")
                    .Append(atLocal.x.ToString("+0.000;-0.000")).Append(", ")
                    .Append(atLocal.y.ToString("+0.000;-0.000")).Append(", ")
                    .Append(atLocal.z.ToString("+0.000;-0.000")).Append(") x")
                    .Append(item.ToString("0.000")).Append(' ').Append(how);
            }

            // Every entry whose name was built is repointed, duplicates included. Unbuilt entries
            // keep the donor's transforms.
            for (int i = 0; i < pairs.Length; i++)
            {
                if (pairs[i].name != null && builtPairs.TryGetValue(pairs[i].name, out Transform built))
                    pairs[i].transform = built;
            }

            // A single summary line lists the counts, the ratios with their measured pairs, the
            // head fallback, the side decision and one socket per report line.
            Say(name, $"sockets: built prefab={name} sockets={builtPairs.Count} "
                + $"noRule={noRule.Count} [{string.Join(" ", noRule)}] "
                + $"noBone={noBone.Count} [{string.Join(", ", noBone)}] "
                + $"donor={donor.Tag} scale={Mathf.Abs(container.localScale.y):0.000} s={kBody:0.000} "
                + $"stature={oStature:0.000}/{dStature:0.000} donorStature={donor.AnkleToShoulder:0.000} "
                + $"kTorso={kTorso:0.000} torso={oTorso:0.000}/{dTorso:0.000} donorTorso={donor.HipJointToShoulder:0.000} "
                + $"kHead={kHead:0.000} head={oHeight:0.000}/{headSize:0.000}{headFix} sides={(mirrored ? "SWAPPED" : "kept")} "
                + $"hipL={Vector3.Dot(Bone(ours, Mix + "LeftUpLeg").position - oMid, oRight):+0.000;-0.000} "
                + $"donorHipL={Vector3.Dot(Bone(theirs, "thigh.l").position - dMid, dRight):+0.000;-0.000}{report}");
        }

        /// <summary>
        /// Returns the first direct child whose name ends in the suffix, or null.
        /// </summary>
        private static Transform FindContainer(Transform root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name.EndsWith(JujutsuItemDisplaySockets.ContainerSuffix, StringComparison.Ordinal))
                    return child;
            }

            return null;
        }

        // Donors are keyed by the model object's name.
        private static JujutsuItemDisplaySockets.DonorSet DonorSetFor(string modelObject)
        {
            // Any other model name returns null, which makes Place skip the prefab.
            if (string.Equals(modelObject, "mdlMerc", StringComparison.Ordinal))
                return Merc;

            if (string.Equals(modelObject, "mdlCommandoDualies", StringComparison.Ordinal))
                return Commando;

            return null;
        }

        /// <summary>
        /// Maps names to transforms under `under`, including it and inactive objects. Anything
        /// inside `skip`, skip itself included, is left out, and for duplicate names the first
        /// transform returned keeps the entry.
        /// </summary>
        private static Dictionary<string, Transform> Bones(Transform under, Transform skip)
        {
            Transform[] found = under.GetComponentsInChildren<Transform>(true);
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>(found.Length, StringComparer.Ordinal);
            for (int i = 0; i < found.Length; i++)
            {
                Transform bone = found[i];
                if (skip && bone.IsChildOf(skip))
                    continue;

                if (!bones.ContainsKey(bone.name))
                    bones.Add(bone.name, bone);
            }

            return bones;
        }

        /// <summary>
        /// Returns null for an absent name, so callers test the result with Unity's implicit bool.
        /// </summary>
        private static Transform Bone(Dictionary<string, Transform> bones, string name)
        {
            return bones.TryGetValue(name, out Transform bone) ? bone : null;
        }

        /// <summary>
        /// Returns the first wanted name, prefixed, that the map lacks, or null when all are there.
        /// </summary>
        private static string FirstMissing(Dictionary<string, Transform> bones, string prefix, string[] wanted)
        {
            for (int i = 0; i < wanted.Length; i++)
            {
                if (!bones.ContainsKey(prefix + wanted[i]))
                    return prefix + wanted[i];
            }

            return null;
        }

        /// <summary>
        /// Returns the first wanted name present, without the prefix, or null when none is.
        /// </summary>
        private static string FirstPresent(Dictionary<string, Transform> bones, string prefix, string[] wanted)
        {
            for (int i = 0; i < wanted.Length; i++)
            {
                if (bones.ContainsKey(prefix + wanted[i]))
                    return wanted[i];
            }

            return null;
        }

        // The body's up runs along the spine; its forward is the root's forward projected off the spine.
        private static bool BodyFrame(Vector3 hips, Vector3 torsoTop, Vector3 rootForward, out Vector3 up, out Vector3 forward, out Vector3 right, out Quaternion frame)
        {
            // Normalizing a zero-length spine gives a zero vector, which the 0.5 test catches. A
            // forward with almost no length means the spine lies along the root's forward. Both
            // cases return false with a default frame. Otherwise right is up × forward, which in
            // Unity's left-handed space points to the body's right, and the frame maps z to
            // forward and y to up.
            up = (torsoTop - hips).normalized;
            forward = Vector3.ProjectOnPlane(rootForward, up);
            if (up.sqrMagnitude < 0.5f || forward.sqrMagnitude < 1e-8f)
            {
                forward = Vector3.forward;
                right = Vector3.right;
                frame = Quaternion.identity;
                return false;
            }

            forward = forward.normalized;
            right = Vector3.Cross(up, forward);
            frame = Quaternion.LookRotation(forward, up);
            return true;
        }

        // The foot must reach forward to its own toe on both rigs.
        private static string FacingCheck(Dictionary<string, Transform> ours, Dictionary<string, Transform> theirs, Vector3 oFwd, Vector3 dFwd)
        {
            Transform oToe = Bone(ours, Mix + "LeftToeBase");
            Transform oFoot = Bone(ours, Mix + "LeftFoot");
            Transform dToe = Bone(theirs, "toe.l");
            Transform dFoot = Bone(theirs, "foot.l");
            // Each rig is tested only when both its toe and foot exist, so a rig without toes
            // passes. A reach of zero or less returns the refusal text, and our rig is checked
            // first.
            if (oToe && oFoot)
            {
                float oReach = Vector3.Dot(oToe.position - oFoot.position, oFwd);
                if (oReach <= 0)
                    return "rig faces backwards toeReach=" + oReach.ToString("+0.000;-0.000") + " entries=donor";
            }

            if (dToe && dFoot)
            {
                float dReach = Vector3.Dot(dToe.position - dFoot.position, dFwd);
                if (dReach <= 0)
                    return "donor faces backwards toeReach=" + dReach.ToString("+0.000;-0.000") + " entries=donor";
            }

            return null;
        }

        /// <summary>
        /// Any letter other than "l" counts as right, and mirroring swaps the result, so "r" with
        /// mirrored set gives "Left".
        /// </summary>
        private static string DrawnSide(string letter, bool mirrored)
        {
            bool left = letter == "l";
            if (mirrored)
                left = !left;

            return left ? "Left" : "Right";
        }

        /// <summary>
        /// Moves the point along `up` until its height equals the reference point's, keeping its
        /// other components. With up (0,1,0), point (0.2, 1.5, 0) and reference (0, 1, 0), it gives
        /// (0.2, 1, 0).
        /// </summary>
        private static Vector3 Slide(Vector3 point, Vector3 hip, Vector3 up) => point - up * Vector3.Dot(point - hip, up);

        // Of the candidate bones, the one whose height along `up` is closest to the position's. Null when none is there.
        private static Transform NearestByHeight(Dictionary<string, Transform> ours, string[] candidates, Vector3 up, Vector3 position)
        {
            float height = Vector3.Dot(position, up);
            Transform best = null;
            float bestGap = 0;

            for (int i = 0; i < candidates.Length; i++)
            {
                Transform bone = Bone(ours, Mix + candidates[i]);
                if (!bone)
                    continue;

                float gap = Mathf.Abs(Vector3.Dot(bone.position, up) - height);
                // The strict comparison lets the earlier candidate in the list win a tie.
                if (best == null || gap < bestGap)
                {
                    best = bone;
                    bestGap = gap;
                }
            }

            return best;
        }

        // The second axis that fixes a limb's roll about its own length.
        private static void RollAxis(Dictionary<string, Transform> ours, Dictionary<string, Transform> theirs, LimbRole limb, string side, Vector3 primaryD, Vector3 upO, Vector3 fwdO, Vector3 upD, Vector3 fwdD, out Vector3 secondO, out Vector3 secondD, out string note)
        {
            // Palm roles use the index-to-pinky knuckle line on both rigs, ours from the drawn
            // side and the donor's from the entry letter. If any of the four bones is missing, the
            // code falls through to a body axis.
            if (PalmRoles.Contains(limb.RoleBase))
            {
                // The line across the knuckles, index to pinky.
                Transform across = Bone(ours, Mix + side + "HandIndex1");
                Transform acrossEnd = Bone(ours, Mix + side + "HandPinky1");
                Transform theirAcross = Bone(theirs, "finger1.1." + limb.Letter);
                Transform theirAcrossEnd = Bone(theirs, "finger4.1." + limb.Letter);
                if (across && acrossEnd && theirAcross && theirAcrossEnd)
                {
                    secondO = across.position - acrossEnd.position;
                    secondD = theirAcross.position - theirAcrossEnd.position;
                    note = "palm";
                    return;
                }
            }

            // Otherwise whichever body axis lies further from the limb.
            Vector3 d = primaryD.normalized;
            // The choice is made once, from the donor limb, and applied to both rigs so their
            // frames correspond. A leg pointing straight down has |d·fwd| near 0 and |d·up| near
            // 1, so forward is used; ties go to up.
            if (Mathf.Abs(Vector3.Dot(d, fwdD)) < Mathf.Abs(Vector3.Dot(d, upD)))
            {
                secondO = fwdO;
                secondD = fwdD;
                note = "fwd";
                return;
            }

            secondO = upO;
            secondD = upD;
            note = "up";
        }

        // The highest point, along `up`, of the readable skinned vertices dominated by the head bone.
        private static float Crown(Transform container, Transform head, Vector3 up)
        {
            float highest = float.MinValue;
            SkinnedMeshRenderer[] meshes = container.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                SkinnedMeshRenderer meshRenderer = meshes[i];
                Mesh mesh = meshRenderer ? meshRenderer.sharedMesh : null;
                // A mesh is skipped when it is not readable, when its bone list lacks our head, or
                // when its weights and vertices differ in count. The head's index in that
                // renderer's bone list is what the weights refer to, and the stored vertices are
                // placed by the renderer's transform.
                if (!mesh || !mesh.isReadable)
                    continue;

                Transform[] bones = meshRenderer.bones;

                int index = -1;
                for (int b = 0; bones != null && b < bones.Length; b++)
                {
                    if (bones[b] == head)
                    {
                        index = b;
                        break;
                    }
                }

                if (index < 0)
                    continue;

                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                if (vertices == null || weights == null || weights.Length != vertices.Length)
                    continue;

                Matrix4x4 toWorld = meshRenderer.transform.localToWorldMatrix;
                for (int v = 0; v < vertices.Length; v++)
                {
                    if (Dominant(weights[v]) != index)
                        continue;

                    float height = Vector3.Dot(toWorld.MultiplyPoint3x4(vertices[v]), up);
                    if (height > highest)
                        highest = height;
                }
            }

            return highest;
        }

        /// <summary>
        /// Returns the index of the largest of the four weights. Strict comparisons keep the
        /// earlier slot on ties, so equal 0.5/0.5 weights give boneIndex0.
        /// </summary>
        private static int Dominant(BoneWeight weight)
        {
            int index = weight.boneIndex0;
            float best = weight.weight0;
            if (weight.weight1 > best)
            {
                best = weight.weight1;
                index = weight.boneIndex1;
            }

            if (weight.weight2 > best)
            {
                best = weight.weight2;
                index = weight.boneIndex2;
            }

            if (weight.weight3 > best)
                index = weight.boneIndex3;

            return index;
        }

        /// <summary>
        /// Only a direct child with that name is reused. A new socket is parented without keeping
        /// its world pose and takes the parent's layer; Place then writes its local pose.
        /// </summary>
        private static Transform FindOrCreate(Transform parent, string name)
        {
            Transform existing = parent.Find(name);
            if (existing)
                return existing;

            GameObject go = new GameObject(name);
            Transform t = go.transform;
            t.SetParent(parent, false);
            t.gameObject.layer = parent.gameObject.layer;
            return t;
        }

        /// <summary>
        /// Logs only the first message for each prefab name; later calls for the same name,
        /// including those from rebuilds, are dropped.
        /// </summary>
        private static void Say(string prefabName, string text)
        {
            if (!reported.Add(prefabName))
                return;

            Plugin.Log.LogInfo(text);
        }
    }
}
