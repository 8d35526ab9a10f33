// Stand-in for Risk of Rain 2's CharacterMaster (spawns and owns a body, in its loadout's skin), MinionOwnership, MasterSummon, DeathRewards, ExperienceManager.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true;
        public uint money;
        public TeamIndex _teamIndex = TeamIndex.None;
        public bool godMode;
        public bool hideAllyCard;
        public GameObject bodyInstanceObject;
        public readonly Loadout loadout = new Loadout();

        public Inventory inventory { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterAI.BaseAI[] aiComponents => GetComponents<CharacterAI.BaseAI>();
        public bool hasBody => bodyInstanceObject;
        public float luck { get; set; }
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                CharacterBody body = GetBody();
                if (body && body.teamComponent) body.teamComponent.teamIndex = value;
            }
        }

        protected virtual void Awake()
        {
            inventory = GetComponent<Inventory>();
            if (!inventory) inventory = gameObject.AddComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>();
            if (!minionOwnership) minionOwnership = gameObject.AddComponent<MinionOwnership>();
        }

        protected virtual void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        protected virtual void OnDisable() { instancesList.Remove(this); }
        protected virtual void OnDestroy() { instancesList.Remove(this); }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        /// <summary>
        /// Where a body already exists, this stub hands that body back, while the game logs an
        /// error and returns null; the game also refuses to spawn when no server is active, which
        /// is not checked here.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            if (bodyInstanceObject) return GetBody();
            GameObject bodyObject = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            bodyObject.name = bodyPrefab.name + "(Clone)";
            if (!bodyObject.activeSelf) bodyObject.SetActive(true);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            bodyInstanceObject = bodyObject;
            if (body)
            {
                body.master = this;
                if (body.teamComponent && _teamIndex != TeamIndex.None) body.teamComponent.teamIndex = _teamIndex;
                else if (body.teamComponent) _teamIndex = body.teamComponent.teamIndex;
                if (body.healthComponent) body.healthComponent.godMode = godMode;
                if (body.bodyIndex == BodyIndex.None) body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab.name);
                body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
                body.MarkAllStatsDirty();
            }
            if (NetworkServer.active) NetworkServer.Spawn(bodyObject);
            foreach (CharacterAI.BaseAI ai in aiComponents) ai.OnBodyStart(body);
            return body;
        }

        public void DestroyBody()
        {
            if (!bodyInstanceObject) return;
            UnityEngine.Object.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        public void OnBodyDeath(CharacterBody body)
        {
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 1f);
        }

        public void OnInventoryChanged()
        {
            CharacterBody body = GetBody();
            if (body) body.OnInventoryChanged();
        }

        public void GiveMoney(uint amount) { money += amount; }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster) { ownerMaster = newOwnerMaster; }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Inventory inventoryToCopy;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform() => On.RoR2.MasterSummon.RunPerform(s => s.PerformOwn(), this);

        /// <summary>
        /// The ignoreTeamMemberLimit and useAmbientLevel fields are never read here; in the game,
        /// the summon fails once the team is at its member limit (unless ignoreTeamMemberLimit is
        /// set), and useAmbientLevel raises the summon to the run's ambient level.
        /// </summary>
        private CharacterMaster PerformOwn()
        {
            if (!masterPrefab) return null;
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            TeamIndex team = teamIndexOverride ?? (summoner && summoner.teamComponent ? summoner.teamComponent.teamIndex : TeamIndex.Neutral);
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            masterObject.name = masterPrefab.name + "(Clone)";
            if (!masterObject.activeSelf) masterObject.SetActive(true);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master) { UnityEngine.Object.Destroy(masterObject); return null; }
            master.teamIndex = team;
            if (summoner && summoner.master) master.minionOwnership.SetOwner(summoner.master);
            if (inventoryToCopy) master.inventory.CopyItemsFrom(inventoryToCopy);
            preSpawnSetupCallback?.Invoke(master);
            if (NetworkServer.active) NetworkServer.Spawn(masterObject);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class DeathRewards : MonoBehaviour, IOnKilledServerReceiver
    {
        public uint expReward;
        public uint goldReward;
        public UnlockableDef logUnlockableDef;
        public bool useLogbookDropChanceOverride;
        public float logbookDropChanceOverride;
        public CharacterBody characterBody;

        protected virtual void Awake() { characterBody = GetComponent<CharacterBody>(); }

        /// <summary>
        /// The game sends the gold to the killer as an orb and drops the logbook entry as a pickup;
        /// this stub adds the gold at once and grants the unlock directly.
        /// </summary>
        public void OnKilledServer(DamageReport damageReport)
        {
            CharacterBody killer = damageReport != null ? damageReport.attackerBody : null;
            if (!killer) return;
            if (killer.master) killer.master.GiveMoney(goldReward);
            if (expReward > 0) ExperienceManager.EnsureInstance().AwardExperience(transform.position, killer, expReward);
            // The monster's logbook page: a roll (percent; the override when set, else 1%) grants it to the players.
            if (logUnlockableDef && Run.instance && Util.CheckRoll(useLogbookDropChanceOverride ? logbookDropChanceOverride : 1f))
                Run.instance.GrantUnlockToAllParticipatingPlayers(logUnlockableDef);
        }
    }

    public class ExperienceManager : MonoBehaviour
    {
        public static ExperienceManager instance { get; private set; }

        public static ExperienceManager EnsureInstance()
        {
            if (!instance)
            {
                GameObject holder = new GameObject("ExperienceManager");
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<ExperienceManager>();
            }
            return instance;
        }

        protected virtual void Awake() { instance = this; }
        protected virtual void OnDestroy() { if (instance == this) instance = null; }

        public void AwardExperience(Vector3 origin, CharacterBody body, ulong amount)
            => On.RoR2.ExperienceManager.RunAwardExperience((s, o, b, a) => s.AwardExperienceOwn(o, b, a), this, origin, body, amount);

        /// <summary>
        /// The game spawns experience orbs that fly to the killer and pay out when they arrive;
        /// this stub credits the team's experience at once.
        /// </summary>
        private void AwardExperienceOwn(Vector3 origin, CharacterBody body, ulong amount)
        {
            if (!body || amount == 0) return;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            TeamManager.EnsureInstance().GiveTeamExperience(team, amount);
        }
    }
}
