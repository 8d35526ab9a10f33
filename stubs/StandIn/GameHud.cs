// Stand-in driver part (StandIn.Game): builds the game's HUD for the local player (the containers the mod looks up), the lobby's skin pick, and prints the HUD and menu hierarchy as text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Game
    {
        public const float ScreenWidth = 1920f, ScreenHeight = 1080f;

        private static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            if (parent) rect.SetParent(parent, false);
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot;
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return rect;
        }

        private static RectTransform Stretch(string name, Transform parent) => Node(name, parent, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

        private static Image Img(Transform on, Color color, bool filled = false)
        {
            Image img = on.gameObject.AddComponent<Image>();
            img.color = color;
            if (filled) { img.type = Image.Type.Filled; img.fillMethod = Image.FillMethod.Horizontal; img.fillAmount = 1f; }
            return img;
        }

        private static HGTextMeshProUGUI Txt(string name, Transform parent, string text, float size)
        {
            RectTransform rect = Stretch(name, parent);
            var t = rect.gameObject.AddComponent<HGTextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.color = Color.white;
            return t;
        }

        private static SkillIcon SkillIconAt(Transform scaler, string name, SkillSlot slot, string key, float x)
        {
            RectTransform root = Node(name, scaler, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(72f, 72f), new Vector2(x, 24f));
            SkillIcon icon = root.gameObject.AddComponent<SkillIcon>();
            icon.targetSkillSlot = slot;
            RectTransform iconPanel = Stretch("IconPanel", root);
            icon.iconImage = Img(iconPanel, Color.white);
            icon.cooldownText = Txt("CooldownText", root, "", 28f);
            icon.stockText = Txt("StockText", root, "", 18f);
            RectTransform keyPanel = Node("SkillBackgroundPanel", root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(40f, 20f), Vector2.zero);
            Img(keyPanel, new Color(0f, 0f, 0f, 0.6f));
            Txt("SkillKeyText", keyPanel, key, 14f);
            icon.isReadyPanelObject = Stretch("IsReadyPanel", root).gameObject;
            icon.tooltipProvider = root.gameObject.AddComponent<TooltipProvider>();
            return icon;
        }

        // The game's HUD prefab, built in code: MainContainer/MainUIArea/SpringCanvas with the corner clusters, then the HUD component (HUD.Awake hooks fire).
        private static HUD BuildHud(CameraRigController rig)
        {
            // Only the containers and components made here exist; the game's own HUD prefab
            // carries many more, so looking up any other child finds nothing in this stub.
            var hudObject = new GameObject("HUDSimple(Clone)", typeof(RectTransform));
            var hudRect = (RectTransform)hudObject.transform;
            hudRect.sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
            hudObject.AddComponent<Canvas>();
            RectTransform main = Stretch("MainContainer", hudRect);
            RectTransform area = Stretch("MainUIArea", main);
            Stretch("CrosshairCanvas", area);
            RectTransform spring = Stretch("SpringCanvas", area);

            RectTransform upperRight = Node("UpperRightCluster", spring, Vector2.one, Vector2.one, Vector2.one, new Vector2(320f, 220f), Vector2.zero);
            Node("UpperLeftCluster", spring, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(320f, 120f), Vector2.zero);
            Node("TopCenterCluster", spring, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(600f, 120f), Vector2.zero);
            Node("BottomCenterCluster", spring, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(600f, 120f), Vector2.zero);

            RectTransform left = Node("BottomLeftCluster", spring, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(520f, 200f), Vector2.zero);
            RectTransform barRoots = Node("BarRoots", left, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(440f, 72f), new Vector2(24f, 24f));
            RectTransform levelCluster = Node("LevelDisplayCluster", barRoots, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 24f), Vector2.zero);
            LevelText level = Txt("LevelText", levelCluster, "Lv: 1", 20f).gameObject.AddComponent<LevelText>();
            RectTransform expRoot = Node("ExpBarRoot", levelCluster, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 6f), Vector2.zero);
            ExpBar exp = expRoot.gameObject.AddComponent<ExpBar>();
            RectTransform expFill = Stretch("ShrunkenRoot", expRoot);
            exp.fillImage = Img(expFill, new Color(0.6f, 0.4f, 1f, 1f), true);
            exp.fillRectTransform = expFill;
            RectTransform healthRoot = Node("HealthbarRoot", barRoots, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 36f), Vector2.zero);
            HealthBar health = healthRoot.gameObject.AddComponent<HealthBar>();
            Img(Stretch("BackgroundPanel", healthRoot), new Color(0.1f, 0.1f, 0.1f, 0.8f));
            health.fillImage = Img(Stretch("HealthFill", healthRoot), new Color(0.35f, 0.85f, 0.25f, 1f), true);
            health.barrierImage = Img(Stretch("BarrierFill", healthRoot), new Color(1f, 0.85f, 0.3f, 0.6f), true);
            health.barrierImage.fillAmount = 0f;
            RectTransform slash = Stretch("Slash", healthRoot);
            health.currentHealthText = Txt("CurrentHealthText", slash, "", 20f);
            health.fullHealthText = Txt("FullHealthText", slash, "", 20f);
            health.barContainer = healthRoot;
            RectTransform buffs = Node("BuffDisplayRoot", left, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(440f, 24f), new Vector2(24f, 104f));
            buffs.gameObject.AddComponent<BuffDisplay>();

            RectTransform right = Node("BottomRightCluster", spring, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(560f, 180f), Vector2.zero);
            RectTransform scaler = Stretch("Scaler", right);
            string[] keys = { "M1", "M2", "Shift", "R" };
            for (int i = 0; i < 4; i++) SkillIconAt(scaler, "Skill" + (i + 1) + "Root", (SkillSlot)i, keys[i], 24f + i * 80f);
            RectTransform equipment = Node("EquipmentSlot", scaler, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(72f, 72f), new Vector2(344f, 24f));
            EquipmentIcon eq = equipment.gameObject.AddComponent<EquipmentIcon>();
            eq.displayRoot = Stretch("DisplayRoot", equipment).gameObject;
            eq.iconImage = Stretch("IconPanel", eq.displayRoot.transform).gameObject.AddComponent<RawImage>();
            eq.cooldownText = Txt("CooldownText", eq.displayRoot.transform, "", 24f);
            eq.stockText = Txt("StockText", eq.displayRoot.transform, "", 16f);
            RectTransform eqKey = Node("SkillBackgroundPanel", equipment, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(40f, 20f), Vector2.zero);
            Txt("SkillKeyText", eqKey, "Q", 14f);
            RectTransform sprint = Node("SprintCluster", scaler, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(40f, 40f), new Vector2(424f, 24f));
            Img(sprint, new Color(1f, 1f, 1f, 0.4f));
            RectTransform sprintKey = Node("KeyBackgroundPanel", sprint, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(40f, 20f), Vector2.zero);
            Txt("KeyText", sprintKey, "Ctrl", 14f);
            RectTransform inventory = Node("InventoryCluster", scaler, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(40f, 40f), new Vector2(480f, 24f));
            Img(inventory, new Color(1f, 1f, 1f, 0.4f));
            RectTransform invKey = Node("SkillBackgroundPanel", inventory, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(40f, 20f), Vector2.zero);
            Txt("SkillKeyText", invKey, "Tab", 14f);

            RectTransform mapName = Node("MapNameCluster", area, new Vector2(0.5f, 0.75f), new Vector2(0.5f, 0.75f), new Vector2(0.5f, 0.5f), new Vector2(600f, 80f), Vector2.zero);
            Txt("MapName", mapName, StageScene ? Language.GetString(StageScene.nameToken) : "", 32f);
            Stretch("NotificationArea", main);
            RectTransform chatRoot = Node("ChatBox", area, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(560f, 200f), new Vector2(24f, 240f));
            ChatBox chat = chatRoot.gameObject.AddComponent<ChatBox>();
            chat.messagesText = Txt("MessagesText", chatRoot, "", 18f);
            RectTransform inputRect = Node("InputField", chatRoot, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 28f), Vector2.zero);
            chat.inputField = inputRect.gameObject.AddComponent<TMP_InputField>();
            chat.inputField.textComponent = Txt("Text", inputRect, "", 18f);
            inputRect.gameObject.SetActive(false);

            RectTransform runPanel = Node("ClassicRunInfoHudPanel(Clone)", upperRight, Vector2.one, Vector2.one, Vector2.one, new Vector2(300f, 160f), Vector2.zero);
            runPanel.gameObject.AddComponent<RunInfoPanel>();
            RectTransform money = Node("MoneyRoot", upperRight, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(120f, 32f), Vector2.zero);

            HUD hud = hudObject.AddComponent<HUD>();
            hud.moneyText = Txt("ValueText", money, "$0", 20f);
            hud.gameModeUiRoot = upperRight.gameObject;
            hud.gameModeUiInstance = runPanel.gameObject;
            hud.levelText = level;
            hud.expBar = exp;
            hud.healthBar = health;
            hud.localUserViewer = rig ? rig.localUserViewer : null;
            hud.cameraRigController = rig;
            hud.targetMaster = PlayerMaster;
            hud.targetBodyObject = PlayerBody ? PlayerBody.gameObject : null;
            if (rig) rig.hud = hud;
            return hud;
        }

        // The run's timer and difficulty in the upper right, as the classic run panel shows them.
        public class RunInfoPanel : MonoBehaviour
        {
            public TextMeshProUGUI timerText;
            public TextMeshProUGUI difficultyText;
            private void Awake()
            {
                timerText = Txt("TimerText", transform, "00:00", 28f);
                difficultyText = Txt("DifficultyText", transform, "", 18f);
            }
            private void Update()
            {
                Run run = Run.instance;
                if (!run) return;
                int t = Mathf.FloorToInt(run.GetRunStopwatch());
                timerText.text = (t / 60).ToString("00") + ":" + (t % 60).ToString("00");
                difficultyText.text = run.selectedDifficulty + " Lv " + Mathf.FloorToInt(run.ambientLevel);
            }
        }

        // ---- screen ----

        public static string Screen()
        {
            var roots = new List<Transform>();
            foreach (HUD hud in HUD.readOnlyInstanceList) if (hud) roots.Add(hud.transform.root);
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>()) if (c && !roots.Contains(c.transform.root)) roots.Add(c.transform.root);
            foreach (MainMenuController m in Object.FindObjectsOfType<MainMenuController>()) if (m && !roots.Contains(m.transform.root)) roots.Add(m.transform.root);
            foreach (CharacterSelectController m in Object.FindObjectsOfType<CharacterSelectController>()) if (m && !roots.Contains(m.transform.root)) roots.Add(m.transform.root);
            Canvas.ForceUpdateCanvases();
            var sb = new StringBuilder();
            foreach (Transform r in roots) Dump(r, 0, sb);
            return sb.ToString();
        }

        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            if (!t || !t.gameObject.activeSelf) return;
            if (depth > 0 && !(t is RectTransform)) return; // 3D objects under the UI (model panels) are not UI
            sb.Append(' ', depth * 2).Append(t.name);
            foreach (Component c in t.GetComponents<Component>())
            {
                switch (c)
                {
                    case TMP_Text text:
                        if (text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
                        break;
                    case Image image:
                        sb.Append(" [Image ").Append(image.enabled ? Hex(image.color) : "off");
                        if (image.type == Image.Type.Filled || image.fillAmount < 1f) sb.Append(" fill=").Append(image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
                        if (image.sprite) sb.Append(" sprite=").Append(image.sprite.name);
                        Alpha(image, sb);
                        sb.Append(']');
                        break;
                    case RawImage raw:
                        sb.Append(" [RawImage ").Append(raw.enabled ? Hex(raw.color) : "off");
                        if (raw.texture) sb.Append(" tex=").Append(raw.texture.name);
                        Alpha(raw, sb);
                        sb.Append(']');
                        break;
                    case Button _:
                        sb.Append(" [Button]");
                        break;
                }
            }
            sb.Append('\n');
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, sb);
        }

        // The alpha a graphic is drawn with after its CanvasGroups, when that is less than its own colour says.
        private static void Alpha(Graphic g, StringBuilder sb)
        {
            float inherited = g.canvasRenderer ? g.canvasRenderer.GetInheritedAlpha() : 1f;
            if (inherited < 0.999f) sb.Append(" shown=").Append(inherited.ToString("0.00", CultureInfo.InvariantCulture));
        }

        private static string Hex(Color c) => "#" + ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2") + ((Color32)c).a.ToString("X2");

        // ---- menus ----

        // The title screen: a camera and the MainMenuController (its Start hook fires on the next frame).
        public static MainMenuController ShowMainMenu()
        {
            LoadContent();
            EndRun();
            UnityEngine.SceneManagement.SceneManager.LoadScene("title");
            var camObject = new GameObject("Main Camera");
            camObject.tag = "MainCamera";
            camObject.transform.position = new Vector3(0f, 1.5f, -10f);
            camObject.AddComponent<Camera>();
            var menuObject = new GameObject("MainMenu", typeof(RectTransform));
            menuObject.AddComponent<Canvas>();
            MainMenuController menu = menuObject.AddComponent<MainMenuController>();
            RectTransform title = Stretch("TitleMenu", menuObject.transform);
            menu.titleMenuScreen = title.gameObject.AddComponent<BaseMainMenuScreen>();
            Txt("Title", title, "RISK OF RAIN 2", 64f);
            foreach (string b in new[] { "Singleplayer", "Logbook", "Settings", "Quit" })
            {
                RectTransform button = Node("GenericMenuButton (" + b + ")", title, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(300f, 48f), Vector2.zero);
                button.gameObject.AddComponent<HGButton>();
                Txt("Text", button, b, 24f);
            }
            return menu;
        }

        // A logbook page showing the body's monster entry (LogBookPage.SetEntry runs through its hook).
        public static RoR2.UI.LogBook.LogBookPage ShowLogbook(string bodyName)
        {
            LoadContent();
            List<RoR2.UI.LogBook.Entry> entries = RoR2.UI.LogBook.LogBookController.BuildMonsterEntries();
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName) ?? BodyCatalog.FindBodyPrefab(bodyName + "Body");
            RoR2.UI.LogBook.Entry entry = prefab ? entries.FirstOrDefault(e => e.extraData is BodyIndex b && BodyCatalog.GetBodyPrefab(b) == prefab) : null;
            if (entry == null) throw new System.ArgumentException("no logbook entry \"" + bodyName + "\"");
            var root = new GameObject("LogbookUI", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
            root.AddComponent<Canvas>();
            RectTransform pageRect = Stretch("LogBookPage", root.transform);
            var page = pageRect.gameObject.AddComponent<RoR2.UI.LogBook.LogBookPage>();
            RectTransform box = Node("ModelBox", pageRect, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(800f, 800f), Vector2.zero);
            RectTransform holder = Stretch("ModelPanelHolder", box);
            RectTransform panelRect = Stretch("ModelPanel", holder);
            page.modelPanel = panelRect.gameObject.AddComponent<ModelPanel>();
            page.modelPanel.gameObject.AddComponent<RawImage>();
            page.nameText = Txt("NameText", pageRect, "", 40f);
            page.SetEntry(Profile, entry);
            return page;
        }

        // Logs the profile out and in again (UserProfile.OnLogin runs through its hook).
        public static void Relogin()
        {
            LoadContent();
            Profile.OnLogout();
            Profile.OnLogin();
        }

        // The character select screen with the survivor shown, its skill strips and the loadout panel.
        public static CharacterSelectController ShowCharacterSelect(string survivorName)
        {
            EnsureNetworkUser();
            var root = new GameObject("CharacterSelectUI", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(ScreenWidth, ScreenHeight);
            root.AddComponent<Canvas>();
            root.AddComponent<MPEventSystemLocator>();
            RectTransform info = Node("SurvivorInfoPanel", root.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(600f, 0f), Vector2.zero);
            RectTransform strips = Node("SkillStripContainer", info, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            VerticalLayoutGroup layout = strips.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            RectTransform loadout = Node("LoadoutPanel", root.transform, Vector2.zero, new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(600f, 0f), Vector2.zero);
            root.SetActive(false);
            CharacterSelectController controller = root.AddComponent<CharacterSelectController>();
            controller.skillStripContainer = strips;
            controller.loadoutPanelContainer = loadout;
            controller.survivorName = Txt("SurvivorName", info, "", 36f);
            LoadoutPanelController panel = loadout.gameObject.AddComponent<LoadoutPanelController>();
            // The lobby's rule book: one row per expansion's "enabled" choice, with its icon and name.
            RectTransform rules = Node("RuleBookPanel", root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(400f, 0f), Vector2.zero);
            rules.gameObject.AddComponent<VerticalLayoutGroup>();
            foreach (RoR2.ExpansionManagement.ExpansionDef expansion in RoR2.ExpansionManagement.ExpansionCatalog.expansionDefs)
            {
                if (expansion.enabledChoice == null) continue;
                RectTransform row = Node("RuleChoice (" + expansion.enabledChoice.globalName + ")", rules, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f), new Vector2(400f, 48f), Vector2.zero);
                Img(row, Color.white).sprite = expansion.iconSprite;
                Txt("Name", row, Language.GetString(expansion.nameToken), 20f);
            }
            root.SetActive(true);
            SurvivorDef def = FindSurvivor(survivorName);
            controller.SelectSurvivor(def);
            // The lobby's 3D stand: one mannequin slot showing the survivor's display prefab.
            var diorama = new GameObject("SurvivorMannequinDiorama");
            var slotObject = new GameObject("MannequinSlot0");
            slotObject.transform.SetParent(diorama.transform, false);
            var slot = slotObject.AddComponent<RoR2.SurvivorMannequins.SurvivorMannequinSlotController>();
            diorama.AddComponent<RoR2.SurvivorMannequins.SurvivorMannequinDioramaController>().slots = new[] { slot };
            slot.networkUser = LocalNetworkUser;
            slot.SetSurvivor(def);
            panel.SetDisplayData(def && def.bodyPrefab ? BodyCatalog.FindBodyIndex(def.bodyPrefab) : BodyIndex.None);
            return controller;
        }

        // The local user's skin for the survivor shown at the character select, put in the profile's loadout as a click on the
        // Skin row puts it; a number past the row is kept as a saved profile would keep it.
        public static void PickSkin(uint skin)
        {
            BodyIndex body = EnsureNetworkUser().bodyIndexPreference;
            if (body == BodyIndex.None) throw new System.ArgumentException("skin needs a survivor: select <survivor>");
            Profile.loadout.bodyLoadoutManager.SetSkinIndex(body, skin);
        }
    }
}
