// The start: BepInEx loads the mod into the stand-in game, then typed commands are played one per line.
using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// Reads the arguments, prepares the game folder, starts the host with the plugin, and then
    /// feeds it script lines until input ends or the host declines to continue.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard output for -h or --help, and to standard error when an argument is
        /// rejected.
        /// </summary>
        private const string Usage =
            "usage: Example [script.txt] [--game DIR] [--clean]\n" +
            "  script.txt   commands, one per line (default: standard input)\n" +
            "  --game DIR   the game root; BepInEx/config is made under it (default: <this program's folder>/game)\n" +
            "  --clean      delete the game root first, so the config starts from its defaults\n" +
            "commands: run <survivor> [arena] [second player's survivor] | spawn <Body> x y z | give <Item> [count] |\n" +
            "          key <KeyCode> down|up|tap | mouse <0-2> down|up|tap | pad <button> down|up|tap |\n" +
            "          scroll <amount> | aim x y z | wait <seconds> | console <line> | status | screen |\n" +
            "          menu | select <survivor> | skin <number> | logbook <BodyName> | login | options | sound | quit   (# starts a comment)";

        /// <summary>
        /// Returns 0 after the script has been played or after help, 2 for a bad argument, and 1
        /// when the host fails to start.
        /// </summary>
        public static int Main(string[] args)
        {
            string script = null;
            string game = null;
            bool clean = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // Because of the when guard, a trailing --game with no value falls through to
                    // default, where its leading dash rejects it with exit code 2.
                    case "--game" when i + 1 < args.Length: game = args[++i]; break;
                    case "--clean": clean = true; break;
                    case "-h":
                    case "--help": Console.WriteLine(Usage); return 0;
                    default:
                        // Any other dash argument, or a second plain argument, is rejected, so at
                        // most one script path is accepted.
                        if (args[i].StartsWith("-") || script != null)
                        {
                            Console.Error.WriteLine(Usage);
                            return 2;
                        }
                        script = args[i];
                        break;
                }
            }

            string here = AppContext.BaseDirectory;
            // A relative --game path is resolved against the current directory; without --game,
            // the root is "game" under the program's folder.
            game = Path.GetFullPath(game ?? Path.Combine(here, "game"));
            // The recursive delete runs only when the folder exists, and CreateDirectory then
            // makes sure the root exists either way.
            if (clean && Directory.Exists(game)) Directory.Delete(game, true);
            Directory.CreateDirectory(game);

            // The plugin's folder is this program's folder: GojoSatoruMod.dll is copied here by the project reference.
            try
            {
                StandIn.Host.Start(Path.Combine(here, "GojoSatoruMod.dll"), game);
            }
            catch (Exception e)
            {
                // Only the exception's message is printed, and no command is played.
                Console.Error.WriteLine("start failed: " + e.Message);
                return 1;
            }

            // The using block disposes whichever reader was chosen, whether the script file or the
            // console.
            using (TextReader input = script != null ? File.OpenText(script) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // Each line is echoed before it is played, so the output shows which command
                    // led to what.
                    Console.WriteLine("> " + line);
                    // A false return from Play stops reading early; otherwise the loop ends at the
                    // end of input.
                    if (!StandIn.Host.Play(line)) break;
                }
            }
            // Reached both at the end of input and after an early stop.
            UnityEngine.Application.Quit();   // the host stops: the game quits
            return 0;
        }
    }
}
