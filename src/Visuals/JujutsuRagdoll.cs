using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Turns a posed mannequin into a body. When the character dies, the
    /// behaviours that were holding it in its pose are switched off and each
    /// main bone gets a collider and a rigidbody, joined to its parent bone,
    /// so the body falls and collapses.
    ///
    /// The bones are real ones: the mannequin is the exported rig, so the
    /// collider on the forearm is on the forearm.
    ///
    /// A model that never dies never pays for any of this.
    /// </summary>
    internal sealed class JujutsuRagdoll : MonoBehaviour
    {
        /// <summary>
        /// In metres per second. A body moving at 20 m/s starts every piece at 7 m/s in the same
        /// direction.
        /// </summary>
        private const float InheritedSpeedCap = 7f;

        private HealthComponent health;
        private RoR2.CharacterBody owner;
        private bool ragdolled;
        private bool sawAlive;
        private int deadFrames;

        internal void Configure(HealthComponent healthComponent, RoR2.CharacterBody body)
        {
            health = healthComponent;
            owner = body;
        }

        private void LateUpdate()
        {
            if (ragdolled)
            {
                return;
            }

            // Without a Configure call, or after either reference is destroyed, both are found
            // again from the parents. With no HealthComponent found, the check waits for a later
            // frame.
            if (!health || !owner)
            {
                CharacterModel model = GetComponentInParent<CharacterModel>(true);
                owner = model ? model.body : null;
                health = owner ? owner.healthComponent : GetComponentInParent<HealthComponent>();
                if (!health)
                {
                    return;
                }
            }

            if (health.alive)
            {
                sawAlive = true;
                deadFrames = 0;
                return;
            }

            // Only a death seen happening builds the ragdoll. A model already dead on the first
            // frame it is checked keeps its pose.
            if (!sawAlive)
            {
                return;
            }

            // The first frames of dead can be the moment of death itself; from
            // the third on the model is meant to be showing the dead pose.
            if (++deadFrames < 3)
            {
                return;
            }

            // Set before Begin, so the build is tried only once. When Hips is missing, the model
            // keeps its pose and this check never runs again.
            ragdolled = true;
            Plugin.Log.LogInfo(
                $"ragdoll: begin model={name} deadFrames={deadFrames} " +
                $"body={(owner ? owner.GetDisplayName() : "unknown")}");
            Begin();
        }

        private void Begin()
        {
            Dictionary<string, Transform> bones = FindBones();
            if (!bones.TryGetValue("mixamorig:Hips", out Transform pelvis))
            {
                Plugin.Log.LogWarning($"ragdoll: no bone=mixamorig:Hips model={name} build=skipped");
                return;
            }

            // The posers are switched off before any rigidbody exists, so nothing keeps writing
            // the bones once physics moves them.
            int stopped = ReleaseBones();
            Vector3 inherited = owner && owner.characterMotor ? owner.characterMotor.velocity : Vector3.zero;
            if (inherited.sqrMagnitude > InheritedSpeedCap * InheritedSpeedCap)
            {
                inherited = inherited.normalized * InheritedSpeedCap;
            }

            Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
            int built = 0;
            // A bone missing from the rig drops its segment. A missing tip falls back to the
            // default length in Build.
            foreach (var segment in Segments)
            {
                if (!bones.TryGetValue(segment.bone, out Transform bone))
                {
                    continue;
                }
                bones.TryGetValue(segment.tip, out Transform tip);
                Rigidbody body = Build(bone, tip, segment.mass, inherited);
                if (body)
                {
                    bodies[segment.bone] = body;
                    built++;
                }
            }

            // Joints are made after every body exists, so a child finds its parent whatever the
            // order of Segments. When either side is missing, that piece falls unjoined.
            foreach (var pair in JointParent)
            {
                if (bodies.TryGetValue(pair.Key, out Rigidbody child) && bodies.TryGetValue(pair.Value, out Rigidbody parent))
                {
                    Connect(child, parent, pair.Key);
                }
            }

            Plugin.Log.LogInfo(
                $"ragdoll: built model={name} segments={built} bodies={bodies.Count} " +
                $"posersStopped={stopped} inheritedSpeed={inherited.magnitude:0.0}m/s");
        }

        private Dictionary<string, Transform> FindBones()
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            {
                // The first bone of a name in hierarchy order wins, so a second copy of the rig
                // further down is never used.
                if (transform.name.StartsWith("mixamorig:", System.StringComparison.Ordinal) &&
                    !bones.ContainsKey(transform.name))
                {
                    bones[transform.name] = transform;
                }
            }
            return bones;
        }

        private int ReleaseBones()
        {
            int stopped = 0;

            // Posers on the model's parents.
            foreach (MonoBehaviour behaviour in GetComponentsInParent<MonoBehaviour>(true))
            {
                if (behaviour && behaviour != this && PosesBones(behaviour))
                {
                    behaviour.enabled = false;
                    stopped++;
                }
            }

            // Posers on the model and its children.
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour && behaviour != this && PosesBones(behaviour))
                {
                    behaviour.enabled = false;
                    stopped++;
                }
            }

            return stopped;
        }

        /// <summary>
        /// What puts a model into a held pose and keeps it there. Anything else
        /// on the prefab is left alone.
        /// </summary>
        private static bool PosesBones(MonoBehaviour behaviour)
        {
            // Matched by type name, so this file needs no reference to those types. A renamed
            // poser no longer matches and keeps holding its bones.
            return behaviour.GetType().Name switch
            {
                "GojoModelAnimator" => true,
                "SukunaMixamoAnimationDriver" => true,
                "JujutsuFootPlanting" => true,
                "JujutsuNeckFit" => true,
                "SukunaHeianArms" => true,
                "GojoArmClearance" => true,
                "GojoOutfitRig" => true,
                "MahoragaPlume" => true,
                "MahoragaWheel" => true,
                _ => false
            };
        }

        /// <summary>
        /// A capsule along the segment, following the bone to its tip: the spine
        /// is long, a forearm is short, and a collider that did not agree with the
        /// bone it sits on would be a wall of air in the middle of the body.
        /// </summary>
        private Rigidbody Build(Transform segment, Transform tip, float mass, Vector3 inherited)
        {
            // Without a tip, or with a tip under 2 cm away, the segment is taken as 0.2 m long.
            float length = tip ? Vector3.Distance(segment.position, tip.position) : 0.2f;
            if (length < 0.02f)
            {
                length = 0.2f;
            }

            CapsuleCollider capsule = segment.gameObject.AddComponent<CapsuleCollider>();
            // In the bone's own space. With no tip, the capsule runs along local up.
            Vector3 toTip = tip ? segment.InverseTransformPoint(tip.position) : Vector3.up * length;
            capsule.direction = LongestAxis(toTip);
            capsule.height = length;
            // A 0.3 m forearm gets a 0.066 m radius. Below about 0.18 m, the 0.04 m floor applies.
            capsule.radius = Mathf.Max(0.04f, length * 0.22f);
            // Centred halfway, the capsule spans from the bone to its tip.
            capsule.center = toTip * 0.5f;

            Rigidbody body = segment.gameObject.AddComponent<Rigidbody>();
            body.mass = mass;
            body.angularDrag = 2.5f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps small, fast pieces from passing through the ground in one
            // step.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.velocity = inherited;

            // On its own layer, so it never blocks the ground everything else
            // walks on.
            segment.gameObject.layer = LayerIndex.ragdoll.intVal;
            return body;
        }

        private static int LongestAxis(Vector3 local)
        {
            Vector3 abs = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
            // Ties go to X, then Y: (0.1, -0.3, 0.2) gives 1, the Y axis.
            return abs.x >= abs.y && abs.x >= abs.z ? 0 : abs.y >= abs.z ? 1 : 2;
        }

        /// <summary>
        /// The joint carries the bend. A limb swinging two ways at once folds
        /// through itself, which reads as the body being brittle rather than
        /// heavy; each joint leans generously one way and only enough the other.
        /// </summary>
        private static void Connect(Rigidbody child, Rigidbody parent, string bone)
        {
            CharacterJoint joint = child.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = parent;
            joint.enablePreprocessing = false;
            // Twist turns about the child's local X, so the limb bend above is a twist range.
            joint.axis = Vector3.right;
            joint.swingAxis = Vector3.up;

            // Leg matches the lower legs only. UpLeg is left out, so thighs get the looser limits.
            bool limb = bone.EndsWith("ForeArm", System.StringComparison.Ordinal) ||
                        (bone.EndsWith("Leg", System.StringComparison.Ordinal) &&
                         !bone.EndsWith("UpLeg", System.StringComparison.Ordinal));
            bool neck = bone.EndsWith("Spine2", System.StringComparison.Ordinal) ||
                        bone.EndsWith("Head", System.StringComparison.Ordinal);

            // Limbs twist from -5 to 100 degrees and swing 5, so elbows and knees bend one way.
            // Spine2 and Head turn 20 each way and swing 15. The rest turn 60 each way and swing
            // 50.
            SoftJointLimit twist = new SoftJointLimit { limit = limb ? -5f : (neck ? -20f : -60f) };
            SoftJointLimit twistHigh = new SoftJointLimit { limit = limb ? 100f : (neck ? 20f : 60f) };
            SoftJointLimit swing = new SoftJointLimit { limit = limb ? 5f : (neck ? 15f : 50f) };

            joint.lowTwistLimit = twist;
            joint.highTwistLimit = twistHigh;
            joint.swing1Limit = swing;
            joint.swing2Limit = swing;
        }

        // name, tip bone, mass
        private static readonly (string bone, string tip, float mass)[] Segments =
        {
            ("mixamorig:Hips", "mixamorig:Spine2", 14f),
            ("mixamorig:Spine2", "mixamorig:Neck", 16f),
            ("mixamorig:Head", "mixamorig:HeadTop_End", 5f),
            ("mixamorig:LeftArm", "mixamorig:LeftForeArm", 3f),
            ("mixamorig:LeftForeArm", "mixamorig:LeftHand", 2f),
            ("mixamorig:RightArm", "mixamorig:RightForeArm", 3f),
            ("mixamorig:RightForeArm", "mixamorig:RightHand", 2f),
            ("mixamorig:LeftUpLeg", "mixamorig:LeftLeg", 7f),
            ("mixamorig:LeftLeg", "mixamorig:LeftFoot", 5f),
            ("mixamorig:RightUpLeg", "mixamorig:RightLeg", 7f),
            ("mixamorig:RightLeg", "mixamorig:RightFoot", 5f),
        };

        // child bone -> the bone it hangs off
        private static readonly Dictionary<string, string> JointParent = new Dictionary<string, string>
        {
            { "mixamorig:Spine2", "mixamorig:Hips" },
            { "mixamorig:Head", "mixamorig:Spine2" },
            { "mixamorig:LeftArm", "mixamorig:Spine2" },
            { "mixamorig:LeftForeArm", "mixamorig:LeftArm" },
            { "mixamorig:RightArm", "mixamorig:Spine2" },
            { "mixamorig:RightForeArm", "mixamorig:RightArm" },
            { "mixamorig:LeftUpLeg", "mixamorig:Hips" },
            { "mixamorig:LeftLeg", "mixamorig:LeftUpLeg" },
            { "mixamorig:RightUpLeg", "mixamorig:Hips" },
            { "mixamorig:RightLeg", "mixamorig:RightUpLeg" },
        };
    }
}
