// Stand-in for the game's host side (RoR2's loader, run start, spawns, console, status): the driver the example and the tests call, StandIn.Game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Console = System.Console;

namespace StandIn
{
    public static partial class Game
    {
        public static bool ContentLoaded { get; private set; }
        public static GameObject AppObject { get; private set; }
        public static UserProfile Profile { get; private set; }
        public static LocalUser LocalUser { get; private set; }
        public static NetworkUser LocalNetworkUser { get; private set; }
        public static CharacterMaster PlayerMaster { get; private set; }
        public static CharacterMaster SecondPlayerMaster { get; private set; }
        public static CharacterBody PlayerBody => PlayerMaster ? PlayerMaster.GetBody() : null;
        public static CameraRigController Rig { get; private set; }
        public static HUD Hud { get; private set; }
        public static Vector3 AimDirection { get; private set; } = Vector3.forward;
        public static SceneDef StageScene { get; private set; }
        public static ContentPack GameContentPack { get; private set; }

        // The game's own survivors: body name -> survivor name, display prefab name.
        private static readonly string[][] gameSurvivors =
        {
            new[] { "CommandoBody", "Commando", "CommandoDisplay", "COMMANDO_BODY_NAME", "COMMANDO_DESCRIPTION", "1" },
            new[] { "MercBody", "Merc", "MercDisplay", "MERC_BODY_NAME", "MERC_DESCRIPTION", "7" },
        };

        // ---- content ----

        public static void LoadContent()
        {
            if (ContentLoaded) return;
            EnsureApp();

            GameContentPack = BuildGameContentPack();
            ContentManager.LoadProviders(GameContentPack);
            ContentPack all = ContentManager.all;

            BodyCatalog.SetBodyPrefabs(all.bodyPrefabs);
            MasterCatalog.SetEntries(all.masterPrefabs);
            SurvivorCatalog.SetSurvivorDefs(all.survivorDefs);
            SkillCatalog.SetSkillDefs(all.skillDefs);
            SkillCatalog.SetSkillFamilies(all.skillFamilies);
            BuffCatalog.SetBuffDefs(all.buffDefs);
            ItemCatalog.SetItemDefs(all.itemDefs);
            EquipmentCatalog.SetEquipmentDefs(all.equipmentDefs);
            foreach (GameObject prefab in all.bodyPrefabs) prefab.GetComponentInChildren<CharacterModel>(true)?.itemDisplayRuleSet?.GenerateRuntimeValues();
            PickupCatalog.Build();
            UnlockableCatalog.SetUnlockableDefs(all.unlockableDefs);
            ExpansionCatalog.SetExpansionDefs(all.expansionDefs);
            EntityStateCatalog.SetStateTypes(all.entityStateTypes);
            EffectCatalog.SetEntries(all.effectDefs);
            SceneCatalog.SetSceneDefs(all.sceneDefs);
            StageScene = SceneCatalog.FindSceneDef("golemplains");

            ContentLoaded = true;
            Console.Out.WriteLine("[Info   :StandIn.Game] content loaded: packs=" + ContentManager.loadedPacks.Count
                + " bodies=" + BodyCatalog.bodyCount + " masters=" + MasterCatalog.masterCount + " survivors=" + SurvivorCatalog.survivorCount
                + " skills=" + SkillCatalog.skillCount + " buffs=" + BuffCatalog.buffCount + " items=" + ItemCatalog.itemCount
                + " equipment=" + EquipmentCatalog.equipmentCount + " unlockables=" + UnlockableCatalog.unlockableCount
                + " expansions=" + ExpansionCatalog.expansionDefs.Count + " states=" + EntityStateCatalog.stateCount + " effects=" + EffectCatalog.effectCount);

            RoR2Application.FinishLoad();
            SignIn();
        }

