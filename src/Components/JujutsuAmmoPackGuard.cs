using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>Keeps a skill's spent charges spent while its hold condition reports true.</summary>
    /// <remarks>
    /// A held skill refuses an ammo pack whenever its condition answers true; a condition that
    /// throws releases the hold and lets the pack apply.
    /// </remarks>
    public static class JujutsuAmmoPackGuard
    {
        /// <summary>
        /// Guards against subscribing the hook twice.
        /// </summary>
        private static bool hooked;
        private static bool loggedRefusal;

        private static readonly Dictionary<GenericSkill, Func<bool>> holds = new Dictionary<GenericSkill, Func<bool>>();
        /// <summary>
        /// Scratch list for Prune, because keys cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<GenericSkill> dead = new List<GenericSkill>();

        internal static void Init()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.GenericSkill.CanApplyAmmoPack += Refuse;
        }

        /// <summary>
        /// Replaces any earlier condition for the same skill. A destroyed skill or a null condition
        /// is ignored.
        /// </summary>
        public static void Hold(GenericSkill skill, Func<bool> held)
        {
            if (!skill || held == null) return;
            Init();
            Prune();
            holds[skill] = held;
        }

        public static void Release(GenericSkill skill)
        {
            // A reference null check rather than Unity's, so a destroyed skill still matches its
            // key and can be removed.
            if (skill is null) return;
            holds.Remove(skill);
        }

        // A held skill belongs to a body, and that body belongs to a run that ends. Dropping the
        // keys when the objects die keeps the table bounded across runs.
        private static void Prune()
        {
            foreach (GenericSkill key in holds.Keys) if (!key) dead.Add(key);
            for (int i = 0; i < dead.Count; i++) holds.Remove(dead[i]);
            dead.Clear();
        }

        // Answers the condition a skill reports for itself, and asks only while a hold exists.
        // The skills not among them see an unchanged answer and no new call.
        private static bool Refuse(On.RoR2.GenericSkill.orig_CanApplyAmmoPack original, GenericSkill self)
        {
            bool granted = original(self);
            // Only a pack the original would grant is examined. A refusal from the original stands
            // without calling the condition.
            if (!granted || holds.Count == 0 || !self) return granted;
            if (!holds.TryGetValue(self, out Func<bool> held)) return granted;

            bool absent;
            try
            {
                absent = held();
            }
            catch (Exception ex)
            {
                // The throwing condition is removed, so it is not called again on later packs.
                holds.Remove(self);
                Plugin.Log.LogError($"ammo pack guard: condition threw, released skill={NameOf(self)} ex={ex.Message}");
                return true;
            }

            if (!absent) return true;
            // The first refusal is logged at info level once per session. Later ones are logged
            // only when logging is verbose.
            if (!loggedRefusal)
            {
                loggedRefusal = true;
                Plugin.Log.LogInfo($"ammo pack guard: refused skill={NameOf(self)} stock={self.stock}/{self.maxStock}");
            }
            else if (JujutsuLog.Verbose)
            {
                Plugin.Log.LogDetail($"ammo pack guard: refused skill={NameOf(self)} stock={self.stock}/{self.maxStock}");
            }

            return false;
        }

        private static string NameOf(GenericSkill skill)
        {
            string skillName = skill && skill.skillDef ? skill.skillDef.skillName : "?";
            string bodyName = skill && skill.characterBody ? skill.characterBody.name : "?";
            return skillName + " body=" + bodyName;
        }
    }
}
