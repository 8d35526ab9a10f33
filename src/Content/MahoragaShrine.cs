/*
 * Places a one-use shrine on the server and runs it: when it wakes, it holds a timed cocoon,
 * summons Mahoraga as a boss, and drops the ring once he is dead. On normal stages placement runs
 * when the stage begins. In the Simulacrum it runs after the scene is populated, near the safe
 * ward. Each placement first passes a chance roll tied to the stage order. The host drives the
 * shrine through ordered phases and sends the phase and cocoon progress to clients once a second
 * through MahoragaShrineMessage. Clients only move forward to each reported phase and animate the
 * cocoon locally. Initialize must run before any placement, because it registers the message,
 * builds both prefabs and hooks both placement events.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.Visuals;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Content
{
    // Mahoraga's shrine — a world placement that calls him as a boss and
    // drops his ring once he falls.
    internal static class MahoragaShrine
    {
        /// <summary>
        /// Stage order 3 places with a 40% chance, order 5 places every time, and the Simulacrum
        /// uses 35% whatever the order. The ward distances set the band searched around the safe
        /// ward and then the wider radius to fall back on.
        /// </summary>
        private const int OfferedStageOrder = 3;
        private const float OfferedChance = 0.40f;
        private const int CertainStageOrder = 5;
        private const float SimulacrumChance = 0.35f;
        private const float WardMinimumDistance = 25f;
        private const float WardMaximumDistance = 60f;
        private const float WardZoneRadius = 90f;

        // Simulacrum worlds register as their own scene type.
        private const SceneType SimulacrumSceneType = (SceneType)5;

        /// <summary>
        /// Guards Initialize, so the message type and the event handlers are registered only once.
        /// </summary>
        private static bool hooked;
        internal static GameObject Prefab { get; private set; }

        // The shrine spawns Mahoraga already fighting, so the frame appears the
        // instant he turns up.
        private const string PrefabName = "MahoragaShrine";
        private const string BossGroupPrefabName = "MahoragaGuardianEncounter";
        // The boss is faced here rather than stumbled into, so he pays the
        // same way the stage boss does.
        private const float GuardianCardCost = 600f;
        private const float RewardPerCredit = 0.2f;
        private const float GoldPerExperience = 2f;
        private static GameObject BossGroupPrefab { get; set; }



        /// <summary>
        /// Must run before a stage begins, because placement reads both prefabs and needs the
        /// message type already registered.
        /// </summary>
        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;

            NetworkingAPI.RegisterMessageType<MahoragaShrineMessage>();

            BuildPrefab();
            BuildBossGroupPrefab();

            // Both handlers check the run type, so only one of them places a shrine in any given
            // run.
            Stage.onServerStageBegin += Place;
            SceneDirector.onPostPopulateSceneServer += PlaceInSimulacrum;
        }

        /// <summary>
        /// If this fails, Prefab stays null and Spawn falls back to a plain local object that only
        /// the host has.
        /// </summary>
        private static void BuildPrefab()
        {
            try
            {
                Prefab = PrefabAPI.CreateEmptyPrefab(PrefabName);
                if (!Prefab)
                {
                    Plugin.Log.LogError("shrine: network prefab missing"
                        + " placement=host-only");
                    return;
                }

                Prefab.AddComponent<Guardian>();
                Plugin.Log.LogInfo("shrine: prefab registered");
            }
            catch (System.Exception ex)
            {
                Prefab = null;
                Plugin.Log.LogError("shrine: prefab build failed"
                    + " placement=host-only ex=" + ex);
            }
        }

        // A bare CombatSquad and BossGroup: the squad is what the frame and the
        // music follow, the group is what makes him a boss.
        private static void BuildBossGroupPrefab()
        {
            try
            {
                BossGroupPrefab = PrefabAPI.CreateEmptyPrefab(BossGroupPrefabName);
                if (!BossGroupPrefab)
                {
                    Plugin.Log.LogError("shrine: boss group prefab missing bossBar=off");
                    return;
                }

                BossGroupPrefab.AddComponent<CombatSquad>();

                // The drop position and drop table are left null, so the group itself drops
                // nothing. The ring comes from Guardian.Pay instead.
                BossGroup group = BossGroupPrefab.AddComponent<BossGroup>();
                group.dropPosition = null;
                group.dropTable = null;
                group.shouldDisplayHealthBarOnHud = true;
                group.shouldCreateObjectiveEntry = false;

                Plugin.Log.LogInfo("shrine: boss group prefab registered");
            }
            catch (System.Exception ex)
            {
                BossGroupPrefab = null;
                Plugin.Log.LogError("shrine: boss group prefab build failed bossBar=off ex=" + ex);
            }
        }

        // Server-side. A Prismatic Trial run gets no boss group.
        private static GameObject JoinBossGroup(CharacterMaster guardian)
        {
            // Returns the spawned group so the caller can destroy it when the run ends. It returns
            // null when there is no server, no guardian or no prefab.
            if (!NetworkServer.active || !guardian || !BossGroupPrefab)
                return null;

            if (Run.instance is WeeklyRun)
            {
                Plugin.Log.LogInfo("shrine: boss group skipped mode=prismaticTrial");
                return null;
            }

            // The group is spawned on the network before its squad is read. If the squad is
            // missing, the spawned object is destroyed so nothing is left behind.
            GameObject group = Object.Instantiate(BossGroupPrefab);
            NetworkServer.Spawn(group);

            CombatSquad squad = group.GetComponent<CombatSquad>();
            if (!squad)
            {
                NetworkServer.Destroy(group);
                return null;
            }

            squad.AddMember(guardian);
            Plugin.Log.LogInfo("shrine: guardian joined boss group"
                + " bar=on isBoss=true");
            return group;
        }

        // The boss is faced, not stumbled into, so he pays what the stage boss
        // pays: XP scaled with difficulty, and twice that in gold.
        private static void PayLikeAChampion(CharacterBody body)
        {
            DeathRewards rewards = body ? body.GetComponent<DeathRewards>() : null;
            if (!rewards || !Run.instance) return;

            // The payout scales with difficulty, with a floor of 1. For example, a coefficient of
            // 2.5 gives 120 × 2.5 = 300, so exp is 300 and gold is 600.
            float pay = 120f * Run.instance.compensatedDifficultyCoefficient;
            rewards.expReward = (uint)Mathf.Max(1f, pay);
            rewards.goldReward = (uint)Mathf.Max(1f, pay * 2f);
            Plugin.Log.LogInfo($"shrine: guardian rewards gold={rewards.goldReward} exp={rewards.expReward} "
                + $"card={GuardianCardCost:0}");
        }

        internal static void ApplyReported(NetworkInstanceId shrineId, byte phase,
            float progress)
        {
            JujutsuDiagnostics.Sent("mahoraga-shrine RECEIVED");
            // The host already owns the state it broadcasts, so only clients apply a report. A
            // shrine id that no longer resolves to an object is skipped.
            if (NetworkServer.active) return;

            GameObject target = Util.FindNetworkObject(shrineId);
            Guardian shrine = target ? target.GetComponent<Guardian>() : null;
            if (shrine) shrine.Report((Phase)phase, progress);
        }

        private static void Place(Stage stage)
        {
            // Nothing is placed unless the server is running and the guardian's master prefab
            // exists.
            if (!NetworkServer.active || !MahoragaSummon.MasterPrefab) return;

            // The Simulacrum places the shrine near its safe ward instead.
            if (Run.instance is InfiniteTowerRun) return;

            SceneInfo scene = SceneInfo.instance;
            if (!scene || !scene.groundNodes) return;

            // Prefers the stage's own SceneDef. A missing stage passes null, which Rolled rejects.
            if (!Rolled(stage ? stage.sceneDef : null)) return;

            Spawn(PickSpot(scene));
        }

        // The timer starts on the ward, so offering him anywhere else would
        // open the cocoon on ground the team may never contest.
        private static void PlaceInSimulacrum(SceneDirector director)
        {
            if (!NetworkServer.active || !MahoragaSummon.MasterPrefab) return;
            if (!(Run.instance is InfiniteTowerRun)) return;

            SceneInfo scene = SceneInfo.instance;
            if (!scene || !scene.groundNodes) return;

            if (!Rolled(SceneCatalog.GetSceneDefForCurrentScene())) return;

            Spawn(PickSpotNearWard(scene));
        }

        /// <summary>
        /// Rejects the roll when the expansion is off or the scene is neither a stage nor the
        /// Simulacrum scene type.
        /// </summary>
        private static bool Rolled(SceneDef scene)
        {
            if (!JujutsuExpansion.Enabled)
            {
                Plugin.Log.LogInfo("shrine: expansion off stages=none");
                return false;
            }

            if (!scene || (scene.sceneType != SceneType.Stage && scene.sceneType != SimulacrumSceneType))
            {
                Plugin.Log.LogInfo("shrine: not a stage scene="
                    + (scene ? scene.cachedName : "none"));
                return false;
            }

            int slot = scene.stageOrder;
            bool simulacrum = Run.instance is InfiniteTowerRun;
            // Outside the Simulacrum, any stage order other than 3 or 5 gets chance 0.
            // Random.value can never be below 0, so those stages never place a shrine.
            float chance = simulacrum ? SimulacrumChance
                : slot == CertainStageOrder ? 1f
                : slot == OfferedStageOrder ? OfferedChance : 0f;

            float roll = Random.value;
            // A chance of 1 places without depending on the roll. Otherwise, for example, chance
            // 0.40 with roll 0.25 places, and roll 0.55 skips.
            bool result = chance >= 1f || roll < chance;

            Plugin.Log.LogInfo($"shrine: roll scene={scene.cachedName} "
                + (simulacrum ? $"mode=simulacrum order={slot}" : $"slot={slot}")
                + $" chance={chance:P0} roll={roll:F3} "
                + (result ? "result=place" : "result=skip"));
            return result;
        }

        private static Vector3 PickSpot(SceneInfo scene)
        {
            // A range from 0 to float.MaxValue around the origin accepts any ground node in the
            // scene.
            return PickNode(scene, Vector3.zero, 0f, float.MaxValue);
        }

        private static Vector3 PickSpotNearWard(SceneInfo scene)
        {
            InfiniteTowerSafeWardController ward =
                Object.FindObjectOfType<InfiniteTowerSafeWardController>();

            if (!ward)
            {
                Plugin.Log.LogWarning("shrine: no safe ward mode=simulacrum fallback=anywhere");
                return PickSpot(scene);
            }

            Vector3 around = ward.transform.position;
            // Searches in three steps: the 25–60 m band around the ward, then anything within 90
            // m, then anywhere in the scene.
            Vector3 spot = PickNode(scene, around, WardMinimumDistance, WardMaximumDistance);

            // A small ritual arena may not have a node in the preferred
            // annulus. A nearby spot still makes the cocoon the centre of
            // combat, which an unrelated room corner would not.
            if (spot == Vector3.zero)
                spot = PickNode(scene, around, 0f, WardZoneRadius);

            // Vector3.zero is PickNode's "no node found" result, not a real position.
            if (spot == Vector3.zero)
            {
                Plugin.Log.LogWarning($"shrine: no ground radius={WardZoneRadius}m "
                    + $"ward={around} fallback=anywhere");
                return PickSpot(scene);
            }

            Plugin.Log.LogInfo($"shrine: placed near ward distance={Vector3.Distance(spot, around):F0}m");
            return spot;
        }

        /// <summary>
        /// Picks a uniformly random ground node that a human-sized hull can stand on, between the
        /// minimum and maximum distance from the given point. It returns Vector3.zero when none
        /// fits.
        /// </summary>
        private static Vector3 PickNode(SceneInfo scene, Vector3 around,
            float minimum, float maximum)
        {
            List<NodeGraph.NodeIndex> nodes = scene.groundNodes.FindNodesInRange(
                around, minimum, maximum, HullMask.Human);

            if (nodes == null || nodes.Count == 0) return Vector3.zero;

            NodeGraph.NodeIndex node = nodes[Random.Range(0, nodes.Count)];
            Vector3 ground;
            scene.groundNodes.GetNodePosition(node, out ground);
            return ground;
        }

        // Placement is server-owned. Without the network prefab the shrine is
        // still placed, but only the host sees it.
        internal static GameObject Spawn(Vector3 spot)
        {
            // A zero spot means placement found no ground, so nothing is spawned.
            if (!NetworkServer.active || spot == Vector3.zero) return null;

            MahoragaLanguage.Announce("CODEX_MAHORAGA_SHRINE_PLACED");

            // Lifts the shrine 0.1 m above the node's ground point.
            Vector3 position = spot + Vector3.up * 0.1f;

            if (!Prefab)
            {
                GameObject fallback = new GameObject(PrefabName) { transform = { position = position } };
                fallback.AddComponent<Guardian>();
                Plugin.Log.LogWarning($"shrine: placed pos={spot} scope=host-only "
                    + "prefab=missing");
                return fallback;
            }

            GameObject shrine = Object.Instantiate(Prefab, position, Quaternion.identity);
            NetworkServer.Spawn(shrine);
            Plugin.Log.LogInfo($"shrine: placed pos={spot} "
                + $"connections={NetworkServer.connections.Count}");
            return shrine;
        }

        /// <summary>
        /// The phases are ordered, and the code relies on that order. Clients compare phases with
        /// &lt;, &gt; and &gt;=, so a phase only ever moves forward.
        /// </summary>
        internal enum Phase : int
        {
            Asleep = 0,
            Opening = 1,
            Fighting = 2,
            Spent = 3,
        }

        // The placed shrine. Interactable, networked, and driven on the host.
        internal sealed class Guardian : MonoBehaviour, IInteractable
        {
            /// <summary>
            /// The cocoon lasts 9 s. While the shrine is awake the host rebroadcasts every second,
            /// and it stops 15 s after the shrine is spent.
            /// </summary>
            private const float CocoonSeconds = 9f;
            private const float RepeatEvery = 1f;
            private const float QuietAfter = 15f;

            /// <summary>
            /// The host's summoned boss and his boss-group object. The group is destroyed when the
            /// run ends.
            /// </summary>
            private CharacterMaster guardian;
            private GameObject encounter;
            private MahoragaCocoon cocoon;
            /// <summary>
            /// Set once the ring has been paid. After that, Drive does nothing.
            /// </summary>
            private bool paid;
            /// <summary>
            /// The time the guardian emerges. A value of 0 means no cocoon wait is pending.
            /// </summary>
            private float emergesAt;
            private Phase phase;
            /// <summary>
            /// The last phase whose one-time effects (sound, burst, spend) have already played
            /// locally. Compared with phase, it keeps those effects from replaying.
            /// </summary>
            private Phase acted;
            /// <summary>
            /// Client-side cocoon progress, from 0 to 1. It is advanced locally and corrected by
            /// each host report.
            /// </summary>
            private float shownProgress;
            private float repeatAt;
            private float spentAt;

            private bool Woken
            {
                get { return phase != Phase.Asleep; }
            }

            /// <summary>
            /// Builds the cocoon visual and the interaction trigger on every machine, because
            /// neither comes from the prefab.
            /// </summary>
            private void Start()
            {
                GameObject visual = new GameObject("MahoragaCocoon");
                visual.transform.SetParent(transform, false);
                cocoon = visual.AddComponent<MahoragaCocoon>();

                SphereCollider trigger = gameObject.AddComponent<SphereCollider>();
                trigger.radius = MahoragaCocoon.Reach;
                trigger.isTrigger = true;
                gameObject.layer = LayerIndex.defaultLayer.intVal;

                // Points the locator at this object, so the trigger collider resolves to this
                // shrine as the interactable entity.
                gameObject.AddComponent<EntityLocator>().entity = gameObject;
            }

            public string GetContextString(Interactor activator)
            {
                return Woken ? "MAHORAGA STIRS" : "TURN THE WHEEL";
            }

            public Interactability GetInteractability(Interactor activator)
            {
                // Usable once; disabled as soon as the wheel turns.
                return Woken ? Interactability.Disabled : Interactability.Available;
            }

            public void OnInteractionBegin(Interactor activator)
            {
                // Only the server wakes the shrine, and only from Asleep, so repeated interactions
                // do nothing.
                if (!NetworkServer.active || Woken) return;
                Wake();
            }

            public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator)
            {
                return false;
            }

            public bool ShouldShowOnScanner()
            {
                return !Woken;
            }

            public bool ShouldProximityHighlight()
            {
                return !Woken;
            }
            private void Update()
            {
                // Clients only mirror the reported state. The host both runs the phase logic and
                // rebroadcasts it.
                if (!NetworkServer.active)
                {
                    Follow();
                    return;
                }
                Drive();
                Repeat();
            }

            /// <summary>
            /// Unsubscribes first, so the handler runs at most once. On clients the boss-group
            /// object is destroyed locally.
            /// </summary>
            private void OnRunDestroyed(Run run)
            {
                Run.onRunDestroyGlobal -= OnRunDestroyed;
                if (!encounter) return;
                if (NetworkServer.active) NetworkServer.Destroy(encounter);
                else Object.Destroy(encounter);
                encounter = null;
            }

            private void OnDestroy()
            {
                // Removes the run-end handler, so a destroyed shrine is not called when the run
                // ends.
                Run.onRunDestroyGlobal -= OnRunDestroyed;
            }

            // Clients follow the phase the host reports. The message repeats,
            // so a late client can pull itself level with the host.
            private void Follow()
            {
                // Plays the effects of the newly reached phase, catching up across skipped phases.
                // A client that jumps straight to Spent still bursts and then spends the cocoon.
                if (acted < phase && cocoon)
                {
                    // The summon sound plays only if the client arrives early in the cocoon. With
                    // less than 0.2 progress, that is roughly the first 1.8 s of the 9 s.
                    if (phase == Phase.Opening && shownProgress < 0.2f) Calling();
                    if (phase >= Phase.Fighting) cocoon.Burst();
                    if (phase == Phase.Spent) cocoon.Spend();
                    acted = phase;
                }

                if (phase != Phase.Opening) return;

                // Between reports the cocoon advances at 1/9 per second. For example, one frame of
                // 0.016 s adds about 0.0018.
                shownProgress = Mathf.Clamp01(shownProgress + Time.deltaTime / CocoonSeconds);
                if (cocoon) cocoon.Progress = shownProgress;
            }

            private void Drive()
            {
                if (paid || !Woken) return;
                if (!Run.instance) return;

                // The cocoon is one continuous wait; after it, the ring waits
                // for the guardian to die.
                if (emergesAt > 0f)
                {
                    // The remaining time is mapped to progress. For example, 3 s left gives 1 −
                    // 3/9 ≈ 0.67.
                    if (cocoon) cocoon.Progress = 1f - (emergesAt - Time.time) / CocoonSeconds;
                    if (Time.time >= emergesAt)
                    {
                        emergesAt = 0f;
                        Emerge();
                    }
                    return;
                }

                // Waits while the guardian still has a living body. If the summon returned nothing
                // or the body is gone, the ring is paid on the next frame.
                if (guardian && guardian.GetBody() && guardian.GetBody().healthComponent
                    && guardian.GetBody().healthComponent.alive) return;

                // Setting paid before calling Pay keeps later frames from paying again.
                paid = true;
                Pay();
            }

            private void Repeat()
            {
                if (phase == Phase.Asleep || Time.time < repeatAt) return;
                // Stops the repeated broadcast 15 s after the shrine is spent, so late clients
                // still have that window to see the final phase.
                if (phase == Phase.Spent && Time.time > spentAt + QuietAfter) return;

                repeatAt = Time.time + RepeatEvery;
                Broadcast();
            }

            private void Broadcast()
            {
                // A shrine built without the network prefab has no NetworkIdentity, so it sends
                // nothing and stays host-only.
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                if (!identity) return;

                float reportedProgress = cocoon ? cocoon.Progress : 0f;
                new MahoragaShrineMessage(identity.netId, (byte)phase, reportedProgress).Send(NetworkDestination.Clients);
                JujutsuDiagnostics.Sent("mahoraga-shrine");
            }

            internal void Report(Phase reported, float progress)
            {
                // Ignores any report older than the current phase, so out-of-order messages cannot
                // send a client backwards.
                if (reported > phase) phase = reported;
                // Progress only matters while the cocoon is opening. In later phases the burst or
                // spent state takes over.
                if (phase != Phase.Opening) return;
                shownProgress = Mathf.Clamp01(progress);
                if (cocoon) cocoon.Progress = shownProgress;
            }

            private void Wake()
            {
                phase = Phase.Opening;
                acted = Phase.Opening;
                // Sends Opening right away, then schedules the next repeat one interval later, so
                // clients do not get a duplicate on the next frame.
                Broadcast(); repeatAt = Time.time + RepeatEvery;
                // Drive counts down to this time and then calls Emerge.
                emergesAt = Time.time + CocoonSeconds;
                Calling();
                MahoragaLanguage.Announce("<style=cDeath>The wheel turns. Something is being called.</style>");
                Plugin.Log.LogInfo($"shrine: cocoon opening duration={CocoonSeconds:0}s");
            }

            private void Calling()
            {
                // Without the loaded sound, the call stays silent.
                if (MahoragaAssets.SummonSound == null) return;

                GojoAssets.PlayAttackSound(MahoragaAssets.SummonSound, transform.position, 1f, 0f,
                    "Mahoraga", true, true);
            }

            private void Emerge()
            {
                // The phase is set and broadcast before the summon, so clients burst the cocoon
                // even if the summon fails.
                phase = Phase.Fighting;
                acted = Phase.Fighting;
                Broadcast();

                if (cocoon)
                {
                    JujutsuFxShake.Detonation(transform.position, 12f);
                    cocoon.Burst();
                }

                guardian = MahoragaSummon.SummonGuardian(transform.position + Vector3.up * 0.5f,
                    Quaternion.identity);

                CharacterBody body = guardian ? guardian.GetBody() : null;
                if (body)
                {
                    // Stats are recalculated first, so fullHealth reflects them before health is
                    // set to it.
                    body.RecalculateStats();
                    body.healthComponent.health = body.healthComponent.fullHealth;
                    MahoragaLogbook.MakeHisLogCertain(body);
                    PayLikeAChampion(body);
                    // The handler is subscribed only when a boss group exists, because it only
                    // cleans up that group.
                    encounter = JoinBossGroup(guardian);

                    // The boss group must not outlive the run.
                    if (encounter) Run.onRunDestroyGlobal += OnRunDestroyed;
                }

                MahoragaLanguage.Announce("<style=cDeath>Mahoraga is here.</style>");
                Plugin.Log.LogInfo("shrine: guardian emerged");
            }

            private void Pay()
            {
                phase = Phase.Spent;
                acted = Phase.Spent;
                spentAt = Time.time;
                Broadcast();
                repeatAt = Time.time + RepeatEvery;

                // The phase is already Spent before this check, so the shrine still reports as
                // finished even when the item is not defined.
                if (!MahoragaItem.Def) return;

                // Drops the ring 1.5 m above the shrine and launches it upward at 14 units per
                // second.
                PickupDropletController.CreatePickupDroplet(
                    PickupCatalog.FindPickupIndex(MahoragaItem.Def.itemIndex),
                    transform.position + Vector3.up * 1.5f, Vector3.up * 14f);
                MahoragaLanguage.Announce("<style=cIsUtility>The ring is yours.</style>");
                Plugin.Log.LogInfo("shrine: ring dropped");
                if (cocoon) cocoon.Spend();
            }

        }
    }

    /// <summary>
    /// Carries the shrine's network id, its phase as a byte and the cocoon progress from host to
    /// clients.
    /// </summary>
    public sealed class MahoragaShrineMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId shrineId;
        private byte phase;
        private float progress;

        /// <summary>
        /// The parameterless constructor lets the receiving side create an empty message before
        /// Deserialize fills it.
        /// </summary>
        public MahoragaShrineMessage() { }

        public MahoragaShrineMessage(NetworkInstanceId shrineId, byte phase, float progress)
        {
            this.shrineId = shrineId;
            this.phase = phase;
            this.progress = progress;
        }

        /// <summary>
        /// The write order (id, byte, float) must match the read order in Deserialize, or the
        /// fields will be misread.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(shrineId);
            writer.Write(phase);
            writer.Write(progress);
        }

        public void Deserialize(NetworkReader reader)
        {
            shrineId = reader.ReadNetworkId();
            phase = reader.ReadByte();
            progress = reader.ReadSingle();
        }

        /// <summary>
        /// Passes the received values to ApplyReported, which ignores them on the host.
        /// </summary>
        public void OnReceived()
        {
            MahoragaShrine.ApplyReported(shrineId, phase, progress);
        }
    }
}
