// Stand-in for MMHOOK's On.RoR2.CharacterBody hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly global::On.HookList<hook_RecalculateStats, orig_RecalculateStats> recalculateStats = new global::On.HookList<hook_RecalculateStats, orig_RecalculateStats>();
        /// <summary>
        /// Adding a hook here only stores it until RunRecalculateStats is called, unlike MMHOOK,
        /// which detours the game method itself.
        /// </summary>
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
        internal static void RunRecalculateStats(orig_RecalculateStats original, global::RoR2.CharacterBody self)
        {
            orig_RecalculateStats chain = recalculateStats.Chain(original, (hook, next) => (global::RoR2.CharacterBody a0) => hook(next, a0));
            chain(self);
        }
        public delegate void orig_OnInventoryChanged(global::RoR2.CharacterBody self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, global::RoR2.CharacterBody self);
        internal static readonly global::On.HookList<hook_OnInventoryChanged, orig_OnInventoryChanged> onInventoryChanged = new global::On.HookList<hook_OnInventoryChanged, orig_OnInventoryChanged>();
        /// <summary>
        /// Hooks are likewise only stored here for RunOnInventoryChanged, with no detour of the
        /// game method.
        /// </summary>
        public static event hook_OnInventoryChanged OnInventoryChanged { add => onInventoryChanged.Add(value); remove => onInventoryChanged.Remove(value); }
        internal static void RunOnInventoryChanged(orig_OnInventoryChanged original, global::RoR2.CharacterBody self)
        {
            orig_OnInventoryChanged chain = onInventoryChanged.Chain(original, (hook, next) => (global::RoR2.CharacterBody a0) => hook(next, a0));
            chain(self);
        }
    }
}
