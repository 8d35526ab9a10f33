// Stand-in for Risk of Rain 2's smaller body parts: SetStateOnHurt (stuns, freezes, hit stuns), FootstepHandler (step sounds), TemporaryVisualEffect.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SetStateOnHurt : NetworkBehaviour, IOnTakeDamageServerReceiver
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;
        public bool canBeFrozen = true;
        public bool canBeHitStunned = true;
        public float hitThreshold = 0.1f;
        private CharacterBody body;

        protected virtual void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        public static void SetStunOnObject(GameObject target, float duration)
        {
            SetStateOnHurt hurt = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (hurt && hurt.canBeStunned) hurt.SetStun(duration);
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            if (targetStateMachine.state is EntityStates.StunState current)
            {
                if (current.timeRemaining < duration) current.ExtendStun(duration - current.timeRemaining);
            }
            else targetStateMachine.SetInterruptState(new EntityStates.StunState { stunDuration = duration }, EntityStates.InterruptPriority.Pain);
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextState(new EntityStates.Idle());
        }

        public void SetFrozen(float duration)
        {
            if (canBeFrozen) SetStun(duration);
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (damageReport == null || damageReport.damageInfo == null || !body || !body.healthComponent || !body.healthComponent.alive) return;
            DamageInfo info = damageReport.damageInfo;
            if ((info.damageType.damageType & DamageType.Stun1s) != 0) SetStun(1f);
            else if ((info.damageType.damageType & DamageType.Freeze2s) != 0) SetFrozen(2f);
            else if (canBeHitStunned && damageReport.damageDealt > body.healthComponent.fullCombinedHealth * hitThreshold && targetStateMachine
                && targetStateMachine.CanInterruptState(EntityStates.InterruptPriority.Pain))
                targetStateMachine.SetNextState(new EntityStates.StunState { stunDuration = 0.3f });
        }
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString = "";
        public string sprintFootstepOverrideString = "";
        public string baseFootliftString = "";
        public string sprintFootliftOverrideString = "";
        private CharacterBody body;

        /// <summary>
        /// No footstep or foot-lift sound ever plays from this stub, unlike Risk of Rain 2, which
        /// plays these strings as sounds when the animation raises step events.
        /// </summary>
        protected virtual void Start() { body = GetComponentInParent<CharacterBody>(); }
    }

    public class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState { Enter, Exit }

        public float radius = 1f;
        public Transform parentTransform;
        public Transform visualTransform;
        public HealthComponent healthComponent;
        public VisualState visualState;

        protected virtual void Update()
        {
            if (parentTransform) transform.position = parentTransform.position;
            if (visualState == VisualState.Exit || !healthComponent || !healthComponent.alive) Destroy(gameObject);
        }
    }
}

namespace EntityStates
{
    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public float timeRemaining => Mathf.Max(0f, stunDuration - fixedAge);
        public void ExtendStun(float seconds) { stunDuration += seconds; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
