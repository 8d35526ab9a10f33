// Stand-in for Risk of Rain 2's movers: CharacterMotor (velocity, gravity, flat ground at y = 0, jumps, fall damage), RigidbodyMotor, CharacterDirection.
using System;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public interface IPhysMotor
    {
        Vector3 velocity { get; set; }
        float mass { get; }
        void ApplyForceImpulse(in PhysForceInfo forceInfo);
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;
        public bool massIsOne;
        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    public class CharacterMotor : NetworkBehaviour, IPhysMotor
    {
        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
            public bool isValidForEffect;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        public KinematicCharacterMotor Motor;
        public CapsuleCollider capsuleCollider;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public bool alwaysUseGravity;
        public float gravityScale = 1f;
        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public int jumpCount;
        public bool netIsGrounded;
        public float walkSpeedPenaltyCoefficient = 1f;
        public event HitGroundDelegate onHitGroundServer;
        public event HitGroundDelegate onHitGroundAuthority;
        public event Action onMotorStart;

        private int flightCount;
        private bool gravityOn = true;
        private float groundSnapGrace;

        public bool isGrounded { get; private set; }
        public float lastGroundedTime { get; private set; }
        public CharacterBody body { get; private set; }
        public bool isFlying => flightCount > 0;
        public bool useGravity { get => gravityOn; set => gravityOn = value; }
        public bool isAirControlForced { get; set; }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        Vector3 IPhysMotor.velocity { get => velocity; set => velocity = value; }
        float IPhysMotor.mass => mass;

        protected virtual void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
            if (!capsuleCollider) capsuleCollider = GetComponent<CapsuleCollider>();
            if (Motor && !Motor.Capsule) Motor.Capsule = capsuleCollider;
        }

        protected virtual void Start()
        {
            if (!body) body = GetComponent<CharacterBody>();
            onMotorStart?.Invoke();
        }

        public void Jump(float horizontalMultiplier, float verticalMultiplier, bool vault = false)
        {
            float power = body ? body.jumpPower : 15f;
            Vector3 planar = moveDirection; planar.y = 0f;
            float speed = body ? body.moveSpeed : 7f;
            velocity = new Vector3(planar.x * speed * horizontalMultiplier, power * verticalMultiplier, planar.z * speed * horizontalMultiplier);
            jumpCount++;
            ForceUnground();
            if (body) body.OnJumped();
        }

        // As the game's motor: grounding is re-read by the next simulation step, not at once.
        public void ForceUnground(float time = 0.1f)
        {
            groundSnapGrace = Mathf.Max(groundSnapGrace, time);
            if (Motor) Motor.ForceUnground(time);
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (isGrounded && force.y < mass * 0.1f && !alwaysApply) force.y = Mathf.Max(force.y, 0f);
            if (force.y > 0f) ForceUnground();
            velocity += force / Mathf.Max(1f, mass);
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        public void ApplyForceImpulse(in PhysForceInfo forceInfo)
            => ApplyForce(forceInfo.massIsOne ? forceInfo.force * mass : forceInfo.force, forceInfo.ignoreGroundStick, forceInfo.disableAirControlUntilCollision);

        private float HalfHeight => capsuleCollider ? capsuleCollider.height * 0.5f : 1f;

        protected virtual void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            float dt = Time.fixedDeltaTime;
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            Vector3 position = transform.position;
            if (Motor)
            {
                Motor.InitialTickPosition = position;
                Motor.TransientPosition = position;
            }

            float speed = body ? body.moveSpeed : 7f;
            float accel = body ? body.acceleration : 80f;
            Vector3 target = moveDirection * speed * walkSpeedPenaltyCoefficient;
            bool flying = isFlying;
            if (!flying) target.y = 0f;
            Vector3 current = velocity;
            if (!flying) current.y = 0f;
            float control = isGrounded || flying || isAirControlForced ? 1f : airControl;
            if (disableAirControlUntilCollision && !isGrounded) control = 0f;
            Vector3 next = Vector3.MoveTowards(current, target, accel * control * dt);
            if (flying) velocity = next;
            else velocity = new Vector3(next.x, velocity.y, next.z);

            if (!flying && (gravityOn || alwaysUseGravity) && !isGrounded)
                velocity.y += Physics.gravity.y * gravityScale * dt;

            groundSnapGrace -= dt;
            position += velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            // Ground is only the plane y = 0, with the transform kept at half the capsule height
            // above it (1 when there is no capsule), so no collider is ever landed on; the game's
            // motor finds ground by having KinematicCharacterMotor probe colliders.
            float foot = position.y - HalfHeight;
            bool wasGrounded = isGrounded;
            if (foot <= 0f && velocity.y <= 0f && groundSnapGrace <= 0f)
            {
                position.y = HalfHeight;
                if (!wasGrounded) Land();
                isGrounded = true;
                velocity.y = 0f;
            }
            else if (foot > 0.05f || velocity.y > 0f)
            {
                isGrounded = false;
            }
            if (isGrounded)
            {
                lastGroundedTime = Time.fixedTime;
                jumpCount = 0;
                disableAirControlUntilCollision = false;
            }

            if (Motor)
            {
                Motor.SetTransientPosition(position);
                Motor.BaseVelocity = velocity;
                Motor.IsGrounded = isGrounded;
                if (Motor.ungroundTimer > 0f) Motor.ungroundTimer -= dt;
            }
            netIsGrounded = isGrounded;
            AfterCharacterUpdate(dt);
            transform.position = Motor ? Motor.TransientPosition : position;
        }

        private void Land()
        {
            HitGroundInfo info = new HitGroundInfo { velocity = velocity, position = transform.position, isValidForEffect = true };
            onHitGroundAuthority?.Invoke(ref info);
            onHitGroundServer?.Invoke(ref info);
            float fallSpeed = -info.velocity.y;
            if (body && body.healthComponent && fallSpeed > 38f && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
            {
                float fraction = Mathf.Min((fallSpeed - 38f) / 23f, 1f) * 0.6f;
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = body.healthComponent.fullCombinedHealth * fraction,
                    position = body.footPosition,
                    damageType = DamageType.NonLethal | DamageType.FallDamage,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Default,
                });
            }
        }

        public void AfterCharacterUpdate(float deltaTime) => On.RoR2.CharacterMotor.RunAfterCharacterUpdate((s, d) => s.AfterCharacterUpdateOwn(d), this, deltaTime);

        private void AfterCharacterUpdateOwn(float deltaTime) { }
    }

    public class RigidbodyMotor : NetworkBehaviour, IPhysMotor
    {
        public Rigidbody rigid;
        public Vector3 moveVector;
        public Vector3 rootMotion;
        public CharacterBody characterBody { get; private set; }
        public Vector3 velocity { get => rigid ? rigid.velocity : Vector3.zero; set { if (rigid) rigid.velocity = value; } }
        public float mass => rigid ? rigid.mass : 1f;

        protected virtual void Awake()
        {
            if (!rigid) rigid = GetComponent<Rigidbody>();
            characterBody = GetComponent<CharacterBody>();
        }

        protected virtual void FixedUpdate()
        {
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            float speed = characterBody ? characterBody.moveSpeed : 7f;
            float accel = characterBody ? characterBody.acceleration : 20f;
            if (rigid)
            {
                rigid.velocity = Vector3.MoveTowards(rigid.velocity, moveVector * speed, accel * Time.fixedDeltaTime);
                if (rootMotion != Vector3.zero) rigid.position += rootMotion;
            }
            else transform.position += moveVector * speed * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
        }

        public void ApplyForceImpulse(in PhysForceInfo forceInfo)
        {
            if (rigid) rigid.velocity += forceInfo.massIsOne ? forceInfo.force : forceInfo.force / Mathf.Max(0.01f, rigid.mass);
        }
    }

    public class CharacterDirection : NetworkBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 720f;
        public bool driveFromRootRotation;
        public bool shouldDirectPitch;
        private float _yaw;

        public float yaw
        {
            get => _yaw;
            set { _yaw = value; Apply(); }
        }

        public Vector3 yawDirection => Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;

        public Vector3 forward
        {
            get => yawDirection;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
            }
        }

        protected virtual void Start()
        {
            if (!targetTransform) targetTransform = transform;
            Vector3 f = targetTransform.forward; f.y = 0f;
            if (f.sqrMagnitude > 0.0001f) _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        protected virtual void Update()
        {
            Vector3 planar = moveVector; planar.y = 0f;
            if (planar.sqrMagnitude > 0.0001f)
            {
                float targetYaw = Mathf.Atan2(planar.x, planar.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, targetYaw, turnSpeed * Time.deltaTime);
            }
            Apply();
        }

        private void Apply()
        {
            Transform t = targetTransform ? targetTransform : transform;
            t.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }
}
