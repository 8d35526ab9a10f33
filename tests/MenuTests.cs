using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    // The title screen's tableau (Gojo stood in the scene, posed) and the console's jujutsu_menu, jujutsu_stage and jujutsu_grid.
    public sealed class MenuTests : GameTest
    {
        public MenuTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// Read again on each use, so the checks see what the commands just wrote.
        /// </summary>
        private static string Config => File.ReadAllText(ConfigPath);

        private static Transform Standing() =>
            GameObject.Find("JujutsuMainMenuDisplays")?.transform.Cast<Transform>().SingleOrDefault(t => t.name == "GojoSatoruDisplayMainMenu");

        [Fact]
        public void TitleTableauStandsGojoAndTheCommandsMoveSaveAndGridIt()
        {
            Play("menu", "wait 1");
            Assert.Contains("menu characters: installed=1 layout=tableau marked=1 seated=0", Printed);
            Assert.Contains("menu characters: placed label=Gojo", Printed);
            Assert.Contains("pose=hold clip='MenuSign' at=2.35s", Printed);
            Transform gojo = Standing();
            Assert.NotNull(gojo);
            Vector3 first = gojo.position;

            Play("console jujutsu_stage");
            Assert.Contains("jujutsu_stage: tableau is on.", Printed);
            Assert.Contains("Gojo: across -0.97, 2.0m deeper, turned -52°, size 0.98", Printed);

            // Moving the pair stands them up again at the new depth and spread, and the config keeps it.
            Play("console jujutsu_menu 12 3 0.4 1.2", "wait 0.2");
            Assert.Contains("jujutsu_menu depth=12 spread=3 height=0.4 (scale 1.2)", Printed);
            Assert.Contains("Depth v5 = 12", Config);
            Assert.Contains("Spread v5 = 3", Config);
            Vector3 moved = Standing().position;
            // The new depth and spread move him more than 5 units.
            Assert.True(Vector3.Distance(first, moved) > 5f, first + " -> " + moved);

            Play("console jujutsu_stage Gojo 0.5 1 30", "wait 0.2");
            Assert.Contains("jujutsu_stage Gojo: across 0.50, 1.0m deeper, turned 30°", Printed);
            Assert.True(Vector3.Distance(moved, Standing().position) > 1f);

            // The grid takes the line-up's place with a hundred copies; 0 clears it and the line-up comes back.
            Play("console jujutsu_grid", "wait 0.2");
            Assert.Contains("jujutsu_grid: 100 copies standing.", Printed);
            Assert.Equal(100, GameObject.Find("JujutsuMenuGrid").transform.Cast<Transform>().Count(t => t.name.StartsWith("GojoGrid")));
            // While the grid stands, the usual figure is gone.
            Assert.Null(Standing());
            Play("console jujutsu_grid 0", "wait 0.2");
            Assert.Null(GameObject.Find("JujutsuMenuGrid"));
            Assert.NotNull(Standing());

            // The tableau switched off stands them in an even line instead.
            Mark();
            Play("console jujutsu_stage off", "wait 0.2");
            Assert.Contains("menu characters: installed=1 layout=line", Printed);
            // The config keeps the tableau off.
            Assert.Contains("Staged tableau = false", Config);

            // Restores the values that the next test expects as the standing ones: depth 36,
            // spread 0.21, height 0.45, scale 1.6, and Gojo at -0.97 / 2 / -52 / 0.98.
            Play("console jujutsu_stage on", "console jujutsu_stage Gojo -0.97 2 -52 0.98", "console jujutsu_menu 36 0.21 0.45 1.6");
        }

        // The commands refuse a name nobody is staged under and words where numbers belong, and leave the stage as it was.
        [Fact]
        public void StageAndMenuCommandsRefuseWhatTheyCannotRead()
        {
            Play("menu", "wait 1");
            Vector3 at = Standing().position;
            Play("console jujutsu_stage Nobody 0 0 0");
            Assert.Contains("jujutsu_stage: nobody is staged under 'Nobody'.", Printed);
            Play("console jujutsu_stage Gojo pose MenuSign soon");
            Assert.Contains("jujutsu_stage: the time has to be a number.", Printed);
            Play("console jujutsu_stage Gojo left 2 30");
            Assert.Contains("jujutsu_stage: expected <who> <across> <deeper> <yaw> [size]", Printed);
            // "deep" is not a number, so the command only reports the current values and moves
            // nothing.
            Play("console jujutsu_menu deep 3 0.4", "wait 0.2");
            Assert.Contains("jujutsu_menu depth=36 spread=0.21 height=0.45 (scale 1.6)", Printed);
            // The position must be exactly as before, not merely close.
            Assert.Equal(at, Standing().position);
        }
    }
}
