/*
 * Hooks FogDamageController.Start once, and after the original Start runs it adds the shelter zone
 * to each controller that is not parented under a body, a model or a shield tank explosion.
 * Domains opening and closing take effect with no further change to the controllers, because
 * IsInBounds scans the registry on every query. Static flags keep each log message to a single
 * occurrence.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A standing domain is a safe zone against fog damage.
    //
    // One shared IZone is added to every FogDamageController as it starts; its predicate reads the
    // registry's standing rooms live.
    internal sealed class DomainFogShelter : IZone
    {
        private static readonly DomainFogShelter shelter = new DomainFogShelter();
        /// <summary>
        /// Guards against subscribing the hook twice when Init is called again.
        /// </summary>
        private static bool hooked;
        private static bool addReported;
        private static bool refusalReported;
        private static bool shelterReported;

        internal static void Init()
        {
            if(hooked)
            {
                return;
            }

            hooked = true;
            On.RoR2.FogDamageController.Start += AddShelter;
        }

        // The zone is a static singleton shared by every controller.
        private static void AddShelter(On.RoR2.FogDamageController.orig_Start original,
            FogDamageController self)
        {
            // The original Start runs first, so the controller is fully set up before the zone is
            // added.
            original(self);
            try
            {
                if(!self)
                {
                    return;
                }

                string refusal = Refusal(self);
                if(refusal != null)
                {
                    if(!refusalReported)
                    {
                        refusalReported = true;
                        Plugin.Log?.LogInfo(
                            $"domain fog shelter: refused fog='{self.name}' reason={refusal}");
                    }

                    return;
                }

                self.AddSafeZone(shelter);
                if(!addReported)
                {
                    addReported = true;
                    Plugin.Log?.LogInfo($"domain fog shelter: added to fog='{self.name}'");
                }
            }
            catch(System.Exception exception)
            {
                // Any exception is logged and leaves this controller without the shelter; fog
                // setup itself has already completed.
                Plugin.Log?.LogWarning($"domain fog shelter: add failed fog=unchanged ex={exception}");
            }
        }

        // Fog controllers that sit on a body, a model or a shield tank explosion are left alone.
        private static string Refusal(FogDamageController fog)
        {
            // The first matching parent decides which refusal reason is reported.
            if(fog.GetComponentInParent<CharacterBody>())
            {
                return "onBody";
            }

            if(fog.GetComponentInParent<CharacterModel>())
            {
                return "onModel";
            }

            if(fog.GetComponentInParent<ShieldTankExplosionPrefab>())
            {
                return "shieldTank";
            }

            return null;
        }

        // Inside any standing room that shelters.
        public bool IsInBounds(Vector3 position)
        {
            // Read on every call, so rooms opened or closed after the controller started are
            // already taken into account.
            IReadOnlyList<DomainRegistry.Room> rooms = DomainRegistry.Standing;
            for(int i = 0; i < rooms.Count; i++)
            {
                DomainRegistry.Room room = rooms[i];
                // Rooms registered without sheltering, and null entries, never protect a position.
                if(room != null && room.Shelters && DomainRegistry.Contains(room, position))
                {
                    if(!shelterReported)
                    {
                        shelterReported = true;
                        Plugin.Log?.LogInfo(
                            $"domain fog shelter: first body sheltered in the room of {(room.Caster ? room.Caster.GetDisplayName() : "?")}");
                    }

                    return true;
                }
            }

            return false;
        }
    }
}
