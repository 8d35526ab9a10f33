using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class ConfigAndContentTests : GameTest
    {
        public ConfigAndContentTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void ConfigIsWrittenWithEverySectionAndAChangedKeyIsReadBack()
        {
            string text = File.ReadAllText(ConfigPath);
            // The check reads the .cfg text as written, so a renamed section heading fails here
            // even when the values still load.
            foreach (string section in new[] { "[00 - Controls]", "[01 - Gojo]", "[05 - Domain Expansion]", "[12 - Cursed energy]", "[13 - Diagnostics]" })
                Assert.Contains(section, text);
            Assert.Contains("Side skill 1 v3 = Z", text);
            // The file and config are put back even when an assertion inside fails, so later tests
            // still find Z bound.
            WithConfigLine("Side skill 1 v3 = Z", "Side skill 1 v3 = V", () =>
            {
                NewRun();
                Play("wait 0.2");
                // The check runs in a run started after the reload, with the changed binding in
                // place.
                Assert.Contains("Bind \"V\"", Game.Screen());
            });
        }

        [Fact]
        public void ModOptionsPageHoldsKeyBindsSlidersAndCheckboxes()
        {
            // Only options registered under the plugin's own id count; another mod's options could
            // otherwise pass these checks.
            var mine = ModSettingsManager.OptionsOf("dev.draralix.satorugojo").ToList();
            Assert.Contains(mine, o => o is KeyBindOption);
            Assert.Contains(mine, o => o is CheckBoxOption);
            Assert.Contains(mine, o => o is StepSliderOption);
        }

        [Fact]
        public void ContentPackRegistersGojoMahoragaBuffsRingUnlockablesAndExpansion()
        {
            ContentPack all = ContentManager.all;
            Assert.Contains(all.bodyPrefabs, b => b.name == "GojoSatoruBody");
            Assert.Contains(all.bodyPrefabs, b => b.name == "MahoragaBody");
            Assert.Contains(all.masterPrefabs, m => m.name == "GojoSatoruMonsterMaster");
            // Another survivor's bodyPrefab may be null, so it is tested before its name is read.
            Assert.Contains(all.survivorDefs, s => s.bodyPrefab && s.bodyPrefab.name == "GojoSatoruBody");
            Assert.Contains(all.skillDefs, s => s.skillName == "GojoHollowPurple");
            Assert.Contains(all.skillDefs, s => s.skillName == "MahoragaWorldSlash");
            Assert.Contains(all.itemDefs, i => i.name == "JujutsuMahoragaRing");
            Assert.Contains(all.buffDefs, b => b.name == "bdJujutsuGrief");
            Assert.NotEmpty(all.unlockableDefs);
            Assert.Contains(all.expansionDefs, e => e.name == "JujutsuSurvivors");
            // The catalog lookups show the content reached the catalogs, not only the pack; the
            // name token must resolve in the loaded language.
            Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex("GojoSatoruBody"));
            Assert.Equal("Satoru Gojo", Language.GetString(BodyCatalog.FindBodyPrefab("GojoSatoruBody").GetComponent<CharacterBody>().baseNameToken));
        }
    }
}
