// Stand-in for MMHOOK's On.RoR2.UI.CharacterSelectController hook events.
namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_Awake(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CharacterSelectController self);
        internal static readonly global::On.HookList<hook_Awake, orig_Awake> awake = new global::On.HookList<hook_Awake, orig_Awake>();
        /// <summary>
        /// Unlike MMHOOK, adding detours nothing; hooks run only through RunAwake.
        /// </summary>
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
        internal static void RunAwake(orig_Awake original, global::RoR2.UI.CharacterSelectController self)
            => awake.Chain(original, (hook, next) => (s) => hook(next, s))(self);
    }
}
