// Stand-in for MMHOOK's On.RoR2.GenericSkill hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class GenericSkill
    {
        public delegate bool orig_CanApplyAmmoPack(global::RoR2.GenericSkill self);
        public delegate bool hook_CanApplyAmmoPack(orig_CanApplyAmmoPack orig, global::RoR2.GenericSkill self);
        internal static readonly global::On.HookList<hook_CanApplyAmmoPack, orig_CanApplyAmmoPack> canApplyAmmoPack = new global::On.HookList<hook_CanApplyAmmoPack, orig_CanApplyAmmoPack>();
        public static event hook_CanApplyAmmoPack CanApplyAmmoPack { add => canApplyAmmoPack.Add(value); remove => canApplyAmmoPack.Remove(value); }
        internal static bool RunCanApplyAmmoPack(orig_CanApplyAmmoPack original, global::RoR2.GenericSkill self)
        {
            orig_CanApplyAmmoPack chain = canApplyAmmoPack.Chain(original, (hook, next) => (global::RoR2.GenericSkill a0) => hook(next, a0));
            return chain(self);
        }
    }
}
