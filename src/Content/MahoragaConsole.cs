/*
 * Adds the mod's host-only debug console commands, and any commands other code hands in, once the
 * game console's command catalogue exists. Initialize creates one persistent helper object. Its
 * Update checks each frame for the console and its catalogue, calls Register once, then destroys
 * itself. AddCommand either writes straight into the catalogue or queues the command until
 * Register drains the queue. Most commands find a target body through Caller, which yields nothing
 * off the server, and then spawn, give items, or change components on that body.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Host-side console commands for trying out Mahoraga, his ring, his worn
    /// wheel and hostile fliers. They are registered from a small helper object
    /// once the console's command catalogue exists.
    /// </summary>
    public static class MahoragaConsole
    {
        /// <summary>
        /// Set by the first Initialize and never cleared, so this code creates at most one
        /// registrar object.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Becomes true only after Register has added its own commands and drained the queue.
        /// AddCommand reads it to choose between adding directly and queueing.
        /// </summary>
        private static bool registered;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;

            // The object itself does nothing until the Registrar component's Awake marks it to
            // survive scene loads, so a scene change before the console appears does not lose it.
            var go = new GameObject("JujutsuConsoleRegistrar");
            go.AddComponent<Registrar>();
        }

        /// <summary>
        /// Add a command from elsewhere in the mod. If registration has already
        /// run and the catalogue exists, the command is added right away.
        /// Otherwise it is kept for the next registration.
        /// </summary>
        internal static void AddCommand(string name, RoR2.Console.ConCommandDelegate action, string help,
            ConVarFlags flags = ConVarFlags.None)
        {
            var console = RoR2.Console.instance;
            // Registration having run is not enough: a missing or destroyed console instance, or a
            // null catalogue, sends the command to the queue instead.
            if (registered && console && console.concommandCatalog != null)
            {
                Add(console, name, action, help, flags);
                return;
            }
            // Calling Initialize after queueing makes sure a registrar exists to drain the queue.
            // It does nothing if one was already created.
            handedIn.Add(new HandedIn { Name = name, Action = action, Help = help, Flags = flags });
            Initialize();
        }

        private static readonly List<HandedIn> handedIn = new List<HandedIn>();

        /// <summary>
        /// Adds eight built-in commands, then everything queued, and only then marks registration
        /// done. Because Add skips names already in the catalogue, an existing entry with the same
        /// name is kept rather than replaced.
        /// </summary>
        private static void Register(RoR2.Console self)
        {
            Add(self, "jjk_shrine", CommandShrine,
                "Puts Mahoraga's shrine in front of you.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_ring", CommandRing,
                "Gives you Mahoraga's ring. Optional count, default 1.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_mahoraga", CommandSummon,
                "Summons Mahoraga. Pass 'enemy' for the hostile one.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_mahoraga_ai", CommandAiReport,
                "Logs what Mahoraga's AI is deciding, once a second. 0 or 1.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_mahoraga_turns", CommandTurns,
                "Turns your Mahoraga's wheel to a given count, 0 to 10.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_mahoraga_wear", CommandWear,
                "Swaps Mahoraga for his wheel and back. Optional 0 or 1, and an optional turn count to wind the worn wheel to.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_flier", CommandFlier,
                "Puts a hostile flier in the air in front of you. Optional kind: vulture (default), pest, wisp, greaterwisp, lunarwisp, bell, jellyfish, vagrant. Optional mass: written onto whichever motor it has; a vulture or pest with none given weighs 1000.",
                ConVarFlags.ExecuteOnServer);
            Add(self, "jjk_beetle_flash", GojoSatoruMod.Components.BeetleBlackFlash.CommandChance,
                "Sets the beetle headbutt's Black Flash chance in percent for this"
                    + " session (100 is every headbutt); no number prints it; off"
                    + " restores the 1%.",
                ConVarFlags.ExecuteOnServer);

            // Whatever else the mod handed in before the catalogue existed.
            foreach (HandedIn entry in handedIn)
            {
                // Queued entries keep their own flags. These default to None through AddCommand,
                // unlike the ExecuteOnServer default of Add.
                Add(self, entry.Name, entry.Action, entry.Help, entry.Flags);
            }
            // Emptying the queue keeps the same entries from being replayed by any later Register
            // call.
            handedIn.Clear();

            // Only once they are in.
            registered = true;
        }

        private static void Add(RoR2.Console console, string name, RoR2.Console.ConCommandDelegate action,
            string help, ConVarFlags flags = ConVarFlags.ExecuteOnServer)
        {
            // The first registration of a name wins. Later ones are dropped without a log line.
            if (console.concommandCatalog.ContainsKey(name)) return;
            console.concommandCatalog[name] = new RoR2.Console.ConCommand
            {
                flags = flags,
                action = action,
                helpText = help,
            };
            Plugin.Log.LogInfo($"console: registered command={name} flags={flags}");
        }

        private sealed class Registrar : MonoBehaviour
        {
            private void Awake()
            {
                DontDestroyOnLoad(gameObject);
            }

            private void Update()
            {
                RoR2.Console console = RoR2.Console.instance;
                // The console singleton and its catalogue may not exist yet on early frames, so
                // this keeps polling until both do.
                if (!console || console.concommandCatalog == null) return;
                MahoragaConsole.Register(console);
                // Removing the helper after one successful pass means Register runs once for this
                // registrar.
                Object.Destroy(gameObject);
            }
        }

        private sealed class HandedIn
        {
            internal string Name;
            internal RoR2.Console.ConCommandDelegate Action;
            internal string Help;
            internal ConVarFlags Flags;
        }

        [ConCommand(commandName = "jjk_shrine", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Puts Mahoraga's shrine in front of you.")]
        public static void CommandShrine(ConCommandArgs args)
        {
            // Caller returns null off the server, so the null check also covers a client running
            // the command.
            CharacterBody body = Caller(args);
            if (!body)
            {
                Debug.Log("jjk_shrine: no body to put it in front of.");
                return;
            }
            // Eight units ahead of the caller's feet. The ray starts 10 above that point and
            // travels 40 down, so it finds ground up to 30 below it; on a miss the flat point is
            // kept.
            Vector3 at = body.footPosition + body.transform.forward * 8f;
            if (Physics.Raycast(at + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 40f,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
            }
            Debug.Log(MahoragaShrine.Spawn(at)
                ? "jjk_shrine: placed. Walk into it."
                : "jjk_shrine: refused (the shikigami's master prefab is not built yet).");
        }

        [ConCommand(commandName = "jjk_ring", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Gives you Mahoraga's ring. Optional count, default 1.")]
        public static void CommandRing(ConCommandArgs args)
        {
            CharacterBody body = Caller(args);
            if (!body || !body.inventory || !MahoragaItem.Def)
            {
                Debug.Log("jjk_ring: no inventory, or the item is not built.");
                return;
            }
            // Examples: "jjk_ring 3" gives 3. "jjk_ring 0", "jjk_ring -2" and "jjk_ring abc" each
            // give 1.
            int n = args.Count > 0 && int.TryParse(args[0], out int parsed) ? Mathf.Max(1, parsed) : 1;
            body.inventory.GiveItem(MahoragaItem.Def, n);
            Debug.Log($"jjk_ring: gave {n}. He is stronger, not doubled.");
        }

        [ConCommand(commandName = "jjk_mahoraga", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Summons Mahoraga. Pass 'enemy' for the hostile one.")]
        public static void CommandSummon(ConCommandArgs args)
        {
            CharacterBody body = Caller(args);
            if (!body || !MahoragaSummon.MasterPrefab)
            {
                Debug.Log("jjk_mahoraga: nothing to summon him onto.");
                return;
            }
            // Any first argument other than "enemy", in any case, takes the friendly path.
            bool enemy = args.Count > 0 && args[0].Equals("enemy", System.StringComparison.OrdinalIgnoreCase);
            if (!enemy)
            {
                // The friendly one goes through MahoragaSummon.Summon with stayPut. The hostile
                // one below is spawned directly on the monster team with no owner.
                Debug.Log(MahoragaSummon.Summon(body, stayPut: true) != null
                    ? "jjk_mahoraga: on your side, and staying."
                    : "jjk_mahoraga: refused.");
                return;
            }
            // On the monster team, past the team member limit.
            CharacterMaster placed = new MasterSummon
            {
                masterPrefab = MahoragaSummon.MasterPrefab,
                position = body.footPosition + body.transform.forward * 8f,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            }.Perform();
            Debug.Log(placed != null
                ? "jjk_mahoraga: hostile, and it adapts. Good luck."
                : "jjk_mahoraga: refused.");
        }

        [ConCommand(commandName = "jjk_mahoraga_ai", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Logs what Mahoraga's AI is deciding, once a second. 0 or 1.")]
        public static void CommandAiReport(ConCommandArgs args)
        {
            // With no argument the flag flips. Only "0" or "false" (any case) switch it off; every
            // other argument switches it on.
            bool on = args.Count == 0
                ? !GojoSatoruMod.Components.MahoragaAiReport.Verbose
                : !(args[0] == "0" || args[0].Equals("false", System.StringComparison.OrdinalIgnoreCase));
            GojoSatoruMod.Components.MahoragaAiReport.Verbose = on;
            Debug.Log(on
                ? "jjk_mahoraga_ai: on. One line a second per shikigami, in the log rather than here."
                : "jjk_mahoraga_ai: off.");
        }

        [ConCommand(commandName = "jjk_mahoraga_turns", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Turns your Mahoraga's wheel to a given count, 0 to 10.")]
        public static void CommandTurns(ConCommandArgs args)
        {
            CharacterBody body = Caller(args);
            if (!body) return;
            // The parsed count is passed on unclamped. The 0 to 10 range in the help text is not
            // enforced here.
            if (args.Count == 0 || !int.TryParse(args[0], out int n))
            {
                Debug.Log("jjk_mahoraga_turns: give it a number, 0 to 10.");
                return;
            }
            int found = 0;
            // Scans every master for minions owned by the caller's master. Each one whose body
            // carries MahoragaAdaptation is wound, so several such minions are all changed and
            // counted.
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                if (m && m.minionOwnership && m.minionOwnership.ownerMaster == body.master)
                {
                    CharacterBody sb = m.GetBody();
                    GojoSatoruMod.Components.MahoragaAdaptation adapt = sb
                        ? sb.GetComponent<GojoSatoruMod.Components.MahoragaAdaptation>()
                        : null;
                    if (adapt != null)
                    {
                        found++;
                        adapt.ForceTurns(n);
                    }
                }
            }
            Debug.Log(found > 0
                ? $"jjk_mahoraga_turns: turned {found} wheel(s) towards {n}. It only ever winds forward: a turn is permanent stats and there is no ledger to undo it."
                : "jjk_mahoraga_turns: you have no Mahoraga. Try jjk_ring or jjk_mahoraga first.");
        }

        [ConCommand(commandName = "jjk_mahoraga_wear", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Swaps Mahoraga for his wheel and back.")]
        public static void CommandWear(ConCommandArgs args)
        {
            CharacterBody body = Caller(args);
            if (!body) return;
            // With no argument this flips the caller's current choice. Otherwise only exactly "0"
            // or "off" (case-sensitive) mean take the wheel off, and any other word means wear it.
            bool wear = args.Count == 0
                ? !GojoSatoruMod.Components.MahoragaWornWheel.Chose(body)
                : args[0] != "0" && args[0] != "off";
            GojoSatoruMod.Components.MahoragaWornWheel.Set(body, wear);
            if (wear)
            {
                // The optional second argument is the turn count. A missing or unparsable value
                // becomes 0, which winds nothing.
                int turns = args.Count > 1 && int.TryParse(args[1], out int asked) ? asked : 0;
                Debug.Log("jjk_mahoraga_wear: Mahoraga is sent away and the wheel is yours"
                    + (turns > 0
                        ? $", winding to {turns} turn(s) once it settles, which "
                          + "lights the readout, spins the wheel and pays the heal, but grants no reduction: "
                          + "that is per-source and is only ever earned by being hit. "
                          + "jjk_mahoraga_turns has the same limit for the same reason."
                        : ", starting from nothing.")
                    + $" It caps at {GojoSatoruMod.Components.MahoragaWornWheel.GreatestReduction:P1} off any "
                    + $"one source, once that source has taken {GojoSatoruMod.Components.MahoragaWornWheel.PressureForFullAdaptation:P1} of your health off you.");
                // Only one pending wind per body. A second wear call while one is still waiting
                // keeps the first count.
                if (turns > 0
                    && !body.GetComponent<PendingWind>())
                {
                    // Awake has already run by the time Turns is assigned, so the three-second
                    // deadline starts from this call.
                    body.gameObject.AddComponent<PendingWind>().Turns = turns;
                }
            }
            else
            {
                Debug.Log("jjk_mahoraga_wear: the wheel is back on his head. He is called on the next tick.");
            }
        }

        [ConCommand(commandName = "jjk_flier", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Puts a hostile flier in the air in front of you. Optional kind: vulture (default), pest, wisp, greaterwisp, lunarwisp, bell, jellyfish, vagrant. Optional mass.")]
        public static void CommandFlier(ConCommandArgs args)
        {
            CharacterBody body = Caller(args);
            if (!body)
            {
                Debug.Log("jjk_flier: no body to put it in front of.");
                return;
            }
            // Kind and mass, in either order. A number is a mass, at least 1.
            float mass = -1f;
            // A mass of -1 marks none given. Kind and mass may come in either order and the last
            // of each wins: "jjk_flier 500 wisp" and "jjk_flier wisp 500" both give a wisp at 500.
            // Masses below 1 become 1.
            string master = "VultureMaster";
            for (int i = 0; i < args.Count; i++)
            {
                string word = args[i];
                // Invariant culture makes "2.5" parse the same whatever the machine's locale.
                if (float.TryParse(word, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out float given))
                {
                    mass = Mathf.Max(1f, given);
                    continue;
                }
                switch (word.ToLowerInvariant())
                {
                    case "pest": master = "FlyingVerminMaster"; break;
                    case "vulture": master = "VultureMaster"; break;
                    case "wisp": master = "WispMaster"; break;
                    case "greaterwisp": master = "GreaterWispMaster"; break;
                    case "lunarwisp": master = "LunarWispMaster"; break;
                    case "bell": master = "BellMaster"; break;
                    case "jellyfish": master = "JellyfishMaster"; break;
                    case "vagrant": master = "VagrantMaster"; break;
                    default:
                        // An unknown word stops the whole command before anything is spawned.
                        Debug.Log("jjk_flier: '" + word + "' is not a kind I know.");
                        return;
                }
            }
            // The lookup is by master name. A name missing from the catalogue gives null, which
            // stops the command.
            GameObject prefab = MasterCatalog.FindMasterPrefab(master);
            if (!prefab)
            {
                Debug.Log("jjk_flier: the game has no '" + master + "'.");
                return;
            }
            // Up a little and in front, facing the caller.
            Vector3 at = body.corePosition + body.transform.forward * 12f + Vector3.up * 8f;
            // Spawned 12 units ahead of and 8 above the caller's core, turned to face back toward
            // the caller. It is on the monster team past the member limit, at the ambient level.
            CharacterMaster spawned = new MasterSummon
            {
                masterPrefab = prefab,
                position = at,
                rotation = Quaternion.LookRotation(-body.transform.forward, Vector3.up),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
            }.Perform();
            CharacterBody made = spawned ? spawned.GetBody() : null;
            CharacterMotor motor = made ? made.characterMotor : null;
            // The rigidbody motor is looked up only when the body has no CharacterMotor, so a body
            // with both is treated as a CharacterMotor.
            RigidbodyMotor rb = motor
                ? null
                : GojoSatoruMod.States.JujutsuPull.RigidbodyMotorOf(made);
            string motorKind;
            if (motor)
            {
                // A CharacterMotor always gets a mass written: the given one, or 1000 when none
                // was given, replacing the prefab's. A rigidbody keeps its own mass unless one was
                // given. Either way, mass then holds the value actually in use, for the log line.
                motor.mass = mass > 0f ? mass : 1000f;
                mass = motor.mass;
                motorKind = "CharacterMotor";
            }
            else if (rb && rb.rigid)
            {
                if (mass > 0f) rb.rigid.mass = mass;
                mass = rb.rigid.mass;
                motorKind = "RigidbodyMotor";
            }
            else
            {
                // The spawned flier stays in the world here. Only the message and the early return
                // distinguish this case.
                Debug.Log("jjk_flier: it appeared with no motor of either kind, "
                    + "so the pin will refuse it.");
                return;
            }
            Debug.Log("jjk_flier: " + made.GetDisplayName() + " on a " + motorKind
                + " at mass "
                + mass.ToString("0") + " is in the air ahead of you. Yuki's room "
                + "should bring it down.");
        }


        /// <summary>
        /// Winds a freshly worn wheel to the asked turn count once the wheel
        /// exists, giving up after three seconds.
        /// </summary>
        private sealed class PendingWind : MonoBehaviour
        {
            /// <summary>
            /// Set by CommandWear right after AddComponent.
            /// </summary>
            internal int Turns;
            /// <summary>
            /// Absolute Time.time deadline, three seconds after the component was added.
            /// </summary>
            private float giveUpAt;

            private void Awake()
            {
                giveUpAt = Time.time + 3f;
            }

            private void FixedUpdate()
            {
                // Checked every physics step, because the worn wheel component is added to the
                // same object later, outside this command.
                GojoSatoruMod.Components.MahoragaWornWheel wheel = GetComponent<GojoSatoruMod.Components.MahoragaWornWheel>();
                if (wheel)
                {
                    wheel.ForceTurns(Turns);
                    // Removes only this helper component, leaving the body and the wheel in place.
                    Destroy(this);
                    return;
                }
                // At the deadline the helper logs once and removes itself without winding
                // anything.
                if (Time.time >= giveUpAt)
                {
                    // No wheel appeared in three seconds: he was never called.
                    Debug.Log("jjk_mahoraga_wear: no wheel appeared to wind. Are you carrying the ring? Try jjk_ring.");
                    Destroy(this);
                }
            }
        }

        /// <summary>
        /// Returns null, after logging, whenever this is not the server. Commands without a sender
        /// body, such as those typed at a host console, act on the first player's body instead.
        /// </summary>
        private static RoR2.CharacterBody Caller(ConCommandArgs args)
        {
            if (!NetworkServer.active)
            {
                Debug.Log("This one only runs on the host.");
                return null;
            }
            // The sender's own body first, then the first player's.
            if (args.senderBody) return args.senderBody;
            // No players at all yields null, which each command treats as no body.
            if (PlayerCharacterMasterController.instances.Count <= 0) return null;
            return PlayerCharacterMasterController.instances[0].master?.GetBody();
        }
    }
}
