/*
 * Skill definitions gate casting on the body's energy and charge the price at execution, with a
 * variant that also requires standing on ground. Refund returns the recorded charge and one stock.
 * CursedEnergySync sends the owning client's energy to the server on a throttle, so the server's
 * copy follows the client's.
 */
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components {
	public class CursedEnergySkillDef : SkillDef {
		public float energyCost;
		public float energyCostFraction;

		public override bool CanExecute(GenericSkill skillSlot) {
			if (!HasEnoughEnergy(skillSlot)) {
				var energy = FindEnergy(skillSlot);
				// Only this path marks a refusal; IsReady also checks energy but records nothing.
				if (energy) energy.MarkRefused(GetCost(energy));
				return false;
			}

			return base.CanExecute(skillSlot);
		}

		internal static bool CanAfford(GenericSkill skillSlot) {
			var skill = skillSlot ? skillSlot.skillDef as CursedEnergySkillDef : null;
			// Skills that are not energy-based count as affordable.
			return skill == null || skill.HasEnoughEnergy(skillSlot);
		}

		public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && HasEnoughEnergy(skillSlot);

		public override void OnExecute(GenericSkill skillSlot) {
			var energy = FindEnergy(skillSlot);
			if (!energy) return;

			var price = GetCost(energy);
			// base.OnExecute is reached only after a successful spend.
			if (!energy.TrySpend(price)) return;

			energy.RecordSpend(skillSlot, price);

			// A zero price with a positive flat cost and no fraction can only come from FreeCasts,
			// because strain never brings a positive price below its base.
			if (price <= 0f && energyCost > 0f && energyCostFraction <= 0f) energy.MarkFreeCast(this);
			base.OnExecute(skillSlot);
		}

		internal static void Refund(GenericSkill skillSlot) {
			if (!skillSlot) return;

			if (skillSlot.skillDef is CursedEnergySkillDef) {
				var energy = FindEnergy(skillSlot);
				if (energy) energy.Restore(energy.TakeRecordedSpend(skillSlot));
			}

			if (skillSlot.stock < skillSlot.maxStock) {
				var recharge = skillSlot.rechargeStopwatch;
				skillSlot.AddOneStock();
				// If a stock is still missing after the refund, the saved recharge stopwatch is
				// put back so recharge progress is kept.
				if (skillSlot.stock < skillSlot.maxStock) skillSlot.rechargeStopwatch = recharge;
			}
		}

		internal float GetCost(CursedEnergyController energy) {
			if (!energy) return energyCost;
			// A fractional cost takes precedence and ignores strain and free casts: with maximum
			// 200 and fraction 0.25, it costs 50 even with NoCooldowns.
			if (energyCostFraction > 0f) return energy.Maximum * energyCostFraction;
			return energy.FreeCasts ? 0f : energy.Price(energyCost);
		}

		internal bool HasEnoughEnergy(GenericSkill skillSlot) {
			var energy = FindEnergy(skillSlot);
			// A body with no controller cannot cast these skills.
			return energy && energy.CanSpend(GetCost(energy));
		}

		private static CursedEnergyController FindEnergy(GenericSkill skillSlot) {
			if (!skillSlot || !skillSlot.characterBody) return null;
			return skillSlot.characterBody.GetComponent<CursedEnergyController>();
		}
	}

	public sealed class GroundedCursedEnergySkillDef : CursedEnergySkillDef {
		public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot) && IsGrounded(skillSlot);
		public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && IsGrounded(skillSlot);

		private static bool IsGrounded(GenericSkill skillSlot) {
			var body = skillSlot ? skillSlot.characterBody : null;
			var motor = body ? body.characterMotor : null;
			return motor && motor.isGrounded;
		}
	}

	internal sealed class CursedEnergySync : MonoBehaviour {
		private const float SendInterval = 0.25f;     // seconds between reports
		private const float MinimumChange = 1.5f;   // points of energy it takes to matter

		private CharacterBody body;
		private CursedEnergyController energy;
		private float lastSentAt = -1000f;
		private float lastSentValue = float.NaN;
		private bool logged;

		internal static void Initialize() {
			R2API.Networking.NetworkingAPI.RegisterMessageType<CursedEnergyMessage>();
			R2API.Networking.NetworkingAPI.RegisterMessageType<KillIncomeMessage>();
		}

		private void Awake() {
			body = GetComponent<CharacterBody>();
			energy = GetComponent<CursedEnergyController>();
		}

		private void FixedUpdate() {
			// Only a non-server client with authority sends reports, because the server already
			// holds the live value.
			if (!body || !energy || NetworkServer.active || !Util.HasEffectiveAuthority(gameObject)) return;

			var value = energy.Current;
			if (Time.time - lastSentAt < SendInterval) return;
			// A report goes out at most every 0.25 s, and only when the value has moved by at
			// least 1.5; the first one passes because lastSentValue starts as NaN. From 50, a
			// value of 51 is skipped and 52 is sent.
			if (!float.IsNaN(lastSentValue) && Mathf.Abs(value - lastSentValue) < MinimumChange) return;

			lastSentAt = Time.time;
			lastSentValue = value;

			if (!logged) {
				logged = true;
				Plugin.Log.LogInfo("energy: first report netId=" + body.netId + " value=" + value.ToString("0.0"));
			}

			new CursedEnergyMessage(body.netId, value).Send(R2API.Networking.NetworkDestination.Server);
		}
	}
}
