/*
 * Builds new survivors by cloning the Mercenary's body, master and display prefabs and then
 * restating their stats, model, passive and skill families. The prefabs, defs and families it
 * creates are added to the JujutsuContentPack lists. Build drives the flow. It clones MercBody,
 * applies the model and cursed-energy components, and swaps the four standard slots through
 * ReplaceSlot. It then adds extra side slots with AddHiddenSlot plus ReplaceSlot, clones the
 * master and display, and finally creates the SurvivorDef. ReplaceSlot turns each SkillSlot
 * description and its Alternatives into SkillDefs via BuildSkillDef and wraps them in a fresh
 * SkillFamily, while smaller helpers adjust skin lists, add a stance strip and make a fallback
 * portrait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    internal static class JujutsuNewcomers
    {
        /// <summary>
        /// Copies the body's skin array onto the display's ModelSkinController so the select screen
        /// offers the same skins. It acts only when the body has at least one skin and the counts
        /// differ; for example, body 3 and display 1 gives the display a new array holding all 3
        /// body skins.
        /// </summary>
        private static void MatchDisplaySkins(GameObject bodyPrefab, GameObject displayPrefab, string cachedName)
        {
            var bodySkins = bodyPrefab ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
            var display = displayPrefab ? displayPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
            if (!bodySkins || !display || bodySkins.skins == null || bodySkins.skins.Length == 0) return;
            int before = display.skins == null ? 0 : display.skins.Length;
            // Equal counts are treated as already matched, without comparing the entries.
            if (before == bodySkins.skins.Length) return;
            display.skins = (SkinDef[])bodySkins.skins.Clone();
            Plugin.Log.LogInfo($"skins: display matched body survivor={cachedName} " +
                $"was={before} now={display.skins.Length}");
        }

        /// <summary>
        /// Gives a body that has exactly one skin a custom icon by copying that SkinDef and setting
        /// the icon on the copy. The original SkinDef is left unedited, so anything else that
        /// references it keeps its icon. Bodies with several skins are skipped and keep their own
        /// icons.
        /// </summary>
        internal static void GiveSkinIcon(GameObject bodyPrefab, string file)
        {
            var skins = bodyPrefab ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
            if (skins == null || skins.skins == null || skins.skins.Length == 0) return;
            if (skins.skins.Length > 1)
            {
                Plugin.Log.LogInfo($"skin portrait: skipped body={bodyPrefab.name} " +
                    $"skins={skins.skins.Length} file={file}");
                return;
            }
            // The fallback yields null, so a missing file leaves the inherited icon in place.
            var art = GojoAssets.LoadIcon(file, () => null);
            if (!art) { Plugin.Log.LogInfo($"skin portrait: missing path=ui/icons/{file}.png icon=inherited"); return; }
            var inherited = skins.skins[0];
            if (!inherited) return;
            var sd = UnityEngine.Object.Instantiate(inherited);
            sd.name = inherited.name + "_" + bodyPrefab.name;
            sd.icon = art;
            // Only copies without a valid parameters address are baked here; for address-backed
            // copies the log records ApplySkinAsync instead.
            bool paramsAware = sd.skinDefParamsAddress != null && sd.skinDefParamsAddress.RuntimeKeyIsValid();
            if (!paramsAware)
            {
                try { sd.Bake(); }
                catch (Exception ex)
                {
                    // On a failed bake the copy is destroyed before returning, so the controller
                    // keeps its original one-skin array.
                    UnityEngine.Object.Destroy(sd);
                    Plugin.Log.LogWarning($"skin portrait: bake failed file={file} copyOf={inherited.name} " +
                        $"icon=inherited ex={ex}");
                    return;
                }
            }
            // Only one-skin bodies reach this point, so the one-element array drops no other skin.
            skins.skins = new[] { sd };
            Plugin.Log.LogInfo($"skin portrait: applied file={file} body={bodyPrefab.name} " +
                $"copyOf={inherited.name} inherited=untouched " +
                (paramsAware ? "bake=ApplySkinAsync paramsAtAddress=true" : "bake=here"));
        }

        /// <summary>
        /// Adds JujutsuNeckFit next to the CharacterModel at most once per model; Build calls this
        /// for YujiItadori on both the body and the display.
        /// </summary>
        internal static void AddNeckFit(GameObject prefab)
        {
            var cm = prefab ? prefab.GetComponentInChildren<CharacterModel>(true) : null;
            if (!cm) { Plugin.Log.LogWarning("neck fit: CharacterModel missing char=Yuji"); return; }
            if (!cm.GetComponent<JujutsuNeckFit>()) cm.gameObject.AddComponent<JujutsuNeckFit>();
        }

        // slots (optional): replace the Mercenary's generic skills with dedicated kit.
        internal static SurvivorDef Build(string bodyName, string masterName, string displayName,
            string cachedName, string tokenPrefix, Color colour, float sortPosition,
            MixamoCharacterModel model, float maxHealth, float damage, float armour, float moveSpeed,
            Dictionary<string, SkillSlot> slots = null, Dictionary<string, SkillSlot> sideSlots = null,
            Texture2D portrait = null, Sprite passiveIcon = null,
            Action<GameObject, SideSlots> configureBody = null,
            Action<GameObject> configureDisplay = null, bool cursedEnergy = true)
        {
            // Without MercBody nothing is cloned or registered and the caller gets null instead of
            // a SurvivorDef.
            var baseBody = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            if (!baseBody)
            {
                Plugin.Log.LogError($"survivor: MercBody missing name={cachedName} action=skip");
                return null;
            }

            // The clone's name is bodyName, and JujutsuOurSurvivors later finds its BodyIndex by
            // looking that prefab name up in BodyCatalog.
            var body = PrefabAPI.InstantiateClone(baseBody, bodyName);
            InheritedSkins.DropForeignSkillSlots(body);
            var characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseNameToken = tokenPrefix + "NAME";
            characterBody.subtitleNameToken = tokenPrefix + "SUBTITLE";
            characterBody.bodyColor = colour;
            characterBody.portraitIcon = portrait ? portrait : SolidPortrait(colour);
            characterBody.baseMaxHealth = maxHealth;
            // Level growth is derived from the base values: maxHealth 110 adds 33 health per
            // level, and damage 12 adds 2.4 per level on the next lines.
            characterBody.levelMaxHealth = maxHealth * 0.3f;
            characterBody.baseRegen = 1f;
            characterBody.levelRegen = 0.2f;
            characterBody.baseDamage = damage;
            characterBody.levelDamage = damage * 0.2f;
            characterBody.baseArmor = armour;
            characterBody.baseCrit = 1f;
            characterBody.baseMoveSpeed = moveSpeed;
            characterBody.baseAcceleration = 80f;
            characterBody.baseJumpPower = 15f;
            characterBody.baseJumpCount = 1;

            if (cursedEnergy)
            {
                body.AddComponent<CursedEnergyController>();
                body.AddComponent<CursedEnergySync>();
            }
            // The result of Apply decides both the neck fit and the warning; when it fails, the
            // Mercenary mesh stays on the body.
            bool modelApplied = model.Apply(body);
            if (modelApplied && cachedName == "YujiItadori") AddNeckFit(body);
            if (!modelApplied) Plugin.Log.LogWarning($"model: file missing or unreadable name={cachedName} mesh=Mercenary");
            if (!model.BuiltSkins) InheritedSkins.KeepFirstOnly(body);
            var skillLocator = body.GetComponent<SkillLocator>();
            if (skillLocator)
            {
                // Tokens follow the prefix, so a prefix "X_" gives "X_PASSIVE_NAME" and
                // "X_PASSIVE_DESCRIPTION".
                skillLocator.passiveSkill = new SkillLocator.PassiveSkill
                {
                    enabled = true,
                    skillNameToken = tokenPrefix + "PASSIVE_NAME",
                    skillDescriptionToken = tokenPrefix + "PASSIVE_DESCRIPTION",
                    keywordToken = null,
                    icon = passiveIcon,
                };
                Plugin.Log.LogInfo($"passive: body={bodyName} " +
                    $"name={skillLocator.passiveSkill.skillNameToken} " +
                    $"desc={skillLocator.passiveSkill.skillDescriptionToken} " +
                    $"icon={(passiveIcon ? passiveIcon.name : "<none>")}");
            }
            else Plugin.Log.LogWarning($"passive: SkillLocator missing body={bodyName} passive=Mercenary");
            if (slots != null)
            {
                var mercSkills = body.GetComponent<SkillLocator>();
                foreach (var part in slots)
                {
                    GenericSkill slot;
                    // Keys other than the four slot names, or a missing SkillLocator, give a null
                    // slot, which ReplaceSlot logs and skips.
                    switch (part.Key)
                    {
                        case "Primary": slot = mercSkills ? mercSkills.primary : null; break;
                        case "Secondary": slot = mercSkills ? mercSkills.secondary : null; break;
                        case "Utility": slot = mercSkills ? mercSkills.utility : null; break;
                        case "Special": slot = mercSkills ? mercSkills.special : null; break;
                        default: slot = null; break;
                    }
                    ReplaceSlot(body, bodyName, tokenPrefix, slot, part.Value);
                }
            }
            if (sideSlots != null)
            {
                var made = new Dictionary<string, GenericSkill>();
                var variants = new Dictionary<string, SkillDef[]>();
                foreach (var part in sideSlots)
                {
                    // variant-capable sides stay selectable too, or the loadout hides them from the player.
                    var slot = AddHiddenSlot(body, bodyName, part.Key, part.Value.Alternatives != null && part.Value.Alternatives.Length > 0);
                    // The SkillDefs are kept under the same key as their slot, so configureBody
                    // receives both through SideSlots.
                    variants[part.Key] = ReplaceSlot(body, bodyName, tokenPrefix, slot, part.Value);
                    made[part.Key] = slot;
                }
                // Body configuration, extra-skill networking and cooldown setup run only when side
                // slots were given, after every side slot has its family.
                configureBody?.Invoke(body, new SideSlots(made, variants, colour));
                JujutsuSkillNetworkFix.RegisterExtraSkills(body);
                JujutsuExtraSkillCooldowns.Apply(body);
            }
            // This runs after all slots are filled, so a side slot that AddHiddenSlot hid from
            // character select becomes visible again once its family has variants.
            JujutsuNewcomers.ShowSlotsInCharacterSelect(body);
            NoItemDisplaysController.Apply(body);
            PodlessSpawn.Apply(body);
            JujutsuCrosshairAim.Apply(body);
            JujutsuContentPack.BodyPrefabs.Add(body);

            var baseMaster = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
            // A missing master base skips only the master; the body and survivor are still built.
            if (baseMaster)
            {
                var master = PrefabAPI.InstantiateClone(baseMaster, masterName);
                master.GetComponent<CharacterMaster>().bodyPrefab = body;
                JujutsuContentPack.MasterPrefabs.Add(master);
            }

            var baseDisplay = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/MercDisplay");
            // The display is cloned without network registration.
            GameObject displayPrefab = baseDisplay ? PrefabAPI.InstantiateClone(baseDisplay, displayName, false) : null;
            if (displayPrefab)
            {
                model.Apply(displayPrefab);
                if (cachedName == "YujiItadori") AddNeckFit(displayPrefab);
                NoItemDisplaysController.Apply(displayPrefab);
                DisplaySoundSilencer.Apply(displayPrefab, cachedName);
                configureDisplay?.Invoke(displayPrefab);
                // Skin matching comes last so it sees the skins as they stand after the model and
                // configureDisplay have run.
                MatchDisplaySkins(body, displayPrefab, cachedName);
            }

            // The SurvivorDef is created even when no display could be cloned, in which case
            // displayPrefab is null.
            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = "sd" + cachedName;
            survivorDef.cachedName = cachedName;
            survivorDef.bodyPrefab = body;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = colour;
            survivorDef.displayNameToken = tokenPrefix + "NAME";
            survivorDef.descriptionToken = tokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = tokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = tokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = sortPosition;
            JujutsuContentPack.SurvivorDefs.Add(survivorDef);
            return survivorDef;
        }

        /// <summary>
        /// Pairs defs and labels by index and stops at the shorter list; for example, 3 defs with 2
        /// labels give 2 variants. Null defs give null.
        /// </summary>
        internal static GojoExtraSkillHud.Variant[] BuildHudVariants(SkillDef[] defs, params (Sprite icon, string name)[] labels)
        {
            if (defs == null) return null;
            int limit = Math.Min(defs.Length, labels.Length);
            var list = new GojoExtraSkillHud.Variant[limit];
            for (int i = 0; i < limit; i++)
                list[i] = new GojoExtraSkillHud.Variant { SkillDef = defs[i], Icon = labels[i].icon, ShortName = labels[i].name };
            return list;
        }

        /// <summary>
        /// Adds a display-only slot whose single zero-stock SkillDef enters Idle on the Weapon
        /// machine. The slot is shown in character select but hidden from the loadout.
        /// </summary>
        internal static void AddStanceStrip(GameObject bodyPrefab, string bodyName, string nameToken,
            string descriptionToken, Sprite icon)
        {
            if (!bodyPrefab) return;
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = bodyName + "Stance";
            def.skillName = bodyName + "Stance";
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descriptionToken;
            def.icon = icon;
            def.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
            def.activationStateMachineName = "Weapon";
            def.interruptPriority = InterruptPriority.Any;
            def.baseRechargeInterval = 0f; // nothing to spend, nothing to count down
            def.baseMaxStock = 0;
            def.rechargeStock = 0;
            def.requiredStock = 0;
            def.stockToConsume = 0;
            def.isCombatSkill = false;
            def.mustKeyPress = true;
            def.keywordTokens = Array.Empty<string>();
            JujutsuContentPack.SkillDefs.Add(def);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + "StanceFamily";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(nameToken, false) } };
            JujutsuContentPack.SkillFamilies.Add(family);

            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = "Stance";
            slot._skillFamily = family;
            slot.hideInCharacterSelect = false;
            slot.hideInLoadoutSelect = true;
        }

        // Character select hides the slots whose family is missing or empty.
        internal static void ShowSlotsInCharacterSelect(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return;
            // Recomputes visibility on every GenericSkill of the prefab, including slots the
            // Mercenary clone brought along.
            foreach (var slot in bodyPrefab.GetComponents<GenericSkill>())
            {
                var family = slot.skillFamily;
                slot.hideInCharacterSelect = family == null || family.variants == null || family.variants.Length == 0;
            }
        }

        /// <summary>
        /// Creates a slot with an empty, registered family and hides it from character select. It
        /// is hidden from the loadout unless selectable; callers then give it real variants through
        /// ReplaceSlot.
        /// </summary>
        internal static GenericSkill AddHiddenSlot(GameObject bodyPrefab, string bodyName, string slotName,
            bool selectable = false)
        {
            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            slot.hideInCharacterSelect = true;
            slot.hideInLoadoutSelect = !selectable;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slotName + "Family";
            family.variants = Array.Empty<SkillFamily.Variant>();
            slot._skillFamily = family;
            JujutsuContentPack.SkillFamilies.Add(family);
            return slot;
        }

        /// <summary>
        /// Builds one SkillDef per variant, the slot itself first and then its Alternatives, and
        /// registers each activation state. It then assigns the slot a new family in that same
        /// order. A missing slot returns an empty array and registers nothing.
        /// </summary>
        internal static SkillDef[] ReplaceSlot(GameObject bodyPrefab, string bodyName, string tokenPrefix, GenericSkill slot, SkillSlot definition)
        {
            if (!slot)
            {
                Plugin.Log.LogWarning($"slot: missing body={bodyName} slot={definition.TokenSuffix}");
                return Array.Empty<SkillDef>();
            }
            var variants = definition.AllVariants;
            var skillDefs = new SkillDef[variants.Length];
            for (int i = 0; i < variants.Length; i++)
            {
                skillDefs[i] = BuildSkillDef(tokenPrefix, variants[i]);
                JujutsuContentPack.EntityStates.Add(variants[i].State);
            }
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + definition.TokenSuffix + "Family";
            family.variants = skillDefs.Select(skillDef => new SkillFamily.Variant { skillDef = skillDef, viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false) }).ToArray();
            slot._skillFamily = family;
            JujutsuContentPack.SkillFamilies.Add(family);
            return skillDefs;
        }

        internal static SkillDef BuildSkillDef(string tokenPrefix, SkillSlot definition)
        {
            // A MakeSkillDef factory takes precedence; otherwise any positive cost picks
            // CursedEnergySkillDef, so EnergyCost 0 with EnergyCostFraction 0.25 still does.
            SkillDef skillDef = definition.MakeSkillDef != null ? definition.MakeSkillDef()
                : definition.EnergyCost > 0f || definition.EnergyCostFraction > 0f ? ScriptableObject.CreateInstance<CursedEnergySkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            // Costs are copied whenever the result is a CursedEnergySkillDef, including one
            // returned by MakeSkillDef.
            if (skillDef is CursedEnergySkillDef cursedSkill)
            {
                cursedSkill.energyCost = definition.EnergyCost;
                cursedSkill.energyCostFraction = definition.EnergyCostFraction;
            }
            skillDef.name = definition.Name;
            skillDef.skillName = definition.Name;
            // With prefix "X_" and suffix "PRIMARY", this gives "X_PRIMARY_NAME" and
            // "X_PRIMARY_DESCRIPTION".
            skillDef.skillNameToken = tokenPrefix + definition.TokenSuffix + "_NAME";
            skillDef.skillDescriptionToken = tokenPrefix + definition.TokenSuffix + "_DESCRIPTION";
            skillDef.icon = definition.Icon;
            skillDef.activationState = new SerializableEntityStateType(definition.State);
            skillDef.activationStateMachineName = "Weapon";
            skillDef.interruptPriority = definition.Priority;
            skillDef.baseRechargeInterval = definition.Cooldown;
            // A MaxStock of 0 or less is raised to 1, matching the one stock each use requires and
            // consumes.
            skillDef.baseMaxStock = Mathf.Max(1, definition.MaxStock);
            if (definition.NoBonusStock) skillDef.dontAllowPastMaxStocks = true;
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;
            skillDef.fullRestockOnAssign = true;
            skillDef.resetCooldownTimerOnUse = false;
            // The cooldown waits for the skill to end only when there is a cooldown at all.
            skillDef.beginSkillCooldownOnSkillEnd = definition.Cooldown > 0f;
            skillDef.mustKeyPress = definition.MustKeyPress;
            skillDef.canceledFromSprinting = false;
            skillDef.cancelSprintingOnActivation = true;
            skillDef.isCombatSkill = true;
            skillDef.keywordTokens = Array.Empty<string>();
            JujutsuContentPack.SkillDefs.Add(skillDef);
            JujutsuExtraSkillCooldowns.DeclareFamily(skillDef, definition.Family);
            return skillDef;
        }

        /// <summary>
        /// Makes a 128×128 texture of one colour for survivors built without a portrait; Apply
        /// uploads the filled pixels.
        /// </summary>
        internal static Texture2D SolidPortrait(Color colour)
        {
            var portrait = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color[128 * 128];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
            portrait.SetPixels(pixels);
            portrait.Apply();
            return portrait;
        }

        /// <summary>
        /// Hands configureBody the side-slot GenericSkills and their SkillDefs, both keyed by the
        /// sideSlots keys, together with the survivor colour.
        /// </summary>
        internal readonly struct SideSlots
        {
            internal SideSlots(Dictionary<string, GenericSkill> made, Dictionary<string, SkillDef[]> defs, Color accent)
            {
                Made = made;
                Defs = defs;
                Accent = accent;
            }

            internal Dictionary<string, GenericSkill> Made { get; }
            internal Dictionary<string, SkillDef[]> Defs { get; }
            internal Color Accent { get; }
        }

        /// <summary>
        /// Describes one skill for BuildSkillDef and ReplaceSlot. Defaults give one stock,
        /// key-press activation and Skill interrupt priority.
        /// </summary>
        internal sealed class SkillSlot
        {
            internal string Name;
            internal string TokenSuffix;
            internal Type State;
            internal Sprite Icon;
            internal float Cooldown;
            internal float EnergyCost;
            internal float EnergyCostFraction;
            public JujutsuStockFamily Family;
            internal int MaxStock = 1;
            internal bool NoBonusStock;
            internal bool MustKeyPress = true;
            internal InterruptPriority Priority = InterruptPriority.Skill;
            internal Func<SkillDef> MakeSkillDef;
            internal SkillSlot[] Alternatives;
            /// <summary>
            /// Builds a new array on every read, with this slot first; for example, two
            /// Alternatives give three variants.
            /// </summary>
            internal SkillSlot[] AllVariants => Alternatives != null && Alternatives.Length > 0
                ? new[] { this }.Concat(Alternatives).ToArray() : new[] { this };
        }
    }
}
