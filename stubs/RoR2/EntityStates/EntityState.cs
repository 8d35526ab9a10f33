// Stand-in for Risk of Rain 2's EntityStates core: EntityState, BaseState, BaseSkillState, InterruptPriority, SerializableEntityStateType, Idle, GenericCharacterMain, GenericCharacterDeath.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Frozen,
        Vehicle,
        Death,
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string _typeName;

        public SerializableEntityStateType(Type stateType) { _typeName = stateType != null ? stateType.AssemblyQualifiedName : ""; cached = stateType; }
        public SerializableEntityStateType(string typeName) { _typeName = typeName ?? ""; cached = null; }

        private Type cached;

        public string typeName
        {
            get => _typeName;
            private set => _typeName = value;
        }

        public Type stateType
        {
            get
            {
                if (cached != null) return cached;
                if (string.IsNullOrEmpty(_typeName)) return null;
                Type found = Type.GetType(_typeName);
                if (found == null)
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        found = assembly.GetType(_typeName);
                        if (found != null) break;
                    }
                return found != null && typeof(EntityState).IsAssignableFrom(found) ? found : null;
            }
            set { cached = value; _typeName = value != null ? value.AssemblyQualifiedName : ""; }
        }
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public EntityState() { }

        internal static EntityState Instantiate(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType) || stateType.IsAbstract) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        public CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        public CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        public Rigidbody rigidbody => outer ? outer.commonComponents.rigidbody : null;
        public RigidbodyMotor rigidbodyMotor => outer ? outer.commonComponents.rigidbodyMotor : null;
        public RoR2.Projectile.ProjectileController projectileController => outer ? outer.commonComponents.projectileController : null;
        public ModelLocator modelLocator => outer ? outer.commonComponents.modelLocator : null;
        public HealthComponent healthComponent => outer ? outer.commonComponents.healthComponent : null;
        public InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        public TeamComponent teamComponent => outer ? outer.commonComponents.teamComponent : null;
        public SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;
        public bool isAuthority => outer && Util.HasEffectiveAuthority(outer.gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
        protected Component GetComponent(Type type) => outer ? outer.GetComponent(type) : null;

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        /// <summary>
        /// Every play call below is logged here as "layer/state", and only the newest 256 entries
        /// are kept; the game's EntityState keeps no such log.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> playedAnimations = new System.Collections.Generic.List<string>();

        protected void PlayAnimation(string layerName, string animationStateName) => PlayOn(GetModelAnimator(), layerName, animationStateName, null, 0f);
        /// <summary>
        /// With a rate parameter, PlayOn sets it to 1 / duration and the transition argument is
        /// ignored. The game's version instead reads the clip's length and sets the rate to length
        /// / duration, so clips that are not one second long play at a different speed here.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) => PlayOn(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration);
        /// <summary>
        /// Both PlayCrossfade overloads jump straight to the state with Animator.Play and ignore
        /// crossfadeDuration. The game's version blends into the state with CrossFadeInFixedTime.
        /// </summary>
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) => PlayOn(GetModelAnimator(), layerName, animationStateName, null, 0f);
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) => PlayOn(GetModelAnimator(), layerName, animationStateName, playbackRateParam, duration);

        private static void PlayOn(Animator animator, string layerName, string animationStateName, string playbackRateParam, float duration)
        {
            Record(layerName, animationStateName);
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            if (!string.IsNullOrEmpty(playbackRateParam) && duration > 0f) animator.SetFloat(playbackRateParam, 1f / duration);
            animator.Play(animationStateName, layer, 0f);
        }

        private static void Record(string layerName, string animationStateName)
        {
            lock (playedAnimations)
            {
                playedAnimations.Add(layerName + "/" + animationStateName);
                if (playedAnimations.Count > 256) playedAnimations.RemoveAt(0);
            }
        }
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;
        public float moveSpeedStat;

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (body)
            {
                attackSpeedStat = body.attackSpeed;
                damageStat = body.damage;
                critStat = body.crit;
                moveSpeedStat = body.moveSpeed;
            }
        }

        public Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return transform ? new Ray(transform.position, transform.forward) : new Ray(Vector3.zero, Vector3.forward);
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();
        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
        protected void StartAimMode(float duration = 2f, bool snap = false) { if (characterBody) characterBody.SetAimTimer(duration); }
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection) characterDirection.forward = aimRay.direction;
            StartAimMode(duration, snap);
        }
        /// <summary>
        /// Empty in this stub, so skills that call it get no camera kick. The game's BaseState
        /// passes the recoil to the body's camera parameters.
        /// </summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
        protected bool HasBuff(BuffDef buffDef) => characterBody && characterBody.HasBuff(buffDef);
        protected int GetBuffCount(BuffDef buffDef) => characterBody ? characterBody.GetBuffCount(buffDef) : 0;
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) PerformInputs();
        }

        protected virtual void PerformInputs()
        {
            InputBankTest bank = inputBank;
            CharacterBody body = characterBody;
            if (!bank || !body) return;
            Vector3 move = bank.moveVector;
            if (characterMotor) characterMotor.moveDirection = move;
            if (rigidbodyMotor) rigidbodyMotor.moveVector = move;
            if (characterDirection)
                characterDirection.moveVector = body.shouldAim || move.sqrMagnitude < 0.0001f ? bank.aimDirection : move;

            if (bank.sprint.down && move.sqrMagnitude > 0.0001f) body.isSprinting = true;
            if (body.isSprinting && move.sqrMagnitude < 0.0001f) body.isSprinting = false;

            if (bank.jump.justPressed && characterMotor)
            {
                if (characterMotor.isGrounded || characterMotor.jumpCount < body.maxJumpCount)
                    characterMotor.Jump(1f, 1f);
            }

            SkillLocator locator = skillLocator;
            if (!locator || body.allSkillsDisabled) return;
            HandleSkill(locator.primary, ref bank.skill1);
            HandleSkill(locator.secondary, ref bank.skill2);
            HandleSkill(locator.utility, ref bank.skill3);
            HandleSkill(locator.special, ref bank.skill4);
        }

        private static void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !button.down) return;
            if (skill.mustKeyPress && (!button.justPressed || button.hasPressBeenClaimed)) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    public class BaseCharacterMain : BaseState
    {
    }

    public class GenericCharacterDeath : BaseState
    {
        /// <summary>
        /// Here death only stops movement. The game's death state also plays the death animation
        /// and handles the corpse.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (rigidbodyMotor) rigidbodyMotor.moveVector = Vector3.zero;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.5f && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
