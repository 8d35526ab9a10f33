/*
 * Turns a melee strike into one RoR2 BlastAttack and returns how many targets it hit. Fire passes
 * the caller's knockback vector as bonus force. FireRadial splits knockback into a radial base
 * force and an upward bonus. Both use no falloff and no line-of-sight test, never hit the
 * attacker, and hand the blast to Land. Land fires it and, on any hit, draws a surface impact at
 * the centre.
 */
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Shared melee hit resolution for Gojo's punch and kick states.
    /// </summary>
    internal static class GojoMeleeAttackUtility
    {
        internal static int Fire(
            GameObject attacker,
            CharacterBody ownerBody,
            TeamIndex ownerTeam,
            Vector3 center,
            float radius,
            float damage,
            Vector3 force,
            bool crit,
            DamageTypeCombo damageType,
            ProcChainMask procChainMask = default)
        {
            // Defaults the proc coefficient to 1.
            return Fire(
                attacker, ownerBody, ownerTeam, center, radius,
                damage, force, crit, damageType, procChainMask, 1f);
        }

        /// <summary>
        /// Overload with an explicit proc coefficient.
        /// </summary>
        internal static int Fire(
            GameObject attacker,
            CharacterBody ownerBody,
            TeamIndex ownerTeam,
            Vector3 center,
            float radius,
            float damage,
            Vector3 force,
            bool crit,
            DamageTypeCombo damageType,
            ProcChainMask procChainMask,
            float procCoefficient)
        {
            // A missing attacker fires nothing and reports zero hits.
            if (!attacker)
            {
                return 0;
            }

            // With no falloff, every target inside the radius takes full damage, and there is no
            // line-of-sight test. Base force is 0, so knockback is exactly the caller's vector;
            // the pull's negative force therefore draws targets back along the aim line rather
            // than away from the centre.
            BlastAttack blast = new BlastAttack
            {
                attacker = attacker,
                inflictor = attacker,
                teamIndex = ownerTeam,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = center,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = 0f,
                bonusForce = GojoDamageUtility.Knockback(force),
                crit = crit,
                procCoefficient = procCoefficient,
                procChainMask = procChainMask,
                damageColorIndex = DamageColorIndex.Default,
                damageType = damageType,
                losType = BlastAttack.LoSType.None,
            };

            return Land(blast, center, radius);
        }

        /// <summary>
        /// One resolution path for both melee hits: a blast that connected kicks up the surface
        /// it sat on.
        /// </summary>
        private static int Land(BlastAttack blast, Vector3 center, float radius)
        {
            // Fires once. Callers use hitCount to gate sounds, the Black Flash landing and energy
            // refunds.
            BlastAttack.Result result = blast.Fire();

            if (result.hitCount > 0)
            {
                // The impact size is 0.6 × radius, and at least 1: the jab's 3.2 gives 1.92 and
                // the pull's 7.5 gives 4.5.
                Visuals.JujutsuImpact.Surface(center, Vector3.up,
                    Mathf.Max(1f, radius * 0.6f), true);
            }

            return result.hitCount;
        }

        /// <summary>
        /// All-around strike for the kick, using RoR2's native radial knockback plus an upward
        /// push instead of the forward sweep.
        /// </summary>
        internal static int FireRadial(
            GameObject attacker,
            CharacterBody ownerBody,
            TeamIndex ownerTeam,
            Vector3 center,
            float radius,
            float damage,
            float radialForce,
            float upwardForce,
            bool crit,
            DamageTypeCombo damageType,
            ProcChainMask procChainMask = default)
        {
            if (!attacker)
            {
                return 0;
            }

            // Same settings as Fire, except the base force carries the radial knockback and the
            // proc coefficient is fixed at 1.
            BlastAttack blast = new BlastAttack
            {
                attacker = attacker,
                inflictor = attacker,
                teamIndex = ownerTeam,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = center,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = GojoDamageUtility.Knockback(radialForce),
                bonusForce = GojoDamageUtility.Knockback(Vector3.up * upwardForce),
                crit = crit,
                procCoefficient = 1f,
                procChainMask = procChainMask,
                damageColorIndex = DamageColorIndex.Default,
                damageType = damageType,
                losType = BlastAttack.LoSType.None,
            };

            return Land(blast, center, radius);
        }
    }
}
