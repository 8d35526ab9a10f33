// Stand-in for Unity's joints (Joint, CharacterJoint, FixedJoint, HingeJoint, SpringJoint, SoftJointLimit): plain data plus a distance constraint kept each fixed step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable] public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    [Serializable] public struct SoftJointLimitSpring { public float spring, damper; }
    [Serializable] public struct JointLimits { public float min, max, bounciness, bounceMinVelocity, contactDistance; }
    [Serializable] public struct JointSpring { public float spring, damper, targetPosition; }
    [Serializable] public struct JointMotor { public float targetVelocity, force; public bool freeSpin; }

    public class Joint : Component
    {
        [NonSerialized] float restDistance = -1f;
        [NonSerialized] Vector3 restLocalOffset;
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        internal static readonly List<Joint> all = new List<Joint>();
        public Joint() { all.Add(this); }
        internal override void OnObjectDestroyed() => all.Remove(this);

        internal void Solve()
        {
            if (destroyed || !connectedBody || gameObjectValue == null || !gameObjectValue.activeInHierarchy) return;
            var self = gameObjectValue.GetComponent<Rigidbody>();
            if (!self || self.isKinematic) return;
            var other = connectedBody.transform;
            var d = transform.position - other.position;
            if (restDistance < 0f) { restDistance = d.magnitude; restLocalOffset = Quaternion.Inverse(other.rotation) * d; return; }
            if (this is FixedJoint) { transform.position = other.position + other.rotation * restLocalOffset; self.velocity = connectedBody.velocity; return; }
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
    public class FixedJoint : Joint { }
    public class HingeJoint : Joint
    {
        public JointLimits limits { get; set; }
        public JointSpring spring { get; set; }
        public JointMotor motor { get; set; }
        public float angle => 0f;
        public float velocity => 0f;
    }
    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
    }
}
