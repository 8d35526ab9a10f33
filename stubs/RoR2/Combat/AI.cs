// Stand-in for Risk of Rain 2's monster AI: BaseAI (enemy/leader targets, skill driver choice, inputs into the body's InputBankTest) and AISkillDriver.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// Drives a monster from inside its master object. Each physics step it looks up the body,
    /// counts down attention and timers, refreshes the leader and enemy every quarter second, and
    /// runs driver selection again when the driver timer runs out or no driver is held. Target
    /// wraps one tracked object: it caches that object's body and health and remembers the last aim
    /// point, so aiming still has a point after the hurt box is gone. The chosen
    /// SkillDriverEvaluation is shared state that UpdateBodyInputs reads to write move, aim, skill
    /// and sprint inputs into the body's input bank. Awake creates both Target objects, which
    /// FixedUpdate then uses every step.
    /// </summary>
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, CurrentLeader }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget, FollowOwner }
        public enum ButtonPressType { Hold, TapContinuous, Abstain }

        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public Skills.SkillDef requiredSkill;
        public bool requireSkillReady;
        public bool requireEquipmentReady;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtCurrentEnemy;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
        public bool shouldFireEquipment;
        public bool shouldTapButton;
        public ButtonPressType buttonPressType;
        public float driverUpdateTimerOverride = -1f;
        public bool resetCurrentEnemyOnNextDriverSelection;
        public bool noRepeat;
        public float aimVectorDampTimeOverride = -1f;
        public float aimVectorMaxSpeedOverride = -1f;
        public int timesSelected { get; set; }
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            private readonly BaseAI owner;
            private GameObject _gameObject;
            public HurtBox bestHurtBox;
            public bool hasLoS;
            public Vector3? lastKnownBullseyePosition;

            public Target(BaseAI owner) { this.owner = owner; }

            public GameObject gameObject
            {
                get => _gameObject ? _gameObject : null;
                set { _gameObject = value; characterBody = value ? value.GetComponent<CharacterBody>() : null; healthComponent = characterBody ? characterBody.healthComponent : null; }
            }

            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }

            public void Reset()
            {
                _gameObject = null;
                characterBody = null;
                healthComponent = null;
                bestHurtBox = null;
                hasLoS = false;
                lastKnownBullseyePosition = null;
            }

            public bool GetBullseyePosition(out Vector3 position)
            {
                if (bestHurtBox) { position = bestHurtBox.transform.position; lastKnownBullseyePosition = position; return true; }
                if (characterBody) { position = characterBody.corePosition; lastKnownBullseyePosition = position; return true; }
                position = lastKnownBullseyePosition ?? Vector3.zero;
                return lastKnownBullseyePosition.HasValue;
            }

            public void Update()
            {
                if (!gameObject) return;
                Vector3 eye = owner && owner.body ? owner.body.corePosition : Vector3.zero;
                hasLoS = !GetBullseyePosition(out Vector3 at) || !Physics.Linecast(eye, at, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
        }

        public struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
            public Target target;
            public Target aimTarget;
            public float separationSqrMagnitude;
        }

        public struct TimeStamp
        {
            public float t;
            public float timeSince => Time.fixedTime - t;
            public static TimeStamp now => new TimeStamp { t = Time.fixedTime };
            public static readonly TimeStamp negativeInfinity = new TimeStamp { t = float.NegativeInfinity };
        }

        [Serializable]
        public class FollowPattern
        {
            public float minHorizontalDistance = 5f;
            public float maxHorizontalDistance = 15f;
            public float minVerticalDistance;
            public float maxVerticalDistance;
            public Vector3 targetOffset;
        }

        public bool fullVision;
        public bool xrayVision;
        public bool neverRetaliateFriendlies = true;
        public bool ignoreFliers;
        public bool copyLeaderTarget;
        public float leaderTargetCooldown = 1f;
        public float enemyAttentionDuration = 5f;
        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 180f;
        public float enemyAttention;
        public FollowPattern followPattern = new FollowPattern();
        public EntityStateMachine stateMachine;
        public Target currentEnemy;
        public Target leader;
        public TimeStamp leaderTargetCopied = TimeStamp.negativeInfinity;
        public SkillDriverEvaluation skillDriverEvaluation;
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        private float driverTimer;
        private float targetRefreshTimer;
        private Vector3 aimDirection = Vector3.forward;

        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        public InputBankTest bodyInputBank => body ? body.inputBank : null;

        protected virtual void Awake()
        {
            master = GetComponent<CharacterMaster>();
            currentEnemy = new Target(this);
            leader = new Target(this);
            skillDrivers = GetComponents<AISkillDriver>();
            if (!stateMachine) stateMachine = GetComponent<EntityStateMachine>();
        }

        public void OnBodyStart(CharacterBody newBody)
        {
            body = newBody;
            skillDrivers = GetComponents<AISkillDriver>();
            if (body && body.inputBank) aimDirection = body.inputBank.aimDirection;
        }

        public HurtBox GetBestHurtBox(GameObject target)
        {
            CharacterBody targetBody = target ? target.GetComponent<CharacterBody>() : null;
            if (!targetBody) return null;
            if (targetBody.mainHurtBox) return targetBody.mainHurtBox;
            return targetBody.hurtBoxGroup ? targetBody.hurtBoxGroup.mainHurtBox : null;
        }

        private TeamIndex Team => body && body.teamComponent ? body.teamComponent.teamIndex : (master ? master.teamIndex : TeamIndex.None);

        private void RefreshTargets()
        {
            if (master && master.minionOwnership && master.minionOwnership.ownerMaster)
            {
                CharacterBody ownerBody = master.minionOwnership.ownerMaster.GetBody();
                if (ownerBody && leader.gameObject != ownerBody.gameObject) leader.gameObject = ownerBody.gameObject;
            }
            if (copyLeaderTarget && leader.characterBody && leader.characterBody.master)
            {
                foreach (BaseAI leaderAI in leader.characterBody.master.GetComponents<BaseAI>())
                    if (leaderAI.currentEnemy.gameObject) { currentEnemy.gameObject = leaderAI.currentEnemy.gameObject; leaderTargetCopied = TimeStamp.now; }
            }
            bool keep = currentEnemy.healthComponent && currentEnemy.healthComponent.alive && enemyAttention > 0f;
            if (keep) return;
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = body,
                searchOrigin = body.corePosition,
                searchDirection = body.inputBank ? body.inputBank.aimDirection : body.transform.forward,
                maxDistanceFilter = fullVision ? float.PositiveInfinity : 100f,
                teamMaskFilter = TeamMask.GetEnemyTeams(Team),
                filterByLoS = !xrayVision,
                sortMode = BullseyeSearch.SortMode.Distance,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            HurtBox best = null;
            foreach (HurtBox hurtBox in search.GetResults()) { best = hurtBox; break; }
            currentEnemy.Reset();
            if (best && best.healthComponent)
            {
                currentEnemy.gameObject = best.healthComponent.gameObject;
                currentEnemy.bestHurtBox = best;
                enemyAttention = enemyAttentionDuration;
            }
        }

        private Target TargetFor(AISkillDriver.TargetType type) => type == AISkillDriver.TargetType.CurrentLeader ? leader : currentEnemy;

        /// <summary>
        /// Returns the first enabled driver, in component order, that passes every range,
        /// line-of-sight, health and skill check, or default when none does. requireEquipmentReady
        /// is never read here, whereas the game's BaseAI skips such drivers while the equipment is
        /// not ready.
        /// </summary>
        private SkillDriverEvaluation Evaluate()
        {
            foreach (AISkillDriver driver in skillDrivers)
            {
                if (!driver || !driver.enabled) continue;
                if (driver.maxTimesSelected >= 0 && driver.timesSelected >= driver.maxTimesSelected) continue;
                Target target = TargetFor(driver.moveTargetType);
                bool hasTarget = target.gameObject;
                float separationSqr = float.PositiveInfinity;
                if (hasTarget && target.GetBullseyePosition(out Vector3 at)) separationSqr = (at - body.corePosition).sqrMagnitude;
                if (!hasTarget && driver.moveTargetType != AISkillDriver.TargetType.CurrentLeader && driver.movementType != AISkillDriver.MovementType.Stop) continue;
                if (hasTarget && (separationSqr < driver.minDistance * driver.minDistance || separationSqr > driver.maxDistance * driver.maxDistance)) continue;
                if (!hasTarget && driver.minDistance > 0f) continue;
                if (driver.selectionRequiresTargetLoS && !target.hasLoS) continue;
                if (driver.selectionRequiresOnGround && body.characterMotor && !body.characterMotor.isGrounded) continue;
                if (body.healthComponent)
                {
                    float fraction = body.healthComponent.combinedHealthFraction;
                    if (fraction < driver.minUserHealthFraction || fraction > driver.maxUserHealthFraction) continue;
                }
                if (hasTarget && target.healthComponent)
                {
                    float fraction = target.healthComponent.combinedHealthFraction;
                    if (fraction < driver.minTargetHealthFraction || fraction > driver.maxTargetHealthFraction) continue;
                }
                GenericSkill skill = body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                if (driver.skillSlot != SkillSlot.None)
                {
                    if (!skill) continue;
                    if (driver.requiredSkill && skill.skillDef != driver.requiredSkill) continue;
                    if (driver.requireSkillReady && !skill.IsReady()) continue;
                }
                return new SkillDriverEvaluation { dominantSkillDriver = driver, target = target, aimTarget = TargetFor(driver.aimType == AISkillDriver.AimType.AtCurrentLeader ? AISkillDriver.TargetType.CurrentLeader : driver.moveTargetType), separationSqrMagnitude = separationSqr };
            }
            return default;
        }

        protected virtual void FixedUpdate()
        {
            if (!master) master = GetComponent<CharacterMaster>();
            if (!body && master) body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            float dt = Time.fixedDeltaTime;
            enemyAttention -= dt;
            targetRefreshTimer -= dt;
            if (targetRefreshTimer <= 0f) { targetRefreshTimer = 0.25f; RefreshTargets(); }
            currentEnemy.Update();
            leader.Update();
            driverTimer -= dt;
            if (driverTimer <= 0f || !skillDriverEvaluation.dominantSkillDriver)
            {
                AISkillDriver previous = skillDriverEvaluation.dominantSkillDriver;
                skillDriverEvaluation = Evaluate();
                AISkillDriver chosen = skillDriverEvaluation.dominantSkillDriver;
                if (chosen && chosen != previous) chosen.timesSelected++;
                if (chosen && chosen.resetCurrentEnemyOnNextDriverSelection) { currentEnemy.Reset(); enemyAttention = 0f; }
                driverTimer = chosen && chosen.driverUpdateTimerOverride >= 0f ? chosen.driverUpdateTimerOverride : 0.25f;
            }
            UpdateBodyInputs();
        }

        private void UpdateBodyInputs()
        {
            InputBankTest bank = bodyInputBank;
            if (!bank) return;
            AISkillDriver driver = skillDriverEvaluation.dominantSkillDriver;
            Vector3 move = Vector3.zero;
            Vector3 aimAt = body.corePosition + aimDirection;
            bool pressing = false;
            bool sprint = false;
            if (driver)
            {
                Target target = skillDriverEvaluation.target ?? currentEnemy;
                Vector3 toTarget = Vector3.zero;
                bool hasTarget = target != null && target.GetBullseyePosition(out Vector3 targetPosition) && (toTarget = targetPosition - body.corePosition) != Vector3.zero;
                Vector3 planar = new Vector3(toTarget.x, 0f, toTarget.z);
                // Movement goes in a straight horizontal line toward the target, away from it or
                // across it. The game's BaseAI instead paths through its navigation node graph
                // unless ignoreNodeGraph is set.
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: if (hasTarget) move = planar.normalized; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: if (hasTarget) move = -planar.normalized; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: if (hasTarget) move = Vector3.Cross(Vector3.up, planar).normalized; break;
                    case AISkillDriver.MovementType.FollowOwner:
                        if (hasTarget && planar.magnitude > followPattern.maxHorizontalDistance) move = planar.normalized;
                        break;
                }
                move *= driver.moveInputScale;
                Target aimTarget = driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? currentEnemy
                    : driver.aimType == AISkillDriver.AimType.AtCurrentLeader ? leader
                    : driver.aimType == AISkillDriver.AimType.AtMoveTarget ? target : null;
                if (aimTarget != null && aimTarget.GetBullseyePosition(out Vector3 aimPosition)) aimAt = aimPosition;
                else if (driver.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero) aimAt = body.corePosition + move;
                pressing = driver.skillSlot != SkillSlot.None && driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain
                    && (!driver.activationRequiresTargetLoS || (target != null && target.hasLoS));
                sprint = driver.shouldSprint;
            }
            Vector3 wanted = aimAt - body.corePosition;
            if (wanted.sqrMagnitude > 0.0001f)
            {
                float maxDegrees = (driver && driver.aimVectorMaxSpeedOverride >= 0f ? driver.aimVectorMaxSpeedOverride : aimVectorMaxSpeed) * Time.fixedDeltaTime;
                // The aim turns at a constant rate capped by the max speed, and aimVectorDampTime
                // is never read. The game's BaseAI instead damps the aim vector toward its goal
                // over that time.
                aimDirection = Vector3.RotateTowards(aimDirection, wanted.normalized, maxDegrees * Mathf.Deg2Rad, 0f);
            }
            bank.aimDirection = aimDirection;
            bank.moveVector = move;
            bool tap = driver && (driver.shouldTapButton || driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous);
            bank.skill1.PushState(pressing && driver.skillSlot == SkillSlot.Primary && !(tap && bank.skill1.down));
            bank.skill2.PushState(pressing && driver.skillSlot == SkillSlot.Secondary && !(tap && bank.skill2.down));
            bank.skill3.PushState(pressing && driver.skillSlot == SkillSlot.Utility && !(tap && bank.skill3.down));
            bank.skill4.PushState(pressing && driver.skillSlot == SkillSlot.Special && !(tap && bank.skill4.down));
            // shouldFireEquipment is never read and no equipment input is pushed, so this stub
            // never fires equipment, unlike the game's BaseAI.
            bank.sprint.PushState(sprint);
            bank.jump.PushState(false);
        }
    }
}
