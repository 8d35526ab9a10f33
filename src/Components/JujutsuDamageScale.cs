using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Scales the damage of one hit for the duration of the original TakeDamage call, then
    // restores the value, so later readers of the same DamageInfo see it as written.
    internal static class JujutsuDamageScale
    {
        private static bool reported;

        // Runs the original with the damage multiplied by the scale; a scale of one or a missing
        // DamageInfo passes straight through.
        internal static void Run(On.RoR2.HealthComponent.orig_TakeDamage original,
            HealthComponent self, DamageInfo damageInfo, float scale)
        {
            // A scale of one passes straight through. A scale of zero still runs, with zero
            // damage.
            if (damageInfo == null || scale == 1f)
            {
                original(self, damageInfo);
                return;
            }

            // For example, 100 damage at scale 1.5 is taken as 150 and then restored to 100.
            float asWritten = damageInfo.damage;
            float scaled = asWritten * scale;
            damageInfo.damage = scaled;
            try
            {
                original(self, damageInfo);
            }
            finally
            {
                // Restored only if nothing else changed the value during the call.
                if (damageInfo.damage == scaled)
                {
                    damageInfo.damage = asWritten;
                    if (!reported)
                    {
                        reported = true;
                        Plugin.Log?.LogInfo($"damage scale: first restore scale=x{scale:0.##} " +
                                  $"taken={scaled:0.#} procs-see={asWritten:0.#}");
                    }
                }
            }
        }
    }
}
