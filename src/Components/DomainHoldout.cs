using System;
using System.Collections.Generic;
using RoR2;
using RoR2.HudOverlay;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Components
{
    // Faster charging for a holdout zone standing inside an allied room that has an enemy inside.
    internal sealed class DomainHoldout : MonoBehaviour
    {
        internal const float ChargeScale = 1.3f;

        private static bool hooked;
        private static bool reported;

        private HoldoutZoneController zone;

        internal static void Init()
        {
            // Init can be called more than once. Zones enabled before the hook exists never reach
            // OnEnable through it, so they are attached from the instance list here.
            if (hooked) return;
            hooked = true;
            On.RoR2.HoldoutZoneController.OnEnable += Attach;
            List<HoldoutZoneController> existing = InstanceTracker.GetInstancesList<HoldoutZoneController>();
            for (int i = 0; i < existing.Count; i++) Ensure(existing[i]);
        }

        private static void Attach(On.RoR2.HoldoutZoneController.orig_OnEnable original, HoldoutZoneController self)
        {
            // The zone finishes its own enable first. AddComponent on an active object then runs
            // Awake and OnEnable at once, which subscribes Speed.
            original(self);
            try { Ensure(self); }
            catch (Exception ex) { Plugin.Log?.LogWarning($"domain holdout: attach failed zone=unchanged ex={ex}"); }
        }

        // Rides the zone's own lifecycle; the room is found by where the zone stands.
        private static void Ensure(HoldoutZoneController zone)
        {
            // One component per zone. A second one would subscribe Speed twice and compound the
            // boost to 1.69.
            if (!zone || zone.GetComponent<DomainHoldout>()) return;
            zone.gameObject.AddComponent<DomainHoldout>();
        }

        private void Awake()
        {
            zone = GetComponent<HoldoutZoneController>();
        }

        private void OnEnable()
        {
            // This subscription is paired with the unsubscribe in OnDisable, so a disabled
            // component never touches the rate.
            if (zone) zone.calcChargeRate += Speed;
        }

        private void OnDisable()
        {
            if (zone) zone.calcChargeRate -= Speed;
        }

        private void Speed(ref float rate)
        {
            try
            {
                // The rate > 0 test also rejects NaN. A zone that is not charging, or is draining,
                // is left as it is.
                if (!(rate > 0f) || !zone) return;
                DomainRegistry.Room room = RoomOver(zone.transform.position, zone.chargingTeam);
                if (room == null) return;
                // For example, 0.02 per second becomes 0.026. Several rooms over one zone still
                // give a single x1.3, because only the first match is used.
                rate *= ChargeScale;
                // This flag is static, so only the first boost of the whole session is logged,
                // whichever zone it comes from.
                if (!reported)
                {
                    reported = true;
                    Plugin.Log?.LogInfo($"domain holdout: {(room.Caster ? room.Caster.GetDisplayName() : "?")}'s room over zone='{zone.name}' charge x{ChargeScale:0.##}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"domain holdout: rate check failed rate=unchanged ex={ex}");
            }
        }

        // Ally only: the room's team must match the zone's charging team, the room must shelter and hold an enemy.
        // This is a place check: the room over the zone counts whether or not its caster stands in the zone.
        private static DomainRegistry.Room RoomOver(Vector3 point, TeamIndex team)
        {
            IReadOnlyList<DomainRegistry.Room> rooms = DomainRegistry.Standing;
            for (int i = 0; i < rooms.Count; i++)
            {
                DomainRegistry.Room room = rooms[i];
                // Rooms that do not shelter, that hold no enemy, or whose team differs from the
                // zone's charging team are skipped.
                if (room == null || !room.Shelters || !room.EnemyInside || room.Team != team) continue;
                if (DomainRegistry.Contains(room, point)) return room;
            }
            return null;
        }
    }
}
