/*
 * Finds enemies with sphere and capsule overlaps and deals damage to them, with follow-up effects.
 * Overlap helpers return colliders, and FindEnemyHealth turns each one into a live, non-allied
 * HealthComponent, at most once per pass. RedSphere and other callers send every hit through
 * ApplyDamage or ApplyDamageLanded. That path builds a DamageInfo and sends domain hits through
 * MahoragaAdaptation. On a landed hit it draws rate-limited contact visuals, banks fractional
 * procs for bead-corrupted victims, and raises the global on-hit events. All state is static and
 * shared: one overlap buffer, one victim set, the thorns bank, the contact throttles and the
 * once-only log flags.
 */
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using System.Collections.Generic;
using System.Linq;
namespace GojoSatoruMod.States
{
    internal static class GojoDamageUtility
    {
        /// <summary>
        /// Each reported* flag is static, so its log line appears once for the whole session rather
        /// than once per attack.
        /// </summary>
        static bool reportedGrowth;
        static bool reportedUnresolved;
        static bool reportedRejection;
        static bool reportedProcOnce;

        /// <summary>
        /// Every hit force passes through Knockback, so each force written in this class lands at
        /// half size.
        /// </summary>
        internal const float KnockbackScale = 0.5f;

        static bool reportedOnHitFailure;

        /// <summary>
        /// Shared scan buffer returned by OverlapEnemiesNonAlloc. It starts at 256 slots and
        /// doubles on saturation up to 4096, so its contents are overwritten by the next scan.
        /// </summary>
        static Collider[] overlapBuffer = new Collider[256];

        /// <summary>
        /// Size of the thorns bank at which a new pair clears the whole bank.
        /// </summary>
        const int ThornsBankCeiling = 512;
        /// <summary>
        /// Lets float drift such as 0.3+0.3+0.4 = 0.99999 still count as a full proc.
        /// </summary>
        const float ThornsBankSlack = 0.0001f;
        static bool reportedThorns;

        /// <summary>
        /// Reused by RedSphere, which clears it at the start of each call, so only one pass can use
        /// it at a time.
        /// </summary>
        static readonly HashSet<HealthComponent> sphereVictims = new HashSet<HealthComponent>();
        /// <summary>
        /// Maps an attacker/victim instance-id pair to the fractional proc coefficient owed so far.
        /// </summary>
        static readonly Dictionary<long, float> thornsBank = new Dictionary<long, float>();

        /// <summary>
        /// Allocates a new array on every call. It scans only the precise entity layer and ignores
        /// triggers.
        /// </summary>
        internal static Collider[] OverlapEnemies(Vector3 center, float radius)
        {
            return Physics.OverlapSphere(
                center,
                radius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore);
        }

        internal static int OverlapEnemiesNonAlloc(Vector3 center, float radius, out Collider[] colliders)
        {
            // A count equal to the buffer length means the buffer may have been cut short, so the
            // loop grows the buffer and scans again. For example, 256 hits at size 256 triggers a
            // rescan at 512.
            int count;
            while (true)
            {
                count = Physics.OverlapSphereNonAlloc(
                    center,
                    radius,
                    overlapBuffer,
                    LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Ignore);

                if (count < overlapBuffer.Length || overlapBuffer.Length >= 4096) break;

                overlapBuffer = new Collider[overlapBuffer.Length * 2];
                if (!reportedGrowth)
                {
                    reportedGrowth = true;
                    Plugin.Log.LogInfo($"overlap: buffer grew size={overlapBuffer.Length} cause=saturated once");
                }
            }

            if (count >= overlapBuffer.Length)
            {
                // Saturated at the ceiling: Physics fills the buffer and says nothing about
                // the rest, so any scan that reaches this point missed bodies silently.
                Plugin.Log.LogWarning($"overlap: ceiling hit center={center} radius={radius:0.#} max={overlapBuffer.Length} rest=uncounted");
            }

            // The caller gets the shared buffer itself, and only the first count entries are
            // valid.
            colliders = overlapBuffer;
            return count;
        }

        internal static Collider[] OverlapEnemiesBetween(Vector3 start, Vector3 end, float radius)
        {
            return Physics.OverlapCapsule(
                start,
                end,
                radius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore);
        }

