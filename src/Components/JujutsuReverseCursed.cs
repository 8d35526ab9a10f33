/*
 * Gives a character a reserve of health that fills from enemy hits and is spent by holding a
 * channel that heals the caster or an aimed ally. On the server, hooks on
 * HealthComponent.TakeDamage and Heal bank a share of health lost to other teams and charge
 * outside heals against the reserve. BeginChannel moves the bank into a snapshot, ServerHealTick
 * spends it each tick with rising focus and surge, and EndChannel returns what is left plus income
 * gathered meanwhile. Stops cross the network as serial-tagged messages to the owning client, and
 * non-host owners see their gauge through periodic mirror messages.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Reverse Cursed Technique. Hold to spend a reserve, filled by damage taken, as health.
    internal sealed class JujutsuReverseCursed : MonoBehaviour, IJujutsuSkillStrip
    {
        /// <summary>
        /// FindSlot matches the hidden slot by this name, and BuildSlot also uses it in the skill
        /// def's names.
        /// </summary>
        internal const string SlotName = "Reverse";
        /// <summary>
        /// The owner cannot start a new channel until this many seconds after EndChannel.
        /// </summary>
        internal const float LockoutSeconds = 0.5f;
        internal const float IncomePauseSeconds = 2f;
        /// <summary>
        /// Seconds after the last hit (for the bank) or the last top-up (for prepaid) before
        /// FixedUpdate starts decaying them.
        /// </summary>
        internal const float GraceSeconds = 8f;
        /// <summary>
        /// Focus lost per direct hit while channelling; from full focus, four bites bring it to
        /// zero.
        /// </summary>
        internal const float HitBite = 0.25f;
        internal const float SurgeSeconds = 4f;
        /// <summary>
        /// SurgeAt ramps the heal factor from 1 up to this peak over SurgeSeconds once focus has
        /// had time to fill.
        /// </summary>
        internal const float SurgePeak = 3f;
        internal const float MaxChannelSeconds = 15f;
        /// <summary>
        /// At or above 90% of combined health a body counts as unhurt: CanBegin refuses a self
        /// channel and FindPatient skips that ally.
        /// </summary>
        internal const float RefuseAboveFraction = 0.9f;
        /// <summary>
        /// Once the snapshot falls below half a point the channel is asked to stop, and cleansing
        /// is no longer paid for.
        /// </summary>
        internal const float StopBelowHp = 0.5f;
        /// <summary>
        /// The mirror is checked at most every 0.25 s and sent when bank or cap moved by 0.5, focus
        /// by 0.02, the channel flag flipped, or a second passed since the last send.
        /// </summary>
        const float MirrorInterval = 0.25f;
        const float MirrorHeartbeat = 1f;
        const float MirrorHealthStep = 0.5f;
        const float MirrorFocusStep = 0.02f;
        /// <summary>
        /// Stop reasons travel in a stop message's first float: reserve spent, target at full
        /// health, patient lost.
        /// </summary>
        internal const byte StopReasonSpent = 0;
        internal const byte StopReasonWhole = 1;
        internal const byte StopReasonPatient = 2;
        /// <summary>
        /// Cleansing needs 95% focus, happens at most every 2 s and costs 4% of the target's full
        /// combined health.
        /// </summary>
        internal const float CleanseFocus = 0.95f;
        internal const float CleanseInterval = 2f;
        internal const float CleansePrice = 0.04f;
        /// <summary>
        /// A patient must be within 12 degrees of aim and 10 units to be chosen, then may drift to
        /// 13 units (range plus slack) before the channel stops.
        /// </summary>
        internal const float OutputConeDegrees = 12f;
        internal const float OutputRange = 10f;
        const float OutputRangeSlack = 3f;
        /// <summary>
        /// Energy charged to start; set as the skill def's energyCost and quoted in the
        /// description.
        /// </summary>
        internal const float EntryCost = 8f;
        internal static readonly Color Reversed = new Color(1f, 0.74f, 0.36f, 1f);
        /// <summary>
        /// Share of the cap lost per second while idle after the grace; with a cap of 100, 4 per
        /// second, so a full bank drains in 25 s.
        /// </summary>
        internal const float BankDecay = 0.04f;
        /// <summary>
        /// Profiles keyed by baseNameToken, filled by Attach and shared by every instance through
        /// Profile.
        /// </summary>
        static readonly Dictionary<string, JujutsuReverseProfile> Profiles = new Dictionary<string, JujutsuReverseProfile>();
        /// <summary>
        /// Count of enabled components; both hooks skip all work while it is zero.
        /// </summary>
        static int active;
        /// <summary>
        /// Set by the first Initialize so the hooks and message type are registered once.
        /// </summary>
        static bool hooked;

        CharacterBody body;
        GenericSkill slot;
        JujutsuReverseProfile profile;
        /// <summary>
        /// Caches the lookup, including a failed one, once a body was present.
        /// </summary>
        bool profileResolved;
        // Server-side reserve; while channelling it moves into the snapshot and new income waits in pending.
        float bank;
        float snapshot;
        float pending;
        /// <summary>
        /// Self-heal that was paid for from the snapshot but not delivered; it absorbs later
        /// outside heals before the reserve does.
        /// </summary>
        float prepaid;
        float concentration;
        bool channelling;
        /// <summary>
        /// Health restored over the current channel, only logged at its end.
        /// </summary>
        float deliveredTotal;
        /// <summary>
        /// Nesting depth of TakeDamage on this body; only the outermost call is measured and
        /// credited.
        /// </summary>
        int damageDepth;
        /// <summary>
        /// Set during HealSelf so DebitHeal does not charge the channel's own heal against the
        /// reserve.
        /// </summary>
        bool healingSelf;
        // Stop handshake between the host and the channel's owner.
        bool stopRequested;
        bool stopNeeded;
        byte stopReason;
        bool stopSent;
        // Distinguishes channels so a late older stop cannot end a newer one.
        byte channelSerial;
        /// <summary>
        /// On clients, the serial of the channel last mirrored; RaiseStop checks stops against it.
        /// </summary>
        byte mirrorSerial;
        /// <summary>
        /// Starting far in the past puts the grace period already over, so decay applies at once.
        /// </summary>
        float lastPrepaidAt = -1000f;
        float lastHitAt = -1000f;
        float lockoutUntil;
        /// <summary>
        /// Running estimate of delivered over requested heal, kept between 1 and 8; requests are
        /// divided by it so delivered health tracks the wanted amount.
        /// </summary>
        float multiplier = 1f;
        // A client's gauge and channel light.
        float lastMirrorAt = -1000f;
        float lastMirrorSentAt = -1000f;
        float mirrorBank;
        float mirrorCap;
        float mirrorConcentration;
        bool mirrorChannelling;
        /// <summary>
        /// Values carried by the last mirror sent, compared against current ones to decide the next
        /// send.
        /// </summary>
        float sentBank;
        float sentCap;
        float sentConcentration;
        bool sentChannelling;
        bool everMirrored;
        /// <summary>
        /// Each of these makes its log line appear once per component.
        /// </summary>
        bool loggedCredit;
        bool loggedSpared;
        bool loggedCleanse;
        float nextCleanseAt;
        CharacterBody patient;
        bool outputting;

        /// <summary>
        /// Null unless the channel is healing an ally.
        /// </summary>
        internal CharacterBody Patient { get { return outputting ? patient : null; } }

        /// <summary>
        /// Resolves on first read with a body; without a body it returns null uncached so a later
        /// read can retry.
        /// </summary>
        internal JujutsuReverseProfile Profile
        {
            get
            {
                if (profileResolved) return profile;
                if (!body) return null;
                profileResolved = true;
                string token = body.baseNameToken;
                if (!string.IsNullOrEmpty(token)) Profiles.TryGetValue(token, out profile);
                return profile;
            }
        }
        internal GenericSkill Slot { get { return slot; } }
        // The owning client's cap and figure, read by the plate.
        internal float Bank { get { if (!NetworkServer.active) return mirrorBank; return channelling ? snapshot : bank; } }
        internal float Cap { get { return !NetworkServer.active ? mirrorCap : ServerCap(); } }
        internal float Concentration { get { return NetworkServer.active ? concentration : mirrorConcentration; } }
        internal bool Channelling { get { return NetworkServer.active ? channelling : mirrorChannelling; } }
        internal bool StopRequested { get { return stopRequested; } }
        internal float LockoutUntil { get { return lockoutUntil; } }

        /// <summary>
        /// Registers the channel state, the damage and heal hooks and the network message; later
        /// calls return at once.
        /// </summary>
        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            JujutsuContentPack.EntityStates.Add(typeof(JujutsuReverseState));
            On.RoR2.HealthComponent.TakeDamage += Credit;
            On.RoR2.HealthComponent.Heal += DebitHeal;
            NetworkingAPI.RegisterMessageType<JujutsuReverseMessage>();
            Plugin.Log?.LogInfo("rct: armed component=" + typeof(JujutsuReverseCursed).Name + " fill=profile");
        }

        /// <summary>
        /// A prefab with no baseNameToken gets nothing, since Profile looks up by that token.
        /// Components and slot are only added when missing, so calling again re-registers the
        /// profile but keeps the slot and skill def built the first time.
        /// </summary>
        internal static void Attach(GameObject bodyPrefab, JujutsuReverseProfile profile)
        {
            if (!bodyPrefab || profile == null) return;
            CharacterBody nameSource = bodyPrefab.GetComponent<CharacterBody>();
            string token = nameSource ? nameSource.baseNameToken : null;
            if (string.IsNullOrEmpty(token))
            {
                Plugin.Log?.LogWarning("rct: profile not registered prefab=" + bodyPrefab.name + " baseNameToken=none key=inert");
                return;
            }
            Profiles[token] = profile;
            if (!bodyPrefab.GetComponent<JujutsuReverseCursed>()) bodyPrefab.AddComponent<JujutsuReverseCursed>();
            if (!bodyPrefab.GetComponent<JujutsuReverseKeyController>()) bodyPrefab.AddComponent<JujutsuReverseKeyController>();
            if (FindSlot(bodyPrefab) == null) BuildSlot(bodyPrefab, profile);
            AddTokens(profile);
            JujutsuSkillNetworkFix.RegisterExtraSkills(bodyPrefab);
        }

        /// <summary>
        /// Builds one skill def that runs JujutsuReverseState on the Body machine, with one stock
        /// recharging 0.5 s after the skill ends and EntryCost energy; the slot's family gets it as
        /// its only variant. Nothing is built if no hidden slot was added.
        /// </summary>
        static void BuildSlot(GameObject bodyPrefab, JujutsuReverseProfile profile)
        {
            GenericSkill skill = JujutsuNewcomers.AddHiddenSlot(bodyPrefab, bodyPrefab.name, SlotName, false);
            if (!skill) return;
            JujutsuReverseSkillDef def = ScriptableObject.CreateInstance<JujutsuReverseSkillDef>();
            def.name = bodyPrefab.name + SlotName;
            def.skillName = SlotName;
            def.skillNameToken = profile.TokenPrefix + "REVERSAL_NAME";
            def.skillDescriptionToken = profile.TokenPrefix + "REVERSAL_DESCRIPTION";
            def.icon = profile.Icon;
            def.activationState = new SerializableEntityStateType(typeof(JujutsuReverseState));
            def.activationStateMachineName = "Body";
            def.interruptPriority = InterruptPriority.PrioritySkill;
            def.baseRechargeInterval = 0.5f;
            def.baseMaxStock = 1;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            def.fullRestockOnAssign = true;
            def.resetCooldownTimerOnUse = false;
            def.beginSkillCooldownOnSkillEnd = true;
            def.mustKeyPress = true;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = true;
            def.isCombatSkill = false;
            def.keywordTokens = Array.Empty<string>();
            def.energyCost = EntryCost;
            JujutsuContentPack.SkillDefs.Add(def);
            SkillFamily family = skill.skillFamily;
            if (family != null)
                family.variants = new SkillFamily.Variant[]
                {
                    new SkillFamily.Variant
                    {
                        skillDef = def,
                        viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null),
                    },
                };
        }

        /// <summary>
        /// Without a token prefix no text is added; the description quotes the profile's cap, rent,
        /// output and mobility.
        /// </summary>
        static void AddTokens(JujutsuReverseProfile profile)
        {
            if (string.IsNullOrEmpty(profile.TokenPrefix)) return;
            LanguageAPI.Add(profile.TokenPrefix + "REVERSAL_NAME", "Reverse Cursed Technique");
            string heal = profile.Output
                ? "Aim at a hurt ally to heal them instead. " : string.Empty;
            LanguageAPI.Add(
                profile.TokenPrefix + "REVERSAL_DESCRIPTION",
                "Hold to heal from a reserve filled by damage taken (cap: " +
                StatText.Health(StatText.Fraction(profile.BankCap)) + " of max health). " +
                "Focus increases healing and cleanses debuffs; hits break focus. " + heal +
                StatText.Utility(StatText.Number(EntryCost) + " energy") + " to start, then " +
                StatText.Number(profile.RentPerSecond) +
                "/s, rising with healing. Energy regeneration and kill income pause. " +
                (profile.Mobile
                    ? "Move at " + StatText.Fraction(profile.MobileSpeed) + " speed."
                    : "Roots you."));
        }

        // The hidden slot added for this skill, found by name.
        static GenericSkill FindSlot(GameObject owner)
        {
            GenericSkill[] skills = owner.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
                if (skills[i] && skills[i].skillName == SlotName) return skills[i];
            return null;
        }

        /// <summary>
        /// Both caches are read by every later method; slot stays null if the prefab has no
        /// matching slot.
        /// </summary>
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            slot = FindSlot(gameObject);
        }

        void OnEnable() { active++; }

        /// <summary>
        /// Clears server and mirror state so a re-enabled body starts with an empty reserve and no
        /// channel; the clamp keeps the active count from going negative.
        /// </summary>
        void OnDisable()
        {
            active = Mathf.Max(0, active - 1);
            bank = 0f;
            snapshot = 0f;
            pending = 0f;
            prepaid = 0f;
            lastPrepaidAt = -1000f;
            concentration = 0f;
            channelling = false;
            patient = null;
            outputting = false;
            stopRequested = false;
            stopNeeded = false;
            stopSent = false;
            damageDepth = 0;
            healingSelf = false;
            mirrorBank = 0f;
            mirrorConcentration = 0f;
            mirrorChannelling = false;
            mirrorSerial = 0;
            everMirrored = false;
        }

        /// <summary>
        /// Server only. First decays an idle bank and prepaid after the grace; with a cap of 200
        /// and fixedDeltaTime 0.02, each tick removes 0.16. Then it mirrors state for bodies the
        /// host does not own.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!channelling && bank > 0f && Time.time - lastHitAt > GraceSeconds)
                bank = Mathf.Max(0f, bank - BankDecay * ServerCap() * Time.fixedDeltaTime);
            if (prepaid > 0f && Time.time - lastPrepaidAt > GraceSeconds)
                prepaid = Mathf.Max(0f, prepaid - BankDecay * ServerCap() * Time.fixedDeltaTime);
            // Host-owned bodies return here, since the host reads the server fields directly; this
            // also limits stop re-sends to once per mirror interval.
            if (Util.HasEffectiveAuthority(gameObject) || Time.time - lastMirrorAt < MirrorInterval || !body) return;
            lastMirrorAt = Time.time;
            float mirroredBank = Bank;
            float mirroredCap = Cap;
            if (!everMirrored
                || sentChannelling != channelling
                || Mathf.Abs(mirroredBank - sentBank) >= MirrorHealthStep
                || Mathf.Abs(mirroredCap - sentCap) >= MirrorHealthStep
                || Mathf.Abs(concentration - sentConcentration) >= MirrorFocusStep
                || Time.time - lastMirrorSentAt >= MirrorHeartbeat)
            {
                everMirrored = true;
                sentBank = mirroredBank;
                sentCap = mirroredCap;
                sentConcentration = concentration;
                sentChannelling = channelling;
                lastMirrorSentAt = Time.time;
                // Kind 0 is a mirror. An idle body sends serial 0, which clears the client's
                // mirrorSerial so stale stops are ignored.
                new JujutsuReverseMessage(
                    body.netId, 0,
                    mirroredBank, mirroredCap, concentration, channelling,
                    channelling ? channelSerial : (byte)0).Send(NetworkDestination.Clients);
            }
            // Re-asks every interval until EndChannel clears stopNeeded, so a lost stop message is
            // sent again.
            if (stopNeeded && channelling) SendStop();
        }

        // True when a channel may start now; why names the refusal.
        internal bool CanBegin(out string why)
        {
            JujutsuReverseProfile current = Profile;
            if (current == null) { why = "no profile"; return false; }
            if (Time.time < lockoutUntil) { why = "lockout"; return false; }
            if (Bank < 1f) { why = "reserve empty"; return false; }
            HealthComponent health = body ? body.healthComponent : null;
            if (!health || !health.alive) { why = "no health"; return false; }
            // Nearly full, and no hurt ally under the aim.
            if (health.health + health.shield >= RefuseAboveFraction * health.fullCombinedHealth &&
                !FindPatient())
            { why = "nothing to undo"; return false; }
            why = null;
            return true;
        }

        // The hurt living ally under the aim, or none.
        internal CharacterBody FindPatient()
        {
            JujutsuReverseProfile current = Profile;
            if (current == null || !current.Output || !body || !body.inputBank) return null;
            Ray aim = body.inputBank.GetAimRay();
            CharacterBody best = null;
            float bestAngle = OutputConeDegrees;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody candidate = player && player.master ? player.master.GetBody() : null;
                if (!Keeps(candidate, OutputRange)) continue;
                HealthComponent health = candidate.healthComponent;
                if (health.health + health.shield >= RefuseAboveFraction * health.fullCombinedHealth) continue;
                // The angle is measured from the aim origin to the ally's core.
                float angle = Vector3.Angle(aim.direction, candidate.corePosition - aim.origin);
                if (angle <= bestAngle) { best = candidate; bestAngle = angle; }
            }
            return best;
        }

        // A living player ally on the same team within reach.
        bool Keeps(CharacterBody other, float reach)
        {
            if (!other || other == body || !body || !other.master ||
                !other.master.playerCharacterMasterController || !other.healthComponent ||
                !other.healthComponent.alive || !other.teamComponent || !body.teamComponent ||
                other.teamComponent.teamIndex != body.teamComponent.teamIndex)
                return false;
            return (other.corePosition - body.corePosition).sqrMagnitude <= reach * reach;
        }

        // Server: moves the bank into the snapshot for the length of the hold.
        internal void BeginChannel(CharacterBody chosen = null)
        {
            if (Util.HasEffectiveAuthority(gameObject)) stopRequested = false;
            if (!NetworkServer.active) return;
            snapshot = bank;
            bank = 0f;
            pending = 0f;
            concentration = 0f;
            multiplier = 1f;
            deliveredTotal = 0f;
            stopNeeded = false;
            stopSent = false;
            nextCleanseAt = 0f;
            JujutsuReverseProfile current = Profile;
            patient = chosen && current != null && current.Output && Keeps(chosen, OutputRange + OutputRangeSlack)
                ? chosen : null;
            outputting = patient != null;
            if (chosen && !patient)
                Plugin.Log?.LogInfo("rct: patient refused body=" + (body ? body.GetDisplayName() : name) +
                                    " ally=" + chosen.GetDisplayName() + " heal=self");
            // Zero means no channel to RaiseStop and the mirror, so wrapping skips it: 255 becomes
            // 1.
            channelSerial++;
            if (channelSerial == 0) channelSerial = 1;
            if (Util.HasEffectiveAuthority(gameObject)) mirrorSerial = channelSerial;
            channelling = true;
            Plugin.Log?.LogInfo(
                "rct: begin body=" + (body ? body.GetDisplayName() : name) +
                " bank=" + snapshot.ToString("0.#") + " cap=" + ServerCap().ToString("0.#") +
                " patient=" + (patient ? patient.GetDisplayName() : "self"));
        }

        /// <summary>
        /// Stays 1 until heldSeconds reaches FocusSeconds, then rises linearly. Example: focus 2 s,
        /// held 4 s gives t = 0.5 and a surge of 2; from 6 s on it is 3.
        /// </summary>
        internal static float SurgeAt(float heldSeconds, JujutsuReverseProfile profile)
        {
            float focus = profile != null ? profile.FocusSeconds : 0f;
            float t = Mathf.Clamp01((heldSeconds - focus) / Mathf.Max(0.01f, SurgeSeconds));
            return 1f + (SurgePeak - 1f) * t;
        }

        // Server, once per tick of the channel; heals only from the snapshot.
        internal float ServerHealTick(float deltaTime, float surge)
        {
            if (!NetworkServer.active || !channelling || deltaTime <= 0f) return 0f;
            JujutsuReverseProfile current = Profile;
            HealthComponent health = body ? body.healthComponent : null;
            if (current == null || !health || !health.alive) return 0f;

            // A patient who leaves reach or dies ends the channel instead of switching to self.
            if (outputting && !Keeps(patient, OutputRange + OutputRangeSlack))
            {
                RequestStop(StopReasonPatient);
                return 0f;
            }
            HealthComponent target = outputting ? patient.healthComponent : health;

            concentration = Mathf.Clamp01(concentration + deltaTime / Mathf.Max(0.01f, current.FocusSeconds));
            TryCleanse(target);
            float want = current.HealRate * concentration * concentration * Mathf.Max(1f, surge) *
                         target.fullCombinedHealth * deltaTime;
            want = Mathf.Min(want, snapshot);
            float delivered = 0f;
            if (want > 0f)
            {
                // The multiplier only learns from ticks that did not overflow.
                float raw = want / Mathf.Clamp(multiplier, 1f, 8f);
                float missingHealth = Mathf.Max(0f, target.fullHealth - target.health);
                float missingShield = Mathf.Max(0f, target.fullShield - target.shield);
                bool wouldOverflow = raw > missingHealth + missingShield;
                float before = target.health + target.shield;
                if (outputting) JujutsuMend.Amount(target, raw);
                else HealSelf(target, raw, missingHealth, missingShield);
                // Delivered is read from the change in health and shield, so effects inside Heal
                // count. Example: raw 10 giving 15 moves a multiplier of 1 a quarter of the way
                // toward 1.5, to 1.125.
                delivered = Mathf.Max(0f, target.health + target.shield - before);
                if (delivered > 0f && !wouldOverflow && raw > 0.0001f)
                    multiplier = Mathf.Clamp(Mathf.Lerp(multiplier, delivered / raw, 0.25f), 1f, 8f);
                // The snapshot pays at least the wanted amount, so a tick that overflows still
                // spends all of it.
                snapshot = Mathf.Max(0f, snapshot - Mathf.Max(delivered, want));
                deliveredTotal += delivered;
                // What a self heal did not deliver offsets later outside heals.
                float refund = Mathf.Max(0f, want - delivered);
                // Only self heals add to prepaid; an ally's leftover is not refunded.
                if (refund > 0f && !outputting)
                {
                    prepaid = Mathf.Min(ServerCap(), prepaid + refund);
                    lastPrepaidAt = Time.time;
                }
            }
            if (JujutsuLog.Verbose)
                Plugin.Log?.LogDetail("rct: tick c=" + concentration.ToString("0.00") + " surge=" + surge.ToString("0.00") +
                                      " want=" + want.ToString("0.##") + " delivered=" + delivered.ToString("0.##") + " mult=" + multiplier.ToString("0.00") + " snapshot=" + snapshot.ToString("0.#"));

            // Checked after spending; full counts as within 1 health of the target's combined
            // maximum.
            if (snapshot < StopBelowHp) RequestStop(StopReasonSpent);
            else if (target.health + target.shield >= target.fullCombinedHealth - 1f) RequestStop(StopReasonWhole);
            return delivered;
        }

        // A caster's own heal. The flag keeps the debit hook from charging it.
        void HealSelf(HealthComponent health, float request, float missingHealth, float missingShield)
        {
            healingSelf = true;
            try
            {
                float toHealth = Mathf.Min(request, missingHealth);
                if (toHealth > 0f) health.Heal(toHealth, default, true);
                float toShield = Mathf.Min(request - toHealth, missingShield);
                if (toShield > 0f) health.RechargeShield(toShield);
            }
            finally { healingSelf = false; }
        }

        // At high focus, clears damage over time and the healing ban from the target for a price from the snapshot.
        void TryCleanse(HealthComponent health)
        {
            CharacterBody other = health ? health.body : null;
            if (!other || concentration < CleanseFocus || Time.time < nextCleanseAt || snapshot < StopBelowHp) return;
            bool bleeding = DotController.FindDotController(other.gameObject) != null;
            // The buff def is checked first so a missing def counts as no ban.
            bool banned = RoR2Content.Buffs.HealingDisabled && other.HasBuff(RoR2Content.Buffs.HealingDisabled);
            if (!bleeding && !banned) return;
            nextCleanseAt = Time.time + CleanseInterval;
            if (bleeding) DotController.RemoveAllDots(other.gameObject);
            if (banned) other.ClearTimedBuffs(RoR2Content.Buffs.HealingDisabled);
            float tax = Mathf.Min(snapshot, CleansePrice * health.fullCombinedHealth);
            snapshot = Mathf.Max(0f, snapshot - tax);
            if (loggedCleanse) return;
            loggedCleanse = true;
            Plugin.Log?.LogInfo("rct: cleansed body=" + other.GetDisplayName() +
                " dots=" + bleeding + " healingBan=" + banned +
                " price=" + tax.ToString("0.#") + " report=once-per-body");
        }

        // The owner's lockout keeps a tap from chaining into a new channel.
        internal void EndChannel()
        {
            if (Util.HasEffectiveAuthority(gameObject)) lockoutUntil = Time.time + LockoutSeconds;
            if (!NetworkServer.active) return;
            if (!channelling) return;
            Plugin.Log?.LogInfo(
                "rct: end body=" + (body ? body.GetDisplayName() : name) +
                " restored=" + deliveredTotal.ToString("0.#") + " left=" + snapshot.ToString("0.#") +
                " banked=" + pending.ToString("0.#"));
            bank = Mathf.Min(ServerCap(), snapshot + pending);
            snapshot = 0f;
            pending = 0f;
            concentration = 0f;
            channelling = false;
            patient = null;
            outputting = false;
            stopNeeded = false;
            stopSent = false;
        }

        // Server: the host's own channel stops inline; a client's owner is asked over the network.
        internal void RequestStop(byte reason)
        {
            if (!NetworkServer.active) return;
            if (Util.HasEffectiveAuthority(gameObject)) { stopRequested = true; return; }
            stopReason = reason;
            if (stopNeeded) return;
            stopNeeded = true;
            SendStop();
        }

        /// <summary>
        /// Kind 1 is a stop, with the reason in the first float and the channel's serial. The log
        /// line prints once per channel because BeginChannel and EndChannel reset stopSent.
        /// </summary>
        void SendStop()
        {
            if (!body) return;
            // One transition line; the re-asks that make delivery reliable stay silent.
            if (!stopSent)
            {
                stopSent = true;
                Plugin.Log?.LogInfo("rct: stop asked body=" + (body ? body.GetDisplayName() : name) +
                                    " reason=" + stopReason + " repeat=until-end");
            }
            new JujutsuReverseMessage(
                body.netId, 1, stopReason, 0f, 0f, false,
                channelSerial).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// The server compares against its own channel serial, a client against the last mirrored
        /// one; 0 means no known channel, so a stop arriving before any mirror is dropped.
        /// </summary>
        internal void RaiseStop(byte serial)
        {
            // A stop for an older channel must not end the current one.
            byte expected = NetworkServer.active ? channelSerial : mirrorSerial;
            if (expected == 0 || serial != expected) return;
            stopRequested = true;
        }

        /// <summary>
        /// Overwrites all mirrored values; Bank, Cap, Concentration and Channelling read them when
        /// not the server.
        /// </summary>
        internal void AcceptMirror(float bankHp, float cap, float c, bool running, byte serial)
        {
            mirrorBank = bankHp;
            mirrorCap = cap;
            mirrorConcentration = c;
            mirrorChannelling = running;
            mirrorSerial = serial;
        }

        // The reservoir cap in health.
        float ServerCap()
        {
            JujutsuReverseProfile current = Profile;
            HealthComponent health = body ? body.healthComponent : null;
            if (current == null || !health) return 0f;
            return current.BankCap * health.fullCombinedHealth;
        }

        // Server: banks a share of the health lost to a hit.
        void CreditServer(float lost, DamageInfo damageInfo)
        {
            JujutsuReverseProfile current = Profile;
            if (current == null || lost <= 0f) return;
            float fill = lost * current.BankFill;
            if (fill <= 0f) return;
            lastHitAt = Time.time;
            float cap = ServerCap();
            if (channelling)
            {
                pending = Mathf.Min(cap, pending + fill);
                // Concentration slips on a bite only, not on a trickle's every tick.
                if (Bites(damageInfo)) concentration = Mathf.Max(0f, concentration - HitBite);
                else if (!loggedSpared)
                {
                    loggedSpared = true;
                    Plugin.Log?.LogInfo("rct: tick banked without a bite body=" +
                        (body ? body.GetDisplayName() : name) +
                        " dot=" + (damageInfo != null ? damageInfo.dotIndex.ToString() : "?") +
                        " report=once-per-body");
                }
            }
            else bank = Mathf.Min(cap, bank + fill);
            if (loggedCredit) return;
            loggedCredit = true;
            GameObject attacker = damageInfo != null ? damageInfo.attacker : null;
            Plugin.Log?.LogInfo(
                "rct: banked body=" + (body ? body.GetDisplayName() : name) +
                " credited=" + fill.ToString("0.#") + " lost=" + lost.ToString("0.#") +
                " from=" + (attacker ? attacker.name : "?") + " report=once-per-body");
        }

        // Direct hits bite; damage-over-time ticks and later delayed second halves do not.
        static bool Bites(DamageInfo damageInfo)
        {
            if (damageInfo == null) return true;
            if (damageInfo.dotIndex != DotController.DotIndex.None) return false;
            return !damageInfo.delayedDamageSecondHalf || damageInfo.firstHitOfDelayedDamageSecondHalf;
        }

        // Server: outside heals are paid from prepaid first, then from the reserve.
        internal void DebitServer(float amount)
        {
            if (amount <= 0f) return;
            if (prepaid > 0f)
            {
                float refund = Mathf.Min(prepaid, amount);
                prepaid = Mathf.Max(0f, prepaid - refund);
                amount -= refund;
                if (amount <= 0f) return;
            }
            if (channelling)
            {
                float taken = Mathf.Min(snapshot, amount);
                snapshot = Mathf.Max(0f, snapshot - taken);
                amount -= taken;
                if (amount > 0f) pending = Mathf.Max(0f, pending - amount);
            }
            else bank = Mathf.Max(0f, bank - amount);
        }

        /// <summary>
        /// The original TakeDamage always runs. Health plus shield is measured around it only on
        /// the server, for a hit from another team not rejected, on a body with a profile and not
        /// already inside its own TakeDamage. A failed measurement only skips the credit.
        /// </summary>
        static void Credit(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self,
                              DamageInfo damageInfo)
        {
            JujutsuReverseCursed credited = null;
            float before = 0f;
            try
            {
                if (active > 0 && NetworkServer.active && self && self.body && damageInfo != null &&
                    !damageInfo.rejected && FromAnotherTeam(self, damageInfo))
                {
                    JujutsuReverseCursed carry = self.body.GetComponent<JujutsuReverseCursed>();
                    if (carry != null && carry.Profile != null && carry.damageDepth == 0)
                    {
                        credited = carry;
                        before = self.health + self.shield;
                    }
                }
            }
            catch (Exception ex)
            {
                credited = null;
                Plugin.Log?.LogWarning("rct: blow measure failed damage=unaffected ex=" + ex);
            }
            if (credited != null) credited.damageDepth++;
            // The finally restores the depth even if the original throws, so later hits are still
            // credited.
            try { original(self, damageInfo); }
            finally { if (credited != null) credited.damageDepth--; }
            if (credited == null) return;
            try
            {
                if (self) credited.CreditServer(before - (self.health + self.shield), damageInfo);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("rct: blow bank failed ex=" + ex); }
        }

        /// <summary>
        /// Damage without an attacker, or without team components on either side, is not banked.
        /// </summary>
        static bool FromAnotherTeam(HealthComponent self, DamageInfo damageInfo)
        {
            GameObject attacker = damageInfo.attacker;
            if (!attacker) return false;
            TeamComponent from = attacker.GetComponent<TeamComponent>();
            TeamComponent to = self.body ? self.body.teamComponent : null;
            return from && to && from.teamIndex != to.teamIndex;
        }

        /// <summary>
        /// Only non-regen heals on the server are measured, and the channel's own self-heal is
        /// skipped. The reserve is debited by the health and shield actually gained, and the
        /// original's return value passes through unchanged.
        /// </summary>
        static float DebitHeal(On.RoR2.HealthComponent.orig_Heal original, HealthComponent self, float amount,
                                      ProcChainMask procChainMask, bool nonRegen)
        {
            JujutsuReverseCursed carried = null;
            float before = 0f;
            try
            {
                if (active > 0 & nonRegen && NetworkServer.active && self && self.body)
                {
                    JujutsuReverseCursed target = self.body.GetComponent<JujutsuReverseCursed>();
                    if (target != null && !target.healingSelf)
                    {
                        carried = target;
                        before = self.health + self.shield;
                    }
                }
            }
            catch (Exception ex)
            {
                carried = null;
                Plugin.Log?.LogWarning("rct: heal measure failed heal=unaffected ex=" + ex);
            }
            float applied = original(self, amount, procChainMask, nonRegen);
            if (carried == null) return applied;
            try
            {
                if (self) carried.DebitServer(self.health + self.shield - before);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("rct: heal debit failed ex=" + ex); }
            return applied;
        }

        /// <summary>
        /// One strip slot when the body has a profile, none otherwise.
        /// </summary>
        int IJujutsuSkillStrip.StripSlotCount { get { return Profile != null ? 1 : 0; } }

        /// <summary>
        /// Available needs both CanBegin and enough energy for the slot. The gauge shows reserve
        /// over cap, or -1 with no cap; the stock text floors the reserve, so 37.8 shows 37, and is
        /// hidden below 1.
        /// </summary>
        JujutsuStripSlot IJujutsuSkillStrip.GetStripSlot(int index)
        {
            JujutsuReverseProfile p = Profile;
            float cap = Cap;
            float current = Bank;
            string why;
            return new JujutsuStripSlot
            {
                Icon = p != null ? p.Icon : null,
                Bind = JujutsuInput.Describe(JujutsuConfig.RctKey),
                ShortName = "RCT",
                Accent = p != null ? p.Accent : Reversed,
                Available = CanBegin(out why) && CursedEnergySkillDef.CanAfford(slot),
                OverlayText = null,
                // Focus while channelling, otherwise none.
                ChargeFraction = Channelling ? Concentration : -1f,
                StockText = current >= 1f ? Mathf.FloorToInt(current).ToString() : null,
                GaugeFraction = cap > 0f ? current / cap : -1f,
                GaugeColour = Reversed,
            };
        }
    }
}
