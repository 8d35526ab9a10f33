/*
 * Builds the GojoSatoru survivor at load time by cloning the game's Commando prefabs and reshaping
 * them. Initialize runs its steps in a fixed order. The body and its components come first,
 * because the skill step reads BodyPrefab and its GojoSideSkillController, and the master and
 * survivor definition both point at BodyPrefab. Skill slots are rebuilt from empty families, and
 * CreateSkillDef picks a plain or cursed-energy SkillDef for each skill. The prefabs, families,
 * SkillDefs, survivor and entity state types made here go into the JujutsuContentPack lists, and
 * the survivor is also registered with JujutsuCharacters.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    internal static class GojoSurvivor
    {
        /// <summary>
        /// Used as the clone name and as the prefix of every skill family name, e.g.
        /// "GojoSatoruBodyPrimaryFamily"; it also starts with the BodyPrefix "GojoSatoru" that
        /// JujutsuCharacters.ForBody matches on.
        /// </summary>
        internal const string BodyName = "GojoSatoruBody";
        internal const string MasterName = "GojoSatoruMonsterMaster";
        internal const float BaseArmor = 25f;
        internal const float BaseCrit = 1f;
        internal const float DomainCooldown = 55f;
        /// <summary>
        /// Null until CreateBody runs; every later step of Initialize dereferences it.
        /// </summary>
        internal static GameObject BodyPrefab { get; private set; }
        /// <summary>
        /// Stays null when CommandoMonsterMaster cannot be loaded, in which case no master is
        /// registered.
        /// </summary>
        internal static GameObject MasterPrefab { get; private set; }
        internal static SurvivorDef SurvivorDef { get; private set; }

        /// <summary>
        /// Must run once: a second call would clone and register another body under the same name.
        /// </summary>
        internal static void Initialize()
        {
            CreateBody();
            CreateSkills();
            CreateMaster();
            CreateSurvivorDef();
            RegisterStates();
        }

        private static void CreateBody()
        {
            GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // A missing Commando body is fatal here, whereas a missing master or display only logs
            // a warning and carries on.
            if (!commando) throw new System.InvalidOperationException("Could not load CommandoBody; Gojo cannot be initialized.");
            BodyPrefab = PrefabAPI.InstantiateClone(commando, BodyName);
            InheritedSkins.DropForeignSkillSlots(BodyPrefab);

            CharacterBody body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "CODEX_GOJO_NAME";
            body.subtitleNameToken = "CODEX_GOJO_SUBTITLE";
            body.portraitIcon = GojoAssets.Portrait;
            body.bodyColor = GojoAssets.Infinity;
            body.baseMaxHealth = 125f;
            body.levelMaxHealth = 37.5f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseDamage = 9.6f;
            body.levelDamage = 1.92f;
            body.baseArmor = BaseArmor;
            body.baseCrit = BaseCrit;
            body.baseAttackSpeed = 1.2f;
            body.baseMoveSpeed = 7.5f;
            body.baseAcceleration = 90f;

            // Overrides the cloned Commando's jump count so the body has a single jump.
            body.baseJumpCount = 1;

            // GojoSideSkillController has to be attached here, because CreateSkills later fetches
            // it with GetComponent and calls Configure on it.
            BodyPrefab.AddComponent<SixEyesController>();
            BodyPrefab.AddComponent<GojoRigReport>();
            BodyPrefab.AddComponent<InfinityFieldController>();
            BodyPrefab.AddComponent<InfinityProjectileHold>();
            BodyPrefab.AddComponent<BlueFieldController>();
            BodyPrefab.AddComponent<RedSwarmController>();
            BodyPrefab.AddComponent<GojoFlightController>();
            BodyPrefab.AddComponent<GojoOrbCameraController>();
            BodyPrefab.AddComponent<GojoOrbSync>();
            BodyPrefab.AddComponent<GojoSideSkillController>();
            BodyPrefab.AddComponent<GojoExtraSkillHud>();
            JujutsuStance.Attach(BodyPrefab,
                "INWARD", "OUTWARD", GojoAssets.Purple, "Gojo",
                GojoAssets.StanceInwardIcon, GojoAssets.StanceOutwardIcon);
            BodyPrefab.AddComponent<DomainFieldController>();
            BodyPrefab.AddComponent<CursedEnergyController>();
            BodyPrefab.AddComponent<CursedEnergySync>();
            BodyPrefab.AddComponent<RootedArmorController>();
            // Recolors the cloned Commando renderers with the in-run emission strength (display
            // false) before the model step is applied.
            RecolorModel(BodyPrefab, false);
            Model.Apply(BodyPrefab);
            NoItemDisplaysController.Apply(BodyPrefab);
            PodlessSpawn.Apply(BodyPrefab);
            JujutsuCrosshairAim.Apply(BodyPrefab);
            InheritedSkins.KeepFirstOnly(BodyPrefab);
            Visuals.GojoExtraSkins.RegisterOnPrefab(BodyPrefab);
            BodyPrefab.AddComponent<Visuals.GojoOutfitBuilder>();
            BodyPrefab.AddComponent<SpawnVoiceController>();
            JujutsuContentPack.BodyPrefabs.Add(BodyPrefab);
        }

        private static void CreateSkills()
        {
            // DestroyImmediate removes the cloned Commando slots at once, so the GenericSkill
            // components added below are the only ones left on the prefab.
            foreach (GenericSkill removed in BodyPrefab.GetComponents<GenericSkill>()) Object.DestroyImmediate(removed);
            SkillLocator locator = BodyPrefab.GetComponent<SkillLocator>();
            locator.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "CODEX_GOJO_PASSIVE_NAME",
                skillDescriptionToken = "CODEX_GOJO_PASSIVE_DESCRIPTION",
                icon = GojoAssets.PassiveIcon
            };

            // Each slot gets a new, empty family, so variants come only from the AddSkill calls
            // that follow.
            locator.primary = CreateSkillSlot("Primary");
            locator.secondary = CreateSkillSlot("Secondary");
            locator.utility = CreateSkillSlot("Utility");
            locator.special = CreateSkillSlot("Special");

            // Positional trace: cooldown 0.18, combat skill, no flat or fractional cost,
            // mustKeyPress false so it can be held, so CreateSkillDef returns a plain SkillDef.
            AddSkill(locator.primary.skillFamily, CreateSkillDef("GojoJab", "CODEX_GOJO_JAB_NAME", "CODEX_GOJO_JAB_DESCRIPTION", GojoAssets.FistIcon, typeof(GojoJabState), "Weapon", 0.18f, InterruptPriority.Skill, true, 0f, false, 0f, false, JujutsuStockFamily.None));
            // Same shape as the jab but with a 2-second cooldown and mustKeyPress true.
            AddSkill(locator.secondary.skillFamily, CreateSkillDef("GojoKick", "CODEX_GOJO_KICK_NAME", "CODEX_GOJO_KICK_DESCRIPTION", GojoAssets.KickIcon, typeof(GojoKickState), "Weapon", 2f, InterruptPriority.Skill, true, 0f, false, 0f, true, JujutsuStockFamily.None));
            // The 1/3 energyCostFraction makes this a CursedEnergySkillDef, and its cooldown is
            // read from config when this line runs.
            SkillDef purple = CreateSkillDef("GojoHollowPurple", "CODEX_GOJO_PURPLE_NAME", "CODEX_GOJO_PURPLE_DESCRIPTION", GojoAssets.PurpleIcon, typeof(HollowPurpleState), "Weapon", JujutsuConfig.PurpleCooldown.Value, InterruptPriority.PrioritySkill, true, 0f, false, 1f / 3f);
            // Overrides the isCombatSkill default set in CreateSkillDef, so this cooldown does not
            // wait for the state to end.
            purple.beginSkillCooldownOnSkillEnd = false;
            AddSkill(locator.special.skillFamily, purple);

            // These three slots are not placed on the SkillLocator; they are handed to
            // GojoSideSkillController below and hidden from character select and loadout.
            GenericSkill sideRed = CreateSkillSlot("SideRed");
            GenericSkill sideBlue = CreateSkillSlot("SideBlue");
            GenericSkill domain = CreateSkillSlot("Domain");
            sideRed.hideInCharacterSelect = true;
            sideRed.hideInLoadoutSelect = true;
            sideBlue.hideInCharacterSelect = true;
            sideBlue.hideInLoadoutSelect = true;
            domain.hideInCharacterSelect = true;
            domain.hideInLoadoutSelect = true;

            // Declared under JujutsuStockFamily.Secondary. The stock values set next replace
            // CreateSkillDef's defaults of 1, giving two charges that refill one at a time.
            SkillDef red = CreateSkillDef("GojoRed", "CODEX_GOJO_RED_NAME", "CODEX_GOJO_RED_DESCRIPTION", GojoAssets.RedIcon, typeof(ReversalRedState), "Weapon", JujutsuConfig.RedCooldown.Value, InterruptPriority.Skill, true, 0f, false, 1f / 3f, true, JujutsuStockFamily.Secondary);
            red.mustKeyPress = true;
            red.baseMaxStock = 2;
            red.rechargeStock = 1;
            AddSkill(sideRed.skillFamily, red);
            SkillDef blue = CreateSkillDef("GojoBlue", "CODEX_GOJO_BLUE_NAME", "CODEX_GOJO_BLUE_DESCRIPTION", GojoAssets.BlueIcon, typeof(LapseBlueState), "Weapon", JujutsuConfig.BlueCooldown.Value, InterruptPriority.Skill, true, 0f, false, 1f / 3f);
            blue.mustKeyPress = true;
            AddSkill(sideBlue.skillFamily, blue);
            // Uses the fixed DomainCooldown rather than a config value, with 0.9 of the energy
            // meter as its fractional cost.
            SkillDef domainSkill = CreateSkillDef("GojoDomainExpansion", "CODEX_GOJO_DOMAIN_NAME", "CODEX_GOJO_DOMAIN_DESCRIPTION", GojoAssets.DomainIcon, typeof(DomainExpansionState), "Weapon", DomainCooldown, InterruptPriority.PrioritySkill, true, 0f, false, 0.9f);
            domainSkill.mustKeyPress = true;
            AddSkill(domain.skillFamily, domainSkill);

            // Positional trace: "Body" state machine, isCombatSkill false, energyCost 6, so it is
            // metered and its cooldown starts on activation.
            SkillDef dash = CreateSkillDef("GojoDash", "CODEX_GOJO_DASH_NAME", "CODEX_GOJO_DASH_DESCRIPTION", GojoAssets.DashIcon, typeof(GojoDashState), "Body", JujutsuConfig.DashCooldown.Value, InterruptPriority.Skill, false, 6f);
            dash.mustKeyPress = true;
            dash.baseMaxStock = 1;
            dash.cancelSprintingOnActivation = false;
            // The dash keeps the sprint state and forces sprinting while it runs, instead of
            // CreateSkillDef's cancel-sprint default.
            dash.forceSprintDuringState = true;
            dash.keywordTokens = new string[] { "KEYWORD_AGILE" };
            // The utility family is still empty here, so prepending and appending give the same
            // single variant; prepending only matters if variants already exist.
            AddSkillFirst(locator.utility.skillFamily, dash);

            // Needs all three side slots to exist first, which is why it follows their creation.
            BodyPrefab.GetComponent<GojoSideSkillController>().Configure(sideRed, sideBlue, domain);
            JujutsuSkillNetworkFix.RegisterExtraSkills(BodyPrefab);
            JujutsuExtraSkillCooldowns.Apply(BodyPrefab);

            JujutsuReverseCursed.Attach(BodyPrefab, new JujutsuReverseProfile
            {
                HealRate = 0.09f,
                FocusSeconds = 0.45f,
                RentPerSecond = 11f,
                BankCap = 0.4f,
                BankFill = 0.5f,
                Mobile = true,
                MobileSpeed = 0.55f,
                Icon = GojoAssets.ReverseCursedIcon,
                Accent = GojoAssets.Blue,
                TokenPrefix = "CODEX_GOJO_"
            });
            JujutsuNewcomers.AddStanceStrip(BodyPrefab, "Gojo",
                "CODEX_GOJO_STANCE_NAME", "CODEX_GOJO_STANCE_DESCRIPTION",
                GojoAssets.StanceInwardIcon);
            JujutsuNewcomers.ShowSlotsInCharacterSelect(BodyPrefab);
        }

        /// <summary>
        /// The family is assigned through the backing field _skillFamily and registered in the
        /// content pack, so callers only add variants to it.
        /// </summary>
        private static GenericSkill CreateSkillSlot(string slotName)
        {
            GenericSkill slot = BodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = BodyName + slotName + "Family";
            family.variants = System.Array.Empty<SkillFamily.Variant>();
            slot._skillFamily = family;
            JujutsuContentPack.SkillFamilies.Add(family);
            return slot;
        }

        /// <summary>
        /// Type choice: groundedOnly wins; otherwise any positive flat or fractional cost gives a
        /// CursedEnergySkillDef, and no cost gives a plain SkillDef.
        /// </summary>
        private static SkillDef CreateSkillDef(string name, string nameToken, string descriptionToken, Sprite icon, System.Type activationState, string stateMachine, float cooldown, InterruptPriority interruptPriority, bool isCombatSkill, float energyCost = 0f, bool groundedOnly = false, float energyCostFraction = 0f, bool mustKeyPress = true, JujutsuStockFamily family = JujutsuStockFamily.None)
        {
            SkillDef skill;
            if (groundedOnly)
                skill = ScriptableObject.CreateInstance<GroundedCursedEnergySkillDef>();
            else
                skill = (energyCost > 0f || energyCostFraction > 0f)
                    ? ScriptableObject.CreateInstance<CursedEnergySkillDef>()
                    : ScriptableObject.CreateInstance<SkillDef>();
            // Costs are copied only when the chosen type is a CursedEnergySkillDef; a plain
            // SkillDef ignores both cost arguments.
            if (skill is CursedEnergySkillDef metered)
            {
                metered.energyCost = energyCost;
                metered.energyCostFraction = energyCostFraction;
            }
            skill.name = name;
            skill.skillName = name;
            skill.skillNameToken = nameToken;
            skill.skillDescriptionToken = descriptionToken;
            skill.icon = icon;
            skill.activationState = new SerializableEntityStateType(activationState);
            skill.activationStateMachineName = stateMachine;
            skill.interruptPriority = interruptPriority;
            skill.baseRechargeInterval = cooldown;
            // One-charge defaults that callers such as red and dash overwrite after this returns.
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true;
            skill.resetCooldownTimerOnUse = false;
            // Combat skills start their cooldown when their state ends; non-combat skills start it
            // on activation.
            skill.beginSkillCooldownOnSkillEnd = isCombatSkill;
            skill.canceledFromSprinting = false;
            skill.cancelSprintingOnActivation = true;
            skill.forceSprintDuringState = false;
            skill.mustKeyPress = mustKeyPress;
            skill.isCombatSkill = isCombatSkill;
            skill.keywordTokens = System.Array.Empty<string>();
            JujutsuContentPack.SkillDefs.Add(skill);
            // Every SkillDef is declared, including those with JujutsuStockFamily.None.
            JujutsuExtraSkillCooldowns.DeclareFamily(skill, family);
            return skill;
        }

        private static void AddSkill(SkillFamily family, SkillDef skillDef)
        {
            // Grows the array by one and writes the new variant at the end, so the variant order
            // follows the order of the calls.
            System.Array.Resize(ref family.variants, family.variants.Length + 1);
            family.variants[family.variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }

        private static void AddSkillFirst(SkillFamily family, SkillDef skillDef)
        {
            // Builds a new array with the new variant at index 0 and the old variants shifted up
            // by one.
            SkillFamily.Variant[] variants = new SkillFamily.Variant[family.variants.Length + 1];
            variants[0] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
            System.Array.Copy(family.variants, 0, variants, 1, family.variants.Length);
            family.variants = variants;
        }

        private static void CreateMaster()
        {
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            // Without the source, MasterPrefab stays null and nothing is added to MasterPrefabs.
            if (!source) { Plugin.Log.LogWarning("master: CommandoMonsterMaster missing doppelganger=off"); return; }
            MasterPrefab = PrefabAPI.InstantiateClone(source, MasterName);
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
            JujutsuContentPack.MasterPrefabs.Add(MasterPrefab);
        }

        private static void CreateSurvivorDef()
        {
            GameObject displaySource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay");
            // The false argument clones the display without network registration. If Commando's
            // display is missing, the survivor ends up with a null displayPrefab.
            GameObject displayPrefab = displaySource
                ? PrefabAPI.InstantiateClone(displaySource, "GojoSatoruDisplay", false) : null;
            if (displayPrefab)
            {
                // The display gets the brighter emission branch of RecolorModel.
                RecolorModel(displayPrefab, true);
                Model.Apply(displayPrefab);
                NoItemDisplaysController.Apply(displayPrefab);
                DisplaySoundSilencer.Apply(displayPrefab, "Gojo");
                Visuals.GojoExtraSkins.RegisterOnPrefab(displayPrefab);
                displayPrefab.AddComponent<Visuals.GojoOutfitBuilder>();
            }
            else Plugin.Log.LogWarning("display: CommandoDisplay missing preview=empty");

            // References BodyPrefab, so this must run after CreateBody.
            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            SurvivorDef.name = "sdGojoSatoru";
            SurvivorDef.cachedName = "GojoSatoru";
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = displayPrefab;
            SurvivorDef.primaryColor = GojoAssets.Infinity;
            SurvivorDef.displayNameToken = "CODEX_GOJO_NAME";
            SurvivorDef.descriptionToken = "CODEX_GOJO_DESCRIPTION";
            SurvivorDef.outroFlavorToken = "CODEX_GOJO_OUTRO_FLAVOR";
            SurvivorDef.mainEndingEscapeFailureFlavorToken = "CODEX_GOJO_OUTRO_FAILURE";
            SurvivorDef.desiredSortPosition = 90f;
            JujutsuContentPack.SurvivorDefs.Add(SurvivorDef);

            // Register replaces any earlier entry with key "Gojo". SpawnLine is a lambda, so
            // GojoAssets.SpawnVoice is read when it is called, not now.
            JujutsuCharacters.Register(new JujutsuCharacter
            {
                Key = "Gojo",
                BodyPrefix = "GojoSatoru",
                MenuOrder = 1,
                Guide = GojoGuide.Build,
                EnergyRegenScale = 1.5f,
                EnergyRegenScalePerLevel = 0f,
                ActiveIncomeParity = 1f,
                Survivor = SurvivorDef,
                EnergyColour = GojoAssets.Blue,
                MenuSkin = "UNIFORM",
                SpawnLine = () => GojoAssets.SpawnVoice,
                FlashVoice = p => GojoAssets.TryPlayVoice(p, 1f),
                EffortVoice = GojoAssets.TryPlayVoice,
                ThrowsBlackFlash = true
            });
        }

        /// <summary>
        /// Adds the activation states used above together with other Gojo state types that no
        /// SkillDef here points to.
        /// </summary>
        private static void RegisterStates()
        {
            JujutsuContentPack.EntityStates.Add(typeof(ReversalRedState));
            JujutsuContentPack.EntityStates.Add(typeof(ReversalRedFlightState));
            JujutsuContentPack.EntityStates.Add(typeof(LapseBlueState));
            JujutsuContentPack.EntityStates.Add(typeof(HollowPurpleState));
            JujutsuContentPack.EntityStates.Add(typeof(HollowPurpleProjectileState));
            JujutsuContentPack.EntityStates.Add(typeof(GojoJabState));
            JujutsuContentPack.EntityStates.Add(typeof(GojoKickState));
            JujutsuContentPack.EntityStates.Add(typeof(DomainExpansionState));
            JujutsuContentPack.EntityStates.Add(typeof(GojoDashState));
            JujutsuContentPack.EntityStates.Add(typeof(GojoCastHoldState));
        }

        /// <summary>
        /// A static initializer, so it runs before Initialize. If JujutsuConfig.GojoModelScale is
        /// still null at that moment, the scale falls back to 1.15.
        /// </summary>
        private static readonly Visuals.MixamoCharacterModel Model = new Visuals.MixamoCharacterModel(
            "Gojo", "gojo-formal.model", "satoru",
            JujutsuConfig.GojoModelScale != null ? JujutsuConfig.GojoModelScale.Value : 1.15f,
            "gojo.anim");

        /// <summary>
        /// Returns without change when the prefab has no CharacterModel.
        /// </summary>
        private static void RecolorModel(GameObject prefab, bool display)
        {
            CharacterModel model = prefab.GetComponentInChildren<CharacterModel>();
            if (!model) return;
            var infos = model.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
            {
                Material source = infos[i].defaultMaterial;
                if (!source) continue;
                // Each material is cloned, so the shared source material is left as it was, and
                // entries with no material are skipped.
                Material clone = Object.Instantiate(source);
                clone.name = "matGojoRuntime" + i;
                // Every third renderer (indices 0, 3, 6, …) gets the near-black cloth, and the
                // rest (1, 2, 4, 5, …) get the pale blue-grey.
                Color cloth = (i % 3 == 0) ? new Color(0.015f, 0.02f, 0.035f) : new Color(0.72f, 0.84f, 0.92f);
                if (clone.HasProperty("_Color")) clone.SetColor("_Color", cloth);
                if (clone.HasProperty("_MainColor")) clone.SetColor("_MainColor", cloth);
                // Each colour or power is written only when the shader has that property. Emission
                // is Blue ×1.3 with power 2 for the display, and ×0.8 with power 1 in play.
                if (clone.HasProperty("_EmColor")) clone.SetColor("_EmColor", GojoAssets.Blue * (display ? 1.3f : 0.8f));
                if (clone.HasProperty("_EmPower")) clone.SetFloat("_EmPower", display ? 2f : 1f);
                infos[i].defaultMaterial = clone;
            }
            model.baseRendererInfos = infos;
        }
    }
}