        internal static bool TouchesEnemy(
            TeamIndex ownerTeam,
            Vector3 start,
            Vector3 end,
            float radius,
            out Vector3 contact)
        {
            // Stays at end when nothing qualifies. The return value, not contact, tells the caller
            // whether a hit was found.
            contact = end;
            Collider[] colliders = Physics.OverlapCapsule(
                start,
                end,
                radius,
                LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Ignore);

            if (colliders.Length == 0) return false;

            // A local set, so several colliders on one body count once, and the set is not shared
            // with other passes.
            HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
            float closest = float.MaxValue;
            bool found = false;
            bool walled = false;
            for (int index = 0; index < colliders.Length; index++)
            {
                HealthComponent health = FindEnemyHealth(colliders[index], ownerTeam, victims);
                if (!health || !health.body) continue;

                // An enemy behind a domain barrier from start is never chosen, but it marks the
                // sweep as walled so no warning is logged.
                if (DomainBarrier.Divides(health.body, start) != null) { walled = true; continue; }

                Vector3 point = health.body.corePosition;
                // Squared distance is enough for picking the nearest target. Candidates are
                // compared by core position, not by the collider that was touched.
                float distance = (point - start).sqrMagnitude;
                if (distance >= closest) continue;

                closest = distance;
                contact = point;
                found = true;
            }

            // Hit colliders that never resolved to an enemy; reported once.
            if (!found && !walled && !reportedUnresolved)
            {
                reportedUnresolved = true;
                // Indexing colliders[0] is safe because the early return above already handled an
                // empty result.
                Plugin.Log.LogWarning($"contact: no live enemy colliders={colliders.Length} first={DescribeCollider(colliders[0])}");
            }

            return found;
        }

        static readonly HashSet<string> reportedSilent = new HashSet<string>();

        internal static void ReportSilentPass(string label, int colliderCount, int applied, float damage, Vector3 center)
        {
            // A pass that applied at least one hit with positive damage is never reported.
            if (applied > 0 && damage > 0f) return;
            // HashSet.Add returns false for a label seen before, so each label warns at most once.
            if (!reportedSilent.Add(label)) return;

            Plugin.Log.LogWarning(
                $"{label}: dealt nothing center={center} colliders={colliderCount} applied={applied} damage={damage:0.00}");
        }

        internal static void RedSphere(
            GameObject attacker,
            TeamIndex ownerTeam,
            Vector3 centre,
            Vector3 aimDirection,
            float radius,
            float damage,
            bool isCritical,
            float procCoefficient,
            float forceMultiplier,
            string label,
            HashSet<HealthComponent> procOnce = null)
        {
            // Clears the victims left by the previous call, because the set is shared and static.
            sphereVictims.Clear();
            Collider[] colliders = OverlapEnemies(centre, radius);
            // The wall check is prepared once per pass and reused for every victim.
            var wallJudge = DomainBarrierDamage.WallJudgeOf(attacker);

            int applied = 0;
            int walled = 0;
            for (int index = 0; index < colliders.Length; index++)
            {
                HealthComponent health = FindEnemyHealth(colliders[index], ownerTeam, sphereVictims);
                if (!health) continue;

                if (DomainBarrierDamage.Walled(wallJudge, health.body, label))
                {
                    // Taking a walled body out of the set means its other colliders get checked
                    // again, and each of them adds to walled.
                    sphereVictims.Remove(health);
                    walled++;
                    continue;
                }

                Vector3 direction = health.body.corePosition - centre;
                // A victim at the centre has no usable radial direction, so it is pushed along the
                // aim direction instead.
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = aimDirection;
                }

                float spread = procCoefficient;
                // procOnce belongs to the caller and lasts across repeat passes. A victim's first
                // pass carries the full proc coefficient and later passes carry zero.
                if (procOnce != null && !procOnce.Add(health))
                {
                    spread = 0f;
                    if (!reportedProcOnce)
                    {
                        reportedProcOnce = true;
                        Plugin.Log.LogInfo($"{label}: repeat pass at zero proc victim={health.body.GetDisplayName()} once");
                    }
                }

                ApplyDamage(
                    attacker,
                    health,
                    damage,
                    direction.normalized * 2600f * forceMultiplier +
                    aimDirection * 900f * forceMultiplier,
                    isCritical,
                    spread,
                    DamageTypeCombo.GenericSecondary,
                    DamageColorIndex.Default,
                    contactTint: GojoAssets.Red,
                    contactProcCoefficient: procCoefficient);
                applied++;
            }

            // Report once per label; a pass stopped only by walls stays quiet.
            if (applied > 0 || walled == 0)
            {
                ReportSilentPass(label, colliders.Length, applied, damage, centre);
            }
        }

