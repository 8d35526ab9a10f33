/*
 * Shares per-body orb values among networked peers: a chosen distance, a chant line count, a
 * flight position and heading, and a callout. The owning peer calls a Report or Announce method.
 * On a host it sends straight to clients, flagged relayed; otherwise it sends unflagged to the
 * server. Each message's OnReceived finds the body by network id and applies the value on peers
 * without authority over it, where the server takes only the unflagged copy. On the server, an
 * unflagged message is then re-sent to clients flagged relayed. Received values wait in
 * GojoOrbSync until read: distance and chant lines as properties, flight through TryConsumeFlight.
 * Clear resets them.
 */
using GojoSatoruMod.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Carries the orb's chosen distance, chant lines, flight and callout from the
    // owning client to every peer. The owner sends; the server relays once.
    internal sealed class GojoOrbSync : MonoBehaviour
    {
        /// <summary>
        /// Seconds between distance sends while the value barely changes; a change of 0.25 m or
        /// more sends at once.
        /// </summary>
        private const float SendInterval = 0.1f;
        /// <summary>
        /// Seconds between flight sends, with no change-based bypass: updates arriving sooner are
        /// dropped, not queued, so at most five go out per second.
        /// </summary>
        private const float FlightSendInterval = 0.2f;

        private CharacterBody body;
        private bool logged;
        private bool loggedReceive;
        /// <summary>
        /// -1000 lets the first Report pass the time check.
        /// </summary>
        private float lastSentAt = -1000f;
        /// <summary>
        /// A NaN difference compares false against 0.25, so the first send cannot be throttled by
        /// the change test either.
        /// </summary>
        private float lastSentDistance = float.NaN;
        private float flightSentAt = -1000f;
        private Vector3 flightPosition;
        private Vector3 flightHeading;
        /// <summary>
        /// Single slot: AcceptFlight overwrites it, and TryConsumeFlight and Clear empty it, so
        /// only the latest unread flight update is kept.
        /// </summary>
        private bool flightPending;

        /// <summary>
        /// NaN until a distance arrives; ReportResolved prints none in that case.
        /// </summary>
        internal float ReportedDistance { get; private set; } = float.NaN;

        internal int ReportedChantLines { get; private set; }

        /// <summary>
        /// Registers all four message types with R2API; this must run before any of them is sent or
        /// received.
        /// </summary>
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<OrbDistanceMessage>();
            NetworkingAPI.RegisterMessageType<OrbCalloutMessage>();
            NetworkingAPI.RegisterMessageType<OrbChantLinesMessage>();
            NetworkingAPI.RegisterMessageType<OrbFlightMessage>();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        internal void Report(float distance)
        {
            if (!body)
            {
                return;
            }
            // Throttled unless the distance moved noticeably.
            if (Time.time - lastSentAt < SendInterval && Mathf.Abs(distance - lastSentDistance) < 0.25f)
            {
                // Example: after a send of 10 m at time 5.00, a value of 10.1 m at 5.05 is
                // skipped, 10.3 m at 5.05 is sent, and any value at 5.12 is sent.
                return;
            }
            lastSentAt = Time.time;
            lastSentDistance = distance;
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo($"orb distance: first send netId={body.netId} dist={distance:0.0}m");
            }
            // On the host the message goes to clients already flagged relayed, so no receiver
            // relays it again; a client sends it unflagged to the server, which applies it and
            // relays it.
            if (NetworkServer.active)
            {
                new OrbDistanceMessage(body.netId, distance, relayed: true).Send(NetworkDestination.Clients);
            }
            else
            {
                new OrbDistanceMessage(body.netId, distance).Send(NetworkDestination.Server);
            }
            JujutsuDiagnostics.Sent("orb-distance");
        }

        /// <summary>
        /// Stores a value that OnReceived has already clamped to 2–120 m; only the first arrival is
        /// logged.
        /// </summary>
        internal void Accept(float distance)
        {
            if (!loggedReceive)
            {
                loggedReceive = true;
                Plugin.Log.LogInfo($"orb distance: first arrival dist={distance:0.0}m");
            }
            ReportedDistance = distance;
        }

        /// <summary>
        /// Unlike Report, callouts are not throttled: each call sends one message.
        /// </summary>
        internal void Announce(bool red)
        {
            if (!body)
            {
                return;
            }
            if (NetworkServer.active)
            {
                new OrbCalloutMessage(body.netId, red, relayed: true).Send(NetworkDestination.Clients);
            }
            else
            {
                new OrbCalloutMessage(body.netId, red).Send(NetworkDestination.Server);
            }
            JujutsuDiagnostics.Sent("orb-callout");
        }

        /// <summary>
        /// Not throttled: each call sends, and receivers clamp the count to
        /// 0..GojoChant.PurpleLines.
        /// </summary>
        internal void ReportChantLines(int lines)
        {
            if (!body)
            {
                return;
            }
            if (NetworkServer.active)
            {
                new OrbChantLinesMessage(body.netId, lines, relayed: true).Send(NetworkDestination.Clients);
            }
            else
            {
                new OrbChantLinesMessage(body.netId, lines).Send(NetworkDestination.Server);
            }
            JujutsuDiagnostics.Sent("orb-chant-lines");
        }

        internal void AcceptChantLines(int lines)
        {
            ReportedChantLines = lines;
        }

        internal void ReportFlight(Vector3 position, Vector3 heading)
        {
            if (!body || Time.time - flightSentAt < FlightSendInterval)
            {
                return;
            }
            flightSentAt = Time.time;
            if (NetworkServer.active)
            {
                new OrbFlightMessage(body.netId, position, heading, relayed: true).Send(NetworkDestination.Clients);
            }
            else
            {
                new OrbFlightMessage(body.netId, position, heading).Send(NetworkDestination.Server);
            }
            JujutsuDiagnostics.Sent("orb-flight");
        }

        internal void AcceptFlight(Vector3 position, Vector3 heading)
        {
            flightPosition = position;
            flightHeading = heading;
            flightPending = true;
        }

        /// <summary>
        /// Read-once: returns true only on the first call after an AcceptFlight; position and
        /// heading get the last stored values even when it returns false.
        /// </summary>
        internal bool TryConsumeFlight(out Vector3 position, out Vector3 heading)
        {
            position = flightPosition;
            heading = flightHeading;
            bool pending = flightPending;
            flightPending = false;
            return pending;
        }

        /// <summary>
        /// Resets the received values; the stored flight position and heading stay, but can no
        /// longer be consumed.
        /// </summary>
        internal void Clear()
        {
            ReportedDistance = float.NaN;
            ReportedChantLines = 0;
            flightPending = false;
        }

        /// <summary>
        /// Logging only; changes no state.
        /// </summary>
        internal void ReportResolved(string skill, float distance, bool authority)
        {
            Plugin.Log.LogInfo($"orb: resolving skill={skill} dist={distance:0.0}m " +
                               $"authority={authority} server={NetworkServer.active} " +
                               "reported=" + (float.IsNaN(ReportedDistance) ? "none" : ReportedDistance.ToString("0.0")));
        }
    }

    // The orb distance chosen on the owning client.
    public sealed class OrbDistanceMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private float distance;
        private bool relayed;

        /// <summary>
        /// Parameterless constructor for the receiving side, where Deserialize fills the fields.
        /// </summary>
        public OrbDistanceMessage()
        {
        }

        public OrbDistanceMessage(NetworkInstanceId bodyId, float distance, bool relayed = false)
        {
            this.bodyId = bodyId;
            this.distance = distance;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The field order here must match Deserialize exactly: id, distance, relayed.
            writer.Write(bodyId);
            writer.Write(distance);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            distance = reader.ReadSingle();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("orb-distance RECEIVED");
            // An unknown network id ends handling with a warning, before any relay.
            var target = Util.FindNetworkObject(bodyId);
            if (!target)
            {
                Plugin.Log.LogWarning($"orb distance: no networked object id={bodyId}");
                return;
            }
            var sync = target.GetComponent<GojoOrbSync>();
            if (!sync)
            {
                Plugin.Log.LogWarning($"orb distance: GojoOrbSync missing object={target.name}");
                return;
            }

            // Example: 150 becomes 120 and 0.5 becomes 2; the relay below carries the clamped
            // value.
            float clamped = Mathf.Clamp(distance, 2f, 120f);
            // The owner already has their own value; everyone else takes this one.
            if (!Util.HasEffectiveAuthority(target))
            {
                // The server takes the owner's copy; clients take the server's
                // relay instead, so no value is applied twice.
                if (!NetworkServer.active || !relayed)
                {
                    sync.Accept(clamped);
                }
            }
            // Only unflagged messages are re-sent, so a relayed copy is never sent on again; a
            // missing body or GojoOrbSync above ends handling before this point.
            if (NetworkServer.active && !relayed)
            {
                new OrbDistanceMessage(bodyId, clamped, relayed: true).Send(NetworkDestination.Clients);
            }
        }
    }

    // Number of chant lines chosen on the owning client, relayed like the orb distance.
    public sealed class OrbChantLinesMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private int lines;
        private bool relayed;

        public OrbChantLinesMessage()
        {
        }

        public OrbChantLinesMessage(NetworkInstanceId bodyId, int lines, bool relayed = false)
        {
            this.bodyId = bodyId;
            this.lines = lines;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Same field order as Deserialize: id, lines, relayed.
            writer.Write(bodyId);
            writer.Write(lines);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            lines = reader.ReadInt32();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("orb-chant-lines RECEIVED");
            var target = Util.FindNetworkObject(bodyId);
            if (!target)
            {
                Plugin.Log.LogWarning($"orb chant lines: no networked object id={bodyId}");
                return;
            }
            // Clamped before both the local use and the relay.
            int clamped = Mathf.Clamp(lines, 0, GojoChant.PurpleLines);
            if (!Util.HasEffectiveAuthority(target))
            {
                if (!NetworkServer.active || !relayed)
                {
                    // A body without GojoOrbSync drops the count here without a warning, but the
                    // server still relays it below.
                    target.GetComponent<GojoOrbSync>()?.AcceptChantLines(clamped);
                }
            }
            if (NetworkServer.active && !relayed)
            {
                new OrbChantLinesMessage(bodyId, clamped, relayed: true).Send(NetworkDestination.Clients);
            }
        }
    }

    // The orb's flight position and heading, sent by the owning client and
    // relayed by the server like the orb distance and the callout.
    public sealed class OrbFlightMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private Vector3 position;
        private Vector3 heading;
        private bool relayed;

        public OrbFlightMessage()
        {
        }

        public OrbFlightMessage(NetworkInstanceId bodyId, Vector3 position, Vector3 heading, bool relayed = false)
        {
            this.bodyId = bodyId;
            this.position = position;
            this.heading = heading;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The field order id, position, heading, relayed must match Deserialize.
            writer.Write(bodyId);
            writer.Write(position);
            writer.Write(heading);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            position = reader.ReadVector3();
            heading = reader.ReadVector3();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("orb-flight RECEIVED");
            var target = Util.FindNetworkObject(bodyId);
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            GojoOrbSync sync = target ? target.GetComponent<GojoOrbSync>() : null;
            // A missing body or sync drops the update silently and without a relay, since the
            // reach check needs the body's position.
            if (!body || !sync)
            {
                return;
            }

            // Ignore positions far beyond the caster's reach.
            if ((body.corePosition - position).sqrMagnitude > 553536f)
            {
                // 553536 is 744 squared, so an update is dropped when its position lies more than
                // 744 m from the body's core; comparing squared lengths avoids a square root.
                Plugin.Log.LogWarning("red flight: dropped reason=beyond-flight-reach");
                return;
            }

            bool owner = Util.HasEffectiveAuthority(target);
            // True only on the server or host.
            bool authoritative = NetworkServer.active;
            if (!owner)
            {
                // The host renders its own relayed copy; relayed clients hear the
                // host's, so no client is ever told about itself twice.
                if (!authoritative || !relayed)
                {
                    // Stored for TryConsumeFlight; a newer arrival overwrites one that is still
                    // unread.
                    sync.AcceptFlight(position, heading);
                }
            }
            if (authoritative && !relayed)
            {
                // The relay carries the position and heading unchanged.
                new OrbFlightMessage(bodyId, position, heading, relayed: true).Send(NetworkDestination.Clients);
            }
        }
    }

    // The orb's voiced callout, relayed from whoever runs the skill; every peer
    // except the owner plays it at the body.
    public sealed class OrbCalloutMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;
        private bool red;
        private bool relayed;

        public OrbCalloutMessage()
        {
        }

        public OrbCalloutMessage(NetworkInstanceId bodyId, bool red, bool relayed = false)
        {
            this.bodyId = bodyId;
            this.red = red;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(red);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            red = reader.ReadBoolean();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("orb-callout RECEIVED");
            var target = Util.FindNetworkObject(bodyId);
            if (!target)
            {
                Plugin.Log.LogWarning($"orb callout: no networked object id={bodyId}");
                return;
            }
            bool owner = Util.HasEffectiveAuthority(target);
            bool authoritative = NetworkServer.active;
            if (!owner)
            {
                // Same filter as the other messages: clients play every copy that reaches them,
                // while the server plays only the unflagged one.
                if (!authoritative || !relayed)
                {
                    CharacterBody body = target.GetComponent<CharacterBody>();
                    // Plays at the body's core, or at the object's transform when it has no
                    // CharacterBody; nothing is stored.
                    GojoStateUtils.PlayOrbCallout(body ? body.corePosition : target.transform.position, red);
                }
            }
            if (authoritative && !relayed)
            {
                // Relayed after the server has played it, so each client that is not the owner
                // hears it from the relayed copy.
                new OrbCalloutMessage(bodyId, red, relayed: true).Send(NetworkDestination.Clients);
            }
        }
    }
}
