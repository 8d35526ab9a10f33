using System;
using System.Collections.Generic;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class BlackFlashTests : GameTest
    {
        public BlackFlashTests(GameFixture fixture) : base(fixture) { }

        private static List<DamageReport> Watch(out Action<DamageReport> handler)
        {
            var seen = new List<DamageReport>();
            handler = report => seen.Add(report);
            GlobalEventManager.onServerDamageDealt += handler;
            return seen;
        }

        private static DamageReport JabOnce(float luck, out CharacterBody player)
        {
            CharacterBody gojo = player = NewRun();
            gojo.master.luck = luck;   // many clovers: the 1 % roll comes up (or never does), whatever the random state
            CharacterBody beetle = Spawn("BeetleBody", 2.5f, 0f, 0f);
            List<DamageReport> seen = Watch(out Action<DamageReport> handler);
            try
            {
                Play("aim 1 0 0", "mouse 0 down", "wait 0.05", "mouse 0 up", "wait 0.5");
            }
            finally { GlobalEventManager.onServerDamageDealt -= handler; gojo.master.luck = 0f; }
            return seen.Find(r => r.attackerBody == gojo && r.victimBody == beetle);
        }

        // Black Flash: a jab that rolls the Black Flash lands at 2.5 times its force as a crit, raises the caption and puts Gojo in the zone;
        // one that does not roll is a plain blow.
        [Fact]
        public void JabBlackFlashHitsHarderShowsCaptionAndOpensTheZone()
        {
            DamageReport plain = JabOnce(-3000f, out CharacterBody gojo);
            Assert.NotNull(plain);
            Assert.False(plain.damageInfo.crit);
            Assert.DoesNotContain("bdJujutsuBlackFlashZone", Game.Status());
            Assert.Null(GameObject.Find("BlackFlashCaption"));
            float plainDamage = plain.damageInfo.damage;

            DamageReport flash = JabOnce(3000f, out gojo);
            Assert.NotNull(flash);
            Assert.True(flash.damageInfo.crit);
            Assert.Equal(plainDamage * 2.5f, flash.damageInfo.damage, 2);
            Assert.NotNull(GameObject.Find("BlackFlashCaption"));
            Assert.Contains("bdJujutsuBlackFlashZone", Game.Status());
            Assert.InRange(gojo.GetBuffCount(BuffCatalog.FindBuffIndex("bdJujutsuBlackFlashZone")), 1, 1);
            Play("wait 5.2");
            Assert.DoesNotContain("bdJujutsuBlackFlashZone", Game.Status());
        }

        // Black Flash: jjk_beetle_flash 100 makes every beetle headbutt a Black Flash (x2.5, crit); off returns to the 1 % constant.
        [Fact]
        public void BeetleFlashConsoleForcesTheHeadbutt()
        {
            CharacterBody gojo = NewRun();
            List<DamageReport> seen = Watch(out Action<DamageReport> handler);
            try
            {
                Play("console jjk_beetle_flash 100");
                Assert.Contains("beetle headbutts flash at 100%", Printed);
                CharacterBody beetle = Spawn("BeetleBody", 2f, 0f, 0f);
                for (int i = 0; i < 40 && !seen.Exists(r => r.attackerBody == beetle); i++) Play("wait 0.1");
                DamageReport butt = seen.Find(r => r.attackerBody == beetle && r.victimBody == gojo);
                Assert.NotNull(butt);
                Assert.True(butt.damageInfo.crit);
                Assert.Equal(2f * beetle.damage * 2.5f, butt.damageInfo.damage, 2);
                Assert.NotNull(GameObject.Find("BlackFlashCaption"));
                Assert.DoesNotContain("bdJujutsuBlackFlashZone", Game.Status());
            }
            finally
            {
                GlobalEventManager.onServerDamageDealt -= handler;
                Play("console jjk_beetle_flash off");
            }
            Assert.Contains("back to the constant, 1%", Printed);
        }

        // Experience scaling and kill credit: Gojo's kills pay 35 % of the experience while every player is a Jujutsu character, the full amount in a mixed lobby;
        // a kill another player lands on a victim Gojo hit within 4 s pays him half its energy.
        [Fact]
        public void ExperienceIsScaledAndAssistsEarnEnergy()
        {
            CharacterBody gojo = NewRun();
            TeamManager teams = TeamManager.instance;
            ulong before = teams.GetTeamExperience(TeamIndex.Player);
            Hit(Spawn("BeetleBody", 8f, 0f, 0f), gojo, 10000f);
            Assert.Equal(before + 7UL, teams.GetTeamExperience(TeamIndex.Player));

            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.2");
            CharacterBody ally = Spawn("CommandoBody", -8f, 0f, 0f, TeamIndex.Player);
            CharacterBody tagged = Spawn("BeetleBody", 0f, 0f, 8f);
            CharacterBody untouched = Spawn("BeetleBody", 0f, 0f, -8f);
            Hit(tagged, gojo, 1f);
            float energy = Energy(gojo);
            Hit(untouched, ally, 10000f);
            Assert.Equal(energy, Energy(gojo), 2);
            Hit(tagged, ally, 10000f);
            // Half of a plain kill's 5, at the level's pay scale (the ally's kill just levelled the team).
            float scale = Mod.Read<float>(Mod.Part(gojo.gameObject, "CursedEnergyController"), "KillIncomeScale");
            Assert.Equal(energy + 2.5f * scale, Energy(gojo), 2);

            // A second player on Commando makes the lobby mixed.
            gojo = NewRun("Gojo Commando");
            teams = TeamManager.instance;
            before = teams.GetTeamExperience(TeamIndex.Player);
            Hit(Spawn("BeetleBody", 8f, 0f, 0f), gojo, 10000f);
            Assert.Equal(before + 20UL, teams.GetTeamExperience(TeamIndex.Player));
        }
    }
}
