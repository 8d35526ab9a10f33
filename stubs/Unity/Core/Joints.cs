// Stand-in for Unity's joints (Joint, CharacterJoint, SoftJointLimit): plain data plus a distance constraint kept each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable] public struct SoftJointLimit { public float limit, bounciness, contactDistance; }

    public class Joint : Component
    {
        [NonSerialized] float restDistance = -1f;
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        internal static readonly List<Joint> all = new List<Joint>();
        public Joint() { all.Add(this); }
        internal override void OnObjectDestroyed() => all.Remove(this);

        /// <summary>
        /// Keeps only the distance between the two transforms measured on the first call, and
        /// ignores anchor, axis and every limit, unlike Unity's joints, which constrain at their
        /// anchors.
        /// </summary>
        internal void Solve()
        {
            if (destroyed || !connectedBody || gameObjectValue == null || !gameObjectValue.activeInHierarchy) return;
            var self = gameObjectValue.GetComponent<Rigidbody>();
            if (!self || self.isKinematic) return;
            var other = connectedBody.transform;
            var d = transform.position - other.position;
            if (restDistance < 0f) { restDistance = d.magnitude; return; }
            float m = d.magnitude;
            if (m > 1e-6f && Math.Abs(m - restDistance) > 1e-5f)
            {
                var corrected = other.position + d / m * restDistance;
                var v = self.velocity; var n = d / m;
                self.velocity = v - n * Vector3.Dot(v - connectedBody.velocity, n);
                transform.position = corrected;
            }
        }
        internal static void SolveAll() { foreach (var j in all.ToArray()) j.Solve(); }
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }
}
