// Stand-in for Risk of Rain 2's menus: character select (skill strips), loadout panel (skill and skin rows), logbook pages, main menu, survivor mannequins and the HUD overlay namespace.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
        public RectTransform skillStripContainer;
        public RectTransform loadoutPanelContainer;
        public TextMeshProUGUI survivorName;
        public TextMeshProUGUI survivorDescription;
        public SurvivorDef currentSurvivorDef { get; private set; }
        public readonly List<RectTransform> skillStrips = new List<RectTransform>();
        public LocalUser localUser => LocalUserManager.GetFirstLocalUser();

        public void Awake() => On.RoR2.UI.CharacterSelectController.RunAwake(s => s.AwakeOwn(), this);
        private void AwakeOwn() { }

        // Shows a survivor: its name and description, and one strip per skill family slot.
        public void SelectSurvivor(SurvivorDef def)
        {
            currentSurvivorDef = def;
            NetworkUser user = localUser?.currentNetworkUser;
            if (user) user.SetSurvivorPreferenceClient(def);
            if (survivorName) survivorName.text = def ? Language.GetString(def.displayNameToken) : "";
            if (survivorDescription) survivorDescription.text = def ? Language.GetString(def.descriptionToken) : "";
            RebuildStrips();
        }

        public void RebuildStrips()
        {
            foreach (RectTransform s in skillStrips) if (s) Destroy(s.gameObject);
            skillStrips.Clear();
            if (!skillStripContainer || !currentSurvivorDef || !currentSurvivorDef.bodyPrefab) return;
            foreach (GenericSkill skill in currentSurvivorDef.bodyPrefab.GetComponents<GenericSkill>())
            {
                // Each strip shows the family's first variant, not the variant chosen in the
                // user's loadout, which is what the game's character select shows.
                SkillDef def = skill.skillFamily != null && skill.skillFamily.variants != null && skill.skillFamily.variants.Length > 0
                    ? skill.skillFamily.variants[0].skillDef : skill.skillDef;
                if (!def) continue;
                skillStrips.Add(BuildStrip(def.skillNameToken, def.skillDescriptionToken, def.icon));
            }
        }

        private RectTransform BuildStrip(string nameToken, string descriptionToken, Sprite icon)
        {
            RectTransform strip = UiBuild.Rect("SkillStrip", skillStripContainer, new Vector2(0f, 96f));
            RectTransform inner = UiBuild.Rect("Inner", strip, Vector2.zero, true);
            Image iconImage = UiBuild.Rect("Icon", inner, new Vector2(80f, 80f)).gameObject.AddComponent<Image>();
            iconImage.sprite = icon;
            RectTransform panel = UiBuild.Rect("SkillDescriptionPanel", inner, Vector2.zero, true);
            UiBuild.Text("SkillName", panel, Language.GetString(nameToken), 24f);
            UiBuild.Text("SkillDescription", panel, Language.GetString(descriptionToken), 18f);
            return strip;
        }
    }

    public class LoadoutPanelController : MonoBehaviour
    {
        public readonly List<RectTransform> rows = new List<RectTransform>();
        public BodyIndex displayedBodyIndex = BodyIndex.None;

        public void SetDisplayData(BodyIndex body) { displayedBodyIndex = body; Rebuild(); }

        public void Rebuild() => On.RoR2.UI.LoadoutPanelController.RunRebuild(s => s.RebuildOwn(), this);

        // One row per skill slot, one HGButton per variant, laid out horizontally; then the Skin row, one button per skin of
        // the body (its icon and name), a click putting that skin in the local user's loadout.
        private void RebuildOwn()
        {
            foreach (RectTransform r in rows) if (r) DestroyImmediate(r.gameObject);
            rows.Clear();
            GameObject prefab = BodyCatalog.GetBodyPrefab(displayedBodyIndex);
            if (!prefab) return;
            foreach (GenericSkill skill in prefab.GetComponents<GenericSkill>())
            {
                if (skill.skillFamily == null || skill.skillFamily.variants == null) continue;
                RectTransform buttons = Row(skill.skillName ?? skill.skillFamily.name);
                // Variant buttons get no click handler here, so picking a skill changes nothing.
                // In the game these buttons set the loadout's skill variant.
                foreach (SkillFamily.Variant v in skill.skillFamily.variants) Button(buttons, v.skillDef ? v.skillDef.icon : null);
            }
            ModelSkinController skins = prefab.GetComponentInChildren<ModelSkinController>(true);
            if (!skins || skins.skins.Length == 0) return;
            RectTransform skinButtons = Row("Skin");
            for (int i = 0; i < skins.skins.Length; i++)
            {
                uint skin = (uint)i;
                RectTransform b = Button(skinButtons, skins.skins[i].icon);
                UiBuild.Text("Name", b, Language.GetString(skins.skins[i].nameToken), 14f);
                b.GetComponent<HGButton>().onClick.AddListener(() =>
                    LocalUserManager.GetFirstLocalUser().userProfile.loadout.bodyLoadoutManager.SetSkinIndex(displayedBodyIndex, skin));
            }
        }

        private RectTransform Row(string label)
        {
            RectTransform row = UiBuild.Rect("Row", transform, new Vector2(0f, 64f));
            UiBuild.Text("SlotLabel", row, label, 18f);
            RectTransform buttons = UiBuild.Rect("ButtonContainer", row, new Vector2(0f, 64f));
            buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            rows.Add(row);
            return buttons;
        }

        private static RectTransform Button(RectTransform row, Sprite icon)
        {
            RectTransform b = UiBuild.Rect("LoadoutButton", row, new Vector2(64f, 64f));
            b.gameObject.AddComponent<Image>().sprite = icon;
            b.gameObject.AddComponent<HGButton>();
            LayoutElement size = b.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = size.minHeight = size.preferredHeight = 64f;
            return b;
        }
    }

    // Small helpers for the stand-in's own menu hierarchies.
    internal static class UiBuild
    {
        public static RectTransform Rect(string name, Transform parent, Vector2 size, bool stretch = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            if (parent) rect.SetParent(parent, false);
            if (stretch) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero; }
            else rect.sizeDelta = size;
            return rect;
        }

        public static HGTextMeshProUGUI Text(string name, Transform parent, string text, float size)
        {
            RectTransform rect = Rect(name, parent, Vector2.zero, true);
            var t = rect.gameObject.AddComponent<HGTextMeshProUGUI>();
            t.text = text;
            t.fontSize = size;
            t.color = Color.white;
            return t;
        }
    }
}

