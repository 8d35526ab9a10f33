/*
 * Tracks one body's energy pool: its size grows with character level, spending drains it, and
 * regeneration and kill income refill it. Each paid spend adds strain, which multiplies later
 * prices and decays on every physics step. Regeneration and level growth run only where this
 * object has authority. A server-side death hook either credits a kill locally or sends the worth
 * to clients, where the owning client credits it. Kill payouts draw from a refilling budget, and
 * per-slot spend records let a cancelled skill be refunded the exact amount.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components {
	internal sealed class CursedEnergyController : MonoBehaviour {
		private CharacterBody body;
		private float cachedMaximum;
		/// <summary>
		/// One entry per skill slot holding the energy charged for its last cast; a new cast
		/// overwrites the previous value.
		/// </summary>
		private readonly Dictionary<GenericSkill, float> spendInFlight = new Dictionary<GenericSkill, float>();

		private float strain;

		private JujutsuCharacter character;
		private bool characterResolved;

		private const float IdleSpendGap = 1f;

		internal void RecordSpend(GenericSkill skillSlot, float amount) {
			// A negative amount is stored as zero, so a later refund can never remove energy.
			if (skillSlot) spendInFlight[skillSlot] = Mathf.Max(0f, amount);
		}

		internal float RefusedPrice { get; private set; }

		internal void MarkRefused(float price) {
			// Refusals within 0.3 s of the last one are dropped, so repeated checks keep the first
			// timestamp and price; a refusal that goes on is re-stamped about every 0.3 s.
			if (Time.time - RefusedAt < 0.3f) return;
			RefusedAt = Time.time;
			RefusedPrice = Mathf.Max(0f, price);
		}

		internal float RefusedAt { get; private set; } = -10f;

		/// <summary>
		/// Removes the record as it reads it, so a second refund for the same cast returns 0.
		/// </summary>
		internal float TakeRecordedSpend(GenericSkill skillSlot) {
			float price;
			if (!skillSlot || !spendInFlight.TryGetValue(skillSlot, out price)) return 0f;

			spendInFlight.Remove(skillSlot);
			return price;
		}

		internal float PeekRecordedSpend(GenericSkill skillSlot) {
			float price;
			return skillSlot && spendInFlight.TryGetValue(skillSlot, out price) ? price : 0f;
		}

		internal float Current { get; private set; }
		internal float Maximum => CalculateMaximum();
		internal float GrantedCapacity { get; private set; }

		internal float Strain => strain;
		internal float StrainMultiplier => 1f + strain;

		private static float StrainGain => JujutsuConfig.StrainGain != null ? JujutsuConfig.StrainGain.Value : 1f;
		private static float StrainDecay => JujutsuConfig.StrainDecay != null ? JujutsuConfig.StrainDecay.Value : 0.55f;
		private static float StrainCap => JujutsuConfig.StrainCap != null ? JujutsuConfig.StrainCap.Value : 1.25f;

		private static float KillIncomeBurst => JujutsuConfig.KillIncomeBurst != null ? JujutsuConfig.KillIncomeBurst.Value : 30f;
		private static float KillIncomePerSecond => JujutsuConfig.KillIncomePerSecond != null ? JujutsuConfig.KillIncomePerSecond.Value : 12f;

		internal float IncomeSuspendedUntil { get; private set; }
		internal bool IncomeSuspended => Time.time < IncomeSuspendedUntil;

		internal void SuspendIncomeFor(float seconds) {
			// Keeps the later end time: if suspended until t=10, calling with 2 s at t=5 leaves it
			// at 10 rather than shortening it to 7.
			IncomeSuspendedUntil = Mathf.Max(IncomeSuspendedUntil, Time.time + seconds);
		}

		internal float PassiveRegenerationPerSecond => (CursedEnergyCosts.BasePassiveRegenerationPerSecond + GetLevelIndex() * CursedEnergyCosts.PassiveRegenerationPerLevel) * RegenScale;
		internal float IdleRegenerationPerSecond => PassiveRegenerationPerSecond * CursedEnergyCosts.IdleRegenerationScale;

		/// <summary>
		/// A spend within the last second blocks idle regeneration even when the body is out of
		/// combat and out of danger.
		/// </summary>
		internal bool Idle => body && body.outOfCombat && body.outOfDanger && Time.time - spentAt >= IdleSpendGap;

		private float RegenScale {
			get {
				var character = Character;

				// The ternary binds looser than '+', so the per-level term is added only when a
				// character is known; a zero or negative base scale is read as 1.
				return character == null
					? 1f
					: (character.EnergyRegenScale > 0f ? character.EnergyRegenScale : 1f)
					+ character.EnergyRegenScalePerLevel * GetLevelIndex();
			}
		}

		private JujutsuCharacter Character {
			get {
				// The flag caches a null lookup too, so bodies with no matching character are not
				// looked up again.
				if (!characterResolved) {
					character = JujutsuCharacters.ForBody(body);
					characterResolved = true;
				}
				return character;
			}
		}

		/// <summary>
		/// Equals 1 at level 1, because the level index is then 0 and the maximum is the base.
		/// </summary>
		internal float PoolScale => CalculateMaximum() / CursedEnergyCosts.BaseMaximum;

		private float IncomeParity {
			get {
				var character = Character;
				return character == null ? 0f : Mathf.Clamp01(character.ActiveIncomeParity);
			}
		}

		/// <summary>
		/// A parity of 0 gives the per-level melee multiplier and a parity of 1 gives PoolScale;
		/// parity is clamped to 0..1, so values between blend the two.
		/// </summary>
		internal float MeleeRestorationMultiplier => Mathf.Lerp(1f + GetLevelIndex() * CursedEnergyCosts.MeleeRestorationPerLevel, PoolScale, IncomeParity);

		/// <summary>
		/// A parity of 0 keeps kill income unscaled (1) and a parity of 1 scales it with pool size.
		/// </summary>
		internal float KillIncomeScale => Mathf.Lerp(1f, PoolScale, IncomeParity);

		internal float Fraction => Maximum > 0f ? Mathf.Clamp01(Current / Maximum) : 0f;

		private void Awake() {
			body = GetComponent<CharacterBody>();
			// body must be set first, because the maximum and the kill-income scale both read its
			// level.
			cachedMaximum = CalculateMaximum();
			Current = cachedMaximum;
			killIncome = KillIncomeBurst * KillIncomeScale;
		}

		private void OnEnable() {
			GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
			JujutsuKillCredit.AddEarner(body);
		}


		private void OnDisable() {
			GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
			JujutsuKillCredit.RemoveEarner(body);
		}

		private void OnCharacterDeath(DamageReport report) {
			// Only the server sees authoritative deaths; the body's own death earns nothing.
			if (!NetworkServer.active || !body || report == null || report.victimBody == body) return;

			float share;
			if (!JujutsuKillCredit.IsMine(report, body, out share)) return;

			var killing = report.attackerBody == body;
			// worth is the victim's rung scaled by this body's credit share.
			var worth = KillWorth(report.victimBody) * share;

			// If the server also has authority over this body, it credits the kill directly; the
			// local path plays the voice only for the actual killer.
			if (Util.HasEffectiveAuthority(gameObject)) {
				CreditKill(worth, report.victimBody, killing);
				return;
			}

			if (JujutsuLog.Verbose) {
				Plugin.Log.LogDetail(
					"kill income: sent victim=" + (report.victimBody ? report.victimBody.name : "?") +
					" worth=" + worth.ToString("0.#") + " share=" + share.ToString("0.##") +
					" netId=" + body.netId);
			}

			// The message goes to every client; the receiver with authority over this body applies
			// it.
			if (killing) new KillIncomeMessage(body.netId, worth).Send(R2API.Networking.NetworkDestination.Clients);
			else new KillShareMessage(body.netId, worth).Send(R2API.Networking.NetworkDestination.Clients);
		}

		internal void CreditKill(float worth, CharacterBody victim, bool voiced = true) {
			RestoreFromKill(worth, victim);
			if (voiced && body && body.isPlayerControlled)
				JujutsuCharacters.ForBody(body)?.EffortVoice?.Invoke(body.corePosition, 0.14f);
		}

		private void FixedUpdate() {
			// Strain decay and the budget refill run on every instance, before the authority
			// check, so prices shown on non-authority copies also ease.
			strain = Mathf.Max(0f, strain - StrainDecay * Time.fixedDeltaTime);

			var paceScale = KillIncomeScale;
			// The kill budget refills at the per-second rate up to its burst ceiling, both scaled
			// by KillIncomeScale; with defaults 30 and 12 and scale 1, an empty budget is full
			// again after 2.5 s.
			killIncome = Mathf.Min(KillIncomeBurst * paceScale, killIncome + KillIncomePerSecond * paceScale * Time.fixedDeltaTime);

			if (!body || !body.healthComponent || !body.healthComponent.alive || !Util.HasEffectiveAuthority(gameObject)) return;

			var maximum = CalculateMaximum();
			// A rise in maximum, such as on level-up, adds the new headroom to Current and records
			// it in GrantedCapacity; a fall only clamps Current.
			if (maximum > cachedMaximum) {
				var gained = maximum - cachedMaximum;
				Current += gained;
				GrantedCapacity += gained;
			}
			cachedMaximum = maximum;
			Current = Mathf.Min(Current, cachedMaximum);

			if (!IncomeSuspended) {
				var idle = Idle;
				if (idle != wasIdle) {
					wasIdle = idle;
					if (JujutsuLog.Verbose)
						Plugin.Log.LogDetail("energy: idle regen " + (idle ? "on " + IdleRegenerationPerSecond.ToString("0.#") + "/s" : "off") + " on " + body.name);
				}
				Restore((idle ? IdleRegenerationPerSecond : PassiveRegenerationPerSecond) * Time.fixedDeltaTime);
			}
		}

		private void Strained(float spent) {
			var cap = StrainCap;
			// A non-positive spend or cap clears strain completely.
			if (spent <= 0f || cap <= 0f) {
				strain = 0f;
				return;
			}

			var maximum = CalculateMaximum();
			if (maximum <= 0f) return;

			// Strain rises by the spent share of the pool: spending 30 of 100 with gain 1 adds
			// 0.3, and the total is capped at 1.25 by default.
			strain = Mathf.Min(cap, strain + spent / maximum * StrainGain);
		}

		/// <summary>
		/// Negative base costs become 0; with strain 0.5, a base cost of 20 is priced at 30.
		/// </summary>
		internal float Price(float baseAmount) => Mathf.Max(0f, baseAmount) * StrainMultiplier;
		internal bool CanAfford(float baseAmount) => CanSpend(Price(baseAmount));
		internal bool TrySpendPriced(float baseAmount) => TrySpend(Price(baseAmount));
		internal bool DrainPriced(float baseAmount) => Drain(Price(baseAmount));

		// Replaces the server's view with what the owning client last said.
		internal void AcceptReported(float reported) {
			if (float.IsNaN(reported)) return;

			// NaN is skipped above so it cannot reach Current; other values are clamped into
			// 0..maximum.
			Current = Mathf.Clamp(reported, 0f, CalculateMaximum());
		}

		/// <summary>
		/// A non-positive amount is affordable even at zero energy; the 0.001 slack absorbs float
		/// rounding on exact-cost spends.
		/// </summary>
		internal bool CanSpend(float amount) => amount <= 0f || Current + 0.001f >= amount;

		private bool wasIdle;

		internal bool TrySpend(float amount) {
			amount = Mathf.Max(0f, amount);
			if (!CanSpend(amount)) {
				MarkRefused(amount);
				return false;
			}
			Current = Mathf.Max(0f, Current - amount);
			spentAt = Time.time;
			Strained(amount);
			return true;
		}

		internal bool TrySpendUnstrained(float amount) {
			// Same checks and bookkeeping as TrySpend, but no strain is added, so later prices are
			// unaffected.
			amount = Mathf.Max(0f, amount);
			if (!CanSpend(amount)) {
				MarkRefused(amount);
				return false;
			}
			Current = Mathf.Max(0f, Current - amount);
			spentAt = Time.time;
			return true;
		}

		internal bool Drain(float amount) {
			amount = Mathf.Max(0f, amount);

			// Unlike TrySpend, Drain accepts partial payment: with Current 5, a drain of 8 removes
			// 5, adds strain for 5, and returns false because nothing is left.
			if (Current <= 0f) {
				Current = 0f;
				return false;
			}

			var spent = Mathf.Min(amount, Current);
			Current = Mathf.Max(0f, Current - amount);
			spentAt = Time.time;
			Strained(spent);
			return Current > 0f;
		}

		internal void Restore(float amount) {
			if (amount <= 0f) return;
			Current = Mathf.Min(Maximum, Current + amount);
		}

		internal float FreeCastAt { get; private set; } = -10f;

		internal void RestoreFromMelee(float baseAmount) => Restore(Mathf.Max(0f, baseAmount) * MeleeRestorationMultiplier);

		private float killIncome;
		internal float IncomeSuspendedRemaining => Mathf.Max(0f, IncomeSuspendedUntil - Time.time);

		private void RestoreFromKill(float worth, CharacterBody victim) {
			// While income is suspended, the kill budget is not touched, so nothing is lost from
			// it.
			if (IncomeSuspended) return;

			var restoration = Mathf.Max(0f, worth) * KillIncomeScale;
			// The payout is capped by the remaining budget: with 30 budget left, a scaled worth of
			// 40 pays 30 and leaves 0.
			var paid = Mathf.Min(restoration, Mathf.Max(0f, killIncome));

			if (paid > 0f) {
				killIncome -= paid;
				Restore(paid);
			}

			if (JujutsuLog.Verbose)
				Plugin.Log.LogDetail(
					"kill income: paid victim=" + (victim ? victim.name : "?") +
					" rung=" + worth.ToString("0.#") +
					" scaled=" + restoration.ToString("0.#") +
					" paid=" + paid.ToString("0.#") +
					" left=" + killIncome.ToString("0.#") +
					" ceiling=" + (KillIncomeBurst * KillIncomeScale).ToString("0.#"));
		}

		/// <summary>
		/// Pickups share the kill budget and its suspension.
		/// </summary>
		internal void RestoreFromPickup(float worth) => RestoreFromKill(worth, null);

		private float spentAt = -10f; // negative, or a fresh body is "in combat".

		private static float KillWorth(CharacterBody victim) {
			if (!victim) return CursedEnergyCosts.KillRestore;
			// Boss is tested before champion, so a boss that is also a champion gets the boss
			// value; elite applies only to other victims, and a missing victim gets the basic
			// value.
			if (victim.isBoss) return CursedEnergyCosts.BossKillRestore;
			if (victim.isChampion) return CursedEnergyCosts.ChampionKillRestore;
			return victim.isElite ? CursedEnergyCosts.EliteKillRestore : CursedEnergyCosts.KillRestore;
		}

		private float CalculateMaximum() => CursedEnergyCosts.BaseMaximum + GetLevelIndex() * CursedEnergyCosts.MaximumPerLevel;

		/// <summary>
		/// Level 1 gives 0; each further level adds ProgressionPerCharacterLevel.
		/// </summary>
		private float GetLevelIndex() => !body ? 0f : Mathf.Max(0f, body.level - 1f) * CursedEnergyCosts.ProgressionPerCharacterLevel;

		/// <summary>
		/// The buff definition is checked before use because HasBuff needs a valid def.
		/// </summary>
		internal bool FreeCasts => body && RoR2Content.Buffs.NoCooldowns && body.HasBuff(RoR2Content.Buffs.NoCooldowns);

		private static bool loggedFreeCast;

		internal void MarkFreeCast(SkillDef skill) {
			FreeCastAt = Time.time;
			// The flag is static, so only the first free cast across all controllers is logged,
			// while FreeCastAt updates on every call.
			if (!loggedFreeCast) {
				loggedFreeCast = true;
				Plugin.Log.LogInfo("Brainstalks: free cast " + (skill ? skill.skillNameToken : "?") + " on " + (body ? body.name : "?"));
			}
		}
	}
}
