// Stand-in for Risk of Rain 2's GlobalEventManager (damage/death/hit events), DotController (damage over time), StrengthenBurnUtils.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static class CommonAssets
        {
            private static GameObject sureProc;
            public static GameObject sureProcPrefab
            {
                get
                {
                    if (!sureProc) sureProc = StandInContent.Find("SureProcEffect");
                    return sureProc;
                }
            }
        }

        private static GlobalEventManager _instance;
        public static GlobalEventManager instance => EnsureInstance();

        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageInfo, GameObject> onHitEnemyGlobal;
        public static event Action<DamageInfo, GameObject> onHitAllGlobal;
        /// <summary>
        /// Not in the game: this stub records each damage and death as a text line and keeps only
        /// the newest 512.
        /// </summary>
        public static readonly List<string> eventLog = new List<string>();

        public static GlobalEventManager EnsureInstance()
        {
            if (!_instance)
            {
                GameObject holder = new GameObject("GlobalEventManager");
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<GlobalEventManager>();
            }
            return _instance;
        }

        protected virtual void Awake() { _instance = this; }
        protected virtual void OnDestroy() { if (_instance == this) _instance = null; }

        private static void Log(string line)
        {
            lock (eventLog)
            {
                eventLog.Add(line);
                if (eventLog.Count > 512) eventLog.RemoveAt(0);
            }
        }

        public static void ServerDamageDealt(DamageReport damageReport)
        {
            if (damageReport == null) return;
            Log("damage " + (damageReport.victimBody ? damageReport.victimBody.name : "?") + " " + damageReport.damageDealt.ToString("0.##"));
            onServerDamageDealt?.Invoke(damageReport);
            // This stub raises onClientDamageNotified directly inside the server call, while the
            // game sends a damage message over the network and raises the event on each client
            // that receives it.
            onClientDamageNotified?.Invoke(new DamageDealtMessage
            {
                victim = damageReport.victim ? damageReport.victim.gameObject : null,
                attacker = damageReport.attacker,
                damage = damageReport.damageDealt,
                crit = damageReport.damageInfo != null && damageReport.damageInfo.crit,
                position = damageReport.damageInfo != null ? damageReport.damageInfo.position : Vector3.zero,
                damageColorIndex = damageReport.damageInfo != null ? damageReport.damageInfo.damageColorIndex : DamageColorIndex.Default,
            });
        }

        public static void ServerCharacterDeath(DamageReport damageReport)
        {
            if (damageReport == null) return;
            Log("death " + (damageReport.victimBody ? damageReport.victimBody.name : "?"));
            EnsureInstance().OnCharacterDeath(damageReport);
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            // The Bandolier: a kill by its holder drops an ammo pack for the killer's team, with chance 1 - 1/(1 + count)^0.33.
            CharacterMaster killer = damageReport.attackerMaster;
            int bandoliers = killer && killer.inventory ? killer.inventory.GetItemCount(RoR2Content.Items.Bandolier) : 0;
            if (bandoliers > 0 && damageReport.victimBody && Util.CheckRoll((1f - 1f / Mathf.Pow(bandoliers + 1, 0.33f)) * 100f, killer))
            {
                GameObject pack = Instantiate(StandInContent.Find("AmmoPack"), damageReport.victimBody.footPosition, Quaternion.identity);
                pack.GetComponent<TeamFilter>().teamIndex = damageReport.attackerTeamIndex;
                NetworkServer.Spawn(pack);
            }
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.procCoefficient <= 0f && damageInfo.damage <= 0f) return;
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only four damage-type flags are acted on here, while the game's OnHitEnemy also
            // rolls the attacker's on-hit items and elite effects.
            if (attackerBody && victimBody && damageInfo.procCoefficient > 0f)
            {
                if ((damageInfo.damageType.damageType & DamageType.IgniteOnHit) != 0)
                    DotController.InflictDot(victim, damageInfo.attacker, null, DotController.DotIndex.Burn, 4f * damageInfo.procCoefficient, 1f);
                if ((damageInfo.damageType.damageType & DamageType.BleedOnHit) != 0)
                    DotController.InflictDot(victim, damageInfo.attacker, null, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient, 1f);
                if ((damageInfo.damageType.damageType & DamageType.SlowOnHit) != 0)
                    victimBody.AddTimedBuff(RoR2Content.Buffs.Slow80, 2f);
                if ((damageInfo.damageType.damageType & DamageType.CrippleOnHit) != 0)
                    victimBody.AddTimedBuff(RoR2Content.Buffs.Cripple, 3f);
            }
            onHitEnemyGlobal?.Invoke(damageInfo, victim);
        }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
            onHitAllGlobal?.Invoke(damageInfo, hitObject);
        }
    }

    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageColorIndex damageColorIndex;
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public uint? maxStacksFromAttacker;
        public float? totalDamage;
        public DotController.DotIndex? preUpgradeDotIndex;
        public ProcChainMask procChainMask;
        public HurtBox hitHurtBox;
    }

    public static class StrengthenBurnUtils
    {
        public static void CheckDotForUpgrade(Inventory inventory, ref InflictDotInfo dotInfo)
        {
            if (dotInfo.dotIndex != DotController.DotIndex.Burn && dotInfo.dotIndex != DotController.DotIndex.Helfire) return;
            ItemDef strengthen = DLC1Content.Items.StrengthenBurn;
            int count = inventory && strengthen ? inventory.GetItemCount(strengthen) : 0;
            if (count <= 0) return;
            dotInfo.preUpgradeDotIndex = dotInfo.dotIndex;
            dotInfo.dotIndex = DotController.DotIndex.StrongerBurn;
            float factor = 1 + 3 * count;
            dotInfo.damageMultiplier *= factor;
            if (dotInfo.totalDamage.HasValue) dotInfo.totalDamage *= factor;
        }
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Helfire,
            PercentBurn,
            Poison,
            Blight,
            SuperBleed,
            StrongerBurn,
            Fracture,
            Count,
        }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public DamageColorIndex damageColorIndex;
        }

        public class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public float timer;
            public float damage;
            public DamageTypeCombo damageType;
        }

        private static readonly Dictionary<GameObject, DotController> controllers = new Dictionary<GameObject, DotController>();
        /// <summary>
        /// Not in the game: each inflicted stack is logged with its final duration, keeping the
        /// newest 256 lines.
        /// </summary>
        public static readonly List<string> inflictedLog = new List<string>();

        public GameObject victimObject;
        public readonly List<DotStack> dotStackList = new List<DotStack>();
        private readonly Dictionary<DotIndex, float> tickTimers = new Dictionary<DotIndex, float>();

        public CharacterBody victimBody => victimObject ? victimObject.GetComponent<CharacterBody>() : null;
        public HealthComponent victimHealthComponent => victimObject ? victimObject.GetComponent<HealthComponent>() : null;

        public static DotDef GetDotDef(DotIndex dotIndex)
        {
            switch (dotIndex)
            {
                case DotIndex.Bleed: return new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed };
                case DotIndex.SuperBleed: return new DotDef { interval = 0.25f, damageCoefficient = 0.333f, damageColorIndex = DamageColorIndex.Bleed };
                case DotIndex.Burn:
                case DotIndex.Helfire:
                case DotIndex.StrongerBurn: return new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Item };
                case DotIndex.PercentBurn: return new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Item };
                case DotIndex.Poison: return new DotDef { interval = 0.333f, damageCoefficient = 0.333f, damageColorIndex = DamageColorIndex.Poison };
                case DotIndex.Blight: return new DotDef { interval = 0.333f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Poison };
                case DotIndex.Fracture: return new DotDef { interval = 3f, damageCoefficient = 4f, damageColorIndex = DamageColorIndex.Void };
                default: return null;
            }
        }

        public static DotController FindDotController(GameObject victimObject)
        {
            if (!victimObject) return null;
            return controllers.TryGetValue(victimObject, out DotController controller) && controller ? controller : null;
        }

        public static void RemoveAllDots(GameObject victimObject)
        {
            DotController controller = FindDotController(victimObject);
            if (!controller) return;
            controller.dotStackList.Clear();
            Destroy(controller.gameObject);
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f, uint? maxStacksFromAttacker = null)
        {
            InflictDotInfo info = new InflictDotInfo
            {
                victimObject = victimObject,
                attackerObject = attackerObject,
                hitHurtBox = hitHurtBox,
                dotIndex = dotIndex,
                duration = duration,
                damageMultiplier = damageMultiplier,
                maxStacksFromAttacker = maxStacksFromAttacker,
            };
            InflictDot(ref info);
        }

        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
            => On.RoR2.DotController.RunInflictDot_refInflictDotInfo((ref InflictDotInfo i) => InflictDotOwn(ref i), ref inflictDotInfo);

        private static void InflictDotOwn(ref InflictDotInfo inflictDotInfo)
        {
            GameObject victim = inflictDotInfo.victimObject;
            if (!victim || inflictDotInfo.dotIndex == DotIndex.None) return;
            HealthComponent health = victim.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            DotDef def = GetDotDef(inflictDotInfo.dotIndex);
            if (def == null) return;
            DotController controller = FindDotController(victim);
            if (!controller)
            {
                GameObject holder = new GameObject("DotController");
                controller = holder.AddComponent<DotController>();
                controller.victimObject = victim;
                controllers[victim] = controller;
            }
            CharacterBody attackerBody = inflictDotInfo.attackerObject ? inflictDotInfo.attackerObject.GetComponent<CharacterBody>() : null;
            float damagePerTick = (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * inflictDotInfo.damageMultiplier;
            if (inflictDotInfo.dotIndex == DotIndex.PercentBurn) damagePerTick = health.fullCombinedHealth * 0.01f * inflictDotInfo.damageMultiplier;
            float duration = inflictDotInfo.duration;
            if (inflictDotInfo.totalDamage.HasValue && def.interval > 0f && damagePerTick > 0f)
                duration = Mathf.Max(def.interval, inflictDotInfo.totalDamage.Value / damagePerTick * def.interval);
            if (inflictDotInfo.maxStacksFromAttacker.HasValue)
            {
                DotIndex index = inflictDotInfo.dotIndex;
                GameObject attacker = inflictDotInfo.attackerObject;
                List<DotStack> mine = controller.dotStackList.FindAll(s => s.dotIndex == index && s.attackerObject == attacker);
                if (mine.Count >= inflictDotInfo.maxStacksFromAttacker.Value)
                {
                    DotStack oldest = mine[0];
                    foreach (DotStack s in mine) if (s.timer < oldest.timer) oldest = s;
                    controller.dotStackList.Remove(oldest);
                }
            }
            controller.dotStackList.Add(new DotStack
            {
                dotIndex = inflictDotInfo.dotIndex,
                dotDef = def,
                attackerObject = inflictDotInfo.attackerObject,
                timer = duration,
                damage = damagePerTick,
                damageType = DamageType.DoT,
            });
            lock (inflictedLog)
            {
                inflictedLog.Add(inflictDotInfo.dotIndex + " " + victim.name + " " + duration.ToString("0.##") + "s");
                if (inflictedLog.Count > 256) inflictedLog.RemoveAt(0);
            }
        }

        protected virtual void FixedUpdate()
        {
            HealthComponent health = victimHealthComponent;
            if (!victimObject || !health || !health.alive)
            {
                if (victimObject) controllers.Remove(victimObject);
                Destroy(gameObject);
                return;
            }
            transform.position = victimObject.transform.position;
            float dt = Time.fixedDeltaTime;
            HashSet<DotIndex> active = new HashSet<DotIndex>();
            foreach (DotStack stack in dotStackList) active.Add(stack.dotIndex);
            foreach (DotIndex index in active)
            {
                DotDef def = GetDotDef(index);
                tickTimers.TryGetValue(index, out float timer);
                timer -= dt;
                while (timer <= 0f && health.alive)
                {
                    timer += def.interval;
                    float total = 0f;
                    GameObject attacker = null;
                    // Here all stacks of one DoT index tick as a single hit credited to the last
                    // matching stack's attacker, while the game groups pending DoT damage by
                    // attacker and deals one hit per attacker.
                    foreach (DotStack stack in dotStackList)
                    {
                        if (stack.dotIndex != index) continue;
                        total += stack.damage;
                        attacker = stack.attackerObject;
                    }
                    if (total > 0f)
                        health.TakeDamage(new DamageInfo
                        {
                            attacker = attacker,
                            crit = false,
                            damage = total,
                            force = Vector3.zero,
                            inflictor = gameObject,
                            position = victimObject.transform.position,
                            procCoefficient = 0f,
                            damageColorIndex = def.damageColorIndex,
                            damageType = DamageType.DoT,
                            dotIndex = index,
                        });
                }
                tickTimers[index] = timer;
            }
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                dotStackList[i].timer -= dt;
                if (dotStackList[i].timer <= 0f) dotStackList.RemoveAt(i);
            }
            if (dotStackList.Count == 0)
            {
                controllers.Remove(victimObject);
                Destroy(gameObject);
            }
        }
    }
}
