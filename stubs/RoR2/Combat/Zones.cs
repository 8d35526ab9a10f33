// Stand-in for Risk of Rain 2's body neighbours: HoldoutZoneController, FogDamageController/IZone/SphereZone, MapZone, TeleportHelper, plus RoR2.Orbs (Orb) and RoR2.Navigation (flat NodeGraph).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    public class ShieldTankExplosionPrefab : MonoBehaviour { }

    public class HoldoutZoneController : NetworkBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);

        public float baseRadius = 20f;
        public float baseChargeDuration = 90f;
        public TeamIndex chargingTeam = TeamIndex.Player;
        public event CalcChargeRateDelegate calcChargeRate;

        public float charge { get; set; }

        protected virtual void OnEnable() => On.RoR2.HoldoutZoneController.RunOnEnable(s => s.OnEnableOwn(), this);

        private void OnEnableOwn()
        {
            InstanceTracker.Add(this);
        }

        protected virtual void OnDisable() { InstanceTracker.Remove(this); }

        public int CountPlayersInRadius(Vector3 origin, float chargingRadiusSqr, TeamIndex teamIndex)
        {
            int count = 0;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex))
            {
                CharacterBody body = member ? member.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.isPlayerControlled) continue;
                if ((body.corePosition - origin).sqrMagnitude <= chargingRadiusSqr) count++;
            }
            return count;
        }

        // Charges while a player stands in the radius, at the rate that the calcChargeRate hooks make of it; full is charged.
        protected virtual void FixedUpdate()
        {
            if (!NetworkServer.active || charge >= 1f) return;
            float rate = CountPlayersInRadius(transform.position, baseRadius * baseRadius, chargingTeam) > 0 ? 1f / baseChargeDuration : 0f;
            calcChargeRate?.Invoke(ref rate);
            charge = Mathf.Clamp01(charge + rate * Time.fixedDeltaTime);
        }
    }

    // Fog that hurts the bodies of its team outside every safe zone, a share of their health each tick.
    public class FogDamageController : NetworkBehaviour
    {
        public TeamFilter teamFilter;
        public float tickPeriodSeconds = 1f;
        public float healthFractionPerSecond = 0.05f;
        private readonly List<IZone> safeZones = new List<IZone>();
        private float tickTimer;

        protected virtual void Start() => On.RoR2.FogDamageController.RunStart(s => s.StartOwn(), this);

        private void StartOwn()
        {
            if (!teamFilter) teamFilter = GetComponent<TeamFilter>();
        }

        public void AddSafeZone(IZone zone) { if (zone != null && !safeZones.Contains(zone)) safeZones.Add(zone); }

        private bool IsSafe(Vector3 position)
        {
            foreach (IZone zone in safeZones) if (zone != null && zone.IsInBounds(position)) return true;
            return false;
        }

        protected virtual void FixedUpdate()
        {
            if (!NetworkServer.active || !teamFilter) return;
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f) return;
            tickTimer += tickPeriodSeconds;
            foreach (TeamComponent member in new List<TeamComponent>(TeamComponent.GetTeamMembers(teamFilter.teamIndex)))
            {
                CharacterBody body = member ? member.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive || IsSafe(body.corePosition)) continue;
                // The damage is the same fixed share of full health on every tick. The game's fog
                // instead ramps its damage up the longer a body stays outside the safe zones.
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = body.healthComponent.fullCombinedHealth * healthFractionPerSecond * tickPeriodSeconds,
                    position = body.corePosition,
                    damageType = DamageType.BypassArmor | DamageType.BypassBlock | DamageType.DoT,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Void,
                });
            }
        }
    }

    // A round safe zone, such as the active cell of the Void Fields.
    public class SphereZone : MonoBehaviour, IZone
    {
        public float radius = 10f;
        public bool IsInBounds(Vector3 position) => (position - transform.position).sqrMagnitude <= radius * radius;
    }

    public class MapZone : MonoBehaviour
    {
        public void TeleportBody(CharacterBody characterBody) => On.RoR2.MapZone.RunTeleportBody((s, b) => s.TeleportBodyOwn(b), this, characterBody);

        private void TeleportBodyOwn(CharacterBody characterBody)
        {
            if (!characterBody) return;
            // This stub puts the body's feet at height 1 above its current x and z. The game
            // instead looks up the nearest ground node of the scene's node graph and sends the
            // body there.
            TeleportHelper.TeleportBody(characterBody, new Vector3(characterBody.corePosition.x, 1f, characterBody.corePosition.z));
            if (characterBody.healthComponent && !characterBody.isPlayerControlled)
                characterBody.healthComponent.Suicide(gameObject, gameObject, DamageType.OutOfBounds);
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            Vector3 newPosition = targetFootPosition + body.transform.position - body.footPosition;
            OnTeleport(body.gameObject, newPosition, newPosition - body.transform.position, body.transform.rotation, false);
        }

        public static void OnTeleport(GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation)
            => On.RoR2.TeleportHelper.RunOnTeleport_GameObject_Vector3_Vector3_Quaternion_bool(OnTeleportOwn, gameObject, newPosition, delta, newRotation, useRotation);

        private static void OnTeleportOwn(GameObject gameObject, Vector3 newPosition, Vector3 delta, Quaternion newRotation, bool useRotation)
        {
            if (!gameObject) return;
            CharacterMotor motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor)
            {
                motor.Motor.SetPosition(newPosition);
                if (useRotation) motor.Motor.SetRotation(newRotation);
                motor.velocity = Vector3.zero;
            }
            else
            {
                gameObject.transform.position = newPosition;
                if (useRotation) gameObject.transform.rotation = newRotation;
            }
            Rigidbody rigidbody = gameObject.GetComponent<Rigidbody>();
            if (rigidbody) rigidbody.position = newPosition;
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb { }
}

namespace RoR2.Navigation
{
    public enum HullMask { Human = 1 }

    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
        }

        [Serializable]
        public struct Node
        {
            public Vector3 position;
        }

        public Node[] nodes = Array.Empty<Node>();

        public static NodeGraph CreateFlatGrid(Vector3 center, float halfSize, float spacing)
        {
            NodeGraph graph = CreateInstance<NodeGraph>();
            graph.name = "FlatGroundNodes";
            List<Node> made = new List<Node>();
            int steps = Mathf.Max(1, Mathf.FloorToInt(halfSize * 2f / Mathf.Max(0.5f, spacing)));
            for (int x = 0; x <= steps; x++)
                for (int z = 0; z <= steps; z++)
                    made.Add(new Node { position = new Vector3(center.x - halfSize + x * spacing, 0f, center.z - halfSize + z * spacing) });
            graph.nodes = made.ToArray();
            return graph;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length) { position = nodes[nodeIndex.nodeIndex].position; return true; }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// This stub ignores hullMask and returns every node in the range. The game's graph also
        /// leaves out nodes that are forbidden to the given hull.
        /// </summary>
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            List<NodeIndex> found = new List<NodeIndex>();
            float minSqr = minRange * minRange, maxSqr = maxRange * maxRange;
            for (int i = 0; i < nodes.Length; i++)
            {
                float d = (nodes[i].position - position).sqrMagnitude;
                if (d >= minSqr && d <= maxSqr) found.Add(new NodeIndex { nodeIndex = i });
            }
            return found;
        }
    }
}
