using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // An ammo pack also tops up cursed energy and refills the magazines of skills that keep
    // their own.
    internal static class JujutsuAmmoPackIncome
    {
        /// <summary>
        /// Each pack adds 20 energy.
        /// </summary>
        internal const float EnergyPerPack = 20f;

        static bool hooked;
        static bool logged;

        internal static void Init()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.SkillLocator.ApplyAmmoPack += ApplyAmmoPack;
        }

        private static void ApplyAmmoPack(On.RoR2.SkillLocator.orig_ApplyAmmoPack original, SkillLocator self)
        {
            // The original runs first, so the base refill happens on every body, including remote
            // or dead ones.
            original(self);

            // The server and the locals it applies to. A remote SkillLocator still fires the
            // hook, and so still runs the base refill, but a second refund must not land there.
            if (!self || !Util.HasEffectiveAuthority(self.gameObject)) return;

            CharacterBody body = self.GetComponent<CharacterBody>();
            // A dead body gets neither energy nor magazine refills.
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;

            CursedEnergyController energy = body.GetComponent<CursedEnergyController>();
            if (energy) energy.RestoreFromPickup(EnergyPerPack);

            // Skills that keep their own magazines ride the same pickup.
            found.Clear();
            // The static list is reused instead of allocated each pack, and it is cleared before
            // and after so it holds no stale references. Only components on the body's own object
            // are found.
            body.GetComponents(found);
            int refilled = 0;
            for (int i = 0; i < found.Count; i++)
            {
                // A refill that throws is logged and skipped while the others still run. Only
                // refills that return are counted.
                try { found[i].RefillFromAmmoPack(); refilled++; }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError($"ammo pack: refill threw on {body.name} ex={ex.Message}");
                }
            }
            found.Clear();

            // Logged once per session, and only when something was actually topped up.
            if (!logged && (energy || refilled > 0))
            {
                logged = true;
                Plugin.Log.LogInfo($"ammo pack: {body.name}" + (energy ? $" +{EnergyPerPack:0.#} energy" : "") + $" magazines={refilled}");
            }
        }

        static readonly List<IJujutsuAmmoPackRefill> found = new List<IJujutsuAmmoPackRefill>();
    }
}
