/*
 * Gives two items during a run, then turns the plugin's item display setting off and on, reading
 * the game's status line each time to see the display names vanish and come back.
 */
using StandIn;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class ItemDisplayTests : GameTest
    {
        public ItemDisplayTests(GameFixture fixture) : base(fixture) { }

        // Item displays: two items given show their displays on Gojo's model; the setting off takes them away, on brings them back.
        [Fact]
        public void TheItemDisplaySettingHidesAndRestoresGojosItemDisplays()
        {
            // Binding the same section and key hands back the plugin's existing entry, so the
            // default here applies only if none exists.
            var setting = StandIn.Host.Plugin.Config.Bind("08 - Models", "Item displays", true, "");
            NewRun();
            try
            {
                Play("give Bandolier", "give SecondarySkillMagazine", "wait 0.1");
                Assert.Contains("displays=[DisplayBandolier,DisplaySecondarySkillMagazine]", Game.Status());
                setting.Value = false;
                Play("wait 0.1");
                Assert.DoesNotContain("displays=", Game.Status());
                setting.Value = true;
                Play("wait 0.1");
                Assert.Contains("displays=[DisplayBandolier,DisplaySecondarySkillMagazine]", Game.Status());
            }
            finally
            {
                // The setting is turned back on so later tests sharing this game see displays.
                setting.Value = true;
            }
        }
    }
}
