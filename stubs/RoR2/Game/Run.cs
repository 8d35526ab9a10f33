// Stand-in for Risk of Rain 2's run and stage: Run (difficulty over time, expansions, unlocks), Stage, SceneInfo, SceneDef/SceneCatalog, SceneDirector, DirectorCore.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;

using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu = 0, Stage = 1, Cutscene = 2, Intermission = 3, UntitledScene = 4 }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder = 1;
        public string nameToken, subtitleNameToken, loreToken;
        public bool isOfflineScene;
        public ExpansionDef requiredExpansion;
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> defs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; private set; }

        public static void SetSceneDefs(IEnumerable<SceneDef> newDefs)
        {
            defs.Clear();
            foreach (SceneDef d in newDefs)
            {
                if (!d) continue;
                if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
                defs.Add(d);
            }
        }
        public static void SetMostRecent(SceneDef def) { mostRecentSceneDef = def; }
        public static SceneDef GetSceneDefForCurrentScene() => mostRecentSceneDef;
        public static SceneDef FindSceneDef(string name) { foreach (SceneDef d in defs) if (d.cachedName == name) return d; return null; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public RoR2.Navigation.NodeGraph groundNodes;
        public RoR2.Navigation.NodeGraph airNodes;
        public SceneDef sceneDef;
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;
        public float entryTime;

        private void Awake() { instance = this; }
        private void Start()
        {
            entryTime = Run.instance ? Run.instance.GetRunStopwatch() : Time.time;
            SceneCatalog.SetMostRecent(sceneDef);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public float fixedTime;
        public float time;
        public ulong seed;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel = 1f;
        public int ambientLevelFloor = 1;
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;
        public readonly HashSet<ExpansionDef> disabledExpansions = new HashSet<ExpansionDef>();
        public readonly List<string> unlockablesGranted = new List<string>();

        private void Awake() { instance = this; }
        private void Start() { RecalculateDifficultyCoefficent(); onRunStartGlobal?.Invoke(this); }
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            // The run clock here advances on every fixed step, while the game pauses its run
            // stopwatch in some scenes, such as intermission stages.
            time += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        public float GetRunStopwatch() => time;

        public float DifficultyScale
        {
            get
            {
                switch (selectedDifficulty)
                {
                    case DifficultyIndex.Easy: return 1f;
                    case DifficultyIndex.Normal: return 2f;
                    default: return 3f;
                }
            }
        }

        // The game's own curve: coefficient grows with minutes played and stages cleared; ambient level follows it.
        public void RecalculateDifficultyCoefficent()
        {
            float minutes = time / 60f;
            float playerFactor = 0.7f + 0.3f * Mathf.Max(1, participatingPlayerCount);
            float timeFactor = 0.0506f * DifficultyScale * Mathf.Pow(Mathf.Max(1, participatingPlayerCount), 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = (playerFactor + timeFactor * minutes) * stageFactor;
            difficultyCoefficient = compensatedDifficultyCoefficient;
            float before = ambientLevel;
            ambientLevel = Mathf.Min((difficultyCoefficient - playerFactor) / 0.33f + 1f, 99f);
            int floor = Mathf.FloorToInt(ambientLevel);
            if (floor > ambientLevelFloor) { ambientLevelFloor = floor; if (TeamManager.instance) TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)floor); }
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef)
        {
            if (!expansionDef) return true;
            return !disabledExpansions.Contains(expansionDef);
        }

        public void SetExpansionEnabled(ExpansionDef expansionDef, bool enabled)
        {
            if (enabled) disabledExpansions.Remove(expansionDef); else disabledExpansions.Add(expansionDef);
        }

        public void GrantUnlockToSinglePlayer(UnlockableDef unlockableDef, CharacterBody body)
        {
            if (!unlockableDef) return;
            unlockablesGranted.Add(unlockableDef.cachedName);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user && user.GetCurrentBody() == body && user.localUser?.userProfile != null) user.localUser.userProfile.GrantUnlockable(unlockableDef);
        }

        public void GrantUnlockToAllParticipatingPlayers(UnlockableDef unlockableDef)
        {
            if (!unlockableDef) return;
            unlockablesGranted.Add(unlockableDef.cachedName);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user && user.localUser?.userProfile != null) user.localUser.userProfile.GrantUnlockable(unlockableDef);
        }

        public bool IsUnlockableUnlocked(UnlockableDef def) => def && unlockablesGranted.Contains(def.cachedName);
    }

    public class InfiniteTowerSafeWardController : MonoBehaviour
    {
        public float radius = 30f;
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public int interactableCredit = 50;
        public bool populated;
        public Vector3[] chestSpots = { new Vector3(20f, 0f, 20f), new Vector3(-20f, 0f, 20f) };
        private void Start() { PopulateScene(); }

        // Spends the interactable credit on small chests (25 credits each) at the stage's chest spots.
        public void PopulateScene()
        {
            if (populated || !NetworkServer.active) return;
            populated = true;
            int credit = interactableCredit;
            // The fixed spots and the single chest type replace the game's weighted interactable
            // cards, which the game places on the ground node graph. Any credit left over here is
            // simply dropped.
            foreach (Vector3 spot in chestSpots)
            {
                if (credit < 25) break;
                credit -= 25;
                SpawnChest(spot);
            }
            onPostPopulateSceneServer?.Invoke(this);
        }

        public static GameObject SpawnChest(Vector3 position)
        {
            var go = new GameObject("Chest1");
            go.transform.position = position;
            PurchaseInteraction purchase = go.AddComponent<PurchaseInteraction>();
            purchase.contextToken = "CHEST1_CONTEXT";
            purchase.cost = Run.instance ? Mathf.RoundToInt(25f * Mathf.Pow(Run.instance.difficultyCoefficient, 1.25f)) : 25;
            go.AddComponent<ChestBehavior>();
            return go;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
