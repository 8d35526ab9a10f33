using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static JujutsuKaisenCore.Tests.GojoSkillTests;

namespace JujutsuKaisenCore.Tests
{
    // Domain Expansion (T) and the Reverse Cursed Technique (hold C), played from the keyboard.
    public sealed class DomainAndReverseTests : GameTest
    {
        public DomainAndReverseTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void DomainCastOpensUnlimitedVoidThatHurtsAndStunsThenHoldingTClosesItWithARefund()
        {
            CharacterBody gojo = GojoSkillTests.Start();
            CharacterBody east = Dummy(8f, 3f);
            CharacterBody west = Dummy(-8f, -3f);
            CharacterBody outside = Dummy(60f, 0f);
            Play("aim 1 0 0", "key T down", "wait 0.1", "key T up", "wait 1");
            Assert.Equal("GojoCastHoldState", State(gojo, "Body"));
            Assert.Contains("domain panel: announce caster=GojoSatoruBody(Clone)", Printed);
            // One second in, Gojo is still in the cast hold and nothing inside has been hurt yet.
            Assert.Equal(0f, Lost(east));
            Play("wait 2.6");
            Assert.Contains("domain wall: raised room=Satoru Gojo", Printed);
            Assert.True(MusicPaused, "the game's music is paused for the domain");
            Assert.True(Lost(east) > 0f && Lost(west) > 0f, "the void hurts everyone inside");
            Assert.Equal("StunState", State(east, "Body"));
            Assert.Equal(0f, Lost(outside));
            // The wall refuses a blow from outside; one from inside lands.
            float whole = gojo.healthComponent.combinedHealth;
            gojo.healthComponent.TakeDamage(Blow(outside, gojo, 30f));
            Assert.Equal(whole, gojo.healthComponent.combinedHealth);
            gojo.healthComponent.TakeDamage(Blow(west, gojo, 30f));
            Assert.True(gojo.healthComponent.combinedHealth < whole);
            float energy = Energy(gojo);
            // Holding T for 0.7 s, rather than tapping it, closes the open domain.
            Play("key T down", "wait 0.7", "key T up", "wait 0.1");
            Assert.Contains("domain: closed early", Printed);
            Assert.True(Energy(gojo) - energy > 20f, "part of the entry cost comes back: " + energy + " -> " + Energy(gojo));
            float lost = Lost(east);
            Play("wait 1");
            // <= because the dummy can only regain health once the void stops.
            Assert.True(Lost(east) <= lost, "the closed void hurts no more");
            Assert.False(MusicPaused, "and resumed when it closes");
        }

        [Fact]
        public void DomainTappedOnPaidTimeIsSustainedPastItsClockForRent()
        {
            CharacterBody gojo = GojoSkillTests.Start();
            CharacterBody inside = Dummy(8f, 0f);
            // The second tap comes at 4 s, on paid time. The following 13 s carry the domain past
            // its own clock.
            Play("aim 1 0 0", "key T down", "wait 0.1", "key T up", "wait 4", "key T down", "wait 0.1", "key T up", "wait 13");
            float lost = Lost(inside);
            float energy = Energy(gojo);
            Play("wait 1");
            Assert.True(Lost(inside) > lost, "still standing after its 13 s clock");
            Assert.True(Energy(gojo) < energy, "and paying rent for it: " + energy + " -> " + Energy(gojo));
        }

        [Fact]
        public void StandingDomainHastensTheTeleportersHoldoutCharge()
        {
            GojoSkillTests.Start();
            Dummy(4f, -46f);
            // The walk along -z reaches the teleporter, and E starts its holdout.
            Play("aim 0 0 -1", "key W down", "wait 5.2", "key W up", "key E tap", "wait 1");
            // Single throws unless exactly one holdout zone exists.
            HoldoutZoneController zone = InstanceTracker.GetInstancesList<HoldoutZoneController>().Single();
            float before = Charging(zone);
            Play("key T tap", "wait 4");
            float during = Charging(zone);
            // The domain must speed the charge by more than a quarter over one second of play.
            Assert.True(before > 0f && during > before * 1.25f, "charged " + before + " then " + during);
        }