        private static void EnsureApp()
        {
            if (AppObject) return;
            // The process always acts as the network server from the first call on. The game only
            // turns the server on when it hosts or plays alone.
            NetworkServer.active = true;
            AppObject = new GameObject("RoR2Application");
            Object.DontDestroyOnLoad(AppObject);
            AppObject.AddComponent<RoR2Application>();
            AppObject.AddComponent<RoR2.Console>();
            AppObject.AddComponent<MusicController>();
            TeamManager.EnsureInstance();
            // The game's UI font (Bombardier), loaded with the game: TMP's default and the HUD text's language font.
            if (!HGTextMeshProUGUI.defaultLanguageFont)
            {
                // This font asset is empty and carries only the game font's name. The game loads
                // the real font with its glyphs.
                var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
                font.name = "BOMBARDIER SDF";
                Object.DontDestroyOnLoad(font);
                HGTextMeshProUGUI.defaultLanguageFont = font;
                if (!TMPro.TMP_Settings.defaultFontAsset) TMPro.TMP_Settings.defaultFontAsset = font;
            }
        }

        private static ContentPack BuildGameContentPack()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.bodyPrefabs.Add(StandInContent.BodyPrefabs.ToArray());
            pack.masterPrefabs.Add(StandInContent.MasterPrefabs.ToArray());
            pack.networkedObjectPrefabs.Add(StandInContent.NetworkedPrefabs.ToArray());
            pack.buffDefs.Add(StandInContent.BuffDefs.ToArray());
            pack.skillDefs.Add(StandInContent.SkillDefs.ToArray());
            pack.skillFamilies.Add(StandInContent.SkillFamilies.ToArray());
            pack.itemDefs.Add(StandInContent.ItemDefs.ToArray());
            pack.equipmentDefs.Add(StandInContent.EquipmentDefs.ToArray());
            // Every entity state the game itself ships (the stand-in's EntityStates namespace).
            Type baseState = typeof(EntityStates.EntityState);
            Type[] shipped;
            try { shipped = baseState.Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { shipped = e.Types.Where(t => t != null).ToArray(); }
            pack.entityStateTypes.Add(shipped.Where(t => baseState.IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition).OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray());
            // Only the survivors listed in gameSurvivors become SurvivorDefs, and each only when
            // its body prefab is found. The game ships many more survivors.
            foreach (string[] row in gameSurvivors)
            {
                GameObject body = StandInContent.Find(row[0]);
                if (!body) continue;
                var def = ScriptableObject.CreateInstance<SurvivorDef>();
                def.name = row[1];
                def.cachedName = row[1];
                def.bodyPrefab = body;
                def.displayPrefab = StandInContent.Find(row[2]);
                def.displayNameToken = row[3];
                def.descriptionToken = row[4];
                def.desiredSortPosition = float.Parse(row[5], CultureInfo.InvariantCulture);
                pack.survivorDefs.Add(def);
                if (Language.IsTokenInvalid(row[3])) Language.SetToken(row[3], row[1] == "Merc" ? "Mercenary" : row[1]);
            }
            var stage = ScriptableObject.CreateInstance<SceneDef>();
            stage.name = "golemplains";
            stage.cachedName = "golemplains";
            stage.sceneType = SceneType.Stage;
            stage.stageOrder = 1;
            stage.nameToken = "MAP_GOLEMPLAINS_TITLE";
            Language.SetToken("MAP_GOLEMPLAINS_TITLE", "Titanic Plains");
            Language.SetToken("CHEST1_CONTEXT", "Open chest");
            pack.sceneDefs.Add(stage);
            var arena = ScriptableObject.CreateInstance<SceneDef>();
            arena.name = arena.cachedName = "arena";
            arena.nameToken = "MAP_ARENA_TITLE";
            Language.SetToken("MAP_ARENA_TITLE", "Void Fields");
            pack.sceneDefs.Add(arena);
            var title = ScriptableObject.CreateInstance<SceneDef>();
            title.name = "title";
            title.cachedName = "title";
            title.sceneType = SceneType.Menu;
            title.isOfflineScene = true;
            pack.sceneDefs.Add(title);
            var eclipse = new List<UnlockableDef>();
            foreach (SurvivorDef s in pack.survivorDefs)
                for (int level = EclipseRun.minEclipseLevel + 1; level <= EclipseRun.maxEclipseLevel; level++)
                {
                    var u = ScriptableObject.CreateInstance<UnlockableDef>();
                    u.name = u.cachedName = "Eclipse." + s.cachedName + "." + level;
                    u.hidden = true;
                    eclipse.Add(u);
                }
            pack.unlockableDefs.Add(eclipse.ToArray());
            return pack;
        }

