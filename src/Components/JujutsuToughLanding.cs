/*
 * Hooks HealthComponent.TakeDamage so that, on the server, fall damage to a body carrying this
 * component is multiplied by Share before the original method runs. Initialize adds the hook once,
 * and the hooked flag stops repeat calls from adding it again.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Cuts the fall damage taken by bodies that carry this component to a
    /// share of what was billed, on the server.
    /// </summary>
    internal sealed class JujutsuToughLanding : MonoBehaviour
    {
        /// <summary>Share of the billed fall damage a carrying body takes.</summary>
        internal const float Share = 0.2f;

        private static bool hooked;

        internal static void Initialize()
        {
            if ( hooked )
            {
                return;
            }

            hooked = true;
            On.RoR2.HealthComponent.TakeDamage += Soften;
            Plugin.Log?.LogInfo( $"tough landing: armed component=JujutsuToughLanding share={Share * 100.0f:0}%" );
        }

        private static void Soften(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                // Runs only on the server, and only for a hit that is not rejected, has positive
                // damage, carries the FallDamage flag, and lands on a body with this component.
                if ( NetworkServer.active && damageInfo != null && !damageInfo.rejected
                    && damageInfo.damage > 0.0f && (ulong) ( damageInfo.damageType & DamageType.FallDamage ) != 0ul
                    && self && self.body && self.body.GetComponent<JujutsuToughLanding>() )
                {
                    float billed = damageInfo.damage;
                    // A billed hit of 50 becomes 10.
                    damageInfo.damage *= Share;
                    Plugin.Log?.LogInfo( $"tough landing: softened body={self.body.GetDisplayName()} " +
                        $"billed={billed:0.#} taken={damageInfo.damage:0.#} share={Share * 100.0f:0}%" );
                }
            }
            catch ( Exception exception )
            {
                // An exception is logged, and the hit still goes on to the original below.
                Plugin.Log?.LogWarning( $"tough landing: soften failed fall=unaffected ex={exception}" );
            }

            // Always called, with the damage as it now stands, so the hit still lands.
            original( self, damageInfo );
        }
    }
}
