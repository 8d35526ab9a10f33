/*
 * Drives an external character model parented under a survivor body by layering per-frame bone
 * rotations and root offsets on top of captured rest values. Configure caches the body's
 * components, its "Body" and "Weapon" state machines, a dozen named bones plus two toes, and takes
 * over the vanilla footstep sounds. Skill states start timed attack poses through TriggerPunch,
 * TriggerNextPunch, TriggerSpinKick and TriggerDismantle, or end them with ClearAttackPose. Each
 * LateUpdate resets the bones, picks one pose from active states, movement, airborne time and the
 * attack timer, and eases the model root toward the matching local offset. It then offers the pose
 * to the clip driver, poses the CPU skinners when the driver declines, syncs outfit rigs, and
 * plays footsteps from the toes.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Procedural Ver. 5.0 motion for the external model parented to the real survivor body.
    /// The animation loop never moves the body, collider, camera, network transform or VFX.
    /// </summary>
    internal sealed class GojoModelAnimator : MonoBehaviour
    {
        /// <summary>
        /// The component's own transform. The local position, rotation and scale captured in
        /// Configure are the rest values that every LateUpdate offsets from.
        /// </summary>
        private Transform modelRoot;
        /// <summary>
        /// Supplies the axes for the lobby pose, the neutral stance and the breathing sway. It is
        /// the body transform when one exists, otherwise the character model or the parent.
        /// </summary>
        private Transform animationReference;
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputBank;
        private CharacterDirection characterDirection;
        private EntityStateMachine bodyStateMachine;
        private EntityStateMachine weaponStateMachine;
        private GojoFlightController flightController;
        /// <summary>
        /// Rest root transform. Target position, rotation and scale are rebuilt from these each
        /// frame, so offsets never accumulate.
        /// </summary>
        private Vector3 baseLocalPosition;
        private Quaternion baseLocalRotation;
        private Vector3 baseLocalScale;
        private Transform pelvis;
        private Transform spine;
        private Transform chest;
        private Transform head;
        private Transform leftUpperArm;
        private Transform leftForearm;
        private Transform rightUpperArm;
        private Transform rightForearm;
        private Transform leftThigh;
        private Transform leftCalf;
        private Transform rightThigh;
        private Transform rightCalf;
        private Transform leftToe;
        private Transform rightToe;
        private FootstepHandler vanillaFootsteps;
        /// <summary>
        /// Sound event names copied from the vanilla handler. An empty footstepEvent turns
        /// UpdateFootsteps into a no-op.
        /// </summary>
        private string footstepEvent;
        private string sprintFootstepEvent;
        /// <summary>
        /// Per-toe latch. A toe counts as planted until it rises above FootLiftHeight, so one
        /// contact plays one sound.
        /// </summary>
        private bool leftToeDown;
        private bool rightToeDown;
        /// <summary>
        /// Shared by both toes, so two plants closer than MinimumFootstepInterval produce a single
        /// sound.
        /// </summary>
        private float lastFootstepTime;
        private Quaternion pelvisBaseRotation;
        private Quaternion spineBaseRotation;
        private Quaternion chestBaseRotation;
        private Quaternion headBaseRotation;
        private Quaternion leftUpperArmBaseRotation;
        private Quaternion leftForearmBaseRotation;
        private Quaternion rightUpperArmBaseRotation;
        private Quaternion rightForearmBaseRotation;
        private Quaternion leftThighBaseRotation;
        private Quaternion leftCalfBaseRotation;
        private Quaternion rightThighBaseRotation;
        private Quaternion rightCalfBaseRotation;
        /// <summary>
        /// Stays false until CaptureBaseBonePose runs, so ResetBaseBonePose never writes default
        /// rotations over bones whose rest pose was never read.
        /// </summary>
        private bool bonePoseCached;
        private GojoCpuSkinner[] cpuSkinners;
        /// <summary>
        /// Position from the previous frame. Remote bodies derive velocity from it in
        /// ResolveVelocity.
        /// </summary>
        private Vector3 lastObservedPosition;
        private Vector3 observedVelocity;
        private bool hasObservedPosition;
        private GojoOutfitRig[] outfitRigs;
        private SukunaMixamoAnimationDriver sukunaMixamoDriver;
        /// <summary>
        /// Result of the clip driver from the previous frame. Procedural pulses are computed before
        /// the driver runs, so this frame's offsets follow whether the driver owned the rig one
        /// frame earlier.
        /// </summary>
        private bool exactRigDrivenLastFrame;
        /// <summary>
        /// Plant and lift heights above body.footPosition form a hysteresis band. A toe plants at
        /// 0.11 or lower and re-arms only above 0.19. Between the two heights its state is kept.
        /// </summary>
        private const float FootPlantHeight = 0.11f;
        private const float FootLiftHeight = 0.19f;
        private const float MinimumFootstepInterval = 0.12f;
        private const float AirborneLift = 0f;
        private const float AirborneForward = 0f;
        /// <summary>
        /// Hover drift amplitudes and rates in radians per second. The vertical sine repeats about
        /// every 7 s (2π/0.9) and the lateral one about every 10.3 s (2π/0.61), so the two rarely
        /// line up.
        /// </summary>
        private const float HoverVerticalAmplitude = 0.07f;
        private const float HoverVerticalRate = 0.9f;
        private const float HoverLateralAmplitude = 0.05f;
        private const float HoverLateralRate = 0.61f;
        // Yaw applied to the fall pose when the Gojo clip set drives the rig.
        private const float FallYawCorrection = 10f;
        // Keep a cast stance after a fresh slash instead of settling into idle between legal SKG transitions.
        private const float SlashPoseHold = 0.2f;
        /// <summary>
        /// Attack timing state. attackAge counts up in LateUpdate, and an attack is active while it
        /// is below attackDuration.
        /// </summary>
        private CombatAnimation combatAnimation = CombatAnimation.None;
        /// <summary>
        /// Starts far above any duration, so no attack pose plays before the first trigger.
        /// </summary>
        private float attackAge = 100f;
        private float attackDuration = 0.4f;
        private float attackHitPhase = 0.5f;
        private bool attackContainerSway = true;
        /// <summary>
        /// Clamped to 0..9. Picks the container sway case and is passed to the clip driver as the
        /// combo index.
        /// </summary>
        private int attackComboStep;
        /// <summary>
        /// Time until which a resting pose is replaced by the cast stance after a slash.
        /// </summary>
        private float slashPoseHeldUntil;
        /// <summary>
        /// Each combo step is logged once per instance.
        /// </summary>
        private readonly HashSet<int> reportedPunchSteps = new HashSet<int>();
        private readonly HashSet<GojoCpuPose> reportedPoseAnchors = new HashSet<GojoCpuPose>();
        private Transform reportHead;
        private Transform reportPelvis;
        /// <summary>
        /// The alternating hand for TriggerNextPunch. The first call uses the right hand.
        /// </summary>
        private bool nextPunchRight = true;
        private float airborneAge;
        /// <summary>
        /// Coyote window in seconds. It keeps the grounded pose for 0.24 s after leaving the
        /// ground, unless the body rises fast.
        /// </summary>
        private float groundedGraceRemaining;
        /// <summary>
        /// Seconds of continuous backward input while striding, capped at 0.25. movingBackwardNow
        /// turns on at 0.1.
        /// </summary>
        private float backwardIntentAge;
        /// <summary>
        /// Move fraction eased toward the raw value with a frame-rate-independent exponential.
        /// </summary>
        private float smoothedMoveFraction;
        /// <summary>
        /// Stride phase in radians, wrapped at 200π. That is a whole number of 2π cycles, so
        /// sin(phase) and the half-rate sin(phase * 0.5) used for roll both stay continuous at the
        /// wrap.
        /// </summary>
        private float locomotionPhase;
        /// <summary>
        /// Input and sprint flags from the previous frame, used to detect the frame a sprint ends.
        /// </summary>
        private bool wasWalkingLastFrame;
        private bool wasSprintingLastFrame;
        private const float SprintStopDuration = 0.6f;
        /// <summary>
        /// Runs from 0 to 1 over SprintStopDuration after a sprint ends. A value of 1 means no stop
        /// is playing.
        /// </summary>
        private float sprintStopAge = 1f;
        /// <summary>
        /// Smoothed yaw speed in degrees per second. It is positive when the body turns left,
        /// because UpdateLowerBodyLayer negates Unity's clockwise-positive SignedAngle.
        /// </summary>
        private float turnRate;
        /// <summary>
        /// A sprint turn faster than this many degrees per second selects a turning run pose.
        /// </summary>
        private const float TurnLeanRate = 60f;
        private Vector3 previousFacing = Vector3.forward;
        private IGlideCharge glide;
        /// <summary>
        /// Set once the glide lookup has run with a live body. A null result is cached and read as
        /// zero charge.
        /// </summary>
        private bool glideResolved;
        /// <summary>
        /// Glide charge at or above 0.25 counts as gliding. That selects BladeSkate and sprint
        /// footsteps.
        /// </summary>
        private const float GlidePoseCharge = 0.25f;
        private bool UsesGojoMixamoSet => sukunaMixamoDriver && sukunaMixamoDriver.IsGojoClipSet;
        private bool Gliding => GlideCharge >= GlidePoseCharge;
        /// <summary>
        /// Resolves IGlideCharge on first use after the body exists and returns its Charge, or 0
        /// when the body has no such component.
        /// </summary>
        private float GlideCharge
        {
            get
            {
                if (!glideResolved && body)
                {
                    glideResolved = true;
                    glide = body.GetComponent<IGlideCharge>();
                }
                return glide != null ? glide.Charge : 0f;
            }
        }

        /// <summary>
        /// Resolved the same lazy way as the glide source. Hovering is false when no IHoverSource
        /// exists.
        /// </summary>
        private IHoverSource hover;
        private bool hoverResolved;
        private bool Hovering
        {
            get
            {
                if (!hoverResolved && body) { hoverResolved = true; hover = body.GetComponent<IHoverSource>(); }
                return hover != null && hover.IsHovering;
            }
        }
        /// <summary>
        /// Moves between 0 (walk) and 1 (sprint) over 0.2 s. It blends stride cadence and limb
        /// amplitudes.
        /// </summary>
        private float sprintBlend;
        /// <summary>
        /// Lower-body layer passed to the clip driver next to the main pose, so the legs can keep
        /// striding under an upper-body action.
        /// </summary>
        private GojoCpuPose lowerBodyPose = GojoCpuPose.Idle;
        private float lowerBodyStrength;
        private bool movingBackwardNow;
        /// <summary>
        /// Next time an airborne roll line may be logged, giving at most one line per second.
        /// </summary>
        private float nextRollReportAt;
        /// <summary>
        /// Pose chosen this frame. It is stored before ReportAirborneRoll so the log names the
        /// current pose.
        /// </summary>
        private GojoCpuPose cpuPoseReport = GojoCpuPose.Idle;
        /// <summary>
        /// With null bone arrays, Configure searches the hierarchy by name. A later Configure call
        /// with explicit arrays replaces the bones found here.
        /// </summary>
        private void Start()
        {
            Configure(GetComponentInParent<CharacterModel>(), null, null);
        }

        // Locate the driver on either the survivor body or the parented external model.
        internal static GojoModelAnimator Find(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }
            var locator = body.modelLocator;
            var model = locator ? locator.modelTransform : null;
            var animator = model ? model.GetComponentInChildren<GojoModelAnimator>(true) : null;
            return animator ? animator : body.GetComponentInChildren<GojoModelAnimator>(true);
        }

        /// <summary>
        /// Restarts the pose even during an attack, because attackAge is reset. Duration is floored
        /// at 0.1 s (0.05 becomes 0.1), and hitPhase is clamped to 0..1.
        /// </summary>
        internal void TriggerPunch(bool rightHand, float duration, int comboStep = 0, float hitPhase = 0.5f, bool containerSway = true)
        {
            combatAnimation = rightHand ? CombatAnimation.RightPunch : CombatAnimation.LeftPunch;
            attackDuration = Mathf.Max(0.1f, duration);
            attackHitPhase = Mathf.Clamp01(hitPhase);
            attackContainerSway = containerSway;
            attackComboStep = Mathf.Clamp(comboStep, 0, 9);
            attackAge = 0f;
            // HashSet.Add returns false for a step already seen, so each step is logged once per
            // instance.
            if (reportedPunchSteps.Add(attackComboStep))
            {
                Plugin.Log.LogInfo($"melee step: step={attackComboStep} " +
                    $"body={(modelRoot ? modelRoot.name : name)} " +
                    $"dur={attackDuration:0.00}s right={rightHand}");
            }
        }

        /// <summary>
        /// Flips the hand before triggering, so consecutive calls go right, left, right, using the
        /// default combo step 0. Returns the hand used.
        /// </summary>
        internal bool TriggerNextPunch(float duration)
        {
            bool right = nextPunchRight;
            nextPunchRight = !nextPunchRight;
            TriggerPunch(right, duration);
            return right;
        }
        /// <summary>
        /// Keeps attackComboStep and attackContainerSway from the last punch. Those only matter in
        /// the punch branch, and the driver still receives the step.
        /// </summary>
        internal void TriggerDismantle(float duration)
        {
            combatAnimation = CombatAnimation.Dismantle;
            attackDuration = Mathf.Max(0.1f, duration);
            attackHitPhase = 0.5f;
            attackAge = 0f;
        }

        /// <summary>
        /// The default hit phase is 0.48 of the duration. No combo step is set.
        /// </summary>
        internal void TriggerSpinKick(float duration, float hitPhase = 0.48f)
        {
            combatAnimation = CombatAnimation.SpinKick;
            attackDuration = Mathf.Max(0.1f, duration);
            attackHitPhase = Mathf.Clamp01(hitPhase);
            attackAge = 0f;
        }

        /// <summary>
        /// Pushing the age one second past the duration guarantees that the next LateUpdate, after
        /// adding deltaTime, finds no active attack and clears the animation.
        /// </summary>
        internal void ClearAttackPose()
        {
            combatAnimation = CombatAnimation.None;
            attackAge = attackDuration + 1f;
        }
        /// <summary>
        /// Can be called again, and each call recaptures the root rest transform from its current
        /// local values. The bone arrays are paired by index up to the shorter length, null bones
        /// are skipped, and a repeated name keeps the later entry.
        /// </summary>
        internal void Configure(CharacterModel characterModel, string[] boneNames, Transform[] bones)
        {
            modelRoot = transform;
            baseLocalPosition = modelRoot.localPosition;
            baseLocalRotation = modelRoot.localRotation;
            baseLocalScale = modelRoot.localScale;
            cpuSkinners = GetComponentsInChildren<GojoCpuSkinner>(true);
            sukunaMixamoDriver = GetComponent<SukunaMixamoAnimationDriver>();

            // Without a body, LateUpdate uses the lobby pose and skips all state and movement
            // logic.
            body = characterModel ? characterModel.GetComponentInParent<CharacterBody>() : null;
            animationReference = body ? body.transform : characterModel ? characterModel.transform : transform.parent;
            if (body)
            {
                motor = body.GetComponent<CharacterMotor>();
                inputBank = body.GetComponent<InputBankTest>();
                characterDirection = body.GetComponent<CharacterDirection>();
                flightController = body.GetComponent<GojoFlightController>();
                // Either machine may be absent. Every state check below tests the reference before
                // reading its state.
                bodyStateMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
                // Custom custom states are attached under the generic Weapon slot.
                weaponStateMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            }
            // Either array being null falls back to a name search over this object's children.
            if (boneNames == null || bones == null)
            {
                CacheBonesFromHierarchy();
                TakeOverFootsteps();
                return;
            }
            var lookup = new Dictionary<string, Transform>(StringComparer.Ordinal);
            int count = Mathf.Min(boneNames.Length, bones.Length);
            for (int i = 0; i < count; i++)
            {
                if (bones[i]) lookup[boneNames[i]] = bones[i];
            }

            CacheBones(lookup);
            TakeOverFootsteps();
        }

        // The vanilla FootstepHandler's step sounds are moved onto the rig: step events
        // are detected from the rig's own toes while the handler's own event strings
        // are cleared.
        private void TakeOverFootsteps()
        {
            if (!leftToe || !rightToe) return;
            vanillaFootsteps = GetComponentInParent<FootstepHandler>();
            if (!vanillaFootsteps) return;
            footstepEvent = vanillaFootsteps.baseFootstepString;
            sprintFootstepEvent = string.IsNullOrEmpty(vanillaFootsteps.sprintFootstepOverrideString)
                ? footstepEvent : vanillaFootsteps.sprintFootstepOverrideString;
            vanillaFootsteps.baseFootstepString = string.Empty;
            vanillaFootsteps.sprintFootstepOverrideString = string.Empty;
            vanillaFootsteps.baseFootliftString = string.Empty;
            vanillaFootsteps.sprintFootliftOverrideString = string.Empty;
            Plugin.Log.LogInfo($"footsteps: moved to rig body={name} walk={footstepEvent} sprint={sprintFootstepEvent}");
        }

        /// <summary>
        /// Toes are tracked every frame so the latches follow the feet. A sound plays only when
        /// grounded with horizontal speed above 1.5 m/s.
        /// </summary>
        private void UpdateFootsteps()
        {
            if (string.IsNullOrEmpty(footstepEvent) || !body || !motor || !leftToe || !rightToe) return;
            float ground = body.footPosition.y;
            bool grounded = motor.isGrounded;
            float speed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude;
            bool striding = grounded && speed > 1.5f;
            TrackToe(leftToe, ground, striding, ref leftToeDown);
            TrackToe(rightToe, ground, striding, ref rightToeDown);
        }

        /// <summary>
        /// Example: a toe comes down from 0.3 to 0.10 above the feet. It latches down and plays if
        /// striding and at least 0.12 s have passed. It then stays latched until it rises above
        /// 0.19.
        /// </summary>
        private void TrackToe(Transform toe, float ground, bool striding, ref bool down)
        {
            float height = toe.position.y - ground;
            if (down) { if (height > FootLiftHeight) down = false; return; }
            if (height > FootPlantHeight) return;
            down = true;
            if (!striding || Time.time - lastFootstepTime < MinimumFootstepInterval) return;
            lastFootstepTime = Time.time;
            // Sprint or glide uses the sprint event, otherwise the base event. The sound is
            // emitted from the body object.
            Util.PlaySound(body.isSprinting || Gliding ? sprintFootstepEvent : footstepEvent, body.gameObject);
        }

        /// <summary>
        /// A name shared by several transforms maps to the last one returned by
        /// GetComponentsInChildren.
        /// </summary>
        private void CacheBonesFromHierarchy()
        {
            var lookup = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                lookup[transforms[i].name] = transforms[i];
            }

            CacheBones(lookup);
        }

        /// <summary>
        /// Each bone tries several naming conventions in order and takes the first live match. The
        /// base pose is captured right after lookup, so rest rotations come from the model as it
        /// stands now.
        /// </summary>
        private void CacheBones(Dictionary<string, Transform> lookup)
        {
            pelvis = FindBone(lookup, "Bip001 Pelvis", "root.x", "mixamorig:Hips");
            spine = FindBone(lookup, "Bip001 Spine", "spine_str_cns_01.x", "mixamorig:Spine");
            chest = FindBone(lookup, "Bip001 Spine2", "spine_str_cns_03.x", "spine_str_cns_02.x", "mixamorig:Spine2");
            head = FindBone(lookup, "Bip001 Head", "head.x", "mixamorig:Head");
            leftUpperArm = FindBone(lookup, "Bip001 L UpperArm", "arm_stretch.l", "mixamorig:LeftArm");
            leftForearm = FindBone(lookup, "Bip001 L Forearm", "forearm_stretch.l", "mixamorig:LeftForeArm");
            rightUpperArm = FindBone(lookup, "Bip001 R UpperArm", "arm_stretch.r", "mixamorig:RightArm");
            rightForearm = FindBone(lookup, "Bip001 R Forearm", "forearm_stretch.r", "mixamorig:RightForeArm");
            leftThigh = FindBone(lookup, "Bip001 L Thigh", "thigh_stretch.l", "mixamorig:LeftUpLeg");
            leftCalf = FindBone(lookup, "Bip001 L Calf", "leg_stretch.l", "mixamorig:LeftLeg");
            rightThigh = FindBone(lookup, "Bip001 R Thigh", "thigh_stretch.r", "mixamorig:RightUpLeg");
            rightCalf = FindBone(lookup, "Bip001 R Calf", "leg_stretch.r", "mixamorig:RightLeg");
            leftToe = FindBone(lookup, "mixamorig:LeftToeBase", "toes_01.l");
            rightToe = FindBone(lookup, "mixamorig:RightToeBase", "toes_01.r");
            CaptureBaseBonePose();

            // Only the twelve posed bones are counted. The toes serve footsteps and are not part
            // of the tally.
            int found = 0;
            found += pelvis ? 1 : 0;
            found += spine ? 1 : 0;
            found += chest ? 1 : 0;
            found += head ? 1 : 0;
            found += leftUpperArm ? 1 : 0;
            found += leftForearm ? 1 : 0;
            found += rightUpperArm ? 1 : 0;
            found += rightForearm ? 1 : 0;
            found += leftThigh ? 1 : 0;
            found += leftCalf ? 1 : 0;
            found += rightThigh ? 1 : 0;
            found += rightCalf ? 1 : 0;
            Plugin.Log.LogInfo($"fallback rig: bones={found}/12 body={name}");
        }

        /// <summary>
        /// The second test skips transforms that are destroyed but still present in the dictionary.
        /// Returns null when no name matches.
        /// </summary>
        private static Transform FindBone(Dictionary<string, Transform> lookup, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (lookup.TryGetValue(names[i], out Transform value) && value)
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Runs after Unity's animation update, so the rotations set here layer over whatever the
        /// Animator produced this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!modelRoot) return;

            float time = Time.time;
            // Exact bind clips already own the continuous locomotion contact motion.
            // The additive CPU pulses remain as the non-Gojo fallback, but with the exact
            // rig driving they become a jitter source (continuous morph-target weight
            // changes make until-flag tears replay on displaying clients).
            float idleBob = exactRigDrivenLastFrame ? 0f : Mathf.Sin(time * 2.2f) * 0.012f;
            float pitch = 0f;
            float yaw = 0f;
            float roll = 0f;
            float forwardOffset = 0f;
            float hoverLateral = 0f;
            // A ±0.3% scale breath in phase with the bob.
            float scaleScale = 1f + Mathf.Sin(time * 2.2f) * 0.003f;
            // Default pose when nothing below matches: Idle for a body, Lobby without one.
            GojoCpuPose pose = body ? GojoCpuPose.Idle : GojoCpuPose.Lobby;
            float poseTime = time;
            float poseStrength = 1f;
            float hoverClimb = 0f;

            // Order matters. Reset to rest, add the neutral stance, add breathing, then add state
            // or movement pulses. Skipping the reset would compound the rotations every frame.
            ResetBaseBonePose();
            ApplyNeutralStance();
            RotateWorld(chest, ReferenceRight, Mathf.Sin(time * 2.2f) * 1.2f);

            if (!body)
            {
                PoseLobby(time);
                if (!exactRigDrivenLastFrame)
                {
                    idleBob = 0.025f + Mathf.Sin(time * 1.8f) * 0.018f;
                    yaw = Mathf.Sin(time * 0.65f) * 3f;
                    roll = Mathf.Sin(time * 0.9f) * 1.5f;
                }
            }
            else
            {
                Vector3 velocity = ResolveVelocity();
                bool grounded = motor && motor.isGrounded;
                // Landing refreshes the 0.24 s grace. Rising faster than 2 m/s cancels it so a
                // jump switches pose at once. Otherwise it counts down toward zero.
                if (grounded) groundedGraceRemaining = 0.24f;
                else if (velocity.y > 2f) groundedGraceRemaining = 0f;
                else groundedGraceRemaining = Mathf.Max(0f, groundedGraceRemaining - Time.deltaTime);
                // The short sphere cast keeps the grounded pose over small gaps and steps where
                // the motor briefly reports airborne.
                bool useGroundedPose = grounded || groundedGraceRemaining > 0f || IsNearWalkableGround(velocity);
                Vector3 planarVelocity = new Vector3(velocity.x, 0f, velocity.z);
                // Planar speed over move speed, with move speed floored at 1, clamped to 0..1.
                // Example: 3.5 m/s at moveSpeed 7 gives 0.5.
                float rawMoveFraction = Mathf.Clamp01(planarVelocity.magnitude / Mathf.Max(1f, body.moveSpeed));
                // At 60 fps (dt ≈ 0.0167) this gives about 0.154 per frame, reaching the same
                // blend over time at any frame rate.
                float posingBlend = 1f - Mathf.Exp(-10f * Time.deltaTime);
                smoothedMoveFraction = Mathf.Lerp(smoothedMoveFraction, rawMoveFraction, posingBlend);
                float movementFraction = smoothedMoveFraction;
                // Hover counts only while flight is inactive, so the two never drive the pose
                // together. Either one marks the body as floating.
                bool hoverActive = !(flightController && flightController.IsFlightActive) && Hovering;
                bool floating = (flightController && flightController.IsFlightActive) || hoverActive;
                // Backward intent restarts when airborne or nearly still, so a later backward step
                // needs its own 0.1 s of intent.
                if (!useGroundedPose || movementFraction <= 0.08f) backwardIntentAge = 0f;
                UpdateLowerBodyLayer(useGroundedPose, floating, movementFraction);

                if (useGroundedPose) airborneAge = 0f;
                else airborneAge += Time.deltaTime;
                // Branch order sets priority: a posed state, then Purple, Red, Blue and Domain
                // casts, then the Body-slot reverse state, then floating, sprint stop, striding
                // and airborne. A grounded body that is barely moving matches none of them and
                // keeps Idle.
                var posedState = ChoosePosedState();
                if (posedState != null)
                {
                    pose = posedState.Pose;
                    poseTime = posedState.PosePhase;
                    idleBob = posedState.PoseBob;
                    pitch = posedState.PosePitch;
                    // Refreshed every frame the state asks for it, so the hold lasts SlashPoseHold
                    // after the state's last frame.
                    if (posedState.HoldsSlashPose) slashPoseHeldUntil = time + SlashPoseHold;
                }
                // Each custom state owns one distinct source-fit pose while it presents.
                // The states remain fully separate; neither fight script drives cast posing.
                else if (weaponStateMachine &&
                         weaponStateMachine.state is IPurpleCastPose purple && purple.DrivesPose)
                {
                    pose = GojoCpuPose.Purple;
                    poseTime = purple.AnimationPhase;
                    // Pulse swings between 0.54 and 0.90 and scales how far the arms rise.
                    float pulse = 0.72f + Mathf.Sin(time * 2.4f) * 0.18f;
                    idleBob = 0.07f + Mathf.Sin(time * 3f) * 0.04f;
                    pitch = -15f;
                    scaleScale = 1f + Mathf.Sin(time * 7f) * 0.012f;
                    PoseTechniqueHands(pulse);
                    // Opposite-sign twists make the forearms counter-rotate about the body's up
                    // axis.
                    RotateWorld(leftForearm, body.transform.up, Mathf.Sin(time * 3.2f) * 12f);
                    RotateWorld(rightForearm, body.transform.up, -Mathf.Sin(time * 3.2f) * 12f);
                }
                else if (weaponStateMachine &&
                         weaponStateMachine.state is ReversalRedState red)
                {
                    poseTime = red.AnimationPhase;
                    // A floating cast uses the FlightCast pose with hover drift and zeroed angles
                    // in place of the grounded red stance.
                    if (floating)
                    {
                        // Neutralize the source state's generic flight posture.
                        // The travel pose is resolved below only when no exact-bind
                        // cast clip is already owning the whole body this frame.
                        pose = GojoCpuPose.FlightCast;
                        ApplyHoverDrift(time, ref idleBob, ref hoverLateral);
                        pitch = 0f;
                        yaw = 0f;
                        roll = 0f;
                    }
                    else
                    {
                        pose = GojoCpuPose.Red;
                        // The exact bind owns the whole body for this cast.
                        // The CPU pulses stay as the non-Gojo cast fallback.
                        if (!exactRigDrivenLastFrame)
                        {
                            idleBob = 0.045f + Mathf.Sin(time * 5f) * 0.025f;
                            pitch = -10f;
                            yaw = -7f;
                            PoseTechniqueArm(rightUpperArm, rightForearm, 1f);
                            RotateWorld(rightForearm, body.transform.up, Mathf.Sin(time * 5f) * 14f);
                            RotateWorld(chest, body.transform.up, -6f + Mathf.Sin(time * 3f) * 3f);
                        }
                    }
                }
                else if (weaponStateMachine &&
                         weaponStateMachine.state is LapseBlueState blue)
                {
                    // Mirror of the red branch: left arm raised, yaw +7 and the chest turned the
                    // other way.
                    poseTime = blue.AnimationPhase;
                    if (floating)
                    {
                        pose = GojoCpuPose.FlightCast;
                        ApplyHoverDrift(time, ref idleBob, ref hoverLateral);
                        pitch = 0f;
                        yaw = 0f;
                        roll = 0f;
                    }
                    else
                    {
                        pose = GojoCpuPose.Blue;
                        // The exact bind owns the whole body for this cast.
                        // The CPU pulses stay as the non-Gojo cast fallback.
                        if (!exactRigDrivenLastFrame)
                        {
                            idleBob = 0.045f + Mathf.Sin(time * 5f) * 0.025f;
                            pitch = -10f;
                            yaw = 7f;
                            PoseTechniqueArm(leftUpperArm, leftForearm, -1f);
                            RotateWorld(leftForearm, body.transform.up, -Mathf.Sin(time * 5f) * 14f);
                            RotateWorld(chest, body.transform.up, 6f - Mathf.Sin(time * 3f) * 3f);
                        }
                    }
                }
                else if (weaponStateMachine &&
                         weaponStateMachine.state is DomainExpansionState domain)
                {
                    // A gentle yaw sweep and a 1.5% scale throb carry the domain cast when no clip
                    // owns the rig.
                    pose = GojoCpuPose.Domain;
                    poseTime = domain.AnimationPhase;
                    // The exact bind owns the whole body for this cast.
                    // The CPU pulses stay as the non-Gojo cast fallback.
                    if (!exactRigDrivenLastFrame)
                    {
                        idleBob = 0.1f + Mathf.Sin(time * 4f) * 0.035f;
                        pitch = -16f;
                        yaw = Mathf.Sin(time * 2.5f) * 8f;
                        scaleScale = 1f + Mathf.Sin(time * 9f) * 0.015f;
                        PoseDomainHands();
                        RotateWorld(head, body.transform.right, -8f + Mathf.Sin(time * 2f) * 3f);
                        RotateWorld(chest, body.transform.up, Mathf.Sin(time * 2.5f) * 7f);
                    }
                }
                else if (bodyStateMachine &&
                         bodyStateMachine.state is JujutsuReverseState reverse)
                {
                    // Read from the Body machine and checked after every Weapon cast, so a weapon
                    // cast pose wins over the heal.
                    pose = GojoCpuPose.Heal;
                    poseTime = reverse.Pulse;
                    // Tells the clip driver whether the heal is aimed at another target.
                    if (sukunaMixamoDriver)
                        sukunaMixamoDriver.HealOutward = reverse.HasPatient;
                    if (!exactRigDrivenLastFrame)
                    {
                        idleBob = Mathf.Sin(time * 2.5f) * 0.012f;
                        PoseTechniqueHands(0.35f);
                        RotateWorld(head, body.transform.right, -5f + Mathf.Sin(time * 2.2f) * 2f);
                    }
                }
                else if (floating)
                {
                    // hoverClimb reads vertical speed from the motor, else from the rigidbody,
                    // else 0. Flight without hover leaves it at 0.
                    pose = GojoCpuPose.Flight;
                    if (hoverActive)
                        hoverClimb = motor
                            ? motor.velocity.y
                            : body.rigidbody ? body.rigidbody.velocity.y : 0f;
                    // Hover raises the body via our shared root offset from the
                    // standstill posture. Flight has its own root overlay.
                    ApplyHoverDrift(time, ref idleBob, ref hoverLateral);
                    pitch = 0f;
                    yaw = 0f;
                    roll = 0f;
                    if (!exactRigDrivenLastFrame) PoseFlight();
                }
                else if (useGroundedPose && sukunaMixamoDriver && sprintStopAge < 1f)
                {
                    // Plays only with a clip driver while grounded, during the 0.6 s after a
                    // sprint ends. Move input resets the timer, which ends this branch at once.
                    pose = GojoCpuPose.SprintStop;
                    poseTime = sprintStopAge;
                }
                else if (useGroundedPose && movementFraction > 0.08f)
                {
                    // The 0.08 threshold matches the striding test in UpdateLowerBodyLayer, so the
                    // stride phase is advancing whenever this branch runs.
                    bool sprinting = body.isSprinting;
                    float phase = locomotionPhase;
                    if (sukunaMixamoDriver)
                    {
                        // The bind-clip walk/jog/sprint poses own the stride, arm swing and 
                        // facing motion. The procedural leg lift, forward lean and bob from the 
                        // earlier Sukuna route disturbed that contact animation and occasionally 
                        // twisted the Mixamo pelvis while standing. Keep the root translation 
                        // but route every additive pose delta through the profile's exact-rig 
                        // fallback instead.
                        idleBob = 0f;
                        pitch = 0f;
                        yaw = 0f;
                        roll = 0f;
                    }
                    else
                    {
                        // |sin| peaks twice per stride cycle, one bob per step, scaled by how fast
                        // the body moves.
                        idleBob = Mathf.Abs(Mathf.Sin(phase)) * 0.04f * movementFraction;
                        pitch = (sprinting ? 13f : 4f) * movementFraction;
                        roll = Mathf.Sin(phase * 0.5f) * 3f * movementFraction;
                        yaw = Mathf.Sin(phase) * (sprinting ? 6f : 3f) * movementFraction;
                    }
                    // Reference-II routes: Blade Skate input holds the authored 4x/4y pose
                    // for all glide charge (sliding does not bind the Reference-I sprint
                    // commit); sustained forward-sprint input plays the 0x/2x clip;
                    // forward-sprint -> backward input plays the 0xx/2xx single-loop
                    // all-limb run clip, while forward jog and backward jog use 8x/4xx;
                    // sharp turns while sprinting play the turning all-limb clips.
                    bool backward = movingBackwardNow;
                    // Sub-route priority is glide, then a sharp sprint turn, then backward, then
                    // sprint, then walk. Without a clip driver only sprint and walk can be chosen.
                    if (sukunaMixamoDriver && Gliding)
                    {
                        pose = GojoCpuPose.BladeSkate;
                        poseTime = phase;
                        poseStrength = movementFraction;
                        PoseLocomotion(phase, movementFraction, sprintBlend);
                    }
                    else if (sukunaMixamoDriver && sprinting && !backward &&
                             Mathf.Abs(turnRate) > TurnLeanRate)
                    {
                        // Positive turnRate means turning left, hence RunTurnLeft.
                        pose = turnRate > 0f ? GojoCpuPose.RunTurnLeft : GojoCpuPose.RunTurnRight;
                        poseTime = phase;
                        poseStrength = movementFraction;
                        PoseLocomotion(phase, movementFraction, sprintBlend);
                    }
                    else if (sukunaMixamoDriver && backward)
                    {
                        pose = GojoCpuPose.RunBackward;
                        poseTime = phase;
                        poseStrength = movementFraction;
                        // PoseWalking forces the sprint blend to 0, so backward limb swing keeps
                        // walking amplitudes even while sprinting.
                        PoseWalking(phase, movementFraction);
                    }
                    else if (sprinting)
                    {
                        pose = GojoCpuPose.Sprint;
                        poseTime = phase;
                        poseStrength = movementFraction;
                        PoseLocomotion(phase, movementFraction, sprintBlend);
                    }
                    else
                    {
                        pose = GojoCpuPose.Walk;
                        poseTime = phase;
                        poseStrength = movementFraction;
                        PoseLocomotion(phase, movementFraction, sprintBlend);
                    }
                }
                else if (!useGroundedPose)
                {
                    // Reset here too so backward intent cannot carry across a jump.
                    backwardIntentAge = 0f;
                    // Mixamo source Jump_01/Jump Fwd_01/Jump_02 map to Gojo Jump/Jump
                    // Up, Fall_001/Fall_002, fall landing and jump landing respectively.
                    if (sukunaMixamoDriver)
                        pose = GojoCpuPose.Fall;
                    else
                        pose = GojoCpuPose.Jump;
                    // The Gojo clip set loops on absolute time. Other rigs progress through the
                    // first second of air time and then hold.
                    poseTime = UsesGojoMixamoSet ? time : Mathf.Clamp01(airborneAge);
                    // Vertical speed over 8, clamped. Example: falling at 4 m/s gives strength
                    // 0.5.
                    poseStrength = Mathf.Clamp01(Mathf.Abs(velocity.y) / 8f);
                    pitch = 0f;
                    idleBob = 0f;
                    hoverClimb = 0f;
                    if (sukunaMixamoDriver)
                    {
                        // The exact rig clips already face travel; fixed source-bind
                        // yaw would otherwise double-correct Mahoraga's jump/fall.
                        yaw = UsesGojoMixamoSet ? FallYawCorrection : 0f;
                        roll = 0f;
                    }
                    PoseJump(velocity.y);
                }
                // Resting poses become the red cast stance at phase 0 until the hold expires. An
                // active attack below can still override it.
                if (time < slashPoseHeldUntil && IsRestingPose(pose))
                {
                    pose = GojoCpuPose.Red;
                    poseTime = 0f;
                }
            }

            // Example: a 0.4 s attack with age 0.1 has phase 0.25. Once age reaches the duration,
            // the attack counts as done and the animation resets to None.
            attackAge += Time.deltaTime;
            bool attacking = attackAge < attackDuration;
            float attackPhase = attacking ? Mathf.Clamp01(attackAge / attackDuration) : 1f;
            if (attacking)
            {
                // Dismantle reuses the Red pose, advanced by attack phase.
                if (combatAnimation == CombatAnimation.Dismantle)
                {
                    // The current Gojo clip set has no dedicated Dismantle action.
                    // Keep an unmistakable chest-thrust pose instead of a MahoAttack.
                    pose = GojoCpuPose.Red;
                    poseTime = attackPhase;
                    poseStrength = 1f;
                }
                else if (combatAnimation == CombatAnimation.SpinKick)
                {
                    // CommonKick is the current Gojo spin kick's exact 8x pose.
                    pose = GojoCpuPose.SpinKick;
                    poseTime = attackPhase;
                    poseStrength = 1f;
                    // The whole-body spin is added as yaw, 0 to 360 degrees over the attack.
                    if (!exactRigDrivenLastFrame)
                    {
                        // CPU fallback rotates the whole body through one turn.
                        ApplySpinKickPose(attackPhase);
                        yaw += attackPhase * 360f;
                        // The hop peaks at 0.18 at mid-attack without lowering a higher bob chosen
                        // earlier.
                        idleBob = Mathf.Max(idleBob, Mathf.Sin(attackPhase * Mathf.PI) * 0.18f);
                    }
                }
                else
                {
                    // strike is a half-sine: 0 at the start and end, 1 at phase 0.5.
                    float strike = Mathf.Sin(attackPhase * Mathf.PI);
                    bool punchRight = combatAnimation == CombatAnimation.RightPunch;
                    pose = punchRight ? GojoCpuPose.PunchRight : GojoCpuPose.PunchLeft;
                    poseTime = attackPhase;
                    poseStrength = 1f;
                    ApplyPunchPose(punchRight, attackPhase, strike);

                    if (attackContainerSway)
                    {
                        // Vanilla hit frames stay sparse; the Gojo-owned step still plays as motion.
                        switch (attackComboStep)
                        {
                            case 1: // Jab strike, kept readable at the sparse vanilla cadence.
                                pitch -= 10f * strike;
                                yaw += (punchRight ? 1f : -1f) * 16f * strike;
                                forwardOffset = 0.12f * strike;
                                break;
                            case 2: // Long punch: source forward shift/recoil range extended.
                                pitch -= 30f * strike;
                                yaw += (punchRight ? 1f : -1f) * 26f * strike;
                                roll += (punchRight ? -1f : 1f) * 22f * strike;
                                forwardOffset = 0.4f * strike;
                                idleBob = Mathf.Max(idleBob, strike * 0.12f);
                                break;
                            default:
                                pitch -= 16f * strike;
                                yaw += (punchRight ? 1f : -1f) * 20f * strike;
                                forwardOffset = 0.26f * strike;
                                break;
                        }
                    }
                }
            }
            else combatAnimation = CombatAnimation.None;

            // Offsets are in the parent's local space, added to the rest position captured in
            // Configure.
            Vector3 targetPosition = baseLocalPosition + Vector3.up * idleBob + Vector3.forward * forwardOffset + Vector3.right * hoverLateral;
            // Composed after the rest rotation in the fixed order yaw, pitch, negated roll, each
            // about the local axis named in its AngleAxis call.
            Quaternion targetRotation = baseLocalRotation *
                Quaternion.AngleAxis(yaw, Vector3.forward) *
                Quaternion.AngleAxis(pitch, Vector3.right) *
                Quaternion.AngleAxis(-roll, Vector3.up);
            Vector3 targetScale = baseLocalScale * scaleScale;

            // Posing pulses must land in the same frame they are computed. On this client
            // tier, clamped Slerp smoothing smears continuous orientation changes into the
            // visible shake, while these per-frame deltas are nowhere near a
            // teleport-to-until-flag tear. Only the one-shot attack pose keeps the
            // snappier authored curve.
            float poseBlend = (combatAnimation == CombatAnimation.SpinKick) ? 1f
                : 1f - Mathf.Exp(-16f * Time.deltaTime);
            modelRoot.localPosition = Vector3.Lerp(modelRoot.localPosition, targetPosition, poseBlend);
            modelRoot.localRotation = Quaternion.Slerp(modelRoot.localRotation, targetRotation, poseBlend);
            cpuPoseReport = pose;
            ReportAirborneRoll(pitch, yaw, roll);
            modelRoot.localScale = Vector3.Lerp(modelRoot.localScale, targetScale, poseBlend);

            // Written every frame, including 0 when not hovering, so the driver never keeps a
            // stale climb speed.
            if (sukunaMixamoDriver) sukunaMixamoDriver.HoverClimbSpeed = hoverClimb;

            // Every Gojo state pose comes from his own SepClip_Gojo clips; the
            // driveable profile never borrows Mahoraga attack or dormant convenience
            // clips. The driver's exact-bind fallback keeps those exact clips vanilla.
            bool exactRigApplied = false;
            // Gojo clip sets always go to the driver. Other driver rigs are also offered the pose,
            // and ApplyPose returning true means the driver took the rig this frame.
            if (UsesGojoMixamoSet)
                exactRigApplied = sukunaMixamoDriver.ApplyPose(
                    pose, poseTime, poseStrength, attackComboStep,
                    attackDuration, attackHitPhase,
                    lowerBodyPose, locomotionPhase, lowerBodyStrength);
            if (!exactRigApplied && !UsesGojoMixamoSet && sukunaMixamoDriver && sukunaMixamoDriver.HasAttackClip(pose))
            {
                exactRigApplied = sukunaMixamoDriver.ApplyPose(pose, poseTime, poseStrength,
                    attackComboStep, attackDuration, attackHitPhase,
                    lowerBodyPose, locomotionPhase, lowerBodyStrength);
            }
            if (!exactRigApplied && !UsesGojoMixamoSet && sukunaMixamoDriver)
            {
                exactRigApplied = sukunaMixamoDriver.ApplyPose(pose, poseTime, poseStrength,
                    attackComboStep, attackDuration, attackHitPhase,
                    lowerBodyPose, locomotionPhase, lowerBodyStrength);
            }
            // CPU skinners pose only when no driver applied the pose. Each one is posed and then
            // re-skinned in that order.
            if (!exactRigApplied && cpuSkinners != null)
            {
                for (int i = 0; i < cpuSkinners.Length; i++)
                {
                    if (cpuSkinners[i])
                    {
                        cpuSkinners[i].SetPose(pose, poseTime, poseStrength);
                        cpuSkinners[i].UpdateSkin();
                    }
                }
            }
            // A Gojo-only route that still goes exact-rig-only means a bind gap
            // -> the profile's exact fallback. Mahoraga is unaffected.
            bool heldBindGap = exactRigApplied && sukunaMixamoDriver && sukunaMixamoDriver.LastPoseHeld;
            // Logged against the driven pose: pose routing and clip lookup are decided by
            // the animation pass, not by the leftover procedural attack phase record.
            if (combatAnimation != CombatAnimation.None)
            {
                // Route keys go into a static set, so each attack-to-pose pairing is logged once
                // across all instances.
                string routeKey = combatAnimation + "->" + pose;
                if (reportedPoseRoutes.Add(routeKey))
                    Plugin.Log.LogInfo(
                        $"pose route: body={(modelRoot ? modelRoot.name : name)} " +
                        $"attack={combatAnimation} pose={pose} by=" +
                        (heldBindGap ? "held-bind-gap" :
                         exactRigApplied ? "exact-rig" :
                         cpuSkinners != null && cpuSkinners.Length > 0 ? "cpu-skinner" : "none") +
                        $" age={attackAge:0.00}/{attackDuration:0.00}s " +
                        $"step={attackComboStep}");
            }
            // Consumed next frame to decide whether the procedural pulses are added.
            exactRigDrivenLastFrame = exactRigApplied;
            // Logged after the driver runs, so the bone positions reflect the pose that was
            // actually applied.
            ReportPoseAnchor(pose, exactRigApplied);

            // Looked up once. An empty array also counts as resolved, so rigs added later are not
            // found.
            if (outfitRigs == null)
            {
                CharacterModel characterModel = GetComponentInParent<CharacterModel>();
                outfitRigs = characterModel ?
                    characterModel.GetComponentsInChildren<GojoOutfitRig>(true) :
                    Array.Empty<GojoOutfitRig>();
            }
            // Passed to every outfit rig along with the pose, before each rig syncs.
            bool shinjukuFlight = sukunaMixamoDriver && sukunaMixamoDriver.HasShinjukuFlight;
            for (int i = 0; i < outfitRigs.Length; i++)
            {
                if (outfitRigs[i])
                {
                    outfitRigs[i].SetPose(pose, shinjukuFlight);
                    outfitRigs[i].Sync();
                }
            }

            // Runs last, so toe heights come from this frame's final pose.
            UpdateFootsteps();
        }

        // Client-known velocity for remote characters. Prefer a lightly smoothed
        // replicated-authority delta. Older netcode/remote proxies can expose a flat
        // motor value, so use that only when the authoritative delta is unavailable.
        private Vector3 ResolveVelocity()
        {
            if (!body)
            {
                return motor ? motor.velocity : Vector3.zero;
            }

            if (body.hasEffectiveAuthority)
            {
                lastObservedPosition = body.transform.position;
                hasObservedPosition = true;
                return motor ? motor.velocity : Vector3.zero;
            }

            Vector3 current = body.transform.position;
            // The first remote sample or a zero deltaTime has no usable delta, so the motor value
            // stands in for that frame.
            if (!hasObservedPosition || Time.deltaTime <= 0f)
            {
                lastObservedPosition = current;
                hasObservedPosition = true;
                return motor ? motor.velocity : Vector3.zero;
            }

            Vector3 measured = (current - lastObservedPosition) / Time.deltaTime;
            lastObservedPosition = current;

            // Do not smooth out landing/jump transitions by more than a few frames.
            observedVelocity = Vector3.Lerp(
                observedVelocity,
                measured,
                1f - Mathf.Exp(-12f * Time.deltaTime));

            Vector3 resolved = observedVelocity;
            if (motor)
            {
                resolved.y = motor.velocity.y;
            }
            return resolved;
        }

        // Select the active state pose. The Weapon slot's state and the Body slot's
        // state are both checked; the higher priority drives the rig, so the pose is
        // never a mixture of gestures.
        private IPosedState ChoosePosedState()
        {
            IPosedState chosen = null;
            if (weaponStateMachine &&
                weaponStateMachine.state is IPosedState weaponPose && weaponPose.DrivesPose)
            {
                chosen = weaponPose;
            }
            if (bodyStateMachine &&
                bodyStateMachine.state is IPosedState bodyPose && bodyPose.DrivesPose)
            {
                if (chosen == null || bodyPose.PosePriority > chosen.PosePriority)
                    chosen = bodyPose;
            }
            return chosen;
        }

        /// <summary>
        /// Rising faster than 1.25 m/s never counts as near ground. The cast starts 0.42 above the
        /// feet and travels 0.82 down, reaching about 0.4 below them plus the radius. A body radius
        /// of 0.5 gives a 0.16 sphere. Only the world layer is hit, and triggers are ignored.
        /// </summary>
        private bool IsNearWalkableGround(Vector3 velocity)
        {
            if (!body || velocity.y > 1.25f) return false;
            Vector3 origin = body.footPosition + Vector3.up * 0.42f;
            float radius = Mathf.Clamp(body.radius * 0.32f, 0.12f, 0.34f);
            return Physics.SphereCast(origin, radius, Vector3.down, out RaycastHit _, 0.82f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// A missing bone stores identity, which ResetBaseBonePose never applies because
        /// SetLocalRotation skips null targets.
        /// </summary>
        private void CaptureBaseBonePose()
        {
            pelvisBaseRotation = GetLocalRotation(pelvis);
            spineBaseRotation = GetLocalRotation(spine);
            chestBaseRotation = GetLocalRotation(chest);
            headBaseRotation = GetLocalRotation(head);
            leftUpperArmBaseRotation = GetLocalRotation(leftUpperArm);
            leftForearmBaseRotation = GetLocalRotation(leftForearm);
            rightUpperArmBaseRotation = GetLocalRotation(rightUpperArm);
            rightForearmBaseRotation = GetLocalRotation(rightForearm);
            leftThighBaseRotation = GetLocalRotation(leftThigh);
            leftCalfBaseRotation = GetLocalRotation(leftCalf);
            rightThighBaseRotation = GetLocalRotation(rightThigh);
            rightCalfBaseRotation = GetLocalRotation(rightCalf);
            bonePoseCached = true;
        }

        // Advances the stride phase, backward-intent, sprint-stop and turn-rate trackers
        // and picks the lower-body layer handed to the clip driver.
        private void UpdateLowerBodyLayer(bool grounded, bool flying, float moveFraction)
        {
            bool sprinting = body && (body.isSprinting || Gliding);
            // Moves by dt/0.2 per frame, taking 0.2 s to go fully between walk and sprint.
            sprintBlend = Mathf.MoveTowards(sprintBlend, sprinting ? 1f : 0f, Time.deltaTime / 0.2f);
            bool striding = grounded && !flying && moveFraction > 0.08f;
            if (striding)
            {
                // Cadence in radians per second. A full-speed walk uses 8.5 and a full sprint 14,
                // about 2.2 stride cycles per second.
                float cadence = Mathf.Lerp(
                    Mathf.Lerp(5.5f, 8.5f, moveFraction),
                    Mathf.Lerp(10f, 14f, moveFraction),
                    sprintBlend);
                locomotionPhase = Mathf.Repeat(locomotionPhase + Time.deltaTime * cadence, 628.31854f);
                // Uses move input when available, otherwise the motor's velocity, both flattened
                // onto the horizontal plane.
                Vector3 intent = inputBank
                    ? Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up)
                    : Vector3.ProjectOnPlane(body ? (body.characterMotor ? body.characterMotor.velocity : Vector3.zero) : Vector3.zero, Vector3.up);
                Vector3 facing = characterDirection
                    ? Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up)
                    : body ? Vector3.ProjectOnPlane(body.transform.forward, Vector3.up) : Vector3.forward;
                // A dot product below -0.72 means the intent is more than about 136 degrees away
                // from facing. Near-zero vectors never count.
                bool backwardIntent = intent.sqrMagnitude > 0.01f && facing.sqrMagnitude > 0.01f &&
                    Vector3.Dot(intent.normalized, facing.normalized) < -0.72f;
                backwardIntentAge = backwardIntent ? Mathf.Min(0.25f, backwardIntentAge + Time.deltaTime) : 0f;
            }
            // Only updated while striding, but the reset in LateUpdate clears the age whenever the
            // body is airborne or nearly still.
            movingBackwardNow = backwardIntentAge >= 0.1f;

            bool hasMoveInput = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
            // A stop starts on the first grounded frame without input after a frame that had input
            // while sprinting. Input wins over that, forcing the timer back to 1.
            if (grounded && !hasMoveInput && wasWalkingLastFrame && wasSprintingLastFrame)
                sprintStopAge = 0f;
            if (hasMoveInput)
                sprintStopAge = 1f;
            // Advances every frame, so a stop reaches 1 and ends after 0.6 s.
            sprintStopAge = Mathf.Min(1f, sprintStopAge + Time.deltaTime / SprintStopDuration);
            wasWalkingLastFrame = hasMoveInput;
            wasSprintingLastFrame = hasMoveInput && sprinting;

            // Reads the body transform's facing, not CharacterDirection. Lerping by 12 dt smooths
            // out single-frame spikes.
            Vector3 forward = body ? Vector3.ProjectOnPlane(body.transform.forward, Vector3.up) : Vector3.forward;
            if (forward.sqrMagnitude > 0.0001f && Time.deltaTime > 0f)
            {
                forward.Normalize();
                float turned = Vector3.SignedAngle(previousFacing, forward, Vector3.up);
                turnRate = Mathf.Lerp(turnRate, -turned / Time.deltaTime, Mathf.Clamp01(Time.deltaTime * 12f));
                previousFacing = forward;
            }

            // The lower layer is Idle at zero strength unless striding. Backward needs a clip
            // driver.
            lowerBodyStrength = striding ? moveFraction : 0f;
            lowerBodyPose = !striding ? GojoCpuPose.Idle
                : sukunaMixamoDriver && movingBackwardNow ? GojoCpuPose.RunBackward
                : sprinting ? GojoCpuPose.Sprint
                : GojoCpuPose.Walk;
        }

        /// <summary>
        /// Restores every cached bone to its captured local rotation, undoing last frame's additive
        /// rotations.
        /// </summary>
        private void ResetBaseBonePose()
        {
            if (!bonePoseCached) return;
            SetLocalRotation(pelvis, pelvisBaseRotation);
            SetLocalRotation(spine, spineBaseRotation);
            SetLocalRotation(chest, chestBaseRotation);
            SetLocalRotation(head, headBaseRotation);
            SetLocalRotation(leftUpperArm, leftUpperArmBaseRotation);
            SetLocalRotation(leftForearm, leftForearmBaseRotation);
            SetLocalRotation(rightUpperArm, rightUpperArmBaseRotation);
            SetLocalRotation(rightForearm, rightForearmBaseRotation);
            SetLocalRotation(leftThigh, leftThighBaseRotation);
            SetLocalRotation(leftCalf, leftCalfBaseRotation);
            SetLocalRotation(rightThigh, rightThighBaseRotation);
            SetLocalRotation(rightCalf, rightCalfBaseRotation);
        }

        private void PoseWalking(float stride, float strength)
        {
            PoseLocomotion(stride, strength, 0f);
        }

        /// <summary>
        /// lift runs a quarter cycle ahead of swing. Each calf bends only during its half of the
        /// lift wave, so the knees alternate. Amplitudes lerp from walk to sprint. Example: sprint
        /// 0.5 gives a 35 degree thigh swing and a 44 degree calf bend.
        /// </summary>
        private void PoseLocomotion(float stride, float strength, float sprint)
        {
            sprint = Mathf.Clamp01(sprint);
            float swing = Mathf.Sin(stride) * strength;
            float lift = Mathf.Sin(stride + Mathf.PI * 0.5f) * strength;
            Vector3 lateral = body ? body.transform.right : Vector3.right;
            Vector3 forward = body ? body.transform.forward : Vector3.forward;
            float thighSwing = Mathf.Lerp(24f, 46f, sprint);
            float calfBend = Mathf.Lerp(30f, 58f, sprint);
            float armSwing = Mathf.Lerp(20f, 42f, sprint);
            float forearmBase = Mathf.Lerp(0f, -30f, sprint);
            float forearmPump = Mathf.Lerp(-8f, -20f, sprint);

            RotateWorld(leftThigh, lateral, thighSwing * swing);
            RotateWorld(rightThigh, lateral, -thighSwing * swing);
            RotateWorld(leftCalf, lateral, Mathf.Max(0f, -lift) * calfBend);
            RotateWorld(rightCalf, lateral, Mathf.Max(0f, lift) * calfBend);
            RotateWorld(leftUpperArm, lateral, -armSwing * swing);
            RotateWorld(rightUpperArm, lateral, armSwing * swing);
            RotateWorld(leftForearm, lateral, forearmBase + forearmPump * Mathf.Abs(swing));
            RotateWorld(rightForearm, lateral, forearmBase + forearmPump * Mathf.Abs(swing));
            RotateWorld(spine, lateral, Mathf.Lerp(0f, 10f, sprint) * strength);
            RotateWorld(spine, forward, Mathf.Lerp(3f, 7f, sprint) * swing);
        }

        /// <summary>
        /// Runs on a 9 s cycle. The right-arm gesture eases in over 2.2–3.2 s, holds until 5.2 s,
        /// and eases out by 6.2 s, while breath and sway keep running.
        /// </summary>
        private void PoseLobby(float time)
        {
            Vector3 right = ReferenceRight;
            Vector3 up = ReferenceUp;
            Vector3 forward = ReferenceForward;
            float breath = Mathf.Sin(time * 1.8f);
            float sway = Mathf.Sin(time * 0.7f);
            float cycle = Mathf.Repeat(time, 9f);
            float gesture = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.2f, 3.2f, cycle));
            gesture *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.2f, 6.2f, cycle));

            RotateWorld(pelvis, forward, 3f * sway);
            RotateWorld(spine, right, 2f * breath);
            RotateWorld(chest, up, -4f * sway);
            RotateWorld(head, up, 7f * sway);
            RotateWorld(head, right, -2f + 2f * breath);
            RotateWorld(leftUpperArm, forward, 5f - 5f * sway);
            RotateWorld(rightUpperArm, forward, -5f + 5f * sway);
            RotateWorld(leftForearm, right, -12f);
            RotateWorld(rightUpperArm, right, -58f * gesture);
            RotateWorld(rightUpperArm, forward, 22f * gesture);
            RotateWorld(rightForearm, right, -45f * gesture);
            RotateWorld(leftThigh, right, 4f * sway);
            RotateWorld(rightThigh, right, -4f * sway);
        }

        /// <summary>
        /// Lowers both upper arms 42 degrees about the reference forward axis and bends the
        /// forearms slightly. Every pose builds on this stance.
        /// </summary>
        private void ApplyNeutralStance()
        {
            RotateWorld(leftUpperArm, ReferenceForward, 42f);
            RotateWorld(rightUpperArm, ReferenceForward, -42f);
            RotateWorld(leftForearm, ReferenceRight, -12f);
            RotateWorld(rightForearm, ReferenceRight, -12f);
            RotateWorld(leftThigh, ReferenceForward, 2.5f);
            RotateWorld(rightThigh, ReferenceForward, -2.5f);
        }

        // Logs the head and pelvis positions relative to the body once per pose.
        private void ReportPoseAnchor(GojoCpuPose pose, bool exactRigApplied)
        {
            // reportedPoseAnchors.Add returns false for a pose already logged, so each pose is
            // reported once per instance.
            if (!body || !modelRoot || !reportedPoseAnchors.Add(pose)) return;

            if (!reportHead || !reportPelvis)
            {
                // A humanoid Animator's bone map is tried first. Name lookups fill in whichever
                // anchor it did not provide.
                Animator animator = GetComponentInParent<Animator>();
                if (!animator) animator = GetComponentInChildren<Animator>(true);
                if (animator && animator.isHuman)
                {
                    reportHead = animator.GetBoneTransform(HumanBodyBones.Head);
                    reportPelvis = animator.GetBoneTransform(HumanBodyBones.Hips);
                }
            }
            if (!reportHead) reportHead = FindBoneByName("mixamorig:Head", "head.x", "Bip001 Head");
            if (!reportPelvis) reportPelvis = FindBoneByName("mixamorig:Hips", "root.x", "Bip001 Pelvis");
            if (!reportHead)
            {
                Plugin.Log.LogInfo($"pose anchor: pose={pose} body={name} head=null");
                return;
            }

            Transform reference = body.transform;
            // Positions are given in the body's local space, so they compare across poses
            // regardless of where the body stands.
            Vector3 headLocal = reference.InverseTransformPoint(reportHead.position);
            Vector3 pelvisLocal = reportPelvis ? reference.InverseTransformPoint(reportPelvis.position) : Vector3.zero;
            Vector3 root = modelRoot.localPosition;
            Plugin.Log.LogInfo(
                $"pose anchor: pose={pose} body={name} head=" +
                $"({headLocal.x:0.000}, {headLocal.y:0.000}, {headLocal.z:0.000}) pelvis=" +
                $"({pelvisLocal.x:0.000}, {pelvisLocal.y:0.000}, {pelvisLocal.z:0.000}) root=" +
                $"({root.x:0.000}, {root.y:0.000}, {root.z:0.000}) " +
                $"exactRig={exactRigApplied}");
        }

        private Transform FindBoneByName(params string[] names)
        {
            // Names are tried in priority order, each against every transform, and the first exact
            // ordinal match wins.
            Transform[] transforms = modelRoot.GetComponentsInChildren<Transform>(true);
            for (int n = 0; n < names.Length; n++)
            {
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] && string.Equals(transforms[i].name, names[n], StringComparison.Ordinal))
                        return transforms[i];
                }
            }
            return null;
        }

        // Bind clips that invite a persistent idle stance. After a slash pose is
        // held, these settle into standing so the slash reads briefly, not forever.
        private static bool IsRestingPose(GojoCpuPose pose)
        {
            // Tests the enum's numeric values, 0–7 and 20–22. Reordering GojoCpuPose changes which
            // poses count as resting.
            int value = (int)pose;
            return (value >= 0 && value <= 7) || (value >= 20 && value <= 22);
        }

        // Reference-I readout: mid-air body Euler angles during axial spin/tumble.
        // Fires once per second while off the ground as a Mahoraga body; silent on
        // the ground and for every other Gojo body, so playtest and clip tuning can
        // watch the airborne roll bounds without log spam.
        private void ReportAirborneRoll(float pitch, float yaw, float roll)
        {
            // Also silent while the motor is missing. The body name must contain "Mahoraga",
            // matched case-sensitively.
            if (!body || !modelRoot || Time.time < nextRollReportAt) return;
            if (!body.characterMotor || body.characterMotor.isGrounded) return;
            if (body.name.IndexOf("Mahoraga", StringComparison.Ordinal) < 0) return;
            nextRollReportAt = Time.time + 1f;
            Vector3 localEuler = modelRoot.localRotation.eulerAngles;
            Vector3 worldEuler = modelRoot.eulerAngles;
            Plugin.Log.LogInfo(
                $"airborne roll: body=Mahoraga pose={cpuPoseReport} " +
                $"pitch={pitch:0.0} yaw={yaw:0.0} roll={roll:0.0} " +
                $"containerLocal=({localEuler.x:0},{localEuler.y:0},{localEuler.z:0}) " +
                $"world=({worldEuler.x:0},{worldEuler.y:0},{worldEuler.z:0}) " +
                $"modelUp={modelRoot.up.y:0.00}");
        }

        private void PoseJump(float verticalVelocity)
        {
            // Rise saturates at 8 m/s upward and fall at 12 m/s downward. Example: falling at 6
            // m/s gives fall 0.5 and rise 0.
            float rise = Mathf.Clamp01(verticalVelocity / 8f);
            float fall = Mathf.Clamp01(-verticalVelocity / 12f);
            Vector3 lateral = body ? body.transform.right : Vector3.right;
            RotateWorld(leftThigh, lateral, -18f * rise + 12f * fall);
            RotateWorld(rightThigh, lateral, 22f * rise - 8f * fall);
            RotateWorld(leftCalf, lateral, 32f * rise);
            RotateWorld(rightCalf, lateral, 18f * rise);
            RotateWorld(leftUpperArm, lateral, -24f * rise);
            RotateWorld(rightUpperArm, lateral, -24f * rise);
        }

        private void ApplyPunchPose(bool right, float phase, float strike)
        {
            Transform upperArm = right ? rightUpperArm : leftUpperArm;
            Transform forearm = right ? rightForearm : leftForearm;
            float side = right ? 1f : -1f;
            // Extension reaches full at phase 1/2.4 (about 0.42), and retraction runs from 0.65 to
            // 1. Example: at phase 0.8, retract is about 0.43, leaving extend about 0.57.
            float extend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase * 2.4f));
            float retract = Mathf.Clamp01((phase - 0.65f) / 0.35f);
            extend *= 1f - retract;

            RotateWorld(upperArm, body ? body.transform.right : Vector3.right, -88f * extend);
            RotateWorld(upperArm, body ? body.transform.up : Vector3.up, side * 22f * strike);
            RotateWorld(forearm, body ? body.transform.right : Vector3.right, -54f * (1f - extend) * strike);
            RotateWorld(chest, body ? body.transform.up : Vector3.up, side * 16f * strike);

            // The guard arm tucks in as strike rises and relaxes as strike falls back to 0.
            Transform opposite = right ? leftUpperArm : rightUpperArm;
            Transform oppositeForearm = right ? leftForearm : rightForearm;
            RotateWorld(opposite, body ? body.transform.right : Vector3.right, -30f * strike);
            RotateWorld(oppositeForearm, body ? body.transform.right : Vector3.right, -55f * strike);
        }

        private void ApplySpinKickPose(float phase)
        {
            // Prepare and chamber, then an exaggerated horizontal strike, then recover.
            float windUp = Mathf.Clamp01(phase / 0.28f);
            float strike = Mathf.Clamp01((phase - 0.18f) / 0.22f);
            float recover = Mathf.Clamp01((phase - 0.72f) / 0.28f);
            float lift = Mathf.Min(strike, 1f - recover);
            float spin = Mathf.Sin(Mathf.Clamp01(phase * 1.25f) * Mathf.PI);
            Vector3 lateral = body ? body.transform.right : Vector3.right;
            Vector3 forward = body ? body.transform.forward : Vector3.forward;

            RotateWorld(rightThigh, lateral, -92f * lift);
            RotateWorld(rightThigh, forward, -32f * lift);
            RotateWorld(rightCalf, lateral, 72f * windUp * (1f - lift));
            RotateWorld(leftThigh, lateral, 22f * spin);
            RotateWorld(chest, forward, -18f * spin);
            RotateWorld(leftUpperArm, forward, -55f * spin);
            RotateWorld(rightUpperArm, forward, 55f * spin);
        }

        private void PoseTechniqueArm(Transform upperArm, Transform forearm, float side)
        {
            // The sign of side picks which way the arm swings out about the forward axis. Its
            // magnitude scales only that 22 degree term.
            RotateWorld(upperArm, body ? body.transform.right : Vector3.right, -48f);
            RotateWorld(upperArm, body ? body.transform.forward : Vector3.forward, side * 22f);
            RotateWorld(forearm, body ? body.transform.right : Vector3.right, -28f);
        }

        private void PoseTechniqueHands(float strength)
        {
            // strength scales only the sideways spread. Both arms always get the full 48 degree
            // raise and the 28 degree forearm bend.
            PoseTechniqueArm(leftUpperArm, leftForearm, -strength);
            PoseTechniqueArm(rightUpperArm, rightForearm, strength);
        }

        private void PoseDomainHands()
        {
            // Both arms rise equally, and the forearms turn in opposite directions about the
            // body's forward axis.
            RotateWorld(leftUpperArm, body ? body.transform.right : Vector3.right, -58f);
            RotateWorld(rightUpperArm, body ? body.transform.right : Vector3.right, -58f);
            RotateWorld(leftForearm, body ? body.transform.forward : Vector3.forward, -55f);
            RotateWorld(rightForearm, body ? body.transform.forward : Vector3.forward, 55f);
        }
        private static void ApplyHoverDrift(float time, ref float bob, ref float lateralOffset)
        {
            // Overwrites bob and lateral offset rather than adding to them, replacing any bob set
            // earlier this frame.
            bob = Mathf.Sin(time * GojoModelAnimator.HoverVerticalRate) * GojoModelAnimator.HoverVerticalAmplitude;
            lateralOffset = Mathf.Sin(time * GojoModelAnimator.HoverLateralRate) * GojoModelAnimator.HoverLateralAmplitude;
        }
        private void PoseFlight()
        {
            // Arms spread and thighs angle in opposite directions for a held flight posture.
            RotateWorld(leftUpperArm, body ? body.transform.forward : Vector3.forward, -18f);
            RotateWorld(rightUpperArm, body ? body.transform.forward : Vector3.forward, 18f);
            RotateWorld(leftThigh, body ? body.transform.right : Vector3.right, 12f);
            RotateWorld(rightThigh, body ? body.transform.right : Vector3.right, -12f);
        }

        private static void RotateWorld(Transform target, Vector3 axis, float angle)
        {
            if (!target || Mathf.Abs(angle) <= 0.01f)
            {
                return;
            }

            // Pre-multiplying applies the rotation about a world-space axis. Angles of 0.01
            // degrees or less, and missing bones, are skipped.
            target.rotation = Quaternion.AngleAxis(angle, axis.normalized) * target.rotation;
        }

        private static Quaternion GetLocalRotation(Transform target)
        {
            // A missing bone reads as identity.
            return target ? target.localRotation : Quaternion.identity;
        }

        private static void SetLocalRotation(Transform target, Quaternion rotation)
        {
            if (target) target.localRotation = rotation;
        }

        /// <summary>
        /// Each axis falls back to the world axis when no reference transform exists.
        /// </summary>
        private Vector3 ReferenceRight => animationReference ? animationReference.right : Vector3.right;
        private Vector3 ReferenceUp => animationReference ? animationReference.up : Vector3.up;
        private Vector3 ReferenceForward => animationReference ? animationReference.forward : Vector3.forward;
        /// <summary>
        /// Static, so a route logged by one instance is not logged by another.
        /// </summary>
        private static readonly HashSet<string> reportedPoseRoutes = new HashSet<string>();
        private enum CombatAnimation { None, LeftPunch, RightPunch, SpinKick, Dismantle }
    }
}
