/*
 * Gathers cursed energy tuning as compile-time float constants: meter size and regeneration,
 * restores from kills, flight and melee hits, and technique costs. Some are flat amounts and some
 * are values below one. Because they are const, readers get the values built in and nothing can
 * change them at run time.
 */
namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Cursed energy tuning: the meter's maximum, its regeneration, what kills and
    /// melee hits restore, and what each technique costs.
    /// </summary>
    internal static class CursedEnergyCosts
    {
        internal const float BaseMaximum = 100f;
        internal const float MaximumPerLevel = 11f;
        internal const float BasePassiveRegenerationPerSecond = 1.5f;
        internal const float PassiveRegenerationPerLevel = 0.16f;
        internal const float IdleRegenerationScale = 5f;
        internal const float MeleeRestorationPerLevel = 0.05f;
        internal const float ProgressionPerCharacterLevel = 1.15f;
        internal const float KillRestore = 5f;
        internal const float EliteKillRestore = 12f;
        internal const float ChampionKillRestore = 20f;
        internal const float BossKillRestore = 35f;
        internal const float FlightPerSecond = 4f;
        internal const float JabRestore = 9f;
        internal const float JabFinisherRestore = 14f;
        internal const float KickRestore = 12f;
        internal const float StepPass = 9f;
        /// <summary>
        /// Folds to about 0.3333 at compile time; written as 1 / 3 without the f suffixes it would
        /// be integer division and give zero.
        /// </summary>
        internal const float GojoOrbFraction = 1f / 3f;
        /// <summary>
        /// Both operands are float literals, so this folds at compile time to 0.625; with plain
        /// integers, 50 / 80 would be 0.
        /// </summary>
        internal const float GojoOrbChantedTotal = 50f / 80f;
        internal const float GojoPurpleChantedTotal = 0.8f;
        internal const float GojoDash = 6f;
        internal const float SukunaTeleport = 16f;
        internal const float SukunaDismantle = 3f;
        internal const float SukunaCleave = 22f;
        internal const float SukunaFuga = 70f;
        internal const float SukunaWorldCut = 38f;
        internal const float SukunaWorldSplit = 56f;
        internal const float DomainFraction = 0.9f;
    }
}
