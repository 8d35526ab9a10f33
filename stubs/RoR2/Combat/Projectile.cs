// Stand-in for Risk of Rain 2's projectiles: TeamFilter, ItemStealController, ProjectileController/Damage/Simple, ProjectileManager.FireProjectile, single-target impacts (swept hit detection each tick).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeamFilter : NetworkBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public class ItemStealController : NetworkBehaviour
    {
        public readonly List<Inventory> stolenFrom = new List<Inventory>();
        public Inventory lendeeInventory;

        public void StartSteal(Func<CharacterMaster, bool> filter) => On.RoR2.ItemStealController.RunStartSteal((s, f) => s.StartStealOwn(f), this, filter);

        private void StartStealOwn(Func<CharacterMaster, bool> filter)
        {
            if (!lendeeInventory) lendeeInventory = GetComponent<Inventory>();
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || master.inventory == lendeeInventory) continue;
                if (filter != null && !filter(master)) continue;
                if (!stolenFrom.Contains(master.inventory)) stolenFrom.Add(master.inventory);
            }
        }
    }
}

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public string startSound = "";
        public bool cannotBeDeleted;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public GameObject owner;
        public TeamFilter teamFilter;
        public Rigidbody rigidbody;
        public Collider myCollider;
        public ProjectileGhostController ghost;
        public GameObject Networkowner { get => owner; set => owner = value; }
        public CharacterBody ownerBody => owner ? owner.GetComponent<CharacterBody>() : null;
        public float radius = 0.5f;
        private Vector3 lastPosition;
        private bool impacted;

        protected virtual void Awake()
        {
            if (!teamFilter) teamFilter = GetComponent<TeamFilter>();
            if (!teamFilter) teamFilter = gameObject.AddComponent<TeamFilter>();
            if (!rigidbody) rigidbody = GetComponent<Rigidbody>();
            if (!myCollider) myCollider = GetComponent<Collider>();
            if (myCollider is SphereCollider sphere) radius = sphere.radius;
        }

        protected virtual void OnEnable() { InstanceTracker.Add(this); lastPosition = transform.position; }
        protected virtual void OnDisable() { InstanceTracker.Remove(this); }

        protected virtual void Start()
        {
            lastPosition = transform.position;
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
            if (ghostPrefab)
            {
                GameObject ghostObject = Instantiate(ghostPrefab, transform.position, transform.rotation);
                ghost = ghostObject.GetComponent<ProjectileGhostController>();
                if (!ghost) ghost = ghostObject.AddComponent<ProjectileGhostController>();
                ghost.authorityTransform = transform;
            }
        }

        protected virtual void FixedUpdate()
        {
            Vector3 now = transform.position;
            if (impacted) { lastPosition = now; return; }
            Vector3 step = now - lastPosition;
            float length = step.magnitude;
            RaycastHit[] hits = length > 0.0001f
                ? Physics.SphereCastAll(lastPosition, radius, step / length, length, LayerIndex.entityPrecise.mask | LayerIndex.world.mask, QueryTriggerInteraction.Collide)
                : Physics.SphereCastAll(now, radius, Vector3.up, 0.0001f, LayerIndex.entityPrecise.mask | LayerIndex.world.mask, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            lastPosition = now;
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (!collider) continue;
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (hurtBox)
                {
                    if (!health || !health.alive) continue;
                    if (owner && health.gameObject == owner) continue;
                    if (teamFilter && !FriendlyFireManager.ShouldDirectHitProceed(health, teamFilter.teamIndex)) continue;
                }
                else if (collider.transform.IsChildOf(transform)) continue;
                else if (owner && collider.transform.IsChildOf(owner.transform)) continue;
                ProjectileImpactInfo info = new ProjectileImpactInfo
                {
                    collider = collider,
                    estimatedPointOfImpact = hit.distance > 0f ? hit.point : now,
                };
                DispatchImpact(info);
                return;
            }
        }

        public void DispatchImpact(ProjectileImpactInfo impactInfo)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                if (behaviour is IProjectileImpactBehavior impact && behaviour.enabled) impact.OnProjectileImpact(impactInfo);
        }

        internal void MarkImpacted() { impacted = true; }

        protected virtual void OnDestroy()
        {
            InstanceTracker.Remove(this);
            if (ghost) Destroy(ghost.gameObject);
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;

        protected virtual void Update()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 10f;
        public float lifetime = 5f;
        public float stopwatch;
        private Rigidbody rb;

        protected virtual void Awake() { rb = GetComponent<Rigidbody>(); }

        protected virtual void Start()
        {
            if (rb) { rb.useGravity = false; rb.velocity = transform.forward * desiredForwardSpeed; }
        }

        protected virtual void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            stopwatch += dt;
            if (!rb || rb.isKinematic) transform.position += transform.forward * desiredForwardSpeed * dt;
            if (stopwatch > lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileCharacterController : MonoBehaviour
    {
        public float velocity = 10f;
        public float lifetime = 5f;
        private float age;

        protected virtual void FixedUpdate()
        {
            transform.position += transform.forward * velocity * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age > lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileNetworkTransform : NetworkBehaviour { }

    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyOnWorld;
        public GameObject impactEffect;
        private bool alive = true;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
            => On.RoR2.Projectile.ProjectileSingleTargetImpact.RunOnProjectileImpact((s, i) => s.OnProjectileImpactOwn(i), this, impactInfo);

        private void OnProjectileImpactOwn(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            Collider collider = impactInfo.collider;
            HurtBox hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            if (hurtBox && hurtBox.healthComponent)
            {
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = controller ? controller.owner : null,
                    inflictor = gameObject,
                    position = impactInfo.estimatedPointOfImpact,
                    damage = projectileDamage ? projectileDamage.damage : 0f,
                    crit = projectileDamage && projectileDamage.crit,
                    force = projectileDamage ? transform.forward * projectileDamage.force : Vector3.zero,
                    procChainMask = controller ? controller.procChainMask : default,
                    procCoefficient = controller ? controller.procCoefficient : 1f,
                    damageColorIndex = projectileDamage ? projectileDamage.damageColorIndex : DamageColorIndex.Default,
                    damageType = projectileDamage ? projectileDamage.damageType : default,
                };
                AttackHelper.Deal(damageInfo, hurtBox);
                alive = false;
            }
            else if (destroyOnWorld) alive = false;
            if (!alive)
            {
                if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, -transform.forward, true);
                if (controller) controller.MarkImpacted();
                Destroy(gameObject);
            }
        }
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager _instance;
        public static ProjectileManager instance
        {
            get
            {
                if (!_instance)
                {
                    GameObject holder = new GameObject("ProjectileManager");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<ProjectileManager>();
                }
                return _instance;
            }
        }

        public static readonly List<string> firedLog = new List<string>();

        protected virtual void Awake() { _instance = this; }

        /// <summary>
        /// Unlike the game, where calling this on a client without an active server sends a fire
        /// request to the server instead of spawning anything, this stub always instantiates the
        /// projectile locally. It registers the projectile on the network only when a server is
        /// active.
        /// </summary>
        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit)
        {
            if (!prefab) return;
            GameObject projectile = Instantiate(prefab, position, rotation);
            if (!projectile.activeSelf) projectile.SetActive(true);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = owner;
                if (controller.teamFilter) controller.teamFilter.teamIndex = TeamComponent.GetObjectTeam(owner);
            }
            ProjectileDamage projectileDamage = projectile.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = damage;
                projectileDamage.force = force;
                projectileDamage.crit = crit;
            }
            if (NetworkServer.active) NetworkServer.Spawn(projectile);
            lock (firedLog)
            {
                firedLog.Add(prefab.name + " from " + (owner ? owner.name : "?"));
                if (firedLog.Count > 256) firedLog.RemoveAt(0);
            }
        }
    }
}