        /// <summary>
        /// Builds the diagnostic text for the unresolved-contact warning. Each lookup guards
        /// against destroyed objects, so the method does not throw on a half-torn-down body.
        /// </summary>
        static string DescribeCollider(Collider collider)
        {
            if (!collider) return "<destroyed>";
            HurtBox hurt = collider.GetComponentInParent<HurtBox>();
            HealthComponent health = hurt ? hurt.healthComponent : null;
            CharacterBody body = health ? health.body : null;
            return $"{collider.name}, hurtBox={(hurt ? "yes" : "no")}, health={(health ? "yes" : "no")}, body={(body ? body.name : "none")}, " +
                $"alive={(health && health.alive)}, team={(body && body.teamComponent ? body.teamComponent.teamIndex.ToString() : "none")}";
        }

        /// <summary>
        /// Marks the found victim in the set, so a later collider of the same body returns null. A
        /// body without a TeamComponent counts as an enemy.
        /// </summary>
        internal static HealthComponent FindEnemyHealth(
            Collider collider,
            TeamIndex ownerTeam,
            HashSet<HealthComponent> victims)
        {
            HurtBox hurtBox = collider ? collider.GetComponentInParent<HurtBox>() : null;
            HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
            CharacterBody body = health ? health.body : null;

            if (!health || !health.alive || !body || victims.Contains(health)) return null;
            if (body.teamComponent && body.teamComponent.teamIndex == ownerTeam) return null;

            victims.Add(health);
            return health;
        }

        internal static Vector3 Knockback(Vector3 force) => force * KnockbackScale;
        internal static float Knockback(float force) => force * KnockbackScale;

        /// <summary>
        /// Use this when the caller does not need to know whether the hit landed.
        /// </summary>
        internal static void ApplyDamage(
            GameObject attacker,
            HealthComponent health,
            float damage,
            Vector3 force,
            bool crit,
            float procCoefficient,
            DamageTypeCombo damageType,
            DamageColorIndex damageColorIndex,
            Color? contactTint = null,
            float? contactWeight = null,
            float? contactProcCoefficient = null,
            bool domain = false)
        {
            ApplyDamageLanded(attacker, health, damage, force, crit, procCoefficient, damageType,
                damageColorIndex, contactTint, contactWeight, contactProcCoefficient, domain);
        }

        // True when the hit landed on the victim.
        internal static bool ApplyDamageLanded(
            GameObject attacker,
            HealthComponent health,
            float damage,
            Vector3 force,
            bool crit,
            float procCoefficient,
            DamageTypeCombo damageType,
            DamageColorIndex damageColorIndex,
            Color? contactTint = null,
            float? contactWeight = null,
            float? contactProcCoefficient = null,
            bool domain = false)
        {
            // Returns false for a missing attacker, victim or body before any damage or events.
            if (!attacker || !health || !health.body) return false;

            CharacterBody body = health.body;

            // Position, foot and scale are read before the damage, in case the hit kills or moves
            // the body.
            Vector3 bestPoint = body.corePosition;
            Vector3 footPoint = body.footPosition;
            float bodyScale = JujutsuFxScale.Of(body, 0.85f);

            // The buff check comes before the damage, so banking uses the victim's state at the
            // moment of the hit. Hits with a full coefficient of 1 or a zero coefficient are never
            // banked.
            bool beadPrimed = procCoefficient > 0f && procCoefficient < 1f &&
                body.HasBuff(DLC2Content.Buffs.EliteBeadCorruption);

            DamageInfo damageInfo = new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                position = health.body.corePosition,
                damage = damage,
                force = Knockback(force),
                crit = crit,
                procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex,
                damageType = damageType,
                inflictedHurtbox = HitHurtBox(body)
            };

            BlackFlash.MarkHostBlow(damageInfo);

            // Rejections are host-side states the client cannot reproduce from the
            // wire message.
            bool willReject = !NetworkServer.active
                || !health.alive
                || health.godMode
                || health.isRepairing
                || body.HasBuff(DLC2Content.Buffs.HiddenRejectAllDamage)
                || (damageInfo.inflictedHurtbox && !damageInfo.inflictedHurtbox.enabled);

            // Mahoraga's soul records adaptation first so domain damage can be absorbed and adaptation
            // still lands.
            if (domain)
            {
                Components.MahoragaAdaptation.TakeDomainDamage(health, damageInfo);
            }
            else
            {
                health.TakeDamage(damageInfo);
            }

