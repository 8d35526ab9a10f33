using RoR2;
using StandIn;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class EclipseMemoryTests : GameTest
    {
        public EclipseMemoryTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void ClearedRungsAreRememberedAndGrantedBackAtLogin()
        {
            UnlockableDef rung3 = UnlockableCatalog.GetUnlockableDef("Eclipse.GojoSatoru.3");
            UnlockableDef rung4 = UnlockableCatalog.GetUnlockableDef("Eclipse.GojoSatoru.4");
            Assert.NotNull(rung4);
            // Granting rung 4 records level 3 as cleared, one below the rung.
            Game.Profile.GrantUnlockable(rung4);
            Assert.Contains("eclipse: cleared survivor=GojoSatoru level=3", Printed);

            // The profile loses its rungs; the next login grants back every one up to the one after the cleared level.
            Game.Profile.RevokeUnlockable(rung4);
            // Both rungs are revoked, so only the login's restore can bring them back.
            Game.Profile.RevokeUnlockable(rung3);
            Game.Relogin();
            Assert.True(Game.Profile.HasUnlockable(rung3));
            Assert.True(Game.Profile.HasUnlockable(rung4));
            Assert.Contains("restored=3", Printed);
        }
    }
}
