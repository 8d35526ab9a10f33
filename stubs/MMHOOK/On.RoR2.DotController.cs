// Stand-in for MMHOOK's On.RoR2.DotController hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class DotController
    {
        public delegate void orig_InflictDot_refInflictDotInfo(ref global::RoR2.InflictDotInfo inflictDotInfo);
        public delegate void hook_InflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo orig, ref global::RoR2.InflictDotInfo inflictDotInfo);
        internal static readonly global::On.HookList<hook_InflictDot_refInflictDotInfo, orig_InflictDot_refInflictDotInfo> inflictDot_refInflictDotInfo = new global::On.HookList<hook_InflictDot_refInflictDotInfo, orig_InflictDot_refInflictDotInfo>();
        /// <summary>
        /// Unlike MMHOOK, subscribing patches nothing; hooks run only via
        /// RunInflictDot_refInflictDotInfo.
        /// </summary>
        public static event hook_InflictDot_refInflictDotInfo InflictDot_refInflictDotInfo { add => inflictDot_refInflictDotInfo.Add(value); remove => inflictDot_refInflictDotInfo.Remove(value); }
        internal static void RunInflictDot_refInflictDotInfo(orig_InflictDot_refInflictDotInfo original, ref global::RoR2.InflictDotInfo inflictDotInfo)
        {
            orig_InflictDot_refInflictDotInfo chain = inflictDot_refInflictDotInfo.Chain(original, (hook, next) => (ref global::RoR2.InflictDotInfo a0) => hook(next, ref a0));
            chain(ref inflictDotInfo);
        }
    }
}
