// Stand-in for MMHOOK's On.EntityStates.BeetleMonster.HeadbuttState hook events: each runs the stand-in's own method through the hook chain.
namespace On.EntityStates.BeetleMonster
{
    public static class HeadbuttState
    {
        public delegate void orig_OnEnter(global::EntityStates.BeetleMonster.HeadbuttState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.BeetleMonster.HeadbuttState self);
        internal static readonly global::On.HookList<hook_OnEnter, orig_OnEnter> onEnter = new global::On.HookList<hook_OnEnter, orig_OnEnter>();
        /// <summary>
        /// Adding a hook here only stores it until RunOnEnter is called, unlike MMHOOK, which
        /// detours the game method itself.
        /// </summary>
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
        internal static void RunOnEnter(orig_OnEnter original, global::EntityStates.BeetleMonster.HeadbuttState self)
        {
            orig_OnEnter chain = onEnter.Chain(original, (hook, next) => (global::EntityStates.BeetleMonster.HeadbuttState a0) => hook(next, a0));
            chain(self);
        }
    }
}
