// Stand-in for Risk of Rain 2's model parts: ModelLocator, CharacterModel (renderer infos, overlays, item displays), ChildLocator, ModelSkinController, SkinDef/SkinDefParams, ItemDisplayRuleSet.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform { get; set; }
        public Transform modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs) if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
    }

    /// <summary>
    /// Only ParentedPrefab exists in this stub; the game's enum also has LimbMask, a rule that
    /// hides parts of a limb instead of attaching a prefab.
    /// </summary>
    public enum ItemDisplayRuleType { ParentedPrefab }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
        public static readonly DisplayRuleGroup empty = new DisplayRuleGroup { rules = null };
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
        public DisplayRuleGroup[] runtimeItemRuleGroups = Array.Empty<DisplayRuleGroup>();
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = Array.Empty<DisplayRuleGroup>();

        public DisplayRuleGroup GetItemDisplayRuleGroup(ItemIndex itemIndex)
            => runtimeItemRuleGroups != null && (int)itemIndex >= 0 && (int)itemIndex < runtimeItemRuleGroups.Length ? runtimeItemRuleGroups[(int)itemIndex] : DisplayRuleGroup.empty;

        public DisplayRuleGroup GetEquipmentDisplayRuleGroup(EquipmentIndex equipmentIndex)
            => runtimeEquipmentRuleGroups != null && (int)equipmentIndex >= 0 && (int)equipmentIndex < runtimeEquipmentRuleGroups.Length ? runtimeEquipmentRuleGroups[(int)equipmentIndex] : DisplayRuleGroup.empty;

        public void GenerateRuntimeValues()
        {
            runtimeItemRuleGroups = new DisplayRuleGroup[ItemCatalog.itemCount];
            runtimeEquipmentRuleGroups = new DisplayRuleGroup[EquipmentCatalog.equipmentCount];
            foreach (KeyAssetRuleGroup group in keyAssetRuleGroups ?? Array.Empty<KeyAssetRuleGroup>())
            {
                if (group.keyAsset is ItemDef item && (int)item.itemIndex >= 0 && (int)item.itemIndex < runtimeItemRuleGroups.Length)
                    runtimeItemRuleGroups[(int)item.itemIndex] = group.displayRuleGroup;
                else if (group.keyAsset is EquipmentDef equipment && (int)equipment.equipmentIndex >= 0 && (int)equipment.equipmentIndex < runtimeEquipmentRuleGroups.Length)
                    runtimeEquipmentRuleGroups[(int)equipment.equipmentIndex] = group.displayRuleGroup;
            }
        }
    }

    public class TemporaryOverlayInstance
    {
        public Material materialInstance;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        /// <summary>
        /// Empty in this stub; the game's LightInfo holds a light and its default colour, so skins
        /// here carry no light data.
        /// </summary>
        [Serializable]
        public struct LightInfo { }

        public class ParentedPrefabDisplay
        {
            public ItemIndex itemIndex = ItemIndex.None;
            public EquipmentIndex equipmentIndex = EquipmentIndex.None;
            public GameObject instance;
            public ItemDisplayRule itemDisplayRule;
        }

        public const int maxOverlays = 6;
        public static readonly Material elitePoisonOverlayMaterial = MakeMaterial("matElitePoisonOverlay");
        public static readonly Material eliteHauntedOverlayMaterial = MakeMaterial("matEliteHauntedOverlay");
        public static readonly Material eliteVoidOverlayMaterial = MakeMaterial("matEliteVoidOverlay");
        public static readonly Material lunarGolemShieldMaterial = MakeMaterial("matLunarGolemShield");
        public static readonly Material eliteCollectiveMaterial = MakeMaterial("matEliteCollectiveOverlay");
        public static readonly Material eliteAurelioniteAffixOverlay = MakeMaterial("matEliteAurelioniteAffixOverlay");
        public static readonly Material immuneMaterial = MakeMaterial("matImmune");
        public static readonly Material energyShieldMaterial = MakeMaterial("matEnergyShield");

        private static Material MakeMaterial(string name)
        {
            Material material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
            material.name = name;
            return material;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public Material[] currentOverlays = new Material[maxOverlays];
        public int activeOverlayCount;
        public List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public bool materialsDirty = true;
        public bool forceUpdate;
        public int invisibilityCount;
        public EquipmentIndex currentEquipmentDisplayIndex = EquipmentIndex.None;
        public readonly List<ParentedPrefabDisplay> parentedPrefabDisplays = new List<ParentedPrefabDisplay>();
        private float fade = 1f;
        private readonly HashSet<ItemIndex> enabledItems = new HashSet<ItemIndex>();
        private Inventory trackedInventory;
        private bool inventoryChanged;

        public HashSet<ItemIndex> enabledItemDisplays => enabledItems;

        protected virtual void Awake()
        {
            if (currentOverlays == null || currentOverlays.Length < maxOverlays) currentOverlays = new Material[maxOverlays];
        }

        protected virtual void Start()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            if (!body)
            {
                ModelLocator[] locators = FindObjectsOfType<ModelLocator>();
                foreach (ModelLocator locator in locators)
                    if (locator.modelTransform == transform) { body = locator.GetComponent<CharacterBody>(); break; }
            }
            if (body) body.onInventoryChanged += () => inventoryChanged = true;
            UpdateMaterials();
        }

        protected virtual void LateUpdate()
        {
            if (!body) return;
            // Only the Cloak buff and invisibilityCount decide visibility here, so Revealed is
            // never chosen; in the game the level comes from the body and the observer's team. The
            // fade below is likewise only 0 or 1.
            VisibilityLevel wanted = body.HasBuff(RoR2Content.Buffs.Cloak) ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
            if (invisibilityCount > 0) wanted = VisibilityLevel.Invisible;
            if (wanted != visibility) { visibility = wanted; materialsDirty = true; }
            fade = visibility == VisibilityLevel.Invisible ? 0f : 1f;
            if (body.inventory != trackedInventory || inventoryChanged)
            {
                trackedInventory = body.inventory;
                inventoryChanged = false;
                if (trackedInventory) UpdateItemDisplay(trackedInventory);
            }
            UpdateOverlays();
            if (materialsDirty || forceUpdate) UpdateMaterials();
        }

        /// <summary>
        /// Only toggles each renderer and restores its default material: the overlays gathered by
        /// UpdateOverlaysOwn, the cloak look and the fade are never put on any renderer here,
        /// unlike the game's CharacterModel, which adds the active overlays to the renderers'
        /// materials.
        /// </summary>
        private void UpdateMaterials()
        {
            materialsDirty = false;
            forceUpdate = false;
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                info.renderer.enabled = visibility != VisibilityLevel.Invisible;
                if (info.defaultMaterial && info.renderer.sharedMaterial != info.defaultMaterial)
                    info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }

        public void UpdateOverlays() => On.RoR2.CharacterModel.RunUpdateOverlays(s => s.UpdateOverlaysOwn(), this);

        private void UpdateOverlaysOwn()
        {
            if (currentOverlays == null || currentOverlays.Length < maxOverlays) currentOverlays = new Material[maxOverlays];
            for (int i = 0; i < currentOverlays.Length; i++) currentOverlays[i] = null;
            activeOverlayCount = 0;
            if (!body) return;
            void Add(Material material) { if (activeOverlayCount < currentOverlays.Length) currentOverlays[activeOverlayCount++] = material; }
            if (body.HasBuff(RoR2Content.Buffs.AffixPoison)) Add(elitePoisonOverlayMaterial);
            if (body.HasBuff(RoR2Content.Buffs.AffixHaunted)) Add(eliteHauntedOverlayMaterial);
            if (body.HasBuff(DLC1Content.Buffs.EliteVoid)) Add(eliteVoidOverlayMaterial);
            if (body.HasBuff(DLC2Content.Buffs.EliteBead)) Add(lunarGolemShieldMaterial);
            if (body.HasBuff(DLC3Content.Buffs.EliteCollective)) Add(eliteCollectiveMaterial);
            if (body.HasBuff(DLC2Content.Buffs.EliteAurelionite)) Add(eliteAurelioniteAffixOverlay);
            if (body.HasBuff(RoR2Content.Buffs.Immune)) Add(immuneMaterial);
            if (body.healthComponent && body.healthComponent.shield > 0f) Add(energyShieldMaterial);
            foreach (TemporaryOverlayInstance overlay in temporaryOverlays)
                if (overlay != null && overlay.materialInstance) Add(overlay.materialInstance);
            materialsDirty = true;
        }

        public void UpdateItemDisplay(Inventory inventory)
        {
            if (!inventory) return;
            HashSet<ItemIndex> wanted = new HashSet<ItemIndex>();
            foreach (ItemIndex index in inventory.itemAcquisitionOrder)
                if (inventory.GetItemCount(index) > 0) wanted.Add(index);
            foreach (ItemIndex index in new List<ItemIndex>(enabledItems))
                if (!wanted.Contains(index)) DisableItemDisplay(index);
            foreach (ItemIndex index in wanted)
                if (!enabledItems.Contains(index)) EnableItemDisplay(index);
            SetEquipmentDisplay(inventory.GetEquipmentIndex());
        }

        public void EnableItemDisplay(ItemIndex itemIndex)
        {
            if (!enabledItems.Add(itemIndex) || !itemDisplayRuleSet) return;
            DisplayRuleGroup group = itemDisplayRuleSet.GetItemDisplayRuleGroup(itemIndex);
            if (group.rules == null) return;
            foreach (ItemDisplayRule rule in group.rules) InstantiateDisplay(rule, itemIndex, EquipmentIndex.None);
        }

        public void DisableItemDisplay(ItemIndex itemIndex)
        {
            if (!enabledItems.Remove(itemIndex)) return;
            for (int i = parentedPrefabDisplays.Count - 1; i >= 0; i--)
            {
                if (parentedPrefabDisplays[i].itemIndex != itemIndex) continue;
                if (parentedPrefabDisplays[i].instance) Destroy(parentedPrefabDisplays[i].instance);
                parentedPrefabDisplays.RemoveAt(i);
            }
        }

        public void DisableAllItemDisplays()
        {
            foreach (ItemIndex index in new List<ItemIndex>(enabledItems)) DisableItemDisplay(index);
        }

        public void SetEquipmentDisplay(EquipmentIndex newEquipmentIndex)
        {
            if (newEquipmentIndex == currentEquipmentDisplayIndex) return;
            for (int i = parentedPrefabDisplays.Count - 1; i >= 0; i--)
            {
                if (parentedPrefabDisplays[i].equipmentIndex == EquipmentIndex.None) continue;
                if (parentedPrefabDisplays[i].instance) Destroy(parentedPrefabDisplays[i].instance);
                parentedPrefabDisplays.RemoveAt(i);
            }
            currentEquipmentDisplayIndex = newEquipmentIndex;
            if (itemDisplayRuleSet && newEquipmentIndex != EquipmentIndex.None)
            {
                DisplayRuleGroup group = itemDisplayRuleSet.GetEquipmentDisplayRuleGroup(newEquipmentIndex);
                if (group.rules != null)
                    foreach (ItemDisplayRule rule in group.rules) InstantiateDisplay(rule, ItemIndex.None, newEquipmentIndex);
            }
            HighlightEquipmentDisplay(newEquipmentIndex);
        }

        private void InstantiateDisplay(ItemDisplayRule rule, ItemIndex itemIndex, EquipmentIndex equipmentIndex)
        {
            if (!rule.followerPrefab) return;
            ChildLocator locator = GetComponent<ChildLocator>();
            Transform parent = locator ? locator.FindChild(rule.childName) : null;
            if (!parent) parent = transform;
            GameObject instance = Instantiate(rule.followerPrefab, parent);
            instance.transform.localPosition = rule.localPos;
            instance.transform.localRotation = Quaternion.Euler(rule.localAngles);
            instance.transform.localScale = rule.localScale;
            parentedPrefabDisplays.Add(new ParentedPrefabDisplay { itemIndex = itemIndex, equipmentIndex = equipmentIndex, instance = instance, itemDisplayRule = rule });
        }

        public void HighlightEquipmentDisplay(EquipmentIndex equipmentIndex)
            => On.RoR2.CharacterModel.RunHighlightEquipmentDisplay((s, e) => s.HighlightEquipmentDisplayOwn(e), this, equipmentIndex);

        private void HighlightEquipmentDisplayOwn(EquipmentIndex equipmentIndex)
        {
            foreach (ParentedPrefabDisplay display in parentedPrefabDisplays)
                if (display.instance && display.equipmentIndex == equipmentIndex) display.instance.SetActive(true);
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        /// <summary>
        /// These two structs are empty in this stub, so a skin cannot replace projectile ghosts or
        /// minion skins here as it can in the game.
        /// </summary>
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();
        public CharacterModel.LightInfo[] lightReplacements = Array.Empty<CharacterModel.LightInfo>();
    }

    public class SkinDefParamsAddress
    {
        public string key;
        /// <summary>
        /// Any non-empty key counts as valid in this stub; the Addressables RuntimeKeyIsValid that
        /// the game's reference uses checks that the key is a valid asset GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public Sprite icon;
        public string nameToken = "";
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public SkinDefParamsAddress skinDefParamsAddress;
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public SkinDefParams.GameObjectActivation[] gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
        public SkinDefParams.MeshReplacement[] meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
        private bool baked;

        public void Bake()
        {
            if (skinDefParams)
            {
                rendererInfos = skinDefParams.rendererInfos ?? rendererInfos;
                gameObjectActivations = skinDefParams.gameObjectActivations ?? gameObjectActivations;
                meshReplacements = skinDefParams.meshReplacements ?? meshReplacements;
            }
            baked = true;
        }

        public void Apply(GameObject modelObject)
        {
            if (!baked) Bake();
            foreach (SkinDef baseSkin in baseSkins ?? Array.Empty<SkinDef>()) if (baseSkin && baseSkin != this) baseSkin.Apply(modelObject);
            if (!modelObject) return;
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (model && rendererInfos != null && rendererInfos.Length > 0)
            {
                CharacterModel.RendererInfo[] infos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
                for (int i = 0; i < infos.Length; i++) infos[i].renderer = Resolve(modelObject, infos[i].renderer);
                model.baseRendererInfos = infos;
                model.materialsDirty = true;
            }
            foreach (SkinDefParams.GameObjectActivation activation in gameObjectActivations ?? Array.Empty<SkinDefParams.GameObjectActivation>())
            {
                Transform target = activation.gameObject ? Resolve(modelObject, activation.gameObject.transform) : null;
                if (target) target.gameObject.SetActive(activation.shouldActivate);
            }
            foreach (SkinDefParams.MeshReplacement replacement in meshReplacements ?? Array.Empty<SkinDefParams.MeshReplacement>())
            {
                Renderer renderer = Resolve(modelObject, replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (renderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter) filter.sharedMesh = replacement.mesh;
                }
            }
        }

        // A skin names parts of its own rootObject; on another copy of the model the same relative path is used.
        private T Resolve<T>(GameObject modelObject, T source) where T : Component
        {
            if (!source || !rootObject || !modelObject) return source;
            if (source.transform == modelObject.transform || source.transform.IsChildOf(modelObject.transform)) return source;
            List<string> parts = new List<string>();
            Transform walk = source.transform;
            while (walk && walk != rootObject.transform) { parts.Add(walk.name); walk = walk.parent; }
            if (walk != rootObject.transform) return source;
            parts.Reverse();
            Transform found = parts.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", parts));
            return found ? found.GetComponent<T>() : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public CharacterModel characterModel;
        public int currentSkinIndex { get; private set; } = -1;

        protected virtual void Awake()
        {
            if (!characterModel) characterModel = GetComponent<CharacterModel>();
        }

        protected virtual void Start()
        {
            if (currentSkinIndex < 0 && skins != null && skins.Length > 0)
            {
                CharacterBody body = characterModel ? characterModel.body : null;
                ApplySkin(body ? (int)body.skinIndex : 0);
            }
        }

        public void ApplySkin(int skinIndex) => On.RoR2.ModelSkinController.RunApplySkin((s, i) => s.ApplySkinOwn(i), this, skinIndex);

        private void ApplySkinOwn(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }

        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType = AsyncReferenceHandleUnloadType.AtWill)
            => On.RoR2.ModelSkinController.RunApplySkinAsync((s, i, u) => s.ApplySkinAsyncOwn(i, u), this, skinIndex, unloadType);

        /// <summary>
        /// unloadType is ignored, and the skin is applied in full the first time the enumerator is
        /// advanced; the game's version loads the skin's assets asynchronously, and unloadType
        /// decides when those assets are released.
        /// </summary>
        private IEnumerator ApplySkinAsyncOwn(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            ApplySkinOwn(skinIndex);
            yield break;
        }
    }
}
