using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Who has been hurting whom, kept on the server while a Mahoraga or a worn wheel lives:
    /// the guard turns on whatever hit his summoner, and a heavy enough blow is answered once.
    /// </summary>
    internal static class MahoragaThreats
    {
        private const int Remembered = 64;

        // Blows further apart than this start a new wound.
        private const float Spree = 3f;

        private static readonly Dictionary<CharacterBody, Wounds> byVictim = new Dictionary<CharacterBody, Wounds>();
        private static readonly List<CharacterBody> stale = new List<CharacterBody>();

        /// <summary>Called before every hit lands; hits on a summoner nearby also teach his Mahoraga.</summary>
        internal static void Record(CharacterBody victim, DamageInfo damageInfo)
        {
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker || attacker == victim)
            {
                return;
            }

            Wounds wounds;
            if (!byVictim.TryGetValue(victim, out wounds))
            {
                Sweep();
                wounds = new Wounds();
                byVictim[victim] = wounds;
            }

            if (Time.fixedTime - wounds.At > Spree)
            {
                wounds.Taken = 0f;
                wounds.By.Clear();
            }

            float full = victim.healthComponent ? victim.healthComponent.fullCombinedHealth : 0f;
            wounds.By[attacker] = Time.fixedTime;
            wounds.Last = attacker;
            wounds.At = Time.fixedTime;
            wounds.Taken += full > 0f ? damageInfo.damage / full : 0f;

            Teach(victim, damageInfo);
        }

        private static void Teach(CharacterBody summoner, DamageInfo damageInfo)
        {
            CharacterMaster owner = summoner.master;
            for (int i = 0; owner && i < MahoragaAdaptation.Living.Count; i++)
            {
                MahoragaAdaptation shikigami = MahoragaAdaptation.Living[i];
                CharacterBody body = shikigami ? shikigami.GetComponent<CharacterBody>() : null;
                CharacterMaster master = body ? body.master : null;
                if (master && master.minionOwnership && master.minionOwnership.ownerMaster == owner
                    && (body.corePosition - summoner.corePosition).sqrMagnitude <= MahoragaAdaptation.SummonerRange * MahoragaAdaptation.SummonerRange)
                {
                    shikigami.Learn(damageInfo, MahoragaAdaptation.SummonerWeight);
                }
            }
        }

        /// <summary>The last living body to hit the summoner within <paramref name="memory"/> seconds.</summary>
        internal static CharacterBody AttackerOf(CharacterBody summoner, float memory)
        {
            Wounds wounds;
            if (!summoner || !byVictim.TryGetValue(summoner, out wounds) || Time.fixedTime - wounds.At > memory)
            {
                return null;
            }

            CharacterBody attacker = wounds.Last;
            return attacker && attacker.healthComponent && attacker.healthComponent.alive ? attacker : null;
        }

        /// <summary>Seconds since the summoner was last hit; infinite if never.</summary>
        internal static float SinceHit(CharacterBody summoner)
        {
            Wounds wounds;
            return summoner && byVictim.TryGetValue(summoner, out wounds) ? Time.fixedTime - wounds.At : float.PositiveInfinity;
        }

        /// <summary>Whether <paramref name="enemy"/> hit the summoner within <paramref name="memory"/> seconds.</summary>
        internal static bool Threatened(CharacterBody summoner, CharacterBody enemy, float memory)
        {
            Wounds wounds;
            float at;
            return summoner && enemy && byVictim.TryGetValue(summoner, out wounds)
                && wounds.By.TryGetValue(enemy, out at) && Time.fixedTime - at <= memory;
        }

        /// <summary>
        /// Once the summoner has lost at least <paramref name="share"/> of their health in one wound,
        /// last hit within <paramref name="memory"/> seconds, and the attacker stands within
        /// <paramref name="radius"/> of <paramref name="at"/>, the wound is claimed for one answer.
        /// </summary>
        internal static bool ClaimAnswer(CharacterBody summoner, float share, float memory, Vector3 at, float radius, out CharacterBody attacker)
        {
            attacker = AttackerOf(summoner, memory);
            Wounds wounds;
            if (!attacker || !byVictim.TryGetValue(summoner, out wounds) || wounds.Taken < share
                || (attacker.corePosition - at).sqrMagnitude > radius * radius)
            {
                return false;
            }

            wounds.Taken = 0f;
            return true;
        }

        // Drops victims that are gone, and wounds older than any memory, once the table is full.
        private static void Sweep()
        {
            if (byVictim.Count < Remembered)
            {
                return;
            }

            stale.Clear();
            foreach (KeyValuePair<CharacterBody, Wounds> held in byVictim)
            {
                if (!held.Key || Time.fixedTime - held.Value.At > 60f)
                {
                    stale.Add(held.Key);
                }
            }

            for (int i = 0; i < stale.Count; i++)
            {
                byVictim.Remove(stale[i]);
            }
        }

        private sealed class Wounds
        {
            internal readonly Dictionary<CharacterBody, float> By = new Dictionary<CharacterBody, float>();
            internal CharacterBody Last;
            internal float At;
            internal float Taken;
        }
    }
}
