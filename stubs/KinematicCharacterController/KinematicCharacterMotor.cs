// Stand-in for KinematicCharacterController's KinematicCharacterMotor: the capsule and the transient position a CharacterMotor moves.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public Vector3 TransientPosition;
        public Vector3 InitialTickPosition;
        public Quaternion TransientRotation = Quaternion.identity;
        public Vector3 BaseVelocity;
        public float ungroundTimer;

        public bool IsGrounded { get; set; }

        protected virtual void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            TransientPosition = transform.position;
            InitialTickPosition = transform.position;
            TransientRotation = transform.rotation;
        }

        public void SetTransientPosition(Vector3 position) { TransientPosition = position; }

        /// <summary>
        /// bypassInterpolation is ignored, and InitialTickPosition is always reset.
        /// KinematicCharacterController resets it only when the flag is true.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            TransientPosition = position;
            InitialTickPosition = position;
        }

        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true)
        {
            transform.rotation = rotation;
            TransientRotation = rotation;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            SetPosition(position, bypassInterpolation);
            SetRotation(rotation, bypassInterpolation);
        }

        public void ForceUnground(float time = 0.1f)
        {
            IsGrounded = false;
            ungroundTimer = Mathf.Max(ungroundTimer, time);
        }
    }
}
