/*
 * Registers the survivor's tooltip strings with R2API's LanguageAPI, then writes a log summary of
 * the numbers those strings and related mechanics use. Register is the only entry point: it adds
 * the text first and logs second, and neither step reads the other's output. Numbers come from
 * JujutsuConfig entries, state-class constants and inline literals, and each passes through a
 * StatText helper before it joins a string. Because every string is concatenated when Register
 * runs, the text and log show values as they stand at that moment and do not follow later config
 * changes.
 */
using GojoSatoruMod.Components;
namespace GojoSatoruMod.Content;
/// <summary>Registers Gojo's tooltip text and logs the numbers it resolves to.</summary>
internal static class GojoLanguage
{
    /// <summary>
    /// Prepended to every key registered below, so Prefix + "NAME" becomes "CODEX_GOJO_NAME"; any
    /// lookup of these tokens has to build the same concatenated key.
    /// </summary>
    internal const string Prefix = "CODEX_GOJO_";

    /// <summary>
    /// Both steps read JujutsuConfig entries through Value, so those entries must already exist
    /// when this is called.
    /// </summary>
    internal static void Register()
    {
        AddText();
        LogResolvedNumbers();
    }

    /// <summary>
    /// Each Add call pairs one prefixed key with one finished string; all formatting happens here,
    /// once, rather than when the tooltip is shown.
    /// </summary>
    static void AddText()
    {
        R2API.LanguageAPI.Add(Prefix + "NAME", "Satoru Gojo");
        R2API.LanguageAPI.Add(Prefix + "SUBTITLE", "The Strongest Sorcerer");
        // The style tags are rich-text markup that the game's tooltip renderer colours; they must
        // stay balanced or the rest of the string inherits the style.
        R2API.LanguageAPI.Add(Prefix + "DESCRIPTION",
            "Satoru Gojo controls space itself. Recover with " +
            "<style=cIsHealing>Reverse Cursed Technique</style>, gather enemies with " +
            "<style=cIsDamage>Blue</style>, then erase them with <style=cIsDamage>Hollow Purple</style>.");
        R2API.LanguageAPI.Add(Prefix + "OUTRO_FLAVOR", "..and so he left, still untouchable.");
        R2API.LanguageAPI.Add(Prefix + "OUTRO_FAILURE", "..and so he vanished, infinity finally crossed.");

        // Modes and passive.
        R2API.LanguageAPI.Add(Prefix + "STANCE_NAME", "Inward / Outward");
        // The key name comes from the current StanceKey binding through JujutsuInput.Describe, so
        // a rebind after registration leaves the old key named in the tooltip.
        R2API.LanguageAPI.Add(Prefix + "STANCE_DESCRIPTION",
            "Toggle with " + Components.JujutsuInput.Describe(JujutsuConfig.StanceKey) +
            ": inward Red seeks enemies and Blue orbits you. Inward mode disables the Red + Blue combo.");
        R2API.LanguageAPI.Add(Prefix + "PASSIVE_NAME", "Six Eyes: Infinity");
        // The 4 energy/s flight rate is a literal here and again in the passive log line, so both
        // must be edited together.
        R2API.LanguageAPI.Add(Prefix + "PASSIVE_DESCRIPTION",
            "Infinity slows nearby enemies and stops incoming projectiles. Regenerate barrier; Six Eyes reveal " +
            "nearby interactables. Double-tap Jump to fly at " + StatText.Number(4f) +
            " energy/s. " + StatText.EnergyRule());

        // DEFAULT and UNIFORM are separate keys that currently register the same display name.
        R2API.LanguageAPI.Add(Prefix + "SKIN_DEFAULT_NAME", "Jujutsu High");
        R2API.LanguageAPI.Add(Prefix + "SKIN_SUIT_NAME", "Formal");
        R2API.LanguageAPI.Add(Prefix + "SKIN_UNIFORM_NAME", "Jujutsu High");
        R2API.LanguageAPI.Add(Prefix + "SKIN_HIDDEN_NAME", "Hidden Inventory");
        R2API.LanguageAPI.Add(Prefix + "SKIN_SHINJUKU_NAME", "Shinjuku Showdown");
        R2API.LanguageAPI.Add(Prefix + "SKIN_SHINJUKUBARE_NAME", "Shinjuku, Coatless");
        R2API.LanguageAPI.Add(Prefix + "SKIN_DAYOFF_NAME", "Day Off");
        R2API.LanguageAPI.Add(Prefix + "SKIN_SHIRTSLEEVES_NAME", "Shirtsleeves");

        // Abilities, in hand-slot order.
        R2API.LanguageAPI.Add(Prefix + "JAB_NAME", "Hand-to-Hand Combat");
        // The three hit values are read from GojoJabState constants, so retuning those constants
        // updates the tooltip without editing this text.
        R2API.LanguageAPI.Add(Prefix + "JAB_DESCRIPTION",
            "Three-hit combo: " + StatText.Damage(StatText.Percent(States.GojoJabState.PullDamage)) + " / " +
            StatText.Damage(StatText.Percent(States.GojoJabState.MiddleDamage)) + " / " +
            StatText.Damage(StatText.Percent(States.GojoJabState.FinisherDamage)) +
            ". Pulls, then knocks back. Hits restore energy.");

        R2API.LanguageAPI.Add(Prefix + "KICK_NAME", "Spinning Kick");
        R2API.LanguageAPI.Add(Prefix + "KICK_DESCRIPTION",
            "Spin for " + StatText.Damage(StatText.Percent(States.GojoKickState.Damage)) + " damage within " +
            StatText.Metres(States.GojoKickState.Radius) + ", knocking enemies away. Hits restore energy.");

        R2API.LanguageAPI.Add(Prefix + "RED_NAME", "Cursed Technique Reversal: Red");
        // Damage follows the RedDamage config entry, while the one-third energy cost is a literal
        // that matches the cost shown in the red log line.
        R2API.LanguageAPI.Add(Prefix + "RED_DESCRIPTION",
            "Hold Z to aim; scroll to set distance. Release to launch, press again to detonate for " +
            StatText.Damage(StatText.Percent(JujutsuConfig.RedDamage.Value)) + " damage. Charging increases damage " +
            "and size; late release locks chanting briefly. Costs " +
            StatText.Fraction(1f / 3f) + " of energy.");

        R2API.LanguageAPI.Add(Prefix + "BLUE_NAME", "Cursed Technique Lapse: Blue");
        // Both 20% figures and the 15 energy/s drain are literals, not read from any state or
        // config, so they only change when edited here.
        R2API.LanguageAPI.Add(Prefix + "BLUE_DESCRIPTION",
            "Hold X to aim; scroll to set distance. Release a pulling field; press again to collapse for " +
            StatText.Damage(StatText.Percent(20f)) + ". Drains " +
            StatText.Number(15f) + " energy/s. Fire Red into it for " +
            StatText.Damage(StatText.Percent(20f)) + " Hollow Purple. Charging strengthens it; late release locks chanting briefly.");

        R2API.LanguageAPI.Add(Prefix + "DASH_NAME", "Instant Transmission");
        // Damage and the execute threshold are both read from GojoDashState constants, so the
        // tooltip follows them.
        R2API.LanguageAPI.Add(Prefix + "DASH_DESCRIPTION",
            "Teleport behind a targeted enemy and blast for " + StatText.Damage(StatText.Percent(States.GojoDashState.BlastDamage)) +
            ". Execute below " + StatText.Fraction(States.GojoDashState.ExecuteHealthFraction) +
            " health. Without a target, dash in your movement direction.");

        R2API.LanguageAPI.Add(Prefix + "PURPLE_NAME", "Imaginary Technique: Hollow Purple");
        // Only the base PurpleDamage appears here; the full-charge figure using
        // PurpleChargedDamageMultiplier is shown only in the log.
        R2API.LanguageAPI.Add(Prefix + "PURPLE_DESCRIPTION",
            "Charge, then release a piercing sphere for " + StatText.Damage(StatText.Percent(JujutsuConfig.PurpleDamage.Value)) +
            " damage, increased at full charge. Longer chanting adds power; late release locks chanting briefly. Costs " +
            StatText.Fraction(1f / 3f) + " of energy.");

        R2API.LanguageAPI.Add(Prefix + "DOMAIN_NAME", "Domain Expansion: Unlimited Void");
        R2API.LanguageAPI.Add(Prefix + "DOMAIN_PANEL_SHOUT", "DOMAIN\nEXPANSION");
        // The 13 s duration is repeated as a literal in the domain log line and in the
        // UpkeepFor(13f) call, so all three must agree.
        R2API.LanguageAPI.Add(Prefix + "DOMAIN_DESCRIPTION",
            "Trap nearby enemies for " + StatText.Number(13f) + "s, repeatedly stunning and damaging them; stun-immune targets " +
            "are crippled. Hold the domain key to close early with a partial refund. Tap to toggle " +
            "energy-paid overtime. " + StatText.PoolingRule(false));
    }

