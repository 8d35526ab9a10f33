// Stand-in for Risk of Rain 2's own content assets, built in code: Commando, Mercenary and Beetle bodies, their masters and displays, effects, the chest scanner, and the defs the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// The prefabs and defs that the game loads from its asset bundles are built here in code, on
    /// the first call that needs them.
    /// </summary>
    public static class StandInContent
    {
        private static bool built;
        private static GameObject holder;
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<GameObject> bodies = new List<GameObject>();
        private static readonly List<GameObject> masters = new List<GameObject>();
        private static readonly List<GameObject> networked = new List<GameObject>();
        private static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        private static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();

        public static IEnumerable<GameObject> BodyPrefabs { get { Build(); return bodies.ToArray(); } }
        public static IEnumerable<GameObject> MasterPrefabs { get { Build(); return masters.ToArray(); } }
        public static IEnumerable<GameObject> NetworkedPrefabs { get { Build(); return networked.ToArray(); } }
        public static IEnumerable<SkillDef> SkillDefs { get { Build(); return skillDefs.ToArray(); } }
        public static IEnumerable<SkillFamily> SkillFamilies { get { Build(); return skillFamilies.ToArray(); } }
        public static IEnumerable<BuffDef> BuffDefs => RoR2Content.Buffs.all.Concat(DLC1Content.Buffs.all).Concat(DLC2Content.Buffs.all).Concat(DLC3Content.Buffs.all).ToArray();
        public static IEnumerable<ItemDef> ItemDefs => RoR2Content.Items.all.Concat(DLC1Content.Items.all).ToArray();
        public static IEnumerable<EquipmentDef> EquipmentDefs => RoR2Content.Equipment.all.Concat(DLC3Content.Equipment.all).ToArray();

        public static GameObject Find(string name)
        {
            Build();
            return !string.IsNullOrEmpty(name) && prefabs.TryGetValue(name, out GameObject found) && found ? found : null;
        }

        public static GameObject Body(string name) => Find(name);
        public static GameObject Master(string name) => Find(name);
        public static GameObject Display(string name) => Find(name);

        private static void Build()
        {
            // The whole set is rebuilt, with every list cleared, once the holder or any body
            // prefab is gone, so objects found before a rebuild are not the ones these lookups
            // return afterwards.
            if (built && holder && bodies.TrueForAll(b => b)) return;
            built = true;
            prefabs.Clear(); bodies.Clear(); masters.Clear(); networked.Clear(); skillDefs.Clear(); skillFamilies.Clear();
            LayerIndex.Touch();
            Physics.gravity = new Vector3(0f, -30f, 0f);
            holder = StandIn.Engine.PrefabRoot;

            Effect("OmniImpactVFX");
            Effect("SureProcEffect");
            Effect("TracerCommandoDefault");
            GameObject pulse = Effect("ChestScanPulse");
            GameObject scanner = Prefab("ChestScanner");
            scanner.AddComponent<NetworkIdentity>();
            ChestRevealer revealer = scanner.AddComponent<ChestRevealer>();
            revealer.pulseEffectPrefab = pulse;
            networked.Add(scanner);

            Token("COMMANDO_BODY_NAME", "Commando");
            Token("COMMANDO_BODY_SUBTITLE", "Lone Survivor");
            Token("MERC_BODY_NAME", "Mercenary");
            Token("MERC_BODY_SUBTITLE", "The Unbroken");
            Token("BEETLE_BODY_NAME", "Beetle");

            GameObject commando = BodyPrefab(new BodySpec
            {
                name = "CommandoBody", token = "COMMANDO_BODY", color = new Color(0.93f, 0.64f, 0.25f), player = true,
                health = 110f, damage = 12f, armor = 0f, speed = 7f,
                skills = new[]
                {
                    Skill("CommandoBodyFirePistol", "COMMANDO_PRIMARY_NAME", typeof(EntityStates.Commando.CommandoWeapon.FirePistol2), "Weapon", 0f, false),
                    Skill("CommandoBodyFireFMJ", "COMMANDO_SECONDARY_NAME", typeof(EntityStates.Commando.CommandoWeapon.FireFMJ), "Weapon", 3f, false),
                    Skill("CommandoBodyRoll", "COMMANDO_UTILITY_NAME", typeof(EntityStates.Commando.DodgeState), "Body", 4f, true),
                    Skill("CommandoBodyBarrage", "COMMANDO_SPECIAL_NAME", typeof(EntityStates.Commando.CommandoWeapon.FireBarrage), "Weapon", 9f, true),
                },
                children = new[] { "Head", "Chest", "Pelvis", "MuzzleLeft", "MuzzleRight", "HandL", "HandR", "FootL", "FootR", "Gun" },
                hitBoxes = new string[0],
            });
            // Commando's item displays: a small display object on the chest for each item of the game's content.
            commando.GetComponentInChildren<CharacterModel>(true).itemDisplayRuleSet.keyAssetRuleGroups = ItemDefs.Select(item => new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                keyAsset = item,
                displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = Prefab("Display" + item.name), childName = "Chest", localScale = Vector3.one * 0.2f } } },
            }).ToArray();
            // The ammo pack that the Bandolier drops.
            GameObject ammoPack = Prefab("AmmoPack");
            // The pack gets only a network identity, a team filter and an AmmoPickup, with no
            // collider or model, unlike the game's ammo pack.
            ammoPack.AddComponent<NetworkIdentity>();
            ammoPack.AddComponent<TeamFilter>();
            ammoPack.AddComponent<AmmoPickup>();
            networked.Add(ammoPack);
            GameObject merc = BodyPrefab(new BodySpec
            {
                name = "MercBody", token = "MERC_BODY", color = new Color(0.42f, 0.82f, 0.93f), player = true,
                health = 110f, damage = 12f, armor = 20f, speed = 7f,
                skills = new[]
                {
                    Skill("MercGroundLight", "MERC_PRIMARY_NAME", typeof(EntityStates.Merc.Weapon.GroundLight2), "Weapon", 0f, false),
                    Skill("MercBodyWhirlwind", "MERC_SECONDARY_NAME", typeof(EntityStates.Merc.WhirlwindGround), "Weapon", 2.5f, false),
                    Skill("MercBodyAssaulter", "MERC_UTILITY_NAME", typeof(EntityStates.Merc.Assaulter2), "Body", 8f, true),
                    Skill("MercBodyEvis", "MERC_SPECIAL_NAME", typeof(EntityStates.Merc.Evis), "Body", 6f, true),
                },
                children = new[] { "Head", "Chest", "Pelvis", "HandL", "HandR", "FootL", "FootR", "SwordBase", "SwordTip" },
                hitBoxes = new[] { "Sword", "Whirlwind", "Assaulter" },
            });
            GameObject beetle = BodyPrefab(new BodySpec
            {
                name = "BeetleBody", token = "BEETLE_BODY", color = new Color(0.6f, 0.45f, 0.8f), player = false,
                health = 80f, damage = 12f, armor = 0f, speed = 6f, expReward = 20, goldReward = 10,
                skills = new[] { Skill("BeetleBodyHeadbutt", "BEETLE_PRIMARY_NAME", typeof(EntityStates.BeetleMonster.HeadbuttState), "Body", 2f, false) },
                children = new[] { "Head", "Chest", "Pelvis" },
                hitBoxes = new[] { "Headbutt" },
            });

            // A flier: its motor has no gravity, so it holds the height it is placed at.
            Token("VULTURE_BODY_NAME", "Alloy Vulture");
            // The vulture's only skill reuses the Beetle headbutt state with a 3.5 m attack range,
            // while the game's Alloy Vulture attacks from range.
            GameObject vulture = BodyPrefab(new BodySpec
            {
                name = "VultureBody", token = "VULTURE_BODY", color = new Color(0.55f, 0.55f, 0.6f), player = false,
                health = 140f, damage = 15f, armor = 0f, speed = 10f, expReward = 30, goldReward = 15,
                skills = new[] { Skill("VultureBodyPeck", "VULTURE_PRIMARY_NAME", typeof(EntityStates.BeetleMonster.HeadbuttState), "Body", 2f, false) },
                children = new[] { "Head", "Chest", "Pelvis" },
                hitBoxes = new[] { "Headbutt" },
            });
            vulture.GetComponent<CharacterMotor>().gravityScale = 0f;

            // The game's other fliers, built the same way: the Blind Pest's spit and the Greater Wisp's cannon are projectiles,
            // the Lesser Wisp's embers and the Lunar Wisp's guns are bullets.
            void Projectile(string name, float speed)
            {
                GameObject projectile = Prefab(name);
                projectile.AddComponent<NetworkIdentity>();
                projectile.AddComponent<Rigidbody>();
                projectile.AddComponent<SphereCollider>().radius = 0.5f;
                projectile.AddComponent<RoR2.Projectile.ProjectileController>();
                projectile.AddComponent<RoR2.Projectile.ProjectileNetworkTransform>();
                projectile.AddComponent<RoR2.Projectile.ProjectileDamage>();
                projectile.AddComponent<RoR2.Projectile.ProjectileSimple>().desiredForwardSpeed = speed;
                projectile.AddComponent<RoR2.Projectile.ProjectileSingleTargetImpact>().destroyOnWorld = true;
            }
            void Flier(string name, string displayName, Color color, float health, float damage, float speed, Type attack)
            {
                string token = name.ToUpperInvariant() + "_BODY";
                Token(token + "_NAME", displayName);
                GameObject flier = BodyPrefab(new BodySpec
                {
                    name = name + "Body", token = token, color = color, player = false,
                    health = health, damage = damage, armor = 0f, speed = speed, expReward = (uint)(health / 4f), goldReward = (uint)(health / 8f),
                    skills = new[] { Skill(name + "BodyPrimary", name.ToUpperInvariant() + "_PRIMARY_NAME", attack, "Weapon", 2f, false) },
                    children = new[] { "Head", "Chest", "Pelvis" },
                    hitBoxes = new string[0],
                });
                flier.GetComponent<CharacterMotor>().gravityScale = 0f;
                MasterPrefab(name + "Master", flier, 40f);
            }
            Projectile("VerminSpitProjectile", 40f);
            Projectile("WispCannon", 30f);
            Flier("FlyingVermin", "Blind Pest", new Color(0.55f, 0.7f, 0.35f), 80f, 10f, 9f, typeof(EntityStates.FlyingVermin.Weapon.Spit));
            // The Lesser Wisp and the Lunar Chimera reuse Commando's pistol state here rather than
            // attack states of their own as in the game.
            Flier("Wisp", "Lesser Wisp", new Color(0.9f, 0.5f, 0.2f), 35f, 3.5f, 8f, typeof(EntityStates.Commando.CommandoWeapon.FirePistol2));
            Flier("GreaterWisp", "Greater Wisp", new Color(0.8f, 0.3f, 0.2f), 750f, 15f, 5f, typeof(EntityStates.GreaterWispMonster.FireCannons));
            Flier("LunarWisp", "Lunar Chimera", new Color(0.4f, 0.5f, 0.9f), 1500f, 10f, 6f, typeof(EntityStates.Commando.CommandoWeapon.FirePistol2));

            MasterPrefab("CommandoMonsterMaster", commando, 30f);
            MasterPrefab("VultureMaster", vulture, 3.5f);
            MasterPrefab("MercMonsterMaster", merc, 4f);
            MasterPrefab("BeetleMaster", beetle, 3.5f);
            DisplayPrefab("CommandoDisplay", commando);
            DisplayPrefab("MercDisplay", merc);
        }

        private static void Token(string token, string text)
        {
            if (Language.IsTokenInvalid(token)) Language.SetToken(token, text);
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefabs[name] = prefab;
            return prefab;
        }

        private static GameObject Effect(string name)
        {
            GameObject effect = Prefab(name);
            EffectComponent component = effect.AddComponent<EffectComponent>();
            component.lifetime = 1f;
            return effect;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        private static Material MakeMaterial(string name, Color color)
        {
            Material material = new Material(Shader.Find("Hopoo Games/Deferred/Standard"));
            material.name = name;
            material.color = color;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            return material;
        }

        private static SkillDef Skill(string name, string token, Type state, string machine, float cooldown, bool mustKeyPress)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = name;
            def.skillName = name;
            def.skillNameToken = token;
            def.skillDescriptionToken = token.Replace("_NAME", "_DESCRIPTION");
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = cooldown > 0f ? 1 : 0;
            def.mustKeyPress = mustKeyPress;
            def.interruptPriority = cooldown > 0f ? InterruptPriority.Skill : InterruptPriority.Any;
            def.isCombatSkill = machine == "Weapon";
            def.cancelSprintingOnActivation = machine == "Weapon";
            skillDefs.Add(def);
            return def;
        }

        private class BodySpec
        {
            public string name, token;
            public Color color;
            public bool player;
            public float health, damage, armor, speed;
            public uint expReward, goldReward;
            public SkillDef[] skills;
            public string[] children;
            public string[] hitBoxes;
        }

        private static GameObject BodyPrefab(BodySpec spec)
        {
            GameObject root = Prefab(spec.name);
            root.layer = LayerIndex.defaultLayer.intVal;
            root.AddComponent<NetworkIdentity>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            KinematicCharacterController.KinematicCharacterMotor kinematic = root.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            kinematic.Capsule = capsule;
            TeamComponent team = root.AddComponent<TeamComponent>();
            team.teamIndex = spec.player ? TeamIndex.Player : TeamIndex.Monster;
            CharacterBody body = root.AddComponent<CharacterBody>();
            CharacterMotor motor = root.AddComponent<CharacterMotor>();
            motor.Motor = kinematic;
            motor.capsuleCollider = capsule;
            HealthComponent health = root.AddComponent<HealthComponent>();
            root.AddComponent<InputBankTest>();
            CharacterDirection direction = root.AddComponent<CharacterDirection>();
            ModelLocator modelLocator = root.AddComponent<ModelLocator>();
            SkillLocator skillLocator = root.AddComponent<SkillLocator>();

            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            // Every non-player body, fliers included, starts in the Beetle's spawn state, while
            // the game gives each monster its own spawn state.
            bodyMachine.initialStateType = new SerializableEntityStateType(spec.player ? typeof(SpawnTeleporterState) : typeof(EntityStates.BeetleMonster.SpawnState));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));
            NetworkStateMachine networker = root.AddComponent<NetworkStateMachine>();
            networker.stateMachines = new[] { bodyMachine, weaponMachine };
            bodyMachine.networker = networker;
            weaponMachine.networker = networker;

            body.baseNameToken = spec.token + "_NAME";
            body.subtitleNameToken = spec.token + "_SUBTITLE";
            body.bodyColor = spec.color;
            body.baseMaxHealth = spec.health;
            body.levelMaxHealth = spec.health * 0.3f;
            body.baseRegen = spec.player ? 1f : 0.6f;
            body.levelRegen = spec.player ? 0.2f : 0.12f;
            body.baseDamage = spec.damage;
            body.levelDamage = spec.damage * 0.2f;
            body.baseArmor = spec.armor;
            body.baseMoveSpeed = spec.speed;
            body.baseAcceleration = 80f;
            body.baseJumpPower = 15f;
            // Every body gets a single jump here, while the game's Mercenary can jump twice.
            body.baseJumpCount = 1;
            body.baseCrit = 1f;
            body.baseAttackSpeed = 1f;
            body.sprintingSpeedMultiplier = 1.45f;
            // The portrait is a blank 4×4 texture and the mesh made in BuildModel is empty, so
            // these bodies have no visible shape, unlike the game's modelled characters.
            Texture2D portrait = new Texture2D(4, 4);
            portrait.name = "tex" + spec.name + "Icon";
            body.portraitIcon = portrait;
            body.aimOriginTransform = Child(root.transform, "AimOrigin", new Vector3(0f, 0.5f, 0f));
            SetStateOnHurt hurt = root.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = bodyMachine;
            hurt.idleStateMachine = new[] { weaponMachine };
            hurt.canBeHitStunned = !spec.player;
            if (!spec.player)
            {
                DeathRewards rewards = root.AddComponent<DeathRewards>();
                rewards.expReward = spec.expReward;
                rewards.goldReward = spec.goldReward;
            }

            Transform modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -0.91f, 0f));
            direction.targetTransform = modelBase;
            modelLocator.modelBaseTransform = modelBase;
            GameObject model = BuildModel(modelBase, "mdl" + spec.name.Replace("Body", ""), spec);
            modelLocator.modelTransform = model.transform;
            direction.modelAnimator = model.GetComponent<Animator>();
            model.GetComponent<CharacterModel>().body = body;

            Transform hurtBoxTransform = Child(model.transform, "MainHurtBox", new Vector3(0f, 0.91f, 0f));
            hurtBoxTransform.gameObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider hurtCollider = hurtBoxTransform.gameObject.AddComponent<CapsuleCollider>();
            hurtCollider.radius = 0.5f;
            hurtCollider.height = 1.82f;
            HurtBox hurtBox = hurtBoxTransform.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            hurtBox.indexInGroup = 0;
            HurtBoxGroup hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            hurtBoxGroup.hurtBoxes = new[] { hurtBox };
            hurtBoxGroup.mainHurtBox = hurtBox;
            hurtBoxGroup.bullseyeCount = 1;
            hurtBox.hurtBoxGroup = hurtBoxGroup;
            body.mainHurtBox = hurtBox;
            body.hurtBoxGroup = hurtBoxGroup;

            foreach (string hitBoxName in spec.hitBoxes)
            {
                Transform hitBoxTransform = Child(model.transform, "Hitbox" + hitBoxName, new Vector3(0f, 1f, hitBoxName == "Whirlwind" ? 0f : 1.6f));
                hitBoxTransform.localScale = hitBoxName == "Whirlwind" ? new Vector3(7f, 3f, 7f) : hitBoxName == "Assaulter" ? new Vector3(3f, 3f, 4f) : new Vector3(3f, 2.5f, 3.2f);
                HitBox hitBox = hitBoxTransform.gameObject.AddComponent<HitBox>();
                HitBoxGroup group = model.AddComponent<HitBoxGroup>();
                group.groupName = hitBoxName;
                group.hitBoxes = new[] { hitBox };
            }

            string[] slots = { "Primary", "Secondary", "Utility", "Special" };
            for (int i = 0; i < spec.skills.Length && i < 4; i++)
            {
                GenericSkill skill = root.AddComponent<GenericSkill>();
                skill.skillName = spec.skills[i].skillName;
                SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = spec.name + slots[i] + "Family";
                // Each slot's family holds one variant, the given skill, so Commando and Mercenary
                // lack the alternate loadout skills the game offers them.
                family.variants = new[] { new SkillFamily.Variant { skillDef = spec.skills[i], viewableNode = new ViewablesCatalog.Node(spec.skills[i].skillNameToken, false, null) } };
                skill._skillFamily = family;
                skillFamilies.Add(family);
                switch (i)
                {
                    case 0: skillLocator.primary = skill; break;
                    case 1: skillLocator.secondary = skill; break;
                    case 2: skillLocator.utility = skill; break;
                    default: skillLocator.special = skill; break;
                }
            }
            skillLocator.allSkills = root.GetComponents<GenericSkill>();
            // The passive is off for every body, Mercenary included, whose passive the game lists
            // in its loadout.
            skillLocator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false, skillNameToken = "", skillDescriptionToken = "" };

            bodies.Add(root);
            networked.Add(root);
            return root;
        }

        private static GameObject BuildModel(Transform parent, string modelName, BodySpec spec)
        {
            Transform modelTransform = Child(parent, modelName, Vector3.zero);
            GameObject model = modelTransform.gameObject;
            Animator animator = model.AddComponent<Animator>();
            RuntimeAnimatorController controller = new RuntimeAnimatorController();
            controller.name = "anim" + spec.name.Replace("Body", "");
            controller.layerNames = new[] { "Base Layer", "Body", "Gesture, Additive", "Gesture, Override", "FullBody, Override", "AimPitch", "AimYaw" };
            controller.stateNames = new[] { "Idle", "Run", "Jump", "Spawn", "Death", "FirePistol, Left", "FirePistol, Right", "DodgeForward", "Headbutt", "GroundLight1", "Whirlwind", "Cast1", "Roll", "Domain" };
            animator.runtimeAnimatorController = controller;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            ChildLocator childLocator = model.AddComponent<ChildLocator>();
            FootstepHandler footsteps = model.AddComponent<FootstepHandler>();
            footsteps.baseFootstepString = "Play_player_footstep";

            Transform meshTransform = Child(modelTransform, spec.name.Replace("Body", "") + "Mesh", Vector3.zero);
            SkinnedMeshRenderer renderer = meshTransform.gameObject.AddComponent<SkinnedMeshRenderer>();
            Mesh mesh = new Mesh();
            mesh.name = "mesh" + spec.name.Replace("Body", "");
            renderer.sharedMesh = mesh;
            Material material = MakeMaterial("mat" + spec.name.Replace("Body", ""), spec.color);
            renderer.sharedMaterial = material;
            characterModel.mainSkinnedMeshRenderer = renderer;
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false },
            };
            ItemDisplayRuleSet ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            ruleSet.name = "idrs" + spec.name.Replace("Body", "");
            characterModel.itemDisplayRuleSet = ruleSet;

            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            foreach (string childName in spec.children)
            {
                Vector3 at = childName == "Head" ? new Vector3(0f, 1.6f, 0f)
                    : childName == "Chest" ? new Vector3(0f, 1.25f, 0f)
                    : childName == "Pelvis" ? new Vector3(0f, 0.9f, 0f)
                    : childName.EndsWith("L") || childName.EndsWith("Left") ? new Vector3(-0.35f, childName.StartsWith("Foot") ? 0.05f : 1.1f, 0.3f)
                    : childName.EndsWith("R") || childName.EndsWith("Right") ? new Vector3(0.35f, childName.StartsWith("Foot") ? 0.05f : 1.1f, 0.3f)
                    : new Vector3(0.3f, 1.1f, 0.6f);
                pairs.Add(new ChildLocator.NameTransformPair { name = childName, transform = Child(modelTransform, childName, at) });
            }
            childLocator.transformPairs = pairs.ToArray();

            ModelSkinController skins = model.AddComponent<ModelSkinController>();
            skins.characterModel = characterModel;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + spec.name.Replace("Body", "") + "Default";
            skin.nameToken = "SKIN_DEFAULT";
            skin.rootObject = model;
            skin.rendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            skins.skins = new[] { skin };
            return model;
        }

        private static void MasterPrefab(string name, GameObject bodyPrefab, float attackRange)
        {
            GameObject root = Prefab(name);
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<Inventory>();
            CharacterMaster master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master._teamIndex = TeamIndex.Monster;
            root.AddComponent<MinionOwnership>();
            EntityStateMachine aiMachine = root.AddComponent<EntityStateMachine>();
            aiMachine.customName = "AI";
            BaseAI ai = root.AddComponent<BaseAI>();
            ai.stateMachine = aiMachine;
            ai.fullVision = true;
            ai.aimVectorMaxSpeed = 360f;
            AISkillDriver attack = root.AddComponent<AISkillDriver>();
            attack.customName = "Attack";
            attack.skillSlot = SkillSlot.Primary;
            attack.minDistance = 0f;
            attack.maxDistance = attackRange;
            attack.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            attack.movementType = attackRange > 10f ? AISkillDriver.MovementType.StrafeMovetarget : AISkillDriver.MovementType.ChaseMoveTarget;
            attack.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            attack.requireSkillReady = true;
            attack.moveInputScale = attackRange > 10f ? 0.5f : 0.3f;
            AISkillDriver chase = root.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.minDistance = 0f;
            chase.maxDistance = float.PositiveInfinity;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.buttonPressType = AISkillDriver.ButtonPressType.Abstain;
            AISkillDriver idle = root.AddComponent<AISkillDriver>();
            idle.customName = "Idle";
            idle.movementType = AISkillDriver.MovementType.Stop;
            idle.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            idle.buttonPressType = AISkillDriver.ButtonPressType.Abstain;
            idle.aimType = AISkillDriver.AimType.None;
            ai.skillDrivers = new[] { attack, chase, idle };
            masters.Add(root);
            networked.Add(root);
        }

        private static void DisplayPrefab(string name, GameObject bodyPrefab)
        {
            GameObject root = Prefab(name);
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            BodySpec spec = new BodySpec
            {
                name = bodyPrefab.name,
                color = body ? body.bodyColor : Color.white,
                children = bodyPrefab.GetComponentInChildren<ChildLocator>(true) is ChildLocator locator
                    ? locator.transformPairs.Select(p => p.name).ToArray() : new string[0],
                hitBoxes = new string[0],
            };
            BuildModel(root.transform, "mdl" + bodyPrefab.name.Replace("Body", ""), spec);
        }
    }
}
