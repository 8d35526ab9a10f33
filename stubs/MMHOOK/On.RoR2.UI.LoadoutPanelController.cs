// Stand-in for MMHOOK's On.RoR2.UI.LoadoutPanelController hook events.
namespace On.RoR2.UI
{
    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        internal static readonly global::On.HookList<hook_Rebuild, orig_Rebuild> rebuild = new global::On.HookList<hook_Rebuild, orig_Rebuild>();
        /// <summary>
        /// Unlike MMHOOK, adding detours nothing; hooks run only through RunRebuild.
        /// </summary>
        public static event hook_Rebuild Rebuild { add => rebuild.Add(value); remove => rebuild.Remove(value); }
        internal static void RunRebuild(orig_Rebuild original, global::RoR2.UI.LoadoutPanelController self)
            => rebuild.Chain(original, (hook, next) => (s) => hook(next, s))(self);
    }
}
