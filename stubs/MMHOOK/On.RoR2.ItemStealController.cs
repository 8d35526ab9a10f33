// Stand-in for MMHOOK's On.RoR2.ItemStealController hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class ItemStealController
    {
        public delegate void orig_StartSteal(global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        public delegate void hook_StartSteal(orig_StartSteal orig, global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter);
        internal static readonly global::On.HookList<hook_StartSteal, orig_StartSteal> startSteal = new global::On.HookList<hook_StartSteal, orig_StartSteal>();
        public static event hook_StartSteal StartSteal { add => startSteal.Add(value); remove => startSteal.Remove(value); }
        internal static void RunStartSteal(orig_StartSteal original, global::RoR2.ItemStealController self, global::System.Func<global::RoR2.CharacterMaster, bool> filter)
        {
            orig_StartSteal chain = startSteal.Chain(original, (hook, next) => (global::RoR2.ItemStealController a0, global::System.Func<global::RoR2.CharacterMaster, bool> a1) => hook(next, a0, a1));
            chain(self, filter);
        }
    }
}
