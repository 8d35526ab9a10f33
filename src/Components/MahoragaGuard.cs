/*
 * Keeps a summoned minion guarding its owner from the server, on a quarter-second check run from
 * FixedUpdate. Each check first settles the owner, then picks one enemy in strict priority:
 * whoever recently hit the summoner, then the summoner's ping order, then the target the AI
 * already holds unless it is vetoed, then the nearest enemy around the summoner. Take writes the
 * pick into BaseAI.currentEnemy. Stand places a post between summoner and pick by rewriting the
 * follow offset, and Servo scales the named skill drivers' move input by the distance to that
 * post. AnswerFor then lets the adaptation component answer for hits on the summoner.
 */
using GojoSatoruMod.States;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Unity runs this FixedUpdate before components at the default order 0 or any order above -9.
    /// </summary>
    [DefaultExecutionOrder(-9)]
    internal sealed class MahoragaGuard : MonoBehaviour
    {
        /// <summary>
        /// Radius around the summoner, not the minion, used by the nearest-enemy search and by the
        /// veto on held targets.
        /// </summary>
        const float GuardRadius = 30f;
        /// <summary>
        /// Seconds a hit on the summoner keeps counting, passed to every MahoragaThreats query.
        /// </summary>
        const float ThreatMemory = 3f;
        /// <summary>
        /// Minimum gap before a live current enemy may be overwritten by a different pick.
        /// </summary>
        const float RetargetInterval = 0.75f;
        const float Standoff = 5f;
        /// <summary>
        /// Servo maps post distance to hold speed: 1.5 m or less gives 0, 5 m or more gives 1; for
        /// example 3.25 m gives (3.25 - 1.5) / 3.5 = 0.5.
        /// </summary>
        const float PostDeadZone = 1.5f;
        const float PostRamp = 5f;
        /// <summary>
        /// closeIn slows over 6 m beyond Standoff + 0.5, never below 0.35; a gap of 8.5 m gives
        /// (8.5 - 5.5) / 6 = 0.5.
        /// </summary>
        const float ApproachRamp = 6f;
        const float MinimumApproachScale = 0.35f;
        const float CheckInterval = 0.25f;
        /// <summary>
        /// A leader target copied this recently means the summoner counts as fighting, which lifts
        /// the veto on far targets.
        /// </summary>
        const float LeaderFollowSeconds = 3f;
        /// <summary>
        /// Fliers more than 8 m above the minion's core are treated as out of reach.
        /// </summary>
        const float FlierCeiling = 8f;
        /// <summary>
        /// Hysteresis for the follow offset: it is rewritten only after turning more than 20
        /// degrees or moving more than 2 m.
        /// </summary>
        const float PostBearing = 20f;
        const float PostJitter = 2f;
        /// <summary>
        /// Share handed to MahoragaThreats.ClaimAnswer when deciding whether to answer for the
        /// summoner.
        /// </summary>
        const float CounterShare = 0.1f;
        internal const float PingOrderSeconds = 8f;
        /// <summary>
        /// Floor on the slash cone's half angle, so a far target still gets at least 4 degrees.
        /// </summary>
        const float SlashBearing = 4f;
        /// <summary>
        /// Each repeated log line is held back for this many seconds.
        /// </summary>
        const float LogInterval = 2f;
        const float GroundProbeUp = 2f;
        const float GroundProbeDown = 8f;

        /// <summary>
        /// Text of the latest decision, rewritten every check and appended to pick announcements.
        /// </summary>
        internal string Reason { get; private set; } = "asleep";
        /// <summary>
        /// Flat distance from the minion to its written post; -1 while there is no body or live
        /// summoner.
        /// </summary>
        internal float PostDistance { get; private set; } = -1f;

        BaseAI ai;
        CharacterMaster master;
        CharacterMaster owner;
        /// <summary>
        /// Fixed time of the next check.
        /// </summary>
        float next;
        /// <summary>
        /// Earliest fixed time at which Take may replace a live enemy.
        /// </summary>
        float nextWrite;
        float nextPickLine;
        float nextDropLine;
        float nextCounterLine;
        /// <summary>
        /// End of the one-second grace for finding an owner; zero until Owned first fails.
        /// </summary>
        float settleAt;
        /// <summary>
        /// Set once the first full check runs, so the armed line is logged only once.
        /// </summary>
        bool armed;
        readonly BullseyeSearch search = new BullseyeSearch();
        bool cached;
        AISkillDriver holdNearSummoner;
        AISkillDriver regroupNear;
        AISkillDriver closeIn;
        /// <summary>
        /// Last offset written to followPattern, kept so small changes can be ignored and
        /// PostDistance measured against it.
        /// </summary>
        Vector3 writtenOffset;
        bool offsetWritten;
        /// <summary>
        /// Last announced pick; Announce is silent while the pick is unchanged.
        /// </summary>
        CharacterBody lastPick;
        /// <summary>
        /// Body the cached adaptation was read from, so a new body triggers a fresh lookup.
        /// </summary>
        CharacterBody adaptedBody;
        MahoragaAdaptation adaptation;
        // Our own ping order: the Mahoraga attacks whatever the summoner pings.
        GameObject lastPinged;
        /// <summary>
        /// False until the first Ordered call records the ping already present.
        /// </summary>
        bool pingPrimed;
        CharacterBody ordered;
        float orderUntil;
        /// <summary>
        /// The ping-order line is logged only for the first order.
        /// </summary>
        bool pingLogged;
        CharacterBody slashed;
        float nextSlashLine;

        void Awake()
        {
            ai = GetComponent<BaseAI>();
            master = GetComponent<CharacterMaster>();
            // Guarding runs only on the server and needs both a BaseAI and a CharacterMaster on
            // this object.
            if (!NetworkServer.active || !ai || !master) { enabled = false; return; }
        }

        void OnDisable()
        {
            // Restores full driver speed so a disabled guard never leaves its drivers throttled.
            Release();
        }

        void Release()
        {
            Loosen(holdNearSummoner);
            Loosen(regroupNear);
            Loosen(closeIn);
        }

        static void Loosen(AISkillDriver driver)
        {
            // 1 is full move input, undoing any scale Servo wrote; null drivers are skipped.
            if (driver) driver.moveInputScale = 1f;
        }

        void FixedUpdate()
        {
            if (Time.fixedTime < next) return;
            next = Time.fixedTime + CheckInterval;
            // Owned can disable this component for good while it returns false.
            if (!Owned()) return;

            CharacterBody body = master.GetBody();
            CharacterBody summoner = owner.GetBody();
            // With no body or a dead summoner, the post is cleared and the drivers are freed to
            // run at full speed.
            if (!body || !summoner || !summoner.healthComponent || !summoner.healthComponent.alive)
            {
                Reason = body ? "summoner-down" : "no-body";
                PostDistance = -1f;
                Release();
                return;
            }

            if (!armed)
            {
                armed = true;
                Plugin.Log.LogInfo("guard: armed summoner=" + summoner.GetDisplayName()
                    + " threatMemory=" + ThreatMemory.ToString("0") + "s standoff=" + Standoff.ToString("0") + "m "
                    + "guardRadius=" + GuardRadius.ToString("0") + "m");
            }

            // Driver lookup happens once, on the first check with a live summoner.
            Cache();

            // Priority runs hit, then ping order, then held target, then nearest; each candidate
            // must pass Reachable first.
            CharacterBody hit = MahoragaThreats.AttackerOf(summoner, ThreatMemory);
            if (!Reachable(body, hit)) hit = null;
            BaseAI.Target target = ai.currentEnemy;
            // The enemy the AI already holds, which may have been copied from the leader.
            CharacterBody copied = target != null && target.gameObject ? target.characterBody : null;
            bool copiedAlive = copied && copied.healthComponent && copied.healthComponent.alive;
            bool fighting = ai.leaderTargetCopied.timeSince < LeaderFollowSeconds;
            CharacterBody chosen;
            // Ordered runs every check even when a hit wins, so ping changes are still tracked.
            CharacterBody order = Ordered(body);
            if (!Reachable(body, order)) order = null;
            if (hit)
            {
                chosen = hit;
                Reason = "hit-summoner name=" + summoner.GetDisplayName()
                    + " ago=" + MahoragaThreats.SinceHit(summoner).ToString("0.#") + "s";
                if (Take(hit)) Announce(hit, summoner, "turned-on");
            }
            else if (order)
            {
                chosen = order;
                Reason = "pinged name=" + summoner.GetDisplayName()
                    + " left=" + (orderUntil - Time.fixedTime).ToString("0.#") + "s";
                if (Take(order)) Announce(order, summoner, "sent-at");
                // Only a ping order can trigger the special.
                Slash(body, order, summoner);
            }
            else if (copiedAlive && !Vetoed(summoner, copied, fighting))
            {
                chosen = copied;
                lastPick = copied;
                Reason = fighting ? "summoner-fighting name=" + summoner.GetDisplayName()
                    : "near-summoner name=" + summoner.GetDisplayName();
            }
            else
            {
                // A vetoed held target is dropped before searching, so the nearest search result
                // can replace it.
                if (copiedAlive) LetGo(summoner, copied);
                CharacterBody near = NearestTo(body, summoner);
                if (near)
                {
                    chosen = near;
                    Reason = "nearest name=" + summoner.GetDisplayName()
                        + " dist=" + Vector3.Distance(summoner.corePosition, near.corePosition).ToString("0.#") + "m";
                    if (Take(near)) Announce(near, summoner, "went-for");
                }
                else
                {
                    chosen = null;
                    Reason = "none-within=" + GuardRadius.ToString("0") + "m name=" + summoner.GetDisplayName();
                    // Clearing lastPick lets the next pick be announced even if it is the same
                    // enemy.
                    lastPick = null;
                }
            }

            // With no pick, Stand falls back to the summoner's aim direction.
            Stand(body, summoner, chosen);
            Servo();
            AnswerFor(body, summoner);
        }

        bool Owned()
        {
            if (owner) return true;
            CharacterMaster link = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            if (link) { owner = link; return true; }
            // The first failure starts a one-second grace for minion ownership to link up.
            if (settleAt <= 0f) { settleAt = Time.fixedTime + 1f; return false; }
            if (Time.fixedTime < settleAt) return false;
            // A Mahoraga that never got an owner keeps the vanilla ai, for good.
            enabled = false;
            Plugin.Log.LogInfo("guard: disabled owner=none targeting=vanilla");
            return false;
        }

        void Cache()
        {
            // Drivers are matched by customName; any missing one stays null and its scaling is
            // skipped in Servo and Loosen.
            if (cached) return;
            cached = true;
            AISkillDriver[] drivers = GetComponents<AISkillDriver>();
            for (int i = 0; i < drivers.Length; i++)
            {
                AISkillDriver driver = drivers[i];
                if (!driver) continue;
                switch (driver.customName)
                {
                    case "holdNearSummoner": holdNearSummoner = driver; break;
                    case "regroupNear": regroupNear = driver; break;
                    case "closeIn": closeIn = driver; break;
                }
            }
            // Missing named drivers are logged and skipped.
            if (!holdNearSummoner || !regroupNear || !closeIn)
                Plugin.Log.LogWarning("guard: drivers missing names="
                    + (holdNearSummoner ? "" : "holdNearSummoner ")
                    + (regroupNear ? "" : "regroupNear ")
                    + (closeIn ? "" : "closeIn ") + "speed=full");
        }

        bool Reachable(CharacterBody body, CharacterBody candidate)
        {
            // A candidate must be alive and at least Revealed to the minion, and within 50 m of
            // the minion's own body.
            if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive) return false;
            if (candidate.GetVisibilityLevel(body) < VisibilityLevel.Revealed) return false;
            if (candidate.isFlying)
            {
                // Fliers are rejected when the AI ignores fliers or when they hover over the
                // ceiling.
                if (ai.ignoreFliers || candidate.corePosition.y - body.corePosition.y > FlierCeiling) return false;
            }
            return Vector3.Distance(candidate.corePosition, body.corePosition) <= 50f;
        }

        bool Vetoed(CharacterBody summoner, CharacterBody enemy, bool copying)
        {
            if (!enemy) return false;
            // A held target within the guard radius, or one that recently threatened the summoner,
            // is never vetoed; a farther one is kept only while the summoner is fighting.
            if (Vector3.Distance(summoner.corePosition, enemy.corePosition) <= GuardRadius) return false;
            if (MahoragaThreats.Threatened(summoner, enemy, ThreatMemory)) return false;
            return !copying;
        }

        // The player's ping, taken as an order for a limited time.
        CharacterBody Ordered(CharacterBody body)
        {
            // Without a player pinger controller there can be no order, and any standing order is
            // dropped.
            PlayerCharacterMasterController player = owner.playerCharacterMasterController;
            PingerController pinger = player ? player.pingerController : null;
            if (!pinger) { ordered = null; return null; }
            PingerController.PingInfo ping = pinger.currentPing;
            GameObject target = ping.targetGameObject;
            if (!pingPrimed)
            {
                // Whatever is pinged when our post starts is old news.
                pingPrimed = true;
                lastPinged = target;
            }
            else if (target != lastPinged)
            {
                lastPinged = target;
                // A changed but inactive ping cancels the standing order.
                if (!ping.active)
                {
                    if (ordered) Plugin.Log.LogInfo("guard: ping order cancelled pick=" + ordered.GetDisplayName()
                        + " by=re-ping");
                    ordered = null;
                }
                else if (target && ai.copyLeaderTarget)
                {
                    CharacterBody candidate = target.GetComponent<CharacterBody>();
                    if (Hostile(body, candidate))
                    {
                        ordered = candidate;
                        orderUntil = Time.fixedTime + PingOrderSeconds;
                        if (!pingLogged)
                        {
                            pingLogged = true;
                            Plugin.Log.LogInfo("Mahoraga ping order: " + candidate.GetDisplayName()
                                + " " + PingOrderSeconds.ToString("0") + " s");
                        }
                    }
                }
            }
            if (!ordered) return null;
            // An order ends when its eight seconds run out, when leader copying turns off, or when
            // the target dies.
            if (Time.fixedTime >= orderUntil || !ai.copyLeaderTarget
                || !ordered.healthComponent || !ordered.healthComponent.alive)
            {
                ordered = null;
                return null;
            }
            return ordered;
        }

        static bool Hostile(CharacterBody body, CharacterBody other)
        {
            // Self, bodies without a team component, and team None never count as hostile.
            if (!other || other == body || !other.teamComponent) return false;
            TeamIndex mine = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            TeamIndex theirs = other.teamComponent.teamIndex;
            return theirs != TeamIndex.None && TeamManager.IsTeamEnemy(mine, theirs);
        }

        CharacterBody NearestTo(CharacterBody body, CharacterBody summoner)
        {
            // Searches from the summoner's core out to GuardRadius with a 180-degree cone, so
            // every direction is covered, sorted nearest first.
            TeamIndex mine = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            search.viewer = body;
            search.searchOrigin = summoner.corePosition;
            search.searchDirection = summoner.transform.forward;
            search.maxDistanceFilter = GuardRadius;
            search.minDistanceFilter = 0f;
            search.maxAngleFilter = 180f;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(mine);
            search.filterByLoS = false;
            search.filterByDistinctEntity = true;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.RefreshCandidates();
            // Removes the minion's own body from the candidates.
            search.FilterOutGameObject(body.gameObject);
            foreach (HurtBox result in search.GetResults())
            {
                HealthComponent health = result ? result.healthComponent : null;
                CharacterBody candidate = health ? health.body : null;
                // The first result that passes Reachable wins, so a close but unreachable enemy is
                // skipped for the next one.
                if (!Reachable(body, candidate)) continue;
                return candidate;
            }
            return null;
        }

        // Retarget, unless the current enemy is alive and was written too recently.
        bool Take(CharacterBody at)
        {
            // Returns true once the AI holds the pick; with no target object it does nothing, and
            // a live different enemy is kept until nextWrite.
            BaseAI.Target current = ai.currentEnemy;
            if (current == null) return false;
            // Holding the pick already only refreshes attention, so the AI keeps it.
            if (current.gameObject == at.gameObject)
            {
                ai.enemyAttention = ai.enemyAttentionDuration;
                return true;
            }
            if (current.gameObject && current.healthComponent && current.healthComponent.alive
                && Time.fixedTime < nextWrite) return false;
            nextWrite = Time.fixedTime + RetargetInterval;
            // Reset clears the old target's state before the new object and hurtbox are written.
            current.Reset();
            current.gameObject = at.gameObject;
            current.bestHurtBox = ai.GetBestHurtBox(at.gameObject);
            ai.enemyAttention = ai.enemyAttentionDuration;
            return true;
        }

        // Fires the special at a pinged target that is in reach and in front.
        void Slash(CharacterBody body, CharacterBody order, CharacterBody summoner)
        {
            // Fires only when the special is ready, the target is within slash length plus
            // standoff, and it lies inside the cone.
            GenericSkill skill = body.skillLocator ? body.skillLocator.special : null;
            if (!skill || !skill.IsReady()) return;
            Vector3 toward = order.corePosition - body.corePosition;
            float dist = toward.magnitude;
            float reach = MahoragaWorldSlashState.Length + MahoragaWorldSlashState.Standoff;
            if (dist > reach) return;
            Vector3 facing = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            facing.y = 0;
            Vector3 bearing = toward;
            bearing.y = 0;
            // Near-zero flat vectors have no usable angle, so no slash is tried.
            if (facing.sqrMagnitude < 0.0001f || bearing.sqrMagnitude < 0.0001f) return;
            float off = Vector3.Angle(facing, bearing);
            // The slab's own half angle, so a target in the cone is one the
            // swing really meets.
            float allow = Mathf.Max(SlashBearing,
                Mathf.Atan2(MahoragaWorldSlashState.Width * 0.5f, Mathf.Max(1f, dist)) * Mathf.Rad2Deg);
            if (off > allow) return;
            // No slash through a barrier.
            if (DomainBarrier.Divides(body, order.corePosition) != null) return;
            if (!skill.ExecuteIfReady()) return;
            // The slash has already fired; only its log line is held back for the same target.
            if (slashed == order && Time.fixedTime < nextSlashLine) return;
            slashed = order;
            nextSlashLine = Time.fixedTime + LogInterval;
            Plugin.Log.LogInfo("guard: slash ordered target=" + order.GetDisplayName()
                + " dist=" + dist.ToString("0.#") + "m bearing=" + off.ToString("0.#") + "deg allowed="
                + allow.ToString("0.#") + "deg" + " summoner=" + summoner.GetDisplayName());
        }

        void LetGo(CharacterBody summoner, CharacterBody enemy)
        {
            string name = enemy.GetDisplayName();
            float dist = Vector3.Distance(summoner.corePosition, enemy.corePosition);
            // Clears the enemy and zeroes attention so the AI drops the far target at once.
            ai.currentEnemy.Reset();
            ai.enemyAttention = 0f;
            lastPick = null;
            if (Time.fixedTime < nextDropLine) return;
            nextDropLine = Time.fixedTime + LogInterval;
            Plugin.Log.LogInfo("guard: let go enemy=" + name + " dist=" + dist.ToString("0.#")
                + "m summoner=" + summoner.GetDisplayName() + " fight=nobody");
        }

        // Redirect the existing follow driver instead of writing a second
        // body velocity.
        void Stand(CharacterBody body, CharacterBody summoner, CharacterBody focus)
        {
            // The post lies on the flat line from the summoner toward the focus, or toward the
            // summoner's aim when there is none.
            Vector3 from = summoner.corePosition;
            Vector3 toward = focus
                ? focus.corePosition - from
                : (summoner.inputBank ? summoner.inputBank.aimDirection : summoner.transform.forward);
            toward.y = 0;
            if (toward.sqrMagnitude < 0.0001f)
            {
                toward = summoner.transform.forward;
                toward.y = 0;
            }
            if (toward.sqrMagnitude < 0.0001f) toward = Vector3.forward;
            toward = toward.normalized;

            float reach = Standoff;
            // A wall inside Standoff pulls the post to 1 m short of it, never past the summoner.
            if (Physics.Raycast(from, toward, out RaycastHit wallHit, Standoff, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wallHit.distance - 1f);
            Vector3 want = from + toward * reach;

            Vector3 up = want + Vector3.up * GroundProbeUp;
            // Probes from 2 m above the post down a total of 10 m to set its height on the ground;
            // on a miss the summoner's height is kept.
            if (Physics.Raycast(up, Vector3.down, out RaycastHit ground, GroundProbeUp + GroundProbeDown,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                want.y = ground.point.y;

            // Only rewrite the offset once it has moved or turned far enough.
            Vector3 offset = want - from;
            // For example, a post that moved 1.5 m and turned 10 degrees is not rewritten, so the
            // follow target does not twitch.
            if (!offsetWritten || (offset - writtenOffset).sqrMagnitude > PostJitter * PostJitter
                || Vector3.Angle(Flat(writtenOffset), Flat(offset)) > PostBearing)
            {
                writtenOffset = offset;
                offsetWritten = true;
                ai.followPattern.targetOffset = offset;
            }

            // Distance is measured to the written post, not to the newest wanted one.
            Vector3 to = from + writtenOffset - body.corePosition;
            to.y = 0;
            PostDistance = to.magnitude;
        }

        static Vector3 Flat(Vector3 value) { value.y = 0; return value; }

        void Servo()
        {
            // Both follow drivers share one scale, so the minion stops moving within the dead zone
            // around its post.
            float hold = Mathf.Clamp01((PostDistance - PostDeadZone) / (PostRamp - PostDeadZone));
            if (holdNearSummoner) holdNearSummoner.moveInputScale = hold;
            if (regroupNear) regroupNear.moveInputScale = hold;
            if (!closeIn) return;
            float scale = 1f;
            // closeIn slows only while it is the dominant driver; otherwise it is reset to full
            // speed.
            if (ai.skillDriverEvaluation.dominantSkillDriver == closeIn)
            {
                float gap = Mathf.Sqrt(Mathf.Max(0f, ai.skillDriverEvaluation.separationSqrMagnitude));
                scale = Mathf.Clamp((gap - (Standoff + 0.5f)) / ApproachRamp, MinimumApproachScale, 1f);
            }
            closeIn.moveInputScale = scale;
        }

        void AnswerFor(CharacterBody body, CharacterBody summoner)
        {
            // Without an adaptation component on the body, nothing is answered.
            MahoragaAdaptation table = Table(body);
            if (!table)
                return;
            CharacterBody attacker;
            // ClaimAnswer decides from the summoner's hits, this share, memory, and an 11 m radius
            // around the minion; only a successful claim reaches the table.
            if (!MahoragaThreats.ClaimAnswer(summoner, CounterShare, ThreatMemory, body.corePosition, 11f, out attacker))
                return;
            table.AnswerForSummoner();
            if (Time.fixedTime < nextCounterLine) return;
            nextCounterLine = Time.fixedTime + LogInterval;
            Plugin.Log.LogInfo("guard: answer asked summoner=" + summoner.GetDisplayName() + " attacker="
                + attacker.GetDisplayName() + " share>=" + CounterShare.ToString("P0") + " radius=11m decision=bank");
        }

        MahoragaAdaptation Table(CharacterBody body)
        {
            // The lookup is redone when the body changes, for example after a new body spawns.
            if (adaptedBody != body)
            {
                adaptedBody = body;
                adaptation = body.GetComponent<MahoragaAdaptation>();
            }
            return adaptation;
        }

        void Announce(CharacterBody pick, CharacterBody summoner, string verb)
        {
            // Any repeat pick is skipped, and a new pick inside the log interval is recorded but
            // not logged.
            if (pick == lastPick) return;
            lastPick = pick;
            if (Time.fixedTime < nextPickLine) return;
            nextPickLine = Time.fixedTime + LogInterval;
            Plugin.Log.LogInfo("guard: " + verb + " pick=" + pick.GetDisplayName()
                + " summoner=" + summoner.GetDisplayName() + " reason=" + Reason);
        }
    }
}
