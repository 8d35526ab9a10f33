// Stand-in for MMHOOK's On.RoR2.ExperienceManager hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class ExperienceManager
    {
        public delegate void orig_AwardExperience(global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        public delegate void hook_AwardExperience(orig_AwardExperience orig, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount);
        internal static readonly global::On.HookList<hook_AwardExperience, orig_AwardExperience> awardExperience = new global::On.HookList<hook_AwardExperience, orig_AwardExperience>();
        /// <summary>
        /// Unlike MMHOOK, subscribing patches nothing; hooks run only via RunAwardExperience.
        /// </summary>
        public static event hook_AwardExperience AwardExperience { add => awardExperience.Add(value); remove => awardExperience.Remove(value); }
        internal static void RunAwardExperience(orig_AwardExperience original, global::RoR2.ExperienceManager self, global::UnityEngine.Vector3 origin, global::RoR2.CharacterBody body, ulong amount)
        {
            orig_AwardExperience chain = awardExperience.Chain(original, (hook, next) => (global::RoR2.ExperienceManager a0, global::UnityEngine.Vector3 a1, global::RoR2.CharacterBody a2, ulong a3) => hook(next, a0, a1, a2, a3));
            chain(self, origin, body, amount);
        }
    }
}
