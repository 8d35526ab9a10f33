using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Content
{
        /// <summary>
        /// His ring. While a holder carries it, Mahoraga stays summoned, comes
        /// back after he falls, and grows with the stack.
        /// </summary>
        internal static class MahoragaItem
        {
            internal const string ItemName = "JujutsuMahoragaRing";

            internal static ItemDef Def { get; private set; }

            /// <summary>
            /// Seconds without him before a holder gets him back.
            /// </summary>
            internal const float RespawnDelay = 15f;

            /// <summary>
            /// A fraction per copy of damage and of maximum health, additive
            /// across copies.
            /// </summary>
            internal const float HealthPerStack = 0.5f;
            internal const float DamagePerStack = 0.35f;

        internal static void Initialize()
        {
            Def = ScriptableObject.CreateInstance<ItemDef>();
            Def.name = ItemName;
            Def.nameToken = "CODEX_MAHORAGA_ITEM_NAME";
            Def.pickupToken = "CODEX_MAHORAGA_ITEM_PICKUP";
            Def.descriptionToken = "CODEX_MAHORAGA_ITEM_DESCRIPTION";
            Def.loreToken = "CODEX_MAHORAGA_ITEM_LORE";
            // Set before the tier catalog exists, so through the plain tier rather than its def.
            Def.deprecatedTier = ItemTier.Boss;
            Def.pickupIconSprite = MahoragaAssets.RingIcon;
            Def.requiredExpansion = JujutsuExpansion.Def;
            // Only the shrine gives it, and nothing copies it: a copy would call a second Mahoraga.
            Def.tags = new[] { ItemTag.WorldUnique, ItemTag.CannotCopy };
            JujutsuContentPack.Items.Add(Def);
            // The behaviour tracks the stack through every inventory change.
            On.RoR2.CharacterBody.OnInventoryChanged += Attach;
            Plugin.Log.LogInfo("ring: registered item=" + ItemName + " tier=Boss respawn=" + RespawnDelay.ToString("0") + "s");
        }

        private static void Attach(On.RoR2.CharacterBody.orig_OnInventoryChanged original, CharacterBody self)
        {
            // The game's own handling runs first, and then the behaviour is matched to the current
            // count.
            original(self);
            if (!self || !Def) return;
            int count = self.inventory ? self.inventory.GetItemCount(Def) : 0;
            // With the expansion off, the count is forced to 0, which takes the behaviour off the
            // body and runs OnDisable.
            if (count > 0 && !JujutsuExpansion.Enabled) count = 0;
            self.AddItemBehavior<Behaviour>(count);
        }

        /// <summary>
        /// Keeps the holder's Mahoraga on the field, or his wheel on the holder.
        /// </summary>
        internal sealed class Behaviour : CharacterBody.ItemBehavior
        {
            private CharacterMaster shikigami;
            private float respawnAt;
            private bool everCalled;
            private bool wasWorn;
            private bool logGranted;
            private int appliedStack;

            private void OnEnable()
            {
                Plugin.Log.LogInfo("ring: behaviour attached action=call");
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || !body || stack <= 0) return;
                // His wheel on the holder, or him on the field.
                bool worn = GojoSatoruMod.Components.MahoragaWornWheel.Chose(body);
                // Runs on every tick, worn or not, so the wheel follows the current stack.
                GojoSatoruMod.Components.MahoragaWornWheel.Apply(body, worn, stack);
                if (worn)
                {
                    if (shikigami)
                    {
                        MahoragaSummon.Dismiss(shikigami, "wheelWorn");
                        shikigami = null;
                        Plugin.Log.LogInfo("ring: shikigami dismissed reason=wheelWorn adaptations=lost");
                    }
                    wasWorn = true;
                    // Drops any running countdown so it does not carry over once the wheel comes
                    // off.
                    respawnAt = 0f;
                    return;
                }
                // Taking the wheel off calls him back at once, skipping the 15 second delay,
                // whether or not he had fallen before it was worn.
                if (wasWorn)
                {
                    // The wheel came off: call him straight back.
                    wasWorn = false;
                    respawnAt = 0f;
                    everCalled = true;
                    Call();
                    return;
                }
                if (shikigami && shikigami.GetBody() && shikigami.GetBody().healthComponent
                    && shikigami.GetBody().healthComponent.alive)
                {
                    respawnAt = 0f;
                    Rescale();
                    return;
                }
                // First sight of this holder: call him at once.
                if (!everCalled)
                {
                    everCalled = true;
                    Call();
                    return;
                }
                // Dead: countdown, then one return.
                if (respawnAt <= 0f)
                {
                    respawnAt = Time.time + RespawnDelay;
                    Plugin.Log.LogInfo($"ring: shikigami fell respawn={RespawnDelay:0}s");
                    return;
                }
                if (Time.time < respawnAt) return;
                // Cleared before calling. If Call fails, it sets a new time one second ahead, so a
                // failure at 115 retries at 116, then 117, and so on.
                respawnAt = 0f;
                Call();
            }

            private void OnDisable()
            {
                if (NetworkServer.active && shikigami)
                {
                    MahoragaSummon.Dismiss(shikigami, "ringGone");
                }
                shikigami = null;
                if (NetworkServer.active && body)
                {
                    GojoSatoruMod.Components.MahoragaWornWheel.Apply(body, false, 1);
                    // Forgotten once the last stack is gone.
                    if (MahoragaItem.Def
                        && (!body.inventory
                            || body.inventory.GetItemCount(MahoragaItem.Def) <= 0))
                    {
                        GojoSatoruMod.Components.MahoragaWornWheel.Forget(body);
                    }
                }
            }

            private void Call()
            {
                shikigami = MahoragaSummon.Summon(body, stayPut: true, stack: stack);
                if (!shikigami)
                {
                    // Not summoned: try again in a second.
                    respawnAt = Time.time + 1f;
                    return;
                }
                // The logbook entry is granted once per behaviour instance.
                if (!logGranted)
                {
                    logGranted = true;
                    MahoragaLogbook.Met(body);
                }
                // Records the stack he was made with, so Rescale acts only when the stack changes.
                appliedStack = stack;
                Plugin.Log.LogInfo($"ring: called holder={body.GetDisplayName()} stack={stack}");
            }

            private void Rescale()
            {
                if (appliedStack == stack || !shikigami) return;
                appliedStack = stack;
                GojoSatoruMod.Components.MahoragaStature.Endow(shikigami, stayPut: false, tier: stack);
            }

        }
    }
}
