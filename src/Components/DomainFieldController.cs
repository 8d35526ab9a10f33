/*
 * Runs a timed field around a fixed centre. Activate resets the per-run state, records the centre
 * and the owner's damage, starts the 13-second paid clock, registers the room with DomainRegistry,
 * claims the music and builds a wall visual that lasts as long as the longest allowed sustain.
 * FixedUpdate advances the clock on every peer and keeps the domain skill's recharge at zero.
 * Every 0.4 s, on the server only, it gathers the enemies within the current radius, stuns or
 * penalises each one and deals damage. When the paid clock runs out, DomainSustain either takes
 * over with paid upkeep or the field announces and closes. Presses come in through
 * AcceptDomainPress, and Close undoes the registry, music, sustain and visual together.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Through its interfaces it serves as a clock readout (remaining, full duration, rent), as a
    /// closable that DomainDisengage presses, and as a growable wall; "standing" covers both paid
    /// time and sustained upkeep.
    /// </summary>
    internal sealed class DomainFieldController : MonoBehaviour, IDomainClock, IDomainClosable, IDomainGrowable
    {
        internal const float Radius = 32.0f;
        internal const float Duration = 13.0f;
        /// <summary>
        /// Damage cadence for the server pass; the stopwatch carries its remainder, so the pass
        /// stays on this rhythm whatever the fixed step.
        /// </summary>
        private const  float TickInterval = 0.4f;

        // Bodies that refuse the stun are crippled from rank 2 and also slowed from rank 4.
        internal const int CrippleRank = 2;
        internal const int SlowRank    = 4;

        /// <summary>
        /// Length of the refusal-clause buffs; because passes come every 0.4 s, a body that stays
        /// inside is re-buffed before the second runs out.
        /// </summary>
        private const float RefusalSeconds = 1.0f;
        /// <summary>
        /// Handed to FindEnemyHealth with each hit and cleared at the start of every pass, so
        /// whatever it collects covers one pass only.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        // Bodies found by the current tick.
        private readonly List<HealthComponent> caught = new List<HealthComponent>();
        private readonly DomainSustain sustain = new DomainSustain();
        private CharacterBody body;
        private RuntimeDomainVisual visual;
        /// <summary>
        /// Fixed at activation: the field does not follow the caster when they move.
        /// </summary>
        private Vector3 center;
        private DomainRegistry.Room registryRoom;
        /// <summary>
        /// Owner damage at activation, used by LiveDamage when the body's current damage is
        /// unavailable.
        /// </summary>
        private float damageStat;
        private GenericSkill domainSkill;
        /// <summary>
        /// Paid seconds left; it is decremented by whole fixed steps, so it usually ends slightly
        /// below zero rather than at exactly zero.
        /// </summary>
        private float remaining;
        private float tickStopwatch;
        private float themeDelay;
        private bool themePending;
        private bool themeTaken;
        /// <summary>
        /// Non-zero only on the owner, so PayRefund returns at once on every other peer.
        /// </summary>
        private float entryCost;
        /// <summary>
        /// Counts paid and sustained time alike; DomainDisengage compares it with MinStandSeconds,
        /// and DomainGrow subtracts it from wallLifetime.
        /// </summary>
        private float stoodSeconds;
        private float scale = 1.0f;
        private float wallLifetime;
        /// <summary>
        /// Rank captured at activation so that a regrown wall is drawn at the same rank as the
        /// first one.
        /// </summary>
        private int drawnRank;
        private bool grewLogged;

        // Whether a body's SetStateOnHurt can be stunned, cached per body index.
        private static readonly Dictionary<int, bool> stunReach = new Dictionary<int, bool>();

        // The wall's radius after any growth.
        internal float CurrentRadius => Radius * scale;

        internal bool IsActive => DomainStanding;
        public bool DomainStanding => remaining > 0.0f || sustain.Active;
        public float DomainStoodSeconds => stoodSeconds;
        public bool DomainOnPaidTime => remaining > 0.0f;
        public bool DomainExtended => sustain.Wanted;

        /// <summary>
        /// Once upkeep runs, the sustain's countdown is reported; the Max hides the small negative
        /// overshoot of the paid clock.
        /// </summary>
        public float RemainingSeconds => sustain.Active ? sustain.Remaining : Mathf.Max(0.0f, remaining);
        public float FullDuration => Duration;
        public bool Sustains => sustain.Wanted;
        public float RentPerSecond => sustain.LiveRent;

        public GenericSkill DomainSlot => Slot();

        // The sustain decides first what the press means; otherwise the field closes, and a
        // disengage on paid time hands back part of the entry cost to the owner.
        public void AcceptDomainPress(DomainPress reason)
        {
            // Lever presses and presses on a field that no longer stands are ignored.
            if(reason == DomainPress.Lever || !DomainStanding)
            {
                return;
            }

            // The sustain gets the first say, for example on the ExtendOn/ExtendOff toggles that
            // DomainDisengage sends during paid time; if it consumes the press, the field stays
            // up.
            if(sustain.AcceptPress(reason))
            {
                return;
            }

            // A refund is paid only on paid time and only by the authority. Example: entry 90,
            // remaining 6.5 of 13 gives 0.5 × 90 × 0.5 = 22.5 energy. A disengage during sustain
            // closes the field without any refund.
            if(reason == DomainPress.Disengage && remaining > 0.0f
                && Util.HasEffectiveAuthority(gameObject))
            {
                DomainDisengage.PayRefund(body, entryCost, remaining, Duration);
            }

            // Any press that the sustain did not take closes the field.
            Close();
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private GenericSkill Slot()
        {
            if(!domainSkill)
            {
                // Looked up lazily and cached; while the lookup finds nothing, it is tried again
                // on each call.
                domainSkill = GetComponent<GojoSideSkillController>()?.DomainSkill;
            }

            return domainSkill;
        }

        // The domain skill does not recharge while the field stands.
        private void HoldCooldown()
        {
            GenericSkill slot = Slot();
            if(slot)
            {
                // Zeroing the stopwatch on every fixed step keeps the recharge from making
                // progress while the field stands.
                slot.rechargeStopwatch = 0.0f;
            }
        }

        /// <summary>
        /// Every per-run field is reset here, so Activate can be called again on a component that
        /// already has a field up.
        /// </summary>
        internal void Activate(Vector3 worldCenter, float ownerDamageStat)
        {
            center         = worldCenter;
            damageStat     = ownerDamageStat;
            remaining      = Duration;
            // Starting at the interval makes the first damage pass land on the first fixed step
            // instead of 0.4 s later.
            tickStopwatch  = TickInterval;
            stoodSeconds   = 0.0f;
            scale          = 1.0f;
            grewLogged     = false;
            // Clears any upkeep left from an earlier run before it is armed again below.
            sustain.Stop();

            // The entry cost is read on the owner only, as the domain opens.
            bool owner = Util.HasEffectiveAuthority(gameObject);
            entryCost = owner ? DomainDisengage.EntryCost(GetComponent<CursedEnergyController>(), Slot()) : 0.0f;
            DomainDepth.ReportOnce(body);

            themeDelay   = 0.0f;
            // With the delay at zero, a claimed theme starts on the first fixed step; themeTaken
            // remembers the claim so that KeepTheme is called only by the field that holds the
            // music.
            themePending = DomainMusic.Open(this, center, Radius);
            themeTaken   = themePending;

            // Drops a wall left from an earlier activation, so that reactivating never leaves two
            // visuals.
            if(visual)
            {
                Destroy(visual.gameObject);
                visual = null;
            }

            // The wall lives until the end of the longest sustain allowed.
            float ceiling = DomainSustain.CeilingLifetime(Duration, owner);
            // The sustain is armed with only the time beyond the paid clock; if the ceiling were
            // 25 s, it would get 12 s.
            sustain.Arm(ceiling - Duration);

            // Kept so that DomainGrow can hand a rebuilt wall the life it has left.
            wallLifetime = ceiling;

            drawnRank = DomainDepth.Rank;

            JujutsuFxShake.Domain(center, Radius);

            // The centre and radius are passed as lambdas, so registry readers such as the fog
            // shelter see growth without the room being registered again.
            registryRoom = DomainRegistry.Open(this, body,
                () => center, () => CurrentRadius, shelters: true, walls: true,
                colour: GojoAssets.DomainGlow);

            visual = RuntimeVisuals.CreateDomain(center, CurrentRadius, ceiling,
                GojoAssets.DomainGlow, GojoAssets.DomainVoid, drawnRank);
        }

        // Grows the wall; it never shrinks, and a field that no longer stands is not redrawn.
        public void DomainGrow(float newScale)
        {
            // Equal, smaller and NaN scales are all rejected, so the wall can only grow.
            if(!(newScale > scale))
            {
                return;
            }

            // The scale is stored even when the field is down; only the redraw and the seal are
            // skipped.
            scale = newScale;
            if(!DomainStanding)
            {
                return;
            }

            if(visual)
            {
                // The rebuilt wall gets the remaining wall life; with a 25 s ceiling and 5 s
                // stood, it lives 20 s more.
                visual = RuntimeVisuals.RegrowDomain(visual, center, CurrentRadius, wallLifetime - stoodSeconds,
                    GojoAssets.DomainGlow, GojoAssets.DomainVoid, drawnRank);
            }

            DomainBarrierVisual.SpawnSeal(center, GojoAssets.DomainGlow, CurrentRadius,
                GojoTechniqueStyle.Purple);
            // Logged once per activation; Activate resets the flag.
            if(!grewLogged)
            {
                grewLogged = true;
                Plugin.Log?.LogInfo("domain pooling: gojo void grew scale="
                    + scale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + " radius=" + CurrentRadius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " authored=" + Radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        private void FixedUpdate()
        {
            if(!DomainStanding)
            {
                return;
            }

            HoldCooldown();
            // Counts sustained time as well as paid time.
            stoodSeconds += Time.fixedDeltaTime;

            if(remaining > 0.0f)
            {
                // Only decremented while positive, so it stops at the first value at or below
                // zero.
                remaining -= Time.fixedDeltaTime;
            }

            tickStopwatch += Time.fixedDeltaTime;

            if(themePending)
            {
                themeDelay -= Time.fixedDeltaTime;
                if(themeDelay <= 0.0f)
                {
                    themePending = false;
                    DomainMusic.PlayTheme(GojoAssets.DomainTheme, DomainMusic.ThemeVolume);
                    Plugin.Log.LogInfo("gojo domain: theme started " +
                        $"len={(GojoAssets.DomainTheme != null ? GojoAssets.DomainTheme.Duration : 0.0f):0.00}s " +
                        $"left={remaining:0.00}s");
                }
            }

            // Subtracting the interval rather than zeroing it keeps the passes 0.4 s apart on
            // average.
            if(tickStopwatch >= TickInterval)
            {
                tickStopwatch -= TickInterval;
                // The clock runs on every peer, but damage, stuns and occupancy are decided by the
                // server alone.
                if(NetworkServer.active)
                {
                    ApplyUnlimitedVoidServer();
                }
            }

            // Once upkeep runs, the sustain's tick decides everything, and the return keeps the
            // paid-clock end check below from running again.
            if(sustain.Active)
            {
                if(themeTaken)
                {
                    DomainMusic.KeepTheme(GojoAssets.DomainTheme, DomainMusic.ThemeVolume);
                }

                switch(sustain.Tick(Time.fixedDeltaTime, GetComponent<CursedEnergyController>(),
                    Util.HasEffectiveAuthority(gameObject)))
                {
                    case DomainSustainStep.Exhausted:
                        Plugin.Log.LogInfo(
                            $"gojo domain: ran dry sustained={sustain.Sustained:0.00}s " +
                            $"rent={sustain.RentPerSecond:0.0}/s");
                        // Running dry is announced without an authority check and the field then
                        // closes here as well.
                        DomainDisengage.Announce(gameObject, DomainPress.Exhausted);
                        Close();
                        return;
                    // At the cap only the authority announces, and every peer closes locally.
                    case DomainSustainStep.CapReached:
                        if(Util.HasEffectiveAuthority(gameObject))
                        {
                            Plugin.Log.LogInfo($"gojo domain: wall lifetime reached sustained={sustain.Sustained:0.00}s");
                            DomainDisengage.Announce(gameObject, DomainPress.Exhausted);
                        }

                        Close();
                        return;
                }

                return;
            }

            // When the paid clock is done, the sustain is asked to take over; if it refuses or the
            // caster is dead, the authority announces and the field closes. On success, the next
            // step takes the sustain branch.
            if(remaining <= 0.0f && !BeginSustain())
            {
                if(Util.HasEffectiveAuthority(gameObject))
                {
                    DomainDisengage.Announce(gameObject, DomainPress.Exhausted);
                }

                Close();
            }
        }

        // Starts the paid upkeep once the clock has run out; only a living caster can sustain.
        private bool BeginSustain()
        {
            if(!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return false;
            }

            // The rent comes from DomainSustain.UpkeepFor applied to the paid duration.
            return sustain.Begin(Duration, DomainSustain.UpkeepFor(Duration),
                Util.HasEffectiveAuthority(gameObject));
        }

        internal void Close() => Close(dissolve: true);

        // dissolve is off for the OnDisable path, where the visual is destroyed outright.
        private void Close(bool dissolve)
        {
            // Unregistering first means fog shelter and other registry readers stop counting this
            // room straight away.
            DomainRegistry.Close(this);
            registryRoom = null;

            themePending = false;
            themeTaken   = false;
            // Zeroing the clock and stopping the sustain make DomainStanding false, which halts
            // FixedUpdate and makes later presses no-ops.
            remaining    = 0.0f;
            sustain.Stop();
            DomainMusic.Stop(this);

            if(visual)
            {
                if(dissolve)
                {
                    // A dissolving wall is left to play out its own dismissal instead of
                    // vanishing.
                    visual.Dismiss();
                }
                else
                {
                    Destroy(visual.gameObject);
                }

                visual = null;
            }
        }

        private void OnDisable()
        {
            // Logged only when the field was still up at the moment the component was disabled.
            if(DomainStanding)
            {
                Plugin.Log.LogInfo(
                    $"gojo domain: ended early " +
                    (sustain.Active
                        ? $"sustained={sustain.Sustained:0.00}s rent={sustain.RentPerSecond:0.0}/s"
                        : $"left={RemainingSeconds:0.00}s") +
                    " cause=disabled");
            }

            Close(dissolve: false);
        }

        private void ApplyUnlimitedVoidServer()
        {
            victims.Clear();
            caught.Clear();

            // Only the first count entries of the returned buffer belong to this pass.
            int count = GojoDamageUtility.OverlapEnemiesNonAlloc(center, CurrentRadius, out Collider[] hits);

            TeamIndex casterTeam = body && body.teamComponent ? body.teamComponent.teamIndex
                : (TeamIndex)(-1);

            for(int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(hits[i], casterTeam, victims);
                if(health)
                {
                    caught.Add(health);
                }
            }

            // Broadcast the live occupancy every tick.
            if(registryRoom != null)
            {
                // Reflects this pass alone, so the flag goes false on the first pass that finds no
                // enemy.
                registryRoom.EnemyInside = caught.Count > 0;
            }

            // Each pass deals 0.22 of the caster's damage; with damage 12 that is 2.64 per pass,
            // about 6.6 per second at 0.4 s.
            float damage = LiveDamage() * 0.22f;

            for(int i = 0; i < caught.Count; i++)
            {
                HealthComponent victim = caught[i];
                // Skips bodies that died or lost their body earlier in the same pass.
                if(!victim || !victim.alive || !victim.body)
                {
                    continue;
                }

                // Bodies that can be stunned are stunned; the rest fall under the refusal clause.
                if(Reaches(victim.body))
                {
                    // The 0.65 s stun outlasts the 0.4 s interval, so a body that stays inside is
                    // stunned again before the stun wears off.
                    SetStateOnHurt.SetStunOnObject(victim.body.gameObject, 0.65f);
                }
                else
                {
                    ApplyRefusalClause(victim.body);
                }

                GojoDamageUtility.ApplyDamage(
                    gameObject,
                    victim,
                    damage,
                    Vector3.zero,
                    crit: false,
                    procCoefficient: 0.05f,
                    damageType: DamageTypeCombo.GenericSpecial,
                    damageColorIndex: DamageColorIndex.DeathMark,
                    domain: true);
            }
        }

        // The caster's current damage, or the stat taken at activation when that is unavailable.
        private float LiveDamage()
        {
            // A missing body or a damage of 0.01 or less falls back to the value recorded at
            // activation.
            float current = body ? body.damage : 0.0f;
            return current > 0.01f ? current : damageStat;
        }

        // Whether this body's SetStateOnHurt on its root can be stunned.
        private static bool Reaches(CharacterBody victim)
        {
            // Keyed by body index, so the first body of a kind decides the answer for every later
            // body of that kind.
            int bodyIndex = (int)victim.bodyIndex;
            if(stunReach.TryGetValue(bodyIndex, out bool reaches))
            {
                return reaches;
            }

            SetStateOnHurt hurt = victim.gameObject.GetComponent<SetStateOnHurt>();
            // A body with no SetStateOnHurt on its root counts as not reachable.
            reaches = hurt && hurt.canBeStunned;
            stunReach[bodyIndex] = reaches;
            // Reached only on a cache miss, so each body index is logged once.
            ReportReach(victim, hurt, reaches);
            return reaches;
        }

        // Logged on the first sighting of each body only - the dictionary is the gate.
        private static void ReportReach(CharacterBody victim, SetStateOnHurt hurt, bool reached)
        {
            string name = victim.GetDisplayName();
            if(string.IsNullOrEmpty(name))
            {
                // Falls back to the object name when there is no display name.
                name = victim.name;
            }

            if(reached)
            {
                Plugin.Log.LogInfo(
                    $"unlimited void: reaches name='{name}' stunned=true " +
                    $"canBeFrozen={hurt.canBeFrozen} canBeHitStunned={hurt.canBeHitStunned}");
                return;
            }

            // The warning tells apart a missing SetStateOnHurt from one that cannot be stunned.
            Plugin.Log.LogWarning(
                $"unlimited void: refused name='{name}' reason=" +
                (hurt ? "canBeStunned=false" : "noSetStateOnHurtOnRoot") +
                $" stunLanded=never clauseRank={CrippleRank} rank={DomainDepth.Rank}");
        }

        // From rank 2 a refusing body is crippled for a second; from rank 4 it is slowed as well.
        private static void ApplyRefusalClause(CharacterBody victim)
        {
            // The rank is read live on each pass, unlike drawnRank. Rank 1 does nothing, ranks 2–3
            // cripple, and rank 4 and up cripple and slow.
            int rank = DomainDepth.Rank;
            if(rank < CrippleRank)
            {
                return;
            }

            // Each buff definition is checked before use, so a missing one is skipped without
            // affecting the other.
            if(RoR2Content.Buffs.Cripple)
            {
                victim.AddTimedBuff(RoR2Content.Buffs.Cripple, RefusalSeconds, 1);
            }

            if(rank >= SlowRank && RoR2Content.Buffs.Slow80)
            {
                victim.AddTimedBuff(RoR2Content.Buffs.Slow80, RefusalSeconds, 1);
            }
        }

        private void OnDestroy()
        {
            // Close nulls visual, so this acts only on a wall that is still held when the object
            // is destroyed.
            if(visual)
            {
                Destroy(visual.gameObject);
            }
        }
    }
}
