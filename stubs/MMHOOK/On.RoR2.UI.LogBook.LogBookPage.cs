// Stand-in for MMHOOK's On.RoR2.UI.LogBook.LogBookPage hook events.
namespace On.RoR2.UI.LogBook
{
    public static class LogBookPage
    {
        public delegate void orig_SetEntry(global::RoR2.UI.LogBook.LogBookPage self, global::RoR2.UserProfile userProfile, global::RoR2.UI.LogBook.Entry entry);
        public delegate void hook_SetEntry(orig_SetEntry orig, global::RoR2.UI.LogBook.LogBookPage self, global::RoR2.UserProfile userProfile, global::RoR2.UI.LogBook.Entry entry);
        internal static readonly global::On.HookList<hook_SetEntry, orig_SetEntry> setEntry = new global::On.HookList<hook_SetEntry, orig_SetEntry>();
        /// <summary>
        /// Unlike MMHOOK, adding a hook detours nothing; it runs only through RunSetEntry.
        /// </summary>
        public static event hook_SetEntry SetEntry { add => setEntry.Add(value); remove => setEntry.Remove(value); }
        internal static void RunSetEntry(orig_SetEntry original, global::RoR2.UI.LogBook.LogBookPage self, global::RoR2.UserProfile userProfile, global::RoR2.UI.LogBook.Entry entry)
            => setEntry.Chain(original, (hook, next) => (s, a0, a1) => hook(next, s, a0, a1))(self, userProfile, entry);
    }
}
