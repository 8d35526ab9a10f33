using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Components
{
    // A domain press (release or extension toggle) sent over the network. The server relays it once to the clients.
    public sealed class DomainPressMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId caster;
        private byte reason;
        private bool relayed;

        public DomainPressMessage() { }

        public DomainPressMessage(NetworkInstanceId caster, byte reason, bool relayed = false)
        {
            this.caster = caster;
            this.reason = reason;
            this.relayed = relayed;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match Deserialize exactly.
            writer.Write(caster);
            writer.Write(reason);
            writer.Write(relayed);
        }

        public void Deserialize(NetworkReader reader)
        {
            caster = reader.ReadNetworkId();
            reason = reader.ReadByte();
            relayed = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // The arrival line, shared by every reason, so a send with no arrival shows where it was dropped.
            JujutsuDiagnostics.Sent("domain-press RECEIVED");
            // An id that no longer resolves is dropped after the arrival line.
            GameObject body = Util.FindNetworkObject(caster);
            if (!body) return;
            bool mine = Util.HasEffectiveAuthority(body);
            bool server = NetworkServer.active;
            // The machine with authority over the caster already applied it when sending.
            if (!mine && (!server || !relayed))
                DomainDisengage.ApplyLocally(body, (DomainPress)reason);
            // The server forwards an unrelayed press to the clients once.
            if (server && !relayed)
                new DomainPressMessage(caster, reason, true).Send(NetworkDestination.Clients);
        }
    }
}
