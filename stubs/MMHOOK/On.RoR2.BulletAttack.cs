// Stand-in for MMHOOK's On.RoR2.BulletAttack hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_FireSingle(global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireSingleArgs args);
        public delegate void hook_FireSingle(orig_FireSingle orig, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireSingleArgs args);
        internal static readonly global::On.HookList<hook_FireSingle, orig_FireSingle> fireSingle = new global::On.HookList<hook_FireSingle, orig_FireSingle>();
        /// <summary>
        /// Adding a hook here only stores it until RunFireSingle is called, unlike MMHOOK, which
        /// detours the game method itself.
        /// </summary>
        public static event hook_FireSingle FireSingle { add => fireSingle.Add(value); remove => fireSingle.Remove(value); }
        internal static void RunFireSingle(orig_FireSingle original, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireSingleArgs args)
        {
            orig_FireSingle chain = fireSingle.Chain(original, (hook, next) => (global::RoR2.BulletAttack a0, global::RoR2.BulletAttack.FireSingleArgs a1) => hook(next, a0, a1));
            chain(self, args);
        }
        public delegate bool orig_ProcessHit(global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hitInfo);
        public delegate bool hook_ProcessHit(orig_ProcessHit orig, global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hitInfo);
        internal static readonly global::On.HookList<hook_ProcessHit, orig_ProcessHit> processHit = new global::On.HookList<hook_ProcessHit, orig_ProcessHit>();
        /// <summary>
        /// Hooks are likewise only stored here for RunProcessHit, with no detour of the game
        /// method.
        /// </summary>
        public static event hook_ProcessHit ProcessHit { add => processHit.Add(value); remove => processHit.Remove(value); }
        internal static bool RunProcessHit(orig_ProcessHit original, global::RoR2.BulletAttack self, ref global::RoR2.BulletAttack.BulletHit hitInfo)
        {
            orig_ProcessHit chain = processHit.Chain(original, (hook, next) => (global::RoR2.BulletAttack a0, ref global::RoR2.BulletAttack.BulletHit a1) => hook(next, a0, ref a1));
            return chain(self, ref hitInfo);
        }
    }
}
