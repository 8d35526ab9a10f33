using System;
using System.Text.RegularExpressions;
using GojoSatoruMod.Components;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class CursedEnergyTests : GameTest
    {
        public CursedEnergyTests(GameFixture fixture) : base(fixture) { }

        // Cursed energy: the bar on the HUD starts full, Red (Z) takes a third of it, the bar shows what is left, and it grows back on the clock.
        [Fact]
        public void RedSpendsAThirdAndTheBarRegrows()
        {
            CharacterBody gojo = NewRun();
            Play("wait 0.2");
            Assert.Equal(100, Mod.BarValue());

            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 1");
            float left = Energy(gojo);
            Assert.InRange(left, 100f - 33.34f, 100f - 33.33f + 1.5f * 2.25f);
            Assert.InRange(Mod.BarValue(), Mathf.Floor(left) - 1, Mathf.Ceil(left) + 1);

            Play("wait 2");
            Assert.Equal(left + 2f * 2.25f, Energy(gojo), 1);
        }

        // Cursed energy: a cast the bar cannot pay is refused (no energy, no stock taken) and the bar flags the shortfall.
        [Fact]
        public void ShortBarRefusesTheCast()
        {
            CharacterBody gojo = NewRun();
            // Red and Blue take two thirds; the Blue field then drains 15 a second.
            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.3", "key X down", "wait 0.3", "key X up", "wait 0.6");
            float before = Energy(gojo);
            Assert.InRange(before, 10f, 30f);
            GenericSkill red = Array.Find(gojo.GetComponents<GenericSkill>(), s => s.skillDef && s.skillDef.skillName == "GojoRed");
            Assert.NotNull(red);
            int stock = red.stock;
            Assert.True(stock > 0);

            Play("key Z down", "wait 0.1");
            Assert.Matches("Shortfall \\[Image #", Game.Screen());
            Play("key Z up", "wait 0.1");
            Assert.Equal(stock, red.stock);
            Assert.True(Energy(gojo) <= before, "nothing was paid, the Blue field drains on");
            Play("wait 1");
            Assert.Matches("Shortfall \\[Image off\\]", Game.Screen());
        }

        // Cursed energy: kills, ammo packs and a fallen ally pay into the bar; kill pay is capped by its refilling ceiling.
        [Fact]
        public void KillsAmmoPacksAndGriefPay()
        {
            CharacterBody gojo = NewRun();
            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.3", "key X down", "wait 0.3", "key X up", "wait 0.1", "key X tap");
            Play("wait 3");
            float energy = Energy(gojo);
            Assert.InRange(energy, 1f, 50f);

            CharacterBody beetle = Spawn("BeetleBody", 6f, 0f, 0f);
            Hit(beetle, gojo, 10000f);
            Assert.Equal(energy + 5f, Energy(gojo), 2);

            energy = Energy(gojo);
            gojo.skillLocator.ApplyAmmoPack();
            Assert.Equal(energy + 20f, Energy(gojo), 2);

            // The ceiling (30) is spent: a third payment gets only what is left of it.
            energy = Energy(gojo);
            gojo.skillLocator.ApplyAmmoPack();
            Assert.Equal(energy + 5f, Energy(gojo), 2);

            // A fallen player ally within 60 m: grief (+60 energy scaled, the damage buff for 12 s).
            CharacterBody ally = Spawn("CommandoBody", 10f, 0f, 0f);
            ally.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            GameObject allyMaster = ally.master.gameObject;
            allyMaster.AddComponent<PlayerCharacterMasterController>();
            try
            {
                energy = Energy(gojo);
                float damage = gojo.damage;
                Hit(ally, null, 100000f);
                Assert.False(ally.healthComponent.alive);
                Assert.Equal(Mathf.Min(energy + 60f, 100f), Energy(gojo), 2);
                Assert.Contains("bdJujutsuGrief", Game.Status());
                gojo.RecalculateStats();
                Assert.Equal(damage * 1.3f, gojo.damage, 2);
            }
            finally { UnityEngine.Object.DestroyImmediate(allyMaster); }
        }

        // Cursed energy: a client reports its own bar to the server, and the report replaces the server's view (clamped to the bar).
        [Fact]
        public void ClientReportSetsTheServersBar()
        {
            CharacterBody gojo = NewRun();
            Mod.Verbose(true);
            UnityEngine.Networking.NetworkServer.active = false;
            try { Play("wait 0.3"); }
            finally { UnityEngine.Networking.NetworkServer.active = true; Mod.Verbose(false); }
            Assert.Contains("energy: first report netId=" + gojo.netId + " value=100.0", Printed);

            new CursedEnergyMessage(gojo.netId, 42f).Send(NetworkDestination.Server);
            Assert.Equal(42f, Energy(gojo), 2);
            new CursedEnergyMessage(gojo.netId, 500f).Send(NetworkDestination.Server);
            Assert.Equal(100f, Energy(gojo), 2);
        }
    }
}
