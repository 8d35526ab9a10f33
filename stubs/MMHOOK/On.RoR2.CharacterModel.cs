// Stand-in for MMHOOK's On.RoR2.CharacterModel hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class CharacterModel
    {
        public delegate void orig_UpdateOverlays(global::RoR2.CharacterModel self);
        public delegate void hook_UpdateOverlays(orig_UpdateOverlays orig, global::RoR2.CharacterModel self);
        internal static readonly global::On.HookList<hook_UpdateOverlays, orig_UpdateOverlays> updateOverlays = new global::On.HookList<hook_UpdateOverlays, orig_UpdateOverlays>();
        /// <summary>
        /// Adding a hook here only stores it until RunUpdateOverlays is called, unlike MMHOOK,
        /// which detours the game method itself.
        /// </summary>
        public static event hook_UpdateOverlays UpdateOverlays { add => updateOverlays.Add(value); remove => updateOverlays.Remove(value); }
        internal static void RunUpdateOverlays(orig_UpdateOverlays original, global::RoR2.CharacterModel self)
        {
            orig_UpdateOverlays chain = updateOverlays.Chain(original, (hook, next) => (global::RoR2.CharacterModel a0) => hook(next, a0));
            chain(self);
        }
        public delegate void orig_HighlightEquipmentDisplay(global::RoR2.CharacterModel self, global::RoR2.EquipmentIndex equipmentIndex);
        public delegate void hook_HighlightEquipmentDisplay(orig_HighlightEquipmentDisplay orig, global::RoR2.CharacterModel self, global::RoR2.EquipmentIndex equipmentIndex);
        internal static readonly global::On.HookList<hook_HighlightEquipmentDisplay, orig_HighlightEquipmentDisplay> highlightEquipmentDisplay = new global::On.HookList<hook_HighlightEquipmentDisplay, orig_HighlightEquipmentDisplay>();
        /// <summary>
        /// Hooks are likewise only stored here for RunHighlightEquipmentDisplay, with no detour of
        /// the game method.
        /// </summary>
        public static event hook_HighlightEquipmentDisplay HighlightEquipmentDisplay { add => highlightEquipmentDisplay.Add(value); remove => highlightEquipmentDisplay.Remove(value); }
        internal static void RunHighlightEquipmentDisplay(orig_HighlightEquipmentDisplay original, global::RoR2.CharacterModel self, global::RoR2.EquipmentIndex equipmentIndex)
        {
            orig_HighlightEquipmentDisplay chain = highlightEquipmentDisplay.Chain(original, (hook, next) => (global::RoR2.CharacterModel a0, global::RoR2.EquipmentIndex a1) => hook(next, a0, a1));
            chain(self, equipmentIndex);
        }
    }
}
