using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class DiagnosticsTests : GameTest
    {
        public DiagnosticsTests(GameFixture fixture) : base(fixture) { }

        [Fact]
        public void DiagnosticCommandsReportFromTheConsole()
        {
            NewRun();
            Play("wait 0.5", "console jujutsu_log", "console jujutsu_selftest", "console jujutsu_textures", "console jjk_domain_panels");
            Assert.Contains("kinds of line this session", Printed);
            // All 24 destinations must be taken as asked, none redirected.
            Assert.Contains("24 destinations tried: 24 taken as asked", Printed);
            Assert.Contains("jujutsu_selftest: network traffic so far", Printed);
            Assert.Contains("texture audit:", Printed);
            Assert.Contains("domain panel: stand-ins armed count=2 by=console", Printed);
        }

        [Fact]
        public void ContentSelfCheckPassesAfterStart()
        {
            NewRun();
            // The self-check line may have been printed before this test began, so the whole
            // session's output is searched rather than Printed.
            Play("wait 12");
            Assert.Contains("selfcheck: passed skills=13 survivors=1 tokens=ok icons=ok states=ok", Everything);
        }
    }
}