    /// <summary>
    /// Writes a header and then one Info line per mechanic; the log is a snapshot of the same
    /// inputs the text uses plus extra literals, and it changes no game state.
    /// </summary>
    static void LogResolvedNumbers()
    {
        Plugin.Log.LogInfo(
            "skill text: resolved char=Gojo");
        Plugin.Log.LogInfo(
            $"  passive: armour={StatText.Number(GojoSurvivor.BaseArmor)} crit={StatText.Number(GojoSurvivor.BaseCrit)}% infinity={StatText.Metres(16f)} " +
            $"contactSpeed={StatText.Fraction(Components.InfinityFieldController.ContactSpeedFraction)} projectileHold={StatText.Metres(4.5f)}/{StatText.Number(1.6f)}s " +
            $"barrierCap={StatText.Fraction(JujutsuConfig.BarrierCap.Value)} melee=+{StatText.Number(9f)} finisher=+{StatText.Number(14f)} " +
            $"kill=+{StatText.Number(5f)}-{StatText.Number(35f)} flight={StatText.Number(4f)}/s");
        Plugin.Log.LogInfo(
            $"  jab: damage={StatText.Percent(States.GojoJabState.PullDamage)}/{StatText.Percent(States.GojoJabState.MiddleDamage)}/{StatText.Percent(States.GojoJabState.FinisherDamage)} " +
            $"pullReach={StatText.Metres(States.GojoJabState.PullReach)}");
        Plugin.Log.LogInfo(
            $"  kick: damage={StatText.Percent(States.GojoKickState.Damage)} radius={StatText.Metres(States.GojoKickState.Radius)} " +
            $"restore={StatText.Number(12f)}");
        // Shows a base-to-full-charge range: with RedDamage 4 and a multiplier of 2 the values
        // passed to Percent are 4 and 8. The cost is one third up front plus LineFraction(0.625,
        // OrbLines) per chant line.
        Plugin.Log.LogInfo(
            $"  red: damage={StatText.Percent(JujutsuConfig.RedDamage.Value)}->{StatText.Percent(JujutsuConfig.RedDamage.Value * States.ReversalRedState.MaximumChargeDamageMultiplier)} " +
            $"radius={StatText.Metres(States.ReversalRedState.BaseExplosionRadius)}->{StatText.Metres(States.ReversalRedState.MaximumExplosionRadius)} " +
            $"cost={StatText.Fraction(1f / 3f)}+{StatText.Fraction(States.GojoChant.LineFraction(0.625f, States.GojoChant.OrbLines))}/line " +
            $"cooldown={StatText.Seconds(JujutsuConfig.RedCooldown.Value)}s");
        // Six inward projectiles share 1.5 times Red's damage, so each gets RedDamage × 0.25,
        // rising to RedDamage × 0.75 with the extra factor of 3. With RedDamage 4, each projectile
        // ranges from 1 to 3.
        Plugin.Log.LogInfo(
            $"  redInward: count={StatText.Number(6f)} " +
            $"damageEach={StatText.Percent(JujutsuConfig.RedDamage.Value * 1.5f / 6f)}->" +
            $"{StatText.Percent(JujutsuConfig.RedDamage.Value * 3f * 1.5f / 6f)} " +
            $"radius={StatText.Metres(4.2f)} seek={StatText.Metres(70f)}");
        // The per-line cost uses the same arguments as Red, 0.625 and OrbLines, so the two orbs
        // always log an equal chant cost.
        Plugin.Log.LogInfo(
            $"  blue: collapse={StatText.Number(8f)}s " +
            $"cost={StatText.Fraction(1f / 3f)}+{StatText.Fraction(States.GojoChant.LineFraction(0.625f, States.GojoChant.OrbLines))}/line field={StatText.Number(15f)}/s cooldown={StatText.Seconds(JujutsuConfig.BlueCooldown.Value)}s overchargeFreeAbove={StatText.Seconds(1f)}s");
        Plugin.Log.LogInfo(
            $"  dash: damage={StatText.Percent(States.GojoDashState.BlastDamage)} radius={StatText.Metres(States.GojoDashState.BlastRadius)} range={StatText.Metres(States.GojoDashState.SearchRange)} " +
            $"executeBelow={StatText.Fraction(States.GojoDashState.ExecuteHealthFraction)} " +
            $"cost={StatText.Number(6f)} cooldown={StatText.Seconds(JujutsuConfig.DashCooldown.Value)}s");
        // Purple's per-line cost uses 0.8 with PurpleLines instead of the orb values, so its chant
        // cost differs from Red and Blue.
        Plugin.Log.LogInfo(
            $"  purple: damage={StatText.Percent(JujutsuConfig.PurpleDamage.Value)}->{StatText.Percent(JujutsuConfig.PurpleDamage.Value * JujutsuConfig.PurpleChargedDamageMultiplier.Value)} " +
            $"travel={StatText.Metres(States.HollowPurpleProjectileState.FullChargeDamageRadius)} burst={StatText.Metres(States.HollowPurpleProjectileState.FullChargeFinalRadius)} " +
            $"cost={StatText.Fraction(1f / 3f)}+{StatText.Fraction(States.GojoChant.LineFraction(0.8f, States.GojoChant.PurpleLines))}/line cooldown={StatText.Seconds(JujutsuConfig.PurpleCooldown.Value)}s");
        Plugin.Log.LogInfo(
            $"  chant: orbDamage=+{StatText.Fraction(States.GojoChant.MaximumOutputBonus)} orbReach=+{StatText.Fraction(States.GojoChant.OrbSizeBonus)} " +
            $"orbCost={StatText.Fraction(0.625f)} silentCost={StatText.Fraction(1f / 3f)} " +
            $"purpleDamage=+{StatText.Fraction(States.GojoChant.PurpleOutputBonus)} " +
            $"purpleSize=+{StatText.Fraction(States.GojoChant.PurpleSizeBonus)} purpleSpeed=+{StatText.Fraction(States.GojoChant.PurpleSpeedBonus)} " +
            $"vowLock={StatText.Seconds(States.GojoChant.VowLockDuration)}s");
        Plugin.Log.LogInfo(
            $"  domain: radius={StatText.Metres(32f)} duration={StatText.Number(13f)}s stun=0.65s every=0.4s" +
            " crippleRank=2" +
            " slowRank=4" +
            $" poolCost={StatText.Fraction(0.9f)} cooldown={StatText.Seconds(GojoSurvivor.DomainCooldown)}s");
        // The sustain rate is computed by DomainSustain.UpkeepFor from the same 13 s domain
        // duration used in the text and the line above.
        Plugin.Log.LogInfo(
            $"  domain2: refundOfUnused={StatText.Fraction(0.5f)} " +
            $"minStand={StatText.Seconds(0.4f)}s " +
            $"sustainFrom={StatText.Number(Components.DomainSustain.UpkeepFor(13f))}/s growth=x{StatText.Number(3f)} period={StatText.Seconds(13f)}s cap=none cooldown=held " +
            "discount=none");
    }
}
