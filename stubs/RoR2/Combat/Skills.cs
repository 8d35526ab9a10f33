// Stand-in for Risk of Rain 2's skills: GenericSkill (stock, recharge, overrides, ExecuteIfReady), SkillLocator, RoR2.Skills.SkillDef/SkillFamily.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public SkillFamily _skillFamily;
        public string skillName = "";
        public bool hideInCharacterSelect;
        public bool hideInLoadoutSelect;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public float temporaryCooldownPenalty;
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public event Action<GenericSkill> onSkillChanged;

        private readonly List<SkillOverride> overrides = new List<SkillOverride>();
        private SkillDef _baseSkill;
        private SkillDef _skillDef;
        private int _stock;
        private int _maxStock = 1;
        private int bonusStockFromBody;
        private EntityStateMachine _stateMachine;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill => _baseSkill ? _baseSkill : defaultSkillDef;
        public SkillDef skillDef { get { EnsureAssigned(); return _skillDef; } }
        public CharacterBody characterBody { get; private set; }
        public int maxStock => _maxStock;
        public int baseStock => _skillDef ? _skillDef.GetMaxStock(this) : 1;
        public float rechargeStopwatch { get; set; }
        public float baseRechargeStopwatch { get => rechargeStopwatch; set => rechargeStopwatch = value; }
        public float baseRechargeInterval => _skillDef ? _skillDef.GetRechargeInterval(this) : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction)) + temporaryCooldownPenalty;
        public float cooldownRemaining => _stock >= _maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public int rechargeStock => _skillDef ? _skillDef.GetRechargeStock(this) : 1;
        public bool isCombatSkill => skillDef && skillDef.isCombatSkill;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd => skillDef && skillDef.beginSkillCooldownOnSkillEnd;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";
        public Sprite icon => skillDef ? skillDef.GetCurrentIcon(this) : null;
        public InterruptPriority interruptPriority => skillDef ? skillDef.interruptPriority : InterruptPriority.Any;
        public bool isCooldownBlocked { get; set; }

        public int stock
        {
            get { EnsureAssigned(); return _stock; }
            set { EnsureAssigned(); _stock = Mathf.Clamp(value, 0, Mathf.Max(value, 0)); }
        }

        public EntityStateMachine stateMachine
        {
            get
            {
                if (!_stateMachine && skillDef) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                return _stateMachine;
            }
            set => _stateMachine = value;
        }

        protected virtual void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            EnsureAssigned();
        }

        private void EnsureAssigned()
        {
            if (_skillDef) return;
            SkillDef target = CurrentTarget();
            if (target) AssignSkill(target, true);
        }

        private SkillDef CurrentTarget()
        {
            SkillDef best = baseSkill;
            SkillOverridePriority bestPriority = SkillOverridePriority.Default;
            bool any = false;
            foreach (SkillOverride o in overrides)
            {
                if (!any || o.priority >= bestPriority) { best = o.skillDef; bestPriority = o.priority; any = true; }
            }
            return best;
        }

        private void AssignSkill(SkillDef newSkillDef, bool restock)
        {
            if (_skillDef && _skillDef != newSkillDef) _skillDef.OnUnassigned(this);
            _skillDef = newSkillDef;
            _stateMachine = null;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            if (_skillDef)
            {
                skillInstanceData = _skillDef.OnAssigned(this);
                RecalculateMaxStock();
                if (restock || _skillDef.fullRestockOnAssign) _stock = _maxStock;
                rechargeStopwatch = 0f;
            }
            onSkillChanged?.Invoke(this);
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (SkillOverride o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            SkillDef target = CurrentTarget();
            if (target != _skillDef) AssignSkill(target, false);
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            SkillDef target = CurrentTarget();
            if (target != _skillDef) AssignSkill(target, false);
        }

        public void RecalculateMaxStock()
        {
            int baseMax = _skillDef ? _skillDef.GetMaxStock(this) : 1;
            _maxStock = Mathf.Max(0, baseMax + bonusStockFromBody);
        }

        public void SetBonusStockFromBody(int newBonusStockFromBody)
        {
            bonusStockFromBody = newBonusStockFromBody;
            RecalculateMaxStock();
        }

        protected virtual void FixedUpdate()
        {
            EnsureAssigned();
            if (_skillDef) _skillDef.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        public void RunRecharge(float dt)
        {
            if (_stock >= _maxStock || isCooldownBlocked) return;
            if (_skillDef && _skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null
                && _skillDef.activationState.stateType == stateMachine.state.GetType())
                return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }

        private void RestockSteplike()
        {
            if (!_skillDef) return;
            _stock = Mathf.Min(_maxStock, _stock + rechargeStock);
            rechargeStopwatch = 0f;
        }

        public void AddOneStock() { stock = Mathf.Min(_maxStock, _stock + 1); }
        public void Reset() { rechargeStopwatch = 0f; stock = _maxStock; }
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool IsReady() => skillDef && skillDef.IsReady(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            OnExecute();
            return true;
        }

        public void OnExecute() { if (skillDef) skillDef.OnExecute(this); }

        public bool CanApplyAmmoPack() => On.RoR2.GenericSkill.RunCanApplyAmmoPack(s => s.CanApplyAmmoPackOwn(), this);
        private bool CanApplyAmmoPackOwn() => skillDef && skillDef.CanApplyAmmoPack() && _stock < _maxStock;

        public void ApplyAmmoPack()
        {
            if (_stock < _maxStock) { _stock += rechargeStock; if (_stock > _maxStock) _stock = _maxStock; }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills = Array.Empty<GenericSkill>();

        protected virtual void Awake()
        {
            allSkills = GetComponents<GenericSkill>();
        }

        private GenericSkill[] Skills()
        {
            if (allSkills == null || allSkills.Length == 0) allSkills = GetComponents<GenericSkill>();
            return allSkills;
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public void ApplyAmmoPack() => On.RoR2.SkillLocator.RunApplyAmmoPack(s => s.ApplyAmmoPackOwn(), this);

        private void ApplyAmmoPackOwn()
        {
            List<GenericSkill> candidates = new List<GenericSkill>();
            foreach (GenericSkill skill in new[] { primary, secondary, utility, special })
                if (skill && skill.CanApplyAmmoPack()) candidates.Add(skill);
            if (candidates.Count == 0) return;
            candidates[UnityEngine.Random.Range(0, candidates.Count)].ApplyAmmoPack();
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;
        public bool canceledFromSprinting;
        public bool isCombatSkill = true;
        public bool mustKeyPress;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;
        public virtual bool CanApplyAmmoPack() => true;

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool IsReady(GenericSkill skillSlot) => HasRequiredStockAndDelay(skillSlot);

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            if (!skillSlot || !IsReady(skillSlot)) return false;
            EntityStateMachine machine = skillSlot.stateMachine;
            return machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityState.Instantiate(activationState.stateType);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            EntityState next = InstantiateNextState(skillSlot);
            if (machine && next != null) machine.SetInterruptState(next, interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            skillSlot.RunRecharge(deltaTime);
            if (canceledFromSprinting && skillSlot.characterBody && skillSlot.characterBody.isSprinting)
            {
                EntityStateMachine machine = skillSlot.stateMachine;
                if (machine && machine.state != null && machine.state.GetType() == activationState.stateType)
                    machine.SetNextStateToMain();
            }
            if (forceSprintDuringState && skillSlot.characterBody)
            {
                EntityStateMachine machine = skillSlot.stateMachine;
                if (machine && machine.state != null && machine.state.GetType() == activationState.stateType)
                    skillSlot.characterBody.isSprinting = true;
            }
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
