/*
 * Hooks single-target projectile impacts so that DomainBarrierDamage.Judge can see a DamageInfo
 * built from the projectile before the impact runs. Init installs the hook once. JudgeImpact finds
 * the struck HealthComponent through the collider's HurtBox and takes the attacker, inflictor,
 * position and damage from the projectile's own components. It then either calls the original
 * impact or destroys the projectile. Any exception along the way lets the original impact go
 * ahead.
 */
using System;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The projectile pre-reader: a single-target projectile striking a body across a standing domain
    /// wall is judged before its impact lands, and a refused one ends there without its hit.
    /// </summary>
    internal static class DomainBarrierProjectiles
    {
        /// <summary>
        /// Set before the hook is added, so a failed install is not retried by a later Init call.
        /// </summary>
        static bool initialised;
        /// <summary>
        /// Limits the warning from JudgeImpact's catch block to the first exception of the session.
        /// </summary>
        static bool warnedImpact;

        internal static void Init()
        {
            if (initialised) return;
            initialised = true;
            try { AddImpactHook(); }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("domain wall: projectile impact hook not installed, projectiles are judged only when they hit ex=" + ex);
            }
        }

        /// <summary>
        /// NoInlining keeps the hook reference in its own method, so a failure to resolve the
        /// hook's types is thrown from this call and caught in Init, rather than raised while Init
        /// itself is being compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddImpactHook() => On.RoR2.Projectile.ProjectileSingleTargetImpact.OnProjectileImpact += JudgeImpact;

        static void JudgeImpact(On.RoR2.Projectile.ProjectileSingleTargetImpact.orig_OnProjectileImpact orig,
                                ProjectileSingleTargetImpact self, ProjectileImpactInfo impactInfo)
        {
            bool refused = false;
            try
            {
                // Unity's implicit bool turns a missing collider, HurtBox or health component into
                // null, and the impact then goes ahead unjudged.
                HurtBox hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                ProjectileController projectile = self ? self.GetComponent<ProjectileController>() : null;
                if (victim && projectile)
                {
                    // A projectile that has no ProjectileDamage is judged with 0 damage.
                    ProjectileDamage damage = self.GetComponent<ProjectileDamage>();
                    refused = DomainBarrierDamage.Judge(victim, new DamageInfo
                    {
                        attacker = projectile.owner,
                        inflictor = self.gameObject,
                        position = impactInfo.estimatedPointOfImpact,
                        damage = damage ? damage.damage : 0f,
                    });
                }
            }
            catch (Exception ex)
            {
                if (!warnedImpact)
                {
                    warnedImpact = true;
                    Plugin.Log?.LogWarning("domain wall: projectile impact hook threw, the projectile hits ex=" + ex);
                }
            }
            // refused stays false when an exception was thrown, so an error lets the hit through.
            if (!refused)
            {
                orig(self, impactInfo);
                return;
            }
            // Destroying the projectile without calling orig skips both the hit and the game's own
            // impact handling.
            UnityEngine.Object.Destroy(self.gameObject);
        }
    }
}
