/*
 * Carries one body's reverse-technique word between peers over R2API networking. The sender fills
 * every field through the full constructor, Serialize writes them, and the receiver's Deserialize
 * reads them back before OnReceived acts. OnReceived finds the body by network id; kind 0 hands
 * the floats, flag and serial to AcceptMirror, and any other kind calls RaiseStop with the serial.
 * A body that isn't found, or has no JujutsuReverseCursed, drops the message.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // The host's word on one body's reserve: kind 0 mirrors the gauge (bank, cap, focus, channelling) to the owner's
    // client, kind 1 asks the owner to stop the channel with the given serial.
    public sealed class JujutsuReverseMessage : INetMessage
    {
        private NetworkInstanceId bodyId;
        private byte kind;
        private float first;
        private float second;
        private float third;
        private bool running;
        private byte serial;

        /// <summary>
        /// The empty constructor lets the networking layer create a blank message for Deserialize
        /// to fill.
        /// </summary>
        public JujutsuReverseMessage()
        {
        }

        public JujutsuReverseMessage(NetworkInstanceId bodyId, byte kind, float first, float second, float third, bool running, byte serial)
        {
            this.bodyId = bodyId;
            this.kind = kind;
            this.first = first;
            this.second = second;
            this.third = third;
            this.running = running;
            this.serial = serial;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(kind);
            writer.Write(first);
            writer.Write(second);
            writer.Write(third);
            writer.Write(running);
            writer.Write(serial);
        }

        /// <summary>
        /// Reads must follow Serialize's order and types exactly, or every later field is read from
        /// the wrong bytes.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            kind = reader.ReadByte();
            first = reader.ReadSingle();
            second = reader.ReadSingle();
            third = reader.ReadSingle();
            running = reader.ReadBoolean();
            serial = reader.ReadByte();
        }

        public void OnReceived()
        {
            GameObject found = Util.FindNetworkObject(bodyId);
            JujutsuReverseCursed reverse = found ? found.GetComponent<JujutsuReverseCursed>() : null;
            if (!reverse) return;
            if (kind == 0) reverse.AcceptMirror(first, second, third, running, serial);
            else reverse.RaiseStop(serial);
        }
    }
}