        private static void SignIn()
        {
            if (LocalUser != null) return;
            Profile = new UserProfile("Player", "Player.xml");
            Rewired.Player input = Rewired.ReInput.CreatePlayer("PlayerMain");
            var events = new GameObject("MPEventSystem Player0");
            Object.DontDestroyOnLoad(events);
            MPEventSystem system = events.AddComponent<MPEventSystem>();
            system.player = input;
            LocalUser = LocalUserManager.AddUser(Profile, input);
            LocalUser.eventSystem = system;
            system.localUser = LocalUser;
            PlugPad(input);
        }

        // The one Xbox-style pad plugged into the local user's player: each button as `pad` names it (the mod's PadButton names)
        // and as the pad reports it, with the game's joystick map for the buttons the game uses that the mod's texts name.
        private static readonly (string Button, string Element)[] PadButtons =
        {
            ("A", "A"), ("B", "B"), ("X", "X"), ("Y", "Y"), ("LB", "Left Shoulder"), ("RB", "Right Shoulder"), ("Back", "Back"),
            ("Start", "Start"), ("LeftStickPress", "Left Stick Button"), ("RightStickPress", "Right Stick Button"),
            ("DPadUp", "D-Pad Up"), ("DPadDown", "D-Pad Down"), ("DPadLeft", "D-Pad Left"), ("DPadRight", "D-Pad Right"),
        };
        private static readonly Rewired.Joystick Pad = new Rewired.Joystick { id = 0, name = "Xbox One Controller", hardwareName = "Xbox One Controller" };

        private static void PlugPad(Rewired.Player input)
        {
            for (int i = 0; i < PadButtons.Length; i++)
                Pad.elementIdentifiers.Add(new Rewired.ControllerElementIdentifier { id = i, name = PadButtons[i].Element, elementType = Rewired.ControllerElementType.Button });
            Rewired.ReInput.controllers.joysticks.Add(Pad);
            input.controllers.joysticks.Add(Pad);
            var map = new Rewired.ControllerMap { id = 4, categoryId = 0, controllerType = Rewired.ControllerType.Joystick, controllerId = Pad.id };
            foreach (var (action, button) in new[] { ("Info", "Back"), ("Sprint", "LeftStickPress"), ("UseKeyItem", "DPadRight"),
                                                      ("KeyItemChangeElement", "DPadUp"), ("KeyItemChangeElement", "DPadDown") })
            {
                int element = Array.FindIndex(PadButtons, b => b.Button == button);
                map.elementMaps.Add(new Rewired.ActionElementMap { id = map.elementMaps.Count, actionId = Rewired.ReInput.mapping.GetAction(action).id, elementType = Rewired.ControllerElementType.Button,
                    elementIdentifierId = element, elementIdentifierName = PadButtons[element].Element, controllerMap = map });
            }
            input.controllers.maps.allMaps.Add(map);
        }

        // A press or release of one of the pad's buttons (seen from the next frame on).
        public static void SetPadButton(string button, bool down)
        {
            int element = Array.FindIndex(PadButtons, b => b.Button.Equals(button, StringComparison.OrdinalIgnoreCase));
            if (element < 0) throw new ArgumentException("\"" + button + "\" is not a pad button; buttons: " + string.Join(", ", PadButtons.Select(b => b.Button)));
            if (down) Pad.buttonsDown.Add(element); else Pad.buttonsDown.Remove(element);
        }

        // ---- run ----

