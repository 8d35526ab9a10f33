/*
 * Retargets clips from a binary animation library onto a character's bones and writes them each
 * frame. Initialize loads the library through a static cache, optionally mirrored, lends missing
 * clips from sukuna.anim, and pairs each BoneMap row with a transform, keeping that bone's bind
 * relative to this object. ApplyPose resolves a clip and time, slerps two neighbouring frames,
 * converts them out of the source basis, applies per-clip bind offsets, may swap the legs for a
 * locomotion clip, and eases every bone from the rotations captured at the last clip change. Hold,
 * HoldClip and LoopClip set fields that TryResolveClip reads ahead of any pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed partial class SukunaMixamoAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// The default library, and the one every other set borrows its missing clips from.
        /// </summary>
        const string AnimationFileName = "sukuna.anim";
        // Character sets; clips they lack are borrowed from sukuna.anim
        // (see BorrowLocomotion).
        internal const string GojoAnimationFileName = "gojo.anim";
        internal const string YujiAnimationFileName = "yuji.anim";
        internal const string TodoAnimationFileName = "todo.anim";
        internal const string TojiAnimationFileName = "toji.anim";
        internal const string YukiAnimationFileName = "yuki.anim";
        /// <summary>
        /// Seconds to blend into a new clip; stretched strikes use 0.03, and transitions touching
        /// an airborne pose use 0.28.
        /// </summary>
        const float TransitionDuration = 0.12f;
        const float StrikeTransitionDuration = 0.03f;
        const float AirborneTransitionDuration = 0.28f;
        /// <summary>
        /// A non-looping clip whose phase drops by more than this between applies counts as
        /// restarted, for example 0.9 to 0.05, and blends in again under the same name.
        /// </summary>
        const float PhaseRewind = 0.10f;
        /// <summary>
        /// Seconds after the last successful apply during which a refused pose keeps the last pose,
        /// and a new blend starts from the driver's own last rotations rather than from the bones.
        /// </summary>
        const float BindGapHold = 0.05f;
        /// <summary>
        /// Clips whose hips stray no more than this from their straight travel line have that sway
        /// applied to the native hips; clips that stray further do not.
        /// </summary>
        const float MaximumFollowedHipsSway = 0.15f;

        // Seconds of the sword slash clip the pose sweeps over.
        internal const float SwordSlashPlayed = 1.2f;
        // Contact time inside that sweep.
        internal const float SwordSlashContact = 0.433f;
        /// <summary>
        /// About 0.361: the fraction of the sweep at which the slash makes contact.
        /// </summary>
        internal const float SwordSlashContactPhase =
            SwordSlashContact / SwordSlashPlayed;
        internal const float CounterContactPhase = 0.7377567f;
        internal const int TodoOverheadSwing = 3;

        /// <summary>
        /// Climb speeds for entering and leaving HoverClimb, as used in the Flight case of
        /// TryResolveClip.
        /// </summary>
        const float HoverClimbEnter = 2f;
        const float HoverClimbLeave = 1f;
        /// <summary>
        /// Prefix for sukuna.anim clips lent to a Gojo set in addition to its own, which the
        /// lower-body layer can fall back to.
        /// </summary>
        const string LowerClipPrefix = "Lower_";

        /// <summary>
        /// A 90° turn about x. ConvertSourceRotation conjugates by the basis in use, and
        /// ConvertSourcePosition applies this default turn as (x, -z, y).
        /// </summary>
        static readonly Quaternion SourceToTargetBasis = Quaternion.AngleAxis(90f, Vector3.right);

        /// <summary>
        /// Pairs each source bone name with the retargeted rig's name; a native rig uses the source
        /// name on both sides. Links keep the row order, which starts at the hips and ends with the
        /// fingers.
        /// </summary>
        static readonly string[,] BoneMap =
        {
            { "mixamorig:Hips", "root.x" },
            { "mixamorig:Spine", "spine_str_cns_01.x" },
            { "mixamorig:Spine1", "spine_str_cns_02.x" },
            { "mixamorig:Spine2", "spine_str_cns_03.x" },
            { "mixamorig:Neck", "neck.x" },
            { "mixamorig:Head", "head.x" },
            { "mixamorig:LeftShoulder", "shoulder.l" },
            { "mixamorig:LeftArm", "arm_stretch.l" },
            { "mixamorig:LeftForeArm", "forearm_stretch.l" },
            { "mixamorig:LeftHand", "hand.l" },
            { "mixamorig:RightShoulder", "shoulder.r" },
            { "mixamorig:RightArm", "arm_stretch.r" },
            { "mixamorig:RightForeArm", "forearm_stretch.r" },
            { "mixamorig:RightHand", "hand.r" },
            { "mixamorig:LeftUpLeg", "thigh_stretch.l" },
            { "mixamorig:LeftLeg", "leg_stretch.l" },
            { "mixamorig:LeftFoot", "foot.l" },
            { "mixamorig:LeftToeBase", "toes_01.l" },
            { "mixamorig:RightUpLeg", "thigh_stretch.r" },
            { "mixamorig:RightLeg", "leg_stretch.r" },
            { "mixamorig:RightFoot", "foot.r" },
            { "mixamorig:RightToeBase", "toes_01.r" },
            { "mixamorig:LeftHandThumb1", "thumb1.l" },
            { "mixamorig:LeftHandThumb2", "c_thumb2.l" },
            { "mixamorig:LeftHandThumb3", "c_thumb3.l" },
            { "mixamorig:LeftHandIndex1", "index1.l" },
            { "mixamorig:LeftHandIndex2", "c_index2.l" },
            { "mixamorig:LeftHandIndex3", "c_index3.l" },
            { "mixamorig:LeftHandMiddle1", "middle1.l" },
            { "mixamorig:LeftHandMiddle2", "c_middle2.l" },
            { "mixamorig:LeftHandMiddle3", "c_middle3.l" },
            { "mixamorig:LeftHandRing1", "ring1.l" },
            { "mixamorig:LeftHandRing2", "c_ring2.l" },
            { "mixamorig:LeftHandRing3", "c_ring3.l" },
            { "mixamorig:LeftHandPinky1", "pinky1.l" },
            { "mixamorig:LeftHandPinky2", "c_pinky2.l" },
            { "mixamorig:LeftHandPinky3", "c_pinky3.l" },
            { "mixamorig:RightHandThumb1", "thumb1.r" },
            { "mixamorig:RightHandThumb2", "c_thumb2.r" },
            { "mixamorig:RightHandThumb3", "c_thumb3.r" },
            { "mixamorig:RightHandIndex1", "index1.r" },
            { "mixamorig:RightHandIndex2", "c_index2.r" },
            { "mixamorig:RightHandIndex3", "c_index3.r" },
            { "mixamorig:RightHandMiddle1", "middle1.r" },
            { "mixamorig:RightHandMiddle2", "c_middle2.r" },
            { "mixamorig:RightHandMiddle3", "c_middle3.r" },
            { "mixamorig:RightHandRing1", "ring1.r" },
            { "mixamorig:RightHandRing2", "c_ring2.r" },
            { "mixamorig:RightHandRing3", "c_ring3.r" },
            { "mixamorig:RightHandPinky1", "pinky1.r" },
            { "mixamorig:RightHandPinky2", "c_pinky2.r" },
            { "mixamorig:RightHandPinky3", "c_pinky3.r" }
        };

        /// <summary>
        /// Clips lent from sukuna.anim when a set lacks them. A Gojo set gets GojoLocomotion in
        /// place of the attack and transition lists.
        /// </summary>
        static readonly string[] BorrowedClips = { "Idle", "Walk", "Run", "RunBackward", "Fall" };
        static readonly string[] BorrowedAttacks = { "FistFight", "SpinKick" };
        static readonly string[] BorrowedTransitions = { "SprintStop", "RunTurnLeft", "RunTurnRight" };
        static readonly string[] GojoLocomotion = { "Idle", "LobbyIdle", "Walk", "Run", "RunBackward", "Fall" };

        /// <summary>
        /// The library this driver loads; UseAnimationFile changes it and re-derives the set flags.
        /// </summary>
        [SerializeField] private string animationFileName = AnimationFileName;

        /// <summary>
        /// One entry per resolved BoneMap row, in row order; every per-bone array below is indexed
        /// the same way.
        /// </summary>
        readonly List<BoneLink> links = new List<BoneLink>();
        AnimationLibrary cachedLibrary;
        // Resolved once from the parents; without one the announced skin is
        // used.
        RoR2.ModelSkinController skinController;
        /// <summary>
        /// Set once the parent search has run, so a missing controller is not searched for again.
        /// </summary>
        bool skinControllerResolved;
        /// <summary>
        /// True when the last ApplyPose redrew the previous pose across a gap rather than drawing a
        /// new one.
        /// </summary>
        internal bool LastPoseHeld { get; private set; }
        bool gojoClipSet;
        bool yujiClipSet;
        bool todoClipSet;
        bool tojiClipSet;
        bool yukiClipSet;
        /// <summary>
        /// True only for sukuna.anim while SukunaDataMirror.Enabled, and the driver then loads the
        /// mirrored copy of that library.
        /// </summary>
        bool mirroredRig;
        internal bool IsGojoClipSet { get { return gojoClipSet; } }
        // Source-to-target basis, overridable per model.
        Quaternion sourceBasis = SourceToTargetBasis;

        /// <summary>
        /// Captured by Configure as parallel arrays; TryGetCapturedBind reads them by name.
        /// </summary>
        [SerializeField]
        string[] bindBoneNames;

        [SerializeField]
        Quaternion[] bindRotations;

        /// <summary>
        /// Per link: the container-relative and local rotations written last frame, and the local
        /// rotations the current blend starts from.
        /// </summary>
        Quaternion[] lastRelativeRotations;
        Quaternion[] lastLocalRotations;
        Quaternion[] transitionRotations;
        /// <summary>
        /// Hips offsets last drawn and at the start of the blend, added to the native hips' bind
        /// position.
        /// </summary>
        Vector3 lastHipsOffset;
        Vector3 transitionHipsOffset;

        // 0 = whole body on the Mixamo clip, 1 = legs owned by a lower clip.
        // Eased so the legs do not pop when the beat's own legs fall away and
        // again when they return.
        float lowerWeight;
        /// <summary>
        /// The locomotion direction that last wanted the layer, kept so a fade-out keeps drawing
        /// the same legs.
        /// </summary>
        GojoCpuPose lowerWeightPose = GojoCpuPose.Walk;
        const float LowerLayerEase = 0.15f;

        /// <summary>
        /// Per-link relatives filled root-outward by EaseLowerRelative during a leg fade: the
        /// beat's own, the walk's and the blended result.
        /// </summary>
        Quaternion[] lowerCastRelatives;
        Quaternion[] lowerWalkRelatives;
        Quaternion[] lowerBlendRelatives;

        /// <summary>
        /// Per-link offsets for the clip named offsetsClipName, taking a converted source rotation
        /// onto the target bind; they are recomputed when the clip name changes.
        /// </summary>
        Quaternion[] rotationOffsets;

        /// <summary>
        /// The same offsets for the lower-layer clip, kept apart so both clips can be drawn in one
        /// frame.
        /// </summary>
        Quaternion[] lowerOffsets;
        string lowerOffsetsClipName;
        Vector3 lowerClipHipsBindPosition;

        string offsetsClipName;
        Vector3 clipHipsBindPosition;
        /// <summary>
        /// The clip being blended into; punches append the combo step, so each hit counts as its
        /// own clip.
        /// </summary>
        string activeClipName;
        /// <summary>
        /// Pose that started the current transition and the one before it; either being airborne
        /// lengthens the blend.
        /// </summary>
        GojoCpuPose enteringPose;
        GojoCpuPose leavingPose;
        float transitionStartedAt;
        /// <summary>
        /// Seconds for the arm blend of the current transition, or -1 to follow the body blend.
        /// </summary>
        float transitionUpperBlend = -1f;
        /// <summary>
        /// Phase from the previous apply, compared against PhaseRewind to spot restarts.
        /// </summary>
        float lastStretchPhase;
        const string IdleVariantClip = "IdleVariant";
        /// <summary>
        /// A roll every nine seconds, taken 45% of the time.
        /// </summary>
        const float IdleVariantInterval = 9f;
        const float IdleVariantChance = 0.45f;
        /// <summary>
        /// Time of the next roll, the end of the current break and the moment it started.
        /// </summary>
        float nextIdleRollAt;
        float idleVariantUntil;
        float idleVariantStartedAt;

        /// <summary>
        /// Break names for the file named by idleVariantsFor.
        /// </summary>
        List<string> idleVariants;
        string idleVariantsFor;

        // The break rolled at a standing window holds for its whole length.
        string currentIdleVariant;

        bool initializationAttempted;
        /// <summary>
        /// True when the offered bones include mixamorig:Hips; bones are then matched by source
        /// name, and the hips are translated.
        /// </summary>
        bool nativeMixamoRig;

        /// <summary>
        /// Native-rig bones looked up once: the arms serve ApplyNativeArmDrop, and the hips'
        /// starting local position anchors every hips offset.
        /// </summary>
        Transform nativeHips;
        Transform nativeLeftArm;
        Transform nativeLeftForearm;
        Transform nativeRightArm;
        Transform nativeRightForearm;
        Vector3 nativeHipsBindLocalPosition;
        /// <summary>
        /// Set only at the end of a successful Initialize; until then, ApplyPose refuses every
        /// pose.
        /// </summary>
        bool ready;
        /// <summary>
        /// Starts far in the past so that the gap checks fail before the first apply.
        /// </summary>
        float lastAppliedAt = -1000f;

        /// <summary>
        /// State of a hold made by Hold; TryResolveClip reads it ahead of any pose while holdsClip
        /// is true.
        /// </summary>
        string heldClipName;
        float heldClipTime;
        float heldClipSpeed;
        float heldClipSway;
        float heldClipSwayRate;
        bool heldClipFrozen;
        bool holdsClip;
        float heldClipStartedAt;
        /// <summary>
        /// Set when a hold repeats a clip already showing; ApplyPose consumes it to start a fresh
        /// blend.
        /// </summary>
        bool heldClipRestarted;
        float heldClipUpperBlend = -1f;

        /// <summary>
        /// Asks the Heal pose for HealOut when the library has that clip.
        /// </summary>
        internal bool HealOutward;

        bool climbing;

        /// <summary>
        /// Keys of log lines already written, so each distinct message appears once per driver.
        /// </summary>
        readonly HashSet<string> reportedPoses = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Link for mixamorig:Hips, used by the Fall heading correction; -1 until Initialize finds
        /// it.
        /// </summary>
        int hipsLinkIndex = -1;
        /// <summary>
        /// False pins native hips at their bind position every frame.
        /// </summary>
        bool followHips = true;

        internal void UseSourceBasis(Quaternion basis)
        {
            // Offsets already cached for the current clip keep the old basis until a different
            // clip name triggers EnsureOffsets.
            sourceBasis = basis;
        }

        internal void UseHipsTranslation(bool follow)
        {
            followHips = follow;
        }

        internal void UseAnimationFile(string fileName)
        {
            // Only the name and the set flags change; the library itself loads on the next
            // Initialize. An empty name is ignored.
            if (!string.IsNullOrEmpty(fileName))
            {
                animationFileName = fileName;
                ResolveClipSet();
            }
        }

        void ResolveClipSet()
        {
            // Matched by exact file name, so at most one flag is true. Any other file, sukuna.anim
            // included, uses the Sukuna tables.
            gojoClipSet = string.Equals(animationFileName, GojoAnimationFileName, StringComparison.Ordinal);
            yujiClipSet = string.Equals(animationFileName, YujiAnimationFileName, StringComparison.Ordinal);
            todoClipSet = string.Equals(animationFileName, TodoAnimationFileName, StringComparison.Ordinal);
            tojiClipSet = string.Equals(animationFileName, TojiAnimationFileName, StringComparison.Ordinal);
            yukiClipSet = string.Equals(animationFileName, YukiAnimationFileName, StringComparison.Ordinal);
            mirroredRig = string.Equals(animationFileName, AnimationFileName, StringComparison.Ordinal)
                          && SukunaDataMirror.Enabled;
        }

        internal bool HoldClip(string clipName, float sampleTime, float sway, float swayRate)
        {
            // Freezes the body on one frame of a clip, swaying it by sway seconds at swayRate
            // cycles per second. A failed call still releases any earlier hold.
            return HoldClip(clipName, sampleTime, sway, swayRate, -1f);
        }

        internal bool HoldClip(string clipName, float sampleTime, float sway, float swayRate, float upperBlendSeconds)
        {
            if (!Hold(clipName, sampleTime, 0f, true, upperBlendSeconds))
            {
                return false;
            }

            // Set after Hold, because Hold zeroes them.
            heldClipSway = sway;
            heldClipSwayRate = swayRate;
            return true;
        }

        internal bool LoopClip(string clipName, float offset, float speed)
        {
            return LoopClip(clipName, offset, speed, -1f);
        }

        internal bool LoopClip(string clipName, float offset, float speed, float upperBlendSeconds)
        {
            // Plays the clip from offset at speed times real time until released; wrapping or
            // clamping follows the clip's Loop flag.
            return Hold(clipName, offset, speed, false, upperBlendSeconds);
        }

        bool Hold(
            string clipName,
            float sampleTime,
            float speed,
            bool frozen,
            float upperBlendSeconds)
        {
            // Must be read before ReleaseClip clears heldClipName. It is true only for an upper
            // blend on a clip already held or being blended, and that clip then restarts its
            // blend.
            bool wasHolding = upperBlendSeconds > 0f && ((holdsClip && heldClipName == clipName)
                              || string.Equals(activeClipName, clipName, StringComparison.Ordinal));
            ReleaseClip();
            if (string.IsNullOrEmpty(clipName))
            {
                return false;
            }

            // A hold can arrive before the first pose, so the library may not be loaded yet.
            EnsureInitialized();
            if (cachedLibrary == null || !cachedLibrary.Clips.ContainsKey(clipName))
            {
                return false;
            }

            heldClipName = clipName;
            heldClipTime = sampleTime;
            heldClipSpeed = speed;
            heldClipSway = 0f;
            heldClipSwayRate = 0f;
            heldClipFrozen = frozen;
            heldClipStartedAt = Time.time;

            // With an upper blend the arms ease in over that many seconds;
            // repeating a hold already in effect restarts its blend.
            heldClipUpperBlend = upperBlendSeconds;
            // The flag is OR-ed in, so it stays set until ApplyPose consumes it, even across
            // further holds.
            heldClipRestarted |= wasHolding;
            holdsClip = true;
            return true;
        }

        internal void ReleaseClip()
        {
            // Releasing does not blend back to the Mixamo pose: the pose
            // machine's own transitions bring it home.
            holdsClip = false;
            // heldClipTime and heldClipRestarted are left as they are; holdsClip alone gates their
            // use.
            heldClipName = null;
            heldClipSway = 0f;
            heldClipSwayRate = 0f;
            heldClipUpperBlend = -1f;
        }

        internal string HeldClip
        {
            get { return holdsClip ? heldClipName : null; }
        }

        /// <summary>
        /// Set by the caller; compared against HoverClimbEnter and HoverClimbLeave while in Flight.
        /// </summary>
        internal float HoverClimbSpeed { get; set; }

        internal void Configure(string[] targetNames, Transform[] targetBones)
        {
            Configure(targetNames, targetBones, null);
        }

        internal void Configure(string[] targetNames, Transform[] targetBones, Quaternion[] restRotations)
        {
            // Set first so that EnsureInitialized cannot rebuild links from all descendants. The
            // bind must be captured before Initialize, whose links read it by name.
            initializationAttempted = true;
            CaptureBindPose(targetNames, targetBones, restRotations);
            Initialize(targetNames, targetBones);
        }

        void CaptureBindPose(string[] targetNames, Transform[] targetBones, Quaternion[] restRotations)
        {
            // Pairs past the shorter array are ignored, and an empty offer keeps any earlier
            // capture.
            int count = Mathf.Min(targetNames != null ? targetNames.Length : 0,
                                  targetBones != null ? targetBones.Length : 0);
            if (count <= 0)
            {
                return;
            }

            bindBoneNames = new string[count];
            bindRotations = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                bindBoneNames[i] = targetNames[i];

                // A supplied rest rotation wins over the bone's current one.
                bool foundRest =
                    restRotations != null && i < restRotations.Length && IsRotation(restRotations[i]);
                // A supplied slot whose squared length is 0.5 or less counts as unset, and the
                // bone's current rotation relative to this object is taken instead.
                bindRotations[i] = foundRest
                    ? restRotations[i]
                    : targetBones[i] ? RelativeRotation(targetBones[i]) : Quaternion.identity;
            }

            ReportCapturedArms(targetNames, targetBones);
        }

        Quaternion RelativeRotation(Transform bone)
        {
            return RelativeRotation(transform, bone);
        }

        /// <summary>
        /// Multiplies local rotations from the bone up to the container: a bone under A under the
        /// container gives A.local * bone.local. When the container is not an ancestor, it falls
        /// back to the difference of world rotations.
        /// </summary>
        internal static Quaternion RelativeRotation(Transform container, Transform bone)
        {
            Quaternion relative = Quaternion.identity;
            for (Transform cursor = bone; cursor; cursor = cursor.parent)
            {
                if (cursor == container)
                {
                    return relative;
                }

                relative = cursor.localRotation * relative;
            }

            return Quaternion.Inverse(container.rotation) * bone.rotation;
        }

        static bool IsRotation(Quaternion rotation)
        {
            // Unit quaternions pass with room for rounding; near-zero ones fail.
            return rotation.x * rotation.x + rotation.y * rotation.y
                   + rotation.z * rotation.z + rotation.w * rotation.w > 0.5f;
        }

        void Initialize(string[] targetNames, Transform[] targetBones)
        {
            // Any exception, including a malformed file thrown from the loader or too few links,
            // is logged and leaves ready false. A missing file returns without setting ready.
            try
            {
                links.Clear();
                ResolveClipSet();
                AnimationLibrary library = LoadAnimationLibrary(animationFileName, mirroredRig);
                if (library == null)
                {
                    return;
                }

                // Borrowing adds clips to the library instance held in the static cache, so every
                // driver using that file sees them. Names already present are skipped, so repeat
                // calls add nothing.
                BorrowLocomotion(library);
                cachedLibrary = library;

                var bonesByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
                int count = Mathf.Min(targetNames != null ? targetNames.Length : 0,
                                      targetBones != null ? targetBones.Length : 0);
                for (int i = 0; i < count; i++)
                {
                    if (targetBones[i])
                    {
                        // A later entry with the same name replaces an earlier one.
                        bonesByName[targetNames[i]] = targetBones[i];
                    }
                }

                nativeMixamoRig = bonesByName.ContainsKey("mixamorig:Hips");
                if (nativeMixamoRig)
                {
                    nativeHips = bonesByName["mixamorig:Hips"];
                    bonesByName.TryGetValue("mixamorig:LeftArm", out nativeLeftArm);
                    bonesByName.TryGetValue("mixamorig:LeftForeArm", out nativeLeftForearm);
                    bonesByName.TryGetValue("mixamorig:RightArm", out nativeRightArm);
                    bonesByName.TryGetValue("mixamorig:RightForeArm", out nativeRightForearm);
                    nativeHipsBindLocalPosition = nativeHips.localPosition;
                }

                for (int row = 0; row < BoneMap.GetLength(0); row++)
                {
                    string sourceName = BoneMap[row, 0];
                    // On a native rig the source name is looked up as is; otherwise the mapped
                    // name is used.
                    string targetName = nativeMixamoRig ? sourceName : BoneMap[row, 1];
                    if (library.BoneIndices.TryGetValue(sourceName, out int sourceIndex)
                        && bonesByName.TryGetValue(targetName, out Transform target) && target)
                    {
                        // A captured bind wins; without one, the bone's current pose relative to
                        // this object becomes its bind.
                        Quaternion bindRelative = TryGetCapturedBind(targetName, out Quaternion captured)
                            ? captured
                            : RelativeRotation(target);
                        if (sourceName == "mixamorig:Hips")
                        {
                            hipsLinkIndex = links.Count;
                        }

                        links.Add(new BoneLink
                        {
                            SourceIndex = sourceIndex,
                            Target = target,
                            IsHips = sourceName == "mixamorig:Hips",
                            IsLower = IsLowerBodyBone(sourceName),
                            TargetBindRelative = bindRelative
                        });
                    }
                }

                // The floor equals the 22 rows before the finger bones, though any 22 resolved
                // rows pass.
                if (links.Count < 22)
                {
                    throw new InvalidDataException($"Only {links.Count} Mixamo-to-Sukuna bones were resolved.");
                }

                lastRelativeRotations = new Quaternion[links.Count];
                lastLocalRotations = new Quaternion[links.Count];
                transitionRotations = new Quaternion[links.Count];
                rotationOffsets = new Quaternion[links.Count];
                lowerOffsets = new Quaternion[links.Count];
                lowerCastRelatives = new Quaternion[links.Count];
                lowerWalkRelatives = new Quaternion[links.Count];
                lowerBlendRelatives = new Quaternion[links.Count];
                lowerOffsetsClipName = null;
                offsetsClipName = null;
                lastHipsOffset = Vector3.zero;
                transitionHipsOffset = Vector3.zero;
                lowerWeight = 0f;

                // Reverse index from transform to link, used to find each link's nearest mapped
                // ancestor.
                var linkByTarget = new Dictionary<Transform, int>();
                for (int index = 0; index < links.Count; index++)
                {
                    if (links[index].Target)
                    {
                        linkByTarget[links[index].Target] = index;
                    }
                }

                for (int index = 0; index < links.Count; index++)
                {
                    links[index].AncestorLink = -1;
                    // Walks up from the parent and skips unmapped transforms; it stays -1 when no
                    // ancestor is a link.
                    for (Transform cursor = links[index].Target ? links[index].Target.parent : null;
                         cursor;
                         cursor = cursor.parent)
                    {
                        if (linkByTarget.TryGetValue(cursor, out int ancestor))
                        {
                            links[index].AncestorLink = ancestor;
                            break;
                        }
                    }
                }

                for (int index = 0; index < links.Count; index++)
                {
                    // The gap hold starts from the bind, and the first blend starts from whatever
                    // the bones show now.
                    lastRelativeRotations[index] = links[index].TargetBindRelative;
                    transitionRotations[index] = links[index].Target
                        ? links[index].Target.localRotation
                        : Quaternion.identity;
                    lastLocalRotations[index] = transitionRotations[index];
                }

                ready = true;
                Plugin.Log.LogInfo($"driver ready: body={name} file={animationFileName} " +
                    $"links={links.Count} " +
                    $"clips={library.Clips.Count} " +
                    "mode=" + (nativeMixamoRig ? "native rig" : "retarget"));
            }
            catch (Exception ex)
            {
                ready = false;
                Plugin.Log.LogError($"driver init failed: ex={ex}");
            }
        }

        void BorrowLocomotion(AnimationLibrary target)
        {
            AnimationLibrary source = LoadAnimationLibrary(AnimationFileName, mirroredRig);
            if (source == null || ReferenceEquals(source, target))
            {
                return;
            }

            // Per target bone, its index in sukuna.anim or -1. When the set is sukuna.anim itself,
            // the loader returns the same cached object and nothing is borrowed.
            int[] map = new int[target.BoneNames.Length];
            int matched = 0;
            for (int index = 0; index < map.Length; index++)
            {
                map[index] = source.BoneIndices.TryGetValue(target.BoneNames[index], out int sourceIndex)
                    ? sourceIndex : -1;
                if (map[index] >= 0)
                {
                    matched++;
                }
            }

            var borrowed = new List<string>();
            // A Gojo set gets the base locomotion under Lower_ names even when it has its own, and
            // again under plain names where it lacks them.
            if (gojoClipSet)
            {
                Borrow(target, source, map, BorrowedClips, LowerClipPrefix, borrowed);
            }

            Borrow(target, source, map, gojoClipSet ? GojoLocomotion : BorrowedClips, string.Empty, borrowed);
            if (!gojoClipSet)
            {
                Borrow(target, source, map, BorrowedAttacks, string.Empty, borrowed);
                Borrow(target, source, map, BorrowedTransitions, string.Empty, borrowed);
            }

            if (borrowed.Count > 0)
            {
                Plugin.Log.LogInfo($"borrowed: set={animationFileName} clips=" + string.Join(", ", borrowed) +
                    $" from=sukuna.anim matched={matched}/{map.Length}");
            }
        }

        static void Borrow(
            AnimationLibrary target,
            AnimationLibrary source,
            int[] map,
            string[] names,
            string prefix,
            List<string> borrowed)
        {
            foreach (string clipName in names)
            {
                string borrowedName = prefix + clipName;
                // Adds prefix plus name for each listed source clip the target lacks; a name
                // already present, whether owned or lent earlier, is kept.
                if (!target.Clips.ContainsKey(borrowedName)
                    && source.Clips.TryGetValue(clipName, out AnimationClipData sourceClip))
                {
                    AnimationClipData copy = Reindex(sourceClip, target, source, map);
                    copy.Name = borrowedName;
                    target.Clips.Add(borrowedName, copy);
                    borrowed.Add(borrowedName);
                }
            }
        }

        static AnimationClipData Reindex(
            AnimationClipData clip,
            AnimationLibrary target,
            AnimationLibrary source,
            int[] map)
        {
            int targetBones = target.BoneNames.Length;
            int sourceBones = source.BoneNames.Length;
            // Copies a clip into the target's bone layout. With target bones [Hips, Spine, Extra]
            // and source bones [Spine, Hips], the map [1, 0, -1] fills row s with source entries
            // s*2+1 and s*2, then Extra's target bind. Hips data is reused as is.
            Quaternion[] sourceBind = clip.BindRotations ?? source.BindRotations;
            var copy = new AnimationClipData
            {
                Name = clip.Name,
                Loop = clip.Loop,
                Duration = clip.Duration,
                SampleCount = clip.SampleCount,
                HipsPositions = clip.HipsPositions,
                BindHipsPosition = clip.BindHipsPosition,
                HipsTravel = clip.HipsTravel,
                HipsSwayFollowed = clip.HipsSwayFollowed,
                BindRotations = new Quaternion[targetBones],
                Rotations = new Quaternion[clip.SampleCount * targetBones]
            };

            for (int bone = 0; bone < targetBones; bone++)
            {
                // Unmatched bones take the target's bind and stay on it in every sample.
                copy.BindRotations[bone] = map[bone] >= 0 ? sourceBind[map[bone]] : target.BindRotations[bone];
            }

            for (int sample = 0; sample < clip.SampleCount; sample++)
            {
                int targetOffset = sample * targetBones;
                int sourceOffset = sample * sourceBones;
                for (int bone = 0; bone < targetBones; bone++)
                {
                    // Row strides differ: the source row uses its own bone count, and the copy
                    // uses the target's, which ApplyPose relies on.
                    copy.Rotations[targetOffset + bone] = map[bone] >= 0
                        ? clip.Rotations[sourceOffset + map[bone]]
                        : copy.BindRotations[bone];
                }
            }

            return copy;
        }

        void EnsureOffsets(AnimationClipData clip)
        {
            // Cached by clip name only; alternating between two clips recomputes on every switch.
            if (string.Equals(offsetsClipName, clip.Name, StringComparison.Ordinal))
            {
                return;
            }

            Quaternion[] sourceBind = clip.BindRotations ?? cachedLibrary.BindRotations;
            for (int index = 0; index < links.Count; index++)
            {
                BoneLink link = links[index];
                // With offset = inverse(converted source bind) * target bind, a frame equal to the
                // clip's bind lands the bone exactly on its captured bind.
                rotationOffsets[index] = Quaternion.Inverse(ConvertSourceRotation(sourceBind[link.SourceIndex]))
                                         * link.TargetBindRelative;
            }

            clipHipsBindPosition = ConvertSourcePosition(clip.BindHipsPosition);
            offsetsClipName = clip.Name;
            ReportOffsets(clip);
        }

        Quaternion[] firstOffsets;
        string firstOffsetsClip;

        void ReportOffsets(AnimationClipData clip)
        {
            // The first clip's offsets become the reference. Each later new clip logs its largest
            // per-bone angle from that reference and the bone it occurs on; a large value means
            // that clip's bind differs from the first clip's.
            if (firstOffsets == null)
            {
                firstOffsets = (Quaternion[])rotationOffsets.Clone();
                firstOffsetsClip = clip.Name;
                return;
            }

            if (!reportedOffsets.Add(clip.Name))
            {
                return;
            }

            float maxDegrees = 0f;
            string worstBone = "none";
            for (int index = 0; index < links.Count && index < firstOffsets.Length; index++)
            {
                float degrees = Quaternion.Angle(firstOffsets[index], rotationOffsets[index]);
                if (degrees > maxDegrees)
                {
                    maxDegrees = degrees;
                    worstBone = links[index].Target ? links[index].Target.name : index.ToString();
                }
            }

            Plugin.Log.LogInfo($"retarget basis: clip={clip.Name} " +
                                        $"vs={firstOffsetsClip} maxDeg={maxDegrees:0.0} " +
                                        $"worstBone={worstBone}");

        }

        readonly HashSet<string> reportedOffsets = new HashSet<string>();

        bool TryResolveLowerClip(GojoCpuPose pose, float phase, out AnimationClipData clip, out float sampleTime)
        {
            clip = null;
            sampleTime = 0f;
            if (cachedLibrary == null)
            {
                return false;
            }

            // A set's own clip wins; the borrowed one sits under the Lower_
            // prefix (see BorrowLocomotion).
            string clipName = pose == GojoCpuPose.Sprint ? "Run"
                    : pose == GojoCpuPose.RunBackward ? "RunBackward"
                    : pose == GojoCpuPose.RunTurnLeft ? "RunTurnLeft"
                    : pose == GojoCpuPose.RunTurnRight ? "RunTurnRight" : "Walk";
            // Picks the leg clip for a locomotion direction, falling back to Run and then Walk,
            // each tried under its own name and then with the Lower_ prefix. Walk and BladeSkate
            // ask for Walk. lowerPhase is a fraction of one cycle: 0.25 of a 0.8 s Run gives 0.2
            // s.
            if (!TryTakeClip(clipName, out clip) && !TryTakeClip("Run", out clip)
                && !TryTakeClip("Walk", out clip))
            {
                return false;
            }

            sampleTime = phase * clip.Duration;
            return true;
        }

        bool TryTakeClip(string name, out AnimationClipData clip)
        {
            return cachedLibrary.Clips.TryGetValue(name, out clip)
                   || cachedLibrary.Clips.TryGetValue(LowerClipPrefix + name, out clip);
        }

        void EnsureLowerOffsets(AnimationClipData clip)
        {
            // Same computation as EnsureOffsets into separate arrays, so the lower clip's offsets
            // live alongside the beat's.
            if (string.Equals(lowerOffsetsClipName, clip.Name, StringComparison.Ordinal))
            {
                return;
            }

            Quaternion[] sourceBind = clip.BindRotations ?? cachedLibrary.BindRotations;
            for (int index = 0; index < links.Count; index++)
            {
                BoneLink link = links[index];
                lowerOffsets[index] = Quaternion.Inverse(ConvertSourceRotation(sourceBind[link.SourceIndex]))
                                      * link.TargetBindRelative;
            }

            lowerClipHipsBindPosition = ConvertSourcePosition(clip.BindHipsPosition);
            lowerOffsetsClipName = clip.Name;
        }

        internal GojoCpuPose LastPose { get; private set; }

        internal float LastPosePhase { get; private set; }

        /// <summary>
        /// Cache key suffix for a mirrored copy, keeping it apart from the unmirrored library that
        /// other sets borrow from.
        /// </summary>
        const string MirroredLibrarySuffix = "#mirrored";

        // A clip whose hips hold a steady yaw (little spread, well off zero)
        // is turned back to face forward.
        const float StaticYawSpreadLimit = 2f;
        /// <summary>
        /// Both are in degrees; see CorrectStaticHipsYaw.
        /// </summary>
        const float StaticYawMinimum = 8f;

        // Caches loaded libraries; failed loads are remembered separately so
        // a missing file costs one probe.
        static readonly Dictionary<string, AnimationLibrary> libraryCache =
            new Dictionary<string, AnimationLibrary>(StringComparer.Ordinal);

        /// <summary>
        /// Files already tried. The name is added before reading, so a missing or malformed file
        /// returns null on every later call without touching the disk again.
        /// </summary>
        static readonly HashSet<string> libraryLoadAttempted =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns a cached library or parses the file. Malformed data throws InvalidDataException,
        /// and a truncated file throws from BinaryReader, both reaching the caller.
        /// </summary>
        static AnimationLibrary LoadAnimationLibrary(string fileName, bool mirrored = false)
        {
            if (mirrored)
            {
                // Own copy keyed apart from the unmirrored load.
                string key = fileName + MirroredLibrarySuffix;
                if (libraryCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                // The mirrored copy is built from the unmirrored library, which is loaded and
                // cached first.
                var source = LoadAnimationLibrary(fileName, false);
                if (source == null)
                {
                    return null;
                }

                var mirrorImage = MirrorLibrary(source);
                libraryCache[key] = mirrorImage;
                Plugin.Log.LogInfo($"handedness fix: reflected clips=" + mirrorImage.Clips.Count +
                                            $" file={fileName} copy=own shared=unmirrored");
                return mirrorImage;
            }

            if (libraryCache.TryGetValue(fileName, out var library))
            {
                return library;
            }

            if (!libraryLoadAttempted.Add(fileName))
            {
                // Already tried and failed this session.
                return null;
            }

            string path = JujutsuAssetPaths.Find("assets", fileName);
            // A missing file is reported once; later calls return null at the attempt check above.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"animation data missing: path={path}");
                return null;
            }

            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // "SKANIM01"
                byte[] expectedMagic = { 83, 75, 65, 78, 73, 77, 48, 49 };
                byte[] magic = reader.ReadBytes(expectedMagic.Length);
                if (magic.Length != expectedMagic.Length)
                {
                    throw new InvalidDataException("Sukuna animation header is incomplete.");
                }

                for (int i = 0; i < expectedMagic.Length; i++)
                {
                    if (magic[i] != expectedMagic[i])
                    {
                        throw new InvalidDataException("Sukuna animation header is invalid.");
                    }
                }

                // Only versions 1 and 2 are read.
                int version = reader.ReadInt32();
                if (version != 1 && version != 2)
                {
                    throw new InvalidDataException($"Unsupported Sukuna animation version {version}.");
                }

                // Every count is bounded before arrays are allocated: 1 to 128 bones, 1 to 64
                // clips and 2 to 4096 samples per clip.
                int boneCount = ReadSafeCount(reader, 1, 128, "bone");
                var lib = new AnimationLibrary
                {
                    BoneNames = new string[boneCount],
                    BindPositions = new Vector3[boneCount],
                    BindRotations = new Quaternion[boneCount]
                };

                for (int i = 0; i < boneCount; i++)
                {
                    string name = reader.ReadString();
                    lib.BoneNames[i] = name;
                    // A repeated bone name makes Add throw, failing the whole load; a repeated
                    // clip name below does the same.
                    lib.BoneIndices.Add(name, i);
                    lib.BindPositions[i] = ReadVector3(reader);
                    lib.BindRotations[i] = ReadQuaternion(reader);
                }

                int clipCount = ReadSafeCount(reader, 1, 64, "clip");
                for (int clipIndex = 0; clipIndex < clipCount; clipIndex++)
                {
                    var clip = new AnimationClipData
                    {
                        Name = reader.ReadString(),
                        Loop = reader.ReadBoolean(),
                        Duration = reader.ReadSingle(),
                        SampleCount = ReadSafeCount(reader, 2, 4096, "sample")
                    };

                    // Durations must be finite, positive and at most 60 s.
                    if (!IsFinite(clip.Duration) || clip.Duration <= 0f || clip.Duration > 60f)
                    {
                        throw new InvalidDataException($"Animation {clip.Name} has an unsafe duration.");
                    }

                    // Version 2 stores a bind per clip. Version 1 clips share the library's bind
                    // and take bone 0's bind position as the hips bind.
                    if (version >= 2)
                    {
                        clip.BindHipsPosition = ReadVector3(reader);
                        clip.BindRotations = new Quaternion[boneCount];
                        for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
                        {
                            clip.BindRotations[boneIndex] = ReadQuaternion(reader);
                        }
                    }
                    else
                    {
                        clip.BindHipsPosition = lib.BindPositions[0];
                        clip.BindRotations = lib.BindRotations;
                    }

                    clip.HipsPositions = new Vector3[clip.SampleCount];
                    // Sample-major layout: sample s, bone b sits at s * boneCount + b. checked
                    // throws on overflow instead of wrapping.
                    clip.Rotations = new Quaternion[checked(clip.SampleCount * boneCount)];
                    for (int sample = 0; sample < clip.SampleCount; sample++)
                    {
                        clip.HipsPositions[sample] = ReadVector3(reader);
                        for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
                        {
                            clip.Rotations[(sample * boneCount) + boneIndex] = ReadQuaternion(reader);
                        }
                    }

                    // Yaw is corrected first, so travel and sway are measured along the corrected
                    // path.
                    CorrectStaticHipsYaw(clip, boneCount);
                    MeasureHipsTravel(clip);
                    lib.Clips.Add(clip.Name, clip);
                }

                // The file must end exactly after the last clip.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("Sukuna animation file has unexpected trailing data.");
                }

                // Only fully parsed libraries are cached.
                libraryCache[fileName] = lib;
                return lib;
            }
        }

        static AnimationLibrary MirrorLibrary(AnimationLibrary source)
        {
            // An independent copy passed through SukunaDataMirror.Mirror. Bone names and indices
            // are kept; every bind and every sampled position and rotation is mirrored.
            var image = new AnimationLibrary
            {
                BoneNames = (string[])source.BoneNames.Clone(),
                BindPositions = new Vector3[source.BindPositions.Length],
                BindRotations = new Quaternion[source.BindRotations.Length]
            };
            for (int index = 0; index < image.BindPositions.Length; index++)
            {
                image.BindPositions[index] = SukunaDataMirror.Mirror(source.BindPositions[index]);
            }
            for (int index = 0; index < image.BindRotations.Length; index++)
            {
                image.BindRotations[index] = SukunaDataMirror.Mirror(source.BindRotations[index]);
            }
            foreach (var entry in source.BoneIndices)
            {
                image.BoneIndices[entry.Key] = entry.Value;
            }
            foreach (var entry in source.Clips)
            {
                image.Clips.Add(entry.Key, MirrorClip(entry.Value));
            }
            return image;
        }

        static AnimationClipData MirrorClip(AnimationClipData source)
        {
            // Travel and the sway flag are carried over rather than remeasured, and null arrays
            // stay null.
            var image = new AnimationClipData
            {
                Name = source.Name,
                Loop = source.Loop,
                Duration = source.Duration,
                SampleCount = source.SampleCount,
                HipsSwayFollowed = source.HipsSwayFollowed,
                BindHipsPosition = SukunaDataMirror.Mirror(source.BindHipsPosition),
                HipsTravel = SukunaDataMirror.Mirror(source.HipsTravel)
            };
            if (source.HipsPositions != null)
            {
                image.HipsPositions = new Vector3[source.HipsPositions.Length];
                for (int index = 0; index < image.HipsPositions.Length; index++)
                {
                    image.HipsPositions[index] = SukunaDataMirror.Mirror(source.HipsPositions[index]);
                }
            }
            if (source.Rotations != null)
            {
                image.Rotations = new Quaternion[source.Rotations.Length];
                for (int index = 0; index < image.Rotations.Length; index++)
                {
                    image.Rotations[index] = SukunaDataMirror.Mirror(source.Rotations[index]);
                }
            }
            if (source.BindRotations != null)
            {
                image.BindRotations = new Quaternion[source.BindRotations.Length];
                for (int index = 0; index < image.BindRotations.Length; index++)
                {
                    image.BindRotations[index] = SukunaDataMirror.Mirror(source.BindRotations[index]);
                }
            }
            return image;
        }

        static void CorrectStaticHipsYaw(AnimationClipData clip, int boneCount)
        {
            // Bone 0's rotation is read as the hips. Clips with too few samples or no bind are
            // left untouched.
            if (boneCount < 1 || clip.SampleCount < 2
                || clip.BindRotations == null || clip.BindRotations.Length < 1)
            {
                return;
            }

            // Heading of the hips relative to the clip's bind.
            Quaternion inverseBind = Quaternion.Inverse(clip.BindRotations[0]);
            float minYaw = float.MaxValue;
            float maxYaw = float.MinValue;
            float sum = 0f;
            for (int sample = 0; sample < clip.SampleCount; sample++)
            {
                // Heading of bone 0 relative to its bind, sample by sample.
                float yaw = HipsHeading(clip.Rotations[sample * boneCount] * inverseBind);
                minYaw = Mathf.Min(minYaw, yaw);
                maxYaw = Mathf.Max(maxYaw, yaw);
                sum += yaw;
            }

            float meanYaw = sum / clip.SampleCount;
            // Only a nearly constant, clearly non-zero heading is removed: samples at 29.5°, 30°
            // and 30.5° (spread 1°, mean 30°) are turned by -30°, while a mean of 5° or a spread
            // over 2° leaves the clip alone.
            if (maxYaw - minYaw > StaticYawSpreadLimit || Mathf.Abs(meanYaw) < StaticYawMinimum)
            {
                return;
            }

            Quaternion removal = Quaternion.AngleAxis(-meanYaw, Vector3.up);
            for (int sample = 0; sample < clip.SampleCount; sample++)
            {
                // The yaw is a rotation about the body's vertical, so the
                // hips path is turned with it.
                clip.HipsPositions[sample] = removal * clip.HipsPositions[sample];
                // Every bone is pre-multiplied by the same turn, so the whole pose rotates
                // together.
                int offset = sample * boneCount;
                for (int bone = 0; bone < boneCount; bone++)
                {
                    clip.Rotations[offset + bone] = removal * clip.Rotations[offset + bone];
                }
            }

            Plugin.Log?.LogInfo($"static hips yaw removed: clip={clip.Name} " +
                $"yaw={meanYaw:0.##}deg spread={maxYaw - minYaw:0.##}deg");
        }

        static float HipsHeading(Quaternion delta)
        {
            // Degrees of the rotated forward about y: a forward turned to +x reads 90, and one
            // turned to -x reads -90.
            Vector3 forward = delta * Vector3.forward;
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        static void MeasureHipsTravel(AnimationClipData clip)
        {
            // Travel is the straight-line change in converted x and y from the first sample to the
            // last; converted z is not counted.
            Vector3 sourceFirst = ConvertSourcePosition(clip.HipsPositions[0]);
            Vector3 sourceLast = ConvertSourcePosition(clip.HipsPositions[clip.SampleCount - 1]);
            clip.HipsTravel = new Vector3(sourceLast.x - sourceFirst.x, sourceLast.y - sourceFirst.y, 0f);

            Vector3 sourceBind = ConvertSourcePosition(clip.BindHipsPosition);
            float maxAmplitude = 0f;
            for (int sample = 0; sample < clip.SampleCount; sample++)
            {
                Vector3 converted = ConvertSourcePosition(clip.HipsPositions[sample]);
                // Sway is each sample's distance from where straight travel would put it at that
                // point in the clip. The largest value decides whether ApplyPose adds sway to the
                // hips.
                Vector3 amplitude = HorizontalHipsSway(clip, converted, sourceBind,
                    (float)sample / (clip.SampleCount - 1));
                maxAmplitude = Mathf.Max(maxAmplitude, amplitude.magnitude);
            }

            clip.HipsSwayFollowed = maxAmplitude <= MaximumFollowedHipsSway;
        }

        static Vector3 HorizontalHipsSway(AnimationClipData clip, Vector3 sampled, Vector3 rest, float progress)
        {
            // Example: bind at the origin, travel (2, 0), progress 0.5 and a sample at (1.1, 0)
            // give a sway of (0.1, 0).
            return new Vector3(
                sampled.x - rest.x - (clip.HipsTravel.x * progress),
                sampled.y - rest.y - (clip.HipsTravel.y * progress),
                0f);
        }

        static int ReadSafeCount(BinaryReader reader, int minimum, int maximum, string label)
        {
            // Counts outside the range stop the load before any allocation is sized by them.
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
            {
                throw new InvalidDataException($"Unsafe Sukuna animation {label} count {value}.");
            }

            return value;
        }

        static Vector3 ReadVector3(BinaryReader reader)
        {
            Vector3 value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (!IsFinite(value.x) || !IsFinite(value.y) || !IsFinite(value.z))
            {
                throw new InvalidDataException("Sukuna animation contains a non-finite vector.");
            }

            return value;
        }

        static Quaternion ReadQuaternion(BinaryReader reader)
        {
            Quaternion value = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (!IsFinite(value.x) || !IsFinite(value.y) || !IsFinite(value.z) || !IsFinite(value.w))
            {
                throw new InvalidDataException("Sukuna animation contains a non-finite rotation.");
            }

            // Finite values are normalized, so slightly off-unit file data still slerps correctly.
            return Quaternion.Normalize(value);
        }

        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal bool ApplyPose(
            GojoCpuPose pose,
            float phase,
            float strength,
            int comboStep,
            float stateDuration,
            float hitPhase,
            GojoCpuPose lowerPose = GojoCpuPose.Idle,
            float lowerPhase = 0f,
            float lowerStrength = 0f)
        {
            LastPose = pose;
            LastPosePhase = phase;
            EnsureInitialized();
            // Draws one frame of a pose, optionally with a locomotion lower layer. It returns
            // false when nothing was drawn, and true when a pose was drawn or the last one was
            // kept across a short gap.
            if (!ready || !TryResolveClip(
                pose, phase, strength, comboStep, stateDuration, hitPhase,
                out var clip, out float sampleTime, out bool stretched))
            {
                // Say once per pose which pose was refused and why.
                if (reportedPoses.Add("refused " + pose))
                {
                    Plugin.Log.LogWarning($"pose refused: pose={pose} body={name} " +
                        $"ready={ready} links={links.Count} " +
                        $"capturedBind={(bindRotations?.Length ?? 0)} " +
                        $"clipResolved=false");
                }

                // A refused pose puts native hips back at their bind position.
                if (nativeMixamoRig && nativeHips)
                {
                    nativeHips.localPosition = nativeHipsBindLocalPosition;
                }

                lastHipsOffset = Vector3.zero;

                // Hold the last drawn pose across a short gap between two
                // answerable poses instead of drawing nothing.
                if (lastRelativeRotations != null && !IsUnanswerable(pose) && Time.time - lastAppliedAt < BindGapHold)
                {
                    // Within 0.05 s of the last apply, and for a pose the library could draw, the
                    // previous rotations are written again rather than leaving the bones unposed.
                    WriteRelativeRotations(lastRelativeRotations);
                    LastPoseHeld = true;
                    return true;
                }

                return false;
            }

            LastPoseHeld = false;

            // One line per transition, never per frame.
            if (reportedPoses.Add($"{pose} {comboStep} {clip.Name}"))
            {
                Plugin.Log.LogInfo($"pose: pose={pose}/{comboStep} clip={clip.Name} " +
                    $"t={sampleTime:0.00}s dur={clip.Duration:0.00}s " +
                    $"body={name} phase={phase:0.00}");
            }

            // Rotation offsets depend on the clip, so they are refreshed before the bone loop.
            SampleIndices(clip, sampleTime, out int left, out int right, out float samplePhase);
            EnsureOffsets(clip);

            AnimationClipData lowerClip = null;
            int lowerLeft = 0, lowerRight = 0;
            float lowerPhaseValue = 0f;
            float legRetarget = 0f;
            float lowerTime = 0f;

            // The lower layer runs only under a locomotion pose with enough
            // strength; otherwise the beat draws whole.
            bool wantsLowerLayer = IsLocomotion(lowerPose) && lowerStrength > 0.08f;
            if (wantsLowerLayer)
            {
                // The direction that last fed the blend stays the drawn one
                // through the fade.
                lowerWeightPose = lowerPose;
            }

            // The weight moves 1/0.15 per second: from 0 it reaches 1 after 0.15 s, about nine
            // frames at 60 fps.
            lowerWeight = Mathf.MoveTowards(
                lowerWeight, wantsLowerLayer ? 1f : 0f,
                Time.deltaTime / LowerLayerEase);

            // The layer is drawn only while some weight remains, the beat itself is not
            // locomotion, does not own its legs, and a leg clip other than the beat's own
            // resolves.
            bool lowerActive = lowerWeight > 0f && !IsLocomotion(pose)
                                                && !OwnsItsLegs(pose)
                                                && TryResolveLowerClip(lowerWeightPose, lowerPhase, out lowerClip, out lowerTime)
                                                && lowerClip != clip;

            // A fade out of the blend still leaves blended legs behind, so the
            // retarget stays on until the weight has really drained to zero.
            bool leaving = lowerActive && lowerWeight < 1f;
            // leaving covers both the fade-in and the fade-out, since the weight is below 1 in
            // both.
            if (lowerActive)
            {
                SampleIndices(lowerClip, lowerTime, out lowerLeft, out lowerRight, out lowerPhaseValue);
                EnsureLowerOffsets(lowerClip);
                legRetarget = 1f;
            }

            if (reportedPoses.Add($"lower {pose} {lowerActive}"))
            {
                Plugin.Log.LogInfo($"lower body: pose={pose} body={name} " +
                    $"layered={lowerActive} lowerPose={lowerPose} " +
                    $"lowerStrength={lowerStrength:0.00} " +
                    $"clip={(lowerClip != null ? lowerClip.Name : "none")}");
            }

            // Each combo step of a punch counts as its own clip, so the swap
            // between steps blends.
            string activeName = pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight
                ? clip.Name + comboStep
                : clip.Name;
            // Looping clips never count as restarted; their phase wraps on its own.
            bool restarted = !clip.Loop && phase < lastStretchPhase - PhaseRewind;
            lastStretchPhase = phase;

            // A new blend starts on a restart, on a repeated hold or on a change of clip name,
            // including a change of punch step.
            bool newTransition = restarted || heldClipRestarted
                                 || !string.Equals(activeClipName, activeName, StringComparison.Ordinal);
            if (newTransition)
            {
                heldClipRestarted = false;

                // Blending from the driver's own last rotations when it drew within the gap
                // ignores anything else that touched the bones in between; after a longer gap, the
                // bones' current rotations are the start.
                bool continuesHold = lastLocalRotations != null
                                     && Time.time - lastAppliedAt <= BindGapHold;
                for (int i = 0; i < links.Count; i++)
                {
                    transitionRotations[i] = continuesHold
                        ? lastLocalRotations[i]
                        : links[i].Target ? links[i].Target.localRotation : Quaternion.identity;
                }

                transitionHipsOffset = continuesHold ? lastHipsOffset : Vector3.zero;

                // The first apply of each new clip, and where its blend
                // starts from.
                if (reportedPoses.Add("seam " + activeName))
                {
                    Plugin.Log.LogInfo($"blend: into={activeName} body={name} " +
                        $"from={(continuesHold ? "driver pose" : "bone")} " +
                        $"sinceApplied={Time.time - lastAppliedAt:0.000}s");
                }

                activeClipName = activeName;
                transitionStartedAt = Time.time;

                // A hold with an upper blend lets the arms lag the body.
                transitionUpperBlend = holdsClip && heldClipUpperBlend > 0f
                                       ? heldClipUpperBlend : -1f;
                // The previous entering pose becomes leaving, so the airborne test sees both sides
                // of this transition.
                leavingPose = enteringPose;
                enteringPose = pose;
            }

            // Stretched strikes snap in quickly; airborne poses ease in
            // slower.
            bool airborne = IsAirborne(pose) || IsAirborne(leavingPose);
            // SmoothStep eases the fraction: 0.03 s into a 0.12 s blend gives a raw 0.25, which
            // eases to about 0.156, while 0.06 s gives 0.5.
            float duration = stretched ? StrikeTransitionDuration
                : airborne ? AirborneTransitionDuration : TransitionDuration;
            float rawBlend = Mathf.Clamp01((Time.time - transitionStartedAt) / duration);
            float blend = Mathf.SmoothStep(0f, 1f, rawBlend);
            // Arms use their own duration only during a hold that asked for one; otherwise they
            // share the body blend.
            float upperBlend = transitionUpperBlend > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - transitionStartedAt) / transitionUpperBlend))
                : blend;
            Quaternion headingCorrection = Quaternion.identity;
            // Only Fall cancels the heading its clip carries, so the body keeps facing its
            // direction of travel.
            if (pose == GojoCpuPose.Fall)
            {
                headingCorrection = MeasureHeadingCorrection(clip, left, right, samplePhase);
            }

            float lowerBlendWeight = 1f;
            for (int index = 0; index < links.Count; index++)
            {
                BoneLink link = links[index];
                bool retargetLeg = lowerActive && link.IsLower;
                AnimationClipData source = retargetLeg ? lowerClip : clip;
                int boneLeft = retargetLeg ? lowerLeft : left;
                int boneRight = retargetLeg ? lowerRight : right;
                float boneSample = retargetLeg ? lowerPhaseValue : samplePhase;
                Quaternion offset = retargetLeg ? lowerOffsets[index] : rotationOffsets[index];
                float retarget = retargetLeg ? legRetarget : lowerBlendWeight;
                // Both clips use the loaded library's bone count as row stride, which is valid
                // because Reindex put borrowed clips into that layout.
                Quaternion authored = ConvertSourceRotation(Quaternion.Slerp(
                    source.Rotations[(boneLeft * cachedLibrary.BoneNames.Length) + link.SourceIndex],
                    source.Rotations[(boneRight * cachedLibrary.BoneNames.Length) + link.SourceIndex],
                    boneSample)) * offset;
                // Read live, so this uses the parent as already written earlier in this loop.
                Quaternion parentRelative = link.Target.parent
                    ? RelativeRotation(link.Target.parent) : Quaternion.identity;
                // During a fade, leg bones mix the beat's legs and the walk's legs instead of
                // cutting between them.
                if (retargetLeg && leaving)
                {
                    authored = EaseLowerRelative(
                        index, link, clip, left, right, samplePhase, authored, parentRelative);
                }

                Quaternion desired = headingCorrection
                                     * Quaternion.Slerp(link.TargetBindRelative, authored, retarget);
                Quaternion parentLocal = Quaternion.Inverse(parentRelative) * desired;
                // Leg bones follow the body blend and all others the upper blend, so held clips
                // can let the arms lag.
                Quaternion nextLocal = Quaternion.Slerp(
                    transitionRotations[index], parentLocal,
                    link.IsLower ? blend : upperBlend);
                link.Target.localRotation = nextLocal;
                // Stored for the gap hold and for the parent frames EaseLowerRelative reads for
                // later links.
                lastRelativeRotations[index] = parentRelative * nextLocal;
                lastLocalRotations[index] = nextLocal;
            }

            lastAppliedAt = Time.time;

            if (blend >= 1f && upperBlend >= 1f && reportedPoses.Add($"arms {pose}"))
            {
                ReportArm(pose, "mixamorig:LeftArm");
                ReportArm(pose, "mixamorig:RightArm");
                ReportArm(pose, "mixamorig:LeftForeArm");
                ReportArm(pose, "mixamorig:RightForeArm");
            }

            // With hips translation off, native hips sit at their bind position and carry no
            // offset into the next blend.
            if (nativeMixamoRig && nativeHips && !followHips)
            {
                nativeHips.localPosition = nativeHipsBindLocalPosition;
                lastHipsOffset = Vector3.zero;
            }
            else if (nativeMixamoRig && nativeHips)
            {
                // While a lower clip owns the legs the hips follow its walk
                // motion; blending the two clips' hips offsets keeps the
                // beat's own translation during the fade.
                Vector3 hipsOffset = lowerActive
                    ? SampleHipsOffset(lowerClip, lowerLeft, lowerRight, lowerPhaseValue, lowerClipHipsBindPosition)
                    : SampleHipsOffset(clip, left, right, samplePhase, clipHipsBindPosition);
                // During a fade the hips slide between the beat's offset and the walk's offset by
                // lowerWeight.
                if (leaving)
                {
                    hipsOffset = Vector3.Lerp(
                        SampleHipsOffset(clip, left, right, samplePhase, clipHipsBindPosition),
                        hipsOffset, lowerWeight);
                }
                // A new clip also eases its hips in from the offset captured when the transition
                // began.
                if (blend < 1f)
                {
                    hipsOffset = Vector3.Lerp(transitionHipsOffset, hipsOffset, blend);
                }

                nativeHips.localPosition = nativeHipsBindLocalPosition + hipsOffset;
                lastHipsOffset = hipsOffset;
            }

            // Applied after all rotations and hips, since it reads the arms' final world
            // positions.
            if (nativeMixamoRig)
            {
                ApplyNativeArmDrop(pose);
            }

            return true;
        }

        static Vector3 SampleHipsOffset(AnimationClipData hipsClip, int hipsLeft, int hipsRight,
            float hipsPhase, Vector3 hipsBind)
        {
            // Forward motion comes from converted z against the bind, plus sideways sway when the
            // clip allows it. Example: sample (0.1, 0.3, 1.05), bind (0, 0, 1), travel (0, 0.6) at
            // progress 0.5 give the offset (0.1, 0, 0.05).
            Vector3 sampled = ConvertSourcePosition(Vector3.Lerp(
                hipsClip.HipsPositions[hipsLeft], hipsClip.HipsPositions[hipsRight], hipsPhase));
            Vector3 offset = Vector3.forward * (sampled.z - hipsBind.z);
            if (hipsClip.HipsSwayFollowed)
            {
                offset += HorizontalHipsSway(hipsClip, sampled, hipsBind,
                    Mathf.Lerp(hipsLeft, hipsRight, hipsPhase) / (hipsClip.SampleCount - 1));
            }
            return offset;
        }

        // While the legs blend, the beat's own legs are interpolated through
        // the layer rather than cut, each bone in the frame its parent was
        // blended in.
        Quaternion EaseLowerRelative(
            int linkIndex, BoneLink link, AnimationClipData castClip,
            int castLeft, int castRight, float castPhase, Quaternion walkRelative,
            Quaternion parentRelative)
        {
            // Recomputes the beat's rotation for this bone in container space, the same value
            // ApplyPose would draw without the layer.
            int bones = cachedLibrary.BoneNames.Length;
            Quaternion castAbsolute = ConvertSourceRotation(Quaternion.Slerp(
                    castClip.Rotations[(castLeft * bones) + link.SourceIndex],
                    castClip.Rotations[(castRight * bones) + link.SourceIndex],
                    castPhase)) * rotationOffsets[linkIndex];

            // Without a leg ancestor, all three frames are the parent as currently drawn.
            Quaternion castParent = parentRelative;
            Quaternion walkParent = parentRelative;
            Quaternion blendParent = parentRelative;

            // The parent bone has eased the same way, so the series builds
            // root-outward.
            int ancestor = link.AncestorLink;
            // The ancestor must come earlier in the list, so its three relatives were already
            // written this frame.
            if (ancestor >= 0 && ancestor < linkIndex && links[ancestor].IsLower)
            {
                // Padding is the rotation from the ancestor's drawn relative to this bone's
                // parent, covering unmapped bones between them. It is reapplied to each of the
                // three stored ancestor frames.
                Quaternion padding = Quaternion.Inverse(lastRelativeRotations[ancestor]) * parentRelative;
                castParent = lowerCastRelatives[ancestor] * padding;
                walkParent = lowerWalkRelatives[ancestor] * padding;
                blendParent = lowerBlendRelatives[ancestor] * padding;
            }

            Quaternion castLocal = Quaternion.Inverse(castParent) * castAbsolute;
            Quaternion walkLocal = Quaternion.Inverse(walkParent) * walkRelative;
            // Each chain is expressed local to its own parent and slerped by lowerWeight, then
            // placed under the blended parent. At weight 0 the beat's legs result; at weight 1,
            // the walk's.
            Quaternion nextRelative = blendParent * Quaternion.Slerp(
                castLocal, walkLocal, lowerWeight);

            lowerCastRelatives[linkIndex] = castAbsolute;
            lowerWalkRelatives[linkIndex] = walkRelative;
            lowerBlendRelatives[linkIndex] = nextRelative;
            return nextRelative;
        }

        void ApplyNativeArmDrop(GojoCpuPose pose)
        {
            // Only Fall drops the arms, by a quarter of the way.
            float amount = pose == GojoCpuPose.Fall ? 0.25f : 0f;
            if (amount <= 0f)
            {
                return;
            }

            // The target direction is the driver's backward axis, not world down.
            Vector3 armDirection = -transform.forward;
            DropArm(nativeLeftArm, nativeLeftForearm, armDirection, amount);
            DropArm(nativeRightArm, nativeRightForearm, armDirection, amount);
        }

        static void DropArm(Transform upperArm, Transform forearm, Vector3 down, float amount)
        {
            if (!upperArm || !forearm)
            {
                return;
            }

            Vector3 current = forearm.position - upperArm.position;
            // Upper arm and forearm on the same spot, less than 0.001 units apart, give no
            // direction to turn.
            if (current.sqrMagnitude < 0.000001f)
            {
                return;
            }

            current.Normalize();
            Vector3 target = Vector3.Slerp(current, down.normalized, Mathf.Clamp01(amount));
            // The smallest rotation that moves the arm segment toward the target is applied to the
            // upper arm in world space, carrying the forearm along.
            Quaternion correction = Quaternion.FromToRotation(current, target);
            upperArm.rotation = correction * upperArm.rotation;
        }

        Quaternion MeasureHeadingCorrection(AnimationClipData clip, int leftSample, int rightSample,
            float samplePhase)
        {
            if (hipsLinkIndex < 0 || hipsLinkIndex >= links.Count)
            {
                return Quaternion.identity;
            }

            BoneLink hips = links[hipsLinkIndex];
            int bones = cachedLibrary.BoneNames.Length;
            // The hips rotation relative to its bind in container space, built exactly as the bone
            // loop builds it.
            Quaternion relative =
                ConvertSourceRotation(Quaternion.Slerp(
                    clip.Rotations[leftSample * bones + hips.SourceIndex],
                    clip.Rotations[rightSample * bones + hips.SourceIndex],
                    samplePhase))
                * rotationOffsets[hipsLinkIndex] * Quaternion.Inverse(hips.TargetBindRelative);

            // Swing-twist around the z axis: the twist is the heading the
            // clip carries, and its inverse cancels it.
            float magnitude = Mathf.Sqrt(relative.z * relative.z + relative.w * relative.w);
            // Swing-twist split about z: a pure 30° turn about z yields itself as twist and is
            // fully undone, while a tilt about x has no z part and leaves heading untouched.
            // Near-zero magnitude, a half-turn swing, gives no correction.
            if (magnitude < 0.0001f)
            {
                return Quaternion.identity;
            }

            // Normalizing the z and w parts gives a unit rotation about z alone.
            Quaternion twist = new Quaternion(0f, 0f, relative.z / magnitude, relative.w / magnitude);
            return Quaternion.Inverse(twist);
        }

        Quaternion ConvertSourceRotation(Quaternion sourceRotation)
        {
            // Conjugation re-expresses a rotation in the target's axes without changing its angle.
            return sourceBasis * sourceRotation * Quaternion.Inverse(sourceBasis);
        }

        /// <summary>
        /// Fixed to the default basis; it does not follow UseSourceBasis.
        /// </summary>
        static Vector3 ConvertSourcePosition(Vector3 sourcePosition)
        {
            // Source (x, y, z) maps to (x, -z, y).
            return new Vector3(sourcePosition.x, -sourcePosition.z, sourcePosition.y);
        }

        /// <summary>
        /// One mapped bone: its row in every clip sample, its target transform and its bind
        /// relative to this object.
        /// </summary>
        sealed class BoneLink
        {
            /// <summary>
            /// Index into the library's bone list, used with the row stride of each sample.
            /// </summary>
            internal int SourceIndex;
            internal Transform Target;
            internal bool IsHips;
            /// <summary>
            /// Set by IsLowerBodyBone; selects the body blend and lets the lower layer replace this
            /// bone.
            /// </summary>
            internal bool IsLower;
            /// <summary>
            /// Bind rotation relative to the driver's object, either captured by Configure or read
            /// at initialization.
            /// </summary>
            internal Quaternion TargetBindRelative;

            // Nearest mapped ancestor, resolved once rather than on every
            // frame of a leg blend.
            internal int AncestorLink = -1;
        }

        /// <summary>
        /// A parsed file, shared through the static cache. Clips can grow when other sets' missing
        /// clips are borrowed into it.
        /// </summary>
        sealed class AnimationLibrary
        {
            internal string[] BoneNames;
            internal Vector3[] BindPositions;
            internal Quaternion[] BindRotations;
            /// <summary>
            /// Name to index in BoneNames; used to match bones between libraries and to BoneMap
            /// rows.
            /// </summary>
            internal readonly Dictionary<string, int> BoneIndices = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, AnimationClipData> Clips = new Dictionary<string, AnimationClipData>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One clip. Rotations hold SampleCount rows of one rotation per library bone, and
        /// HipsPositions holds one source-space position per sample.
        /// </summary>
        sealed class AnimationClipData
        {
            internal string Name;
            internal bool Loop;
            internal float Duration;
            internal int SampleCount;
            internal Vector3[] HipsPositions;
            internal Quaternion[] Rotations;
            /// <summary>
            /// Null only for a mirrored clip whose source had none; the loaders and Reindex always
            /// fill it.
            /// </summary>
            internal Quaternion[] BindRotations;
            internal Vector3 BindHipsPosition;
            /// <summary>
            /// Converted x and y change from the first sample to the last, with z always 0.
            /// </summary>
            internal Vector3 HipsTravel;
            /// <summary>
            /// True when the clip's largest sideways sway is at most MaximumFollowedHipsSway.
            /// </summary>
            internal bool HipsSwayFollowed;
        }
    }
}
