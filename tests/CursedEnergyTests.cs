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
            // Red costs 100 / 3 = 33.33, leaving 66.67. Up to 1.5 s of regrowth at 2.25 a second
            // may come back before the read, so the ceiling is 66.67 + 3.375 = 70.04.
            Assert.InRange(left, 100f - 33.34f, 100f - 33.33f + 1.5f * 2.25f);
            // The bar shows a whole number, so it may sit a unit either side of the exact value.
            Assert.InRange(Mod.BarValue(), Mathf.Floor(left) - 1, Mathf.Ceil(left) + 1);

            Play("wait 2");
            // Two seconds at 2.25 a second is 4.5, within 0.1. The bar is still far from full, so
            // no cap interferes.
            Assert.InRange(Energy(gojo) - left, 2f * 2.25f - 0.1f, 2f * 2.25f + 0.1f);
        }

        // Cursed energy: a cast the bar cannot pay is refused (no energy, no stock taken) and the bar flags the shortfall.
        [Fact]
        public void ShortBarRefusesTheCast()
        {
            CharacterBody gojo = NewRun();
            // Red and Blue take two thirds; the Blue field then drains 15 a second.
            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.3", "key X down", "wait 0.3", "key X up", "wait 0.6");
            float before = Energy(gojo);
            // About 33.3 is left after the two casts. The drain and the regrowth over the waits
            // put it somewhere between 10 and 30.
            Assert.InRange(before, 10f, 30f);
            GenericSkill red = Array.Find(gojo.GetComponents<GenericSkill>(), s => s.skillDef && s.skillDef.skillName == "GojoRed");
            Assert.NotNull(red);
            int stock = red.stock;
            // A stock must be on hand, so a refused cast is down to the bar alone.
            Assert.True(stock > 0);

            Play("key Z down", "wait 0.1");
            Assert.Matches("Shortfall \\[Image #", Game.Screen());
            Play("key Z up", "wait 0.1");
            Assert.Equal(stock, red.stock);
            Assert.True(Energy(gojo) <= before, "nothing was paid, the Blue field drains on");
            Play("wait 1");
            // The flag clears by itself within a second of the refused press.
            Assert.Matches("Shortfall \\[Image off\\]", Game.Screen());
        }

        // Cursed energy: a kill pays into the bar; with the Bandolier a kill may drop an ammo pack, and walking over it pays the pack's top-up.
        [Fact]
        public void KillsAndABandolierAmmoPackPay()
        {
            CharacterBody gojo = NewRun();
            Play("give Bandolier 10", "aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.3", "key X down", "wait 0.3", "key X up", "wait 0.1", "key X tap", "wait 3");
            float energy = Energy(gojo);
            AmmoPickup pack = null;
            // A pack drops only by chance. Up to twelve kills are tried, and the loop stops at the
            // first pack.
            for (int kills = 0; kills < 12 && !pack; kills++)
            {
                Hit(Spawn("BeetleBody", 0f, 0f, -6f), gojo, 10000f);
                // Only the first kill's pay is checked exactly; later kills may meet the kill
                // pay's ceiling.
                if (kills == 0) Assert.Equal(energy + 5f, Energy(gojo), 2);
                pack = UnityEngine.Object.FindObjectOfType<AmmoPickup>();
            }
            Assert.NotNull(pack);

            // The kill pay's ceiling (30) fills again in 3 s; the pack then pays its 20 (scaled with the pool as kills level Gojo up) as he walks over it.
            Play("wait 3");
            energy = Energy(gojo);
            // The scale is read now because the kills may have raised it.
            float pays = 20f * Mod.Read<float>(Mod.Part(gojo.gameObject, "CursedEnergyController"), "KillIncomeScale");
            Play("aim 0 0 -1", "key W down", "wait 1.2", "key W up");
            Assert.False(pack, "the pack is taken");
            // The 4 of slack covers regrowth during the 1.2 s walk: 1.2 × 2.25 = 2.7.
            Assert.InRange(Energy(gojo) - energy, pays, pays + 4f);
        }

        // Cursed energy: the second player falling within 60 m of Gojo leaves him grieving (+60 energy, +30 % damage for 12 s).
        [Fact]
        public void TheSecondPlayersDeathNearGojoIsGrieved()
        {
            Play("run Gojo Commando", "aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.5");
            CharacterBody gojo = Game.PlayerBody, ally = Game.SecondPlayerMaster.GetBody();
            float energy = Energy(gojo), damage = gojo.damage;
            // Gojo must start below the cap so the grief pay can show. The expected value is
            // clamped, e.g. 67 + 60 gives 100.
            Assert.True(energy < 90f);
            Hit(ally, Spawn("BeetleBody", -12f, 0f, 0f), 100000f);
            Assert.False(ally.healthComponent.alive);
            Assert.Equal(Mathf.Min(energy + 60f, 100f), Energy(gojo), 2);
            Assert.Contains("bdJujutsuGrief", Game.Status());
            Assert.Contains("grief: fallen=CommandoBody(Clone) grieving=1 paid=1", Printed);
            // Stats are recalculated so the buff's +30 % (× 1.3) shows in gojo.damage at once.
            gojo.RecalculateStats();
            Assert.Equal(damage * 1.3f, gojo.damage, 2);
        }

        // Cursed energy: a client reports its own bar to the server, and the report replaces the server's view (clamped to the bar).
        [Fact]
        public void ClientReportSetsTheServersBar()
        {
            CharacterBody gojo = NewRun();
            Mod.Verbose(true);
            // With the server switched off, the wait plays as a client, and Verbose lets the first
            // report be printed. Both are put back even if the wait fails.
            UnityEngine.Networking.NetworkServer.active = false;
            try { Play("wait 0.3"); }
            finally { UnityEngine.Networking.NetworkServer.active = true; Mod.Verbose(false); }
            Assert.Contains("energy: first report netId=" + gojo.netId + " value=100.0", Printed);

            new CursedEnergyMessage(gojo.netId, 42f).Send(NetworkDestination.Server);
            Assert.Equal(42f, Energy(gojo), 2);
            // A report above the bar is clamped to 100.
            new CursedEnergyMessage(gojo.netId, 500f).Send(NetworkDestination.Server);
            Assert.Equal(100f, Energy(gojo), 2);
        }
    }
}