        // On the flat stage (with its teleporter) or, with arena, on the Void Fields (fog and a safe cell).
        public static CharacterBody StartRun(string survivorName, bool arena = false)
        {
            LoadContent();
            SurvivorDef survivor = FindSurvivor(survivorName);
            if (!survivor) throw new ArgumentException("No survivor named '" + survivorName + "'. Known: "
                + string.Join(", ", SurvivorCatalog.allSurvivorDefs.Select(s => s.cachedName)));
            EndRun();

            StageScene = SceneCatalog.FindSceneDef(arena ? "arena" : "golemplains");
            SceneManager.LoadScene(StageScene ? StageScene.cachedName : "golemplains");
            // A new run starts every team at level 1.
            if (TeamManager.instance) Object.DestroyImmediate(TeamManager.instance.gameObject);
            TeamManager.EnsureInstance();

            var runObject = new GameObject("ClassicRun", typeof(NetworkIdentity));
            Object.DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            // The difficulty is always Normal and the seed is always 1, so every run here starts
            // the same. The game takes the difficulty from the lobby and picks a new seed for each
            // run.
            run.selectedDifficulty = DifficultyIndex.Normal;
            run.seed = 1;
            NetworkServer.Spawn(runObject);

            var sceneObject = new GameObject("SceneInfo");
            SceneInfo info = sceneObject.AddComponent<SceneInfo>();
            info.sceneDef = StageScene;
            BuildNodes(info);
            sceneObject.AddComponent<DirectorCore>();
            sceneObject.AddComponent<SceneDirector>();
            if (arena) BuildArena(); else PlaceTeleporter(new Vector3(0f, 0f, -40f));
            var stageObject = new GameObject("Stage", typeof(NetworkIdentity));
            Stage stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = StageScene;
            NetworkServer.Spawn(stageObject);

            EnsureNetworkUser();
            LocalNetworkUser.SetSurvivorPreferenceClient(survivor);

            CharacterMaster master = PlayerMaster = NewPlayerMaster(survivor, LocalNetworkUser);

            CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            if (body)
            {
                if (!body.GetComponent<Interactor>()) body.gameObject.AddComponent<Interactor>();
                if (!body.GetComponent<InteractionDriver>()) body.gameObject.AddComponent<InteractionDriver>();
            }

            var rigObject = new GameObject("CameraRig");
            var camObject = new GameObject("Scene Camera");
            camObject.transform.SetParent(rigObject.transform, false);
            camObject.tag = "MainCamera";
            Camera sceneCam = camObject.AddComponent<Camera>();
            Rig = rigObject.AddComponent<CameraRigController>();
            Rig.sceneCam = sceneCam;
            Rig.localUserViewer = LocalUser;
            Rig.viewer = LocalNetworkUser;
            Rig.target = body ? body.gameObject : null;
            Rig.aimDirection = AimDirection;
            LocalUser.cameraRigController = Rig;
            Rig.UpdateCamera();

            Hud = BuildHud(Rig);
            Console.Out.WriteLine("[Info   :StandIn.Game] run started: survivor=" + survivor.cachedName + " body=" + (body ? body.name : "none")
                + " stage=" + (StageScene ? StageScene.cachedName : "none"));
            return body;
        }

        public static void EndRun()
        {
            if (Hud) Object.DestroyImmediate(Hud.gameObject);
            if (Rig) Object.DestroyImmediate(Rig.gameObject);
            if (PlayerMaster) { PlayerMaster.DestroyBody(); Object.DestroyImmediate(PlayerMaster.gameObject); }
            if (SecondPlayerMaster) { SecondPlayerMaster.DestroyBody(); Object.DestroyImmediate(SecondPlayerMaster.playerCharacterMasterController.networkUserObject); Object.DestroyImmediate(SecondPlayerMaster.gameObject); }
            if (LocalNetworkUser) LocalNetworkUser.masterObject = null;
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            Hud = null; Rig = null; PlayerMaster = null;
            if (LocalUser != null) LocalUser.cameraRigController = null;
        }

        // A second, remote player as the host sees it: its own network user (no local user), a master with a player
        // controller and no AI, and a body that stands where it spawns (no input reaches it from this host).
        public static CharacterBody AddSecondPlayer(string survivorName, Vector3 position)
        {
            SurvivorDef survivor = FindSurvivor(survivorName) ?? throw new ArgumentException("No survivor named '" + survivorName + "'.");
            var userObject = new GameObject("NetworkUser", typeof(NetworkIdentity));
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.userName = "Player 2";
            user.SetSurvivorPreferenceClient(survivor);
            NetworkServer.Spawn(userObject);
            SecondPlayerMaster = NewPlayerMaster(survivor, user);
            return SecondPlayerMaster.SpawnBody(position, Quaternion.identity);
        }

