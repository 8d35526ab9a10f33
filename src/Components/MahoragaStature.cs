using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// What a Mahoraga master was endowed with: the ring count behind him, which adds health
    /// and damage per copy, and whether he stays put where he was placed (the shrine's guardian)
    /// rather than answering to a summoner.
    /// </summary>
    internal sealed class MahoragaStature : MonoBehaviour
    {
        private static bool hooked;

        internal int Tier { get; private set; }
        internal bool StayPut { get; private set; }

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }

            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += Grow;
            Plugin.Log.LogInfo("stature: armed health=+" + MahoragaItem.HealthPerStack.ToString("P0")
                + "/ring damage=+" + MahoragaItem.DamagePerStack.ToString("P0") + "/ring");
        }

        internal static void Endow(CharacterMaster master, bool stayPut, int tier)
        {
            MahoragaStature stature = master.GetComponent<MahoragaStature>();
            if (!stature)
            {
                stature = master.gameObject.AddComponent<MahoragaStature>();
            }

            stature.StayPut = stayPut;
            stature.Tier = Mathf.Max(0, tier);
            CharacterBody body = master.GetBody();
            if (body)
            {
                body.MarkAllStatsDirty();
            }

            Plugin.Log.LogInfo("stature: endowed tier=" + stature.Tier + " stayPut=" + stayPut
                + " health=x" + (1f + MahoragaItem.HealthPerStack * stature.Tier).ToString("0.00")
                + " damage=x" + (1f + MahoragaItem.DamagePerStack * stature.Tier).ToString("0.00"));
        }

        // Scales his base and level stats for the game's own pass, so it sees the larger health
        // and tops him up to it rather than clamping him to the smaller one, then puts them back.
        private static void Grow(On.RoR2.CharacterBody.orig_RecalculateStats original, CharacterBody self)
        {
            MahoragaStature stature = self && self.master ? self.master.GetComponent<MahoragaStature>() : null;
            if (!stature || stature.Tier <= 0)
            {
                original(self);
                return;
            }

            float health = self.baseMaxHealth, levelHealth = self.levelMaxHealth;
            float damage = self.baseDamage, levelDamage = self.levelDamage;
            float healthScale = 1f + MahoragaItem.HealthPerStack * stature.Tier;
            float damageScale = 1f + MahoragaItem.DamagePerStack * stature.Tier;
            self.baseMaxHealth *= healthScale;
            self.levelMaxHealth *= healthScale;
            self.baseDamage *= damageScale;
            self.levelDamage *= damageScale;
            try
            {
                original(self);
            }
            finally
            {
                self.baseMaxHealth = health;
                self.levelMaxHealth = levelHealth;
                self.baseDamage = damage;
                self.levelDamage = levelDamage;
            }
        }
    }
}
