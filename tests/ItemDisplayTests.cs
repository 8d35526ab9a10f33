using RoR2;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class ItemDisplayTests : GameTest
    {
        public ItemDisplayTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void TheItemDisplaySettingHidesAndRestoresGojosItemDisplays()
        {
            var setting = StandIn.Host.Plugin.Config.Bind("08 - Models", "Item displays", true, "");
            CharacterBody body = NewRun();
            CharacterModel model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            try
            {
                Play("wait 0.1");
                string donor = model.itemDisplayRuleSet ? model.itemDisplayRuleSet.name : null;
                Assert.NotNull(donor);
                Assert.NotEqual("idrsNoJujutsuSurvivorItemDisplays", donor);
                setting.Value = false;
                Play("wait 0.1");
                Assert.Equal("idrsNoJujutsuSurvivorItemDisplays", model.itemDisplayRuleSet.name);
                setting.Value = true;
                Play("wait 0.1");
                Assert.Equal(donor, model.itemDisplayRuleSet ? model.itemDisplayRuleSet.name : null);
            }
            finally
            {
                setting.Value = true;
            }
        }
    }
}
