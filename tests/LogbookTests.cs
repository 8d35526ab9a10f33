/*
 * Checks the logbook and expansion wiring for Mahoraga. His monster page is withheld from a plain
 * summon, granted when the ring calls him, and then opens as a Monsters entry keyed by his body
 * index. An unknown name prints the host's no-entry line and no page probe. The expansion's rule
 * row and icons show in character select. With the expansion switched off in a run, the ring is
 * still handed out but does not call him, so no ally appears.
 */
using System.Linq;
using RoR2;
using RoR2.ExpansionManagement;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class LogbookTests : GameTest
    {
        public LogbookTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// Null masters map to null, and the truthiness checks skip them and destroyed bodies, so
        /// this returns null when no player-team Mahoraga stands in the run.
        /// </summary>
        private static CharacterBody AllyMahoraga() =>
            CharacterMaster.readOnlyInstancesList
                .Select(m => m ? m.GetBody() : null)
                .FirstOrDefault(b => b && b.name.StartsWith("MahoragaBody") && b.teamComponent.teamIndex == TeamIndex.Player);

        [Fact]
        public void HisPageIsGrantedWhenTheRingCallsHimAndOpensOnHisEntry()
        {
            UnlockableDef page = UnlockableCatalog.GetUnlockableDef("Logs.MahoragaBody.0");
            Assert.NotNull(page);
            Game.Profile.RevokeUnlockable(page);   // the profile outlives runs

            NewRun();
            Play("console jjk_mahoraga", "wait 0.2");
            Assert.False(Game.Profile.HasUnlockable(page));   // a plain summon does not hand it out
            Play("console jjk_ring", "wait 0.3");
            Assert.Contains("logbook: page granted player=Satoru Gojo via=summon", Printed);
            Assert.True(Game.Profile.HasUnlockable(page));

            RoR2.UI.LogBook.LogBookPage shown = Game.ShowLogbook("MahoragaBody");
            Play("wait 0.1");
            // extraData is compared with the catalog's body index, so the page opened must be his
            // body's entry and not just a page showing his name.
            Assert.Equal(BodyCatalog.FindBodyIndex("MahoragaBody"), shown.currentEntry.extraData);
            Assert.Equal("Monsters", shown.currentEntry.categoryTypeName);
            Assert.Equal("Mahoraga", shown.nameText.text);
            Assert.Contains("logbook probe: page name=\"Mahoraga\"", Printed);
            // The logbook screen is destroyed from its root so it does not stay on screen into
            // later tests.
            Object.Destroy(shown.transform.root.gameObject);
        }

        // An unknown name opens no page: the host says there is no such entry.
        [Fact]
        public void AnUnknownNameOpensNoPage()
        {
            Play("logbook NoSuchBody", "wait 0.1");
            Assert.Contains("no logbook entry \"NoSuchBody\"", Printed);
            Assert.DoesNotContain("logbook probe: page", Printed);
        }

        [Fact]
        public void ExpansionRowShowsInTheLobbyAndTurnedOffEmptiesTheRunOfHim()
        {
            RoR2.UI.CharacterSelectController select = Game.ShowCharacterSelect("Gojo");
            Play("wait 0.1");
            string screen = Game.Screen();
            Object.Destroy(select.gameObject);
            Assert.Contains("RuleChoice (Expansions.JujutsuSurvivors.On) [Image #FFFFFFFF sprite=texJujutsuExpansion]", screen);
            Assert.Contains("Name \"Jujutsu Survivors\"", screen);
            ExpansionDef expansion = ExpansionCatalog.expansionDefs.First(e => e.name == "JujutsuSurvivors");
            Assert.NotNull(expansion.disabledIconSprite);

            NewRun();
            // The expansion is turned off only after the run starts, so the next three asserts
            // show the item is still given while the call and the ally are withheld.
            Run.instance.SetExpansionEnabled(expansion, false);
            Play("console jjk_ring", "wait 1");
            Assert.Contains("jjk_ring: gave 1.", Printed);
            Assert.DoesNotContain("ring: called", Printed);
            Assert.Null(AllyMahoraga());
        }
    }
}
