// Stand-in for MMHOOK's On.RoR2.HoldoutZoneController hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class HoldoutZoneController
    {
        public delegate void orig_OnEnable(global::RoR2.HoldoutZoneController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.HoldoutZoneController self);
        internal static readonly global::On.HookList<hook_OnEnable, orig_OnEnable> onEnable = new global::On.HookList<hook_OnEnable, orig_OnEnable>();
        public static event hook_OnEnable OnEnable { add => onEnable.Add(value); remove => onEnable.Remove(value); }
        internal static void RunOnEnable(orig_OnEnable original, global::RoR2.HoldoutZoneController self)
        {
            orig_OnEnable chain = onEnable.Chain(original, (hook, next) => (global::RoR2.HoldoutZoneController a0) => hook(next, a0));
            chain(self);
        }
    }
}
