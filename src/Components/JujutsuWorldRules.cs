using RoR2;

namespace GojoSatoruMod.Components
{
    // What the game's own scripts decide and the mod leaves to them.
    internal static class JujutsuWorldRules
    {
        // A body the game's arena script holds out of the fight for a moment (a boss's entrance or phase
        // change): god mode, or the hidden invincibility those scripts hand out.
        internal static bool ScriptedArena(CharacterBody body)
        {
            if (!body) return false;
            HealthComponent health = body.healthComponent;
            return (health && health.godMode)
                || (RoR2Content.Buffs.HiddenInvincibility && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }
    }
}
