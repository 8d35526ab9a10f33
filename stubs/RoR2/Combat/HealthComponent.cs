// Stand-in for Risk of Rain 2's HealthComponent: armour, barrier, shield, health, death with DamageReport and global events, healing.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Tracks a body's health, shield and barrier: FixedUpdate decays barrier, feeds regen into
    /// Heal once at least 0.01 has built up, and refills shield at half its maximum per second
    /// after seven seconds without a hit. TakeDamage and Heal go through the
    /// On.RoR2.HealthComponent hook runners, which call the private TakeDamageOwn and HealOwn.
    /// Damage is scaled by crit, percent-of-max, armour and the low-health bonus, then taken from
    /// barrier, shield and health in that order. A DamageReport goes to the victim's and attacker's
    /// receiver components and to GlobalEventManager. The first fatal hit also raises the kill
    /// events and OnDeath, which sets the death states and destroys the object two seconds later.
    /// </summary>
    public interface IOnIncomingDamageServerReceiver { void OnIncomingDamageServer(DamageInfo damageInfo); }
    public interface IOnTakeDamageServerReceiver { void OnTakeDamageServer(DamageReport damageReport); }
    public interface IOnKilledServerReceiver { void OnKilledServer(DamageReport damageReport); }
    public interface IOnDamageDealtServerReceiver { void OnDamageDealtServer(DamageReport damageReport); }
    public interface IOnKilledOtherServerReceiver { void OnKilledOtherServer(DamageReport damageReport); }

    public class HealthComponent : NetworkBehaviour
    {
        public static event Action<HealthComponent, float, ProcChainMask> onCharacterHealServer;

        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        private bool wasAlive = true;
        private float regenAccumulator;
        private float shieldRechargeDelay;
        private bool initialised;

        public CharacterBody body { get; private set; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? Mathf.Clamp01((health + shield) / fullCombinedHealth) : 0f;
        public bool isRepairing { get; set; }
        public float lastHitTime { get; private set; } = float.NegativeInfinity;
        public float lastHealTime { get; private set; } = float.NegativeInfinity;
        public GameObject lastHitAttacker { get; private set; }
        public bool killingDamageType { get; private set; }

        protected virtual void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!initialised && body) InitFull();
        }

        internal void InitFull()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (initialised) return;
            initialised = true;
            if (!body) { health = 100f; return; }
            health = body.maxHealth;
            shield = body.maxShield;
            wasAlive = true;
        }

        internal void ResetToFull()
        {
            if (!body) body = GetComponent<CharacterBody>();
            initialised = true;
            wasAlive = true;
            health = body ? body.maxHealth : 100f;
            shield = body ? body.maxShield : 0f;
            barrier = 0f;
        }

        protected virtual void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            if (!alive || !body) return;
            float dt = Time.fixedDeltaTime;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - body.barrierDecayRate * dt);
            if (body.regen > 0f && health < fullHealth)
            {
                regenAccumulator += body.regen * dt;
                if (regenAccumulator >= 0.01f)
                {
                    float amount = regenAccumulator;
                    regenAccumulator = 0f;
                    Heal(amount, default(ProcChainMask), false);
                }
            }
            shieldRechargeDelay -= dt;
            if (shieldRechargeDelay <= 0f && shield < fullShield)
                shield = Mathf.Min(fullShield, shield + fullShield * 0.5f * dt);
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamage((s, d) => s.TakeDamageOwn(d), this, damageInfo);

        private void TakeDamageOwn(DamageInfo damageInfo)
        {
            // This stub has no NetworkServer.active check, so it applies damage on any peer,
            // unlike the game's HealthComponent, which warns and returns when called on a client.
            if (damageInfo == null || !alive || godMode) return;
            if (!body) body = GetComponent<CharacterBody>();
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;

            foreach (IOnIncomingDamageServerReceiver receiver in GetComponents<IOnIncomingDamageServerReceiver>())
                receiver.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;
            if (body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune)
                || body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage)))
            {
                damageInfo.rejected = true;
                return;
            }
            if (body && (damageInfo.damageType.damageType & DamageType.FallDamage) != 0
                && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0)
            {
                damageInfo.rejected = true;
                return;
            }

            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            if ((damageInfo.damageType.damageTypeExtended & DamageTypeExtended.DamagePercentOfMaxHealth) != 0)
                amount = fullCombinedHealth * damageInfo.damage / 100f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if ((damageInfo.damageType.damageType & DamageType.BonusToLowHealth) != 0 && fullCombinedHealth > 0f)
                amount *= Mathf.Lerp(3f, 1f, combinedHealthFraction);
            amount = Mathf.Max(0f, amount);

            float before = combinedHealth;
            float remaining = amount;
            if (barrier > 0f)
            {
                float taken = Mathf.Min(barrier, remaining);
                barrier -= taken;
                remaining -= taken;
            }
            if (remaining > 0f && shield > 0f)
            {
                float taken = Mathf.Min(shield, remaining);
                shield -= taken;
                remaining -= taken;
            }
            if (remaining > 0f)
            {
                float newHealth = health - remaining;
                if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) newHealth = Mathf.Max(1f, newHealth);
                health = Mathf.Max(0f, newHealth);
            }
            shieldRechargeDelay = 7f;
            lastHitTime = Time.fixedTime;
            lastHitAttacker = damageInfo.attacker;

            if (damageInfo.force != Vector3.zero && body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) == 0)
            {
                if (body.characterMotor) body.characterMotor.ApplyForce(damageInfo.force, false, false);
                else if (body.rigidbody) body.rigidbody.velocity += damageInfo.force / Mathf.Max(1f, body.rigidbody.mass);
            }

            DamageReport report = new DamageReport(damageInfo, this, amount, before);
            report.wasFatal = !alive;
            if (body) body.OnTakeDamageServer(report);
            if (attackerBody) attackerBody.OnDamageDealt();
            foreach (IOnTakeDamageServerReceiver receiver in GetComponents<IOnTakeDamageServerReceiver>())
                receiver.OnTakeDamageServer(report);
            if (damageInfo.attacker)
                foreach (IOnDamageDealtServerReceiver receiver in damageInfo.attacker.GetComponents<IOnDamageDealtServerReceiver>())
                    receiver.OnDamageDealtServer(report);
            GlobalEventManager.ServerDamageDealt(report);

            if (wasAlive && !alive)
            {
                wasAlive = false;
                killingDamageType = true;
                foreach (IOnKilledServerReceiver receiver in GetComponents<IOnKilledServerReceiver>())
                    receiver.OnKilledServer(report);
                if (damageInfo.attacker)
                    foreach (IOnKilledOtherServerReceiver receiver in damageInfo.attacker.GetComponents<IOnKilledOtherServerReceiver>())
                        receiver.OnKilledOtherServer(report);
                GlobalEventManager.ServerCharacterDeath(report);
                OnDeath(report);
            }
        }

        private void OnDeath(DamageReport report)
        {
            if (body)
            {
                EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                if (bodyMachine) bodyMachine.SetNextState(new EntityStates.GenericCharacterDeath());
                foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>())
                    if (machine != bodyMachine) machine.SetNextState(new EntityStates.Idle());
                if (body.hurtBoxGroup) body.hurtBoxGroup.OnDeathStart();
                if (body.characterMotor) body.characterMotor.moveDirection = Vector3.zero;
                if (body.master) body.master.OnBodyDeath(body);
                body.OnDeathStart();
            }
            Destroy(gameObject, 2f);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            TakeDamage(new DamageInfo
            {
                damage = combinedHealth + 1f,
                attacker = killerOverride,
                inflictor = inflictorOverride,
                position = transform.position,
                damageType = damageType | DamageType.BypassArmor | DamageType.BypassBlock,
                procCoefficient = 0f,
            });
            if (alive)
            {
                health = 0f; shield = 0f; barrier = 0f;
                DamageReport report = new DamageReport(new DamageInfo { attacker = killerOverride, damageType = damageType }, this, 0f, 0f);
                report.wasFatal = true;
                wasAlive = false;
                GlobalEventManager.ServerCharacterDeath(report);
                OnDeath(report);
            }
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
            => On.RoR2.HealthComponent.RunHeal((s, a, p, n) => s.HealOwn(a, p, n), this, amount, procChainMask, nonRegen);

        private float HealOwn(float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            // This stub has no server check here either, unlike the game's Heal, which warns and
            // does nothing on a client.
            if (!alive || amount <= 0f) return 0f;
            if (body && body.HasBuff(RoR2Content.Buffs.HealingDisabled)) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            float healed = health - before;
            if (nonRegen) lastHealTime = Time.fixedTime;
            if (healed > 0f) onCharacterHealServer?.Invoke(this, healed, procChainMask);
            return healed;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Clamp(barrier + value, 0f, fullBarrier > 0f ? fullBarrier : fullCombinedHealth);
        }

        public void RechargeShield(float value) { shield = Mathf.Min(fullShield, shield + value); }
    }
}