            if (damageInfo.rejected)
            {
                if (!reportedRejection)
                {
                    reportedRejection = true;
                    Plugin.Log.LogInfo(
                        $"hit: rejected victim={health.body.GetDisplayName()} onhit={"skipped"} once");
                }
                // A rejected hit skips the contact visuals, thorns banking, on-hit events and
                // elite report.
                return false;
            }
            Contact(attacker, bestPoint, footPoint, bodyScale, damage, force, contactProcCoefficient ?? procCoefficient, damageColorIndex, contactTint, contactWeight);

            GlobalEventManager eventManager = GlobalEventManager.instance;
            // Without the global event manager the hit still counts, but banking and on-hit events
            // are skipped.
            if (!eventManager) return !willReject;

            // Banking runs before the on-hit events, so the proc mask it sets is already in place
            // when handlers read damageInfo.
            if (beadPrimed) BankThorns(attacker, health, procCoefficient, damageInfo);

            // Each event call is wrapped on its own, so a handler that throws in OnHitEnemy does
            // not stop OnHitAll.
            try
            {
                eventManager.OnHitEnemy(damageInfo, health.gameObject);
            }
            catch (System.Exception ex) { ReportOnHitFailure("OnHitEnemy", body, damageInfo, ex); }

            // Bodyless and non-enemy-team listeners alike ride the other event.
            try
            {
                eventManager.OnHitAll(damageInfo, health.gameObject);
            }
            catch (System.Exception ex) { ReportOnHitFailure("OnHitAll", body, damageInfo, ex); }

