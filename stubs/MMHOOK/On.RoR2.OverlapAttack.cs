// Stand-in for MMHOOK's On.RoR2.OverlapAttack hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class OverlapAttack
    {
        public delegate bool orig_HurtBoxPassesFilter(global::RoR2.OverlapAttack self, global::RoR2.HurtBox hurtBox);
        public delegate bool hook_HurtBoxPassesFilter(orig_HurtBoxPassesFilter orig, global::RoR2.OverlapAttack self, global::RoR2.HurtBox hurtBox);
        internal static readonly global::On.HookList<hook_HurtBoxPassesFilter, orig_HurtBoxPassesFilter> hurtBoxPassesFilter = new global::On.HookList<hook_HurtBoxPassesFilter, orig_HurtBoxPassesFilter>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook detours nothing; it runs only through
        /// RunHurtBoxPassesFilter.
        /// </summary>
        public static event hook_HurtBoxPassesFilter HurtBoxPassesFilter { add => hurtBoxPassesFilter.Add(value); remove => hurtBoxPassesFilter.Remove(value); }
        internal static bool RunHurtBoxPassesFilter(orig_HurtBoxPassesFilter original, global::RoR2.OverlapAttack self, global::RoR2.HurtBox hurtBox)
        {
            orig_HurtBoxPassesFilter chain = hurtBoxPassesFilter.Chain(original, (hook, next) => (global::RoR2.OverlapAttack a0, global::RoR2.HurtBox a1) => hook(next, a0, a1));
            return chain(self, hurtBox);
        }
    }
}
