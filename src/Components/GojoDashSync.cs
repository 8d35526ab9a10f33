/*
 * Sends two dash messages through R2API networking. Request sends a blast message to the server,
 * which resolves the attacker's body, drops any cast point more than 68 m from its core, and calls
 * GojoDashState.BlastFor. Show spreads the visual blast: a server sends it straight to clients
 * already marked relayed, and a client sends it to the server, which plays it when it does not own
 * the caster and rebroadcasts it to clients once with relayed set. Initialize registers both
 * message types, which must happen before either is sent or received.
 */
using GojoSatoruMod.States;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal static class GojoDashSync
    {
        internal static void Initialize()
        {
            NetworkingAPI.RegisterMessageType<GojoDashBlastMessage>();
            NetworkingAPI.RegisterMessageType<GojoDashShowMessage>();
        }

        internal static void Show(CharacterBody caster, Vector3 centre, Vector3 facing)
        {
            // Receivers find the body by its netId, so without a network identity nothing is sent.
            if (!caster || !caster.networkIdentity) return;

            // The server sends straight to the clients; a client sends to the server, which
            // rebroadcasts the message once (relayed = true stops the loop).
            if (NetworkServer.active)
                new GojoDashShowMessage(caster.networkIdentity.netId, centre, facing, true).Send(R2API.Networking.NetworkDestination.Clients);
            else
                new GojoDashShowMessage(caster.networkIdentity.netId, centre, facing).Send(R2API.Networking.NetworkDestination.Server);
            JujutsuDiagnostics.Sent("gojo-dash-show");
        }

        internal static void Request(CharacterBody attacker, Vector3 centre, Vector3 facing)
        {
            if (!attacker || !attacker.networkIdentity) return;
            // Always addressed to the server, even from the host; the blast itself happens only in
            // the server's OnReceived.
            new GojoDashBlastMessage(attacker.networkIdentity.netId, centre, facing).Send(R2API.Networking.NetworkDestination.Server);
            JujutsuDiagnostics.Sent("gojo-dash-blast");
        }
    }

    public sealed class GojoDashBlastMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId attacker;
        private Vector3 centre;
        private Vector3 facing;

        public GojoDashBlastMessage() { }

        public GojoDashBlastMessage(NetworkInstanceId attacker, Vector3 centre, Vector3 facing)
        {
            this.attacker = attacker;
            this.centre = centre;
            this.facing = facing;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Writes in the same order Deserialize reads: id, centre, facing.
            writer.Write(attacker);
            writer.Write(centre);
            writer.Write(facing);
        }

        public void Deserialize(NetworkReader reader)
        {
            attacker = reader.ReadNetworkId();
            centre = reader.ReadVector3();
            facing = reader.ReadVector3();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("gojo-dash-blast RECEIVED");
            // Only the server applies the blast; a client that receives this message stops after
            // logging.
            if (!NetworkServer.active) return;

            GameObject networkObject = Util.FindNetworkObject(attacker);
            CharacterBody body = networkObject ? networkObject.GetComponent<CharacterBody>() : null;
            if (!body) return;

            // A client claims its own cast point; refuse one that is not near the body.
            if ((body.corePosition - centre).sqrMagnitude > 4624f) // 68 m
            {
                // 4624 is 68 squared, so squared distances are compared without a square root; a
                // centre 70 m away (4900) is dropped.
                Plugin.Log.LogWarning("dash blast: request dropped reason=beyondReach");
                return;
            }
            GojoDashState.BlastFor(body, centre, facing);
        }
    }

    public sealed class GojoDashShowMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId caster;
        private Vector3 centre;
        private Vector3 facing;
        private bool relayed;

        public GojoDashShowMessage() { }

        public GojoDashShowMessage(NetworkInstanceId caster, Vector3 centre, Vector3 facing, bool relayed = false)
        {
            this.caster = caster;
            this.centre = centre;
            this.facing = facing;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(caster);
            writer.Write(centre);
            writer.Write(facing);
            // The relayed flag must travel with the message, or the server could not tell its own
            // rebroadcast apart and would relay it again.
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            caster = reader.ReadNetworkId();
            centre = reader.ReadVector3();
            facing = reader.ReadVector3();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            JujutsuDiagnostics.Sent("gojo-dash-show RECEIVED");
            GameObject networkObject = Util.FindNetworkObject(caster);
            CharacterBody body = networkObject ? networkObject.GetComponent<CharacterBody>() : null;
            if (!body) return;

            // The cast point must be near the body's own place.
            if ((body.corePosition - centre).sqrMagnitude > 4624f) return;

            // The caster already plays its own blast locally; the server relays a client's
            // message to the other clients once.
            bool localAuthority = Util.HasEffectiveAuthority(networkObject);
            // On a client, every non-owner shows the blast whatever the flag says; on the server,
            // a non-owner shows it only for an unrelayed message.
            bool serverSide = NetworkServer.active;
            if (!localAuthority)
            {
                if (!serverSide || !relayed)
                    GojoDashState.ShowBlastFor(body, centre, facing);
            }
            // Only the server rebroadcasts, and only an unrelayed message; the copy is marked
            // relayed so no receiver passes it on again.
            if (serverSide && !relayed)
                new GojoDashShowMessage(caster, centre, facing, true).Send(R2API.Networking.NetworkDestination.Clients);
        }
    }
}
