// Stand-in for MMHOOK's On.RoR2.UserProfile hook events.
namespace On.RoR2
{
    public static class UserProfile
    {
        public delegate void orig_OnLogin(global::RoR2.UserProfile self);
        public delegate void hook_OnLogin(orig_OnLogin orig, global::RoR2.UserProfile self);
        internal static readonly global::On.HookList<hook_OnLogin, orig_OnLogin> onLogin = new global::On.HookList<hook_OnLogin, orig_OnLogin>();
        /// <summary>
        /// Unlike MMHOOK, adding detours nothing; hooks run only through RunOnLogin.
        /// </summary>
        public static event hook_OnLogin OnLogin { add => onLogin.Add(value); remove => onLogin.Remove(value); }
        internal static void RunOnLogin(orig_OnLogin original, global::RoR2.UserProfile self)
            => onLogin.Chain(original, (hook, next) => (s) => hook(next, s))(self);
    }
}
