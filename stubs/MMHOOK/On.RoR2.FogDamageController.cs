// Stand-in for MMHOOK's On.RoR2.FogDamageController hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class FogDamageController
    {
        public delegate void orig_Start(global::RoR2.FogDamageController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.FogDamageController self);
        internal static readonly global::On.HookList<hook_Start, orig_Start> start = new global::On.HookList<hook_Start, orig_Start>();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
        internal static void RunStart(orig_Start original, global::RoR2.FogDamageController self)
        {
            orig_Start chain = start.Chain(original, (hook, next) => (global::RoR2.FogDamageController a0) => hook(next, a0));
            chain(self);
        }
    }
}
