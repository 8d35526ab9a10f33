// The game once per test run: BepInEx loads the mod from this folder, the content loads, and the console's output is kept.
using System;
using System.IO;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JujutsuKaisenCore.Tests
{
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    public sealed class GameFixture
    {
        /// <summary>
        /// The output is static, so every test's mark is an offset into the one session log.
        /// </summary>
        public static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// The folder is per process, so two test runs never share a config or a game tree.
        /// </summary>
        public static string GameRoot { get; } = Path.Combine(Path.GetTempPath(), "jjk-tests-" + Environment.ProcessId);

        public GameFixture()
        {
            // Host is process-wide; starting it again would redirect the console a second time and
            // reload the mod.
            if (Host.Started) return;
            // The console is redirected before the host starts, so messages from loading are kept
            // too.
            System.Console.SetOut(Output);
            // A leftover folder is cleared, so the config is written fresh with defaults, such as
            // Side skill 1 bound to Z.
            if (Directory.Exists(GameRoot)) Directory.Delete(GameRoot, true);
            Directory.CreateDirectory(GameRoot);
            Host.Start(Path.Combine(AppContext.BaseDirectory, "GojoSatoruMod.dll"), GameRoot);
        }
    }

    /// <summary>Base of the tests: plays typed commands as the example does and reads what the game printed.</summary>
    [Collection("game")]
    public abstract class GameTest
    {
        private int mark;

        protected GameTest(GameFixture fixture)
        {
            // xUnit builds a new test-class instance for each test, so each test's Printed starts
            // where the log stood at its start.
            mark = GameFixture.Output.GetStringBuilder().Length;
        }

        protected static string Everything => GameFixture.Output.ToString();

        /// <summary>What the game printed since the test began (or since the last Mark).</summary>
        protected string Printed => GameFixture.Output.ToString().Substring(mark);

        protected void Mark() => mark = GameFixture.Output.GetStringBuilder().Length;

        protected static void Play(params string[] lines)
        {
            foreach (string line in lines)
                Assert.True(Host.Play(line));
        }

        /// <summary>A new run on the flat stage with Gojo, enemies cleared, standing at the origin.</summary>
        protected static CharacterBody NewRun(string survivor = "Gojo")
        {
            Play("run " + survivor);
            return Game.PlayerBody;
        }

        protected static CharacterBody Spawn(string body, float x, float y, float z, TeamIndex team = TeamIndex.Monster) =>
            Game.Spawn(body, new Vector3(x, y, z), team);

        /// <summary>Mahoraga's body on the given side, if one stands.</summary>
        protected static CharacterBody Mahoraga(TeamIndex team = TeamIndex.Player) =>
            CharacterMaster.readOnlyInstancesList
                .Select(m => m ? m.GetBody() : null)
                .FirstOrDefault(b => b && b.name.StartsWith("MahoragaBody") && b.teamComponent.teamIndex == team);

        protected static int Buffs(CharacterBody body, string buff) => body.GetBuffCount(BuffCatalog.FindBuffIndex(buff));

        /// <summary>The cursed energy on a body (the mod's meter is internal to it).</summary>
        protected static float Energy(CharacterBody body) => Mod.Read<float>(Mod.Part(body.gameObject, "CursedEnergyController"), "Current");

        /// <summary>One plain hit from the attacker (null: the world); returns what it cost the victim.</summary>
        protected static float Hit(CharacterBody victim, CharacterBody attacker, float damage, float procCoefficient = 1f)
        {
            float before = victim.healthComponent.combinedHealth;
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker ? attacker.gameObject : null, inflictor = attacker ? attacker.gameObject : null,
                damage = damage, position = victim.corePosition, procCoefficient = procCoefficient, damageColorIndex = DamageColorIndex.Default,
            });
            // combinedHealth is used, so the cost includes shield and barrier lost.
            return before - victim.healthComponent.combinedHealth;
        }

        protected static T On<T>(CharacterBody body) where T : Component => body ? body.GetComponent<T>() : null;

        protected static string ConfigPath => Path.Combine(GameFixture.GameRoot, "BepInEx", "config", "dev.draralix.satorugojo.cfg");

        /// <summary>Plays with one line of the plugin's .cfg changed, as a player edits it and the config reloads; then puts it back.</summary>
        protected static void WithConfigLine(string line, string changed, Action play)
        {
            string text = File.ReadAllText(ConfigPath);
            try
            {
                // Replace changes every match; if the line is absent, the file stays as it was and
                // play runs on the old values.
                File.WriteAllText(ConfigPath, text.Replace(line, changed));
                Host.Plugin.Config.Reload();
                play();
            }
            finally
            {
                File.WriteAllText(ConfigPath, text);
                Host.Plugin.Config.Reload();
            }
        }
    }
}
