// Stand-in for Risk of Rain 2's application and players: RoR2Application, UserProfile and its Loadout (skins), LocalUser(Manager), NetworkUser, PlayerCharacterMasterController, PingerController, PauseManager, MusicController.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }
        public static event Action onLoad;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;

        private void Awake()
        {
            if (instance && instance != this) { Destroy(gameObject); return; }
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        private void Update() => onUpdate?.Invoke();
        private void FixedUpdate() => onFixedUpdate?.Invoke();

        // The driver calls this once content is in: loadFinished turns true, then onLoad fires.
        public static void FinishLoad()
        {
            loadFinished = true;
            Delegate[] handlers = onLoad?.GetInvocationList() ?? new Delegate[0];
            foreach (Delegate d in handlers)
            {
                try { ((Action)d)(); }
                catch (Exception e) { Debug.LogError("[RoR2Application] onLoad handler threw: " + e); }
            }
        }
    }

    public class UserProfile
    {
        public static event Action<UserProfile, UnlockableDef> onUnlockableGranted;
        public string fileName;
        public string name;
        public bool loggedIn;
        public bool saveRequested;
        public readonly HashSet<string> unlockables = new HashSet<string>();
        public readonly HashSet<PickupIndex> discoveredPickups = new HashSet<PickupIndex>();
        public readonly Loadout loadout = new Loadout();

        public UserProfile(string name, string fileName) { this.name = name; this.fileName = fileName; }

        public void OnLogin() => On.RoR2.UserProfile.RunOnLogin(s => s.OnLoginOwn(), this);
        private void OnLoginOwn() { loggedIn = true; }
        public void OnLogout() { loggedIn = false; }

        public bool HasUnlockable(UnlockableDef def) => def && unlockables.Contains(def.cachedName);
        public void GrantUnlockable(UnlockableDef def)
        {
            if (!def || unlockables.Contains(def.cachedName)) return;
            unlockables.Add(def.cachedName);
            onUnlockableGranted?.Invoke(this, def);
            RequestEventualSave();
        }
        public void RevokeUnlockable(UnlockableDef def) { if (def) unlockables.Remove(def.cachedName); }
        public bool HasDiscoveredPickup(PickupIndex pickup) => discoveredPickups.Contains(pickup);
        public void DiscoverPickup(PickupIndex pickup) { if (pickup.isValid) discoveredPickups.Add(pickup); }
        public void RequestEventualSave() => saveRequested = true;
    }

    // The skin chosen for each body, kept by index as the saved profile keeps it (unchecked against the body's skins).
    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        /// <summary>
        /// Copy only merges skin indices into the target, without clearing the target's other
        /// entries, and copies nothing else. The game's Loadout.Copy copies the whole loadout,
        /// skill choices included.
        /// </summary>
        public void Copy(Loadout target)
        {
            foreach (KeyValuePair<BodyIndex, uint> skin in bodyLoadoutManager.skins) target.bodyLoadoutManager.skins[skin.Key] = skin.Value;
        }

        public class BodyLoadoutManager
        {
            internal readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }
    }

    public class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
        public CameraRigController cameraRigController;
        public Rewired.Player inputPlayer;
        public bool isUIFocused => eventSystem && eventSystem.isCursorVisible;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(users);
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        public static LocalUser AddUser(UserProfile profile, Rewired.Player player)
        {
            var user = new LocalUser { id = users.Count + 1, userProfile = profile, inputPlayer = player };
            users.Add(user);
            profile.OnLogin();
            return user;
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(instances);

        public LocalUser localUser;
        public string userName = "Player";
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public GameObject masterObject;
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        private void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        public void SetLocalUser(LocalUser user)
        {
            localUser = user;
            if (user != null) { user.currentNetworkUser = this; if (user.userProfile != null) userName = user.userProfile.name; }
        }
        public CharacterBody GetCurrentBody() { CharacterMaster m = master; return m ? m.GetBody() : null; }
        public void SetSurvivorPreferenceClient(SurvivorDef def) { if (def && def.bodyPrefab) bodyIndexPreference = BodyCatalog.FindBodyIndex(def.bodyPrefab); }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(list);

        public GameObject networkUserObject;
        public NetworkUser networkUser => networkUserObject ? networkUserObject.GetComponent<NetworkUser>() : null;
        private CharacterMaster _master;
        public CharacterMaster master => _master ? _master : (_master = GetComponent<CharacterMaster>());
        public CharacterBody body => master ? master.GetBody() : null;
        public PingerController pingerController;

        private void Awake()
        {
            _master = GetComponent<CharacterMaster>();
            pingerController = GetComponent<PingerController>() ?? gameObject.AddComponent<PingerController>();
        }
        private void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        private void OnDisable() { list.Remove(this); }

        // The ping button (middle mouse): pings the enemy body nearest the aim ray, or the ground point it meets.
        private void Update()
        {
            // This reads the middle mouse button directly, whereas the game reads a bound ping
            // action through Rewired and sends the ping to the server.
            if (!Input.GetMouseButtonDown(2) || !pingerController || !networkUser || networkUser.localUser == null) return;
            CharacterBody me = body;
            if (!me) return;
            Ray aim = me.inputBank ? me.inputBank.GetAimRay() : new Ray(me.corePosition, me.transform.forward);
            GameObject best = null;
            float bestScore = float.MaxValue;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == me || (other.healthComponent && !other.healthComponent.alive)) continue;
                Vector3 to = other.corePosition - aim.origin;
                float along = Vector3.Dot(to, aim.direction);
                if (along <= 0f || along > 1000f) continue;
                float off = (to - aim.direction * along).magnitude;
                if (off > 2f + other.radius) continue;
                if (along < bestScore) { bestScore = along; best = other.gameObject; }
            }
            Vector3 point = best ? best.transform.position
                : Physics.Raycast(aim, out RaycastHit hit, 1000f) ? hit.point : aim.origin + aim.direction * 30f;
            pingerController.Ping(best, point);
        }

        public void LinkToNetworkUserServer(NetworkUser user)
        {
            networkUserObject = user ? user.gameObject : null;
            if (user) user.masterObject = gameObject;
        }

        public string GetDisplayName() => networkUser ? networkUser.userName : "";
    }

    public class PingerController : NetworkBehaviour
    {
        public struct PingInfo
        {
            public bool active;
            public Vector3 origin;
            public Vector3 normal;
            public GameObject targetGameObject;
        }

        public PingInfo currentPing;

        public void Ping(GameObject target, Vector3 point)
        {
            // The ping is only recorded locally, with an upward normal and no ping type. The
            // game's controller sends it over the network and shows an indicator.
            currentPing = new PingInfo { active = true, origin = point, normal = Vector3.up, targetGameObject = target };
        }
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public class MusicController : MonoBehaviour
    {
        public static MusicController Instance { get; private set; }
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
