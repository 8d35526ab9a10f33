// Stand-in for Unity's Animator, AnimationClip, Avatar, RuntimeAnimatorController and HumanBodyBones: parameters, layers and bone lookup as plain data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes,
        LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public sealed class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
    }

    public class AnimationEvent
    {
        public float time;
    }

    public sealed class AnimationClip : Object
    {
        private readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();
        private readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
        private float m_Length = 1f;
        public WrapMode wrapMode;
        public Bounds localBounds;
        public AnimationClip() { name = ""; }
        /// <summary>
        /// Unity's length is read-only; this stub lets it be set, but uses the set value only while
        /// the clip has no curves and otherwise takes the latest final key time.
        /// </summary>
        public float length { get => curves.Count > 0 ? curves.Values.Max(c => c.length > 0 ? c[c.length - 1].time : 0f) : m_Length; set => m_Length = value; }
        public bool empty => curves.Count == 0;
        public AnimationEvent[] events { get => m_Events.ToArray(); set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); } }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        // Stand-in data: the controller's layer, state and parameter names, set by whoever builds the prefab.
        public string[] layerNames = { "Base Layer" };
        public string[] stateNames = new string[0];
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController() { name = ""; }
    }

    public sealed class Avatar : Object
    {
        // Stand-in data: which transform name each humanoid bone has.
        public readonly Dictionary<HumanBodyBones, string> boneNames = new Dictionary<HumanBodyBones, string>();
        public bool isHuman { get; set; } = true;
        public bool isValid { get; set; } = true;
        public Avatar() { name = ""; }
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        private readonly Dictionary<int, (string state, float time)> layerStates = new Dictionary<int, (string, float)>();
        private readonly Dictionary<HumanBodyBones, Transform> boneCache = new Dictionary<HumanBodyBones, Transform>();
        private Avatar boneCacheFor;

        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public AnimatorCullingMode cullingMode;
        /// <summary>
        /// Fixed at zero in this stub, while Unity reports the avatar velocity of the last
        /// evaluated frame.
        /// </summary>
        public Vector3 velocity => Vector3.zero;
        public Vector3 angularVelocity => Vector3.zero;

        public bool isHuman => avatar && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? "") { hash ^= c; hash *= 16777619; }
                return (int)hash;
            }
        }

        public int GetLayerIndex(string layerName) => runtimeAnimatorController ? Array.IndexOf(runtimeAnimatorController.layerNames, layerName) : -1;

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { floats[id] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            floats[id] = dampTime <= 0f ? value : Mathf.Lerp(current, value, Mathf.Clamp01(deltaTime / dampTime));
        }

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime)
        {
            // Layer -1 always means layer 0 here, while Unity plays the first state with that name
            // on any layer.
            int index = layer < 0 ? 0 : layer;
            float length = ClipLength(stateName);
            layerStates[index] = (stateName, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * length);
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StateName(stateNameHash), layer, normalizedTime);

        private string StateName(int hash)
        {
            if (runtimeAnimatorController)
                foreach (var s in runtimeAnimatorController.stateNames) if (StringToHash(s) == hash) return s;
            return "#" + hash;
        }
        private float ClipLength(string stateName)
        {
            if (!runtimeAnimatorController) return 1f;
            var clip = runtimeAnimatorController.animationClips.FirstOrDefault(c => c && c.name == stateName);
            return clip ? clip.length : 1f;
        }

        /// <summary>
        /// Only advances each layer's stored time by deltaTime × speed and clears triggers; unlike
        /// Unity, no clip is sampled and no transform moves.
        /// </summary>
        public void Update(float deltaTime)
        {
            foreach (var key in layerStates.Keys.ToList())
            {
                var s = layerStates[key];
                layerStates[key] = (s.state, s.time + deltaTime * speed);
            }
            triggers.Clear();
        }
        public void Rebind()
        {
            layerStates.Clear();
            boneCache.Clear();
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) return null;
            if (!ReferenceEquals(boneCacheFor, avatar)) { boneCache.Clear(); boneCacheFor = avatar; }
            if (boneCache.TryGetValue(humanBoneId, out var cached) && cached) return cached;
            Transform found = null;
            var all = GetComponentsInChildren<Transform>(true);
            if (avatar.boneNames.TryGetValue(humanBoneId, out var mapped))
                found = all.FirstOrDefault(t => t.name == mapped);
            // This name guessing is the stub's own, since Unity takes bones only from the avatar:
            // "Rig:Left_Hand" simplifies to "lefthand" and serves as LeftHand, and a "Pelvis"
            // serves as Hips.
            if (!found)
            {
                string wanted = humanBoneId.ToString().ToLowerInvariant();
                found = all.FirstOrDefault(t => Simplify(t.name) == wanted)
                    ?? (humanBoneId == HumanBodyBones.Hips ? all.FirstOrDefault(t => Simplify(t.name) == "pelvis") : null);
            }
            if (found) boneCache[humanBoneId] = found;
            return found;
        }

        private static string Simplify(string boneName)
        {
            string n = boneName ?? "";
            int colon = n.LastIndexOf(':');
            if (colon >= 0) n = n.Substring(colon + 1);
            return n.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }
    }
}
