// Stand-in for Risk of Rain 2's damage data: DamageType(Combo), DamageColorIndex, ProcType/ProcChainMask, DamageInfo, DamageReport.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0u,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
        ResetCooldownsOnKill = 1u << 2,
        SlowOnHit = 1u << 3,
        WeakOnHit = 1u << 4,
        Stun1s = 1u << 5,
        IgniteOnHit = 1u << 6,
        Freeze2s = 1u << 7,
        ClayGoo = 1u << 8,
        BleedOnHit = 1u << 9,
        PoisonOnHit = 1u << 10,
        BlightOnHit = 1u << 11,
        CrippleOnHit = 1u << 12,
        Shock5s = 1u << 13,
        BonusToLowHealth = 1u << 14,
        SuperBleedOnCrit = 1u << 15,
        LunarSecondaryRootOnHit = 1u << 16,
        DoT = 1u << 17,
        Silent = 1u << 18,
        BypassBlock = 1u << 19,
        BypassOneShotProtection = 1u << 20,
        VoidDeath = 1u << 21,
        Nullify = 1u << 22,
        ApplyMercExpose = 1u << 23,
        FruitOnHit = 1u << 24,
        GiveSkullOnKill = 1u << 25,
        FallDamage = 1u << 26,
        OutOfBounds = 1u << 27,
        AOE = 1u << 28,
        CrippleOnHitWeak = 1u << 29,
        LunarRuin = 1u << 30,
        ShieldBreaker = 1u << 31,
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0,
        ApplyBuffPermanently = 1ul << 0,
        SojournVehicleDamage = 1ul << 14,
        DamagePercentOfMaxHealth = 1ul << 31,
    }

    [Flags]
    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Equipment = 16,
        Hazard = 32,
        DoT = 64,
    }

    public struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type; damageTypeExtended = extended; damageSource = source;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageTypeExtended type) => new DamageTypeCombo(DamageType.Generic, type, DamageSource.NoneSpecified);
        public static implicit operator DamageTypeCombo(DamageSource source) => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source);
        public static explicit operator ulong(DamageTypeCombo c) => (ulong)c.damageType | ((ulong)c.damageTypeExtended << 32);
        public static explicit operator uint(DamageTypeCombo c) => (uint)c.damageType;
        public static explicit operator DamageType(DamageTypeCombo c) => c.damageType;

        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeCombo b) => new DamageTypeCombo(a.damageType & b.damageType, a.damageTypeExtended & b.damageTypeExtended, a.damageSource & b.damageSource);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType & b, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeExtended b) => new DamageTypeCombo(a.damageType, a.damageTypeExtended | b, a.damageSource);
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageTypeExtended b) => new DamageTypeCombo(DamageType.Generic, a.damageTypeExtended & b, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator ~(DamageTypeCombo a) => new DamageTypeCombo(~a.damageType, ~a.damageTypeExtended, ~a.damageSource);
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.Equals(b);
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !a.Equals(b);

        public bool Equals(DamageTypeCombo other) => damageType == other.damageType && damageTypeExtended == other.damageTypeExtended && damageSource == other.damageSource;
        public override bool Equals(object obj) => obj is DamageTypeCombo other && Equals(other);
        public override int GetHashCode() => ((int)damageType * 397) ^ damageTypeExtended.GetHashCode() ^ ((int)damageSource << 24);
        public override string ToString() => damageType + "/" + damageTypeExtended + "/" + damageSource;
    }

    public enum DamageColorIndex : byte
    {
        Default, Heal, Item, Bleed, CritHeal, Sniper, WeakPoint, Poison, DeathMark, Nearby, Fragile, Void, Luminous, Count
    }

    public enum ProcType
    {
        Behemoth, Missile, ChainLightning, Rings, HealOnHit, LightningStrikeOnHit, BleedOnHit, Thorns, AACannon, FractureOnHit,
        Meatball, CritHeal, LoaderLightning, BounceNearby, Count = 64
    }

    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public ulong mask;

        public void AddProc(ProcType procType) { mask |= 1ul << ((int)procType & 63); }
        public bool HasProc(ProcType procType) => (mask & (1ul << ((int)procType & 63))) != 0;
        public void Clear() { mask = 0; }
        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => mask.GetHashCode();
        public override string ToString() => "ProcChainMask(" + mask + ")";
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public HurtBox inflictedHurtbox;
        public bool canRejectForce = true;
        public bool delayedDamageSecondHalf;
        public bool firstHitOfDelayedDamageSecondHalf;

        public DamageInfo() { }

        public void ModifyDamageInfo(HurtBox.DamageModifier modifier)
        {
            if (modifier == HurtBox.DamageModifier.Weak) damageColorIndex = DamageColorIndex.WeakPoint;
        }
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public BodyIndex victimBodyIndex = BodyIndex.None;
        public TeamIndex victimTeamIndex = TeamIndex.None;
        public CharacterMaster victimMaster;
        public bool victimIsElite;
        public bool victimIsBoss;
        public bool victimIsChampion;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public BodyIndex attackerBodyIndex = BodyIndex.None;
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public CharacterMaster attackerMaster;
        public CharacterMaster attackerOwnerMaster;
        public BodyIndex attackerOwnerBodyIndex = BodyIndex.None;
        public DotController.DotIndex dotType = DotController.DotIndex.None;
        public float damageDealt;
        public float combinedHealthBeforeDamage;
        public bool wasFatal;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo != null ? damageInfo.dotIndex : DotController.DotIndex.None;
            attacker = damageInfo != null ? damageInfo.attacker : null;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimBodyIndex = victimBody.bodyIndex;
                victimTeamIndex = victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
                victimMaster = victimBody.master;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
            }
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody)
            {
                attackerBodyIndex = attackerBody.bodyIndex;
                attackerTeamIndex = attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                attackerMaster = attackerBody.master;
                if (attackerMaster && attackerMaster.minionOwnership && attackerMaster.minionOwnership.ownerMaster)
                {
                    attackerOwnerMaster = attackerMaster.minionOwnership.ownerMaster;
                    CharacterBody ownerBody = attackerOwnerMaster.GetBody();
                    if (ownerBody) attackerOwnerBodyIndex = ownerBody.bodyIndex;
                }
            }
            else if (attacker)
            {
                TeamComponent team = attacker.GetComponent<TeamComponent>();
                if (team) attackerTeamIndex = team.teamIndex;
            }
        }
    }
}
