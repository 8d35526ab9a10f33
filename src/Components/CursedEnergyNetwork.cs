/*
 * Carries energy state between peers. CursedEnergyMessage sends the owning client's current energy
 * to the server, which overwrites its copy. KillIncomeMessage sends a kill's worth from the server
 * to clients, and only the client with authority over that body credits it. In each type,
 * Serialize and Deserialize must read fields in the same order.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components {
	public sealed class CursedEnergyMessage : INetMessage {
		private NetworkInstanceId bodyId;
		private float current;

		public CursedEnergyMessage() { }

		public CursedEnergyMessage(NetworkInstanceId bodyId, float current) {
			this.bodyId = bodyId;
			this.current = current;
		}

		public void Serialize(NetworkWriter writer) {
			writer.Write(bodyId);
			writer.Write(current);
		}

		public void Deserialize(NetworkReader reader) {
			bodyId = reader.ReadNetworkId();
			current = reader.ReadSingle();
		}

		public void OnReceived() {
			// Only the server applies a report; AcceptReported clamps the value into range.
			if (!NetworkServer.active) return;

			var bodyObject = Util.FindNetworkObject(bodyId);
			var energy = bodyObject ? bodyObject.GetComponent<CursedEnergyController>() : null;
			if (!energy) return;

			energy.AcceptReported(current);
		}
	}

	public sealed class KillIncomeMessage : INetMessage {
		private NetworkInstanceId bodyId;
		private float worth;

		public KillIncomeMessage() { }

		public KillIncomeMessage(NetworkInstanceId bodyId, float worth) {
			this.bodyId = bodyId;
			this.worth = worth;
		}

		public void Serialize(NetworkWriter writer) {
			writer.Write(bodyId);
			writer.Write(worth);
		}

		public void Deserialize(NetworkReader reader) {
			bodyId = reader.ReadNetworkId();
			worth = reader.ReadSingle();
		}

		public void OnReceived() {
			var bodyObject = Util.FindNetworkObject(bodyId);
			// This message is broadcast to all clients, so the authority check makes sure only the
			// owner credits the kill.
			if (!bodyObject || !Util.HasEffectiveAuthority(bodyObject)) return;

			var energy = bodyObject.GetComponent<CursedEnergyController>();
			if (!energy) return;

			energy.CreditKill(worth, null, true);
		}
	}
}
