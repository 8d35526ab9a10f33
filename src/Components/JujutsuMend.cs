using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Shared server-side heal: restores health up to what is missing and spills the rest into
    // shield, reduced by ShieldTax.
    internal static class JujutsuMend
    {
        // Shield share kept by players from Eclipse 5 upward.
        private const float EclipseShare = 0.5f;

        // Set after the first shield spill is reported, so the line appears once per process.
        private static bool loggedShield;

        // Heals a share of the body's combined ceiling and returns what it actually restored,
        // shield included.
        internal static float Heal(HealthComponent health, float share)
        {
            // `!(share > 0f)` also turns away NaN, which a plain `share <= 0f` test would let
            // through.
            if (!health || !(share > 0f)) return 0f;
            return Amount(health, share * health.fullCombinedHealth);
        }

        // The heal itself. Returns the health and shield actually gained; nothing happens off the
        // server, on a dead or bodiless target, or while healing is disabled.
        internal static float Amount(HealthComponent health, float amount)
        {
            if (!NetworkServer.active || amount <= 0f || !health || !health.alive || !health.body) return 0f;
            CharacterBody body = health.body;
            if (RoR2Content.Buffs.HealingDisabled && body.HasBuff(RoR2Content.Buffs.HealingDisabled))
                return 0f;

            float before = health.health + health.shield;
            // Health takes only what is missing and the rest spills over. With fullHealth 100,
            // health 70 and amount 50, the heal is 30 and the overflow is 20.
            float healed = Mathf.Min(amount, Mathf.Max(0f, health.fullHealth - health.health));
            if (healed > 0f) health.Heal(healed, default, true);
            float overflow = amount - healed;
            float shieldRoom = Mathf.Max(0f, health.fullShield - health.shield);
            if (overflow > 0f && shieldRoom > 0f && health.alive)
            {
                float shieldBefore = health.shield;
                // Shield is the overflow times the tax, capped at the free shield room. An
                // overflow of 20 at a tax of 0.4 gives at most 8.
                health.RechargeShield(Mathf.Min(overflow * ShieldTax(body), shieldRoom));
                float gained = Mathf.Max(0f, health.shield - shieldBefore);
                // Only shield that actually landed is passed on.
                if (gained > 0f)
                {
                    JujutsuReverseCursed reverse = body.GetComponent<JujutsuReverseCursed>();
                    if (reverse != null) reverse.DebitServer(gained);
                    if (!loggedShield)
                    {
                        loggedShield = true;
                        Plugin.Log?.LogInfo(
                            "mend: heal spilled into shield body=" + body.GetDisplayName() +
                            " shield=" + gained.ToString("0.#") + " report=once");
                    }
                }
            }
            // Measured from the before and after totals, so it reports what landed rather than
            // what was asked for.
            return Mathf.Max(0f, health.health + health.shield - before);
        }

        /// <summary>
        /// The shares multiply. An Eclipse 5 player under Lunar Ruin keeps 0.5 × 0.8 = 0.4 of the
        /// spill, and with neither it keeps all of it.
        /// </summary>
        private static float ShieldTax(CharacterBody body)
        {
            float tax = 1f;
            if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player &&
                Run.instance && (int)Run.instance.selectedDifficulty >= (int)DifficultyIndex.Eclipse5)
                tax *= EclipseShare;
            if (DLC2Content.Buffs.lunarruin && body.HasBuff(DLC2Content.Buffs.lunarruin))
                tax *= LunarRuinShare;
            return tax;
        }
        // Shield share kept while under Lunar Ruin.
        private const float LunarRuinShare = 0.8f;
    }
}
