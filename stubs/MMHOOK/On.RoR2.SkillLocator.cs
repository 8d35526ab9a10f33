// Stand-in for MMHOOK's On.RoR2.SkillLocator hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class SkillLocator
    {
        public delegate void orig_ApplyAmmoPack(global::RoR2.SkillLocator self);
        public delegate void hook_ApplyAmmoPack(orig_ApplyAmmoPack orig, global::RoR2.SkillLocator self);
        internal static readonly global::On.HookList<hook_ApplyAmmoPack, orig_ApplyAmmoPack> applyAmmoPack = new global::On.HookList<hook_ApplyAmmoPack, orig_ApplyAmmoPack>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook detours nothing; it runs only through RunApplyAmmoPack.
        /// </summary>
        public static event hook_ApplyAmmoPack ApplyAmmoPack { add => applyAmmoPack.Add(value); remove => applyAmmoPack.Remove(value); }
        internal static void RunApplyAmmoPack(orig_ApplyAmmoPack original, global::RoR2.SkillLocator self)
        {
            orig_ApplyAmmoPack chain = applyAmmoPack.Chain(original, (hook, next) => (global::RoR2.SkillLocator a0) => hook(next, a0));
            chain(self);
        }
    }
}
