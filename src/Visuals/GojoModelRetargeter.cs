/*
 * Drives a separate bone hierarchy from a Unity Animator's humanoid skeleton. Configure supplies
 * the animator and parallel arrays of target bone names and transforms. Initialize runs at Start
 * and again on each LateUpdate until it succeeds. It maps names to transforms, pairs each known
 * target name with a humanoid source bone, scales and moves this object to match the source, and
 * records each pair's rotation offset. Every LateUpdate then copies source rotations through those
 * offsets and pins the hips position to the source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class GojoModelRetargeter : MonoBehaviour
    {
        [SerializeField] private Animator sourceAnimator;
        /// <summary>
        /// Parallel to targetBones: Initialize reads targetBones at each name's index, so
        /// targetBones must be at least as long. With duplicate names, the later entry wins.
        /// </summary>
        [SerializeField] private string[] targetNames;
        [SerializeField] private Transform[] targetBones;

        private readonly List<BoneLink> links = new List<BoneLink>();
        private BoneLink hipsLink;
        /// <summary>
        /// Set only when at least one link was built, so a failed attempt leaves links and hipsLink
        /// empty and is retried every frame.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// After a successful initialization this has no effect on the links, because Initialize
        /// returns early once initialized is true.
        /// </summary>
        internal void Configure(Animator animator, string[] names, Transform[] bones)
        {
            sourceAnimator = animator;
            targetNames = names;
            targetBones = bones;
        }

        private void Start() => Initialize();

        private void Initialize()
        {
            if (initialized || !sourceAnimator || targetNames == null || targetBones == null)
            {
                return;
            }

            var targets = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
            for (var i = 0; i < targetNames.Length; i++)
            {
                targets[targetNames[i]] = targetBones[i];
            }

            // Only the pelvis is flagged as hips; ScaleAndAlign and LateUpdate rely on that link
            // for placement.
            AddLink(targets, "Bip001 Pelvis", HumanBodyBones.Hips, true);
            AddLink(targets, "Bip001 Spine", HumanBodyBones.Spine);
            AddLink(targets, "Bip001 Spine1", HumanBodyBones.Chest);
            // Falls back to Chest when the animator has no UpperChest, so Spine1 and Spine2 may
            // then follow the same source bone.
            AddLink(targets, "Bip001 Spine2", HumanBodyBones.UpperChest, false, HumanBodyBones.Chest);
            AddLink(targets, "Bip001 Neck", HumanBodyBones.Neck);
            AddLink(targets, "Bip001 Head", HumanBodyBones.Head);
            AddLink(targets, "Bip001 L Clavicle", HumanBodyBones.LeftShoulder);
            AddLink(targets, "Bip001 L UpperArm", HumanBodyBones.LeftUpperArm);
            AddLink(targets, "Bip001 L Forearm", HumanBodyBones.LeftLowerArm);
            AddLink(targets, "Bip001 L Hand", HumanBodyBones.LeftHand);
            AddLink(targets, "Bip001 R Clavicle", HumanBodyBones.RightShoulder);
            AddLink(targets, "Bip001 R UpperArm", HumanBodyBones.RightUpperArm);
            AddLink(targets, "Bip001 R Forearm", HumanBodyBones.RightLowerArm);
            AddLink(targets, "Bip001 R Hand", HumanBodyBones.RightHand);
            AddLink(targets, "Bip001 L Thigh", HumanBodyBones.LeftUpperLeg);
            AddLink(targets, "Bip001 L Calf", HumanBodyBones.LeftLowerLeg);
            AddLink(targets, "Bip001 L Foot", HumanBodyBones.LeftFoot);
            AddLink(targets, "Bip001 L Toe0", HumanBodyBones.LeftToes);
            AddLink(targets, "Bip001 R Thigh", HumanBodyBones.RightUpperLeg);
            AddLink(targets, "Bip001 R Calf", HumanBodyBones.RightLowerLeg);
            AddLink(targets, "Bip001 R Foot", HumanBodyBones.RightFoot);
            AddLink(targets, "Bip001 R Toe0", HumanBodyBones.RightToes);

            AddFingerLinks(targets, "Bip001 L ", true);
            AddFingerLinks(targets, "Bip001 R ", false);
            // The offsets below are captured from the pose as it stands now, so the current
            // relative pose of each pair becomes the one that is kept.
            ScaleAndAlign(targets);

            foreach (var link in links)
            {
                // Because offset = inverse(source) * target, source * offset gives back the
                // target's current rotation. Any later change in the source's rotation is
                // therefore carried over to the target.
                link.RotationOffset = Quaternion.Inverse(link.Source.rotation) * link.Target.rotation;
            }

            initialized = links.Count > 0;
        }

        private void AddFingerLinks(Dictionary<string, Transform> targets, string prefix, bool left)
        {
            // Both arrays follow the order of names: thumb, index, middle, ring, little, each
            // proximal, intermediate, distal. For example, index 5 pairs "Finger12" with
            // IndexDistal.
            HumanBodyBones[] bones = left
                ? new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal, HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal }
                : new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal, HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal };
            var names = new[] { "Finger0", "Finger01", "Finger02", "Finger1", "Finger11", "Finger12", "Finger2", "Finger21", "Finger22", "Finger3", "Finger31", "Finger32", "Finger4", "Finger41", "Finger42" };
            for (var i = 0; i < names.Length; i++)
            {
                AddLink(targets, prefix + names[i], bones[i]);
            }
        }

        private void AddLink(Dictionary<string, Transform> targets, string targetName, HumanBodyBones humanBone, bool isHips = false, HumanBodyBones fallback = HumanBodyBones.LastBone)
        {
            // Target names not present in the rig are skipped silently.
            if (!targets.TryGetValue(targetName, out var target))
            {
                return;
            }

            var source = GetSourceBone(humanBone);
            // LastBone serves as the "no fallback" default.
            if (!source && fallback != HumanBodyBones.LastBone)
            {
                source = GetSourceBone(fallback);
            }

            if (!source)
            {
                return;
            }

            var link = new BoneLink { Source = source, Target = target };
            links.Add(link);
            if (isHips)
            {
                hipsLink = link;
            }
        }

        private Transform GetSourceBone(HumanBodyBones bone)
        {
            try
            {
                // Any exception from the lookup is treated like a missing bone and yields null.
                return sourceAnimator.GetBoneTransform(bone);
            }
            catch
            {
                return null;
            }
        }

        private void ScaleAndAlign(Dictionary<string, Transform> targets)
        {
            if (hipsLink == null)
            {
                return;
            }

            var sourceHead = GetSourceBone(HumanBodyBones.Head);
            var sourceLeftFoot = GetSourceBone(HumanBodyBones.LeftFoot);
            var sourceRightFoot = GetSourceBone(HumanBodyBones.RightFoot);
            targets.TryGetValue("Bip001 Head", out var targetHead);
            targets.TryGetValue("Bip001 L Foot", out var targetLeftFoot);
            targets.TryGetValue("Bip001 R Foot", out var targetRightFoot);

            // Scaling needs all six bones; without them the object is only moved.
            if (sourceHead && sourceLeftFoot && sourceRightFoot && targetHead && targetLeftFoot && targetRightFoot)
            {
                var sourceFootY = (sourceLeftFoot.position.y + sourceRightFoot.position.y) * 0.5f;
                var targetFootY = (targetLeftFoot.position.y + targetRightFoot.position.y) * 0.5f;
                // Height is head Y minus mean foot Y. With source 1.6 and target 2.0, scale is
                // 0.8; with a target of 0.5 the ratio 3.2 clamps to 1.6. Heights of 0.1 or less
                // skip scaling, which avoids dividing by a near-zero value.
                var sourceHeight = Mathf.Abs(sourceHead.position.y - sourceFootY);
                var targetHeight = Mathf.Abs(targetHead.position.y - targetFootY);
                if (sourceHeight > 0.1f && targetHeight > 0.1f)
                {
                    var scale = Mathf.Clamp(sourceHeight / targetHeight, 0.45f, 1.6f);
                    transform.localScale = Vector3.one * scale;
                }
            }

            // Runs after scaling so that the move uses the target hip position as already scaled.
            transform.position += hipsLink.Source.position - hipsLink.Target.position;
        }

        private void LateUpdate()
        {
            if (!initialized)
            {
                Initialize();
                if (!initialized)
                {
                    return;
                }
            }

            // Links apply in the order added: pelvis and spine before the limbs, hands before
            // fingers. Since rotation is set in world space, a child set before its parent would
            // be moved again by the parent's change.
            foreach (var link in links)
            {
                link.Target.rotation = link.Source.rotation * link.RotationOffset;
            }

            if (hipsLink != null)
            {
                // Only the hips take the source position; every other bone keeps its own local
                // offset, so limb lengths stay those of the target rig.
                hipsLink.Target.position = hipsLink.Source.position;
            }
        }

        /// <summary>
        /// A class rather than a struct, so the foreach loop in Initialize can assign
        /// RotationOffset on each element.
        /// </summary>
        private sealed class BoneLink
        {
            internal Transform Source;
            internal Transform Target;
            internal Quaternion RotationOffset;
        }
    }
}
