// Stand-in for Risk of Rain 2's Util helpers, EffectManager/EffectData (effects recorded, spawned as plain copies) and BullseyeSearch.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        public static readonly List<string> playedSounds = new List<string>();
        private static uint soundId;

        /// <summary>
        /// In the game this posts a Wwise sound event on the given object and returns that event's
        /// playing id. This stub ignores the object and plays nothing. It records the name in
        /// playedSounds, keeping at most 512 and dropping the oldest, and returns a running
        /// counter.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            lock (playedSounds)
            {
                playedSounds.Add(soundString);
                if (playedSounds.Count > 512) playedSounds.RemoveAt(0);
            }
            return ++soundId;
        }

        /// <summary>
        /// The game also sets the named RTPC to the given value for this sound, but this stub
        /// ignores RTPCstring and RTPCvalue entirely.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject, string RTPCstring, float RTPCvalue) => PlaySound(soundString, gameObject);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            return HasEffectiveAuthority(identity);
        }

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            if (!networkIdentity) return true;
            return networkIdentity.hasAuthority || NetworkServer.active || !NetworkClient.active;
        }

        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            int rolls = Mathf.CeilToInt(Mathf.Abs(luck));
            float first = UnityEngine.Random.Range(0f, 100f);
            float best = first;
            for (int i = 0; i < rolls; i++)
            {
                float next = UnityEngine.Random.Range(0f, 100f);
                best = luck > 0f ? Mathf.Min(best, next) : Mathf.Max(best, next);
            }
            return best <= percentChance;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
            => CheckRoll(percentChance, effectOriginMaster ? effectOriginMaster.luck : 0f, effectOriginMaster);

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            GameObject found = NetworkServer.active ? NetworkServer.FindLocalObject(networkInstanceId) : null;
            if (!found) found = ClientScene.FindLocalObject(networkInstanceId);
            return found;
        }

        public static bool IsDontDestroyOnLoad(GameObject gameObject) => gameObject && gameObject.scene.name == "DontDestroyOnLoad";

        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax)
            => outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public GameObject rootObject;
        public HurtBox.DamageModifier damageModifier;
        public EffectIndex effectIndex = EffectIndex.Invalid;

        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public static class EffectManager
    {
        public struct SpawnedEffect
        {
            public string name;
            public Vector3 origin;
            public float scale;
            public float time;
        }

        public static readonly List<SpawnedEffect> spawned = new List<SpawnedEffect>();
        public static bool instantiateEffects = true;

        /// <summary>
        /// The transmit flag is ignored here. In the game it sends the effect over the network so
        /// other players see it, whereas this stub only records the effect and instantiates it on
        /// the local machine.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            lock (spawned)
            {
                spawned.Add(new SpawnedEffect { name = effectPrefab.name, origin = effectData.origin, scale = effectData.scale, time = Time.time });
                if (spawned.Count > 512) spawned.RemoveAt(0);
            }
            if (!instantiateEffects) return;
            GameObject instance = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            if (!instance.activeSelf) instance.SetActive(true);
            if (effectData.scale != 1f && effectData.scale > 0f) instance.transform.localScale *= effectData.scale;
            EffectComponent component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            else UnityEngine.Object.Destroy(instance, 2f);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null && def.prefab) SpawnEffect(def.prefab, effectData, transmit);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal.sqrMagnitude > 0f ? Quaternion.LookRotation(normal) : Quaternion.identity }, transmit);

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, Color color, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal.sqrMagnitude > 0f ? Quaternion.LookRotation(normal) : Quaternion.identity, color = color }, transmit);
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public string soundName;
        public float lifetime = 2f;

        protected virtual void Start()
        {
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
            Destroy(gameObject, lifetime);
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public struct CandidateInfo
        {
            public HurtBox hurtBox;
            public Vector3 position;
            public float dot;
            public float distanceSqr;
        }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection = Vector3.forward;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;

        private readonly HashSet<GameObject> excluded = new HashSet<GameObject>();
        private List<CandidateInfo> candidates = new List<CandidateInfo>();

        public void FilterOutGameObject(GameObject gameObject)
        {
            if (gameObject) excluded.Add(gameObject);
            candidates.RemoveAll(c => c.hurtBox && c.hurtBox.healthComponent && excluded.Contains(c.hurtBox.healthComponent.gameObject));
        }

        public void RefreshCandidates()
        {
            candidates = new List<CandidateInfo>();
            Vector3 direction = searchDirection.sqrMagnitude > 0f ? searchDirection.normalized : Vector3.forward;
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float maxDot = Mathf.Cos(Mathf.Clamp(minAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float minSqr = minDistanceFilter * minDistanceFilter;
            float maxSqr = maxDistanceFilter * maxDistanceFilter;
            HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
            foreach (HurtBox hurtBox in HurtBox.readOnlyBullseyesList)
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                if (excluded.Contains(hurtBox.healthComponent.gameObject)) continue;
                if (viewer && hurtBox.healthComponent.gameObject == viewer.gameObject) continue;
                Vector3 position = hurtBox.transform.position;
                Vector3 offset = position - searchOrigin;
                float distanceSqr = offset.sqrMagnitude;
                if (distanceSqr < minSqr || distanceSqr > maxSqr) continue;
                float dot = distanceSqr > 0f ? Vector3.Dot(direction, offset / Mathf.Sqrt(distanceSqr)) : 1f;
                if (dot < minDot - 1e-5f || dot > maxDot + 1e-5f) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (filterByDistinctEntity && !seen.Add(hurtBox.healthComponent)) continue;
                candidates.Add(new CandidateInfo { hurtBox = hurtBox, position = position, dot = dot, distanceSqr = distanceSqr });
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr)); break;
                case SortMode.Angle: candidates.Sort((a, b) => b.dot.CompareTo(a.dot)); break;
                case SortMode.DistanceAndAngle: candidates.Sort((a, b) => (a.distanceSqr * (2f - a.dot)).CompareTo(b.distanceSqr * (2f - b.dot))); break;
            }
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
