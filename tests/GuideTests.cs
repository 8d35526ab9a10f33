using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    // The guide (F1): the first-time tour over the HUD, its pages and map, the nudge, a one-off tip, the memory kept on disk,
    // and the console's jujutsu_guide_reset / jujutsu_guide_dump.
    public sealed class GuideTests : GameTest
    {
        public GuideTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// The memory is read straight from its file in the game's config folder, so every check
        /// below sees only what the guide has written to disk, not what it holds in memory.
        /// </summary>
        private static string MemoryFile =>
            Path.Combine(GameFixture.GameRoot, "BepInEx", "config", "dev.draralix.satorugojo.guide.cfg");

        // How much of the guide's layer is drawn over the HUD (its canvas group's alpha).
        private static float Drawn() =>
            Game.Hud.GetComponentsInChildren<Transform>(true).First(t => t.name == "JujutsuGuide").GetComponent<CanvasGroup>().alpha;

        // The value of "key = value" in one [section] of the guide's memory file.
        private static string Remembered(string section, string key)
        {
            string[] lines = File.ReadAllLines(MemoryFile);
            // IndexOf matches whole lines exactly, so the header has to be written as "[Section]"
            // with nothing else on its line.
            int at = System.Array.IndexOf(lines, "[" + section + "]");
            Assert.True(at >= 0, "no [" + section + "] in the guide's memory");
            // Only the lines up to the next header are searched. First throws when the key is
            // absent, which fails the test, and the key must be followed by " =" with that space.
            string line = lines.Skip(at + 1).TakeWhile(l => !l.StartsWith("[")).First(l => l.StartsWith(key + " ="));
            // Everything after the first '=' is the value, so a value that itself holds '=' comes
            // back whole.
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        [Fact]
        public void TourPagesNudgeMapTipAndMemoryFollowThePlayer()
        {
            // The fixture's game is shared between tests, so the guide's memory is wiped before
            // the tour is expected to open as if for the first time.
            Play("console jujutsu_guide_reset all");
            Assert.Contains("jujutsu_guide_reset: forgot every survivor", Printed);

            // First stage: once the body has been in control a second, the tour opens on its first page.
            NewRun();
            // The tour waits for a second of control, and the extra second gives it room to open.
            Play("wait 2");
            Assert.Contains("guide: tour start survivor=Gojo", Printed);
            Assert.Equal(1f, Drawn());
            Assert.Contains("\"This is your guide\"", Game.Screen());

            // A page stayed on long enough counts as read; the arrow turns it; F1 closes the tour half-way.
            Play("wait 1.6", "key RightArrow tap");
            Assert.Contains("guide: key=next mode=Tour page=shared.welcome now=Tour page=gojo.keys", Printed);
            Play("wait 1.6", "key F1 tap", "wait 0.2");
            Assert.Contains("guide: close page=gojo.keys read=yes touring=yes", Printed);
            Assert.Equal(0f, Drawn());

            // The next stage writes what was read to disk, and the unfinished tour nudges; F1 resumes at the first unread page.
            Mark();
            NewRun();
            Play("wait 2");
            Assert.Equal("gojo.keys", Remembered("Gojo", "Read"));
            Assert.Equal("Open", Remembered("Gojo", "Tour"));
            Assert.Equal("shared.welcome", Remembered("Shared", "Read"));
            // Two of the twelve pages (pages=12 in the dump below) were read, shared.welcome and
            // gojo.keys, which leaves unread=10.
            Assert.Contains("guide: nudge survivor=Gojo unread=10 count=1/3", Printed);
            Play("key F1 tap");
            // F1 during the nudge resumes the tour at the first unread page after gojo.keys, not
            // at the start.
            Assert.Contains("guide: key=guide mode=Nudge page=gojo.keys now=Tour page=energy@2", Printed);

            // Back past the first page is the map of every page; F1 closes it.
            Play("key LeftArrow tap", "key LeftArrow tap", "key LeftArrow tap");
            Assert.Contains("now=Tour page=map", Printed);
            Play("key F1 tap", "wait 0.5");

            // The first chant shows its one-off tip, once; the next stage remembers it was shown.
            Play("key Z down", "wait 1");
            Assert.Contains("guide: moment id=gojo.chant.first survivor=Gojo", Printed);
            Assert.Contains("\"You are chanting\"", Game.Screen());
            Play("key Z up", "wait 0.5");

            Play("console jujutsu_guide_dump Gojo");
            Assert.Contains("guide: dump survivor=Gojo pages=12 moments=2", Printed);
            Assert.Contains("jujutsu_guide_dump: 1 guides", Printed);

            // Forgetting Gojo (not the shared pages) starts his tour again at the next stage, past the shared page already read.
            Play("console jujutsu_guide_reset Gojo");
            Mark();
            NewRun();
            Play("wait 2");
            // The tip's record sits under [Shared], so forgetting Gojo keeps it and the tip stays
            // hidden at the next stage.
            Assert.Equal("gojo.chant.first", Remembered("Shared", "Moments"));
            Assert.Equal("New", Remembered("Gojo", "Tour"));
            Assert.Contains("guide: tour start survivor=Gojo", Printed);
            Assert.Contains("guide: open page=gojo.keys mode=Tour", Printed);
            Assert.DoesNotContain("guide: moment id=gojo.chant.first", Printed);

            // Wiped again so that later tests do not inherit this run's pages or tip.
            Play("console jujutsu_guide_reset all");
        }

        // The host's quit is the game's: the mod saves the guide's memory at quit, so a tour closed just before it is remembered.
        [Fact]
        public void QuittingSavesTheGuideMemory()
        {
            Play("console jujutsu_guide_reset all");
            NewRun();
            Play("wait 2", "key F1 tap");
            // Closing right after the tour opens leaves the first page unread, yet the tour still
            // counts as Open.
            Assert.Contains("guide: close page=shared.welcome read=no touring=yes", Printed);
            // The memory is read right after the quit, so it must already be on disk by the time
            // this returns.
            Assert.False(Host.Play("quit"));
            Assert.Equal("Open", Remembered("Gojo", "Tour"));
            Play("console jujutsu_guide_reset all");
        }

        // An unfinished tour reminds of itself at the start of a stage three times, and no more.
        [Fact]
        public void AnUnfinishedTourNudgesThreeTimesAtMost()
        {
            Play("console jujutsu_guide_reset all");
            NewRun();
            Play("wait 2", "key F1 tap");
            Assert.Contains("guide: close page=shared.welcome read=no touring=yes", Printed);
            for (int nudge = 1; nudge <= 3; nudge++)
            {
                Mark();
                NewRun();
                Play("wait 2");
                // Nothing was ever read, so all 12 pages stay unread on every nudge.
                Assert.Contains("guide: nudge survivor=Gojo unread=12 count=" + nudge + "/3", Printed);
                Assert.Equal(1f, Drawn());
            }
            Mark();
            NewRun();
            Play("wait 2");
            Assert.DoesNotContain("guide: nudge", Printed);
            Assert.Equal(0f, Drawn());
            // The fourth stage shows no nudge and leaves the count on disk at 3.
            Assert.Equal("3", Remembered("Gojo", "Nudges"));
            Play("console jujutsu_guide_reset all");
        }
    }
}
