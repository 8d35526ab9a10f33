using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Mahoraga's Wheel of Adaptation. Damage from each distinct source builds pressure;
    /// once enough has built up the wheel turns, cutting further damage from that source.
    /// Every turn heals him, most of all against a source he has never met, makes his blows
    /// heavier, and banks a counter that answers with what he learned.
    /// </summary>
    internal sealed class MahoragaAdaptation : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        /// First adaptation charge from scratch is 15% of his health.
        internal const float PressureFirstTurn = 0.15f;

        /// Each adaptation after that needs 55% more than the one before it.
        internal const float PressureGrowth = 1.55f;
        /// <summary>
        /// Each turn keeps 70% of what remains: one turn cuts 30%, two cut 51%, three cut 65.7%.
        /// </summary>
        internal const float ReductionPerTurn = 0.30f;

        // Three turns against one source and it barely touches him; Infinity gives way at the same count.
        internal const int MaximumTurnsPerSource = 3;

        /// The wheel turns at most ten times in all.
        internal const int Ceiling = 10;
        /// <summary>
        /// Counted over all turns, not per source: three turns spread over three sources also
        /// unlock it.
        /// </summary>
        internal const int WorldSlashAt = 3;
        /// <summary>
        /// Least seconds between two turns against the same source.
        /// </summary>
        internal const float TurnCooldown = 1.5f;
        /// <summary>
        /// Each hit adds 0.01 per second since that source last hit, counting at most 2 seconds, so
        /// up to 0.02.
        /// </summary>
        internal const float FamiliarityPerSecond = 0.01f;
        internal const float FamiliarityWindow = 2f;

        // Summoned, he measures against his chassis (base and level health, not what the ring adds)
        // and learns faster from blows that stay on him.
        internal const float SummonedFamiliarityPerSecond = 0.03f;
        internal const float SummonedFamiliarityWindow = 3f;

        /// Hits on his summoner nearby teach him at half weight.
        internal const float SummonerWeight = 0.5f;
        internal const float SummonerRange = 20f;
        internal const float HealPerTurn = 0.02f;

        /// The extra heal of a first turn against something he has never met before.
        internal const float GreatestNoveltyHeal = 0.1f;
        internal const float NoveltySeconds = 3f;
        internal const float DamagePerTurn = 0.06f;

        /// The slow skills cost him this fraction of his health per turn.
        internal const float TollPerTurn = 0.012f;
        /// <summary>
        /// The counter coefficient runs from 4 at no turns to 12 at ten turns; five turns give 8.
        /// </summary>
        internal const float CounterFirst = 4f;
        internal const float CounterLast = 12f;
        internal const float CounterInterval = 8f;
        /// <summary>
        /// With 32 sources remembered, a new one evicts the one seen longest ago.
        /// </summary>
        private const int SourceMemory = 32;
        private const int UnownedAndUnnamed = -1;

        // Keys above these mark a damage-over-time kind or a named thing with no body behind it.
        private const int DotKeys = 1 << 24;
        /// <summary>
        /// A named key is 1 &lt;&lt; 25 plus a 24-bit hash, so it lies below 1 &lt;&lt; 26.
        /// </summary>
        private const int NamedKeys = 1 << 25;

        internal static readonly List<MahoragaAdaptation> Living = new List<MahoragaAdaptation>();

        private CharacterBody body;
        private HealthComponent health;
        private readonly Dictionary<int, Source> sources = new Dictionary<int, Source>();
        /// <summary>
        /// Turns across all sources, capped at Ceiling; each one also adds an Adaptation buff
        /// stack.
        /// </summary>
        private int turns;
        private float pendingHeal;
        private bool banked;
        private DamageColorIndex bankedColour;
        private DotController.DotIndex bankedDot = DotController.DotIndex.None;
        /// <summary>
        /// Zero at start, so the first banked counter is due at once.
        /// </summary>
        private float nextCounter;
        /// <summary>
        /// The hit that TakeDomainDamage is passing through, matched by reference so it is not cut
        /// twice.
        /// </summary>
        private DamageInfo learned;

        /// <summary>
        /// What three full adaptations are worth, the most any one source loses: 1 - 0.7^3, so 65.7%.
        /// </summary>
        internal static float GreatestReduction
        {
            get { return 1f - Mathf.Pow(1f - ReductionPerTurn, MaximumTurnsPerSource); }
        }

        /// <summary>The pressure behind one source's full adaptation: 15 + 23.25 + 36.0, about 74% of his health.</summary>
        internal static float PressureForFullAdaptation
        {
            get
            {
                float total = 0f;
                for (int turn = 0; turn < MaximumTurnsPerSource; turn++)
                {
                    total += PressureForTurn(turn);
                }

                return total;
            }
        }

        /// <summary>
        /// Pressure for the turn after the earned ones: 0 gives 0.15, 1 gives 0.2325, 2 gives
        /// 0.360.
        /// </summary>
        internal static float PressureForTurn(int earned)
        {
            return PressureFirstTurn * Mathf.Pow(PressureGrowth, earned);
        }

        /// <summary>Turns his wheel has made, as the buff every client sees.</summary>
        internal static int TurnsOf(CharacterBody candidate)
        {
            if (!candidate || !MahoragaBuffs.Adaptation)
            {
                return 0;
            }

            return candidate.GetBuffCount(MahoragaBuffs.Adaptation);
        }

        /// <summary>World-Cutting Slash is his once the wheel has turned three times, or when granted outright.</summary>
        internal static bool IsAdapted(CharacterBody candidate)
        {
            return TurnsOf(candidate) >= WorldSlashAt || Granted(candidate);
        }

        internal static bool Granted(CharacterBody candidate)
        {
            return candidate && MahoragaBuffs.WorldSlash && candidate.HasBuff(MahoragaBuffs.WorldSlash);
        }

        /// <summary>His damage multiplier: +6% per turn.</summary>
        internal static float PowerOf(CharacterBody candidate)
        {
            return 1f + DamagePerTurn * TurnsOf(candidate);
        }

        /// <summary>Takes the slow skills' price out of his own health, 1.2% per turn. Returns what it took.</summary>
        internal static float ChargeToll(CharacterBody candidate)
        {
            HealthComponent paying = candidate ? candidate.healthComponent : null;
            float damage = paying ? TollPerTurn * TurnsOf(candidate) * paying.fullHealth : 0f;
            // No turns means no toll and no hit.
            if (damage <= 0f || !paying.alive)
            {
                return 0f;
            }

            // NonLethal, so the toll never kills. No attacker or inflictor is set, so KeyFor gives
            // -1 and the toll teaches nothing.
            paying.TakeDamage(new DamageInfo
            {
                damage = damage,
                position = candidate.corePosition,
                procCoefficient = 0f,
                damageType = DamageType.NonLethal | DamageType.BypassArmor | DamageType.BypassBlock,
                damageColorIndex = DamageColorIndex.Default
            });
            return damage;
        }

        internal static MahoragaAdaptation TableOf(CharacterBody victim)
        {
            return victim ? victim.GetComponent<MahoragaAdaptation>() : null;
        }

        /// <summary>
        /// The source a hit comes from: its damage-over-time kind, else the attacker's body kind,
        /// else the name of whatever dealt it. -1 when there is nothing to name.
        /// </summary>
        internal static int KeyFor(DamageInfo damageInfo)
        {
            // Damage over time is keyed by kind before attacker, so one bleed kind is one source
            // whoever applied it.
            if (damageInfo.dotIndex != DotController.DotIndex.None)
            {
                return DotKeys + (int)damageInfo.dotIndex;
            }

            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attacker)
            {
                return (int)attacker.bodyIndex;
            }

            GameObject named = damageInfo.inflictor ? damageInfo.inflictor : damageInfo.attacker;
            return named ? NamedKeys + (named.name.GetHashCode() & 0xFFFFFF) : UnownedAndUnnamed;
        }

        /// <summary>
        /// Domain damage: his adaptation records the hit first, so what the domain deals is already
        /// cut and the turn lands even if the hit itself is absorbed.
        /// </summary>
        internal static void TakeDomainDamage(HealthComponent victim, DamageInfo damageInfo)
        {
            MahoragaAdaptation table = victim.body ? TableOf(victim.body) : null;
            if (!table)
            {
                victim.TakeDamage(damageInfo);
                return;
            }

            // Cut here before TakeDamage. Marking the info lets OnIncomingDamageServer skip it, so
            // it is not cut or learned twice.
            damageInfo.damage *= 1f - table.Learn(damageInfo, 1f);
            table.learned = damageInfo;
            try
            {
                victim.TakeDamage(damageInfo);
            }
            finally
            {
                table.learned = null;
            }
        }

        internal int TurnsAgainst(BodyIndex index)
        {
            Source remembered;
            return sources.TryGetValue((int)index, out remembered) ? remembered.Turns : 0;
        }

        /// <summary>The fraction of this hit his wheel would take off, without learning from it.</summary>
        internal float ReductionFor(DamageInfo damageInfo)
        {
            Source remembered;
            return sources.TryGetValue(KeyFor(damageInfo), out remembered)
                ? 1f - Mathf.Pow(1f - ReductionPerTurn, remembered.Turns)
                : 0f;
        }

        /// <summary>His summoner was hurt badly nearby: bank a plain counter.</summary>
        internal void AnswerForSummoner()
        {
            if (banked)
            {
                return;
            }

            banked = true;
            bankedColour = DamageColorIndex.Default;
            bankedDot = DotController.DotIndex.None;
        }

        /// <summary>
        /// Spends the banked counter: 400% damage, rising to 1200% at ten turns, in the colour and
        /// with the damage over time of what he last adapted to.
        /// </summary>
        internal bool TakeCounter(out float coefficient, out DamageColorIndex colour, out DotController.DotIndex dot)
        {
            // The outs are set even when nothing is banked.
            coefficient = Mathf.Lerp(CounterFirst, CounterLast, turns / (float)Ceiling);
            colour = bankedColour;
            dot = bankedDot;
            if (!banked)
            {
                return false;
            }

            banked = false;
            nextCounter = Time.fixedTime + CounterInterval;
            return true;
        }

        /// <summary>Jumps straight to a wheel value for validation without fabricating many hits.</summary>
        internal void ForceTurns(int wanted)
        {
            // Never lowers the wheel. Each Adapt also heals and banks a counter, and no source is
            // recorded.
            wanted = Mathf.Clamp(wanted, 0, Ceiling);
            while (turns < wanted)
            {
                // Adapt raises turns while below Ceiling, and wanted is clamped to it, so this
                // loop ends.
                Adapt(false, DamageColorIndex.Default, DotController.DotIndex.None);
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            health = GetComponent<HealthComponent>();
        }

        private void OnEnable()
        {
            if (!Living.Contains(this))
            {
                Living.Add(this);
            }
        }

        private void OnDisable()
        {
            Living.Remove(this);
        }

        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
            // Domain damage was learned from before it arrived.
            if (damageInfo == learned)
            {
                return;
            }

            damageInfo.damage *= 1f - Learn(damageInfo, 1f);
        }

        /// <summary>
        /// Learns from a hit and returns the fraction of it his wheel takes off. A hit on his
        /// summoner teaches at <paramref name="weight"/>.
        /// </summary>
        internal float Learn(DamageInfo damageInfo, float weight)
        {
            // Dead, in god mode, or hidden-invincible: nothing is learned and nothing is cut.
            if (!health || !health.alive || health.godMode
                || (RoR2Content.Buffs.HiddenInvincibility && body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)))
            {
                return 0f;
            }

            int source = KeyFor(damageInfo);
            if (source == UnownedAndUnnamed || damageInfo.attacker == gameObject)
            {
                return 0f;
            }

            Source remembered;
            bool novel = !sources.TryGetValue(source, out remembered);
            if (novel)
            {
                // Evicting before inserting keeps the table at 32 entries at most.
                Forget();
                remembered = new Source { LastSeen = Time.fixedTime };
                sources[source] = remembered;
            }

            // Whatever reduction has been earned is already in force for this hit.
            float reduction = 1f - Mathf.Pow(1f - ReductionPerTurn, remembered.Turns);
            float age = Time.fixedTime - remembered.LastSeen;
            remembered.LastSeen = Time.fixedTime;

            bool summoned = Summoned();
            float chassis = summoned
                ? body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f)
                : health.fullCombinedHealth;
            // A zero chassis would divide by zero. A source at three turns keeps its cut but
            // builds no more pressure.
            if (chassis <= 0f || remembered.Turns >= MaximumTurnsPerSource)
            {
                return reduction;
            }

            // Unsummoned, a hit of 10% of chassis two seconds after the last adds 0.10 + 0.02 =
            // 0.12.
            remembered.Pressure += weight * (damageInfo.damage / chassis
                + Mathf.Min(age, summoned ? SummonedFamiliarityWindow : FamiliarityWindow)
                * (summoned ? SummonedFamiliarityPerSecond : FamiliarityPerSecond));
            float needed = PressureForTurn(remembered.Turns);
            // Checked after adding, so pressure gathered during the cooldown still counts.
            if (Time.fixedTime < remembered.NextTurn || remembered.Pressure < needed)
            {
                return reduction;
            }

            remembered.Turns++;
            remembered.NextTurn = Time.fixedTime + TurnCooldown;
            // Extra pressure carries forward but cannot bank a whole turn while waiting.
            remembered.Pressure = Mathf.Min(remembered.Pressure - needed, 0.5f * PressureForTurn(remembered.Turns));
            // Novelty means the source's first turn, not whether the source was new to this hit.
            Adapt(remembered.Turns == 1, damageInfo.damageColorIndex, damageInfo.dotIndex);
            return reduction;
        }

        private bool Summoned()
        {
            CharacterMaster master = body ? body.master : null;
            return master && master.minionOwnership && master.minionOwnership.ownerMaster;
        }

        private void Adapt(bool novel, DamageColorIndex colour, DotController.DotIndex dot)
        {
            // At the ceiling the source's own turn count still rises in Learn, so its cut keeps
            // growing; only the shared effects stop.
            if (turns >= Ceiling)
            {
                return;
            }

            turns++;
            if (MahoragaBuffs.Adaptation && body)
            {
                body.AddBuff(MahoragaBuffs.Adaptation);
            }

            if (novel && MahoragaBuffs.Novelty && body)
            {
                body.AddTimedBuff(MahoragaBuffs.Novelty, NoveltySeconds);
            }

            pendingHeal += HealPerTurn + (novel ? GreatestNoveltyHeal : 0f);
            // A newer turn overwrites the banked colour and damage over time.
            banked = true;
            bankedColour = colour;
            bankedDot = dot;
            Plugin.Log.LogInfo("adapt: turned who=" + (body ? body.GetDisplayName() : "null")
                + " turns=" + turns + "/" + Ceiling + " novel=" + novel
                + " power=" + PowerOf(body).ToString("0.00") + "x counter=banked");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !health || !health.alive)
            {
                return;
            }

            if (pendingHeal > 0f)
            {
                health.HealFraction(pendingHeal, default(ProcChainMask));
                pendingHeal = 0f;
            }

            // The banked counter goes off as soon as his hands are free and the interval has passed.
            if (banked && Time.fixedTime >= nextCounter)
            {
                // Banked is cleared only by TakeCounter, so while due this asks for the interrupt
                // every tick; with no Weapon machine the counter stays banked.
                EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                if (weapon)
                {
                    weapon.SetInterruptState(new MahoragaCounterState(), EntityStates.InterruptPriority.Skill);
                }
            }
        }

        private void Forget()
        {
            if (sources.Count < SourceMemory)
            {
                return;
            }

            int stalest = 0;
            float oldestSeen = float.MaxValue;
            foreach (KeyValuePair<int, Source> held in sources)
            {
                if (held.Value.LastSeen < oldestSeen)
                {
                    oldestSeen = held.Value.LastSeen;
                    stalest = held.Key;
                }
            }

            sources.Remove(stalest);
        }

        /// <summary>
        /// A class, so edits through the value read from the table stick without writing it back.
        /// </summary>
        private sealed class Source
        {
            internal int Turns;
            internal float Pressure;
            internal float NextTurn;
            internal float LastSeen;
        }
    }
}
