/*
 * Exercises the summoned Mahoraga: he sides with the player's master, goes for enemies near his
 * summoner, turns his adaptation wheel and shelters Gojo. His learned-source cut is 30% for
 * himself and 15% for his summoner, and sources he has not learned get no cut. The turns command
 * refuses without a Mahoraga or a number, readies the slash at three turns, makes him defiant at
 * six and caps at ten.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class MahoragaTests : GameTest
    {
        public MahoragaTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void SummonedMahoragaGuardsAdaptsShelterAndShowsOnHud()
        {
            CharacterBody gojo = NewRun();
            // The second command is set back to 0 at the end of the test so it does not carry into
            // other tests.
            Play("console jjk_mahoraga", "console jjk_mahoraga_ai 1");
            Assert.Contains("jjk_mahoraga: on your side, and staying.", Printed);
            CharacterBody mahoraga = Mahoraga();
            Assert.NotNull(mahoraga);
            Assert.Equal(Game.PlayerMaster, mahoraga.master.minionOwnership.ownerMaster);

            // Both Mercs stand 10 m out and 3 m apart, inside his guard reach, unlike the ones the
            // next test places at ±150 m.
            Spawn("MercBody", 0, 0, 10);
            Spawn("MercBody", 3, 0, 10);
            Play("wait 6");

            Assert.Contains("guard: went-for pick=Mercenary summoner=Satoru Gojo", Printed);
            Assert.Contains("ai: st=", Printed);
            Assert.Contains("adapt: turned who=Mahoraga turns=1/10 novel=True", Printed);
            int turns = Buffs(mahoraga, "bdMahoragaAdaptation");
            Assert.True(turns >= 1);
            Assert.Equal(1, Buffs(gojo, "bdMahoragaShelter"));
            // The HUD must show the same stack count read from the buff; with one turn it reads
            // "MAHORAGA  1/10".
            Assert.Contains("Turns \"MAHORAGA  " + turns + "/10\"", Game.Screen());
            Play("console jjk_mahoraga_ai 0");
        }

        [Fact]
        public void WheelCutsOnlyTheLearnedSourceAndLendsTheSummonerAShare()
        {
            CharacterBody gojo = NewRun();
            Play("console jjk_mahoraga", "wait 0.2");
            CharacterBody mahoraga = Mahoraga();
            // Far outside his guard radius, so he does not go for them.
            CharacterBody merc = Spawn("MercBody", 0, 0, -150);
            CharacterBody beetle = Spawn("BeetleBody", 0, 0, 150);

            // The wheel turns only after this hit, so `first` is the unreduced baseline that later
            // hits are measured against.
            float first = Hit(mahoraga, merc, 200f);          // 25% of him: the wheel turns, after this hit
            Assert.Equal(1, Buffs(mahoraga, "bdMahoragaAdaptation"));
            float learned = Hit(mahoraga, merc, 200f);        // the same source again: 30% off
            // For example, 200 damage taken as 200 comes back as 140 once the Merc is learned,
            // compared to two decimals.
            Assert.Equal(first * 0.7f, learned, 2);

            // Beside him, his summoner takes half his cut from the source he learned (15%), none from another.
            float plain = Hit(gojo, beetle, 20f);
            // The same 20 damage is dealt to Gojo by the unlearned Beetle and then by the learned
            // Merc; 20 becomes 17 with the 15% share.
            float sheltered = Hit(gojo, merc, 20f);
            Assert.Equal(plain * 0.85f, sheltered, 2);

            // This is measured against `first` because both hits are unreduced 200-damage hits on
            // him.
            float fresh = Hit(mahoraga, beetle, 200f);        // a source he has not learned: nothing off
            Assert.Equal(first, fresh, 2);
        }

        [Fact]
        public void TurnsCommandOpensTheSlashAndSixTurnsMakeHimDefiant()
        {
            NewRun();
            Play("console jjk_mahoraga_turns 3");
            Assert.Contains("jjk_mahoraga_turns: you have no Mahoraga.", Printed);

            // The summon is given a moment before the bare command, which then answers with the
            // usage line rather than the no-Mahoraga line.
            Play("console jjk_mahoraga", "wait 0.2", "console jjk_mahoraga_turns");
            Assert.Contains("jjk_mahoraga_turns: give it a number, 0 to 10.", Printed);

            CharacterBody mahoraga = Mahoraga();
            BaseAI ai = mahoraga.master.GetComponent<BaseAI>();
            Assert.False(mahoraga.skillLocator.special.IsReady());   // World-Cutting Slash waits for three turns
            Play("console jjk_mahoraga_turns 3", "wait 0.6");
            Assert.Equal(3, Buffs(mahoraga, "bdMahoragaAdaptation"));
            Assert.True(mahoraga.skillLocator.special.IsReady());
            Assert.Contains("Turns \"MAHORAGA  3/10  SLASH\"", Game.Screen());
            Assert.True(ai.copyLeaderTarget);
            Assert.DoesNotContain("mahoraga: defiant", Printed);

            // Six turns switch off copyLeaderTarget, so he stops taking the leader's target and
            // picks his own.
            Play("console jjk_mahoraga_turns 6", "wait 0.6");
            Assert.Contains("mahoraga: defiant turns=6 leaderTargets=off", Printed);
            Assert.False(ai.copyLeaderTarget);

            // Out-of-range input is clamped rather than refused: 40 leaves exactly 10 stacks.
            Play("console jjk_mahoraga_turns 40");
            Assert.Equal(10, Buffs(mahoraga, "bdMahoragaAdaptation"));
        }
    }
}
