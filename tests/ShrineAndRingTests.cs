/*
 * Checks the Mahoraga content end to end by driving a run through scripted commands and waits,
 * then asserting on printed log lines, on-screen text, buff counts and the bodies found on each
 * team. The first test follows the path from placing the shrine, through the guardian's death and
 * the ring drop, to the summoned ally. The next two cover the ring's respawn timer and the worn
 * wheel, and the last covers the flier console command. Each test starts with NewRun, and the body
 * it returns is the player used as holder, killer or target.
 */
using System.Linq;
using RoR2;
using StandIn;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class ShrineAndRingTests : GameTest
    {
        public ShrineAndRingTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// Looks the ring item up by name on every call; First throws if no item def has that name,
        /// so a renamed item fails here instead of counting zero.
        /// </summary>
        private static int Rings(CharacterBody body) =>
            body.inventory.GetItemCount(ItemCatalog.allItemDefs.First(d => d.name == "JujutsuMahoragaRing"));

        /// <summary>
        /// Deals a million armor-bypassing damage so any test body dies in one hit; a null or
        /// destroyed killer leaves the attacker empty, which gives the respawn test an unattributed
        /// death.
        /// </summary>
        private static void Kill(CharacterBody victim, CharacterBody killer) =>
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                damage = 1e6f,
                attacker = killer ? killer.gameObject : null,
                position = victim.corePosition,
                damageType = DamageType.BypassArmor,
            });

        [Fact]
        public void ShrineWakesTheGuardianWhoseDeathDropsTheRingThatCallsHim()
        {
            CharacterBody gojo = NewRun();
            Play("console jjk_shrine", "aim 0 0 1", "key W down", "wait 1.2", "key W up", "key E tap");
            Assert.Contains("shrine: placed pos=(0.00, 0.00, 8.00)", Printed);
            Assert.Contains("shrine: cocoon opening duration=9s", Printed);

            Play("wait 9.2");
            Assert.Contains("shrine: guardian joined boss group bar=on isBoss=true", Printed);
            Assert.Contains("shrine: guardian emerged", Printed);
            CharacterBody guardian = Mahoraga(TeamIndex.Monster);
            Assert.NotNull(guardian);
            Assert.Null(Mahoraga(TeamIndex.Player));

            Kill(guardian, gojo);
            // His page is certain to drop from the guardian.
            Assert.True(Run.instance.IsUnlockableUnlocked(UnlockableCatalog.GetUnlockableDef("Logs.MahoragaBody.0")));
            Play("wait 2");
            Assert.Contains("shrine: ring dropped", Printed);
            Assert.Equal(1, Rings(gojo));
            Assert.Contains("ring: called holder=Satoru Gojo stack=1", Printed);
            CharacterBody ally = Mahoraga(TeamIndex.Player);
            Assert.NotNull(ally);
            // At level 1 this is 1.5 × 800 = 1200; at level 3 it is 1.5 × (800 + 480) = 1920.
            Assert.Equal(1.5f * (800f + 240f * (ally.level - 1f)), ally.healthComponent.fullHealth, 1);   // one ring: +50% health
            Assert.Equal(0, Rings(ally));   // he carries what his summoner carries, all but his own ring
        }

        [Fact]
        public void RingCallsHimBackFifteenSecondsAfterHeFalls()
        {
            NewRun();
            Play("console jjk_ring", "wait 0.5");
            CharacterBody first = Mahoraga(TeamIndex.Player);
            Assert.NotNull(first);
            Kill(first, null);
            Play("wait 1");
            Assert.Contains("ring: shikigami fell respawn=15s", Printed);
            Assert.Null(Mahoraga(TeamIndex.Player));
            // After 1 + 13 = 14 seconds he is still gone, and by 16 seconds he is back, which
            // brackets the 15-second respawn.
            Play("wait 13");
            Assert.Null(Mahoraga(TeamIndex.Player));
            Play("wait 2");
            Assert.NotNull(Mahoraga(TeamIndex.Player));
        }

        [Fact]
        public void WornWheelTakesHisPlaceLearnsPerSourceAndGoesBack()
        {
            CharacterBody gojo = NewRun();
            Play("key N tap");
            Assert.DoesNotContain("wheel: taken", Printed);   // no ring, no wheel

            Play("console jjk_ring", "wait 0.5", "key N tap", "wait 0.2");
            Assert.Contains("wheel: taken holder=Satoru Gojo", Printed);
            Assert.Contains("ring: shikigami dismissed reason=wheelWorn", Printed);
            Assert.Null(Mahoraga(TeamIndex.Player));
            Assert.Equal(1, Buffs(gojo, "bdMahoragaWorn"));
            Assert.Contains("Turns \"WHEEL  0 turns\"", Game.Screen());

            // 20 of his 125 health is past the first turn's 7.5%: the wheel turns, and that source loses 10%.
            CharacterBody merc = Spawn("MercBody", 0, 0, -150);
            CharacterBody beetle = Spawn("BeetleBody", 0, 0, 150);
            // The first hit turns the wheel, so its returned damage is the baseline: the same
            // source then lands at 90% of it, while the beetle, a new source, still deals the full
            // amount.
            float first = Hit(gojo, merc, 20f);
            Assert.Equal(1, Buffs(gojo, "bdMahoragaWornTurn"));
            Assert.Equal(first * 0.9f, Hit(gojo, merc, 20f), 2);
            Assert.Equal(first, Hit(gojo, beetle, 20f), 2);

            Play("key N tap", "wait 0.2");   // inside the six-second lockout
            Assert.DoesNotContain("wheel: returned", Printed);
            Play("wait 6", "key N tap", "wait 0.2");
            Assert.Contains("wheel: returned holder=Satoru Gojo", Printed);
            Assert.Equal(0, Buffs(gojo, "bdMahoragaWorn"));
            Assert.Equal(0, Buffs(gojo, "bdMahoragaWornTurn"));
            Assert.NotNull(Mahoraga(TeamIndex.Player));

            // After waiting out the lockout again, the console command puts the wheel back on with
            // a turn count, shown by three turn buffs and the HUD line, and the ally is gone as
            // with the key.
            Play("wait 6", "console jjk_mahoraga_wear 1 3", "wait 0.3");
            Assert.Equal(3, Buffs(gojo, "bdMahoragaWornTurn"));
            Assert.Contains("Turns \"WHEEL  3 turns\"", Game.Screen());
            Assert.Null(Mahoraga(TeamIndex.Player));
        }

        [Fact]
        public void FlierCommandPutsAHeavyFlierInTheAir()
        {
            NewRun();
            Play("console jjk_flier", "wait 1");
            Assert.Contains("jjk_flier: Alloy Vulture on a CharacterMotor at mass 1000 is in the air ahead of you.", Printed);
            // Finds the flier among all masters' bodies by prefab name; destroyed masters are
            // skipped, and First throws if none matches.
            CharacterBody flier = CharacterMaster.readOnlyInstancesList.Select(m => m ? m.GetBody() : null)
                .First(b => b && b.name.StartsWith("VultureBody"));
            Assert.True(flier.footPosition.y > 6f);
            Assert.Equal(TeamIndex.Monster, flier.teamComponent.teamIndex);

            // An unknown kind is rejected with a printed message.
            Play("console jjk_flier dragon");
            Assert.Contains("jjk_flier: 'dragon' is not a kind I know.", Printed);
        }
    }
}