        [Fact]
        public void StandingDomainSheltersFromTheVoidFieldsFog()
        {
            CharacterBody gojo = NewRun("Gojo arena");
            // The walk leaves the cell, so the fog has begun to bite before the domain is cast.
            Play("aim 1 0 0", "key W down", "wait 2.5", "key W up", "wait 2");
            Assert.True(Lost(gojo) > 0f, "the fog bites outside the cell");
            Play("key T tap", "wait 4");
            // Health is read once the domain has stood for 4 s, so only the sheltered time is
            // compared.
            float health = gojo.healthComponent.health;
            Play("wait 2");
            Assert.True(gojo.healthComponent.health >= health, "sheltered inside the room");
        }

        // The last music event the mod posted paused the game's music.
        private static bool MusicPaused =>
            AkSoundEngine.postedEvents.LastIndexOf("Pause_Music") > AkSoundEngine.postedEvents.LastIndexOf("Unpause_Music");

        /// <summary>
        /// Attacker and inflictor are both set, so the blow has a source whose place can be judged.
        /// </summary>
        private static DamageInfo Blow(CharacterBody from, CharacterBody to, float damage) => new DamageInfo
        {
            damage = damage, attacker = from.gameObject, inflictor = from.gameObject, position = to.corePosition,
            procCoefficient = 1f, damageColorIndex = DamageColorIndex.Default,
        };

        // How much the zone charges in a second of play.
        private static float Charging(HoldoutZoneController zone)
        {
            // This plays a second of game time, so the caller's scene moves on by that much.
            float before = zone.charge;
            Play("wait 1");
            return zone.charge - before;
        }

        [Fact]
        public void ReverseCursedTechniqueHealsFromTheReserveThatDamageFilled()
        {
            CharacterBody gojo = GojoSkillTests.Start();
            CharacterBody beetle = Dummy(30f, 0f);
            // A 50-point blow is what fills the reserve the technique later heals from.
            gojo.healthComponent.TakeDamage(Blow(beetle, gojo, 50f));
            Play("wait 0.2");
            Assert.Contains("rct: banked body=Satoru Gojo", Printed);
            float hurt = gojo.healthComponent.health;
            Play("key C down", "wait 3", "key C up", "wait 0.3");
            Assert.Contains("rct: begin body=Satoru Gojo bank=", Printed);
            Assert.True(gojo.healthComponent.health > hurt + 10f, "healed from " + hurt + " to " + gojo.healthComponent.health);
            Assert.Contains("rct: end body=Satoru Gojo", Printed);
        }

        [Fact]
        public void ReverseCursedTechniqueRefusesWithAnEmptyReserveOrNothingToUndo()
        {
            CharacterBody gojo = GojoSkillTests.Start();
            CharacterBody beetle = Dummy(30f, 0f);
            // Health is lowered directly, not by damage, so nothing is banked.
            gojo.healthComponent.health = gojo.maxHealth * 0.5f;
            Play("key C down", "wait 1", "key C up", "wait 0.2");
            Assert.DoesNotContain("rct: begin", Printed);
            // 0.6 leaves room for natural regeneration during the 1.2 s played.
            Assert.True(gojo.healthComponent.health < gojo.maxHealth * 0.6f, "nothing was banked to heal with");
            gojo.healthComponent.health = gojo.maxHealth;
            // Even with a small hit, the technique must still not begin.
            gojo.healthComponent.TakeDamage(Blow(beetle, gojo, 10f));
            Play("key C down", "wait 1", "key C up", "wait 0.2");
            Assert.DoesNotContain("rct: begin", Printed);
        }
    }
}
