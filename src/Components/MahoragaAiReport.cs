/*
 * Server-side diagnostic logger for the shikigami's AI, on the same object as its BaseAI and
 * CharacterMaster. Once the body has existed for SettleSeconds, it writes three one-time spawn
 * lines: body stats, master settings and hurt boxes. After that, each physics tick counts changes
 * of the AI's dominant skill driver. When Verbose is on, once per Interval it writes one line
 * built from Enemy, Movement, Summoner, Wheel, Guarding and Facing, then resets the counters. When
 * Verbose is off, the counters and deadline are reset every tick, so no stale count carries into a
 * later reporting window.
 */
using System.Text;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Order 100 places this component's callbacks after scripts at the default order of 0. Each
    /// sample therefore sees what those scripts did earlier in the same tick.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class MahoragaAiReport : MonoBehaviour
    {
        /// <summary>
        /// Static, so one switch covers every instance; the spawn announcement is written whether
        /// or not it is set.
        /// </summary>
        internal static bool Verbose;

        private const float Interval = 1f;
        private BaseAI ai;
        private CharacterMaster master;
        private MahoragaGuard guard;
        /// <summary>
        /// Fixed time at which the next periodic report is due; 0 until first set, so a report can
        /// fire on the first sample when Verbose is on from the start.
        /// </summary>
        private float until;
        /// <summary>
        /// Ticks counted in the current window; Report prints 0 flips when this is 0.
        /// </summary>
        private int samples;
        /// <summary>
        /// Number of dominant-driver changes seen since the last reset.
        /// </summary>
        private int flips;
        /// <summary>
        /// Starts null, so the first tick with a non-null dominant driver counts as one flip.
        /// </summary>
        private AISkillDriver previous;

        // Gate the announcement on the body being physically in the world, so the
        // numbers describe the settled body rather than its first frame.
        private const float SettleSeconds = 1f;
        private bool announced;
        /// <summary>
        /// A value of 0 means the settle timer is not armed yet; it is armed on the first tick that
        /// finds a body.
        /// </summary>
        private float settleAt;

        private void Awake()
        {
            // guard may be absent; Guarding reports that case as "guard=none".
            ai = GetComponent<BaseAI>();
            master = GetComponent<CharacterMaster>();
            guard = GetComponent<MahoragaGuard>();

            // Disabled on clients, or when the AI or master it reads from is missing; FixedUpdate
            // relies on both being non-null.
            if (!NetworkServer.active || !ai || !master)
            {
                enabled = false;
            }
        }

        private void FixedUpdate()
        {
            CharacterBody body = master ? master.GetBody() : null;
            // With no body (before spawn or after death), the whole tick is skipped, including
            // driver sampling.
            if (!body)
            {
                return;
            }

            if (!announced)
            {
                if (settleAt <= 0f)
                {
                    // Example: the first tick with a body is at fixedTime 12.0, so settleAt
                    // becomes 13.0 and the announcement happens on the first tick at or after
                    // 13.0.
                    settleAt = Time.fixedTime + SettleSeconds;
                }
                if (Time.fixedTime < settleAt)
                {
                    return;
                }
                announced = true;
                // Sampling continues in the same tick right after announcing.
                Announce(body);
            }

            AISkillDriver dominant = ai.skillDriverEvaluation.dominantSkillDriver;
            // A change to or from null also counts as a flip.
            if (dominant != previous)
            {
                previous = dominant;
                flips++;
            }
            samples++;

            if (!Verbose)
            {
                // Keep the rolling window but never log: restart it every second.
                flips = 0;
                samples = 0;
                // Keeping until one Interval ahead means turning Verbose on waits up to a full
                // second before the first report.
                until = Time.fixedTime + Interval;
                return;
            }

            if (Time.fixedTime < until)
            {
                return;
            }
            // The deadline is measured from the tick that reports, not accumulated, so late ticks
            // do not cause catch-up reports.
            until = Time.fixedTime + Interval;

            Report(body, dominant);
            flips = 0;
            samples = 0;
        }

        // Written once from the settled body, so the config sheet can be read off the
        // log instead of opened in the editor.
        private void Announce(CharacterBody body)
        {
            // Vertical gap from the body's core to its feet; Facing prints the same value each
            // report.
            float feetSink = body.corePosition.y - body.footPosition.y;
            bool hasLeader = ai.leader != null && ai.leader.gameObject;
            // Same formula as the forward raycast reach in Movement: radius plus the distance
            // covered in 0.2 s. Example: radius 2 and moveSpeed 10 give 4; with a sprint
            // multiplier of 1.45, probeSprint is 2 + 2.9 = 4.9.
            float probe = body.radius + body.moveSpeed * 0.2f;
            float probeSprint = body.radius + body.moveSpeed * body.sprintingSpeedMultiplier * 0.2f;
            Plugin.Log.LogInfo(
                "ai: spawned " +
                string.Format("radius={0:0.##} ", body.radius) +
                string.Format("moveSpeed={0:0.##} ", body.moveSpeed) +
                string.Format("accel={0:0.#} ", body.acceleration) +
                string.Format("sprintMult={0:0.##} ", body.sprintingSpeedMultiplier) +
                string.Format("vision={0:0.#} ", body.visionDistance) +
                string.Format("core-foot={0:0.##} ", feetSink) +
                string.Format("aimDamp={0:0.###} ", ai.aimVectorDampTime) +
                string.Format("aimMaxSpeed={0:0.#} ", ai.aimVectorMaxSpeed) +
                "leader=" + (hasLeader ? "yes" : "none") + " " +
                string.Format("probe={0:0.##} ", probe) +
                string.Format("probeSprint={0:0.##}", probeSprint));

            AnnounceMasterSettings();
            AnnounceHurtBoxes(body);
        }

        /// <summary>
        /// The owner is printed as "none" when there is no MinionOwnership or it has no owner
        /// master.
        /// </summary>
        private void AnnounceMasterSettings()
        {
            Plugin.Log.LogInfo(
                "ai: master " +
                string.Format("destroyOnBodyDeath={0} ", master.destroyOnBodyDeath) +
                "dontDestroyOnLoad=" + string.Format("{0} ", Util.IsDontDestroyOnLoad(master.gameObject)) +
                string.Format("hideAllyCard={0} ", master.hideAllyCard) +
                string.Format("copyLeaderTarget={0} ", ai.copyLeaderTarget) +
                "owner=" + (master.minionOwnership && master.minionOwnership.ownerMaster ? master.minionOwnership.ownerMaster.name : "none"));
        }

        private void AnnounceHurtBoxes(CharacterBody body)
        {
            HurtBoxGroup group = body.hurtBoxGroup;
            // A missing group and a group with no array both take the warning path.
            HurtBox[] boxes = group ? group.hurtBoxes : null;
            if (boxes == null)
            {
                Plugin.Log.LogWarning("ai: hurtBoxGroup=none hittable=no");
                return;
            }

            // Each box: where it is relative to the feet, and whether that clears the
            // ~3.6m model.
            StringBuilder sb = new StringBuilder(
                $"ai: hurt boxes count={boxes.Length} " +
                $"feet={body.footPosition.y:0.00} modelHeight=3.63");

            float feet = body.footPosition.y;
            // Null entries are skipped but are still included in the count printed above.
            for (int i = 0; i < boxes.Length; i++)
            {
                HurtBox box = boxes[i];
                if (!box)
                {
                    continue;
                }
                Collider col = box.GetComponent<Collider>();
                string size = "none";
                // Falls back to the box transform's height; when a collider exists, its bounds
                // centre replaces this.
                float above = box.transform.position.y - feet;
                if (col)
                {
                    Bounds b = col.bounds;
                    above = b.center.y - feet;
                    size = $"{b.size.x:0.0}x{b.size.y:0.0}x{b.size.z:0.0}";
                }
                string parent = box.transform.parent ? box.transform.parent.name : "(none)";
                sb.Append($" | {box.name} parent={parent} aboveFeet={above:0.00} size=" + size);
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private void Report(CharacterBody body, AISkillDriver driver)
        {
            // "none" covers both a missing state machine and one with no current state.
            EntityState state = ai.stateMachine ? ai.stateMachine.state : null;
            string stateName = state != null ? state.GetType().Name : "none";
            // With Interval at 1, the rate equals the raw flip count for the window.
            float flipsPerSecond = samples > 0 ? flips / Interval : 0f;
            string driverName = driver ? driver.customName : "none";

            // Sections are separated by " | " in fixed order; the parsers of this log line depend
            // on that order.
            string line =
                "ai: st=" + stateName +
                " drv=" + driverName + " " +
                string.Format("flips={0:0.#}/s | ", flipsPerSecond) +
                Enemy(body) + " | " + Movement(body) + " | " + Summoner(body) + " | " + Wheel(body) + " | " + Guarding() + " | " + Facing(body);

            Plugin.Log.LogInfo(line);
        }

        // What the wheel has earned and whether the opener is on, both visible nowhere else.
        private static string Wheel(CharacterBody body)
        {
            // Slash state is chosen in order: "locked" unless adapted, "noslot" without a special
            // skill, otherwise "ready" or "cd".
            int turns = MahoragaAdaptation.TurnsOf(body);
            GenericSkill slash = body.skillLocator ? body.skillLocator.special : null;
            string state = !MahoragaAdaptation.IsAdapted(body) ? "locked"
                : !slash ? "noslot"
                : slash.IsReady() ? "ready" : "cd";
            // The single-space alternative keeps the separation before "slash=" when the flag is
            // absent.
            string granted = MahoragaAdaptation.Granted(body) ? "+granted " : " ";
            return $"turns={turns}/3" + granted + $"slash={state}";
        }

        private string Guarding()
        {
            // A disabled guard is reported the same as a missing one.
            if (!guard || !guard.enabled)
            {
                return "guard=none";
            }
            float postDistance = guard.PostDistance;
            // A negative PostDistance is printed as "post=n/a".
            return "guard=" + guard.Reason + (postDistance < 0f ? " post=n/a" : $" post={postDistance:0.#}");
        }

        private string Enemy(CharacterBody body)
        {
            BaseAI.Target target = ai.currentEnemy;
            if (target == null || !target.gameObject)
            {
                return "enemy=none";
            }

            string name = target.characterBody ? target.characterBody.GetDisplayName() : target.gameObject.name;
            // Range comes from the skill driver evaluation's separation, with negatives clamped to
            // 0 before the square root; it is not recomputed from positions.
            float distance = Mathf.Sqrt(Mathf.Max(0f, ai.skillDriverEvaluation.separationSqrMagnitude));

            if (!target.GetBullseyePosition(out Vector3 bullseye))
            {
                // Without a bullseye position, only range and line of sight are reported.
                return $"enemy={name} band={distance:0.#} los={(target.hasLoS ? 1 : 0)} bullseye=none";
            }

            InputBankTest input = body.inputBank;
            Vector3 aimOrigin = input ? input.aimOrigin : body.corePosition;
            // -1 marks a missing input bank; in that case the aim origin is the core position.
            float aimError = input ? Vector3.Angle(input.aimDirection, bullseye - aimOrigin) : -1f;

            return $"enemy={name} " +
                   $"band={distance:0.#} " +
                   $"d={(bullseye - aimOrigin).magnitude:0.#} " +
                   $"los={(target.hasLoS ? 1 : 0)} " +
                   $"aimErr={aimError:0}deg";
        }

        private string Movement(CharacterBody body)
        {
            InputBankTest input = body.inputBank;
            Vector3 move = input ? input.moveVector : Vector3.zero;
            // Move and target directions are both flattened, so the angle measures horizontal
            // deviation only.
            move.y = 0f;

            string offAxis = "off=n/a";
            BaseAI.Target target = ai.currentEnemy;
            // "off" stays n/a when the body is not moving, has no target or bullseye, or the
            // target is straight above or below.
            if (move.sqrMagnitude > 0.0001f && target != null && target.gameObject && target.GetBullseyePosition(out Vector3 bullseye))
            {
                Vector3 toTarget = bullseye - body.corePosition;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    offAxis = $"off={Vector3.Angle(move, toTarget):0}deg";
                }
            }

            float reach = body.radius + body.moveSpeed * 0.2f;
            string wall = "none";
            // Casts along the move direction over the same reach as the spawn "probe", against
            // world and character-body layers, ignoring triggers. It reports the first collider
            // hit and its distance.
            if (move.sqrMagnitude > 0.0001f &&
                Physics.Raycast(body.corePosition, move.normalized, out RaycastHit hit, reach,
                    LayerIndex.world.mask | LayerIndex.CommonMasks.characterBodiesOrDefault, QueryTriggerInteraction.Ignore))
            {
                wall = $"{hit.collider.name}@{hit.distance:0.#}";
            }

            // Horizontal speed is printed against moveSpeed, so a body pushing into a wall shows a
            // low first number.
            Vector3 velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            velocity.y = 0f;

            return $"mv={move.magnitude:0.##} " + offAxis + " " +
                   $"probe={reach:0.##} fwdHit={wall} " +
                   $"spd={velocity.magnitude:0.#}/{body.moveSpeed:0.#} " +
                   $"sprint={(body.isSprinting ? 1 : 0)}";
        }

        private string Summoner(CharacterBody body)
        {
            BaseAI.Target leader = ai.leader;
            if (leader == null || !leader.gameObject)
            {
                return "leader=none";
            }
            // Measured between transforms, not core positions.
            float distance = Vector3.Distance(leader.gameObject.transform.position, body.transform.position);
            string name = leader.characterBody ? leader.characterBody.GetDisplayName() : leader.gameObject.name;
            return $"leader={name} dL={distance:0.#}";
        }

        // Pitch and roll of the facing anchor, plus whether the body can be hit at all.
        private string Facing(CharacterBody body)
        {
            CharacterDirection direction = body.characterDirection;
            if (!direction)
            {
                return "dir=none";
            }
            Transform anchor = direction.targetTransform ? direction.targetTransform : body.transform;
            Vector3 euler = anchor.rotation.eulerAngles;
            // DeltaAngle maps Euler angles in 0 to 360 onto -180 to 180; for example, 350 becomes
            // -10.
            float pitch = Mathf.DeltaAngle(0f, euler.x);
            float roll = Mathf.DeltaAngle(0f, euler.z);
            bool grounded = body.characterMotor && body.characterMotor.isGrounded;

            // Which way the MODEL's up actually points, as opposed to the anchor above.
            string upright = "upright=n/a";
            Transform modelTransform = anchor.Find("MahoragaImportedModel");
            if (modelTransform)
            {
                upright = $"upright={modelTransform.forward.y:0.00}";
            }

            // Where the physics body ends relative to its feet, and why a hit may not count.
            float feetMargin = body.corePosition.y - body.footPosition.y;
            HealthComponent health = body.healthComponent;
            string hit = "hittable=yes";
            // Checks run in order and the first match wins. Each buff definition is null-checked
            // before HasBuff.
            if (!health)
            {
                hit = "hittable=NO HEALTH COMPONENT";
            }
            else if (health.godMode)
            {
                hit = "hittable=NO (godMode)";
            }
            else if (RoR2Content.Buffs.HiddenInvincibility && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                hit = "hittable=NO (HiddenInvincibility)";
            }
            else if (RoR2Content.Buffs.Immune && body.HasBuff(RoR2Content.Buffs.Immune))
            {
                hit = "hittable=NO (Immune)";
            }

            return $"pitch={pitch:0}deg roll={roll:0}deg {upright} " +
                   $"core-foot={feetMargin:0.00} {hit} " +
                   $"grounded={(grounded ? 1 : 0)}";
        }
    }
}