namespace RoR2.UI.LogBook
{
    public class Entry
    {
        public string nameToken;
        public string categoryTypeName;
        public Color color = Color.white;
        public object extraData;
        public GameObject modelPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceGameObject modelPrefabAddress;
        public string GetDisplayName(UserProfile profile) => Language.GetString(nameToken);
    }

    public class LogBookPage : MonoBehaviour
    {
        public ModelPanel modelPanel;
        public TextMeshProUGUI nameText;
        public TextMeshProUGUI bodyText;
        public Entry currentEntry;

        public void SetEntry(UserProfile userProfile, Entry entry) => On.RoR2.UI.LogBook.LogBookPage.RunSetEntry((s, p, e) => s.SetEntryOwn(p, e), this, userProfile, entry);

        private void SetEntryOwn(UserProfile userProfile, Entry entry)
        {
            currentEntry = entry;
            if (nameText) nameText.text = entry != null ? entry.GetDisplayName(userProfile) : "";
            if (modelPanel) modelPanel.modelPrefab = entry?.modelPrefab;
        }
    }

    public class LogBookController : MonoBehaviour
    {
        // Body entries: one per body with a logbook unlockable in its DeathRewards, like the game's monster tab.
        public static List<Entry> BuildMonsterEntries()
        {
            var list = new List<Entry>();
            foreach (GameObject prefab in BodyCatalog.allBodyPrefabs)
            {
                DeathRewards rewards = prefab ? prefab.GetComponent<DeathRewards>() : null;
                if (!rewards || !rewards.logUnlockableDef) continue;
                CharacterBody body = prefab.GetComponent<CharacterBody>();
                list.Add(new Entry
                {
                    nameToken = body ? body.baseNameToken : prefab.name,
                    categoryTypeName = "Monsters",
                    extraData = body ? (object)body.bodyIndex : null,
                    modelPrefab = prefab.GetComponent<ModelLocator>() && prefab.GetComponent<ModelLocator>().modelTransform
                        ? prefab.GetComponent<ModelLocator>().modelTransform.gameObject : prefab,
                });
            }
            return list;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour
    {
    }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance { get; private set; }
        public BaseMainMenuScreen titleMenuScreen;
        public BaseMainMenuScreen currentMenuScreen;

        private void Awake() { instance = this; }
        public void Start() => On.RoR2.UI.MainMenu.MainMenuController.RunStart(s => s.StartOwn(), this);
        private void StartOwn() { currentMenuScreen = titleMenuScreen; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public SurvivorDef currentSurvivorDef;
        public Transform mannequinInstanceTransform;

        public void SetSurvivor(SurvivorDef def)
        {
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            currentSurvivorDef = def;
            if (def && def.displayPrefab)
            {
                GameObject display = Instantiate(def.displayPrefab, transform.position, transform.rotation);
                display.transform.SetParent(transform, true);
                mannequinInstanceTransform = display.transform;
                Dress();
            }
        }

        private uint dressedSkin;

        // The lobby dresses the mannequin in the skin of its user's loadout, and again whenever the user picks another.
        private uint ChosenSkin() => networkUser && networkUser.localUser != null && currentSurvivorDef
            ? networkUser.localUser.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(currentSurvivorDef.bodyPrefab)) : 0u;

        private void Dress()
        {
            dressedSkin = ChosenSkin();
            ModelSkinController skins = mannequinInstanceTransform ? mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>() : null;
            if (skins) StartCoroutine(skins.ApplySkinAsync((int)dressedSkin, RoR2.ContentManagement.AsyncReferenceHandleUnloadType.AtWill));
        }

        private void Update()
        {
            if (ChosenSkin() != dressedSkin) Dress();
        }
    }

    public class SurvivorMannequinDioramaController : MonoBehaviour
    {
        public SurvivorMannequinSlotController[] slots = new SurvivorMannequinSlotController[0];
    }
}

namespace RoR2.HudOverlay
{
    public class OverlayCreationParams { }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid) { AssetGUID = guid; }
        public string AssetGUID { get; }
        /// <summary>
        /// Any non-empty string counts as valid here, whereas Addressables also requires the key
        /// text to parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }

    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
