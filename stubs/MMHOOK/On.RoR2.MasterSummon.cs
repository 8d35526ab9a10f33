// Stand-in for MMHOOK's On.RoR2.MasterSummon hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class MasterSummon
    {
        public delegate global::RoR2.CharacterMaster orig_Perform(global::RoR2.MasterSummon self);
        public delegate global::RoR2.CharacterMaster hook_Perform(orig_Perform orig, global::RoR2.MasterSummon self);
        internal static readonly global::On.HookList<hook_Perform, orig_Perform> perform = new global::On.HookList<hook_Perform, orig_Perform>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook detours nothing; it runs only through RunPerform.
        /// </summary>
        public static event hook_Perform Perform { add => perform.Add(value); remove => perform.Remove(value); }
        internal static global::RoR2.CharacterMaster RunPerform(orig_Perform original, global::RoR2.MasterSummon self)
        {
            orig_Perform chain = perform.Chain(original, (hook, next) => (global::RoR2.MasterSummon a0) => hook(next, a0));
            return chain(self);
        }
    }
}
