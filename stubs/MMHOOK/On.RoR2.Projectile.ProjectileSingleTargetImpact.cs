// Stand-in for MMHOOK's On.RoR2.Projectile.ProjectileSingleTargetImpact hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2.Projectile
{
    public static class ProjectileSingleTargetImpact
    {
        public delegate void orig_OnProjectileImpact(global::RoR2.Projectile.ProjectileSingleTargetImpact self, global::RoR2.Projectile.ProjectileImpactInfo impactInfo);
        public delegate void hook_OnProjectileImpact(orig_OnProjectileImpact orig, global::RoR2.Projectile.ProjectileSingleTargetImpact self, global::RoR2.Projectile.ProjectileImpactInfo impactInfo);
        internal static readonly global::On.HookList<hook_OnProjectileImpact, orig_OnProjectileImpact> onProjectileImpact = new global::On.HookList<hook_OnProjectileImpact, orig_OnProjectileImpact>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook detours nothing in the game; it runs only through
        /// RunOnProjectileImpact.
        /// </summary>
        public static event hook_OnProjectileImpact OnProjectileImpact { add => onProjectileImpact.Add(value); remove => onProjectileImpact.Remove(value); }
        internal static void RunOnProjectileImpact(orig_OnProjectileImpact original, global::RoR2.Projectile.ProjectileSingleTargetImpact self, global::RoR2.Projectile.ProjectileImpactInfo impactInfo)
        {
            orig_OnProjectileImpact chain = onProjectileImpact.Chain(original, (hook, next) => (global::RoR2.Projectile.ProjectileSingleTargetImpact a0, global::RoR2.Projectile.ProjectileImpactInfo a1) => hook(next, a0, a1));
            chain(self, impactInfo);
        }
    }
}
