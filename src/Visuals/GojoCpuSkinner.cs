/*
 * Deforms a private copy of a mesh on the CPU every frame, using a virtual skeleton whose bind
 * data comes from Configure. EnsureRuntimeData clones the filter's shared mesh and builds the
 * bind-pose matrices once. UpdateSkin then fills animatedGlobalMatrices, either from externally
 * supplied transforms or from procedural angles driven by the pose, phase and strength given to
 * SetPose. It multiplies those by the inverse bind matrices into per-mesh-bone skin matrices and
 * blends up to four of them per vertex and normal. Any exception latches the skinner off and
 * writes the bind pose back; only Start clears that latch.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // CPU rigid-bone skinning for effect-only Gojo instances.  The bind-pose
    // shares positions, indices, UVs and submeshes with RoR2Generic.  A virtual
    // skeleton is used only for analytic pose matrices; the model's real bone
    // transforms are never translated, rotated, scaled, or moved in hierarchy.
    internal sealed class GojoCpuSkinner : MonoBehaviour
    {
        /// <summary>
        /// Every serialized field is index-parallel to either skeletonNames or the mesh's vertex
        /// array. Unity keeps serialized private fields when the GameObject is copied.
        /// </summary>
        [SerializeField] private MeshFilter meshFilter;
        /// <summary>
        /// Bone names drive every per-bone decision below: pose angles, elbow pivots, facial
        /// offsets and local-versus-pivot rotation.
        /// </summary>
        [SerializeField] private string[] skeletonNames;
        /// <summary>
        /// A parent is honoured only when its index is smaller than the child's, so the arrays must
        /// list parents before children. Any other value, including -1, makes the bone a root whose
        /// bind-local matrix is its global matrix.
        /// </summary>
        [SerializeField] private int[] parentIndices;
        [SerializeField] private Vector3[] bindLocalPositions;
        [SerializeField] private Quaternion[] bindLocalRotations;
        [SerializeField] private Vector3[] bindLocalScales;
        /// <summary>
        /// Maps the bone indices stored in BoneWeight to skeleton indices. An entry outside the
        /// skeleton yields an identity skin matrix.
        /// </summary>
        [SerializeField] private int[] meshBoneToSkeleton;
        /// <summary>
        /// One entry per source vertex. IsReady refuses to skin if the counts differ.
        /// </summary>
        [SerializeField] private BoneWeight[] boneWeights;
        /// <summary>
        /// Undeformed bind-pose data. EnsureRuntimeData fills it from the cloned mesh when
        /// Configure did not supply it.
        /// </summary>
        [SerializeField] private Vector3[] sourceVertices;
        [SerializeField] private Vector3[] sourceNormals;

        /// <summary>
        /// Clone of the filter's original shared mesh, owned by this component and destroyed in
        /// OnDestroy.
        /// </summary>
        private Mesh runtimeMesh;
        private Vector3[] deformedVertices;
        private Vector3[] deformedNormals;
        /// <summary>
        /// The bind arrays are built once in EnsureVirtualSkeleton. animatedGlobalMatrices is
        /// rewritten every skinned frame in mesh-local space.
        /// </summary>
        private Matrix4x4[] bindLocalMatrices;
        private Matrix4x4[] bindGlobalMatrices;
        private Matrix4x4[] inverseBindGlobalMatrices;
        private Matrix4x4[] animatedGlobalMatrices;
        /// <summary>
        /// Sized to meshBoneToSkeleton, not to the skeleton: entry i is animated global times
        /// inverse bind global for the skeleton bone that mesh bone i maps to.
        /// </summary>
        private Matrix4x4[] meshSkinMatrices;
        /// <summary>
        /// Per-bone smoothing state carried between frames. Only the procedural path reads and
        /// writes it.
        /// </summary>
        private Quaternion[] smoothedPoseRotations;
        private Vector3[] smoothedPoseTranslations;
        /// <summary>
        /// Index-matched to skeletonNames. It is only used when the lengths agree.
        /// </summary>
        private Transform[] externalBones;
        private GojoCpuPose pose;
        private float poseStrength = 1f;
        private bool reportedDomainPath;
        /// <summary>
        /// Unclamped here. Walk cycles take its sine directly, and attack curves clamp it to 0..1
        /// first.
        /// </summary>
        private float posePhase;
        /// <summary>
        /// Stops the deformation from running twice when UpdateSkin is called more than once in the
        /// same frame.
        /// </summary>
        private int lastUpdatedFrame = -1;
        /// <summary>
        /// Frame number after which LogMotionDiagnostic may log its single line.
        /// </summary>
        private int diagnosticFrame;
        private bool diagnosticLogged;
        /// <summary>
        /// Once set by the exception handler, UpdateSkin does nothing until Start resets it.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Skeleton indices of the two ForeTwist bones, found by exact name. They stay -1 when
        /// absent, which disables the hand pivot rotation.
        /// </summary>
        private int leftElbowPivotIndex = -1;
        private int rightElbowPivotIndex = -1;
        /// <summary>
        /// Exponentially smoothed elbow bends, so pose changes ease in instead of snapping.
        /// </summary>
        private Quaternion smoothedLeftElbowRotation = Quaternion.identity;
        private Quaternion smoothedRightElbowRotation = Quaternion.identity;

        /// <summary>
        /// Replaces every input, then builds runtime data. If the bind matrices already match the
        /// skeleton count and the mesh-bone count, EnsureVirtualSkeleton keeps the old matrices
        /// rather than rebuilding them.
        /// </summary>
        internal void Configure(MeshFilter filter, string[] names, int[] parents,
            Vector3[] localPositions, Quaternion[] localRotations, Vector3[] localScales,
            int[] localMeshBoneToSkeleton, BoneWeight[] weights,
            Vector3[] vertices, Vector3[] normals)
        {
            meshFilter = filter;
            skeletonNames = names;
            parentIndices = parents;
            bindLocalPositions = localPositions;
            bindLocalRotations = localRotations;
            bindLocalScales = localScales;
            meshBoneToSkeleton = localMeshBoneToSkeleton;
            boneWeights = weights;
            sourceVertices = vertices;
            sourceNormals = normals;
            EnsureRuntimeData();
        }

        /// <summary>
        /// Takes effect on the next UpdateSkin, with rotations still smoothed from the previous
        /// pose. Strength is clamped to 0..1 and scales mainly the locomotion and jump angles; the
        /// phase is stored as given.
        /// </summary>
        internal void SetPose(GojoCpuPose newPose, float phase, float strength)
        {
            pose = newPose;
            posePhase = phase;
            poseStrength = Mathf.Clamp01(strength);
        }

        /// <summary>
        /// Passing an array whose length differs from skeletonNames leaves the procedural path in
        /// use.
        /// </summary>
        internal void UseExternalRig(Transform[] bones)
        {
            // The caller supplies an independent copy of the skeleton.  The
            // original RoR2/Generic transforms are only sampled, never moved,
            // rotated, scaled or reparented by the visual pose.
            externalBones = bones;
        }

        private void Awake()
        {
            // Safe to call again: each step only builds what is still missing.
            EnsureRuntimeData();
        }

        private void Start()
        {
            // Some real-wearable skins activate their renderer bindings after
            // ModelSkinController has awoken.  Restart on Start so the late
            // mesh binding receives one ordinary active Awake pass.
            EnsureRuntimeData();
            // Clearing the latch here lets a skinner that failed before Start try again. The
            // diagnostic is scheduled six frames later.
            failed = false;
            diagnosticLogged = false;
            diagnosticFrame = Time.frameCount + 6;
        }

        /// <summary>
        /// Expected to be called once per frame by the owner. It runs the full chain: skeleton,
        /// skin matrices, per-vertex blend, mesh upload.
        /// </summary>
        internal void UpdateSkin()
        {
            // A frame that was already skinned, or a latched failure, returns immediately.
            if (failed || lastUpdatedFrame == Time.frameCount)
            {
                return;
            }
            try
            {
                EnsureRuntimeData();
                // Covers configuration that is missing or inconsistent, such as weight and vertex
                // counts that differ.
                if (!IsReady())
                {
                    return;
                }

                Renderer skinRenderer = meshFilter.GetComponent<Renderer>();
                // A hidden renderer skips the work without marking the frame, so a later call in
                // the same frame can still skin once the renderer is visible.
                if (!skinRenderer || !skinRenderer.enabled || !skinRenderer.gameObject.activeInHierarchy)
                {
                    return;
                }

                lastUpdatedFrame = Time.frameCount;

                bool usingExternalRig = HasExternalRig();
                // Logs which driver handles the Domain pose, at most once per component.
                if (pose == GojoCpuPose.Domain && !reportedDomainPath)
                {
                    reportedDomainPath = true;
                    Plugin.Log.LogInfo("domain pose: driver=" +
                        (usingExternalRig ? "rig-clip" : "cpu-angles") +
                        " obj=" + name);
                }

                // The external path samples real transforms. The procedural path composes
                // bind-local matrices with the computed angles.
                if (usingExternalRig)
                {
                    BuildExternalSkeleton();
                }
                else
                {
                    BuildAnimatedSkeleton();
                }
                // Must run after the skeleton is built, because it reads the
                // animatedGlobalMatrices written just above.
                BuildMeshSkinMatrices();

                // Linear blend skinning with the weights used as given. For example, weights 0.75
                // on mesh bone 2 and 0.25 on bone 5 give 0.75·M2·v + 0.25·M5·v.
                for (int i = 0; i < sourceVertices.Length; i++)
                {
                    BoneWeight weight = boneWeights[i];
                    Vector3 vertex = sourceVertices[i];
                    deformedVertices[i] =
                        TransformPoint(weight.boneIndex0, vertex) * weight.weight0 +
                        TransformPoint(weight.boneIndex1, vertex) * weight.weight1 +
                        TransformPoint(weight.boneIndex2, vertex) * weight.weight2 +
                        TransformPoint(weight.boneIndex3, vertex) * weight.weight3;

                    if (deformedNormals != null)
                    {
                        Vector3 source = sourceNormals[i];
                        Vector3 rotated =
                            TransformVector(weight.boneIndex0, source) * weight.weight0 +
                            TransformVector(weight.boneIndex1, source) * weight.weight1 +
                            TransformVector(weight.boneIndex2, source) * weight.weight2 +
                            TransformVector(weight.boneIndex3, source) * weight.weight3;
                        // Blended normals are renormalized. When opposing bones cancel to a
                        // near-zero vector, the bind normal is kept instead.
                        deformedNormals[i] = rotated.sqrMagnitude > 0.0001f ? rotated.normalized : source;
                    }
                }

                // Bounds are not recomputed here. The padding added in EnsureRuntimeData has to
                // contain the deformation.
                runtimeMesh.vertices = deformedVertices;
                if (deformedNormals != null)
                {
                    runtimeMesh.normals = deformedNormals;
                }

                LogMotionDiagnostic();
            }
            catch (Exception ex)
            {
                // Any exception stops skinning permanently, for example an index that falls
                // outside one of the arrays. The mesh is put back into bind pose so it does not
                // stay frozen mid-deformation.
                failed = true;
                RestoreBindPose();
                Plugin.Log.LogError("virtual skeleton: stopped obj=" + name +
                    " restored=bindpose ex=" + ex);
            }
        }

        private bool IsReady()
        {
            // Normals are not required, because deformedNormals is null whenever their count does
            // not match.
            return runtimeMesh &&
                skeletonNames != null && skeletonNames.Length > 0 &&
                bindLocalMatrices != null && animatedGlobalMatrices != null &&
                meshBoneToSkeleton != null && meshSkinMatrices != null &&
                meshBoneToSkeleton.Length == meshSkinMatrices.Length &&
                boneWeights != null && sourceVertices != null &&
                boneWeights.Length == sourceVertices.Length &&
                deformedVertices != null && deformedVertices.Length == sourceVertices.Length;
        }

        private void EnsureRuntimeData()
        {
            // Without a filter and a mesh nothing can be built, and IsReady stays false.
            if (!meshFilter || !meshFilter.sharedMesh)
            {
                return;
            }
            if (!runtimeMesh)
            {
                // Instantiate on a Mesh returns a new Mesh asset. The original shared mesh is
                // never written to.
                runtimeMesh = Instantiate(meshFilter.sharedMesh);
                runtimeMesh.name = meshFilter.sharedMesh.name + "_virtualRig";
                // This effect-only visual is independent from RoR2 skeleton
                // bounds, culling and weighted vertices stay inside the mesh.
                runtimeMesh.MarkDynamic();
                Bounds bounds = runtimeMesh.bounds;
                // Bounds.Expand grows the box by 5 units on every axis, so culling stays correct
                // while vertices move.
                bounds.Expand(5f);
                runtimeMesh.bounds = bounds;
                // From here the filter renders the clone. A second call sees runtimeMesh set and
                // does not clone again.
                meshFilter.sharedMesh = runtimeMesh;
            }
            if (sourceVertices == null)
            {
                sourceVertices = runtimeMesh.vertices;
            }
            if (sourceNormals == null)
            {
                sourceNormals = runtimeMesh.normals;
            }
            // The output buffer is reallocated only when the vertex count changes, so regular
            // frames allocate nothing.
            if (deformedVertices == null || deformedVertices.Length != sourceVertices.Length)
            {
                deformedVertices = new Vector3[sourceVertices.Length];
            }
            // Normals are skinned only when there is one normal per vertex; otherwise normal
            // output is switched off.
            if (sourceNormals != null && sourceNormals.Length == sourceVertices.Length)
            {
                if (deformedNormals == null || deformedNormals.Length != sourceVertices.Length)
                {
                    deformedNormals = new Vector3[sourceVertices.Length];
                }
            }
            else
            {
                deformedNormals = null;
            }

            EnsureVirtualSkeleton();
        }

        private void EnsureVirtualSkeleton()
        {
            int count = skeletonNames == null ? 0 : skeletonNames.Length;
            // If any per-bone array is missing or has a different length from the names, no
            // matrices are built and IsReady stays false.
            if (count == 0 || parentIndices == null || bindLocalPositions == null ||
                bindLocalRotations == null || bindLocalScales == null ||
                parentIndices.Length != count || bindLocalPositions.Length != count ||
                bindLocalRotations.Length != count || bindLocalScales.Length != count)
            {
                return;
            }
            // Already built for this bone count and mesh-bone count, so the work is skipped.
            if (bindLocalMatrices != null && bindLocalMatrices.Length == count &&
                meshSkinMatrices != null && meshBoneToSkeleton != null &&
                meshSkinMatrices.Length == meshBoneToSkeleton.Length)
            {
                return;
            }

            bindLocalMatrices = new Matrix4x4[count];
            bindGlobalMatrices = new Matrix4x4[count];
            inverseBindGlobalMatrices = new Matrix4x4[count];
            animatedGlobalMatrices = new Matrix4x4[count];
            smoothedPoseRotations = new Quaternion[count];
            smoothedPoseTranslations = new Vector3[count];
            // Parents come before children, so bindGlobalMatrices[parent] is already final when
            // the child needs it. For example, bone 3 with parent 1 gets bindGlobal1 × bindLocal3.
            for (int i = 0; i < count; i++)
            {
                smoothedPoseRotations[i] = Quaternion.identity;
                // Degenerate rotations and scales are replaced before composing, so the inverse
                // below can be taken.
                bindLocalMatrices[i] = Matrix4x4.TRS(
                    bindLocalPositions[i], NormalizeSafe(bindLocalRotations[i]),
                    SanitizeScale(bindLocalScales[i]));
                int parent = parentIndices[i];
                bool parentValid = parent >= 0 && parent < i && parent != i;
                bindGlobalMatrices[i] = parentValid
                    ? bindGlobalMatrices[parent] * bindLocalMatrices[i]
                    : bindLocalMatrices[i];
                // Inverse bind matrices take a mesh-space vertex into bone space. Multiplied by
                // the animated global, they give the skin matrix.
                inverseBindGlobalMatrices[i] = bindGlobalMatrices[i].inverse;
                // Exact-name lookups. If a name appears twice, the last match wins.
                if (skeletonNames[i] == "Bip001 L ForeTwist")
                {
                    leftElbowPivotIndex = i;
                }
                else if (skeletonNames[i] == "Bip001 R ForeTwist")
                {
                    rightElbowPivotIndex = i;
                }
            }
            int meshBones = meshBoneToSkeleton == null ? 0 : meshBoneToSkeleton.Length;
            // Allocating this last makes the check at the top of the method pass on later calls.
            meshSkinMatrices = new Matrix4x4[meshBones];
            Plugin.Log.LogInfo("virtual rig: initialized obj=" + name +
                " bones=" + count + " meshBones=" + meshBones);
        }

        private void BuildAnimatedSkeleton()
        {
            float clock = Time.time;
            // Strikes follow their targets faster than other poses.
            float gestureResponse = pose == GojoCpuPose.PunchLeft ||
                pose == GojoCpuPose.PunchRight || pose == GojoCpuPose.SpinKick
                    ? 27f : 17f;
            // Frame-rate-independent exponential smoothing. At 60 fps the response of 17 gives
            // about 0.247 per frame and 27 gives about 0.362. The floor on deltaTime keeps the
            // blend above zero.
            float gestureBlend = 1f - Mathf.Exp(-gestureResponse * Mathf.Max(Time.deltaTime, 0.0001f));
            smoothedLeftElbowRotation = Quaternion.Slerp(smoothedLeftElbowRotation, GetElbowRotation(true), gestureBlend);
            smoothedRightElbowRotation = Quaternion.Slerp(smoothedRightElbowRotation, GetElbowRotation(false), gestureBlend);
            // Runs in index order, so animatedGlobalMatrices[parent] already holds this frame's
            // value. The child inherits the parent's motion through its bind-local matrix.
            for (int i = 0; i < animatedGlobalMatrices.Length; i++)
            {
                int parent = parentIndices[i];
                Matrix4x4 global = parent >= 0 && parent < i && parent != i
                    ? animatedGlobalMatrices[parent] * bindLocalMatrices[i]
                    : bindLocalMatrices[i];
                Quaternion poseRotation = GetPoseRotation(i, skeletonNames[i], clock);
                // The smoothed rotation is what gets applied, so a pose switch eases in over
                // several frames.
                smoothedPoseRotations[i] = Quaternion.Slerp(
                    smoothedPoseRotations[i], poseRotation, gestureBlend);
                Quaternion spring = smoothedPoseRotations[i];
                bool isLeft = skeletonNames[i].Contains(" L ");
                bool isRight = skeletonNames[i].Contains(" R ");
                // Hands are turned about the bind-pose forearm pivot after their ancestors have
                // been posed.
                if (skeletonNames[i].EndsWith("Hand", StringComparison.Ordinal))
                {
                    // The generated model already contains a bind-pose elbow
                    // bend.  Every ancestor contributes, then the finished hand
                    // is turned around the bind-pose forearm pivot.  Individual
                    // fingers are children of this hand and keep their own
                    // poses, so there is never a second elbow hinge.
                    Quaternion elbowSpring = isLeft ? smoothedLeftElbowRotation :
                        isRight ? smoothedRightElbowRotation : Quaternion.identity;
                    int elbowPivot = isLeft ? leftElbowPivotIndex : rightElbowPivotIndex;
                    // The unsigned casts reject both -1 and indices past the end with a single
                    // comparison.
                    if ((uint)parent < (uint)animatedGlobalMatrices.Length &&
                        (uint)elbowPivot < (uint)bindGlobalMatrices.Length)
                    {
                        // The parent's current delta from bind pose carries the ForeTwist's bind
                        // position into the current pose, so the pivot follows the animated arm.
                        Matrix4x4 posedElbow = animatedGlobalMatrices[parent] * inverseBindGlobalMatrices[parent];
                        Vector3 pivot = posedElbow.MultiplyPoint3x4(bindGlobalMatrices[elbowPivot].GetColumn(3));
                        global = RotateAtPivot(global, elbowSpring, pivot);
                    }
                }
                else if (skeletonNames[i].EndsWith("ForeTwist", StringComparison.Ordinal))
                {
                    global = RotateAtOwnPivot(global, isLeft
                        ? smoothedLeftElbowRotation : smoothedRightElbowRotation);
                }
                // Rotations within 0.001 degrees of identity are skipped.
                if (Quaternion.Angle(spring, Quaternion.identity) > 0.001f)
                {
                    // Local rotation right-multiplies, turning about the bone's own axes. The
                    // other branch rotates about the bone's origin using mesh-space axes.
                    global = UsesLocalRotation(skeletonNames[i])
                        ? global * Matrix4x4.Rotate(spring)
                        : RotateAtOwnPivot(global, spring);
                }
                // The offset is smoothed like the rotations and applied in mesh space after all
                // rotation, so it moves the bone without turning it.
                Vector3 targetTranslation = GetFacialTranslation(i, skeletonNames[i], clock);
                smoothedPoseTranslations[i] = Vector3.Lerp(
                    smoothedPoseTranslations[i], targetTranslation, gestureBlend);
                Vector3 translation = smoothedPoseTranslations[i];
                if (translation.sqrMagnitude > 0.00000001f)
                {
                    global = Matrix4x4.Translate(translation) * global;
                }
                // Later bones read this entry as their parent's global matrix.
                animatedGlobalMatrices[i] = global;
            }
        }

        private bool HasExternalRig()
        {
            return externalBones != null && skeletonNames != null &&
                externalBones.Length == skeletonNames.Length;
        }

        /// <summary>
        /// Each bone is sampled independently from its transform, so unlike the procedural path
        /// nothing depends on parent order.
        /// </summary>
        private void BuildExternalSkeleton()
        {
            // The generated mesh's model root stays fixed; world positions are
            // converted into the mesh-local frame and converted back to the
            // virtual skeleton's parent space.  Current RoR animation and locator
            // parent rotations therefore drive the effect instead of copying the
            // previous frame's animated global position.
            Matrix4x4 worldToMeshLocal = meshFilter.transform.worldToLocalMatrix;
            float clock = Time.time;
            for (int i = 0; i < animatedGlobalMatrices.Length; i++)
            {
                Transform bone = externalBones[i];
                if (!bone)
                {
                    // A destroyed or missing transform falls back to its bind global matrix, which
                    // gives that bone an identity skin matrix.
                    animatedGlobalMatrices[i] = bindGlobalMatrices[i];
                    continue;
                }

                Matrix4x4 global = worldToMeshLocal * bone.localToWorldMatrix;
                string boneName = skeletonNames[i];
                // Only this subset gets extra procedural rotation on top of the sampled pose. The
                // 16..68 index range matches the branch in GetPoseRotation.
                bool virtualLimbSpring =
                    (boneName.StartsWith("Bone", StringComparison.Ordinal) &&
                     i >= 16 && i <= 68) ||
                    boneName.StartsWith("eye_", StringComparison.Ordinal) ||
                    boneName.StartsWith("meimao_", StringComparison.Ordinal);
                if (virtualLimbSpring)
                {
                    // Applied directly each frame, without the smoothing used on the procedural
                    // path.
                    Quaternion spring = GetPoseRotation(i, boneName, clock);
                    global = RotateAtOwnPivot(global, spring);
                }
                Vector3 translation = GetFacialTranslation(i, boneName, clock);
                if (translation.sqrMagnitude > 0.00000001f)
                {
                    global = Matrix4x4.Translate(translation) * global;
                }
                animatedGlobalMatrices[i] = global;
            }
        }

        private void BuildMeshSkinMatrices()
        {
            for (int i = 0; i < meshSkinMatrices.Length; i++)
            {
                int boneIndex = meshBoneToSkeleton[i];
                // A bone still in bind pose gets identity, because animated equals bind. Mapping
                // entries outside the skeleton get identity as well.
                meshSkinMatrices[i] = boneIndex >= 0 && boneIndex < animatedGlobalMatrices.Length
                    ? animatedGlobalMatrices[boneIndex] * inverseBindGlobalMatrices[boneIndex]
                    : Matrix4x4.identity;
            }
        }

        /// <summary>
        /// Builds a rotation in degrees from the current pose. side is +1 for names containing " L
        /// ", -1 for " R ", and 0 otherwise, which mirrors the angles between the two sides.
        /// </summary>
        private Quaternion GetPoseRotation(int boneIndex, string boneName, float clock)
        {
            float pitch = 0f;
            float yaw = 0f;
            float roll = 0f;
            bool left = boneName.Contains(" L ");
            bool right = boneName.Contains(" R ");
            float side = left ? 1f : (right ? -1f : 0f);
            // walk is a full sine over the unclamped phase. attack rises and falls once over phase
            // 0..1: 0 at 0, 1 at 0.5, 0 at 1; at 0.25 it is about 0.707.
            float walk = Mathf.Sin(posePhase);
            float attack = Mathf.Sin(Mathf.Clamp01(posePhase) * Mathf.PI);

            // The branches form one else-if chain, so only the first name test that matches adds
            // angles.
            if (boneName == "Bip001 Pelvis")
            {
                // Idle and Lobby sway run on wall-clock time and ignore phase and strength.
                if (pose == GojoCpuPose.Idle || pose == GojoCpuPose.Lobby)
                {
                    pitch += Mathf.Sin(clock * 1.1f) * 1.2f;
                    roll += Mathf.Sin(clock * 0.7f) * (pose == GojoCpuPose.Lobby ? 2.2f : 0.9f);
                }
                else if (pose == GojoCpuPose.Walk)
                {
                    roll += walk * 2.5f * poseStrength;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch += 7f * poseStrength;
                    roll += walk * 4f * poseStrength;
                }
                else if (pose == GojoCpuPose.SpinKick)
                {
                    roll += attack * 28f;
                }
            }
            else if (boneName == "Bip001 Spine" || boneName == "Bip001 Spine1" || boneName == "Bip001 Spine2")
            {
                // Spine2 gets weight 1, Spine1 0.7 and Spine 0.4, spreading the bend up the spine.
                float weight = boneName.EndsWith("2") ? 1f : (boneName.EndsWith("1") ? 0.7f : 0.4f);
                if (pose == GojoCpuPose.Idle || pose == GojoCpuPose.Lobby)
                {
                    pitch += Mathf.Sin(clock * 1.1f) * 1.35f * weight;
                    roll += Mathf.Sin(clock * 0.72f) * (pose == GojoCpuPose.Lobby ? 2.4f : 0.7f) * weight;
                }
                else if (pose == GojoCpuPose.Walk)
                {
                    roll += walk * 4f * poseStrength * weight;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch += 6f * poseStrength * weight;
                    roll += walk * 7f * poseStrength * weight;
                }
                else if (pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight)
                {
                    float direction = pose == GojoCpuPose.PunchLeft ? -1f : 1f;
                    roll += direction * attack * 14f * weight;
                    pitch -= attack * 6f * weight;
                }
                else if (pose == GojoCpuPose.SpinKick)
                {
                    roll -= attack * 20f * weight;
                    pitch += attack * 8f * weight;
                }
                else if (pose == GojoCpuPose.Domain)
                {
                    pitch -= 5f * weight;
                    roll += Mathf.Sin(clock * 2.2f) * 3f * weight;
                }
            }
            else if (boneName == "Bip001 Neck" || boneName == "Bip001 Head")
            {
                float weight = boneName == "Bip001 Head" ? 1f : 0.45f;
                if (pose == GojoCpuPose.Lobby)
                {
                    pitch += (-2f + Mathf.Sin(clock * 1.1f) * 2f) * weight;
                    roll += Mathf.Sin(clock * 0.65f) * 5f * weight;
                }
                else if (pose == GojoCpuPose.Idle)
                {
                    pitch += Mathf.Sin(clock * 0.8f) * 1.15f * weight;
                    roll += Mathf.Sin(clock * 0.47f) * 1.8f * weight;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch -= 3f * poseStrength * weight;
                }
                else if (pose == GojoCpuPose.Domain)
                {
                    pitch -= 7f * weight;
                }
            }
            else if (boneName.EndsWith("Clavicle"))
            {
                // Small shrug/settle animation. Domain and Purple gently
                // bring the arms together.
                float shrug = side * 4f;
                roll += shrug;
                if (pose == GojoCpuPose.Idle || pose == GojoCpuPose.Lobby)
                {
                    yaw += side * Mathf.Sin(clock * 1.1f) * 1.1f;
                }
                if (pose == GojoCpuPose.Purple || pose == GojoCpuPose.Domain)
                {
                    roll -= side * 7f;
                }
            }
            else if (boneName.EndsWith("UpperArm"))
            {
                // Every upper arm starts from a side × 17 yaw, whatever the pose.
                yaw += side * 17f;
                if (pose == GojoCpuPose.Walk)
                {
                    roll += walk * 20f * poseStrength;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    roll += walk * 36f * poseStrength;
                    pitch -= 4f * poseStrength;
                }
                else if (pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight)
                {
                    // The striking arm gets the large swing and the other arm a smaller
                    // counter-motion. At attack 1 the striking left arm gets roll -68, yaw -14 and
                    // pitch -8; a striking right arm gets roll +68 and yaw +14.
                    bool active = (pose == GojoCpuPose.PunchLeft && left) ||
                        (pose == GojoCpuPose.PunchRight && right);
                    if (active)
                    {
                        roll -= side * attack * 68f;
                        yaw -= side * attack * 14f;
                        pitch -= attack * 8f;
                    }
                    else
                    {
                        roll -= side * attack * 22f;
                        yaw -= side * attack * 5f;
                    }
                }
                else if (pose == GojoCpuPose.Red && right)
                {
                    roll -= side * (55f + Mathf.Sin(clock * 5f) * 3f);
                    yaw -= side * 13f;
                    pitch -= 5f; // Natural finger-open cast gesture, no tension.
                }
                else if (pose == GojoCpuPose.Blue && left)
                {
                    roll -= side * (55f + Mathf.Sin(clock * 5f) * 3f);
                    yaw -= side * 13f;
                    pitch -= 5f;
                }
                else if (pose == GojoCpuPose.Purple)
                {
                    // Ramps from phase 0.16 to 0.74. At phase 0.45, InverseLerp gives 0.5,
                    // SmoothStep keeps 0.5, and roll magnitude is 46.
                    float eased = Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.16f, 0.74f, posePhase));
                    roll -= side * Mathf.Lerp(31f, 61f, eased);
                    yaw -= side * Mathf.Lerp(7f, 14f, eased);
                    pitch -= Mathf.Lerp(2f, 7f, eased);
                }
                else if (pose == GojoCpuPose.Heal)
                {
                    roll -= side * 28f;
                    yaw -= side * 8f;
                }
                else if (pose == GojoCpuPose.Domain)
                {
                    roll -= side * 46f;
                    yaw -= side * 22f;
                    pitch -= 8f;
                }
                else if (pose == GojoCpuPose.Flight)
                {
                    yaw -= side * 8f;
                    roll += side * 5f;
                }
                else if (pose == GojoCpuPose.Jump)
                {
                    roll -= side * 18f * poseStrength;
                    yaw -= side * 5f * poseStrength;
                }
                else if (pose == GojoCpuPose.SpinKick)
                {
                    yaw -= side * attack * 11f;
                    roll += side * attack * 18f;
                }
                else if (pose == GojoCpuPose.Lobby && right)
                {
                    // Only the right arm waves, following the 9-second LobbyGesture cycle.
                    float wave = LobbyGesture(clock);
                    roll -= side * wave * 48f;
                    yaw -= side * wave * 12f;
                }
            }
            else if (boneName.EndsWith("Hand"))
            {
                if (pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight)
                {
                    bool active = (pose == GojoCpuPose.PunchLeft && left) ||
                        (pose == GojoCpuPose.PunchRight && right);
                    pitch -= active ? attack * 8f : 0f;
                    roll += side * attack * 4f;
                }
                else if (pose == GojoCpuPose.Purple || pose == GojoCpuPose.Domain)
                {
                    roll -= side * 7f;
                }
                else if (pose == GojoCpuPose.Lobby && right)
                {
                    roll -= LobbyGesture(clock) * 6f;
                }
            }
            else if (boneName.EndsWith("Thigh"))
            {
                // side × walk swings the legs in opposite directions. At walk 1 in Walk, the left
                // thigh pitches +29 and the right -29, both scaled by strength.
                float phaseLimb = side * walk;
                if (pose == GojoCpuPose.Walk)
                {
                    pitch += phaseLimb * 29f * poseStrength;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch += phaseLimb * 45f * poseStrength;
                }
                else if (pose == GojoCpuPose.Jump)
                {
                    // Jump gives the two legs different fixed angles rather than mirrored ones.
                    pitch += left ? -20f * poseStrength : 27f * poseStrength;
                }
                else if (pose == GojoCpuPose.Flight)
                {
                    pitch += side * 9f;
                }
                else if (pose == GojoCpuPose.SpinKick && right)
                {
                    pitch -= attack * 82f;
                    yaw += attack * 17f;
                }
            }
            else if (boneName.EndsWith("Calf"))
            {
                float phaseLimb = side * walk;
                if (pose == GojoCpuPose.Walk)
                {
                    // The knee bends only while that leg's phase value is negative, so a leg bends
                    // in one half of its stride.
                    pitch += Mathf.Max(0f, -phaseLimb) * 34f * poseStrength;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch += Mathf.Max(0f, -phaseLimb) * 53f * poseStrength;
                }
                else if (pose == GojoCpuPose.Jump)
                {
                    pitch += left ? 26f * poseStrength : 12f * poseStrength;
                }
                else if (pose == GojoCpuPose.SpinKick && right)
                {
                    pitch += (1f - attack) * 30f;
                }
            }
            else if (boneName.EndsWith("Foot"))
            {
                float phaseLimb = side * walk;
                if (pose == GojoCpuPose.Walk)
                {
                    pitch -= phaseLimb * 8f * poseStrength;
                }
                else if (pose == GojoCpuPose.Sprint)
                {
                    pitch -= phaseLimb * 13f * poseStrength;
                }
                else if (pose == GojoCpuPose.SpinKick && right)
                {
                    pitch -= attack * 12f;
                }
            }
            else if (boneName.Contains("Finger"))
            {
                float curl = GetFingerCurl(boneName, left, right, attack);
                // A suffix beginning with 0 gets 45% of the curl as roll plus a sideways yaw;
                // every other suffix rolls by the full curl.
                if (GetFingerSuffix(boneName).StartsWith("0", StringComparison.Ordinal))
                {
                    roll -= curl * 0.45f;
                    yaw += side * curl * 0.32f;
                }
                else
                {
                    roll -= curl;
                }
            }
            else if (boneName.StartsWith("Bone", StringComparison.Ordinal) &&
                     boneIndex >= 16 && boneIndex <= 68)
            {
                float activity = pose == GojoCpuPose.Sprint || pose == GojoCpuPose.Flight ? 2.2f : 1f;
                pitch += Mathf.Sin(clock * 1.8f + boneIndex * 0.37f) * 1.2f * activity;
                roll += Mathf.Sin(clock * 1.3f + boneIndex * 0.21f) * 0.8f * activity;
            }
            else if (boneName.StartsWith("eye_", StringComparison.Ordinal))
            {
                yaw += Mathf.Sin(clock * 0.55f) * 2.2f;
                pitch += Mathf.Sin(clock * 0.38f) * 1.2f;
            }
            else if (boneName.StartsWith("meimao_", StringComparison.Ordinal))
            {
                roll += Mathf.Sin(clock * 0.8f + boneIndex) * 1.1f;
            }

            // Unity composes right-to-left, so a vector is pitched about X first, then yawed about
            // Y, then rolled about Z.
            return Quaternion.AngleAxis(roll, Vector3.forward) *
                Quaternion.AngleAxis(yaw, Vector3.up) *
                Quaternion.AngleAxis(pitch, Vector3.right);
        }


        /// <summary>
        /// Returns a curl in degrees. The first pose test that matches sets the base, then the
        /// suffix scales it for each joint.
        /// </summary>
        private float GetFingerCurl(string boneName, bool left, bool right, float attack)
        {
            // Walk and Sprint are tested before the punch case, but they cannot both be true for
            // one pose, so the order only matters as written.
            bool active = (pose == GojoCpuPose.PunchLeft && left) || (pose == GojoCpuPose.PunchRight && right);
            float curl = 4f;
            if (pose == GojoCpuPose.Walk)
            {
                curl = 8f;
            }
            else if (pose == GojoCpuPose.Sprint)
            {
                curl = 13f;
            }
            else if (active)
            {
                // The striking hand closes from 12 to 38 degrees as attack rises.
                curl = Mathf.Lerp(12f, 38f, attack);
            }
            else if (pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight)
            {
                curl = 18f;
            }
            else if (pose == GojoCpuPose.Heal)
            {
                curl = 11f;
            }
            else if (pose == GojoCpuPose.Domain)
            {
                // Domain gesture is an open palm: fingers relax and spread,
                // leaving a readable marble/orbital hand silhouette.
                string suffix = GetFingerSuffix(boneName);
                // Suffixes starting with 1 or 2 stay at 4 degrees; all others curl 20.
                curl = suffix.StartsWith("1", StringComparison.Ordinal) ||
                    suffix.StartsWith("2", StringComparison.Ordinal) ? 4f : 20f;
            }
            else if (pose == GojoCpuPose.Red || pose == GojoCpuPose.Blue || pose == GojoCpuPose.Purple)
            {
                curl = 7f;
            }
            string finger = GetFingerSuffix(boneName);
            // Only suffixes of two or more characters are scaled by their last digit: 2 gives 0.9,
            // 1 gives 0.72, anything else 0.55. For example, Sprint with suffix 02 gives 13 × 0.9
            // = 11.7.
            bool tip = finger.Length > 1 && finger.EndsWith("2", StringComparison.Ordinal);
            bool middle = finger.Length > 1 && finger.EndsWith("1", StringComparison.Ordinal);
            return curl * (tip ? 0.9f : middle ? 0.72f : 0.55f);
        }

        /// <summary>
        /// Returns a bend about Z in degrees: negative for the left arm, positive for the right.
        /// UpdateSkin smooths it before it is applied at the ForeTwist pivot and to the hand.
        /// </summary>
        private Quaternion GetElbowRotation(bool left)
        {
            float attack = Mathf.Sin(Mathf.Clamp01(posePhase) * Mathf.PI);
            bool active = (pose == GojoCpuPose.PunchLeft && left) || (pose == GojoCpuPose.PunchRight && !left);
            float bend = 7f;
            if (pose == GojoCpuPose.Walk)
            {
                bend = 10f + Mathf.Abs(Mathf.Sin(posePhase)) * 9f * poseStrength;
            }
            else if (pose == GojoCpuPose.Sprint)
            {
                bend = 28f + Mathf.Abs(Mathf.Sin(posePhase)) * 12f * poseStrength;
            }
            else if (active)
            {
                // The striking arm straightens as the punch lands, from 46 degrees at attack 0
                // down to 5 at attack 1.
                bend = Mathf.Lerp(46f, 5f, attack);
            }
            else if (pose == GojoCpuPose.PunchLeft || pose == GojoCpuPose.PunchRight)
            {
                bend = 42f;
            }
            else if (pose == GojoCpuPose.Red || pose == GojoCpuPose.Blue)
            {
                bend = 19f;
            }
            else if (pose == GojoCpuPose.Purple)
            {
                float eased = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.16f, 0.74f, posePhase));
                bend = Mathf.Lerp(24f, 55f, eased);
            }
            else if (pose == GojoCpuPose.Domain)
            {
                bend = 40f;
            }
            else if (pose == GojoCpuPose.Heal)
            {
                bend = 31f;
            }
            else if (pose == GojoCpuPose.Jump)
            {
                bend = 24f;
            }
            else if (pose == GojoCpuPose.Flight)
            {
                bend = 13f;
            }
            else if (pose == GojoCpuPose.SpinKick)
            {
                bend = 30f;
            }
            else if (pose == GojoCpuPose.Lobby && !left)
            {
                // Only the right elbow in Lobby adds to the default 7 degrees, reaching 37 at the
                // top of the wave.
                bend += LobbyGesture(Time.time) * 30f;
            }
            return Quaternion.AngleAxis(-(left ? 1f : -1f) * bend, Vector3.forward);
        }
        /// <summary>
        /// Returns the text after the first "Finger", or an empty string when there is none, so the
        /// prefix tests in the callers simply fail. For example, a name ending Finger12 gives "12".
        /// </summary>
        private static string GetFingerSuffix(string boneName)
        {
            int marker = boneName.IndexOf("Finger", StringComparison.Ordinal);
            if (marker < 0)
            {
                return string.Empty;
            }
            return boneName.Substring(marker + "Finger".Length);
        }

        /// <summary>
        /// Matches names ending ForeTwist1, not ForeTwist. All other bones with a spring rotate
        /// about their origin in mesh space.
        /// </summary>
        private static bool UsesLocalRotation(string boneName)
        {
            // Fingers, hands and the forearm twist rotate about the bone's
            // local axes.  Locators and cloth bones retain own-origin spin.
            return boneName.Contains("Finger") || boneName.EndsWith("Hand", StringComparison.Ordinal) ||
                boneName.EndsWith("ForeTwist1", StringComparison.Ordinal);
        }

        private Vector3 GetFacialTranslation(int boneIndex, string boneName, float clock)
        {
            // Rare blink pulse plus a minute all-pose smile response for the
            // Purple mouth.  No bone scaling and no grouped ears/hair motion.
            float blink = Mathf.Pow(
                Mathf.Clamp01(Mathf.Sin(clock * 1.45f - 0.6f)), 22f);
            float smile = Mathf.Sin(clock * 1.1f);
            if (boneName.StartsWith("jiemao_", StringComparison.Ordinal))
            {
                return new Vector3(0f, 0f, -0.006f * blink);
            }
            if (boneName == "zui")
            {
                float purple = pose == GojoCpuPose.Purple ||
                    pose == GojoCpuPose.Domain ? 1f : 0f;
                return new Vector3(0f, -0.002f * purple,
                    -0.0025f * (0.5f + smile * 0.5f));
            }
            if (boneName.StartsWith("zui_", StringComparison.Ordinal))
            {
                // The sign of the bone's bind-pose X offset chooses the direction. Unity's
                // Mathf.Sign returns 1 for zero, so a bone at X 0 moves toward +X.
                float side = bindGlobalMatrices != null &&
                    (uint)boneIndex < (uint)bindGlobalMatrices.Length
                        ? bindGlobalMatrices[boneIndex].m03 : 0f;
                // Only the Lobby pose moves these bones; every other pose returns a zero offset.
                float amount = pose == GojoCpuPose.Lobby
                    ? 0.0015f * (0.5f + Mathf.Sin(clock * 0.7f) * 0.5f) : 0f;
                return new Vector3(Mathf.Sign(side) * amount, 0f, amount * 0.7f);
            }
            if (boneName.StartsWith("meimao_", StringComparison.Ordinal))
            {
                return new Vector3(0f,
                    0f,
                    Mathf.Sin(clock * 0.8f + boneIndex) * 0.001f);
            }
            return Vector3.zero;
        }

        private void LogMotionDiagnostic()
        {
            // Runs once, no earlier than six frames after Start, and only when a frame has
            // actually been skinned.
            if (diagnosticLogged || Time.frameCount < diagnosticFrame)
            {
                return;
            }
            diagnosticLogged = true;
            float maximum = 0f;
            for (int i = 0; i < deformedVertices.Length; i++)
            {
                // The largest distance any vertex has moved from bind pose, logged to confirm that
                // deformation is happening.
                maximum = Mathf.Max(maximum, (deformedVertices[i] - sourceVertices[i]).magnitude);
            }
            Plugin.Log.LogInfo("virtual joints: active obj=" + name +
                " maxVertexMotion=" + maximum.ToString("F4") + "m");
        }

        private Vector3 TransformPoint(int localBoneIndex, Vector3 point)
        {
            // An index outside the skin matrices leaves the point undeformed, but it still
            // contributes with its weight.
            if ((uint)localBoneIndex >= (uint)meshSkinMatrices.Length)
            {
                return point;
            }
            return meshSkinMatrices[localBoneIndex].MultiplyPoint3x4(point);
        }

        private Vector3 TransformVector(int localBoneIndex, Vector3 vector)
        {
            if ((uint)localBoneIndex >= (uint)meshSkinMatrices.Length)
            {
                return vector;
            }
            return meshSkinMatrices[localBoneIndex].MultiplyVector(vector);
        }

        private static Matrix4x4 RotateAtOwnPivot(Matrix4x4 matrix, Quaternion rotation)
        {
            Vector3 pivot = matrix.GetColumn(3);
            return RotateAtPivot(matrix, rotation, pivot);
        }

        /// <summary>
        /// Translates the pivot to the origin, rotates, and translates back, all on the left, so
        /// the rotation uses mesh-space axes. The matrix's own origin moves unless it sits at the
        /// pivot.
        /// </summary>
        private static Matrix4x4 RotateAtPivot(Matrix4x4 matrix, Quaternion rotation, Vector3 pivot)
        {
            return Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(rotation) *
                Matrix4x4.Translate(-pivot) * matrix;
        }

        // Source FBX imports occasionally contain degenerate quaternions/scales in
        // uninitialized bones.  Converting them preserves this bone's rigid
        // transform without pulling valid weighted vertices bind-pose-ward.
        private static Quaternion NormalizeSafe(Quaternion rotation)
        {
            float length = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y +
                rotation.z * rotation.z + rotation.w * rotation.w);
            // Near-zero, NaN or infinite lengths fall back to identity instead of dividing by
            // nothing.
            if (length < 0.0001f || float.IsNaN(length) || float.IsInfinity(length))
            {
                return Quaternion.identity;
            }
            float inverse = 1f / length;
            return new Quaternion(rotation.x * inverse, rotation.y * inverse,
                rotation.z * inverse, rotation.w * inverse);
        }

        private static Vector3 SanitizeScale(Vector3 scale)
        {
            return new Vector3(SanitizeScaleAxis(scale.x), SanitizeScaleAxis(scale.y),
                SanitizeScaleAxis(scale.z));
        }

        private static float SanitizeScaleAxis(float value)
        {
            // NaN, infinite and near-zero axes become 1, so the bind matrix can still be inverted.
            // Negative scales keep their sign.
            if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) < 0.0001f)
            {
                return 1f;
            }
            return value;
        }

        /// <summary>
        /// A 9-second cycle that rises between 2.2 and 3.2 s, holds at 1, and falls between 5.2 and
        /// 6.2 s. At 2.7 s the value is 0.5; at 4 s it is 1.
        /// </summary>
        private static float LobbyGesture(float clock)
        {
            float cycle = Mathf.Repeat(clock, 9f);
            float lift = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.2f, 3.2f, cycle));
            float lower = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5.2f, 6.2f, cycle));
            return lift * (1f - lower);
        }

        private void RestoreBindPose()
        {
            // Writes the unmodified arrays back, so a failed skinner shows the rest pose instead
            // of a partly deformed one.
            if (runtimeMesh && sourceVertices != null)
            {
                runtimeMesh.vertices = sourceVertices;
                if (sourceNormals != null && sourceNormals.Length == sourceVertices.Length)
                {
                    runtimeMesh.normals = sourceNormals;
                }
            }
        }

        private void OnDestroy()
        {
            // Only the clone is destroyed; the original shared mesh asset is left alone.
            if (runtimeMesh)
            {
                Destroy(runtimeMesh);
            }
        }
    }
}
