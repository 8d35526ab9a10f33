// Stand-in for MMHOOK's On.RoR2.CharacterMotor hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class CharacterMotor
    {
        public delegate void orig_AfterCharacterUpdate(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_AfterCharacterUpdate(orig_AfterCharacterUpdate orig, global::RoR2.CharacterMotor self, float deltaTime);
        internal static readonly global::On.HookList<hook_AfterCharacterUpdate, orig_AfterCharacterUpdate> afterCharacterUpdate = new global::On.HookList<hook_AfterCharacterUpdate, orig_AfterCharacterUpdate>();
        /// <summary>
        /// Unlike MMHOOK, subscribing patches nothing; only RunAfterCharacterUpdate calls hooks.
        /// </summary>
        public static event hook_AfterCharacterUpdate AfterCharacterUpdate { add => afterCharacterUpdate.Add(value); remove => afterCharacterUpdate.Remove(value); }
        internal static void RunAfterCharacterUpdate(orig_AfterCharacterUpdate original, global::RoR2.CharacterMotor self, float deltaTime)
        {
            orig_AfterCharacterUpdate chain = afterCharacterUpdate.Chain(original, (hook, next) => (global::RoR2.CharacterMotor a0, float a1) => hook(next, a0, a1));
            chain(self, deltaTime);
        }
    }
}
