// Stand-in for Risk of Rain 2's EntityStateMachine: runs one EntityState (OnEnter/FixedUpdate/Update/OnExit), next and interrupt states.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        public NetworkStateMachine networker;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }
        public NetworkIdentity networkIdentity { get; private set; }
        public bool destroying { get; private set; }
        public CommonComponentCache commonComponents;

        public struct CommonComponentCache
        {
            public Transform transform;
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public Rigidbody rigidbody;
            public RigidbodyMotor rigidbodyMotor;
            public Projectile.ProjectileController projectileController;
            public ModelLocator modelLocator;
            public HealthComponent healthComponent;
            public InputBankTest inputBank;
            public TeamComponent teamComponent;
            public SkillLocator skillLocator;

            public CommonComponentCache(GameObject gameObject)
            {
                transform = gameObject.transform;
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                rigidbody = gameObject.GetComponent<Rigidbody>();
                rigidbodyMotor = gameObject.GetComponent<RigidbodyMotor>();
                projectileController = gameObject.GetComponent<Projectile.ProjectileController>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                teamComponent = gameObject.GetComponent<TeamComponent>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine && string.Equals(machine.customName, customName, StringComparison.Ordinal)) return machine;
            return null;
        }

        protected virtual void Awake()
        {
            networkIdentity = GetComponent<NetworkIdentity>();
            commonComponents = new CommonComponentCache(gameObject);
            if (state == null) state = new Uninitialized { outer = this };
        }

        protected virtual void Start()
        {
            commonComponents = new CommonComponentCache(gameObject);
            if (nextState != null) SetState(nextState);
            else if (state == null || state is Uninitialized)
            {
                EntityState initial = EntityState.Instantiate(initialStateType.stateType ?? typeof(Idle));
                SetState(initial ?? new Idle());
            }
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            EntityState main = EntityState.Instantiate(mainStateType.stateType ?? typeof(Idle));
            SetNextState(main ?? new Idle());
        }

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        /// <summary>
        /// Changes state only on this peer: nothing here touches the networker field, whereas the
        /// game's machine passes each state change of a networked machine on through its
        /// NetworkStateMachine so that other peers enter the same state.
        /// </summary>
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            EntityState old = state;
            if (old != null)
            {
                old.ModifyNextState(newState);
                old.OnExit();
            }
            state = newState;
            state.OnEnter();
        }

        public void SetStateOnHurt(EntityState newState) => SetState(newState);

        protected virtual void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.FixedUpdate();
        }

        protected virtual void Update()
        {
            state?.Update();
        }

        protected virtual void OnDestroy()
        {
            destroying = true;
            if (state != null)
            {
                state.OnExit();
                state = null;
            }
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
