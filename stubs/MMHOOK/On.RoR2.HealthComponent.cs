// Stand-in for MMHOOK's On.RoR2.HealthComponent hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly global::On.HookList<hook_TakeDamage, orig_TakeDamage> takeDamage = new global::On.HookList<hook_TakeDamage, orig_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        internal static void RunTakeDamage(orig_TakeDamage original, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage chain = takeDamage.Chain(original, (hook, next) => (global::RoR2.HealthComponent a0, global::RoR2.DamageInfo a1) => hook(next, a0, a1));
            chain(self, damageInfo);
        }
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        internal static readonly global::On.HookList<hook_Heal, orig_Heal> heal = new global::On.HookList<hook_Heal, orig_Heal>();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }
        internal static float RunHeal(orig_Heal original, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen)
        {
            orig_Heal chain = heal.Chain(original, (hook, next) => (global::RoR2.HealthComponent a0, float a1, global::RoR2.ProcChainMask a2, bool a3) => hook(next, a0, a1, a2, a3));
            return chain(self, amount, procChainMask, nonRegen);
        }
    }
}
