/*
 * Registers Mahoraga's display text through LanguageAPI and writes the numbers behind that text to
 * the plugin log. Register runs both steps. AddText builds the item and ability descriptions from
 * the constants of the adaptation, item, worn-wheel and skill-state classes, so those numbers
 * follow the code. Some numbers are written in as literals, and the same literals appear again in
 * LogResolvedNumbers. Announce is separate from registration: it broadcasts one chat line from the
 * server.
 */
using HG;
using Objects = UnityEngine.Object;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using R2API;
using RoR2;
using System;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Mahoraga's player-facing text: the body name, the logbook page, the item tooltip and the ability descriptions.
    /// </summary>
    internal static class MahoragaLanguage
    {
        /// <summary>
        /// Common start of the text keys below; the keys themselves are spelled out in full rather
        /// than built from this constant.
        /// </summary>
        internal const string Prefix = "CODEX_MAHORAGA_";

        /// <summary>
        /// Meant to run once per load, because it adds every key and writes the full block of log
        /// lines each time it is called.
        /// </summary>
        internal static void Register()
        {
            // Only this step affects what players see; it registers the keys that the logbook
            // page, item and skills look up.
            AddText();
            // Writes to the log only and registers nothing, so removing this call changes no text
            // in the game.
            LogResolvedNumbers();
        }

        /// <summary>
        /// A chat line to everyone. Server only; empty text is ignored.
        /// </summary>
        internal static void Announce(string text)
        {
            // Two cases end the call silently: a client, because a broadcast has to come from the
            // server, and null or empty text, so no blank chat line is sent.
            if (!NetworkServer.active || string.IsNullOrEmpty(text))
            {
                return;
            }

            // The text is used as the message's token, so a key registered in AddText, such as the
            // wheel lines, can be passed in here.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = text });
        }

        /// <summary>
        /// Each LanguageAPI.Add pairs a key with English text; reusing a key sets the text again.
        /// </summary>
        private static void AddText()
        {
            // Body identity.
            LanguageAPI.Add("CODEX_MAHORAGA_NAME", "Mahoraga");
            // The subtitle repeats the opening of the lore text word for word.
            LanguageAPI.Add("CODEX_MAHORAGA_SUBTITLE", "Eight-Handled Sword Divergent Sila Divine General");

            // The Logbook page. The description carries the numbers.
            LanguageAPI.Add("CODEX_MAHORAGA_LOG_NAME", "Monster Log: Mahoraga");
            // The logbook unlockable's how-to-unlock string looks up this key, and the page shows
            // it while it is still locked.
            LanguageAPI.Add("CODEX_MAHORAGA_LOG_HOWTO", "Defeat Mahoraga, or call him to your side.");
            // Lore is a fixed string joined with "\n\n", which puts blank lines between
            // paragraphs; it contains no live numbers.
            LanguageAPI.Add("CODEX_MAHORAGA_LORE",
                "Eight-Handled Sword Divergent Sila Divine General. The last of the ten shadows, and the only one that has never been tamed: "
                + "a sorcerer who calls him is not calling for help. They are calling because there is nothing left to call.\n\n"
                + "The wheel above his head is the whole of him. It turns once for every new thing that has hurt him, and once it has turned, "
                + "that thing hurts him less, and goes on doing less for as long as it keeps trying. Fire. Poison. A blade. A fist. The plain "
                + "phenomenon of being cut. He does not resist any of them; he learns them, and what he has learned he does not hand back. "
                + "Turn the wheel far enough and he learns to cut the world in return.\n\n"
                + "Every turn is paid for out of his own body, and every turn heals him, most of all for something he has never met before, "
                + "which is the nearest thing he has to appetite.\n\n"
                + "He was not sealed at the shrine. He was set in front of it, with the ring behind him, so that anything wanting the one had "
                + "to get through the other.\n\n"
                + "He has been seen to refuse a killing blow outright, and then stand up. Not as mercy, and not for you.");

            // The item.
            LanguageAPI.Add("CODEX_MAHORAGA_ITEM_NAME", "Ring of the Divine General");
            // The pickup line is a short summary with no numbers, so it does not need changing
            // when the stats change.
            LanguageAPI.Add("CODEX_MAHORAGA_ITEM_PICKUP", "Mahoraga fights at your side, carries your items, adapts to whatever hurts him, and lends what he has learned to you.");
            // Reductions, respawn delay and per-stack health and damage come from constants, so
            // they follow changes to the code. The 20 m range, the 0.4 lend cap, the 8 s ping, 6
            // turns and the ceiling of 10 are literals. They match the aura, adapt and counter log
            // lines, and a change has to be made in both places.
            LanguageAPI.Add("CODEX_MAHORAGA_ITEM_DESCRIPTION",
                "Summons <style=cIsUtility>Mahoraga</style>, who " + StatText.Utility("adapts")
                + ": anything that keeps hurting him ends up doing " + StatText.Utility("up to " + StatText.Fraction(MahoragaAdaptation.GreatestReduction) + " less")
                + ". He " + StatText.Utility("carries the items you carry") + ", picked up as you pick them up. Stand within "
                + StatText.Metres(20f) + " and he lends you " + StatText.Utility("up to " + StatText.Fraction(0.4f))
                + " of it. He " + StatText.Utility("refuses one killing blow") + " each stage, and returns " + StatText.Utility(StatText.Seconds(MahoragaItem.RespawnDelay) + "s")
                + " after a real death. " + StatText.Utility("Ping") + " an enemy to send him after it for " + StatText.Utility(StatText.Seconds(8f) + "s")
                + "; he stops listening once his wheel has turned " + StatText.Number(6f) + " times, which he reaches early each stage. "
                + "Or send him away and " + StatText.Utility("wear his wheel yourself") + ": " + StatText.Utility("up to " + StatText.Fraction(MahoragaWornWheel.GreatestReduction))
                + " off anything that keeps hurting <style=cIsUtility>you</style>, at any range; each ring past the first makes it learn " + StatText.Utility("faster")
                + " and heal for one more turn (up to " + StatText.Number(10f) + "). Stacking makes him " + StatText.Healing("stronger")
                + " (<style=cStack>+" + StatText.Fraction(MahoragaItem.HealthPerStack) + " health</style>, <style=cStack>+" + StatText.Fraction(MahoragaItem.DamagePerStack)
                + " damage</style>), never more numerous.");

            // Lines for when the wheel changes hands.
            LanguageAPI.Add("CODEX_MAHORAGA_WHEEL_TAKEN", "<color=#c9a227>The wheel comes off his head. Mahoraga is gone, and it turns over yours now.</color>");
            // This line and the one taken above it are ordinary keys, so Announce can send them as
            // chat tokens when the wheel changes hands.
            LanguageAPI.Add("CODEX_MAHORAGA_WHEEL_RETURNED", "<color=#c9a227>The wheel goes back. Mahoraga is called, and neither of them remembers what the other learned.</color>");

            // The line for a shrine standing on the stage.
            LanguageAPI.Add("CODEX_MAHORAGA_SHRINE_PLACED", "<color=#c9a227>A shrine stands on this stage, with something sealed inside it.</color>");

            // Item lore, for the logbook.
            LanguageAPI.Add("CODEX_MAHORAGA_ITEM_LORE",
                "The Ten Shadows keeps one of each, and what is lost is lost for good. This one was taken off somebody else, at a shrine built to keep it.\n\n"
                + "Nobody has ever held him. The longer he is left standing, the less he is yours.");

            // Ability names and descriptions.
            LanguageAPI.Add("CODEX_MAHORAGA_CLAW_NAME", "Rend");
            // The chain figure covers the whole chain, not each strike; ChainDamage is the total
            // and ChainLength the number of strikes.
            LanguageAPI.Add("CODEX_MAHORAGA_CLAW_DESCRIPTION", "A chain of " + StatText.Number(MahoragaClawState.ChainLength) + " claw strikes for " + StatText.Damage(StatText.Percent(MahoragaClawState.ChainDamage)) + " damage in total, the last of which throws what it hits into the air.");
            // The blade, charge and world-slash descriptions below each end with TollClause, so
            // all three state the same per-adaptation health cost.
            LanguageAPI.Add("CODEX_MAHORAGA_BLADE_NAME", "Eight-Handled Sword");
            // Both the damage and the radius come from MahoragaBladeState, so the tooltip matches
            // the values the blade log line reads.
            LanguageAPI.Add("CODEX_MAHORAGA_BLADE_DESCRIPTION", "Brings the blade down for " + StatText.Damage(StatText.Percent(MahoragaBladeState.DamageCoefficient)) + " damage across " + StatText.Metres(MahoragaBladeState.Radius) + ". " + TollClause);
            LanguageAPI.Add("CODEX_MAHORAGA_CHARGE_NAME", "Divine Charge");
            // This is the only ability whose damage is given per body hit ("each"), which matches
            // the "/body" label in the charge log line.
            LanguageAPI.Add("CODEX_MAHORAGA_CHARGE_DESCRIPTION", "Puts his shoulder down and runs up to " + StatText.Metres(MahoragaChargeState.MaximumDistance) + " along the ground, hurting everything he runs through or into for " + StatText.Damage(StatText.Percent(MahoragaChargeState.DamageCoefficient)) + " damage each. He does not leave the floor. " + TollClause);
            LanguageAPI.Add("CODEX_MAHORAGA_WORLDSLASH_NAME", "World-Cutting Slash");
            // The lock at 3 turns is a literal that matches worldSlashAt=3 in the adapt log line,
            // not a constant read from the slash state.
            LanguageAPI.Add("CODEX_MAHORAGA_WORLDSLASH_DESCRIPTION", StatText.Utility("Locked until his wheel has turned " + StatText.Number(3f) + " times.") + " Cuts a line " + StatText.Metres(MahoragaWorldSlashState.Length) + " long through everything in front of it (through walls, and " + StatText.Utility("ignoring armour and any block") + ") for " + StatText.Damage(StatText.Percent(MahoragaWorldSlashState.DamageCoefficient)) + " damage. " + TollClause);
        }

        /// <summary>
        /// This is an expression-bodied property, so the string is built again on every read. Its
        /// 0.012 matches the slowSkillHealthToll value in the price log line.
        /// </summary>
        private static string TollClause => StatText.Sub("Costs him " + StatText.Fraction(0.012f) + " of his own health per adaptation.");

        /// <summary>
        /// Each line is a key=value list for one concern. Where a value reads a constant it shows
        /// what the text resolves to; literals show only themselves.
        /// </summary>
        private static void LogResolvedNumbers()
        {
            // This header names the character, so these lines can be found among other characters'
            // skill-text logs.
            Plugin.Log.LogInfo("skill text: resolved char=Mahoraga");

            // The numbers behind the text above, one line per concern.
            Plugin.Log.LogInfo("  adapt: scope=perSource turnAt=" + StatText.Fraction(0.15f) + "xHealth growth=x" + StatText.Number(1.55f) + " reduction=-" + StatText.Percent(0.3f) + "/turn max=" + StatText.Percent(MahoragaAdaptation.GreatestReduction) + " fullAt=" + StatText.Fraction(MahoragaAdaptation.PressureForFullAdaptation) + " contact=" + StatText.Fraction(0.01f) + "/s contactCap=" + StatText.Seconds(2f) + "s/blow turnCooldown=" + StatText.Seconds(1.5f) + "s worldSlashAt=" + StatText.Number(3f) + " defiantFrom=" + StatText.Number(6f) + " ceiling=" + StatText.Number(10f));
            // Summoned values differ from the base adapt values: 0.03/s contact against 0.01/s,
            // and a 3 s cap against 2 s.
            Plugin.Log.LogInfo("  summoned: turnAt=" + StatText.Fraction(0.15f) + "xChassis chassis=base+level contact=" + StatText.Fraction(0.03f) + "/s contactCap=" + StatText.Seconds(3f) + "s/blow summonerWeight=" + StatText.Fraction(0.5f) + " summonerRange=" + StatText.Metres(20f));
            // The heal line sets the fixed per-turn heal beside the largest heal for a kind of
            // damage he has not met before.
            Plugin.Log.LogInfo("  heal: perTurn=" + StatText.Fraction(0.02f) + " noveltyMax=" + StatText.Fraction(MahoragaAdaptation.GreatestNoveltyHeal));
            // One revive per stage, at half health, matches "refuses one killing blow each stage"
            // in the item description.
            Plugin.Log.LogInfo("  revive: perStage=1 health=" + StatText.Fraction(0.5f) + " mercy=" + StatText.Seconds(1.5f) + "s");
            Plugin.Log.LogInfo("  price: damage=+" + StatText.Fraction(0.06f) + "/turn slowSkillHealthToll=-" + StatText.Fraction(0.012f) + "/turn");
            // Allies get half the summoner's weight and cap (0.25 against 0.5, 0.2 against 0.4),
            // all within the same 20 m radius.
            Plugin.Log.LogInfo("  aura: summoner=" + StatText.Fraction(0.5f) + " summonerCap=" + StatText.Fraction(0.4f) + " ally=" + StatText.Fraction(0.25f) + " allyCap=" + StatText.Fraction(0.2f) + " radius=" + StatText.Metres(20f));
            // The worn wheel has its own reduction step, threshold, growth and ceiling of 8;
            // proximity=no matches "at any range" in the description.
            Plugin.Log.LogInfo("  worn: reduction=-" + StatText.Percent(0.1f) + "/turn max=" + StatText.Percent(MahoragaWornWheel.GreatestReduction) + " turnAt=" + StatText.Fraction(0.075f) + "xHealth growth=x" + StatText.Number(1.2f) + " fullAt=" + StatText.Fraction(MahoragaWornWheel.PressureForFullAdaptation) + " heal=" + StatText.Fraction(0.015f) + "/turn ceiling=" + StatText.Number(8f) + " proximity=no shikigami=no");

            // What each cast deals.
            Plugin.Log.LogInfo("  claw: strikes=" + StatText.Number(MahoragaClawState.ChainLength) + " total=" + StatText.Percent(MahoragaClawState.ChainDamage));
            // Blade, charge and slash read their state constants, the same ones AddText uses.
            Plugin.Log.LogInfo("  blade: damage=" + StatText.Percent(MahoragaBladeState.DamageCoefficient) + " radius=" + StatText.Metres(MahoragaBladeState.Radius));
            Plugin.Log.LogInfo("  charge: damage=" + StatText.Percent(MahoragaChargeState.DamageCoefficient) + "/body distance=" + StatText.Metres(MahoragaChargeState.MaximumDistance) + " speed=" + StatText.Number(MahoragaChargeState.ChargeSpeed) + "m/s corridor=" + StatText.Metres(MahoragaChargeState.CorridorRadius));
            // Every counter figure is a literal with no matching constant here, and no counter
            // text is registered in AddText.
            Plugin.Log.LogInfo("  counter: damage=" + StatText.Percent(4f) + "->" + StatText.Percent(12f) + " radius=" + StatText.Metres(11f) + " interval=" + StatText.Seconds(8f) + "s");
            // "ignored" is written in for armour and block, matching the world-slash description.
            Plugin.Log.LogInfo("  slash: damage=" + StatText.Percent(MahoragaWorldSlashState.DamageCoefficient) + " length=" + StatText.Metres(MahoragaWorldSlashState.Length) + " armour=ignored block=ignored");
        }
    }
}