        // A player's master as the game makes it: inventory, pinger and a player controller linked to its network user, whose
        // profile's loadout it takes (the skin the body wears).
        private static CharacterMaster NewPlayerMaster(SurvivorDef survivor, NetworkUser user)
        {
            var masterObject = new GameObject("PlayerMaster(Clone)");
            masterObject.SetActive(false);
            Object.DontDestroyOnLoad(masterObject);
            masterObject.AddComponent<NetworkIdentity>();
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<PingerController>();
            PlayerCharacterMasterController pcmc = masterObject.AddComponent<PlayerCharacterMasterController>();
            master.bodyPrefab = survivor.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            user.localUser?.userProfile.loadout.Copy(master.loadout);
            masterObject.SetActive(true);
            pcmc.LinkToNetworkUserServer(user);
            NetworkServer.Spawn(masterObject);
            return master;
        }

        // The host's give: items into the local player's inventory.
        public static string Give(string itemName, int count)
        {
            ItemDef item = ItemCatalog.allItemDefs.FirstOrDefault(d => string.Equals(d.name, itemName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No item named '" + itemName + "'. Known: " + string.Join(", ", ItemCatalog.allItemDefs.Select(d => d.name)));
            if (!PlayerMaster) throw new ArgumentException("give needs a run: run <survivor>");
            PlayerMaster.inventory.GiveItem(item, count);
            return "gave " + item.name + " x" + count + " to " + (PlayerBody ? PlayerBody.name : PlayerMaster.name);
        }

        // The local player's NetworkUser, as the lobby makes it; it lives on across runs.
        public static NetworkUser EnsureNetworkUser()
        {
            LoadContent();
            if (LocalNetworkUser) return LocalNetworkUser;
            var userObject = new GameObject("NetworkUser", typeof(NetworkIdentity));
            Object.DontDestroyOnLoad(userObject);
            LocalNetworkUser = userObject.AddComponent<NetworkUser>();
            LocalNetworkUser.SetLocalUser(LocalUser);
            NetworkServer.Spawn(userObject);
            return LocalNetworkUser;
        }

        public static SurvivorDef FindSurvivor(string name)
        {
            if (string.IsNullOrEmpty(name)) return SurvivorCatalog.allSurvivorDefs.FirstOrDefault();
            var all = SurvivorCatalog.allSurvivorDefs.ToList();
            IEnumerable<string> Names(SurvivorDef s) => new[] { s.cachedName, s.name, s.bodyPrefab ? s.bodyPrefab.name : null, Language.GetString(s.displayNameToken) }.Where(n => !string.IsNullOrEmpty(n));
            bool Is(string a) => string.Equals(a, name, StringComparison.OrdinalIgnoreCase) || string.Equals(a, name + "Body", StringComparison.OrdinalIgnoreCase);
            bool Has(string a) => a.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            return all.FirstOrDefault(s => Names(s).Any(Is)) ?? all.FirstOrDefault(s => Names(s).Any(Has));
        }

        // Ground nodes of the flat stage (a grid on y = 0), when the navigation stand-in can hold them.
        private static void BuildNodes(SceneInfo info)
        {
            // The stage's node graphs come from flat grids made in code. A game scene ships with
            // baked node graphs.
            info.groundNodes = RoR2.Navigation.NodeGraph.CreateFlatGrid(Vector3.zero, 100f, 5f);
            info.airNodes = RoR2.Navigation.NodeGraph.CreateFlatGrid(Vector3.zero, 100f, 10f);
            foreach (RoR2.Navigation.NodeGraph.Node[] nodes in new[] { info.airNodes.nodes })
                for (int i = 0; i < nodes.Length; i++) nodes[i].position += Vector3.up * 15f;
        }

        // The teleporter, its holdout zone off until the interact key starts it.
        private static void PlaceTeleporter(Vector3 spot)
        {
            // The teleporter is built by hand with only a holdout zone and a
            // TeleporterInteraction. In the game, the scene director spawns a full teleporter
            // prefab.
            var teleporter = new GameObject("Teleporter1");
            teleporter.SetActive(false);
            teleporter.transform.position = spot;
            HoldoutZoneController zone = teleporter.AddComponent<HoldoutZoneController>();
            zone.enabled = false;
            teleporter.AddComponent<TeleporterInteraction>().holdoutZoneController = zone;
            teleporter.SetActive(true);
        }

        // The Void Fields: fog that hurts the players everywhere but in the active cell around the start.
        private static void BuildArena()
        {
            // One safe cell and one fog object stand in for the Void Fields. The game's arena has
            // several cells that open one after another.
            SphereZone cell = new GameObject("ArenaCell").AddComponent<SphereZone>();
            var fog = new GameObject("ArenaFog");
            fog.AddComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            fog.AddComponent<FogDamageController>().AddSafeZone(cell);
        }

        // ---- spawns ----

        public static CharacterBody Spawn(string bodyName, Vector3 position, TeamIndex team)
        {
            LoadContent();
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName) ?? BodyCatalog.FindBodyPrefab(bodyName + "Body")
                ?? BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndexCaseInsensitive(bodyName))
                ?? BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndexCaseInsensitive(bodyName + "Body"));
            if (!bodyPrefab) throw new ArgumentException("No body named '" + bodyName + "'.");
            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(BodyCatalog.FindBodyIndex(bodyPrefab)));
            Quaternion facing = Quaternion.identity;
            CharacterBody player = PlayerBody;
            if (player) { Vector3 to = player.transform.position - position; to.y = 0f; if (to.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(to); }
            if (masterPrefab)
            {
                GameObject masterObject = Object.Instantiate(masterPrefab, position, facing);
                CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
                master.bodyPrefab = bodyPrefab;
                master.teamIndex = team;
                if (masterObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(masterObject);
                return master.SpawnBody(position, facing);
            }
            GameObject bodyObject = Object.Instantiate(bodyPrefab, position, facing);
            TeamComponent teamComponent = bodyObject.GetComponent<TeamComponent>();
            if (teamComponent) teamComponent.teamIndex = team;
            if (bodyObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(bodyObject);
            return bodyObject.GetComponent<CharacterBody>();
        }

        // ---- input ----

        public static void Submit(string consoleLine)
        {
            LoadContent();
            RoR2.Console console = RoR2.Console.instance;
            if (!console) { Console.Out.WriteLine("[StandIn.Game] no console"); return; }
            Console.Out.WriteLine("> " + consoleLine);
            console.SubmitCmd(LocalNetworkUser, consoleLine, true);
        }

        public static void Aim(Vector3 direction)
        {
            if (direction.sqrMagnitude < 1e-6f) return;
            AimDirection = direction.normalized;
            InputBankTest.playerAimDirection = AimDirection;
            if (Rig) { Rig.aimDirection = AimDirection; Rig.UpdateCamera(); }
            CharacterBody body = PlayerBody;
            InputBankTest bank = body ? body.GetComponent<InputBankTest>() : null;
            if (bank) bank.aimDirection = AimDirection;
        }

        // ---- legacy resources ----

        // Resolves "Prefabs/CharacterBodies/CommandoBody"-style paths to the game's content by the last path segment.
        public static Object LoadLegacy(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string name = path.Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            // Only the last path segment is matched. Two assets with the same name in different
            // folders therefore resolve to the same object here, unlike resource loading, which
            // uses the whole path.
            if (slash >= 0) name = name.Substring(slash + 1);
            string lower = path.ToLowerInvariant();
            if (lower.Contains("characterbodies")) { GameObject b = BodyCatalog.FindBodyPrefab(name); if (b) return b; }
            if (lower.Contains("charactermasters")) { GameObject m = MasterCatalog.FindMasterPrefab(name); if (m) return m; }
            GameObject found = StandInContent.Find(name);
            if (found) return found;
            foreach (GameObject g in ContentManager.all.bodyPrefabs.Concat(ContentManager.all.masterPrefabs).Concat(ContentManager.all.projectilePrefabs).Concat(ContentManager.all.networkedObjectPrefabs))
                if (g && g.name == name) return g;
            foreach (EffectDef e in ContentManager.all.effectDefs) if (e.prefab && e.prefab.name == name) return e.prefab;
            if (lower.Contains("itemdefs")) return ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
            if (lower.Contains("equipmentdefs")) return EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(name));
            if (lower.Contains("buffdefs")) return BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));
            return null;
        }

        // ---- status ----

        public static string Status()
        {
            var sb = new StringBuilder();
            if (Run.instance)
                sb.Append("run: time=").Append(Run.instance.GetRunStopwatch().ToString("0.0", CultureInfo.InvariantCulture))
                  .Append("s stage=").Append(Stage.instance && Stage.instance.sceneDef ? Stage.instance.sceneDef.cachedName : "none")
                  .Append(" cleared=").Append(Run.instance.stageClearCount)
                  .Append(" difficulty=").Append(Run.instance.selectedDifficulty)
                  .Append(" ambientLevel=").Append(Run.instance.ambientLevel.ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body) continue;
                HealthComponent hc = body.healthComponent;
                sb.Append(body.name).Append(" [").Append(body.teamComponent ? body.teamComponent.teamIndex.ToString() : "?").Append(']');
                if (body == PlayerBody) sb.Append(" (player)");
                else if (body.isPlayerControlled) sb.Append(" (remote player)");
                sb.Append(" pos=").Append(F(body.transform.position.x)).Append(',').Append(F(body.transform.position.y)).Append(',').Append(F(body.transform.position.z));
                if (hc)
                {
                    sb.Append(" health=").Append(F(hc.health)).Append('/').Append(F(hc.fullHealth));
                    if (hc.fullShield > 0f || hc.shield > 0f) sb.Append(" shield=").Append(F(hc.shield)).Append('/').Append(F(hc.fullShield));
                    sb.Append(" barrier=").Append(F(hc.barrier));
                    if (!hc.alive) sb.Append(" DEAD");
                }
                sb.Append(" level=").Append(F(body.level));
                var buffs = new List<string>();
                for (int i = 0; i < BuffCatalog.buffCount; i++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                    int count = def ? body.GetBuffCount(def.buffIndex) : 0;
                    if (count > 0) buffs.Add(count > 1 ? def.name + "x" + count : def.name);
                }
                sb.Append(" buffs=[").Append(string.Join(",", buffs)).Append(']');
                if (body.inventory)
                {
                    var items = new List<string>();
                    for (int i = 0; i < ItemCatalog.itemCount; i++)
                    {
                        int count = body.inventory.GetItemCount((ItemIndex)i);
                        if (count > 0) items.Add(ItemCatalog.GetItemDef((ItemIndex)i).name + (count > 1 ? "x" + count : ""));
                    }
                    EquipmentDef eq = EquipmentCatalog.GetEquipmentDef(body.inventory.currentEquipmentIndex);
                    if (eq) items.Add("equipment:" + eq.name);
                    if (items.Count > 0) sb.Append(" items=[").Append(string.Join(",", items)).Append(']');
                }
                CharacterModel model = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                if (model && model.parentedPrefabDisplays.Count > 0)
                    sb.Append(" displays=[").Append(string.Join(",", model.parentedPrefabDisplays.Where(d => d.instance).Select(d => d.instance.name.Replace("(Clone)", "")))).Append(']');
                foreach (EntityStateMachine esm in body.GetComponents<EntityStateMachine>())
                    sb.Append(' ').Append(esm.customName).Append('=').Append(esm.state != null ? esm.state.GetType().Name : "none");
                SkillLocator skills = body.skillLocator;
                if (skills)
                {
                    var parts = new List<string>();
                    foreach (var (slot, skill) in new[] { ("primary", skills.primary), ("secondary", skills.secondary), ("utility", skills.utility), ("special", skills.special) })
                    {
                        if (!skill) continue;
                        string n = skill.skillDef ? (string.IsNullOrEmpty(skill.skillDef.skillName) ? skill.skillDef.name : skill.skillDef.skillName) : skill.skillName;
                        string p = slot + ":" + n + " " + skill.stock + "/" + skill.maxStock;
                        if (skill.cooldownRemaining > 0f) p += " cd=" + F(skill.cooldownRemaining);
                        parts.Add(p);
                    }
                    if (parts.Count > 0) sb.Append(" skills={").Append(string.Join("; ", parts)).Append('}');
                }
                sb.Append('\n');
            }
            foreach (HoldoutZoneController zone in Object.FindObjectsOfType<HoldoutZoneController>())
                sb.Append(zone.name).Append(" pos=").Append(F(zone.transform.position.x)).Append(',').Append(F(zone.transform.position.y)).Append(',').Append(F(zone.transform.position.z))
                  .Append(" charge=").Append(F(zone.charge * 100f)).Append(zone.charge >= 1f ? "% charged" : zone.enabled ? "% charging" : "% idle").Append('\n');
            return sb.ToString();
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
