// Stand-in for MMHOOK's On.RoR2.MapZone hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class MapZone
    {
        public delegate void orig_TeleportBody(global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        public delegate void hook_TeleportBody(orig_TeleportBody orig, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        internal static readonly global::On.HookList<hook_TeleportBody, orig_TeleportBody> teleportBody = new global::On.HookList<hook_TeleportBody, orig_TeleportBody>();
        public static event hook_TeleportBody TeleportBody { add => teleportBody.Add(value); remove => teleportBody.Remove(value); }
        internal static void RunTeleportBody(orig_TeleportBody original, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody)
        {
            orig_TeleportBody chain = teleportBody.Chain(original, (hook, next) => (global::RoR2.MapZone a0, global::RoR2.CharacterBody a1) => hook(next, a0, a1));
            chain(self, characterBody);
        }
    }
}
