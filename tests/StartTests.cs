/*
 * Checks startup: the plugin's load report in the full log, its BepInEx registration, and that
 * Gojo is registered as a survivor whose run body has the expected skills and display name.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using StandIn;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class StartTests : GameTest
    {
        public StartTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void PluginAwakeRunsEveryStepAndReports()
        {
            Assert.Contains("core: initialized name=Jujutsu Kaisen Core", Everything);
            Assert.DoesNotContain("step: failed", Everything);
            Assert.Contains("Loading steps: all completed", Everything);
            // Chainloader.PluginInfos is keyed by plugin GUID, so this confirms BepInEx loaded the
            // plugin under that id.
            Assert.True(Chainloader.PluginInfos.ContainsKey("dev.draralix.satorugojo"));
        }

        [Fact]
        public void GojoIsRegisteredAsSurvivorWithHisSkills()
        {
            SurvivorDef gojo = Game.FindSurvivor("Gojo");
            Assert.NotNull(gojo);
            Assert.Equal("GojoSatoruBody", gojo.bodyPrefab.name);
            CharacterBody body = NewRun();
            // Unity appends (Clone) to instantiated prefabs, so this ties the run's body to the
            // registered prefab.
            Assert.Equal("GojoSatoruBody(Clone)", body.name);
            Assert.Equal("GojoJab", body.skillLocator.primary.skillDef.skillName);
            Assert.Equal("GojoKick", body.skillLocator.secondary.skillDef.skillName);
            Assert.Equal("GojoDash", body.skillLocator.utility.skillDef.skillName);
            Assert.Equal("GojoHollowPurple", body.skillLocator.special.skillDef.skillName);
            Assert.Equal("Satoru Gojo", Language.GetString(body.baseNameToken));
        }
    }
}
