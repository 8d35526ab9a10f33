/*
 * Hides a character model's item and equipment displays while suppression is active, and rebuilds
 * them from the inventory when it ends. Initialize subscribes hooks on CharacterModel's equipment
 * highlight and overlay rebuild; they look up the controller on each model and only act while it
 * is suppressing. The Apply variants go through Attach, which adds one controller per model,
 * records the model's current ruleset as the donor and configures it. Start and LateUpdate then
 * re-check Suppressing from forceSuppress and the ItemDisplays config entry, swapping an empty
 * ruleset in or the donor back. The static ownOverlays set, filled through Keep and Forget, is
 * shared by all controllers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Per-model item-display suppressor.
    ///
    /// While suppressing, the model's itemDisplayRuleSet is swapped for an
    /// empty ruleset, enabled item displays are disabled and the equipment
    /// display is cleared. Overlays are reduced to the ones this mod registered
    /// through Keep and elite aspect overlays whose buff is still held.
    ///
    /// Apply(prefab): suppress when the item display setting is off.
    /// ApplySuppressed(prefab): suppress regardless of the setting.
    /// ApplyKeepingOverlays(prefab): like Apply, but overlays are left alone.
    /// The setting is read every Start()/LateUpdate; once suppression ends the
    /// donor ruleset is restored and the displays are rebuilt from inventory.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class NoItemDisplaysController : MonoBehaviour
    {
        /// <summary>
        /// Holds material names, plus "aspect:"-prefixed names, that have already been logged,
        /// across all models, so each message is written once for the life of the set.
        /// </summary>
        private static readonly HashSet<string> reportedOverlays =
            new HashSet<string>();

        /// <summary>
        /// Makes Initialize subscribe the hooks at most once; a second subscription would run each
        /// hook twice per call.
        /// </summary>
        private static bool hooked;

        private CharacterModel characterModel;
        private ItemDisplayRuleSet emptyRuleSet;
        /// <summary>
        /// Serialized so the ruleset captured on the prefab is carried into each instantiated copy,
        /// whose model may already point at the empty ruleset.
        /// </summary>
        [SerializeField] private ItemDisplayRuleSet donorRuleSet;
        [SerializeField] private bool forceSuppress;
        /// <summary>
        /// Starts true so the first non-suppressing Configure or ApplySetting schedules a rebuild
        /// of the displays.
        /// </summary>
        [SerializeField] private bool appliedSuppressed = true;
        [SerializeField] private bool keepOverlays;
        [SerializeField] private bool restorePending;

        /// <summary>
        /// Compared by reference, so only the exact registered material objects survive filtering,
        /// not copies with the same name.
        /// </summary>
        private static readonly HashSet<Material> ownOverlays = new HashSet<Material>();

        internal static void Initialize()
        {
            if (hooked)
                return;
            hooked = true;
            On.RoR2.CharacterModel.HighlightEquipmentDisplay += HighlightEquipmentDisplay;
            On.RoR2.CharacterModel.UpdateOverlays += UpdateOverlays;
        }

        /// <summary>
        /// Register an overlay material as one this mod owns, so it survives
        /// overlay suppression.
        /// </summary>
        internal static void Keep(Material overlay)
        {
            if (overlay)
                ownOverlays.Add(overlay);
        }

        internal static void Forget(Material overlay)
        {
            if (overlay)
                ownOverlays.Remove(overlay);
        }

        /// <summary>
        /// After the original rebuild, keeps only overlays this mod registered
        /// and elite aspect overlays whose buff the body still holds, then
        /// appends registered temporary overlays. Models with keepOverlays are
        /// left untouched.
        /// </summary>
        private static void UpdateOverlays(
            On.RoR2.CharacterModel.orig_UpdateOverlays original,
            CharacterModel self)
        {
            // The original runs first so the filter works on the freshly rebuilt overlay list.
            original(self);
            NoItemDisplaysController controller = self
                ? self.GetComponent<NoItemDisplaysController>()
                : null;
            if (!controller || controller.keepOverlays ||
                !controller.Suppressing || self.activeOverlayCount <= 0)
            {
                return;
            }
            // kept is the write index for an in-place compaction; since kept never exceeds i, no
            // unread slot is overwritten. Example: [own A, other B, held aspect C] becomes [A, C]
            // with kept = 2.
            int kept = 0;
            for (int i = 0; i < self.activeOverlayCount; i++)
            {
                Material overlay = self.currentOverlays[i];
                if (overlay && ownOverlays.Contains(overlay))
                {
                    self.currentOverlays[kept] = overlay;
                    kept++;
                }
                else if (overlay && IsHeldAspectOverlay(self.body, overlay))
                {
                    // Elite aspect overlays stay while the matching buff is held.
                    if (!AlreadyKept(self, overlay, kept))
                    {
                        self.currentOverlays[kept] = overlay;
                        kept++;
                        // The "aspect:" prefix keeps this log key apart from the
                        // suppressed-material key, so a material reported as suppressed can still
                        // be reported once as kept.
                        if (reportedOverlays.Add(
                            "aspect:" + overlay.name))
                        {
                            Plugin.Log.LogInfo(
                                "overlay: kept aspect material='" + overlay.name
                                + "' model=" + self.name
                                + " once=per-material");
                        }
                    }
                }
                else
                {
                    string name = overlay ? overlay.name : "<null>";
                    if (reportedOverlays.Add(name))
                    {
                        Plugin.Log.LogInfo("overlay: suppressed material='" + name
                            + "' model=" + self.name + " once=per-material");
                    }
                }
            }
            // Also bounded by the array length, so appended temporary overlays stop once every
            // slot is filled.
            for (int i = 0; i < self.temporaryOverlays.Count && kept < self.currentOverlays.Length; i++)
            {
                Material overlay = self.temporaryOverlays[i]?.materialInstance;
                if (overlay && ownOverlays.Contains(overlay))
                {
                    // Temporary overlays this mod registered are kept as well.
                    bool alreadyKept = false;
                    for (int j = 0; j < kept; j++)
                        if (self.currentOverlays[j] == overlay)
                        { alreadyKept = true; break; }
                    if (!alreadyKept)
                    {
                        self.currentOverlays[kept] = overlay;
                        kept++;
                    }
                }
            }
            // Clears stale slots from kept up to the old count before the count shrinks.
            for (int i = kept; i < self.activeOverlayCount; i++)
                self.currentOverlays[i] = null;
            self.activeOverlayCount = kept;
        }

        /// <summary>
        /// Matches the overlay by reference against the game's static elite overlay materials; each
        /// is kept only while its paired buff is present, and any other material or a missing body
        /// gives false.
        /// </summary>
        private static bool IsHeldAspectOverlay(CharacterBody body, Material overlay)
        {
            if (!body)
                return false;
            if (overlay == CharacterModel.elitePoisonOverlayMaterial)
                return body.HasBuff(RoR2Content.Buffs.AffixPoison);
            if (overlay == CharacterModel.eliteHauntedOverlayMaterial)
                return body.HasBuff(RoR2Content.Buffs.AffixHaunted);
            if (overlay == CharacterModel.eliteVoidOverlayMaterial)
                return body.HasBuff(DLC1Content.Buffs.EliteVoid);
            if (overlay == CharacterModel.lunarGolemShieldMaterial)
                return body.HasBuff(DLC2Content.Buffs.EliteBead);
            if (overlay == CharacterModel.eliteCollectiveMaterial)
                return body.HasBuff(DLC3Content.Buffs.EliteCollective);
            return overlay == CharacterModel.eliteAurelioniteAffixOverlay &&
                body.HasBuff(DLC2Content.Buffs.EliteAurelionite);
        }

        /// <summary>
        /// currentOverlays slots already holding this exact material must not
        /// be added twice.
        /// </summary>
        private static bool AlreadyKept(CharacterModel model, Material overlay,
            int kept)
        {
            for (int i = 0; i < kept; i++)
                if (model.currentOverlays[i] == overlay)
                    return true;
            return false;
        }

        /// <summary>
        /// Models without a controller, or whose controller is not suppressing, fall through to the
        /// original highlight.
        /// </summary>
        private static void HighlightEquipmentDisplay(
            On.RoR2.CharacterModel.orig_HighlightEquipmentDisplay original,
            CharacterModel self,
            EquipmentIndex equipmentIndex)
        {
            NoItemDisplaysController controller = self
                ? self.GetComponent<NoItemDisplaysController>()
                : null;
            // Skip the original while suppressed.
            if (controller && controller.Suppressing)
                return;
            original(self, equipmentIndex);
        }

        // -------------------------------------------------------------
        // attach points
        // -------------------------------------------------------------

        internal static void Apply(GameObject prefab)
        {
            // Not forced, so suppression follows the ItemDisplays setting, and the item display
            // sockets are built for the prefab.
            Attach(prefab, false, false);
        }

        internal static void ApplySuppressed(GameObject prefab)
        {
            Attach(prefab, true, false);
        }

        internal static void ApplyKeepingOverlays(GameObject prefab)
        {
            Attach(prefab, false, true);
        }

        /// <summary>
        /// The forced and keepOverlays flags are only ever set to true here, never cleared, so once
        /// a prefab is forced or keeps overlays it stays that way across later calls.
        /// </summary>
        private static void Attach(GameObject prefab, bool forced,
            bool keepOverlays)
        {
            if (!prefab)
                return;
            // Searches inactive children too, since prefab parts may be disabled.
            CharacterModel model = prefab.GetComponentInChildren<CharacterModel>(true);
            if (!model)
                return;
            NoItemDisplaysController ctrl =
                model.GetComponent<NoItemDisplaysController>();
            if (!ctrl)
                ctrl = model.gameObject.AddComponent<NoItemDisplaysController>();
            if (forced)
                ctrl.forceSuppress = true;
            if (keepOverlays)
                ctrl.keepOverlays = true;
            // The donor is captured only on the first call, so a repeat call after suppression
            // does not record the empty ruleset as the donor.
            if (!ctrl.donorRuleSet)
                ctrl.donorRuleSet = model.itemDisplayRuleSet;
            if (!forced)
                JujutsuItemDisplaySockets.Build(prefab);
            ctrl.Configure(model);
        }

        // -------------------------------------------------------------
        // lifecycle
        // -------------------------------------------------------------

        private void Awake()
        {
            // characterModel is not serialized, so each instantiated copy finds its model again
            // here.
            if (!characterModel)
                Configure(GetComponent<CharacterModel>());
        }

        private void Start()
        {
            ApplySetting();
        }

        private void LateUpdate()
        {
            // Runs every frame, so a config change takes effect on the next frame and displays the
            // game re-enables while suppressing are turned off again.
            ApplySetting();
        }

        // -------------------------------------------------------------
        // gate
        // -------------------------------------------------------------

        private bool Suppressing
        {
            get
            {
                // A missing config entry counts as suppressing.
                return forceSuppress
                    || JujutsuConfig.ItemDisplays == null
                    || !JujutsuConfig.ItemDisplays.Value;
            }
        }

        private void Configure(CharacterModel model)
        {
            if (!model)
                return;
            characterModel = model;

            // The empty ruleset is never taken as the donor, so a later restore cannot reinstall
            // it.
            if (!donorRuleSet &&
                characterModel.itemDisplayRuleSet &&
                characterModel.itemDisplayRuleSet != emptyRuleSet)
            {
                donorRuleSet = characterModel.itemDisplayRuleSet;
            }

            if (Suppressing)
            {
                EnsureEmptyRuleSet();
                characterModel.itemDisplayRuleSet = emptyRuleSet;
                appliedSuppressed = true;
                restorePending = false;
            }
            else
            {
                if (donorRuleSet)
                    characterModel.itemDisplayRuleSet = donorRuleSet;
                // A restore is scheduled only when the model was last in the suppressed state.
                restorePending = appliedSuppressed;
                appliedSuppressed = false;
            }
        }

        /// <summary>
        /// Creates the empty ruleset once, with empty runtime groups sized to
        /// the donor's item and equipment groups.
        /// </summary>
        private void EnsureEmptyRuleSet()
        {
            // Each controller builds its own empty ruleset at most once.
            if (emptyRuleSet || !characterModel)
                return;
            ItemDisplayRuleSet donor = donorRuleSet
                ? donorRuleSet
                : characterModel.itemDisplayRuleSet;
            emptyRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            emptyRuleSet.name = "idrsNoJujutsuSurvivorItemDisplays";
            emptyRuleSet.hideFlags = HideFlags.DontSave;
            emptyRuleSet.keyAssetRuleGroups =
                Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            // Sized from the donor, or zero when none exists; EnsureRuntimeArraySizes later
            // matches the lengths to the catalog counts.
            emptyRuleSet.runtimeItemRuleGroups = CreateEmptyGroups(
                donor?.runtimeItemRuleGroups?.Length ?? 0);
            emptyRuleSet.runtimeEquipmentRuleGroups = CreateEmptyGroups(
                donor?.runtimeEquipmentRuleGroups?.Length ?? 0);
        }

        private void ApplySetting()
        {
            if (!characterModel)
                return;
            if (Suppressing)
            {
                SuppressDisplays();
                appliedSuppressed = true;
                // Set every suppressing frame, so the first frame after suppression ends always
                // restores the displays.
                restorePending = true;
            }
            else
            {
                if (appliedSuppressed)
                {
                    appliedSuppressed = false;
                    restorePending = true;
                }
                if (!restorePending)
                    return;
                RestoreDisplays();
            }
        }

        private void RestoreDisplays()
        {
            CharacterBody body = characterModel.body;
            // Without a body or inventory, restorePending stays true and the restore is retried on
            // the next LateUpdate.
            if (!body || !body.inventory)
                return;
            if (donorRuleSet)
                characterModel.itemDisplayRuleSet = donorRuleSet;
            // All displays are removed first, then rebuilt from the inventory under the donor
            // rules.
            characterModel.DisableAllItemDisplays();
            characterModel.UpdateItemDisplay(body.inventory);
            EquipmentIndex equipment = body.inventory.GetEquipmentIndex();
            // The equipment display is reset only when it differs from the inventory's equipment.
            if (equipment != characterModel.currentEquipmentDisplayIndex)
            {
                body.inventory.wasRecentlyCreated = true;
                characterModel.SetEquipmentDisplay(equipment);
            }
            characterModel.forceUpdate = true;
            characterModel.materialsDirty = true;
            restorePending = false;
        }

        private void SuppressDisplays()
        {
            if (!characterModel)
                return;
            EnsureEmptyRuleSet();
            // Runs after EnsureEmptyRuleSet because the donor-sized arrays may not match the
            // current catalog counts.
            EnsureRuntimeArraySizes();
            if (emptyRuleSet &&
                characterModel.itemDisplayRuleSet != emptyRuleSet)
            {
                characterModel.itemDisplayRuleSet = emptyRuleSet;
            }
            // Display calls happen only when something is still shown, so repeated suppressing
            // frames do little work.
            if (characterModel.enabledItemDisplays != null &&
                characterModel.enabledItemDisplays.Count > 0)
            {
                characterModel.DisableAllItemDisplays();
            }
            if (characterModel.currentEquipmentDisplayIndex != EquipmentIndex.None)
                characterModel.SetEquipmentDisplay(EquipmentIndex.None);
        }

        /// <summary>
        /// Resizes the empty runtime groups when the catalog counts differ
        /// from their current length.
        /// </summary>
        private void EnsureRuntimeArraySizes()
        {
            if (!emptyRuleSet)
                return;
            // A count of zero leaves the arrays as they are. Example: 150 catalog items and an
            // array of length 0 gives 150 empty groups.
            int itemCount = ItemCatalog.itemCount;
            if (itemCount > 0 &&
                (emptyRuleSet.runtimeItemRuleGroups == null ||
                 emptyRuleSet.runtimeItemRuleGroups.Length != itemCount))
            {
                emptyRuleSet.runtimeItemRuleGroups = CreateEmptyGroups(itemCount);
            }
            int equipmentCount = EquipmentCatalog.equipmentCount;
            if (equipmentCount > 0 &&
                (emptyRuleSet.runtimeEquipmentRuleGroups == null ||
                 emptyRuleSet.runtimeEquipmentRuleGroups.Length != equipmentCount))
            {
                emptyRuleSet.runtimeEquipmentRuleGroups =
                    CreateEmptyGroups(equipmentCount);
            }
        }

        private static DisplayRuleGroup[] CreateEmptyGroups(int count)
        {
            // Negative counts are clamped to zero, giving an empty array, and every slot is set to
            // DisplayRuleGroup.empty.
            DisplayRuleGroup[] groups = new DisplayRuleGroup[Mathf.Max(0, count)];
            for (int i = 0; i < groups.Length; i++)
                groups[i] = DisplayRuleGroup.empty;
            return groups;
        }
    }
}
