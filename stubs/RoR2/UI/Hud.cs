// Stand-in for Risk of Rain 2's HUD (RoR2.UI.HUD and its elements: skill icons, equipment icons, health bar, level, experience, buffs, run panel) showing the target body's real values.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new ReadOnlyCollection<HUD>(instancesList);
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        public GameObject mainUIPanel;
        public GameObject gameModeUiRoot;
        public GameObject gameModeUiInstance;
        public Canvas canvas;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public EquipmentIcon[] equipmentIcons = new EquipmentIcon[0];
        public GameObject sprintIcon;
        public HealthBar healthBar;
        public LevelText levelText;
        public ExpBar expBar;
        public BuffDisplay buffDisplay;
        public TextMeshProUGUI moneyText;
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;

        private GameObject _targetBodyObject;
        private CharacterMaster _targetMaster;

        public GameObject targetBodyObject
        {
            get => _targetBodyObject;
            set { if (_targetBodyObject == value) return; _targetBodyObject = value; onHudTargetChangedGlobal?.Invoke(this); }
        }
        public CharacterMaster targetMaster
        {
            get => _targetMaster;
            set { if (_targetMaster == value) return; _targetMaster = value; onHudTargetChangedGlobal?.Invoke(this); }
        }

        public void Awake() => On.RoR2.UI.HUD.RunAwake(s => s.AwakeOwn(), this);

        // Wires the HUD's parts from its hierarchy, as the prefab's serialized fields would.
        private void AwakeOwn()
        {
            Transform t = transform;
            if (!mainContainer) { Transform c = t.Find("MainContainer"); if (c) mainContainer = c.gameObject; }
            if (!mainUIPanel && mainContainer) { Transform p = mainContainer.transform.Find("MainUIArea"); if (p) mainUIPanel = p.gameObject; }
            if (!canvas) canvas = GetComponent<Canvas>();
            if (mainContainer)
            {
                if (skillIcons == null || skillIcons.Length == 0) skillIcons = mainContainer.GetComponentsInChildren<SkillIcon>(true);
                if (equipmentIcons == null || equipmentIcons.Length == 0) equipmentIcons = mainContainer.GetComponentsInChildren<EquipmentIcon>(true);
                if (!healthBar) healthBar = mainContainer.GetComponentInChildren<HealthBar>(true);
                if (!levelText) levelText = mainContainer.GetComponentInChildren<LevelText>(true);
                if (!expBar) expBar = mainContainer.GetComponentInChildren<ExpBar>(true);
                if (!buffDisplay) buffDisplay = mainContainer.GetComponentInChildren<BuffDisplay>(true);
                if (!sprintIcon) { Transform s = FindDeep(mainContainer.transform, "SprintCluster"); if (s) sprintIcon = s.gameObject; }
                if (!gameModeUiRoot) { Transform g = FindDeep(mainContainer.transform, "UpperRightCluster"); if (g) gameModeUiRoot = g.gameObject; }
            }
        }

        private static Transform FindDeep(Transform root, string name)
        {
            if (!root) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++) { Transform f = FindDeep(root.GetChild(i), name); if (f) return f; }
            return null;
        }

        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        public void Update()
        {
            if (localUserViewer != null)
            {
                CharacterMaster m = localUserViewer.cachedMaster;
                if (m != targetMaster) targetMaster = m;
            }
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            if (!body && targetBodyObject) body = targetBodyObject.GetComponent<CharacterBody>();
            targetBodyObject = body ? body.gameObject : (targetMaster ? null : targetBodyObject);

            SkillLocator locator = body ? body.skillLocator : null;
            for (int i = 0; i < skillIcons.Length; i++)
            {
                SkillIcon icon = skillIcons[i];
                if (!icon) continue;
                icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
            }
            foreach (EquipmentIcon e in equipmentIcons) if (e) e.targetInventory = targetMaster ? targetMaster.inventory : null;
            if (healthBar) healthBar.source = body ? body.healthComponent : null;
            if (levelText) levelText.source = body;
            if (expBar) expBar.source = targetMaster;
            if (buffDisplay) buffDisplay.source = body;
            if (moneyText) moneyText.text = "$" + (targetMaster ? targetMaster.money : 0u);
            if (sprintIcon && body) { Image img = sprintIcon.GetComponent<Image>(); if (img) img.color = body.isSprinting ? new Color(1f, 0.8f, 0.2f, 1f) : new Color(1f, 1f, 1f, 0.4f); }
        }
    }

    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public Image iconImage;
        public TextMeshProUGUI cooldownText;
        public TextMeshProUGUI stockText;
        public GameObject isReadyPanelObject;
        public TooltipProvider tooltipProvider;
        public bool wasReady;

        private void Update()
        {
            if (!targetSkill)
            {
                if (iconImage) iconImage.enabled = false;
                if (cooldownText) cooldownText.text = "";
                if (stockText) stockText.text = "";
                return;
            }
            if (iconImage) { iconImage.enabled = true; iconImage.sprite = targetSkill.icon; iconImage.color = targetSkill.stock > 0 ? Color.white : Color.gray; }
            float remaining = targetSkill.cooldownRemaining;
            bool ready = targetSkill.stock > 0;
            if (cooldownText) cooldownText.text = !ready && remaining > 0f ? Mathf.CeilToInt(remaining).ToString() : "";
            if (stockText) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
            if (isReadyPanelObject) isReadyPanelObject.SetActive(ready);
            if (tooltipProvider && targetSkill.skillDef) { tooltipProvider.titleToken = targetSkill.skillDef.skillNameToken; tooltipProvider.bodyToken = targetSkill.skillDef.skillDescriptionToken; }
            wasReady = ready;
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public Inventory targetInventory;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public GameObject displayRoot;
        public RawImage iconImage;
        public TextMeshProUGUI cooldownText;
        public TextMeshProUGUI stockText;
        public bool hasEquipment => targetInventory && targetInventory.currentEquipmentIndex != EquipmentIndex.None;

        private void Update()
        {
            bool has = hasEquipment;
            if (displayRoot) displayRoot.SetActive(has);
            if (has && iconImage)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef(targetInventory.currentEquipmentIndex);
                iconImage.texture = def && def.pickupIconSprite ? def.pickupIconSprite.texture : null;
            }
        }
    }

    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public Image fillImage;
        public Image barrierImage;
        public TextMeshProUGUI currentHealthText;
        public TextMeshProUGUI fullHealthText;
        public RectTransform barContainer;

        private void Update()
        {
            if (!source) return;
            float full = Mathf.Max(1f, source.fullCombinedHealth);
            if (fillImage) fillImage.fillAmount = Mathf.Clamp01((source.health + source.shield) / full);
            if (barrierImage) barrierImage.fillAmount = Mathf.Clamp01(source.barrier / full);
            if (currentHealthText) currentHealthText.text = Mathf.CeilToInt(source.health + source.shield).ToString();
            if (fullHealthText) fullHealthText.text = Mathf.CeilToInt(source.fullHealth + source.fullShield).ToString();
        }
    }

    public class LevelText : MonoBehaviour
    {
        public CharacterBody source;
        public TextMeshProUGUI targetText;
        private void Update()
        {
            if (!targetText) targetText = GetComponent<TextMeshProUGUI>();
            if (source && targetText) targetText.text = "Lv: " + Mathf.FloorToInt(source.level);
        }
    }

    public class ExpBar : MonoBehaviour
    {
        public CharacterMaster source;
        public RectTransform fillRectTransform;
        public Image fillImage;
        public float fraction;
        private void Update()
        {
            TeamManager teams = TeamManager.instance;
            if (!source || !teams) return;
            TeamIndex team = source.teamIndex;
            ulong have = teams.GetTeamExperience(team), from = teams.GetTeamCurrentLevelExperience(team), to = teams.GetTeamNextLevelExperience(team);
            fraction = to > from ? Mathf.Clamp01((float)(have - Math.Min(have, from)) / (to - from)) : 0f;
            if (fillImage) fillImage.fillAmount = fraction;
        }
    }

    public class BuffIcon : MonoBehaviour
    {
        public BuffDef buffDef;
        public int buffCount;
        public Image iconImage;
        public TextMeshProUGUI stackCount;
        public RectTransform rectTransform => transform as RectTransform;

        public void UpdateIcon()
        {
            if (!iconImage) iconImage = GetComponent<Image>();
            if (buffDef && iconImage) { iconImage.sprite = buffDef.iconSprite; iconImage.color = buffDef.buffColor; }
            if (stackCount) { stackCount.enabled = buffDef && buffDef.canStack && buffCount > 1; stackCount.text = buffCount > 1 ? "x" + buffCount : ""; }
        }
    }

    public class BuffDisplay : MonoBehaviour
    {
        public CharacterBody source;
        public float iconWidth = 24f;
        public readonly List<BuffIcon> buffIcons = new List<BuffIcon>();

        private void Update()
        {
            var shown = new List<KeyValuePair<BuffDef, int>>();
            if (source)
                for (int i = 0; i < BuffCatalog.buffCount; i++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef((BuffIndex)i);
                    if (!def || def.isHidden) continue;
                    int count = source.GetBuffCount(def.buffIndex);
                    if (count > 0) shown.Add(new KeyValuePair<BuffDef, int>(def, count));
                }
            while (buffIcons.Count < shown.Count)
            {
                var go = new GameObject("BuffIcon", typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(transform, false);
                rect.sizeDelta = new Vector2(iconWidth, iconWidth);
                BuffIcon icon = go.AddComponent<BuffIcon>();
                icon.iconImage = go.AddComponent<Image>();
                var countObject = new GameObject("StackCount", typeof(RectTransform));
                countObject.transform.SetParent(go.transform, false);
                icon.stackCount = countObject.AddComponent<HGTextMeshProUGUI>();
                buffIcons.Add(icon);
            }
            for (int i = 0; i < buffIcons.Count; i++)
            {
                BuffIcon icon = buffIcons[i];
                bool on = i < shown.Count;
                if (icon.gameObject.activeSelf != on) icon.gameObject.SetActive(on);
                if (!on) continue;
                ((RectTransform)icon.transform).anchoredPosition = new Vector2(i * iconWidth, 0f);
                icon.buffDef = shown[i].Key;
                icon.buffCount = shown[i].Value;
                icon.UpdateIcon();
                icon.name = "BuffIcon " + icon.buffDef.name;
            }
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public Color bodyColor = Color.white;
        public string overrideTitleText;
        public string overrideBodyText;
        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont { get; set; }
    }

    public class MPButton : Button
    {
    }

    public class HGButton : MPButton
    {
    }

    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        public enum InputSource { Keyboard = 0, MouseAndKeyboard = 0, Gamepad = 1 }
        public static readonly List<MPEventSystem> instancesList = new List<MPEventSystem>();
        public static ReadOnlyCollection<MPEventSystem> readOnlyInstancesList => instancesList.AsReadOnly();
        public int cursorOpenerCount;
        public int cursorOpenerForGamepadCount;
        public Rewired.Player player;
        public LocalUser localUser;
        public InputSource currentInputSource = InputSource.MouseAndKeyboard;
        public bool isCursorVisible => cursorOpenerCount > 0;
        protected override void OnEnable() { base.OnEnable(); if (!instancesList.Contains(this)) instancesList.Add(this); }
        protected override void OnDisable() { instancesList.Remove(this); base.OnDisable(); }
        // The last device pressed is the input source: a pad button going down makes it Gamepad, a key or mouse button MouseAndKeyboard.
        private int padButtonsDown;
        private void Update()
        {
            int down = player == null ? 0 : player.controllers.Joysticks.Sum(j => j.buttonsDown.Count);
            if (down > padButtonsDown) currentInputSource = InputSource.Gamepad;
            else if (Input.anyKeyDown) currentInputSource = InputSource.MouseAndKeyboard;
            padButtonsDown = down;
        }
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem
        {
            get
            {
                MPEventSystem own = GetComponentInParent<MPEventSystem>();
                if (own) return own;
                return MPEventSystem.instancesList.Count > 0 ? MPEventSystem.instancesList[0] : null;
            }
        }
    }

    /// <summary>
    /// This stub only holds the action and axis fields, never fills in a label and never raises
    /// onBindingsChanged. In the game, the component shows the key or button glyph bound to that
    /// action and updates it when the bindings change.
    /// </summary>
    public class InputBindingDisplayController : MonoBehaviour
    {
        public static event Action onBindingsChanged;
        public string actionName;
        public Rewired.AxisRange axisRange;
    }

    public class ChatBox : MonoBehaviour
    {
        public TMP_InputField inputField;
        public TextMeshProUGUI messagesText;
        private void Update()
        {
            if (messagesText)
            {
                int from = Math.Max(0, Chat.readOnlyLog.Count - 6);
                var lines = new List<string>();
                for (int i = from; i < Chat.readOnlyLog.Count; i++) lines.Add(Chat.readOnlyLog[i]);
                messagesText.text = string.Join("\n", lines);
            }
        }
    }

    public class ConsoleWindow : MonoBehaviour
    {
        public static ConsoleWindow instance { get; private set; }
        public TMP_InputField inputField;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
        public void Submit()
        {
            if (!inputField || string.IsNullOrEmpty(inputField.text)) return;
            Console.instance?.SubmitCmd(LocalUserManager.GetFirstLocalUser()?.currentNetworkUser, inputField.text, true);
            inputField.text = "";
        }
    }

    public class ModelPanel : MonoBehaviour
    {
        private GameObject _modelPrefab;
        private GameObject modelInstance;
        private Vector3 pivotPoint;
        private float minDistance = 0.5f;
        private float maxDistance = 10f;
        private float zoom = 0.5f;
        private CameraRigController cameraRigController;
        private ModelCamera modelCamera;
        public RenderTexture renderTexture;
        public float fov = 60f;
        public Color camBackgroundColor = Color.clear;

        // Shows a copy of the prefab in front of its own camera, framed by the model's ModelPanelParameters when it has them.
        public GameObject modelPrefab
        {
            get => _modelPrefab;
            set
            {
                if (_modelPrefab == value) return;
                if (modelInstance) Destroy(modelInstance);
                _modelPrefab = value;
                if (!value) return;
                modelInstance = Instantiate(value, transform.position, Quaternion.identity);
                modelInstance.transform.SetParent(transform, true);
                pivotPoint = modelInstance.transform.position;
                ModelPanelParameters parameters = modelInstance.GetComponent<ModelPanelParameters>();
                if (parameters)
                {
                    if (parameters.focusPointTransform) pivotPoint = parameters.focusPointTransform.position;
                    minDistance = parameters.minDistance;
                    maxDistance = parameters.maxDistance;
                    modelInstance.transform.rotation = parameters.modelRotation;
                    parameters.triggerOnLogbook?.Invoke();
                }
                if (!modelCamera)
                {
                    var camObject = new GameObject("ModelCamera");
                    camObject.transform.SetParent(transform, false);
                    modelCamera = camObject.AddComponent<ModelCamera>();
                    // The camera made here gets no target texture in this stub, so it draws
                    // straight to the screen and the renderTexture field stays unset. The game's
                    // ModelPanel renders the model into a RenderTexture it builds and shows
                    // through the panel's RawImage.
                    modelCamera.attachedCamera = camObject.AddComponent<Camera>();
                    modelCamera.attachedCamera.fieldOfView = fov;
                    modelCamera.attachedCamera.backgroundColor = camBackgroundColor;
                }
                Vector3 at = parameters && parameters.cameraPositionTransform ? parameters.cameraPositionTransform.position
                    : pivotPoint - Vector3.forward * Mathf.LerpUnclamped(minDistance, maxDistance, zoom);
                modelCamera.transform.position = at;
                modelCamera.transform.rotation = Quaternion.LookRotation(pivotPoint - at, Vector3.up);
            }
        }
    }
}
