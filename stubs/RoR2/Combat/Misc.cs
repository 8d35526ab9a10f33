// Stand-in for Risk of Rain 2's combat odds and ends: CombatSquad/BossGroup, AIOwnership, DamageColor, ShakeEmitter/Wave, SurfaceDef/SurfaceDefProvider, AkSoundEngine (events recorded), ProjectileGrantOnKillOnDestroy.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CombatSquad : NetworkBehaviour
    {
        private readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public event Action<CharacterMaster> onMemberAddedServer;
        public event Action<CharacterMaster, DamageReport> onMemberDeathServer;
        public event Action onDefeatedServer;

        public bool defeatedServer { get; private set; }

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || members.Contains(memberMaster)) return;
            members.Add(memberMaster);
            CharacterBody body = memberMaster.GetBody();
            if (body) body.isBoss = true;
            onMemberAddedServer?.Invoke(memberMaster);
        }

        protected virtual void OnEnable() { GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
        protected virtual void OnDisable() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; }

        private void OnDeath(DamageReport report)
        {
            if (report == null || !report.victimMaster || !members.Contains(report.victimMaster)) return;
            onMemberDeathServer?.Invoke(report.victimMaster, report);
            members.Remove(report.victimMaster);
            if (members.Count == 0 && !defeatedServer)
            {
                defeatedServer = true;
                onDefeatedServer?.Invoke();
            }
        }
    }

    public class BossGroup : NetworkBehaviour
    {
        public Transform dropPosition;
        public ScriptableObject dropTable;
        public bool shouldDisplayHealthBarOnHud = true;
        public bool shouldCreateObjectiveEntry = true;
        public CombatSquad combatSquad { get; private set; }
        public static event Action<BossGroup> onBossGroupStartServer;

        protected virtual void Awake() { combatSquad = GetComponent<CombatSquad>(); }
        protected virtual void Start() { onBossGroupStartServer?.Invoke(this); }
    }

    public class AIOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        private CharacterAI.BaseAI baseAI;

        protected virtual void Awake() { baseAI = GetComponent<CharacterAI.BaseAI>(); }

        protected virtual void FixedUpdate()
        {
            if (!ownerMaster)
            {
                CharacterMaster master = GetComponent<CharacterMaster>();
                if (master && master.minionOwnership) ownerMaster = master.minionOwnership.ownerMaster;
            }
        }
    }

    public static class DamageColor
    {
        public static Color FindColor(DamageColorIndex colorIndex)
        {
            switch (colorIndex)
            {
                case DamageColorIndex.Heal: return new Color(0.58f, 1f, 0.36f);
                case DamageColorIndex.Item: return new Color(0.89f, 0.7f, 0.38f);
                case DamageColorIndex.Bleed: return new Color(0.78f, 0.2f, 0.2f);
                case DamageColorIndex.CritHeal: return new Color(0.97f, 0.99f, 0.42f);
                case DamageColorIndex.Sniper: return new Color(0.3f, 0.82f, 0.95f);
                case DamageColorIndex.WeakPoint: return new Color(0.95f, 0.85f, 0.45f);
                case DamageColorIndex.Poison: return new Color(0.72f, 0.94f, 0.39f);
                case DamageColorIndex.DeathMark: return new Color(0.22f, 0.27f, 0.35f);
                case DamageColorIndex.Nearby: return new Color(0.65f, 0.55f, 0.8f);
                case DamageColorIndex.Fragile: return new Color(0.65f, 0.9f, 0.95f);
                case DamageColorIndex.Void: return new Color(0.85f, 0.45f, 0.95f);
                case DamageColorIndex.Luminous: return new Color(1f, 0.95f, 0.65f);
                default: return Color.white;
            }
        }
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
        public float Evaluate(float t) => Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset)) * amplitude;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public Wave wave;
        public float duration = 1f;
        public float radius = 10f;
        public bool amplitudeTimeDecay = true;
        private float age;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            GameObject holder = new GameObject("ShakeEmitter");
            holder.transform.position = position;
            ShakeEmitter emitter = holder.AddComponent<ShakeEmitter>();
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            emitter.amplitudeTimeDecay = amplitudeTimeDecay;
            return emitter;
        }

        protected virtual void OnEnable() { instances.Add(this); }
        protected virtual void OnDisable() { instances.Remove(this); }

        /// <summary>
        /// Unlike the game's emitter, which shakes cameras within radius by the wave, this stub
        /// only counts down its lifetime and never reads wave, radius or amplitudeTimeDecay.
        /// </summary>
        protected virtual void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    public class SurfaceDef : ScriptableObject
    {
        public GameObject impactEffectPrefab;
    }

    public class SurfaceDefProvider : MonoBehaviour
    {
        public SurfaceDef surfaceDef;
        private static SurfaceDef ground;

        public static SurfaceDef GetObjectSurfaceDef(Collider collider, Vector3 position)
        {
            SurfaceDefProvider provider = collider ? collider.GetComponent<SurfaceDefProvider>() : null;
            if (provider && provider.surfaceDef) return provider.surfaceDef;
            if (!ground)
            {
                ground = ScriptableObject.CreateInstance<SurfaceDef>();
                ground.name = "sdGround";
                ground.impactEffectPrefab = StandInContent.Find("OmniImpactVFX");
            }
            return ground;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileGrantOnKillOnDestroy : MonoBehaviour
    {
        protected virtual void OnDestroy()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            CharacterBody owner = controller ? controller.ownerBody : null;
            if (owner && owner.master) owner.master.GiveMoney(1);
        }
    }
}

public static class AkSoundEngine
{
    public static readonly List<string> postedEvents = new List<string>();
    private static uint nextId;

    /// <summary>
    /// No sound is played: unlike the Wwise engine, this stub only records the event name, keeps
    /// the newest 512, and returns a fresh counter as the playing id.
    /// </summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (string.IsNullOrEmpty(in_pszEventName)) return 0;
        lock (postedEvents)
        {
            postedEvents.Add(in_pszEventName);
            if (postedEvents.Count > 512) postedEvents.RemoveAt(0);
        }
        return ++nextId;
    }

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) => PostEvent("event" + in_eventID, in_gameObjectID);
    /// <summary>
    /// Wwise stops every sound playing on the object; this stub does nothing.
    /// </summary>
    public static void StopAll(GameObject in_gameObjectID) { }
}
