// Stand-in for MMHOOK's On.RoR2.CameraRigController hook events.
namespace On.RoR2
{
    public static class CameraRigController
    {
        public delegate void orig_EarlyUpdate(global::RoR2.CameraRigController self);
        public delegate void hook_EarlyUpdate(orig_EarlyUpdate orig, global::RoR2.CameraRigController self);
        internal static readonly global::On.HookList<hook_EarlyUpdate, orig_EarlyUpdate> earlyUpdate = new global::On.HookList<hook_EarlyUpdate, orig_EarlyUpdate>();
        /// <summary>
        /// This stub only stores the hook for RunEarlyUpdate, unlike MMHOOK, which detours the game
        /// method.
        /// </summary>
        public static event hook_EarlyUpdate EarlyUpdate { add => earlyUpdate.Add(value); remove => earlyUpdate.Remove(value); }
        internal static void RunEarlyUpdate(orig_EarlyUpdate original, global::RoR2.CameraRigController self)
            => earlyUpdate.Chain(original, (hook, next) => (s) => hook(next, s))(self);
    }
}
