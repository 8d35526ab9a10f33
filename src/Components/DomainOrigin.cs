/*
 * Declares the shared vocabulary for domain code: enums for how a cast ends, why a press is
 * delivered, how each sustain step resolves and which phase a domain is in. Small interfaces let a
 * domain's clock, closing, filmed shot state and growth be reached without naming concrete
 * classes.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal enum DomainCastOutcome
    {
        Live,
        Sealed,
        Outran,
        Interrupted,
    }

    /// <summary>
    /// Backed by byte, so each press reason fits in a single byte.
    /// </summary>
    internal enum DomainPress : byte
    {
        Disengage,
        Lever,
        Exhausted,
        ExtendOn,
        ExtendOff,
    }

    internal enum DomainSustainStep
    {
        Continue,
        Exhausted,
        CapReached,
    }

    internal enum JujutsuDomainPhase
    {
        None,
        Paid,
        Rented,
    }

    internal interface IDomainClock
    {
        GenericSkill DomainSlot { get; }
        float RemainingSeconds { get; }
        float FullDuration { get; }
        bool Sustains { get; }
        float RentPerSecond { get; }
    }

    internal interface IDomainClosable
    {
        bool DomainStanding { get; }
        float DomainStoodSeconds { get; }
        bool DomainOnPaidTime { get; }
        bool DomainExtended { get; }
        void AcceptDomainPress(DomainPress reason);
    }

    internal interface IDomainFilmed
    {
        CharacterBody Body { get; }
        DomainShotRow Row { get; }
        Vector3 Ahead { get; }
        float Age { get; }
        float SealAt { get; }
        int Serial { get; }
        bool Frozen { get; }
    }

    internal interface IDomainGrowable
    {
        void DomainGrow(float scale);
    }
}
