/*
 * Builds a summonable ally for Risk of Rain 2 by cloning Commando's body and monster master
 * prefabs, replacing their skills, AI drivers and components, and registering the results with
 * JujutsuContentPack. Initialize must run before any summon. It builds the body before the master
 * because the master points at BodyPrefab, and a failure anywhere rolls back the registered
 * content and nulls both prefabs. Summon and SummonGuardian spawn from MasterPrefab on the server
 * only, and return null while the build is missing. An owner's earlier copies are dismissed first,
 * and timed summons carry ShikigamiLifetime, which ends them through Dismiss.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Mahoraga: his body, his four skills, and the ally master summoned
    /// for his owner.
    /// </summary>
    internal static class MahoragaSummon
    {
        internal const string BodyName = "MahoragaBody";
        internal const string MasterName = "MahoragaMaster";
        /// <summary>
        /// Seconds a summon lasts when it is not made with stayPut; Summon hands this to
        /// ShikigamiLifetime.Configure.
        /// </summary>
        internal const float Lifetime = 40f;
        internal const float EnergyCost = 90f;
        /// <summary>
        /// Upper distance for both the claw and brace drivers, so bracing covers the same range in
        /// which the claw can fire.
        /// </summary>
        internal const float ClawBand = 5.5f;
        /// <summary>
        /// Where Charge opens. Also the ceiling of CloseIn's walk band, so
        /// that band and Charge meet at one number.
        /// </summary>
        private const float ChargeOpensAt = 13f;
        /// <summary>
        /// The upper edge of CloseIn's band, the same as where Charge opens.
        /// </summary>
        private const float CloseInBand = ChargeOpensAt;
        /// <summary>
        /// Serves twice: as the pursue driver's outer edge and as the body's vision distance. Past
        /// it only the forget driver still matches an enemy.
        /// </summary>
        internal const float PursuitBand = 50f;
        /// <summary>
        /// Outer edge of holdNearSummoner; beyond it the regroup drivers take over.
        /// </summary>
        private const float SummonerBand = 10f;
        /// <summary>
        /// Outer edge of the walking regroupNear driver; beyond it the sprinting regroup driver
        /// matches.
        /// </summary>
        private const float RegroupWalkBand = 20f;
        /// <summary>
        /// The three dwell values are passed to Driver as driverUpdateTimerOverride, which sets how
        /// long the AI keeps a driver before choosing again.
        /// </summary>
        private const float MoveDwell = 0.3f;
        private const float SlashDwell = 0.15f;
        private const float ForgetDwell = 0.05f;
        /// <summary>
        /// Name of the child under CharacterModel that MatchHurtBoxesToWhatIsDrawn measures; if it
        /// is absent, the hurtboxes keep Commando's size.
        /// </summary>
        private const string ImportedModelName = "MahoragaImportedModel";

        /// <summary>
        /// Applied to the cloned body in CreateBody, before the hurtbox matching that looks for the
        /// imported model.
        /// </summary>
        private static readonly MixamoCharacterModel Model =
            new MixamoCharacterModel("Mahoraga", "mahoraga.model", "mahoraga", 1f, "mahoraga.anim");

        /// <summary>
        /// Null until CreateBody runs and again after a failed build; CreateMaster, Summon and
        /// DismissExisting all read it.
        /// </summary>
        internal static GameObject BodyPrefab { get; private set; }
        internal static GameObject MasterPrefab { get; private set; }

        /// <summary>
        /// Builds everything once. Body comes before master because CreateMaster assigns BodyPrefab
        /// to the cloned master.
        /// </summary>
        internal static void Initialize()
        {
            // The mark records how far the content pack has been filled, so a failure can drop
            // only what this build added.
            var mark = JujutsuContentPack.MarkContent();

            try
            {
                RegisterStates();
                MahoragaBuffs.Register();
                CreateBody();
                CreateMaster();
                MahoragaStature.Initialize();
                MahoragaInheritance.InstallStealGuard();
            }
            catch (Exception ex)
            {
                // A null result leaves the " dropped=" part out of the log line.
                string dropped = JujutsuContentPack.RollBackTo(mark);
                Plugin.Log.LogError(
                    "mahoraga: build failed summon=off" + (dropped == null ? string.Empty : " dropped=" + dropped) + " ex=" + ex);
                // Nulling both prefabs makes Summon and SummonGuardian return null instead of
                // spawning a half-built character.
                BodyPrefab = null;
                MasterPrefab = null;
            }
        }

        private static void RegisterStates()
        {
            // The four skill states appear here alongside the summon and counter states, so every
            // state the skills name is known to the content pack.
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaSummonState));
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaClawState));
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaBladeState));
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaChargeState));
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaWorldSlashState));
            JujutsuContentPack.EntityStates.Add(typeof(MahoragaCounterState));
        }

        private static void CreateBody()
        {
            // The Commando body is the base clone; without it the build throws and Initialize
            // rolls back.
            var host = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            if (!host)
            {
                throw new InvalidOperationException("CommandoBody was not found; Mahoraga cannot be built.");
            }

            BodyPrefab = PrefabAPI.InstantiateClone(host, BodyName);

            // Skill slots left over from Commando are removed right after cloning, before any of
            // this character's own setup.
            InheritedSkins.DropForeignSkillSlots(BodyPrefab);

            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "CODEX_MAHORAGA_NAME";
            body.subtitleNameToken = "CODEX_MAHORAGA_SUBTITLE";
            body.bodyColor = new Color(0.35f, 0.33f, 0.3f);
            // Health grows by 240 per level, so at level 2 the base maximum is 800 + 240 = 1040.
            body.baseMaxHealth = 800f;
            body.levelMaxHealth = 240f;
            body.baseRegen = 4f;
            body.levelRegen = 0.8f;
            body.baseDamage = 20f;
            body.levelDamage = 4f;
            body.baseArmor = 20f;
            body.baseMoveSpeed = 11f;
            body.baseAcceleration = 45f;
            body.baseJumpCount = 1;
            // Marks the body as a champion-class character.
            body.isChampion = true;
            body.baseVisionDistance = PursuitBand;

            // The portrait is assigned only when the asset is loaded; otherwise the inherited icon
            // stays.
            if (MahoragaAssets.Portrait)
            {
                body.portraitIcon = MahoragaAssets.Portrait;
            }

            MahoragaLogbook.Attach(BodyPrefab);
            // The expansion requirement is added only when the expansion definition exists.
            if (JujutsuExpansion.Def)
            {
                var expansionNote = BodyPrefab.AddComponent<ExpansionRequirementComponent>();
                expansionNote.requiredExpansion = JujutsuExpansion.Def;
            }

            // Order matters here: the model must be in place before the hurtboxes can be measured
            // against it.
            Model.Apply(BodyPrefab);
            NoItemDisplaysController.ApplyKeepingOverlays(BodyPrefab);
            MatchHurtBoxesToWhatIsDrawn();
            LetHimTurn();
            LetHimArriveAlready();

            BodyPrefab.AddComponent<MahoragaAdaptation>();
            BodyPrefab.AddComponent<MahoragaAirFacing>();
            BodyPrefab.AddComponent<MahoragaCombo>();
            BodyPrefab.AddComponent<MahoragaAura>();
            BodyPrefab.AddComponent<MahoragaWheel>();
            BodyPrefab.AddComponent<MahoragaPlume>();

            // Skills are rebuilt last, after all added components, and the finished body is then
            // registered.
            GiveHimHisOwnSkills();
            JujutsuContentPack.BodyPrefabs.Add(BodyPrefab);
        }

        /// <summary>
        /// Finds the first state machine named "Body" and makes its initial state equal to its main
        /// state, so the body starts in its main state instead of the initial state inherited from
        /// Commando. Only the first match is changed. If none exists, a warning is logged and the
        /// inherited arrival stays.
        /// </summary>
        private static void LetHimArriveAlready()
        {
            foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>())
            {
                if (machine.customName != "Body")
                {
                    continue;
                }

                var was = machine.initialStateType.stateType != null ? machine.initialStateType.stateType.Name : "nothing";
                machine.initialStateType = machine.mainStateType;
                Plugin.Log.LogInfo(
                    "body machine: initial state replaced was=" + was +
                    " now=" + (machine.mainStateType.stateType != null ? machine.mainStateType.stateType.Name : "nothing"));
                return;
            }

            Plugin.Log.LogWarning("body machine: missing name=Body arrival=commando");
        }

        /// <summary>
        /// Raises turning to at least 240 degrees per second while keeping any faster inherited
        /// value, so an inherited 180 becomes 240. It also turns off pitch tracking. Inherited
        /// values are logged first for comparison.
        /// </summary>
        private static void LetHimTurn()
        {
            var direction = BodyPrefab.GetComponent<CharacterDirection>();
            if (!direction)
            {
                return;
            }

            Plugin.Log.LogInfo(
                "direction: inherited turnSpeed=" + direction.turnSpeed.ToString("0.#") + "deg/s " +
                "directPitch=" + direction.shouldDirectPitch + " " +
                "driveFromRoot=" + direction.driveFromRootRotation);
            direction.turnSpeed = Mathf.Max(direction.turnSpeed, 240f);
            direction.shouldDirectPitch = false;
        }

        /// <summary>
        /// Every inherited GenericSkill is destroyed at once so that the four slots built next are
        /// the only ones on the body. The utility runs on the "Body" state machine and the other
        /// three on the default "Weapon" machine. Cooldowns are 0.35, 6, 8 and 14 seconds.
        /// </summary>
        private static void GiveHimHisOwnSkills()
        {
            foreach (var inherited in BodyPrefab.GetComponents<GenericSkill>())
            {
                UnityEngine.Object.DestroyImmediate(inherited);
            }

            var locator = BodyPrefab.GetComponent<SkillLocator>();
            locator.primary = Slot("MahoragaPrimary",
                Skill<SkillDef>("MahoragaClaw", "CLAW", typeof(MahoragaClawState), 0.35f));
            locator.secondary = Slot("MahoragaSecondary",
                Skill<SkillDef>("MahoragaBlade", "BLADE", typeof(MahoragaBladeState), 6f));
            locator.utility = Slot("MahoragaUtility",
                Skill<SkillDef>("MahoragaCharge", "CHARGE", typeof(MahoragaChargeState), 8f, "Body"));
            locator.special = Slot("MahoragaSpecial",
                Skill<MahoragaAdaptedSkillDef>("MahoragaWorldSlash", "WORLDSLASH", typeof(MahoragaWorldSlashState), 14f));
        }

        /// <summary>
        /// Creates a SkillDef of type T and registers it. Token names come from the token, so
        /// "CLAW" yields CODEX_MAHORAGA_CLAW_NAME and CODEX_MAHORAGA_CLAW_DESCRIPTION. Each skill
        /// holds one stock, starts its cooldown only when the skill ends, and fires while the
        /// button is held because a fresh key press is not required.
        /// </summary>
        private static SkillDef Skill<T>(string name, string token, Type activationState, float cooldown, string stateMachine = "Weapon") where T : SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = "CODEX_MAHORAGA_" + token + "_NAME";
            def.skillDescriptionToken = "CODEX_MAHORAGA_" + token + "_DESCRIPTION";
            def.activationState = new EntityStates.SerializableEntityStateType(activationState);
            def.activationStateMachineName = stateMachine;
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.beginSkillCooldownOnSkillEnd = true;
            def.canceledFromSprinting = false;
            def.fullRestockOnAssign = true;
            def.interruptPriority = EntityStates.InterruptPriority.Skill;
            def.isCombatSkill = true;
            def.mustKeyPress = false;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.keywordTokens = Array.Empty<string>();
            JujutsuContentPack.SkillDefs.Add(def);
            return def;
        }

        /// <summary>
        /// Wraps a single skill in a one-variant family named name plus "Family", registers it, and
        /// adds a GenericSkill that holds it. The family field is set directly on the new
        /// component.
        /// </summary>
        private static GenericSkill Slot(string name, SkillDef skill)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) }
            };
            JujutsuContentPack.SkillFamilies.Add(family);

            var slot = BodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = name;
            slot._skillFamily = family;
            return slot;
        }

        /// <summary>
        /// Clones Commando's monster master and points it at BodyPrefab, which must already exist.
        /// It then replaces the AI setup and adds the behaviour components before registering the
        /// master.
        /// </summary>
        private static void CreateMaster()
        {
            var host = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
            if (!host)
            {
                throw new InvalidOperationException("CommandoMonsterMaster was not found; Mahoraga cannot be summoned.");
            }

            MasterPrefab = PrefabAPI.InstantiateClone(host, MasterName);
            MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;

            KeepHimPointedAtHisSummoner();

            TellHimHowToLook();
            GiveHimHisOwnDrivers();
            MasterPrefab.AddComponent<MahoragaUnreachableTargets>();

            MasterPrefab.AddComponent<MahoragaGuard>();

            MasterPrefab.AddComponent<MahoragaLeash>();
            MasterPrefab.AddComponent<MahoragaDefiance>();
            MasterPrefab.AddComponent<MahoragaAiReport>();
            MasterPrefab.AddComponent<MahoragaOutOfBounds>();
            MasterPrefab.AddComponent<MahoragaInheritance>();
            JujutsuContentPack.MasterPrefabs.Add(MasterPrefab);
        }

        private static void KeepHimPointedAtHisSummoner()
        {
            // AIOwnership is added only when the clone lacks one, so the master never carries two.
            if (!MasterPrefab.GetComponent<AIOwnership>())
            {
                MasterPrefab.AddComponent<AIOwnership>();
            }
        }

        /// <summary>
        /// Logs the inherited AI senses and then overrides them. The AI sees enemies at any range
        /// but not through walls, copies the leader's target at most every 1.5 seconds, and ignores
        /// hits from friendlies.
        /// </summary>
        private static void TellHimHowToLook()
        {
            var ai = MasterPrefab.GetComponent<BaseAI>();

            if (!ai)
            {
                Plugin.Log.LogWarning("master: BaseAI missing senses=commando");
                return;
            }

            Plugin.Log.LogInfo(
                "senses: inherited " +
                "aimDamp=" + ai.aimVectorDampTime.ToString("0.###") + " " +
                "aimMaxSpeed=" + ai.aimVectorMaxSpeed.ToString("0.#") + " " +
                "fullVision=" + ai.fullVision + " xray=" + ai.xrayVision + " " +
                "copyLeaderTarget=" + ai.copyLeaderTarget + " " +
                "leaderTargetCooldown=" + ai.leaderTargetCooldown.ToString("0.##") + " " +
                "enemyAttention=" + ai.enemyAttentionDuration.ToString("0.##") + " " +
                "followRing=" + ai.followPattern.minHorizontalDistance.ToString("0.#") +
                "-" + ai.followPattern.maxHorizontalDistance.ToString("0.#"));

            ai.fullVision = true;
            ai.xrayVision = false;
            ai.copyLeaderTarget = true;
            ai.leaderTargetCooldown = 1.5f;
            ai.neverRetaliateFriendlies = true;

            // Aim limits only tighten: maximum aim speed becomes at least 240 and damp time at
            // most 0.12, so a faster or snappier inherited value is kept.
            ai.aimVectorMaxSpeed = Mathf.Max(ai.aimVectorMaxSpeed, 240f);
            ai.aimVectorDampTime = Mathf.Min(ai.aimVectorDampTime, 0.12f);

            // Following settles 4 to 7 metres from the leader horizontally, with no vertical band.
            ai.followPattern.minHorizontalDistance = 4f;
            ai.followPattern.maxHorizontalDistance = 7f;
            ai.followPattern.minVerticalDistance = 0f;
            ai.followPattern.maxVerticalDistance = 0f;
        }

        private static void GiveHimHisOwnDrivers()
        {
            // The cloned Commando master brings his own skill drivers
            foreach (var inherited in MasterPrefab.GetComponents<AISkillDriver>())
            {
                // The base AI takes the first driver whose conditions match, so a leftover
                // Commando driver would outrank the new ones.
                UnityEngine.Object.DestroyImmediate(inherited);
            }

            // Priority is the order added: the weapons first, then the
            // locomotion drivers
            Driver("worldSlash", SkillSlot.Special, 8f, 45f, AISkillDriver.MovementType.Stop, requiresLoS: false, dwell: SlashDwell, target: AISkillDriver.TargetType.CurrentEnemy);
            // Worked case at 10 m with line of sight: worldSlash is skipped unless the special is
            // ready. Blade (0–9), charge (from 13), claw and brace (0–5.5) miss, so closeIn walks
            // in. At 30 m, charge fires if ready and within its maximum; otherwise pursue sprints.
            // Past 50 m, forget clears the enemy. With no enemy, the enemy-targeted drivers cannot
            // match and the leader drivers decide.
            Driver("blade", SkillSlot.Secondary, 0f, 9f, AISkillDriver.MovementType.Stop, requiresLoS: true, target: AISkillDriver.TargetType.CurrentEnemy);
            Driver("charge", SkillSlot.Utility, ChargeOpensAt, MahoragaChargeState.MaximumDistance, AISkillDriver.MovementType.ChaseMoveTarget,
                requiresLoS: true, target: AISkillDriver.TargetType.CurrentEnemy);
            Driver("claw", SkillSlot.Primary, 0f, ClawBand, AISkillDriver.MovementType.Stop, requiresLoS: false, target: AISkillDriver.TargetType.CurrentEnemy);
            // Brace has no skill, so it matches inside claw range whenever the claw is cooling
            // down and holds him still instead of letting closeIn push on.
            Driver("brace", SkillSlot.None, 0f, ClawBand, AISkillDriver.MovementType.Stop, target: AISkillDriver.TargetType.CurrentEnemy);
            // CloseIn's upper edge equals where charge opens, so the walking band and the charge
            // band meet at 13 metres.
            Driver("closeIn", SkillSlot.None, 0f, CloseInBand, AISkillDriver.MovementType.ChaseMoveTarget,
                selectionLoS: true, dwell: MoveDwell, ignoreNodeGraph: true);
            Driver("pursue", SkillSlot.None, 0f, PursuitBand, AISkillDriver.MovementType.ChaseMoveTarget, sprint: true, dwell: MoveDwell);
            // With an unbounded range, this catches any enemy that no earlier driver matched and
            // clears it on the next driver selection.
            Driver("forget", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.Stop, dwell: ForgetDwell, forgetTarget: true);
            // The three leader drivers form nested bands: hold within 10 m, walk back within 20 m,
            // and sprint back from anywhere farther.
            Driver("holdNearSummoner", SkillSlot.None, 0f, SummonerBand, AISkillDriver.MovementType.FollowOwner, selectionLoS: true, ignoreNodeGraph: true, dwell: MoveDwell, target: AISkillDriver.TargetType.CurrentLeader,
                aim: AISkillDriver.AimType.AtMoveTarget);
            Driver("regroupNear", SkillSlot.None, 0f, RegroupWalkBand, AISkillDriver.MovementType.FollowOwner, target: AISkillDriver.TargetType.CurrentLeader,
                aim: AISkillDriver.AimType.AtMoveTarget, dwell: MoveDwell);
            Driver("regroup", SkillSlot.None, 0f, float.PositiveInfinity, AISkillDriver.MovementType.FollowOwner, sprint: true, dwell: MoveDwell, target: AISkillDriver.TargetType.CurrentLeader,
                aim: AISkillDriver.AimType.AtMoveTarget);

            // The summary line repeats the bands actually assigned above, in priority order.
            Plugin.Log.LogInfo(
                "drivers: far-to-near worldSlash=8-45 slashLoS=off " +
                "blade=0-9 " +
                "charge=" + ChargeOpensAt.ToString("0.#") + "-" + MahoragaChargeState.MaximumDistance.ToString("0.#") + " " +
                "claw=0-" + ClawBand.ToString("0.#") + " brace=0-" + ClawBand.ToString("0.#") + " " +
                "closeIn=0-" + CloseInBand.ToString("0.#") + " closeInMode=walk,noNodeGraph " +
                "pursue=0-" + PursuitBand.ToString("0.#") + " forget=beyond " +
                "hold=0-" + SummonerBand.ToString("0.#") + " holdMode=follow " +
                "regroupNear=0-" + RegroupWalkBand.ToString("0.#") + " regroup=beyond " +
                "utility=charge leap=off walkArrival=MahoragaGuard");
        }

        /// <summary>
        /// Adds one AISkillDriver with every gate opened except those passed in. Health fractions
        /// use infinite bounds, so health never blocks selection, and the driver can be picked any
        /// number of times. A skill slot makes the driver require that skill ready and hold its
        /// button. SkillSlot.None abstains from buttons and only moves.
        /// </summary>
        private static AISkillDriver Driver(string name, SkillSlot slot, float minimumDistance, float maximumDistance,
            AISkillDriver.MovementType movement, bool requiresLoS = false, bool sprint = false, bool selectionLoS = false,
            float dwell = -1f, bool ignoreNodeGraph = false, bool forgetTarget = false, float moveInputScale = 1f,
            AISkillDriver.TargetType target = AISkillDriver.TargetType.CurrentEnemy, AISkillDriver.AimType aim = AISkillDriver.AimType.AtCurrentEnemy)
        {
            var driver = MasterPrefab.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.requiredSkill = null;
            driver.requireSkillReady = slot != SkillSlot.None;
            driver.requireEquipmentReady = false;
            driver.minUserHealthFraction = float.NegativeInfinity;
            driver.maxUserHealthFraction = float.PositiveInfinity;
            driver.minTargetHealthFraction = float.NegativeInfinity;
            driver.maxTargetHealthFraction = float.PositiveInfinity;
            driver.minDistance = minimumDistance;
            driver.maxDistance = maximumDistance;
            // Either flag gates selection on line of sight, but only requiresLoS also gates
            // firing.
            driver.selectionRequiresTargetLoS = requiresLoS || selectionLoS;
            driver.selectionRequiresOnGround = false;
            driver.selectionRequiresAimTarget = false;
            driver.maxTimesSelected = -1;
            driver.moveTargetType = target;
            driver.activationRequiresTargetLoS = requiresLoS;
            driver.activationRequiresAimTargetLoS = false;
            driver.activationRequiresAimConfirmation = false;
            driver.movementType = movement;
            driver.moveInputScale = moveInputScale;
            driver.aimType = aim;
            driver.ignoreNodeGraph = ignoreNodeGraph;
            driver.shouldSprint = sprint;
            driver.shouldFireEquipment = false;
            driver.shouldTapButton = false;
            driver.buttonPressType = slot == SkillSlot.None
                ? AISkillDriver.ButtonPressType.Abstain
                : AISkillDriver.ButtonPressType.Hold;
            // With the default of -1, the AI keeps its usual reselection timer.
            driver.driverUpdateTimerOverride = dwell;
            driver.resetCurrentEnemyOnNextDriverSelection = forgetTarget;
            driver.noRepeat = false;
            driver.aimVectorDampTimeOverride = -1f;
            driver.aimVectorMaxSpeedOverride = -1f;
            return driver;
        }

        /// <summary>
        /// Scales the rig, which carries the hurtbox parents, to the height of the imported drawn
        /// model. The imported child is then counter-scaled so the drawn model itself keeps its
        /// size. If either part is missing, or either measured height is under 0.01, nothing
        /// changes. The hurtbox array is only counted for the log.
        /// </summary>
        private static void MatchHurtBoxesToWhatIsDrawn()
        {
            var model = BodyPrefab.GetComponentInChildren<CharacterModel>(true);
            var imported = model ? model.transform.Find(ImportedModelName) : null;
            if (!model || !imported)
            {
                Plugin.Log.LogWarning("hurtboxes: imported model missing under CharacterModel size=commando");
                return;
            }

            var hurtBoxes = BodyPrefab.GetComponentsInChildren<HurtBox>(true);
            // The rig is measured without the imported branch, and both heights are taken in
            // CharacterModel space so they compare directly.
            var rigHeight = Spread(model.transform, imported, model.transform);
            var drawnHeight = Spread(imported, null, model.transform);
            if (rigHeight < 0.01f || drawnHeight < 0.01f)
            {
                Plugin.Log.LogWarning(
                    "hurtboxes: bad measure count=" + hurtBoxes.Length + " " +
                    "rigHeight=" + rigHeight.ToString("0.00") + " drawnHeight=" + drawnHeight.ToString("0.00") + " " +
                    "action=skip");
                return;
            }

            // The rig, its child hurtbox parents, and the imported model
            // scale together.
            var factor = drawnHeight / rigHeight;
            // Example: rig 1.8 and drawn 3.6 give a factor of 2. The model doubles while the
            // imported scale and offset halve, so the drawn model stays the same size in the world
            // and the hurtboxes double.
            model.transform.localScale *= factor;
            imported.localScale /= factor;
            imported.localPosition /= factor;
            Plugin.Log.LogInfo(
                "hurtboxes: rig scaled count=" + hurtBoxes.Length + " " +
                "rigHeight=" + rigHeight.ToString("0.00") + " drawnHeight=" + drawnHeight.ToString("0.00") + " " +
                "scale=" + factor.ToString("0.00") + "x");
        }

        /// <summary>
        /// Returns the vertical extent of a branch's transforms in the root's local space. It skips
        /// the except subtree (including except itself) and any node named with the "IDS_" prefix.
        /// A single node, or no nodes, yields 0.
        /// </summary>
        private static float Spread(Transform branch, Transform except, Transform root)
        {
            var lo = float.PositiveInfinity;
            var hi = float.NegativeInfinity;
            foreach (var node in branch.GetComponentsInChildren<Transform>(true))
            {
                if (!node || (except && node.IsChildOf(except)) || node.name.StartsWith("IDS_", StringComparison.Ordinal))
                {
                    continue;
                }

                var height = root.InverseTransformPoint(node.position).y;
                lo = Mathf.Min(lo, height);
                hi = Mathf.Max(hi, height);
            }

            return hi > lo ? hi - lo : 0f;
        }

        /// <summary>
        /// Server-only spawn of the ally for an owner. Returns null without a server, an owner, or
        /// a built master. Any earlier copy is dismissed first. The stack value is passed through
        /// to MahoragaStature.Endow.
        /// </summary>
        internal static CharacterMaster Summon(CharacterBody owner, bool stayPut = false, int stack = 0)
        {
            if (!NetworkServer.active || !owner || !MasterPrefab)
            {
                return null;
            }

            // Only one of him may exist per summoner: a fresh summon replaces
            // an earlier one
            DismissExisting(owner.master);

            var aim = owner.characterDirection ? owner.characterDirection.forward : owner.transform.forward;
            // The spawn point starts 4 m ahead of the owner's feet. The ray starts 6 m above it
            // and reaches 20 m down, so ground from 6 m above to 14 m below is found; otherwise
            // the unsnapped point is used.
            var spot = owner.footPosition + aim * 4f;
            if (Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out var landing, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                spot = landing.point;
            }

            // When DomainBarrier.Divides returns anything for this point, the summon falls back to
            // the owner's feet.
            if (DomainBarrier.Divides(owner, spot) != null)
            {
                spot = owner.footPosition;
            }

            var summon = new MasterSummon
            {
                masterPrefab = MasterPrefab,
                position = spot,
                rotation = Quaternion.LookRotation(aim, Vector3.up),
                summonerBodyObject = owner.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = delegate (CharacterMaster called)
                {
                    // Runs before the body spawns. It binds the inheritance component to the
                    // owner's master and gives a non-guardian stature.
                    var performer = called
                        ? called.GetComponent<MahoragaInheritance>()
                        : null;
                    if (performer)
                    {
                        performer.Bind(owner.master);
                    }

                    MahoragaStature.Endow(called, false, stack);
                }
            };

            var mahoraga = summon.Perform();
            if (mahoraga)
            {
                // Permanent summons simply never receive ShikigamiLifetime.
                if (!stayPut)
                {
                    mahoraga.gameObject.AddComponent<ShikigamiLifetime>().Configure(Lifetime);
                }

                Plugin.Log.LogInfo(
                    "summon: owner=" + owner.GetDisplayName() + " " +
                    "pos=" + spot + " " +
                    (stayPut ? "lifetime=permanent" : "lifetime=" + Lifetime.ToString("0") + "s"));
            }

            return mahoraga;
        }

        /// <summary>
        /// Spawns a Monster-team copy with no summoner and guardian stature. No earlier copies are
        /// dismissed and no lifetime is added, so it lasts until something else removes it.
        /// </summary>
        internal static CharacterMaster SummonGuardian(Vector3 position, Quaternion rotation)
        {
            if (!NetworkServer.active || !MasterPrefab)
            {
                return null;
            }

            return new MasterSummon
            {
                masterPrefab = MasterPrefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = delegate (CharacterMaster called)
                {
                    MahoragaStature.Endow(called, true, 0);
                }
            }.Perform();
        }

        /// <summary>
        /// Vanishes the creature — body and master both, without a death.
        /// </summary>
        internal static void Dismiss(CharacterMaster master, string reason)
        {
            if (!NetworkServer.active || !master)
            {
                return;
            }

            // Whether a body existed is read before DestroyBody, purely for the log line.
            bool hadBody = master.GetBody();
            master.DestroyBody();
            UnityEngine.Object.Destroy(master.gameObject);
            Plugin.Log.LogInfo("summon: dismissed reason=" + reason + " body=" + (hadBody ? "gone" : "none") + " death=none");
        }

        /// <summary>
        /// Finds masters that use this body prefab and are owned by the summoner, then dismisses
        /// them. Guardians have no owner and are never matched. Matches are gathered before any are
        /// dismissed, so the instance list is walked before removal begins.
        /// </summary>
        private static void DismissExisting(CharacterMaster summoner)
        {
            if (!summoner || !BodyPrefab)
            {
                return;
            }

            List<CharacterMaster> owned = null;
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || master == summoner)
                {
                    continue;
                }

                if (master.bodyPrefab == BodyPrefab && master.minionOwnership && master.minionOwnership.ownerMaster == summoner)
                {
                    (owned ??= new List<CharacterMaster>()).Add(master);
                }
            }

            if (owned == null)
            {
                return;
            }

            foreach (var old in owned)
            {
                Plugin.Log.LogInfo("summon: previous dismissed adaptations=lost");
                Dismiss(old, "replaced");
            }
        }

        /// <summary>
        /// Counts down on the server in FixedUpdate. At zero, it dismisses its master, or destroys
        /// its own object when there is no master. Configure must follow AddComponent; an
        /// unconfigured timer starts at 0 and ends on the first server tick.
        /// </summary>
        internal sealed class ShikigamiLifetime : MonoBehaviour
        {
            private float remaining;

            internal void Configure(float seconds) => remaining = seconds;

            private void FixedUpdate()
            {
                if (!NetworkServer.active)
                {
                    return;
                }

                remaining -= Time.fixedDeltaTime;
                if (remaining > 0f)
                {
                    return;
                }

                var master = GetComponent<CharacterMaster>();
                if (master)
                {
                    Dismiss(master, "lifetime");
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }
    }

    /// <summary>
    /// The skill is usable only when the base checks pass and MahoragaAdaptation reports the owning
    /// body as adapted; a missing slot counts as not adapted. Because IsReady also checks this, the
    /// worldSlash driver, which requires a ready skill, stays unselected until adaptation.
    /// </summary>
    public class MahoragaAdaptedSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot)
        {
            return base.CanExecute(skillSlot) && Adapted(skillSlot);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return base.IsReady(skillSlot) && Adapted(skillSlot);
        }

        private static bool Adapted(GenericSkill skillSlot)
        {
            return skillSlot
                && MahoragaAdaptation.IsAdapted(skillSlot.characterBody);
        }
    }
}
