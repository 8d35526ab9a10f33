// Stand-in for MMHOOK's On.RoR2.UI.MainMenu.MainMenuController hook events.
namespace On.RoR2.UI.MainMenu
{
    public static class MainMenuController
    {
        public delegate void orig_Start(global::RoR2.UI.MainMenu.MainMenuController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.UI.MainMenu.MainMenuController self);
        internal static readonly global::On.HookList<hook_Start, orig_Start> start = new global::On.HookList<hook_Start, orig_Start>();
        /// <summary>
        /// Unlike MMHOOK, adding detours nothing; hooks run only through RunStart.
        /// </summary>
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
        internal static void RunStart(orig_Start original, global::RoR2.UI.MainMenu.MainMenuController self)
            => start.Chain(original, (hook, next) => (s) => hook(next, s))(self);
    }
}
