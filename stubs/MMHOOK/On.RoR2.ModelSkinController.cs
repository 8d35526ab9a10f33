// Stand-in for MMHOOK's On.RoR2.ModelSkinController hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class ModelSkinController
    {
        public delegate void orig_ApplySkin(global::RoR2.ModelSkinController self, int skinIndex);
        public delegate void hook_ApplySkin(orig_ApplySkin orig, global::RoR2.ModelSkinController self, int skinIndex);
        internal static readonly global::On.HookList<hook_ApplySkin, orig_ApplySkin> applySkin = new global::On.HookList<hook_ApplySkin, orig_ApplySkin>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook patches nothing in the game; it runs only when RunApplySkin
        /// is called.
        /// </summary>
        public static event hook_ApplySkin ApplySkin { add => applySkin.Add(value); remove => applySkin.Remove(value); }
        internal static void RunApplySkin(orig_ApplySkin original, global::RoR2.ModelSkinController self, int skinIndex)
        {
            orig_ApplySkin chain = applySkin.Chain(original, (hook, next) => (global::RoR2.ModelSkinController a0, int a1) => hook(next, a0, a1));
            chain(self, skinIndex);
        }
        public delegate global::System.Collections.IEnumerator orig_ApplySkinAsync(global::RoR2.ModelSkinController self, int skinIndex, global::RoR2.ContentManagement.AsyncReferenceHandleUnloadType unloadType);
        public delegate global::System.Collections.IEnumerator hook_ApplySkinAsync(orig_ApplySkinAsync orig, global::RoR2.ModelSkinController self, int skinIndex, global::RoR2.ContentManagement.AsyncReferenceHandleUnloadType unloadType);
        internal static readonly global::On.HookList<hook_ApplySkinAsync, orig_ApplySkinAsync> applySkinAsync = new global::On.HookList<hook_ApplySkinAsync, orig_ApplySkinAsync>();
        /// <summary>
        /// Unlike MMHOOK, this async hook runs only through RunApplySkinAsync, not whenever the
        /// game applies a skin.
        /// </summary>
        public static event hook_ApplySkinAsync ApplySkinAsync { add => applySkinAsync.Add(value); remove => applySkinAsync.Remove(value); }
        internal static global::System.Collections.IEnumerator RunApplySkinAsync(orig_ApplySkinAsync original, global::RoR2.ModelSkinController self, int skinIndex, global::RoR2.ContentManagement.AsyncReferenceHandleUnloadType unloadType)
        {
            orig_ApplySkinAsync chain = applySkinAsync.Chain(original, (hook, next) => (global::RoR2.ModelSkinController a0, int a1, global::RoR2.ContentManagement.AsyncReferenceHandleUnloadType a2) => hook(next, a0, a1, a2));
            return chain(self, skinIndex, unloadType);
        }
    }
}
