// Stand-in for Risk of Rain 2's attacks: LayerIndex, HurtBox/HurtBoxGroup, HitBox/HitBoxGroup, BlastAttack, BulletAttack, OverlapAttack, FriendlyFireManager.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Provides layer numbers and masks, hurt box and hit box components, and three kinds of attack
    /// that turn physics queries into DamageInfo. BlastAttack keeps only the nearest hurt box per
    /// health component inside its sphere, sorts those by distance and scales damage and force by
    /// falloff. BulletAttack casts each pellet's ray, visits the hits nearest first and stops at
    /// the first hit whose callback returns false. OverlapAttack gathers hurt boxes inside every
    /// active hit box and remembers whom it has struck, so repeated Fire calls hit each target
    /// once. All three end in AttackHelper.Deal, which calls TakeDamage and then raises the global
    /// hit events.
    /// </summary>
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        private LayerIndex(int value) { intVal = value; }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex ragdoll = new LayerIndex(8);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex debris = new LayerIndex(13);
        public static readonly LayerIndex projectile = new LayerIndex(14);
        public static readonly LayerIndex manualRender = new LayerIndex(15);
        public static readonly LayerIndex background = new LayerIndex(16);
        public static readonly LayerIndex pickups = new LayerIndex(19);
        public static readonly LayerIndex playerBody = new LayerIndex(20);
        public static readonly LayerIndex enemyBody = new LayerIndex(21);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);

        static LayerIndex()
        {
            Physics.groundLayer = 11;
            LayerMask.Define(8, "Ragdoll");
            LayerMask.Define(11, "World");
            LayerMask.Define(13, "Debris");
            LayerMask.Define(14, "Projectile");
            LayerMask.Define(15, "ManualRender");
            LayerMask.Define(20, "Player");
            LayerMask.Define(21, "Enemy");
            LayerMask.Define(22, "EntityPrecise");
        }

        internal static void Touch() { }

        public static class CommonMasks
        {
            public static LayerMask bullet => world.mask | entityPrecise.mask;
            public static LayerMask characterBodiesOrDefault => defaultLayer.mask | playerBody.mask | enemyBody.mask;
            public static LayerMask interactable => defaultLayer.mask | world.mask | pickups.mask;
        }
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            // Only team membership decides here: a same-team hit is refused unless the attacker's
            // team is None. The game's FriendlyFireManager also lets such hits through when
            // friendly fire is switched on.
            if (!victim) return false;
            TeamIndex victimTeam = victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return victimTeam != attackerTeamIndex || attackerTeamIndex == TeamIndex.None;
        }
    }

    internal static class AttackHelper
    {
        public static bool Passes(HealthComponent victim, GameObject attacker, TeamIndex attackerTeam, AttackerFiltering filtering)
        {
            if (!victim || !victim.alive) return false;
            bool self = attacker && victim.gameObject == attacker;
            if (self) return filtering == AttackerFiltering.AlwaysHit || filtering == AttackerFiltering.AlwaysHitSelf;
            if (filtering == AttackerFiltering.AlwaysHitSelf) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim, attackerTeam);
        }

        public static void Deal(DamageInfo damageInfo, HurtBox hurtBox)
        {
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
            if (!victim) return;
            damageInfo.inflictedHurtbox = hurtBox;
            victim.TakeDamage(damageInfo);
            if (!damageInfo.rejected)
            {
                GlobalEventManager.EnsureInstance().OnHitEnemy(damageInfo, victim.gameObject);
            }
            GlobalEventManager.EnsureInstance().OnHitAll(damageInfo, victim.gameObject);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        private static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        private static readonly List<HurtBox> sniperTargets = new List<HurtBox>();
        public static readonly ReadOnlyCollection<HurtBox> readOnlyBullseyesList = bullseyes.AsReadOnly();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        public Collider collider { get; private set; }

        public TeamIndex teamIndex
        {
            get
            {
                CharacterBody body = healthComponent ? healthComponent.body : null;
                return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            }
        }

        public Vector3 center => collider ? collider.bounds.center : transform.position;

        protected virtual void Awake()
        {
            collider = GetComponent<Collider>();
        }

        protected virtual void OnEnable()
        {
            if (!collider) collider = GetComponent<Collider>();
            if (isBullseye && !bullseyes.Contains(this)) bullseyes.Add(this);
            if (isSniperTarget && !sniperTargets.Contains(this)) sniperTargets.Add(this);
        }

        protected virtual void OnDisable()
        {
            bullseyes.Remove(this);
            sniperTargets.Remove(this);
        }

        protected virtual void OnDestroy() => OnDisable();
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        private int deactivatorCounter;

        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                deactivatorCounter = value;
                SetHurtboxesActive(deactivatorCounter <= 0);
            }
        }

        public void SetHurtboxesActive(bool active)
        {
            foreach (HurtBox hurtBox in hurtBoxes) if (hurtBox) hurtBox.gameObject.SetActive(active);
        }

        public void OnDeathStart() { hurtBoxesDeactivatorCounter++; }
    }

    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName = "";
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public LoSType losType;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public bool canRejectForce = true;

        /// <summary>
        /// losType and impactEffect are never read here. No line-of-sight test blocks hits behind
        /// walls and no impact effect spawns, unlike in the game's BlastAttack.
        /// </summary>
        public Result Fire()
        {
            Dictionary<HealthComponent, HitPoint> best = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !AttackHelper.Passes(health, attacker, teamIndex, attackerFiltering)) continue;
                Vector3 point = collider.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                if (best.TryGetValue(health, out HitPoint existing) && existing.distanceSqr <= distanceSqr) continue;
                Vector3 normal = point - position;
                best[health] = new HitPoint
                {
                    hurtBox = hurtBox,
                    hitPosition = point,
                    hitNormal = normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up,
                    distanceSqr = distanceSqr,
                };
            }

            List<HitPoint> hits = new List<HitPoint>(best.Values);
            hits.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr));
            foreach (HitPoint hit in hits)
            {
                float distance = Mathf.Sqrt(hit.distanceSqr);
                float falloff = 1f;
                if (falloffModel == FalloffModel.Linear) falloff = 1f - Mathf.Clamp01(distance / Mathf.Max(0.0001f, radius));
                else if (falloffModel == FalloffModel.SweetSpot) falloff = 1f - (distance > radius / 2f ? 0.75f : 0f);
                if (falloffModel == FalloffModel.Linear) falloff = Mathf.Max(falloff, 0.25f);
                Vector3 direction = hit.hitNormal;
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    force = direction * baseForce * falloff + bonusForce * falloff,
                    position = hit.hitPosition,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    canRejectForce = canRejectForce,
                };
                AttackHelper.Deal(damageInfo, hit.hurtBox);
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate bool FilterCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public class BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public HurtBox.DamageModifier damageModifier;
            public bool isSniperHit;
            public Ray ray;
        }

        public struct FireSingleArgs
        {
            public Ray ray;
            public int muzzleIndex;
            public bool spawnTracer;
            public bool spawnHitEffect;
        }

        /// <summary>
        /// Keeps the last 256 fired rays as text and drops the oldest first; the game's
        /// BulletAttack keeps no such record.
        /// </summary>
        public static readonly List<string> firedLog = new List<string>();

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector = Vector3.forward;
        public float maxDistance = 200f;
        public float radius;
        public uint bulletCount = 1;
        public float minSpread;
        public float maxSpread;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public float force;
        public bool isCrit;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public HitCallback hitCallback;
        public FilterCallback filterCallback;

        public BulletAttack()
        {
            hitCallback = DefaultHitCallbackImplementation;
            filterCallback = DefaultFilterCallbackImplementation;
        }

        public void Fire()
        {
            Vector3 forward = aimVector.sqrMagnitude > 0f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < bulletCount; i++)
            {
                Vector3 direction = forward;
                if (maxSpread > 0f)
                {
                    float spread = UnityEngine.Random.Range(minSpread, maxSpread);
                    float roll = UnityEngine.Random.Range(0f, 360f);
                    Vector3 axis = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                    direction = Quaternion.AngleAxis(roll, forward) * (Quaternion.AngleAxis(spread, axis) * forward);
                }
                FireSingle(new FireSingleArgs { ray = new Ray(origin, direction), muzzleIndex = 0, spawnTracer = true, spawnHitEffect = true });
            }
        }

        private void FireSingle(FireSingleArgs args) => On.RoR2.BulletAttack.RunFireSingle((s, a) => s.FireSingleOwn(a), this, args);

        private void FireSingleOwn(FireSingleArgs args)
        {
            Ray ray = args.ray;
            float reach = maxDistance;
            lock (firedLog)
            {
                firedLog.Add((owner ? owner.name : "?") + " " + ray.origin + "->" + ray.direction);
                if (firedLog.Count > 256) firedLog.RemoveAt(0);
            }
            RaycastHit[] raw = radius > 0f
                ? Physics.SphereCastAll(ray, radius, reach, hitMask, queryTriggerInteraction)
                : Physics.RaycastAll(ray, reach, hitMask, queryTriggerInteraction);
            List<RaycastHit> ordered = new List<RaycastHit>(raw);
            ordered.Sort((a, b) => a.distance.CompareTo(b.distance));
            HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
            Vector3 end = ray.GetPoint(reach);
            foreach (RaycastHit raycastHit in ordered)
            {
                Collider collider = raycastHit.collider;
                HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                if (hurtBox && hurtBox.healthComponent)
                {
                    if (struck.Contains(hurtBox.healthComponent)) continue;
                    if (owner && hurtBox.healthComponent.gameObject == owner) continue;
                }
                BulletHit hit = new BulletHit
                {
                    direction = ray.direction,
                    point = raycastHit.distance == 0f ? ray.origin : raycastHit.point,
                    surfaceNormal = raycastHit.normal,
                    distance = raycastHit.distance,
                    collider = collider,
                    hitHurtBox = hurtBox,
                    entityObject = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : (collider ? collider.gameObject : null),
                    damageModifier = hurtBox ? hurtBox.damageModifier : HurtBox.DamageModifier.Normal,
                    isSniperHit = hurtBox && hurtBox.isSniperTarget,
                    ray = ray,
                };
                if (filterCallback != null && !filterCallback(this, ref hit)) continue;
                if (hurtBox && hurtBox.healthComponent) struck.Add(hurtBox.healthComponent);
                if (!ProcessHit(ref hit))
                {
                    end = hit.point;
                    break;
                }
            }
            if (tracerEffectPrefab)
                EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = ray.origin }, true);
        }

        private bool ProcessHit(ref BulletHit hitInfo) => On.RoR2.BulletAttack.RunProcessHit((BulletAttack s, ref BulletHit h) => s.ProcessHitOwn(ref h), this, ref hitInfo);

        private bool ProcessHitOwn(ref BulletHit hitInfo) => hitCallback == null || hitCallback(this, ref hitInfo);

        public static bool DefaultFilterCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            HurtBox hurtBox = hitInfo.hitHurtBox;
            if (!hurtBox || !hurtBox.healthComponent) return true;
            return hurtBox.healthComponent.gameObject != bulletAttack.owner;
        }

        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            bool keepGoing = true;
            if (hitInfo.collider)
                keepGoing = ((1 << hitInfo.collider.gameObject.layer) & bulletAttack.stopperMask) == 0;
            if (bulletAttack.hitEffectPrefab)
                EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, hitInfo.surfaceNormal, true);
            HurtBox hurtBox = hitInfo.hitHurtBox;
            HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
            if (!health) return keepGoing;
            TeamIndex team = TeamComponent.GetObjectTeam(bulletAttack.owner);
            if (!FriendlyFireManager.ShouldDirectHitProceed(health, team)) return keepGoing;
            float falloff = 1f;
            if (bulletAttack.falloffModel == FalloffModel.DefaultBullet)
                falloff = 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, hitInfo.distance)) * 0.5f;
            else if (bulletAttack.falloffModel == FalloffModel.Buckshot)
                falloff = 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, hitInfo.distance)) * 0.75f;
            DamageInfo damageInfo = new DamageInfo
            {
                damage = bulletAttack.damage * falloff,
                crit = bulletAttack.isCrit,
                attacker = bulletAttack.owner,
                inflictor = bulletAttack.weapon,
                position = hitInfo.point,
                force = hitInfo.direction * bulletAttack.force * falloff,
                procChainMask = bulletAttack.procChainMask,
                procCoefficient = bulletAttack.procCoefficient,
                damageType = bulletAttack.damageType,
                damageColorIndex = bulletAttack.damageColorIndex,
            };
            damageInfo.ModifyDamageInfo(hitInfo.damageModifier);
            AttackHelper.Deal(damageInfo, hurtBox);
            return keepGoing;
        }
    }

    public class OverlapAttack
    {
        public struct OverlapInfo
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 pushDirection;
        }

        public delegate void ModifyOverlapInfoCallback(List<OverlapInfo> overlapInfoList);

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public Vector3 forceVector;
        public float pushAwayForce;
        public float damage = 1f;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public int maximumOverlapTargets = 100;
        public ModifyOverlapInfoCallback modifyOutgoingOverlapInfoCallback;
        public readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        private readonly List<HealthComponent> alreadyHit = new List<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            List<OverlapInfo> found = new List<OverlapInfo>();
            foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
            {
                if (!hitBox || !hitBox.gameObject.activeInHierarchy) continue;
                Transform box = hitBox.transform;
                Vector3 halfExtents = Vector3.Scale(box.lossyScale, new Vector3(0.5f, 0.5f, 0.5f));
                halfExtents = new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z));
                foreach (Collider collider in Physics.OverlapBox(box.position, halfExtents, box.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
                    HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                    if (!health || alreadyHit.Contains(health) || ignoredHealthComponentList.Contains(health)) continue;
                    if (found.Exists(f => f.hurtBox && f.hurtBox.healthComponent == health)) continue;
                    if (found.Count >= maximumOverlapTargets) break;
                    if (!HurtBoxPassesFilter(hurtBox)) continue;
                    Vector3 point = collider.ClosestPoint(box.position);
                    Vector3 push = health.transform.position - box.position;
                    push.y = 0f;
                    found.Add(new OverlapInfo { hurtBox = hurtBox, hitPosition = point, pushDirection = push.sqrMagnitude > 0f ? push.normalized : Vector3.zero });
                }
            }
            if (found.Count == 0) return false;
            modifyOutgoingOverlapInfoCallback?.Invoke(found);
            foreach (OverlapInfo info in found)
            {
                HurtBox hurtBox = info.hurtBox;
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health) continue;
                alreadyHit.Add(health);
                hitResults?.Add(hurtBox);
                if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, info.hitPosition, info.pushDirection, true);
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damage,
                    crit = isCrit,
                    force = forceVector + info.pushDirection * pushAwayForce,
                    position = info.hitPosition,
                    procChainMask = procChainMask,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                };
                damageInfo.ModifyDamageInfo(hurtBox.damageModifier);
                AttackHelper.Deal(damageInfo, hurtBox);
            }
            return true;
        }

        private bool HurtBoxPassesFilter(HurtBox hurtBox) => On.RoR2.OverlapAttack.RunHurtBoxPassesFilter((s, h) => s.HurtBoxPassesFilterOwn(h), this, hurtBox);

        private bool HurtBoxPassesFilterOwn(HurtBox hurtBox)
        {
            if (!hurtBox || !hurtBox.healthComponent) return false;
            return AttackHelper.Passes(hurtBox.healthComponent, attacker, teamIndex, attackerFiltering);
        }
    }
}
