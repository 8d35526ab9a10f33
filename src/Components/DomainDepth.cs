/*
 * Measures how far into a run a domain is cast and how far the caster's damage has fallen behind
 * monster health. Rank is the stage clear count clamped to 0-10. Parity divides a monster health
 * multiplier from the ambient level by a survivor damage multiplier from the caster's level.
 * ShrineRankOf buckets that ratio into ranks 0 to 5. ReportOnce logs all of these, but only once
 * for each run type name.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // How deep into the run a domain is cast, and how far the caster has
    // fallen behind the monsters' scaling.
    internal static class DomainDepth
    {
        internal const int MaximumRank = 10;
        private const float MonsterHealthPerLevel = 0.3f;
        private const float SurvivorDamagePerLevel = 0.2f;
        internal const float ParityCap = 6f;
        internal const int ShrineRanks = 6;
        internal const float ShrineDamageRatePerSecond = 3.75f;

        /// <summary>
        /// The last run type name logged; a later run of the same type logs nothing.
        /// </summary>
        private static string reportedRunKind;

        // Stages cleared so far, capped at MaximumRank.
        internal static int Rank
        {
            get
            {
                Run run = Run.instance;
                if (!run)
                {
                    return 0;
                }

                return Mathf.Clamp(run.stageClearCount, 0, MaximumRank);
            }
        }

        // Logged once per kind of run.
        internal static void ReportOnce(CharacterBody caster)
        {
            Run run = Run.instance;
            if (!run)
            {
                return;
            }

            string kind = run.GetType().Name;
            if (kind == reportedRunKind)
            {
                return;
            }

            reportedRunKind = kind;
            float parity = Parity(caster);
            float casterLevel = caster ? caster.level : 0f;
            Plugin.Log.LogInfo("domain depth: run=" + kind +
                " stageClearCount=" + string.Format("{0} rank={1}/{2} ", run.stageClearCount, Rank, MaximumRank) +
                string.Format("ambientLevel={0:0.0} casterLevel={1:0.0} ", run.ambientLevel, casterLevel) +
                string.Format("parity={0:0.00} shrineRank={1}/{2}", parity, ShrineRankOf(parity), ShrineRanks - 1));
        }

        // How much monster health has outgrown the body's damage, from 1 (even)
        // up to ParityCap.
        internal static float Parity(CharacterBody body)
        {
            Run run = Run.instance;
            if (!run || !body)
            {
                return 1f;
            }

            // Example: ambient level 11 gives 1 + 0.3 × 10 = 4; a caster at level 6 gives 1 + 0.2
            // × 5 = 2; the parity is 2, which ShrineRankOf puts at rank 2.
            float monsterHealth = 1f + MonsterHealthPerLevel * (run.ambientLevel - 1f);
            float survivorDamage = 1f + SurvivorDamagePerLevel * (body.level - 1f);
            // Avoids dividing by a near-zero damage value, and reports even parity whenever
            // monster health has not outgrown damage.
            if (survivorDamage < 0.01f || monsterHealth <= survivorDamage)
            {
                return 1f;
            }

            return Mathf.Clamp(monsterHealth / survivorDamage, 1f, ParityCap);
        }

        internal static int ShrineRankOf(float parity)
        {
            if (parity >= 5.5f)
            {
                return 5;
            }

            if (parity >= 3.6f)
            {
                return 4;
            }

            if (parity >= 2.4f)
            {
                return 3;
            }

            if (parity >= 1.7f)
            {
                return 2;
            }

            // Anything below 1.25 is rank 0, including the 1 that Parity returns when there is no
            // run or no body.
            return parity >= 1.25f ? 1 : 0;
        }
    }
}
