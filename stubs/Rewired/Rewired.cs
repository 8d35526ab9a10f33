// Stand-in for Rewired (the game's input library): actions, categories, players, controllers and maps as plain data, with the game's default keyboard and mouse maps (the host plugs in the pad).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2, Custom = 20 }
    public enum ControllerElementType { Axis = 0, Button = 1, CompoundElement = 2 }
    public enum AxisRange { Full = 0, Positive = 1, Negative = 2 }
    public enum Pole { Positive = 0, Negative = 1 }
    public enum InputActionType { Axis = 0, Button = 1 }

    public class InputAction
    {
        public int id;
        public string name;
        public string descriptiveName;
        public InputActionType type;
        public int categoryId;
    }

    public class InputMapCategory
    {
        public int id;
        public string name;
        public string descriptiveName;
    }

    public class ControllerElementIdentifier
    {
        public int id;
        public string name;
        public ControllerElementType elementType;
    }

    public class ActionElementMap
    {
        public int id;
        public int actionId;
        public ControllerElementType elementType;
        public int elementIdentifierId;
        public string elementIdentifierName;
        public KeyCode keyboardKeyCode;
        public AxisRange axisRange;
        public Pole axisContribution;
        public bool enabled = true;
        public ControllerMap controllerMap;
    }

    public class ControllerMap
    {
        public int id;
        public int categoryId;
        public int controllerId;
        public ControllerType controllerType;
        public bool enabled = true;
        public readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();
        public IEnumerable<ActionElementMap> AllMaps => elementMaps;
    }

    public abstract class Controller
    {
        public int id;
        public string name;
        public string hardwareName;
        public bool isConnected = true;
        public bool enabled = true;
        public abstract ControllerType type { get; }
        public readonly List<ControllerElementIdentifier> elementIdentifiers = new List<ControllerElementIdentifier>();
        public IList<ControllerElementIdentifier> ButtonElementIdentifiers => elementIdentifiers.FindAll(e => e.elementType == ControllerElementType.Button);
        public readonly HashSet<int> buttonsDown = new HashSet<int>();
        /// <summary>
        /// True only for ids that other code has put into buttonsDown; unlike Rewired, which reads
        /// the device's current button state, nothing here follows real input.
        /// </summary>
        public bool GetButtonById(int elementIdentifierId) => buttonsDown.Contains(elementIdentifierId);
    }

    public class Keyboard : Controller { public override ControllerType type => ControllerType.Keyboard; }
    public class Mouse : Controller { public override ControllerType type => ControllerType.Mouse; }
    public class Joystick : Controller { public override ControllerType type => ControllerType.Joystick; public Guid hardwareTypeGuid; }

    public class Player
    {
        public int id;
        public string name;
        public string descriptiveName;
        public bool isPlaying = true;
        public readonly ControllerHelper controllers;

        public Player(int id, string name) { this.id = id; this.name = name; descriptiveName = name; controllers = new ControllerHelper(this); }

        public class ControllerHelper
        {
            private readonly Player owner;
            public readonly List<Joystick> joysticks = new List<Joystick>();
            public ControllerHelper(Player owner) { this.owner = owner; maps = new MapHelper(); }
            public IList<Joystick> Joysticks => joysticks;
            public Keyboard Keyboard => ReInput.controllers.Keyboard;
            public Mouse Mouse => ReInput.controllers.Mouse;
            public readonly MapHelper maps;

            public class MapHelper
            {
                public readonly List<ControllerMap> allMaps = new List<ControllerMap>();
                public IEnumerable<ControllerMap> GetAllMaps() => allMaps;
                public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType) => allMaps.FindAll(m => m.controllerType == controllerType);
                public int GetElementMapsWithAction(ControllerType controllerType, int controllerId, int actionId, bool skipDisabledMaps, List<ActionElementMap> results)
                {
                    int found = 0;
                    foreach (ControllerMap map in allMaps)
                    {
                        if (map.controllerType != controllerType || map.controllerId != controllerId || (skipDisabledMaps && !map.enabled)) continue;
                        foreach (ActionElementMap e in map.elementMaps) if (e.actionId == actionId) { results?.Add(e); found++; }
                    }
                    return found;
                }
            }
        }
    }

    public class ControllerHelperGlobal
    {
        public Keyboard Keyboard = new Keyboard { id = 0, name = "Keyboard", hardwareName = "Keyboard" };
        public Mouse Mouse = new Mouse { id = 0, name = "Mouse", hardwareName = "Mouse" };
        public readonly List<Joystick> joysticks = new List<Joystick>();
        public IList<Joystick> Joysticks => joysticks;
    }

    public class MappingHelper
    {
        public readonly List<InputAction> actions = new List<InputAction>();
        public readonly List<InputMapCategory> mapCategories = new List<InputMapCategory>();
        public InputAction GetAction(int actionId) => actions.Find(a => a.id == actionId);
        public InputAction GetAction(string actionName) => actions.Find(a => a.name == actionName);
        public InputMapCategory GetMapCategory(int categoryId) => mapCategories.Find(c => c.id == categoryId);
        public InputMapCategory GetMapCategory(string name) => mapCategories.Find(c => c.name == name);
    }

    public class PlayerHelper
    {
        public readonly List<Player> players = new List<Player>();
        public IList<Player> Players => players;
    }

    public static class ReInput
    {
        /// <summary>
        /// Here this turns true only once CreatePlayer has run, even though Setup has already
        /// filled the actions and elements; in Rewired it reports that the input manager has
        /// finished initializing.
        /// </summary>
        public static bool isReady { get; private set; }
        public static readonly MappingHelper mapping = new MappingHelper();
        public static readonly ControllerHelperGlobal controllers = new ControllerHelperGlobal();
        public static readonly PlayerHelper players = new PlayerHelper();

        /// <summary>
        /// Unlike Rewired, which needs its Input Manager in the scene, the actions, categories and
        /// keyboard and mouse elements are built the first time ReInput is touched.
        /// </summary>
        static ReInput() { Setup(); }

        private static readonly string[][] actionTable =
        {
            new[] { "0", "MoveHorizontal", "Move Horizontal", "0" }, new[] { "1", "MoveVertical", "Move Vertical", "0" },
            new[] { "2", "AimHorizontalMouse", "Aim Horizontal (Mouse)", "0" }, new[] { "3", "AimVerticalMouse", "Aim Vertical (Mouse)", "0" },
            new[] { "4", "Jump", "Jump", "1" }, new[] { "5", "Interact", "Interact", "1" }, new[] { "6", "Equipment", "Use Equipment", "1" },
            new[] { "7", "PrimarySkill", "Primary Skill", "1" }, new[] { "8", "SecondarySkill", "Secondary Skill", "1" },
            new[] { "9", "UtilitySkill", "Utility Skill", "1" }, new[] { "10", "SpecialSkill", "Special Skill", "1" },
            new[] { "16", "AimHorizontalStick", "Aim Horizontal (Stick)", "0" }, new[] { "17", "AimVerticalStick", "Aim Vertical (Stick)", "0" },
            new[] { "18", "Sprint", "Sprint", "1" }, new[] { "19", "Info", "Show Info", "1" }, new[] { "25", "Pause", "Pause", "1" },
            new[] { "28", "Ping", "Ping", "1" }, new[] { "29", "UISubmit", "UI Submit", "1" }, new[] { "30", "UICancel", "UI Cancel", "1" },
            new[] { "31", "UIHorizontal", "UI Horizontal", "0" }, new[] { "32", "UIVertical", "UI Vertical", "0" },
            new[] { "150", "UseKeyItem", "Use Key Item", "1" }, new[] { "151", "KeyItemChangeElement", "Key Item Change Element", "1" },
        };

        public static void Setup()
        {
            mapping.actions.Clear(); mapping.mapCategories.Clear(); players.players.Clear();
            foreach (string[] row in actionTable)
                mapping.actions.Add(new InputAction { id = int.Parse(row[0]), name = row[1], descriptiveName = row[2], type = row[3] == "1" ? InputActionType.Button : InputActionType.Axis, categoryId = row[1].StartsWith("UI") ? 2 : 0 });
            mapping.mapCategories.Add(new InputMapCategory { id = 0, name = "Default", descriptiveName = "Default" });
            mapping.mapCategories.Add(new InputMapCategory { id = 2, name = "UI", descriptiveName = "UI" });

            int k = 0;
            foreach (KeyValuePair<KeyCode, string> e in keyNames)
                controllers.Keyboard.elementIdentifiers.Add(new ControllerElementIdentifier { id = k++, name = e.Value, elementType = ControllerElementType.Button });
            string[] mouseElements = { "Mouse Horizontal", "Mouse Vertical", "Mouse Wheel", "Left Mouse Button", "Right Mouse Button", "Mouse Button 3", "Mouse Wheel Horizontal" };
            for (int i = 0; i < mouseElements.Length; i++)
                controllers.Mouse.elementIdentifiers.Add(new ControllerElementIdentifier { id = i, name = mouseElements[i], elementType = i >= 3 && i <= 5 ? ControllerElementType.Button : ControllerElementType.Axis });
        }

        private static readonly Dictionary<KeyCode, string> keyNames = new Dictionary<KeyCode, string>
        {
            { KeyCode.W, "W" }, { KeyCode.A, "A" }, { KeyCode.S, "S" }, { KeyCode.D, "D" }, { KeyCode.Space, "Space" }, { KeyCode.E, "E" },
            { KeyCode.Q, "Q" }, { KeyCode.LeftShift, "Left Shift" }, { KeyCode.R, "R" }, { KeyCode.LeftControl, "Left Control" },
            { KeyCode.Tab, "Tab" }, { KeyCode.Escape, "Escape" }, { KeyCode.Return, "Return" }, { KeyCode.LeftArrow, "Left Arrow" },
            { KeyCode.RightArrow, "Right Arrow" }, { KeyCode.UpArrow, "Up Arrow" }, { KeyCode.DownArrow, "Down Arrow" },
        };

        // The game's default keyboard and mouse maps for a new player.
        public static Player CreatePlayer(string name)
        {
            // Unlike Rewired, where players and their maps come from the Input Manager's setup,
            // each call here adds a new player whose id is its index in the list, and gives it
            // fresh keyboard, UI and mouse maps.
            var player = new Player(players.players.Count, name);
            players.players.Add(player);
            var kb = new ControllerMap { id = 1, categoryId = 0, controllerType = ControllerType.Keyboard, controllerId = 0 };
            void Key(string action, KeyCode key, Pole pole = Pole.Positive, AxisRange range = AxisRange.Full)
            {
                InputAction a = mapping.GetAction(action);
                int elementId = controllers.Keyboard.elementIdentifiers.FindIndex(el => el.name == keyNames[key]);
                kb.elementMaps.Add(new ActionElementMap { id = kb.elementMaps.Count, actionId = a.id, elementType = ControllerElementType.Button, elementIdentifierId = elementId, elementIdentifierName = keyNames[key], keyboardKeyCode = key, axisContribution = pole, axisRange = range, controllerMap = kb });
            }
            Key("MoveVertical", KeyCode.W, Pole.Positive, AxisRange.Positive); Key("MoveVertical", KeyCode.S, Pole.Negative, AxisRange.Negative);
            Key("MoveHorizontal", KeyCode.D, Pole.Positive, AxisRange.Positive); Key("MoveHorizontal", KeyCode.A, Pole.Negative, AxisRange.Negative);
            Key("Jump", KeyCode.Space); Key("Interact", KeyCode.E); Key("Equipment", KeyCode.Q); Key("UtilitySkill", KeyCode.LeftShift);
            Key("SpecialSkill", KeyCode.R); Key("Sprint", KeyCode.LeftControl); Key("Info", KeyCode.Tab); Key("Pause", KeyCode.Escape);
            player.controllers.maps.allMaps.Add(kb);
            var ui = new ControllerMap { id = 2, categoryId = 2, controllerType = ControllerType.Keyboard, controllerId = 0 };
            foreach (var pair in new[] { ("UISubmit", KeyCode.Return), ("UICancel", KeyCode.Escape), ("UIHorizontal", KeyCode.LeftArrow), ("UIHorizontal", KeyCode.RightArrow) })
            {
                InputAction a = mapping.GetAction(pair.Item1);
                ui.elementMaps.Add(new ActionElementMap { id = ui.elementMaps.Count, actionId = a.id, elementType = ControllerElementType.Button, elementIdentifierName = keyNames[pair.Item2], keyboardKeyCode = pair.Item2, controllerMap = ui });
            }
            player.controllers.maps.allMaps.Add(ui);
            var mouse = new ControllerMap { id = 3, categoryId = 0, controllerType = ControllerType.Mouse, controllerId = 0 };
            void Mouse(string action, int element)
            {
                InputAction a = mapping.GetAction(action);
                ControllerElementIdentifier el = controllers.Mouse.elementIdentifiers[element];
                mouse.elementMaps.Add(new ActionElementMap { id = mouse.elementMaps.Count, actionId = a.id, elementType = el.elementType, elementIdentifierId = el.id, elementIdentifierName = el.name, controllerMap = mouse });
            }
            Mouse("AimHorizontalMouse", 0); Mouse("AimVerticalMouse", 1); Mouse("PrimarySkill", 3); Mouse("SecondarySkill", 4); Mouse("Ping", 5);
            player.controllers.maps.allMaps.Add(mouse);
            isReady = true;
            return player;
        }
    }
}
