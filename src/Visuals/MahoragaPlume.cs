using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The Lion's Mane — the back-head chains on Mahoraga's model. Once found
    /// they are bent so the mane droops, and from then on a damped spring
    /// driven by how fast his head is moving sways the whole mass back while
    /// he moves and lets it settle when he stops.
    /// </summary>
    [DefaultExecutionOrder(530)]
    internal sealed class MahoragaPlume : MonoBehaviour
    {
        /// <summary>
        /// Any transform whose name starts with this, compared ordinally, joins the chain, wherever
        /// it sits under the model.
        /// </summary>
        private const string ChainPrefix = "backhead";

        /// <summary>Bend (degrees) applied to each chain joint so the mane
        /// drapes back and down over his shoulders instead of standing upright.</summary>
        internal const float DroopPerJoint = 9f;
        /// <summary>Degrees of sway the mane holds per metre/second of his head's
        /// speed — stretches back while he moves, relaxes when he stops.</summary>
        internal const float SwayPerMetrePerSecond = 0.9f;
        /// <summary>Damping keeping the sway a spring rather than an oscillator.</summary>
        internal const float SwayDamping = 6f;
        /// <summary>Ceiling on the sway angle, degrees.</summary>
        internal const float MaximumSway = 5f;

        /// <summary>
        /// Sorted by hierarchy depth, parents before children, so the last entry is the deepest
        /// bone and is treated as the tip.
        /// </summary>
        private Transform[] chain;
        /// <summary>
        /// The pose after the droop bend, not the modelled pose; the sway is rebuilt on top of it
        /// every frame.
        /// </summary>
        private Quaternion[] restLocal;
        private Vector3[] droopAxisLocal;
        private Transform head;

        /// <summary>
        /// Seeded when the chain is found, so the first measured speed is not taken from the world
        /// origin.
        /// </summary>
        private Vector3 previousHeadPosition;
        private float sway;
        private float swayVelocity;

        /// <summary>
        /// searched is set once, on success or on giving up; ready is true only on success.
        /// </summary>
        private bool ready, searched;
        private int attempts;
        /// <summary>
        /// Counted in LateUpdate frames, so the search is retried for about 240 frames before
        /// giving up.
        /// </summary>
        private const int GiveUpAfter = 240;

        // Runs late so the sway is written after the animator has posed the chains.
        private void LateUpdate()
        {
            if (!Locate())
            {
                if (searched)
                {
                    // Once the search has given up there is nothing to drive, so the component
                    // stops running.
                    enabled = false;
                }

                return;
            }

            float dt = Time.deltaTime;
            // deltaTime is zero while time is stopped; skipping avoids dividing by it, and the
            // head position is left unrecorded until time runs again.
            if (dt <= 0f)
            {
                return;
            }

            // The head's speed sets the spring's target: the faster he moves,
            // the further back the mane is held, and it settles as he stops.
            Vector3 headPosition = head.position;
            // A jump in head position reads as a large speed, but the target below is capped, so
            // it can only pull the mane to the ceiling.
            Vector3 velocity = (headPosition - previousHeadPosition) / dt;
            previousHeadPosition = headPosition;

            // For example 4 m/s gives 3.6 degrees; from about 5.6 m/s on, the target sits at the 5
            // degree ceiling. The target is never negative.
            float target = Mathf.Clamp(velocity.magnitude * SwayPerMetrePerSecond, 0f, MaximumSway);
            // Stiffness 40 (about 6.3 rad/s) against damping 6. Velocity is updated first and the
            // new velocity moves the angle, in that order.
            swayVelocity += ((target - sway) * 40f - swayVelocity * SwayDamping) * dt;
            sway += swayVelocity * dt;
            // Keeps any overshoot of the spring within plus or minus the ceiling.
            sway = Mathf.Clamp(sway, -MaximumSway, MaximumSway);

            for (int i = 0; i < chain.Length; i++)
            {
                if (!chain[i])
                {
                    continue;
                }

                // Written from the stored rest pose each frame, so sway never accumulates, and
                // whatever the animator posed on these bones is replaced.
                chain[i].localRotation = restLocal[i] * Quaternion.AngleAxis(-sway, droopAxisLocal[i]);
            }
        }

        private bool Locate()
        {
            if (searched)
            {
                return ready;
            }

            Transform root = transform;
            // When this component sits on the body object, the bones are searched under its model
            // instead.
            ModelLocator locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
            {
                root = locator.modelTransform;
            }

            List<Transform> found = new List<Transform>();
            // Inactive bones are included.
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name.StartsWith(ChainPrefix, StringComparison.Ordinal))
                {
                    found.Add(candidate);
                }
                else if (candidate.name == "mixamorig:Head")
                {
                    // If several transforms carry this name, the last one visited is kept.
                    head = candidate;
                }
            }

            if (found.Count == 0 || !head)
            {
                if (++attempts < GiveUpAfter)
                {
                    // Cleared so the chain and the head must both be found in the same pass.
                    head = null;
                    return false;
                }

                searched = true;
                // Only the case of a chain without a head is spelled out in the warning.
                string state = found.Count > 0 && !head ? " chain=found head=missing" : string.Empty;
                Plugin.Log.LogWarning(
                    "mane: not found prefix=" + ChainPrefix +
                    " frames=" + attempts + state + " shape=as-modelled");
                return false;
            }

            searched = true;

            // Depth order makes each bend run parent before child, so every bone measures its run
            // after its parents have already moved.
            found.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            chain = found.ToArray();
            restLocal = new Quaternion[chain.Length];
            droopAxisLocal = new Vector3[chain.Length];

            // Bend, then judge by how far the tips actually dropped rather than
            // assuming which way the rig's joints point.
            Vector3 before = chain[chain.Length - 1].position;
            Bend(DroopPerJoint);
            // The tip rose, so the joints point the other way: -18 degrees cancels the +9 and
            // bends 9 the opposite way.
            if (chain[chain.Length - 1].position.y > before.y)
            {
                Bend(-2f * DroopPerJoint);
            }

            for (int i = 0; i < chain.Length; i++)
            {
                // Captured after the bend, so the droop becomes the pose the sway works from.
                restLocal[i] = chain[i].localRotation;
            }
            previousHeadPosition = head.position;

            ready = true;
            Plugin.Log.LogInfo(
                "mane: bent frames=" + attempts + " root=" + root.name +
                " bones=" + chain.Length +
                " degPerJoint=" + DroopPerJoint.ToString("0.#") +
                " tipDrop=" + (before.y - chain[chain.Length - 1].position.y).ToString("0.00") + "m");
            return true;
        }

        // Pitches each bone about the horizontal axis perpendicular to its own
        // run and to world-up, and remembers that axis in the bone's local frame
        // for the sway.
        private void Bend(float degrees)
        {
            for (int i = 0; i < chain.Length; i++)
            {
                Transform bone = chain[i];
                if (!bone)
                {
                    continue;
                }

                // The run points toward the next bone; the last bone uses the direction from its
                // parent, or its own forward if it has no parent.
                Vector3 next = i + 1 < chain.Length && chain[i + 1]
                    ? chain[i + 1].position - bone.position
                    : (bone.parent ? bone.position - bone.parent.position : bone.forward);
                // Coincident bones give no direction to bend across.
                if (next.sqrMagnitude < 1e-6f)
                {
                    continue;
                }

                Vector3 axis = Vector3.Cross(next.normalized, Vector3.up);
                // A vertical run is parallel to world-up and has no perpendicular; that bone is
                // left unbent.
                if (axis.sqrMagnitude < 1e-6f)
                {
                    continue;
                }
                axis.Normalize();

                // Premultiplied, so the turn is about the world-space axis.
                bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
                // Stored in the bone's local frame so the local-space sway in LateUpdate turns
                // about this same axis.
                droopAxisLocal[i] = Quaternion.Inverse(bone.rotation) * axis;
            }
        }

        private static int Depth(Transform bone)
        {
            int depth = 0;
            // The bone itself counts, so a root transform has depth 1.
            for (Transform cursor = bone; cursor; cursor = cursor.parent)
            {
                depth++;
            }

            return depth;
        }
    }
}
