// Stand-in for the game host's own loop: boots the plugin and the game, then plays typed commands (run, spawn, give, key, mouse, pad, aim, wait, console, status, screen, menu, sound, quit...).
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        public static BaseUnityPlugin Plugin { get; private set; }
        public static bool Started { get; private set; }
        public static Exception LastError { get; private set; }

        // Boot (BepInEx loads the plugin), the game's content load, then a few frames so the plugin's first coroutines run.
        public static BaseUnityPlugin Start(string assemblyPath, string gameRoot)
        {
            if (Started) return Plugin;
            Plugin = Boot.LoadPlugin(assemblyPath, gameRoot);
            Game.LoadContent();
            Engine.Step(0.1f);
            Started = true;
            return Plugin;
        }

        // Plays one typed command; false on quit. A failing command prints its error and play goes on.
        public static bool Play(string line)
        {
            string text = (line ?? "").Trim();
            if (text.Length == 0 || text.StartsWith("#") || text.StartsWith("//")) return true;
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            try
            {
                switch (command)
                {
                    case "quit":
                    case "exit":
                        Application.Quit();   // the game quits as Unity does (Application.quitting fires, once)
                        return false;
                    case "run":
                        Need(words, 2, "run <survivor> [arena] [second player's survivor]");
                        bool arena = words.Skip(2).Any(w => w.Equals("arena", StringComparison.OrdinalIgnoreCase));
                        Game.StartRun(words[1], arena);
                        string second = words.Skip(2).FirstOrDefault(w => !w.Equals("arena", StringComparison.OrdinalIgnoreCase));
                        if (second != null) Game.AddSecondPlayer(second, new Vector3(-10f, 0f, 0f));
                        Engine.Step(0.1f);
                        break;
                    case "spawn":
                        Need(words, 5, "spawn <BodyName> x y z [team]");
                        var spawned = Game.Spawn(words[1], new Vector3(Number(words[2]), Number(words[3]), Number(words[4])),
                            words.Length > 5 ? Parse<RoR2.TeamIndex>(words[5]) : RoR2.TeamIndex.Monster);
                        Console.Out.WriteLine(spawned ? "spawned " + spawned.name + " at " + spawned.transform.position : "spawn of " + words[1] + " made no body");
                        break;
                    case "give":
                        Need(words, 2, "give <Item> [count]");
                        Console.Out.WriteLine(Game.Give(words[1], words.Length > 2 ? (int)Number(words[2]) : 1));
                        break;
                    case "key":
                        Need(words, 3, "key <KeyCode> down|up|tap");
                        Press(words[2], down => Engine.SetKey(Parse<KeyCode>(words[1]), down));
                        break;
                    case "mouse":
                        Need(words, 3, "mouse <0|1|2> down|up|tap");
                        int button = (int)Number(words[1]);
                        Press(words[2], down => Engine.SetMouseButton(button, down));
                        break;
                    case "pad":
                        Need(words, 3, "pad <button> down|up|tap");
                        Press(words[2], down => Game.SetPadButton(words[1], down));
                        break;
                    case "scroll":
                        Need(words, 2, "scroll <amount>");
                        Engine.Scroll(Number(words[1]));
                        Engine.Frames(1);
                        break;
                    case "aim":
                        Need(words, 4, "aim x y z");
                        Game.Aim(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
                        break;
                    case "wait":
                        Need(words, 2, "wait <seconds>");
                        Engine.Step(Number(words[1]));
                        break;
                    case "console":
                        Need(words, 2, "console <command line>");
                        Game.Submit(text.Substring(words[0].Length).Trim());
                        Engine.Frames(1);
                        break;
                    case "status":
                        Console.Out.WriteLine(Game.Status());
                        break;
                    case "screen":
                        Console.Out.WriteLine(Game.Screen());
                        break;
                    case "menu":
                        Game.ShowMainMenu();
                        Engine.Frames(2);
                        break;
                    case "select":
                        Need(words, 2, "select <survivor>");
                        Game.ShowCharacterSelect(words[1]);
                        Engine.Frames(2);
                        break;
                    case "skin":
                        Need(words, 2, "skin <number>");
                        Game.PickSkin(uint.Parse(words[1], CultureInfo.InvariantCulture));
                        Engine.Frames(2);
                        break;
                    case "logbook":
                        Need(words, 2, "logbook <BodyName>");
                        Game.ShowLogbook(words[1]);
                        Engine.Frames(2);
                        break;
                    case "login":
                        Game.Relogin();
                        Engine.Frames(1);
                        break;
                    case "options":
                        Console.Out.WriteLine(RiskOfOptions.ModSettingsManager.Describe());
                        break;
                    case "sound":
                        Console.Out.WriteLine(SoundDevice.Now);
                        break;
                    default:
                        Console.Out.WriteLine("unknown command \"" + words[0] + "\"; commands: run, spawn, give, key, mouse, pad, scroll, aim, wait, console, status, screen, menu, select, skin, logbook, login, options, sound, quit");
                        break;
                }
            }
            catch (Exception e)
            {
                LastError = e;
                bool typing = e is ArgumentException || e is FormatException || e is OverflowException;
                Console.Out.WriteLine("! " + text + " failed: " + (typing ? e.Message : e.ToString()));
            }
            return true;
        }

        // down / up set the state (seen from the next frame on); tap holds it for one frame and lets go.
        private static void Press(string how, Action<bool> set)
        {
            switch (how.ToLowerInvariant())
            {
                case "down": set(true); break;
                case "up": set(false); break;
                case "tap":
                    set(true);
                    Engine.Frames(1);
                    set(false);
                    Engine.Frames(1);
                    break;
                default: throw new ArgumentException("expected down, up or tap, not " + how);
            }
        }

        private static void Need(string[] words, int count, string usage)
        {
            if (words.Length < count) throw new ArgumentException("usage: " + usage);
        }

        private static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static T Parse<T>(string word) where T : struct =>
            Enum.TryParse(word, true, out T value) && Enum.IsDefined(typeof(T), value)
                ? value
                : throw new ArgumentException($"\"{word}\" is not a {typeof(T).Name}");
    }
}
