/*
 * Adds a flat armor bonus to a body while at least one root is held on it. Push and Pop count
 * roots on the body's own component and mark its stats dirty. The static RecalculateStats hook,
 * installed once by Initialize, adds the bonus after the base calculation.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class RootedArmorController : MonoBehaviour
    {
        internal const float BonusArmor = 300f;
        CharacterBody body;
        int rootedCount;
        /// <summary>
        /// Counts enabled controllers; at zero the hook skips its component lookup.
        /// </summary>
        static int active;
        static bool hooked;
        internal bool IsRooted { get { return rootedCount > 0; } }

        internal static void Initialize()
        {
            if (hooked)
                return;
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += AddRootedArmor;
        }

        void Awake() { body = GetComponent<CharacterBody>(); }

        void OnEnable() { active++; }

        internal void Push()
        {
            // Roots nest: armor stays until every Push has a matching Pop. Marking stats dirty
            // makes the game rerun RecalculateStats.
            rootedCount++;
            if (body)
                body.MarkAllStatsDirty();
        }

        internal void Pop()
        {
            rootedCount = Mathf.Max(0, rootedCount - 1);
            if (body)
                body.MarkAllStatsDirty();
        }

        void OnDisable()
        {
            // A disabled body drops any roots left behind.
            rootedCount = 0;
            active = Mathf.Max(0, active - 1);
        }

        static void AddRootedArmor(On.RoR2.CharacterBody.orig_RecalculateStats original, CharacterBody self)
        {
            // The base stats run first, so the bonus is added on top of the computed armor.
            original(self);
            if (active <= 0 || !self)
                return;
            RootedArmorController marker = self.GetComponent<RootedArmorController>();
            if (marker && marker.IsRooted)
                self.armor += BonusArmor;
        }

        internal static RootedArmorController Find(CharacterBody body)
        {
            return body ? body.GetComponent<RootedArmorController>() : null;
        }
    }
}
