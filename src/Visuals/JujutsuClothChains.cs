/*
 * Gives cloth strips spring-driven secondary motion each frame, after animation has posed the
 * skeleton. Attach scans a skeleton with a name pattern and records each matching joint's rest
 * rotation, tail offset and bend limit. It also records ties between side-by-side joints, body
 * capsules and optional lift vectors, then adds the component to the container. LateUpdate lazily
 * builds its working arrays and walks the rows in order, so each row reads bones its parent rows
 * have already turned. For each row it integrates the tips, then runs tie, bend-limit and capsule
 * constraints, and finally rotates the bones to aim at the tips.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Secondary motion for cloth strips, applied after animation: every joint is
    // first put back to its rest rotation, then its tip is simulated as a damped
    // spring toward the rest tip, tied to its neighbours in the row, clamped to a
    // bend limit and pushed out of the body's capsules, and the joint is turned
    // to aim at the result.
    [DefaultExecutionOrder(525)]
    internal sealed class JujutsuClothChains : MonoBehaviour
    {
        /// <summary>
        /// Default spring strength used when a lattice gives none; it seeds the serialized pull
        /// field, which scales the tip's offset from its rest tip into an acceleration.
        /// </summary>
        private const float Stiffness = 55f;
        private const float Damping = 60f;
        private const float AirDrag = 0.1f;
        /// <summary>
        /// Cap on how much faster than its head a tip may move; with a tip 1.0 faster, the
        /// difference is scaled down to 0.4.
        /// </summary>
        private const float MaxTipSpeed = 0.4f;
        private const float Gravity = 9.81f;
        // How fast the body may carry the cloth along; displacement beyond this
        // is added to the tips as well, so a fast glide does not snap them back.
        private const float MaxFeltSpeed = 8f;
        // Bend limit for a joint whose parent is not part of the chain.
        private const float RootBendDegrees = 120f;
        // Bend limit for a joint that follows another joint of the chain.
        private const float LinkBendDegrees = 50f;
        // Stretch the ties allow before they pull.
        private const float TieSlack = 1.2f;
        /// <summary>
        /// Number of tie-then-constrain passes per row per frame; more passes let ties and limits
        /// agree more closely, at more cost.
        /// </summary>
        private const int Iterations = 2;
        // Longest time step simulated in one frame.
        private const float MaxStep = 0.05f;
        /// <summary>
        /// Trace writes at most this many log lines per enabled lifetime of the instance, spaced by
        /// TraceInterval seconds.
        /// </summary>
        private const int TraceReports = 3;
        private const float TraceInterval = 4f;

        [SerializeField]
        private string label;
        [SerializeField]
        private Transform[] bones;
        /// <summary>
        /// Row number of each joint; Attach sorts joints so equal rows are contiguous, which
        /// EnsureState relies on to find row boundaries.
        /// </summary>
        [SerializeField]
        private int[] rows;
        /// <summary>
        /// Offset from each joint to its tip in the joint's own local space, before the container's
        /// scale is applied.
        /// </summary>
        [SerializeField]
        private Vector3[] tails;
        [SerializeField]
        private Quaternion[] rests;
        /// <summary>
        /// Bend limits in radians, as Attach converts them; RotateTowards in LateUpdate takes them
        /// as its maximum angle.
        /// </summary>
        [SerializeField]
        private float[] limits;
        /// <summary>
        /// Index of the first joint of each tie; ties are stored in ascending order of this index,
        /// so each row's ties form one run.
        /// </summary>
        [SerializeField]
        private int[] tieFirst;
        [SerializeField]
        private int[] tieSecond;
        /// <summary>
        /// Unscaled rest distance between the two tied tips, measured in the container's local
        /// space.
        /// </summary>
        [SerializeField]
        private float[] tieRest;
        [SerializeField]
        private Transform[] capsuleFrom;
        [SerializeField]
        private Transform[] capsuleTo;
        [SerializeField]
        private float[] capsuleRadius;
        /// <summary>
        /// When set and not active in the hierarchy, the strips are returned to rest and not
        /// simulated.
        /// </summary>
        [SerializeField]
        private GameObject worn;
        [SerializeField]
        private bool always;
        /// <summary>
        /// For each joint, its nearest ancestor outside the chain; its rotation carries that
        /// joint's lift vector.
        /// </summary>
        [SerializeField]
        private Transform[] anchors;
        /// <summary>
        /// Per-joint lift, expressed in the anchor's frame, added to the tip's pull after scaling
        /// by Gravity; zero vectors leave a joint unaffected.
        /// </summary>
        [SerializeField]
        private Vector3[] restLift;

        /// <summary>
        /// Simulated world-space tip positions; null until EnsureState succeeds, which is how
        /// EnsureState knows it already ran.
        /// </summary>
        private Vector3[] tips;
        private Vector3[] velocities;
        private Vector3[] lastHeads;
        private Vector3[] heads;
        /// <summary>
        /// Tip positions at the start of the frame's integration, used to turn the final
        /// constrained displacement into the next velocity.
        /// </summary>
        private Vector3[] before;
        private Vector3[] rigidDirections;
        private Quaternion[] rigidRotations;
        private float[] lengths;
        /// <summary>
        /// Index of each row's first joint plus a final entry equal to the joint count, so row r
        /// spans rowStarts[r] up to rowStarts[r + 1].
        /// </summary>
        private int[] rowStarts;
        /// <summary>
        /// Parallel to rowStarts: ties of row r run from tieStarts[r] up to tieStarts[r + 1].
        /// </summary>
        private int[] tieStarts;
        private Vector3[] capsuleA;
        private Vector3[] capsuleB;
        private float[] capsuleR;
        private Vector3 lastBody;
        /// <summary>
        /// False until one frame has seeded the tips at rest; while false, no integration or
        /// constraints run.
        /// </summary>
        private bool started;
        /// <summary>
        /// True once bones have been rotated by the simulation, so Relax only runs when there is a
        /// pose to undo.
        /// </summary>
        private bool posed;
        private float nextTrace;
        private float peakSwing;

        private void OnEnable()
        {
            // Clearing started makes the next frame reseed every tip at its rest position instead
            // of continuing from stale state.
            started = false;
            peakSwing = 0f;
            nextTrace = Time.time + TraceInterval;
        }

        /// <summary>
        /// Validates the serialized arrays once and allocates the working state; any length
        /// mismatch or destroyed bone returns false, and LateUpdate then disables the component.
        /// </summary>
        private bool EnsureState()
        {
            // After the first success nothing is re-checked, so a bone destroyed later is not
            // caught here.
            if (tips != null) return true;
            if (bones == null || bones.Length == 0 || rows == null || rows.Length != bones.Length
                || tails == null || tails.Length != bones.Length
                || rests == null || rests.Length != bones.Length
                || limits == null || limits.Length != bones.Length) return false;
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i]) return false;
            }
            int n = bones.Length;
            tips = new Vector3[n];
            velocities = new Vector3[n];
            lastHeads = new Vector3[n];
            heads = new Vector3[n];
            before = new Vector3[n];
            rigidDirections = new Vector3[n];
            rigidRotations = new Quaternion[n];
            lengths = new float[n];
            // Row boundaries: a new start wherever the row number changes. For rows 0,0,1,1,1 this
            // gives starts 0, 2 and 5.
            var starts = new List<int> { 0 };
            for (int i = 1; i < n; i++)
            {
                if (rows[i] != rows[i - 1]) starts.Add(i);
            }
            starts.Add(n);
            rowStarts = starts.ToArray();
            int ties = tieFirst != null ? tieFirst.Length : 0;
            tieStarts = new int[rowStarts.Length];
            int tie = 0;
            // Advances through the sorted ties until one whose first joint lies past the row's
            // end, so each row claims the ties that begin inside it.
            for (int r = 0; r < rowStarts.Length - 1; r++)
            {
                tieStarts[r] = tie;
                while (tie < ties && tieFirst[tie] < rowStarts[r + 1]) tie++;
            }
            // The closing entry marks the end of the last row's ties.
            tieStarts[rowStarts.Length - 1] = tie;
            int caps = capsuleFrom != null ? capsuleFrom.Length : 0;
            capsuleA = new Vector3[caps];
            capsuleB = new Vector3[caps];
            capsuleR = new float[caps];
            return true;
        }

        /// <summary>
        /// On unless the worn piece is hidden; always skips the config check, and a missing config
        /// entry counts as enabled.
        /// </summary>
        private bool SwitchedOn()
        {
            if (worn && !worn.activeInHierarchy) return false;
            return always || GojoSatoruMod.Content.JujutsuConfig.ClothPhysics == null
                          || GojoSatoruMod.Content.JujutsuConfig.ClothPhysics.Value;
        }

        /// <summary>
        /// Puts every joint back to its recorded rest rotation and forces a reseed when simulation
        /// resumes.
        /// </summary>
        private void Relax()
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i]) bones[i].localRotation = rests[i];
            }
            posed = false;
            started = false;
        }

        private void LateUpdate()
        {
            // Invalid setup turns the component off for good rather than failing every frame.
            if (!EnsureState()) { enabled = false; return; }
            if (!SwitchedOn())
            {
                if (posed) Relax();
                return;
            }
            // Clamping the step keeps a long frame hitch from flinging the tips; a zero step skips
            // the frame.
            float dt = Mathf.Min(Time.deltaTime, MaxStep);
            if (dt <= 0f) return;
            // This container's own scale, which the bone hierarchy sits under.
            float scale = Mathf.Abs(transform.lossyScale.x);
            Vector3 body = transform.position;
            if (started)
            {
                // When the body moves faster than MaxFeltSpeed, the excess is moved with the tips.
                // With dt 0.02 the allowance is 0.16, so a 0.4 glide shifts every tip and head by
                // 0.24 and the springs only feel 0.16.
                Vector3 glide = body - lastBody;
                float felt = glide.magnitude;
                float allowed = MaxFeltSpeed * dt;
                if (felt > allowed)
                {
                    Vector3 removed = glide * (1f - allowed / felt);
                    for (int i = 0; i < tips.Length; i++)
                    {
                        tips[i] += removed;
                        lastHeads[i] += removed;
                    }
                }
            }
            lastBody = body;
            for (int i = 0; i < capsuleA.Length; i++)
            {
                // A capsule with a destroyed end gets radius zero, which PushOut treats as no
                // capsule.
                if (!capsuleFrom[i] || !capsuleTo[i]) { capsuleR[i] = 0f; continue; }
                capsuleA[i] = capsuleFrom[i].position;
                capsuleB[i] = capsuleTo[i].position;
                capsuleR[i] = capsuleRadius[i] * scale;
            }
            // Per-step velocity decay factors; with dt 0.02, retain is about 0.30 and drag about
            // 0.998.
            float retain = Mathf.Exp(-Damping * dt);
            float drag = Mathf.Exp(-AirDrag * dt);
            Vector3 gravity = Vector3.down * Gravity;
            // Lift only applies when both lift arrays match the joint count.
            var rigid = anchors != null && restLift != null
                && anchors.Length == bones.Length && restLift.Length == bones.Length;
            var worst = 0f;
            // Row by row, so each row is read off the bones the rows before it
            // have already posed.
            for (int r = 0; r < rowStarts.Length - 1; r++)
            {
                int start = rowStarts[r];
                int end = rowStarts[r + 1];
                // The row's rest geometry from its bones as they stand, read
                // before any joint of the row moves.
                for (int i = start; i < end; i++)
                {
                    var bone = bones[i];
                    // Resetting to rest before reading makes the world rotation reflect only the
                    // parent's pose, including swings applied to earlier rows this frame.
                    bone.localRotation = rests[i];
                    Quaternion rotation = bone.rotation;
                    Vector3 position = bone.position;
                    Vector3 tail = rotation * tails[i];
                    // Scaling by the container's x scale keeps tail lengths in world units when
                    // the rig is resized.
                    float tailLength = tails[i].magnitude * scale;
                    Vector3 direction = tail.sqrMagnitude > 1e-12f
                        ? tail.normalized : Vector3.down;
                    rigidRotations[i] = rotation;
                    rigidDirections[i] = direction;
                    heads[i] = position;
                    lengths[i] = tailLength;
                    Vector3 rest = position + direction * tailLength;
                    // First frame: every tip starts at rest, still, and later constraint and
                    // velocity steps for the row are skipped.
                    if (!started)
                    {
                        tips[i] = rest;
                        velocities[i] = Vector3.zero;
                        lastHeads[i] = position;
                        before[i] = rest;
                        continue;
                    }
                    // Head velocity over the step, from where the head was last frame.
                    Vector3 felt = (position - lastHeads[i]) / dt;
                    lastHeads[i] = position;
                    // The tip's own velocity decays toward the head's.
                    Vector3 held = felt + (velocities[i] - felt) * retain;
                    Vector3 pulls = gravity;
                    if (rigid && anchors[i])
                        pulls += Gravity * (anchors[i].rotation * restLift[i]);
                    // Semi-implicit Euler: the velocity gets air drag plus spring acceleration
                    // toward the rest tip, gravity and lift, then the tip moves by the new
                    // velocity.
                    held = held * drag + (pull * (rest - tips[i]) + pulls) * dt;
                    // The tip moves at most MaxTipSpeed faster than its head.
                    Vector3 cross = held - felt;
                    float crossing = cross.magnitude;
                    if (crossing > MaxTipSpeed)
                        held = felt + cross * (MaxTipSpeed / crossing);
                    // Kept so the velocity can be recomputed later from where the tip truly ends
                    // up after constraints.
                    before[i] = tips[i];
                    tips[i] += held * dt;
                }
                if (started)
                {
                    // Ties only pull when stretched beyond TieSlack times their rest length. With
                    // rest 0.1 and scale 1 the allowance is 0.12; at distance 0.2 each tip moves
                    // 0.04 toward the other.
                    for (int pass = 0; pass < Iterations; pass++)
                    {
                        for (int t = tieStarts[r]; t < tieStarts[r + 1]; t++)
                        {
                            int a = tieFirst[t];
                            int b = tieSecond[t];
                            Vector3 gap = tips[b] - tips[a];
                            float distance = gap.magnitude;
                            float allow = tieRest[t] * scale * TieSlack;
                            // Near-zero distances are skipped to avoid dividing by zero.
                            if (distance <= allow || distance <= 1e-6f) continue;
                            Vector3 slack = gap * (0.5f * (distance - allow) / distance);
                            tips[a] += slack;
                            tips[b] -= slack;
                        }
                        // Each tip back onto its joint's length, within the bend
                        // limit from the rest direction, and outside every capsule.
                        for (int i = start; i < end; i++)
                        {
                            Vector3 tip = Aim(i);
                            // Bends the aim toward the tip by at most the joint's limit from its
                            // rest direction; a zero magnitude delta keeps the unit length of the
                            // rest direction.
                            tip = Vector3.RotateTowards(rigidDirections[i], tip,
                                limits[i], 0f);
                            Vector3 push = heads[i] + tip * lengths[i];
                            // Capsules are tested in order, so a push out of one can land inside
                            // another one already tested.
                            for (int c = 0; c < capsuleA.Length; c++)
                                push = PushOut(push, capsuleA[c], capsuleB[c],
                                    capsuleR[c]);
                            tips[i] = push;
                        }
                    }
                }
                // Final pass re-projects each tip to its joint's exact length and sets bone
                // rotations, which later rows then read as their parents' pose.
                for (int i = start; i < end; i++)
                {
                    Vector3 aimed = Aim(i);
                    tips[i] = heads[i] + aimed * lengths[i];
                    // Velocity comes from the net displacement after ties, limits and capsules, so
                    // constraint corrections carry into the next frame.
                    if (started) velocities[i] = (tips[i] - before[i]) / dt;
                    // Largest angle this frame between any joint's rest direction and its aim, fed
                    // into peakSwing for the trace.
                    worst = Mathf.Max(worst, Vector3.Angle(rigidDirections[i], aimed));
                    // Child joints read this joint's swing as their own: their
                    // heads travel with this world rotation.
                    bones[i].rotation = Quaternion.FromToRotation(rigidDirections[i],
                        aimed) * rigidRotations[i];
                }
            }
            // Set only after the whole frame, so the seeding frame seeds every row before any
            // integration begins.
            started = true;
            posed = true;
            peakSwing = Mathf.Max(peakSwing, worst);
            Trace();
        }

        // Direction from the joint's head to its tip, or the rest direction when
        // the two coincide.
        private Vector3 Aim(int i)
        {
            Vector3 aim = tips[i] - heads[i];
            return aim.sqrMagnitude > 1e-12f ? aim.normalized : rigidDirections[i];
        }

        // Moves a point that lies inside the capsule out to its surface, away from
        // the nearest point on the segment; leaves it unchanged otherwise.
        private static Vector3 PushOut(Vector3 point, Vector3 a, Vector3 b, float radius)
        {
            // Zero or negative radius means the capsule is skipped.
            if (radius <= 0f) return point;
            Vector3 segment = b - a;
            // Projects the point onto the segment, clamped to its ends; the max guards a
            // degenerate segment where both ends coincide.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, segment)
                / Mathf.Max(segment.sqrMagnitude, 1e-12f));
            Vector3 nearest = a + segment * t;
            Vector3 away = point - nearest;
            float distance = away.magnitude;
            // A point exactly on the segment has no direction to push along, so it is left where
            // it is.
            if (distance >= radius || distance < 1e-6f) return point;
            return nearest + away * (radius / distance);
        }

        private void Trace()
        {
            // Logs at most once per TraceInterval and at most TraceReports times, then resets the
            // peak so each report covers only its own interval.
            if (tracesLeft <= 0 || Time.time < nextTrace) return;
            tracesLeft--;
            nextTrace = Time.time + TraceInterval;
            Plugin.Log.LogInfo("cloth: live root=" + transform.root.name
                + " label=" + label + " joints=" + bones.Length
                + " peakSwingDeg=" + peakSwing.ToString("0.0")
                + " limitDeg=" + RootBendDegrees.ToString("0"));
            peakSwing = 0f;
        }

        /// <summary>
        /// Per-instance spring strength, set by Attach from the lattice or left at Stiffness.
        /// </summary>
        [SerializeField]
        private float pull = Stiffness;

        /// <summary>
        /// Counts down in Trace; it is not reset in OnEnable.
        /// </summary>
        private int tracesLeft = TraceReports;

        // Describes one worn piece's cloth: which bones form its lattice (a
        // regular expression over the name, which must capture the row number,
        // the column number and the side), the spring stiffness, and which
        // capsules the strips must stay outside.
        internal sealed class Lattice
        {
            /// <summary>
            /// Regular expression whose groups 1, 2 and 3 give row, column and side; names whose
            /// row or column fail to parse as integers are ignored.
            /// </summary>
            internal string Pattern;
            internal float Stiffness;
            internal bool Always;
            // Sides whose joints are lifted away from the body's back at rest.
            // Empty where none are.
            internal string HungSides;
            /// <summary>
            /// Defaults to empty so Attach can iterate it without a null check.
            /// </summary>
            internal Capsule[] Capsules = new Capsule[0];
        }

        internal struct Capsule
        {
            internal string From;
            internal string To;
            internal float Radius;

            internal Capsule(string from, string to, float radius)
            {
                From = from;
                To = to;
                Radius = radius;
            }
        }

        // Recorded bind-pose facts about one cloth joint.
        private sealed class Joint
        {
            public Transform Bone;
            public int Row;
            public int Column;
            public string Side;
            public Vector3 Tail;
            public Vector3 RestTip;
            public float Limit;
        }

        // Builds the chain behind one container. Null when its skeleton holds
        // nothing that fits the lattice. Capsule pairs naming a missing bone are
        // skipped.
        internal static JujutsuClothChains Attach(GameObject container,
            Transform[] skeleton, Lattice lattice, string label)
        {
            // A missing container, skeleton, lattice or pattern yields null without logging.
            if (!container || skeleton == null || lattice == null
                || string.IsNullOrEmpty(lattice.Pattern)) return null;
            var regex = new Regex(lattice.Pattern,
                RegexOptions.CultureInvariant);
            var joints = new List<Joint>();
            var byBone = new Dictionary<Transform, Joint>();
            foreach (var bone in skeleton)
            {
                if (!bone) continue;
                var match = regex.Match(bone.name);
                // Fewer than three capture groups cannot supply row, column and side, so the bone
                // is skipped.
                if (!match.Success || match.Groups.Count < 4) continue;
                if (!int.TryParse(match.Groups[1].Value, out int row)
                    || !int.TryParse(match.Groups[2].Value, out int column))
                {
                    continue;
                }
                var joint = new Joint
                {
                    Bone = bone,
                    Row = row,
                    Column = column,
                    Side = match.Groups[3].Value
                };
                joints.Add(joint);
                byBone[bone] = joint;
            }
            if (joints.Count == 0)
            {
                Plugin.Log.LogWarning("cloth: no bone matches label=" + label
                    + " pattern=" + lattice.Pattern + " cloth=rigid");
                return null;
            }
            // Sort order row, then side by ordinal comparison, then column, so each row is
            // contiguous and neighbouring columns of a side sit together.
            joints.Sort((a, b) =>
            {
                int byRow = a.Row.CompareTo(b.Row);
                if (byRow != 0) return byRow;
                int bySide = string.CompareOrdinal(a.Side, b.Side);
                if (bySide != 0) return bySide;
                return a.Column.CompareTo(b.Column);
            });

            Transform root = container.transform;
            // Record the resting geometry before anything swings. Tail taken at
            // the joint's chain child when one exists, else from the bone's own
            // local position.
            var jointDex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < joints.Count; i++)
            {
                var joint = joints[i];
                var bone = joint.Bone;
                Transform target = null;
                for (int c = 0; c < bone.childCount; c++)
                {
                    if (byBone.ContainsKey(bone.GetChild(c)))
                    {
                        target = bone.GetChild(c);
                        break;
                    }
                }
                // With no chain child, the bone's own offset from its parent is rotated into its
                // own frame and reused as its tail.
                joint.Tail = target ? target.localPosition
                    : Quaternion.Inverse(bone.localRotation) * bone.localPosition;
                // A joint hanging from another chain joint gets the tighter link limit; one
                // hanging from outside the chain gets the root limit.
                joint.Limit = bone.parent && byBone.ContainsKey(bone.parent)
                    ? LinkBendDegrees : RootBendDegrees;
                // Rest tip stored in container space so tie lengths do not depend on where the
                // container stands, matching the scale multiply at runtime.
                joint.RestTip = root.InverseTransformPoint(
                    bone.TransformPoint(joint.Tail));
                jointDex[joint.Side + "/" + joint.Row + "/" + joint.Column] = i;
            }
            var tieFirst = new List<int>();
            var tieSecond = new List<int>();
            var tieRest = new List<float>();
            for (int i = 0; i < joints.Count; i++)
            {
                var joint = joints[i];
                // Ties link each joint to the joint with the same side and row and the next
                // column, if there is one.
                if (!jointDex.TryGetValue(joint.Side + "/" + joint.Row + "/" + (joint.Column + 1),
                    out int next)) continue;
                tieFirst.Add(i);
                tieSecond.Add(next);
                tieRest.Add(Vector3.Distance(joint.RestTip, joints[next].RestTip));
            }
            var capA = new List<Transform>();
            var capB = new List<Transform>();
            var capR = new List<float>();
            foreach (var spec in lattice.Capsules)
            {
                var from = Find(skeleton, spec.From);
                var to = Find(skeleton, spec.To);
                // The log names whichever end is missing, reporting the From name when both are
                // absent.
                if (!from || !to)
                {
                    Plugin.Log.LogWarning("cloth: capsule bone missing label=" + label
                        + " bone=" + (from ? spec.To : spec.From)
                        + " capsule=skipped");
                    continue;
                }
                capA.Add(from);
                capB.Add(to);
                capR.Add(spec.Radius);
            }
            var behaviour = container.AddComponent<JujutsuClothChains>();
            behaviour.label = label;
            behaviour.bones = new Transform[joints.Count];
            behaviour.rows = new int[joints.Count];
            behaviour.tails = new Vector3[joints.Count];
            behaviour.rests = new Quaternion[joints.Count];
            behaviour.limits = new float[joints.Count];
            for (int i = 0; i < joints.Count; i++)
            {
                behaviour.bones[i] = joints[i].Bone;
                behaviour.rows[i] = joints[i].Row;
                behaviour.tails[i] = joints[i].Tail;
                // Rest rotations are the bones' local rotations at the moment Attach runs.
                behaviour.rests[i] = joints[i].Bone.localRotation;
                behaviour.limits[i] = joints[i].Limit * Mathf.Deg2Rad;
            }
            behaviour.tieFirst = tieFirst.ToArray();
            behaviour.tieSecond = tieSecond.ToArray();
            behaviour.tieRest = tieRest.ToArray();
            behaviour.capsuleFrom = capA.ToArray();
            behaviour.capsuleTo = capB.ToArray();
            behaviour.capsuleRadius = capR.ToArray();
            // A lattice stiffness of zero or less falls back to the default.
            behaviour.pull = lattice.Stiffness > 0f ? lattice.Stiffness : Stiffness;
            behaviour.always = lattice.Always;

            // For joints on hung sides: a lift in the anchor's frame, pointing
            // opposite the container's back direction with its part along the
            // tail removed. Other joints carry none.
            Vector3 back = root.TransformDirection(Vector3.back);
            int hung = 0;
            behaviour.anchors = new Transform[joints.Count];
            behaviour.restLift = new Vector3[joints.Count];
            for (int i = 0; i < joints.Count; i++)
            {
                var bone = joints[i].Bone;
                var attach = bone.parent;
                while (attach && byBone.ContainsKey(attach)) attach = attach.parent;
                behaviour.anchors[i] = attach;
                behaviour.restLift[i] = Vector3.zero;
                // A side counts as hung when it appears as a substring of HungSides, compared
                // ordinally.
                bool holds = attach
                    && !string.IsNullOrEmpty(lattice.HungSides)
                    && lattice.HungSides.IndexOf(joints[i].Side, StringComparison.Ordinal) >= 0;
                Vector3 tail = bone.TransformPoint(joints[i].Tail) - bone.position;
                if (holds && tail.sqrMagnitude >= 1e-12f)
                {
                    // Removes the part of the back direction that lies along the tail, leaving
                    // only its sideways component.
                    Vector3 swing = back - tail.normalized * Vector3.Dot(back, tail.normalized);
                    // Negated and stored in the anchor's frame so it turns with the anchor at
                    // runtime.
                    behaviour.restLift[i] = Quaternion.Inverse(attach.rotation) * -swing;
                    hung++;
                }
            }
            // The row count is the span from first to last row number, not a count of distinct
            // rows.
            Plugin.Log.LogInfo("cloth: attached label=" + label + " joints=" + joints.Count
                + " rows=" + (joints[joints.Count - 1].Row - joints[0].Row + 1)
                + " ties=" + tieFirst.Count + " capsules=" + capA.Count
                + " stiffness=" + behaviour.pull.ToString("0.#")
                + " setting=" + (behaviour.always ? "ignored" : "asked")
                + " restHung=" + hung);
            return behaviour;
        }

        // The piece the strips belong with: they rest while it is hidden.
        internal void WornWith(GameObject shown)
        {
            worn = shown;
        }

        private static Transform Find(Transform[] skeleton, string name)
        {
            foreach (var candidate in skeleton)
            {
                if (candidate && string.Equals(candidate.name, name, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
