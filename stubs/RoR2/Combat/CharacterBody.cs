// Stand-in for Risk of Rain 2's CharacterBody: base stats, level, buffs (timed too) and RecalculateStats, wired to its sibling components.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1,
            Mechanical = 2,
            Masterless = 4,
            ImmuneToGoo = 8,
            IgnoreItemUpdates = 16,
            Void = 32,
            ImmuneToExecutes = 64,
            SprintAnyDirection = 128,
            ResistantToAOE = 256,
            HasBackstabPassive = 512,
            ImmuneToVoidDeath = 1024,
            OverheatImmune = 2048,
            Devotion = 4096,
            IgnoreKnockback = 8192,
        }

        public static class CommonAssets
        {
            private static Skills.SkillDef disabled;
            public static Skills.SkillDef disabledSkill
            {
                get
                {
                    if (disabled) return disabled;
                    disabled = ScriptableObject.CreateInstance<Skills.SkillDef>();
                    disabled.name = "DisabledSkill";
                    disabled.skillName = "Disabled";
                    disabled.skillNameToken = "SKILL_DISABLED_NAME";
                    disabled.activationState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
                    disabled.activationStateMachineName = "Weapon";
                    disabled.baseMaxStock = 0;
                    disabled.requiredStock = 1;
                    return disabled;
                }
            }
        }

        public abstract class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        private struct TimedBuff
        {
            public BuffDef def;
            public float timer;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyAwakeGlobal;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        public event Action onInventoryChanged;
        public event Action<CharacterBody> onRecalculateStats;
        public event Action<CharacterBody> onJump;

        public string baseNameToken = "";
        public string subtitleNameToken = "";
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public BodyFlags bodyFlags;
        public GameObject preferredPodPrefab;
        public Transform aimOriginTransform;
        public bool isChampion;
        public float bestFitRadius = 1f;
        public string baseFootstepString = "";
        public string sprintFootstepOverrideString = "";
        public Rigidbody rigidbody;
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;
        public GameObject currentVehicle;
        public uint skinIndex;
        public TemporaryVisualEffect barrierTempEffectInstance;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public float baseVisionDistance = float.PositiveInfinity;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        private readonly Dictionary<BuffDef, int> buffCounts = new Dictionary<BuffDef, int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private readonly Dictionary<Type, ItemBehavior> itemBehaviors = new Dictionary<Type, ItemBehavior>();
        private bool statsDirty = true;
        private bool _isSprinting;
        private float aimTimer;
        private float outOfCombatStopwatch = 99f;
        private float outOfDangerStopwatch = 99f;
        private CharacterMaster _master;
        private bool started;

        public BodyIndex bodyIndex = BodyIndex.None;
        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float maxShield { get; set; }
        public float maxBarrier { get; set; }
        public float barrierDecayRate { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public int maxJumpCount { get; set; } = 1;
        public float maxJumpHeight { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; } = 1f;
        public float crit { get; set; }
        public float critMultiplier { get; set; } = 2f;
        public float armor { get; set; }
        public float visionDistance { get; set; } = float.PositiveInfinity;
        public float oneShotProtectionFraction { get; set; }
        public bool isElite { get; set; }
        public bool isBoss { get; set; }
        public bool allSkillsDisabled { get; set; }
        public float radius { get; set; } = 1f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool outOfDanger => outOfDangerStopwatch >= 7f;
        public bool shouldAim => aimTimer > 0f;

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public Inventory inventory { get; private set; }
        public NetworkIdentity networkIdentity { get; private set; }

        public CharacterMaster master
        {
            get => _master;
            set { _master = value; inventory = value ? value.inventory : null; statsDirty = true; }
        }

        public GameObject masterObject { get => _master ? _master.gameObject : null; set => master = value ? value.GetComponent<CharacterMaster>() : null; }

        public bool isSprinting
        {
            get => _isSprinting;
            set { if (_isSprinting == value) return; _isSprinting = value; statsDirty = true; }
        }

        public bool isPlayerControlled => _master && _master.playerCharacterMasterController;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public bool isFlying => !characterMotor || characterMotor.isFlying;

        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                Vector3 p = transform.position;
                if (characterMotor && characterMotor.capsuleCollider) p.y -= characterMotor.capsuleCollider.height * 0.5f;
                else if (characterMotor) p.y -= 1f;
                return p;
            }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        protected virtual void Awake()
        {
            CacheComponents();
            RecalculateStatsOwn();
            statsDirty = true;
            if (healthComponent) healthComponent.InitFull();
            onBodyAwakeGlobal?.Invoke(this);
        }

        internal void CacheComponents()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            networkIdentity = GetComponent<NetworkIdentity>();
            if (!rigidbody) rigidbody = GetComponent<Rigidbody>();
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (capsule) radius = capsule.radius;
        }

        protected virtual void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        protected virtual void OnDisable() { instancesList.Remove(this); }

        protected virtual void Start()
        {
            started = true;
            CacheComponents();
            if (_master && _master.inventory) inventory = _master.inventory;
            if (_master) OnInventoryChanged();
            if (teamComponent && teamComponent.teamIndex != TeamIndex.None && TeamManager.instance)
                level = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
            RecalculateStats();
            if (healthComponent) healthComponent.ResetToFull();
            onBodyStartGlobal?.Invoke(this);
        }

        protected virtual void OnDestroy()
        {
            instancesList.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        protected virtual void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            aimTimer -= dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(t.def);
                }
                else timedBuffs[i] = t;
            }
            if (teamComponent && TeamManager.instance)
            {
                float teamLevel = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
                if (teamLevel > level) { level = teamLevel; statsDirty = true; }
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() { statsDirty = true; }

        public void OnLevelUp()
        {
            if (teamComponent && TeamManager.instance) level = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
            RecalculateStats();
        }

        public void RecalculateStats() => On.RoR2.CharacterBody.RunRecalculateStats(s => s.RecalculateStatsOwn(), this);

        /// <summary>
        /// Stats here come only from base and per-level values, the sprint multiplier, three speed
        /// buffs, Cripple's armor loss and the NoCooldowns buff. Risk of Rain 2 also folds in
        /// items, elite effects and many more buffs when it recalculates, so a mod that expects
        /// those effects to appear will not see them in this stub.
        /// </summary>
        private void RecalculateStatsOwn()
        {
            statsDirty = false;
            if (!healthComponent) CacheComponents();
            float lm1 = Mathf.Max(0f, level - 1f);
            float oldMaxHealth = maxHealth;
            float oldMaxShield = maxShield;

            maxHealth = Mathf.Max(1f, baseMaxHealth + levelMaxHealth * lm1);
            maxShield = Mathf.Max(0f, baseMaxShield + levelMaxShield * lm1);
            regen = baseRegen + levelRegen * lm1;
            damage = baseDamage + levelDamage * lm1;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lm1;
            crit = baseCrit + levelCrit * lm1;
            armor = baseArmor + levelArmor * lm1;
            jumpPower = baseJumpPower + levelJumpPower * lm1;
            maxJumpCount = baseJumpCount;
            // Jump height is derived with a fixed downward pull of 30, for example jumpPower 15
            // gives 15 * 15 / 60 = 3.75. Risk of Rain 2 takes the pull from the physics gravity
            // setting instead.
            maxJumpHeight = jumpPower * jumpPower / (2f * 30f);
            visionDistance = baseVisionDistance;
            critMultiplier = 2f;
            oneShotProtectionFraction = isPlayerControlled ? 0.1f : 0f;

            float speed = baseMoveSpeed + levelMoveSpeed * lm1;
            float speedBonus = 1f, speedPenalty = 1f;
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) speedBonus += 0.4f;
            if (HasBuff(RoR2Content.Buffs.Slow80)) speedPenalty += 0.8f;
            if (HasBuff(RoR2Content.Buffs.Cripple)) { speedPenalty += 0.5f; armor -= 20f; }
            speed = speed * speedBonus / speedPenalty;
            if (_isSprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = speed;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * (moveSpeed / baseMoveSpeed) : baseAcceleration;

            isElite = false;
            foreach (var pair in buffCounts)
                if (pair.Key && pair.Key.isElite && pair.Value > 0) isElite = true;

            maxBarrier = maxHealth + maxShield;
            barrierDecayRate = maxBarrier / 30f;

            if (healthComponent)
            {
                if (maxHealth > oldMaxHealth && oldMaxHealth > 0f) healthComponent.health += maxHealth - oldMaxHealth;
                if (maxShield > oldMaxShield) healthComponent.shield += maxShield - oldMaxShield;
                healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
                healthComponent.shield = Mathf.Min(healthComponent.shield, maxShield);
                healthComponent.barrier = Mathf.Min(healthComponent.barrier, maxBarrier);
            }

            if (skillLocator)
            {
                bool noCooldowns = HasBuff(RoR2Content.Buffs.NoCooldowns);
                foreach (GenericSkill skill in skillLocator.allSkills)
                {
                    if (!skill) continue;
                    skill.cooldownScale = noCooldowns ? 0f : 1f;
                    skill.RecalculateMaxStock();
                }
            }
            onRecalculateStats?.Invoke(this);
        }

        public void OnInventoryChanged() => On.RoR2.CharacterBody.RunOnInventoryChanged(s => s.OnInventoryChangedOwn(), this);

        private void OnInventoryChangedOwn()
        {
            if (_master) inventory = _master.inventory;
            statsDirty = true;
            onInventoryChanged?.Invoke();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            itemBehaviors.TryGetValue(typeof(T), out ItemBehavior existing);
            if (stack > 0)
            {
                if (!existing)
                {
                    existing = gameObject.AddComponent<T>();
                    existing.body = this;
                    existing.stack = stack;
                    itemBehaviors[typeof(T)] = existing;
                    existing.enabled = true;
                }
                else existing.stack = stack;
                return (T)existing;
            }
            if (existing) Destroy(existing);
            itemBehaviors.Remove(typeof(T));
            return null;
        }

        // Buffs.
        public bool HasBuff(BuffDef buffDef) => buffDef && buffCounts.TryGetValue(buffDef, out int c) && c > 0;
        public bool HasBuff(BuffIndex buffIndex) => HasBuff(BuffDef.Find(buffIndex));
        public int GetBuffCount(BuffDef buffDef) => buffDef && buffCounts.TryGetValue(buffDef, out int c) ? c : 0;
        public int GetBuffCount(BuffIndex buffIndex) => GetBuffCount(BuffDef.Find(buffIndex));
        public void AddBuff(BuffIndex buffIndex) => AddBuff(BuffDef.Find(buffIndex));
        public void RemoveBuff(BuffIndex buffIndex) => RemoveBuff(BuffDef.Find(buffIndex));

        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int count = GetBuffCount(buffDef);
            if (!buffDef.canStack && count > 0) return;
            SetBuffCount(buffDef, count + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            SetBuffCount(buffDef, GetBuffCount(buffDef) - 1);
        }

        public void SetBuffCount(BuffIndex buffIndex, int newCount) => SetBuffCount(BuffDef.Find(buffIndex), newCount);

        public void SetBuffCount(BuffDef buffDef, int newCount)
        {
            if (!buffDef) return;
            if (!buffDef.canStack) newCount = Mathf.Min(newCount, 1);
            newCount = Mathf.Max(0, newCount);
            if (newCount == 0) buffCounts.Remove(buffDef);
            else buffCounts[buffDef] = newCount;
            if (newCount == 0) timedBuffs.RemoveAll(t => t.def == buffDef);
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            if (!buffDef.canStack)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].def != buffDef) continue;
                    TimedBuff t = timedBuffs[i];
                    t.timer = Mathf.Max(t.timer, duration);
                    timedBuffs[i] = t;
                    if (!HasBuff(buffDef)) AddBuff(buffDef);
                    return;
                }
            }
            AddBuff(buffDef);
            timedBuffs.Add(new TimedBuff { def = buffDef, timer = duration });
        }

        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef) return;
            if (GetBuffCount(buffDef) >= maxStacks)
            {
                int oldest = -1;
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].def == buffDef && (oldest < 0 || timedBuffs[i].timer < timedBuffs[oldest].timer)) oldest = i;
                if (oldest >= 0) { timedBuffs.RemoveAt(oldest); RemoveBuff(buffDef); }
            }
            AddTimedBuff(buffDef, duration);
        }

        public void AddTimedBuff(BuffIndex buffIndex, float duration) => AddTimedBuff(BuffDef.Find(buffIndex), duration);

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].def == buffDef) { timedBuffs.RemoveAt(i); RemoveBuff(buffDef); }
        }

        public void ClearTimedBuffs(BuffIndex buffIndex) => ClearTimedBuffs(BuffDef.Find(buffIndex));

        // Combat bookkeeping.
        public bool RollCrit() => Util.CheckRoll(crit, _master);
        public void SetAimTimer(float duration) { aimTimer = duration; }
        public void OnTakeDamageServer(DamageReport report) { outOfDangerStopwatch = 0f; }
        public void OnDamageDealt() { outOfCombatStopwatch = 0f; }
        public void OnSkillActivated(GenericSkill skill)
        {
            if (skill && skill.isCombatSkill) outOfCombatStopwatch = 0f;
            if (skill && skill.skillDef && skill.skillDef.cancelSprintingOnActivation) isSprinting = false;
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        /// <summary>
        /// Does nothing in this stub, while Risk of Rain 2's body runs its own handling when death
        /// starts.
        /// </summary>
        public void OnDeathStart() { }

        public VisibilityLevel GetVisibilityLevel(CharacterBody observer) => GetVisibilityLevel(observer ? observer.teamComponent ? observer.teamComponent.teamIndex : TeamIndex.None : TeamIndex.None);

        public VisibilityLevel GetVisibilityLevel(TeamIndex observerTeam)
        {
            if (!HasBuff(RoR2Content.Buffs.Cloak)) return VisibilityLevel.Visible;
            TeamIndex mine = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
            return observerTeam == mine ? VisibilityLevel.Revealed : VisibilityLevel.Cloaked;
        }
        public void OnJumped() { onJump?.Invoke(this); }
    }
}