            ReportEliteHit(attacker, damageInfo);
            return !willReject;
        }

        /// <summary>
        /// Logs only the first failure. The damage has already been dealt by this point, so the
        /// message records that.
        /// </summary>
        static void ReportOnHitFailure(
            string phase, CharacterBody victimBody, DamageInfo damageInfo, System.Exception exception)
        {
            if (reportedOnHitFailure) return;
            reportedOnHitFailure = true;

            Plugin.Log.LogWarning(
                $"hit: {phase} threw victim={(victimBody ? victimBody.GetDisplayName() : "<gone>")} " +
                $"hurtbox={(damageInfo.inflictedHurtbox ? "yes" : "none")} damage=dealt once ex={exception}");
        }

        /// <summary>
        /// Tries the main hurtbox first and falls back to the first enabled hurtbox in the group.
        /// If none is enabled it returns null, and then the disabled-hurtbox check in
        /// ApplyDamageLanded never trips.
        /// </summary>
        static HurtBox HitHurtBox(CharacterBody body)
        {
            HurtBox main = body.mainHurtBox;
            if (main && main.enabled) return main;

            HurtBoxGroup group = body.hurtBoxGroup;
            HurtBox[] hurtBoxes = group ? group.hurtBoxes : null;
            if (hurtBoxes != null)
            {
                foreach (HurtBox hurtBox in hurtBoxes)
                {
                    if (hurtBox && hurtBox.enabled) return hurtBox;
                }
            }

            return null;
        }

        static void BankThorns(GameObject attacker, HealthComponent victim, float procCoefficient, DamageInfo damageInfo)
        {
            // Packs the attacker id into the high 32 bits and the victim id into the low 32 bits.
            // The uint cast stops a negative victim id from sign-extending over the attacker bits.
            long key = ((long)attacker.GetInstanceID() << 32) | (uint)victim.GetInstanceID();
            if (thornsBank.Count >= ThornsBankCeiling && !thornsBank.ContainsKey(key))
            {
                // Two instance ids per pair; a stage's worth can never reach the ceiling,
                // so this only bounds a bank that has somehow stopped draining.
                thornsBank.Clear();
            }
            thornsBank.TryGetValue(key, out float owed);
            owed += procCoefficient;
            // With proc 0.3 the bank reads 0.3, 0.6 and 0.9, and those hits are marked. The fourth
            // hit reaches 1.2, stores 0.2 and is left unmarked, so the strike can fire once per
            // full coefficient.
            if (owed >= 1f - ThornsBankSlack)
            {
                thornsBank[key] = Mathf.Max(0f, owed - 1f);
                return;
            }

            thornsBank[key] = owed;
            // Adding LightningStrikeOnHit to the proc chain mask makes on-hit handlers treat that
            // proc as already spent for this hit.
            damageInfo.procChainMask.AddProc(ProcType.LightningStrikeOnHit);
            if (!reportedThorns)
            {
                reportedThorns = true;
                Plugin.Log.LogInfo($"Twisted thorns: banked victim={victim.body.GetDisplayName()} proc={procCoefficient:0.##} owed={owed:0.##} once");
            }
        }

        static void Contact(
            GameObject attacker,
            Vector3 at,
            Vector3 floor,
            float radius,
            float damage,
            Vector3 force,
            float procCoefficient,
            DamageColorIndex damageColorIndex,
            Color? contactTint,
            float? contactWeight)
        {
            // After one failure, or on a zero-proc hit, no visuals are drawn.
            if (contactFailureLogged || procCoefficient <= 0f) return;
            if (contactWeight.HasValue && contactWeight.Value <= 0f) return;

            try
            {
                CharacterBody self = attacker.GetComponent<CharacterBody>();
                float ownBase = self ? self.damage : 0f;
                // Weight follows the hit's size relative to the attacker's own damage stat.
                // Without a body, or with a damage stat at or below 0.01, the ratio falls back to
                // 1.
                float ratio = ownBase > 0.01f ? damage / ownBase : 1f;
                float weight = Mathf.Min(contactWeight ?? JujutsuFxScale.Weight(ratio), ContactWeightCeiling);
                int frame = Time.frameCount;
                if (frame != contactFrame)
                {
                    contactFrame = frame;
                    contactsThisFrame = 0;
                }
                // At most three contacts draw per frame, whatever their weight.
                if (contactsThisFrame >= ContactsPerFrame) return;
                // A contact below weight 0.5 is dropped if another contact drew less than 0.045 s
                // ago. A contact of 0.5 or more skips that spacing but still counts toward the
                // frame cap.
                if (weight < ContactImportantWeight && Time.time - lastContactAt < ContactInterval) return;
                contactsThisFrame++;
                lastContactAt = Time.time;
                Color tint = contactTint ?? Tint(damageColorIndex);
                // When the force is near zero, the impact faces away from the attacker instead.
                Vector3 direction = force.sqrMagnitude > 0.01f ? force : at - attacker.transform.position;
                JujutsuImpact.Strike(at, direction, tint, radius, weight, true, true);
                // Only contacts weighing 0.55 or more, which the 0.7 cap can reach, add a ground
                // mark at the foot, wider than the strike.
                if (weight >= ContactSurfaceWeight)
                {
                    JujutsuImpact.Surface(floor, Vector3.up, radius * 1.6f, true);
                }
            }
            catch (System.Exception exception)
            {
                contactFailureLogged = true;
                Plugin.Log?.LogWarning($"contact: visuals failed state=off-for-session damage=unaffected ex={exception}");
            }
        }

        static readonly Color PlainContact = new Color(1f, 0.93f, 0.8f, 1f);
        static readonly Color VoidContact = new Color(0.68f, 0.16f, 1f, 1f);
        static readonly Color WeakPointContact = new Color(1f, 0.86f, 0.42f, 1f);

        static float lastContactAt = -999f;
        static int contactFrame = -1;
        // Light contacts are spaced out; heavy ones always show.
        const float ContactInterval = 0.045f;
        // Area sweeps fire every tick; a frame shows only a few contacts.
        const int ContactsPerFrame = 3;
        const float ContactWeightCeiling = 0.7f;
        const float ContactImportantWeight = 0.5f;
        const float ContactSurfaceWeight = 0.55f;
        static int contactsThisFrame;
        // After one failure the contact visuals stay off for the session.
        static bool contactFailureLogged;

        /// <summary>
        /// Picks a contact colour from the damage colour: weak points and void hits get their own,
        /// and every other index uses the plain colour.
        /// </summary>
        static Color Tint(DamageColorIndex damageColorIndex)
        {
            if (damageColorIndex == DamageColorIndex.WeakPoint) return WeakPointContact;
            return damageColorIndex == DamageColorIndex.Void ? VoidContact : PlainContact;
        }

        static bool reportedEliteHit;
        static bool reportedFirstHit;

        // On a rejected hit this never runs.
        static void ReportEliteHit(GameObject attacker, DamageInfo damageInfo)
        {
            // Reads the attacker's own body, so the elite check describes the attacker, not the
            // victim.
            CharacterBody body = attacker.GetComponent<CharacterBody>();
            if (!body) return;

            if (!reportedFirstHit)
            {
                reportedFirstHit = true;
                Plugin.Log.LogInfo(
                    $"hit: first of session via on-hit events proc={damageInfo.procCoefficient} elite={body.isElite} " +
                    $"hurtbox={(damageInfo.inflictedHurtbox ? damageInfo.inflictedHurtbox.name : "none")} once");
            }

            if (reportedEliteHit || !body.isElite) return;
            reportedEliteHit = true;
            Plugin.Log.LogInfo($"hit: elite aspect via OnHitEnemy body={body.GetDisplayName()} proc={damageInfo.procCoefficient} once");
        }
    }
}
