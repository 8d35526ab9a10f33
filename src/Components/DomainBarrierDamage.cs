/*
 * Refuses damage on the server when a standing domain wall divides the struck body from the
 * attacker or inflictor. It does this by hooking HealthComponent.TakeDamage,
 * DotController.InflictDot, BulletAttack.ProcessHit and FireSingle, and the OverlapAttack hurt box
 * filter. Each hook asks DomainBarrier which room divides the two ends; when one does, the blow is
 * dropped, the wall is rippled through Ripple, and FirstFor lets one INFO line per room and kind
 * through. Init must run to install the hooks, with the TakeDamage one deferred until the game has
 * loaded. Shared statics link the hooks: lastRefused pairs Judge with Refuse, and
 * bulletStoppedShort carries ProcessHit's outcome back to the enclosing FireSingle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Refuses damage across a standing domain wall: blows, DoTs, bullet hits, melee
    /// hits and bullet tracers stop at the wall, which ripples on every refusal.
    /// </summary>
    internal static class DomainBarrierDamage
    {
        /// <summary>
        /// Passed as judgedBy from Refuse, so the first-refusal log names the TakeDamage hook
        /// instead of the caller member name.
        /// </summary>
        const string HookJudge = "hook";
        /// <summary>
        /// Once a reported set holds this many rooms, FirstFor drops those no longer standing
        /// before adding; with fewer, nothing is pruned.
        /// </summary>
        const int ReportedRoomsPrune = 16;
        /// <summary>
        /// Squared length under which Ripple treats a direction as zero and falls back, since
        /// normalising a near-zero vector gives no usable side.
        /// </summary>
        const float MinDirectionSqr = 0.0001f;
        /// <summary>
        /// Floor for the clipped maxDistance in EndAtWall, so a wall right at the muzzle still
        /// leaves the round this much reach instead of almost none.
        /// </summary>
        const float MinClippedReach = 0.05f; // metres; a clipped bullet never reaches shorter

        /// <summary>
        /// One set per kind of refusal, so a room is reported once as a blow, once as melee, once
        /// as a DoT and so on; FirstFor adds to them and prunes them.
        /// </summary>
        static readonly HashSet<DomainRegistry.Room> reportedBlow = new HashSet<DomainRegistry.Room>();
        static readonly HashSet<DomainRegistry.Room> reportedMelee = new HashSet<DomainRegistry.Room>();
        static readonly HashSet<DomainRegistry.Room> reportedDot = new HashSet<DomainRegistry.Room>();
        static readonly HashSet<DomainRegistry.Room> reportedBullet = new HashSet<DomainRegistry.Room>();
        static readonly HashSet<DomainRegistry.Room> reportedClip = new HashSet<DomainRegistry.Room>();
        static readonly HashSet<DomainRegistry.Room> reportedVictim = new HashSet<DomainRegistry.Room>();

        /// <summary>
        /// Guards Init so the hooks are added only once, however often it is called.
        /// </summary>
        static bool initialised;
        /// <summary>
        /// Set before the install is tried, so a failed install is not retried by a later onLoad
        /// call either.
        /// </summary>
        static bool takeDamageInstalled;

        // The blow and victim the Judge last refused.  A repeated judgement of the same
        // pair is refused again without a second ripple or report.
        static DamageInfo lastRefused;
        /// <summary>
        /// Both are cleared in Refuse's finally, so a refusal recorded by an earlier Judge call is
        /// recognised only up to the end of the next TakeDamage call.
        /// </summary>
        static HealthComponent lastRefusedVictim;

        // Set when ProcessHit's original stopped the bullet, so the clip knows the
        // round did not reach the wall.
        static bool bulletStoppedShort;

        /// <summary>
        /// One flag per hook kind, so each failure is warned once and not on every blow; Walled
        /// shares warnedJudge with Judge.
        /// </summary>
        static bool warnedJudge;
        static bool warnedTakeDamage;
        static bool warnedDot;
        static bool warnedBullet;
        static bool warnedClip;
        static bool warnedMelee;
        static bool warnedRipple;

        // Blows that are never refused: damage over time, these damage type flags,
        // the flagged proc and the halves of delayed damage.
        const RoR2.DamageType ExemptTypes = (RoR2.DamageType)0x84200000u;
        /// <summary>
        /// Exempt tests these with a bitwise AND, so a blow carrying any one of the bits is exempt,
        /// not only one carrying all of them.
        /// </summary>
        const RoR2.DamageTypeExtended ExemptExtended = (RoR2.DamageTypeExtended)0x80004000u;
        /// <summary>
        /// Checked through procChainMask.HasProc, so any blow whose chain already holds this proc
        /// passes the wall.
        /// </summary>
        const ProcType ExemptProc = (ProcType)24;

        /// <summary>
        /// Each hook is attempted in its own try, so one that cannot be bound leaves the others
        /// installed and logs what goes unrefused.
        /// </summary>
        internal static void Init()
        {
            if (initialised) return;
            initialised = true;
            // The TakeDamage hook waits until the game has finished loading.
            try { ArmTakeDamage(); }
            catch (Exception ex) { Lost("damage refusal", "no blow is refused but by the pre-readers", ex); }
            try { AddDotHook(); }
            catch (Exception ex) { Lost("DoT refusal", "DoTs go on across a wall", ex); }
            try { AddBulletHitHook(); }
            catch (Exception ex) { Lost("bullet hit skip", "bullets spark and stop across a wall, their damage still refused", ex); }
            try { AddMeleeFilterHook(); }
            catch (Exception ex) { Lost("melee filter", "swings spark and hit-pause across a wall, their damage still refused", ex); }
            try { AddBulletClipHook(); }
            catch (Exception ex) { Lost("bullet clip", "tracers run their full reach across a wall", ex); }
        }

        /// <summary>
        /// Warns that a hook is missing and what follows from that; when Plugin.Log is null nothing
        /// is written.
        /// </summary>
        static void Lost(string hook, string consequence, Exception exception) =>
            Plugin.Log?.LogWarning("domain wall: " + hook + " hook not installed, " + consequence + " ex=" + exception);

        // Each hook is added in its own non-inlined method, so a hook that cannot be
        // bound fails there and is caught in Init.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ArmTakeDamage()
        {
            // If loading is done the hook goes in now; otherwise onLoad installs it, and
            // InstallTakeDamage's own flag stops a second install.
            if (RoR2.RoR2Application.loadFinished) InstallTakeDamage();
            else RoR2.RoR2Application.onLoad += InstallTakeDamage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddDotHook() => On.RoR2.DotController.InflictDot_refInflictDotInfo += RefuseDot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddBulletHitHook() => On.RoR2.BulletAttack.ProcessHit += SkipAcrossWall;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddMeleeFilterHook() => On.RoR2.OverlapAttack.HurtBoxPassesFilter += FilterAcrossWall;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddBulletClipHook() => On.RoR2.BulletAttack.FireSingle += EndAtWall;

        static void InstallTakeDamage()
        {
            if (takeDamageInstalled) return;
            takeDamageInstalled = true;
            // A failure here is only logged, and takeDamageInstalled stays true.
            try
            {
                AddTakeDamageHook();
                // The logged flag shows whether the hook went in at once or from onLoad.
                Plugin.Log?.LogInfo("domain wall: damage refusal installed loadFinished=" +
                                    RoR2.RoR2Application.loadFinished +
                                    " (false = at load, after every plugin's own TakeDamage hook)");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("domain wall: damage refusal not installed, only the pre-readers judge ex=" + ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddTakeDamageHook() => On.RoR2.HealthComponent.TakeDamage += Refuse;

        /// <summary>
        /// The blow judgement.  True means the domain wall stands between the struck
        /// body and the blow's owner; the blow is marked rejected, the wall ripples and
        /// the first refusal per room logs one INFO line.  Called again with the blow
        /// already refused for the same victim it returns true without ripple or report.
        /// </summary>
        internal static bool Judge(HealthComponent victim, DamageInfo damageInfo,
                                   [CallerMemberName] string judgedBy = null)
        {
            try
            {
                // No walls, running as a client, a null blow or a destroyed victim: nothing is
                // judged and the blow lands. Unity's implicit bool on victim also catches
                // destroyed components.
                if (DomainBarrier.WalledCount == 0 || !NetworkServer.active ||
                    damageInfo == null || !victim)
                    return false;

                CharacterBody body = victim.body;
                if (!body) return false;

                // The same DamageInfo for the same victim, already refused: it is marked rejected
                // again but not rippled or logged. A blow judged first by a pre-reader and then by
                // the TakeDamage hook therefore ripples once.
                if (ReferenceEquals(damageInfo, lastRefused) && ReferenceEquals(victim, lastRefusedVictim))
                {
                    damageInfo.rejected = true;
                    return true;
                }
                // Exemption is checked after the repeat test, so a blow already refused stays
                // refused.
                if (Exempt(damageInfo)) return false;

                CharacterBody attackerBody = null;
                GameObject inflictor = null;
                Vector3 blowPoint;
                DomainRegistry.Room room;
                // With an attacker, the wall test is body to body; an attacker object without a
                // CharacterBody, or a victim hurting itself, is never refused.
                if (damageInfo.attacker)
                {
                    attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (!attackerBody || attackerBody == body) return false;
                    blowPoint = attackerBody.corePosition;
                    room = DomainBarrier.Divides(attackerBody, body);
                }
                else
                {
                    // With no attacker, the inflictor's position is used as the blow's origin and
                    // tested against the victim's body; an inflictor that is the victim's own
                    // object is let through.
                    inflictor = damageInfo.inflictor;
                    if (!inflictor || inflictor == victim.gameObject) return false;
                    blowPoint = inflictor.transform.position;
                    room = DomainBarrier.Divides(body, blowPoint);
                }
                if (room == null) return false;

                // rejected is set on the DamageInfo itself, so any later reader of that object
                // sees the refusal too.
                damageInfo.rejected = true;
                lastRefused = damageInfo;
                lastRefusedVictim = victim;

                // Ripples from the attacker's core, or the inflictor's position, to the victim's
                // core. For example, a body outside a wall striking one inside ripples the wall
                // where that segment first crosses it.
                Ripple(room, blowPoint, body.corePosition);
                if (FirstFor(reportedBlow, room))
                    Plugin.Log?.LogInfo("domain wall: first refused blow attacker=" +
                        (attackerBody ? BodyName(attackerBody) : "none inflictor=" + (inflictor ? inflictor.name : "?")) +
                        " victim=" + BodyName(body) + " judgedBy=" + (judgedBy ?? "?") +
                        " room=" + RoomName(room) +
                        " damage=" + damageInfo.damage.ToString("0.#", CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception lets the blow land, and the warning is given only once.
                if (!warnedJudge)
                {
                    warnedJudge = true;
                    Plugin.Log?.LogWarning("domain wall: blow judgement threw, the blow lands ex=" + ex);
                }
                return false;
            }
        }

        /// <summary>
        /// True for any DoT tick, any flagged type bit, the flagged proc, or either half of delayed
        /// damage; such blows are never refused here.
        /// </summary>
        static bool Exempt(DamageInfo damageInfo)
        {
            if (damageInfo.dotIndex != DotController.DotIndex.None) return true;
            DamageTypeCombo combo = damageInfo.damageType;
            if ((combo.damageType & ExemptTypes) != 0 || (combo.damageTypeExtended & ExemptExtended) != 0)
                return true;
            if (damageInfo.procChainMask.HasProc(ExemptProc)) return true;
            return damageInfo.delayedDamageSecondHalf || damageInfo.firstHitOfDelayedDamageSecondHalf;
        }

        // A refused blow never reaches the original TakeDamage; the last refusal is
        // cleared once the hook is done.
        static void Refuse(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            try
            {
                bool refused = false;
                // Judge catches its own exceptions; this catch is for anything that still escapes.
                try { refused = Judge(self, damageInfo, HookJudge); }
                catch (Exception ex)
                {
                    if (!warnedTakeDamage)
                    {
                        warnedTakeDamage = true;
                        Plugin.Log?.LogWarning("domain wall: TakeDamage hook threw, the blow lands ex=" + ex);
                    }
                }
                // A refused blow returns before orig, so the game's TakeDamage never runs for it.
                if (refused) return;
                orig(self, damageInfo);
            }
            finally
            {
                // Cleared even if orig throws, so Judge's repeat check never matches a pair left
                // over from an earlier TakeDamage call.
                lastRefused = null;
                lastRefusedVictim = null;
            }
        }

        static void RefuseDot(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig,
                              ref InflictDotInfo inflictDotInfo)
        {
            // A throwing test leaves refused false, and the DoT is applied.
            bool refused = false;
            try { refused = DotDivided(ref inflictDotInfo); }
            catch (Exception ex)
            {
                if (!warnedDot)
                {
                    warnedDot = true;
                    Plugin.Log?.LogWarning("domain wall: DoT hook threw, the DoT goes on ex=" + ex);
                }
            }
            // Returning without calling orig means the DoT is never applied.
            if (refused) return;
            orig(ref inflictDotInfo);
        }

        /// <summary>
        /// Unlike Judge, this has no exemption list and no repeat memory: every DoT whose attacker
        /// and victim bodies a wall divides is refused and rippled.
        /// </summary>
        static bool DotDivided(ref InflictDotInfo inflictDotInfo)
        {
            // A self-inflicted DoT, or one missing either end object, is left alone.
            if (DomainBarrier.WalledCount == 0 || !NetworkServer.active ||
                !inflictDotInfo.attackerObject || !inflictDotInfo.victimObject ||
                inflictDotInfo.attackerObject == inflictDotInfo.victimObject) return false;
            CharacterBody attacker = inflictDotInfo.attackerObject.GetComponent<CharacterBody>();
            CharacterBody victim = inflictDotInfo.victimObject.GetComponent<CharacterBody>();
            if (!attacker || !victim || attacker == victim) return false;
            DomainRegistry.Room room = DomainBarrier.Divides(attacker, victim);
            if (room == null) return false;

            Ripple(room, attacker.corePosition, victim.corePosition);
            if (FirstFor(reportedDot, room))
                Plugin.Log?.LogInfo("domain wall: first refused dot attacker=" + BodyName(attacker) +
                    " victim=" + BodyName(victim) + " dot=" + inflictDotInfo.dotIndex +
                    " room=" + RoomName(room));
            return true;
        }

        /// <summary>
        /// Skips the hit when a wall divides it from the shot, rippling the wall.
        /// </summary>
        static bool SkipAcrossWall(On.RoR2.BulletAttack.orig_ProcessHit orig, BulletAttack self, ref BulletAttack.BulletHit hitInfo)
        {
            try
            {
                // Returning true skips orig, so this hit is not processed at all, and in
                // keptGoing's terms the round is treated as carrying on.
                if (DomainBarrier.WalledCount > 0 && self != null && hitInfo != null)
                {
                    DomainRegistry.Room room = HitDivided(self, hitInfo);
                    if (room != null)
                    {
                        Ripple(room, hitInfo.ray.origin, hitInfo.point);
                        if (FirstFor(reportedBullet, room))
                            Plugin.Log?.LogInfo("domain wall: first stopped bullet shooter=" + OwnerName(self.owner) +
                                " struck=" + (hitInfo.hitHurtBox ? "body" : "world") + " room=" + RoomName(room));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!warnedBullet)
                {
                    warnedBullet = true;
                    Plugin.Log?.LogWarning("domain wall: bullet hit hook threw, the hit stands ex=" + ex);
                }
            }
            // orig returning false means the round stopped at this hit; bulletStoppedShort tells
            // the enclosing EndAtWall that the round did not reach its clipped end.
            bool keptGoing = orig(self, ref hitInfo);
            if (!keptGoing) bulletStoppedShort = true;
            return keptGoing;
        }

        /// <summary>
        /// Picks the wall test from what is known: body to body when shooter and victim both have
        /// bodies, body to point when only one does, and point to point when neither does. For
        /// example, a bodiless shooter striking world geometry tests the ray origin against
        /// hit.point.
        /// </summary>
        static DomainRegistry.Room HitDivided(BulletAttack attack, BulletAttack.BulletHit hit)
        {
            CharacterBody shooter = attack.owner ? attack.owner.GetComponent<CharacterBody>() : null;
            HealthComponent struck = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            CharacterBody victim = struck ? struck.body : null;
            Vector3 shot = hit.ray.origin;
            DomainRegistry.Room room;
            if (shooter && victim)
            {
                if (shooter == victim) return null;
                room = DomainBarrier.Divides(shooter, victim);
            }
            else if (shooter)
                room = DomainBarrier.Divides(shooter, hit.point);
            else if (victim)
                room = DomainBarrier.Divides(victim, shot);
            else
                room = DomainBarrier.Divides(shot, hit.point);
            if (room != null) return room;
            // A ray whose origin a wall separates from its own shooter is let through without the
            // segment test, which matches MuzzleOnShootersSide leaving such rounds unclipped.
            if (shooter && DomainBarrier.Divides(shooter, shot) != null) return null;

            // Nothing divides the ends directly: the first wall on the segment from
            // the shot to the struck point decides.
            Vector3 victimPoint = victim ? DomainBarrier.Point(victim) : hit.point;
            // When a victim body exists, the segment ends at its DomainBarrier point and not at
            // the hurt box hit point.
            return DomainBarrier.FirstWall(shot, victimPoint, 0f, out _, out room) ? room : null;
        }

        // Melee victims across a wall fail the overlap attack's hurt box filter.
        static bool FilterAcrossWall(On.RoR2.OverlapAttack.orig_HurtBoxPassesFilter orig,
                                     OverlapAttack self, HurtBox hurtBox)
        {
            // The game's filter runs first; a hurt box it already rejects, or any call made while
            // no wall stands, keeps the game's answer unchanged.
            bool accepted = orig(self, hurtBox);
            if (!accepted || DomainBarrier.WalledCount == 0) return accepted;
            try
            {
                // The attacker body comes through WallJudgeOf, which gives null when no wall
                // stands or the attacker object is gone.
                CharacterBody attacker = self != null ? WallJudgeOf(self.attacker) : null;
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                CharacterBody victim = health ? health.body : null;
                DomainRegistry.Room room = DomainBarrier.Divides(attacker, victim);
                if (room == null) return true;

                Ripple(room, attacker.corePosition, victim.corePosition);
                if (FirstFor(reportedMelee, room))
                    Plugin.Log?.LogInfo("domain wall: first skipped melee attacker=" + BodyName(attacker) +
                        " victim=" + BodyName(victim) + " room=" + RoomName(room));
                // False removes this hurt box from the swing, so it gets no hit for this attack.
                return false;
            }
            catch (Exception ex)
            {
                if (!warnedMelee)
                {
                    warnedMelee = true;
                    Plugin.Log?.LogWarning("domain wall: melee filter threw, the swing hits ex=" + ex);
                }
                // If this throws, the game's acceptance stands.
                return true;
            }
        }

        /// <summary>
        /// Shortens a round's reach to the first wall it meets and restores the reach
        /// after the shot; when the round reached the wall, the wall is touched there.
        /// </summary>
        static void EndAtWall(On.RoR2.BulletAttack.orig_FireSingle orig,
                              BulletAttack self, BulletAttack.FireSingleArgs args)
        {
            // reach keeps the full maxDistance to restore later; stop and room hold the wall point
            // and room used for the touch after the shot.
            bool clipped = false;
            float reach = 0f;
            Vector3 stop = Vector3.zero;
            DomainRegistry.Room room = null;
            try
            {
                if (DomainBarrier.WalledCount > 0 && self != null)
                {
                    Ray ray = args.ray;
                    float fullReach = self.maxDistance;
                    // Clips only when the full-length ray meets a wall with a room and the muzzle
                    // is on the shooter's side. For example, maxDistance 200 with a wall 12 metres
                    // out gives 12 for this shot, while a wall 0.01 metres out gives 0.05.
                    if (DomainBarrier.FirstWall(ray.origin, ray.GetPoint(fullReach), 0f,
                                                out stop, out room) &&
                        room != null && MuzzleOnShootersSide(self, ray.origin))
                    {
                        reach = fullReach;
                        self.maxDistance = Mathf.Max(MinClippedReach, Vector3.Distance(ray.origin, stop));
                        clipped = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!warnedClip)
                {
                    warnedClip = true;
                    Plugin.Log?.LogWarning("domain wall: bullet clip threw, the tracer runs its full reach ex=" + ex);
                }
            }

            // The flag is saved and cleared, so this shot's ProcessHit calls start from false;
            // restoring it afterwards keeps an enclosing shot's flag intact if FireSingle calls
            // nest.
            bool wasStopped = bulletStoppedShort;
            bulletStoppedShort = false;
            bool roundReachedWall = false;
            try
            {
                orig(self, args);
                // If no hit stopped the round, it ran its full clipped reach and so reached the
                // wall; if orig throws, this stays false.
                roundReachedWall = clipped && !bulletStoppedShort;
            }
            finally
            {
                bulletStoppedShort = wasStopped;
                // The full reach is restored even on a throw, because maxDistance lives on the
                // BulletAttack and would otherwise stay short for its next FireSingle.
                if (clipped) self.maxDistance = reach;
            }

            if (!roundReachedWall) return;
            try
            {
                // Touches the wall at the clipped end point, which the round reached without being
                // stopped first.
                DomainBarrier.Touch(room, stop);
                if (FirstFor(reportedClip, room))
                    Plugin.Log?.LogInfo("domain wall: first bullet ended on the wall shooter=" + OwnerName(self.owner) +
                        " reach=" + reach.ToString("0.#", CultureInfo.InvariantCulture) + "->" +
                        Vector3.Distance(args.ray.origin, stop).ToString("0.#", CultureInfo.InvariantCulture) +
                        " room=" + RoomName(room));
            }
            catch (Exception ex)
            {
                if (!warnedClip)
                {
                    warnedClip = true;
                    Plugin.Log?.LogWarning("domain wall: bullet wall ripple threw ex=" + ex);
                }
            }
        }

        // Only rounds fired from the shooter's own side of the walls are clipped.
        static bool MuzzleOnShootersSide(BulletAttack attack, Vector3 muzzle)
        {
            // A bodiless owner counts as being on its own side, so its rounds can be clipped.
            CharacterBody shooter = attack.owner ? attack.owner.GetComponent<CharacterBody>() : null;
            return !shooter || DomainBarrier.Divides(shooter, muzzle) == null;
        }

        /// <summary>
        /// The wall between an authoritative attacker and victim, rippled and logged
        /// once per room -- for call sites that test walls themselves because their
        /// attacker is no damageInfo owner.
        /// True means the caller skips the victim.
        /// </summary>
        internal static bool Walled(CharacterBody attacker, CharacterBody victim, string seam)
        {
            // Uses the same body-to-body test as DotDivided, for callers that check victims
            // themselves; unlike Judge it keeps no repeat memory, so each call ripples.
            if (DomainBarrier.WalledCount == 0 || !attacker || !victim || attacker == victim) return false;
            try
            {
                DomainRegistry.Room room = DomainBarrier.Divides(attacker, victim);
                if (room == null) return false;
                Ripple(room, attacker.corePosition, victim.corePosition);
                if (FirstFor(reportedVictim, room))
                    Plugin.Log?.LogInfo("domain wall: first skipped victim attacker=" + BodyName(attacker) +
                        " victim=" + BodyName(victim) + " seam=" + (seam ?? "?") +
                        " room=" + RoomName(room));
                return true;
            }
            catch (Exception ex)
            {
                if (!warnedJudge)
                {
                    warnedJudge = true;
                    Plugin.Log?.LogWarning("domain wall: victim judgement threw, the victim is hit ex=" + ex);
                }
                return false;
            }
        }

        // The attacker's body while any wall stands, otherwise null.
        internal static CharacterBody WallJudgeOf(GameObject attacker)
        {
            // Any non-positive count means no wall stands; even with walls, the lookup gives null
            // for an object without a CharacterBody.
            if (DomainBarrier.WalledCount <= 0 || !attacker) return null;
            return attacker.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// The refusal's acknowledgement: touches the first wall on the segment, or
        /// the room's own border on the struck body's side when no wall lies on it.
        /// </summary>
        internal static void Ripple(DomainRegistry.Room room, Vector3 from, Vector3 to)
        {
            try
            {
                // A wall on the segment is touched where the segment first meets it, whichever
                // room that wall belongs to, even one other than the given room.
                if (DomainBarrier.FirstWall(from, to, 0f, out Vector3 stop, out DomainRegistry.Room crossed) && crossed != null)
                {
                    DomainBarrier.Touch(crossed, stop);
                    return;
                }
                // With no wall on the segment, the touch goes on the room's own border; Centre and
                // Radius are delegates, and a room missing either gets no ripple.
                if (room == null || room.Centre == null || room.Radius == null) return;
                Vector3 centre = room.Centre();
                // Example: with the centre at the origin, radius 10 and the victim at (3,0,4), the
                // direction normalises to (0.6,0,0.8) and the touch lands at (6,0,8). A victim at
                // the centre falls back to the attacker's side, and then to forward.
                Vector3 direction = to - centre; // struck body's side
                if (direction.sqrMagnitude < MinDirectionSqr) direction = from - centre;
                if (direction.sqrMagnitude < MinDirectionSqr) direction = Vector3.forward;
                DomainBarrier.Touch(room, centre + direction.normalized * room.Radius());
            }
            catch (Exception ex)
            {
                if (!warnedRipple)
                {
                    warnedRipple = true;
                    Plugin.Log?.LogWarning("domain wall: refusal ripple threw ex=" + ex);
                }
            }
        }

        // True the first time a room is reported; rooms no longer standing are pruned
        // once the set grows large.
        internal static bool FirstFor(HashSet<DomainRegistry.Room> reported, DomainRegistry.Room room)
        {
            if (room == null) return false;
            // Pruning only at the threshold keeps the usual call cheap; a set can grow past 16
            // while all its rooms still stand.
            if (reported.Count >= ReportedRoomsPrune)
                reported.RemoveWhere(seen => !Standing(seen));
            // Add returns false for a room already present, which is what limits each room to one
            // report.
            return reported.Add(room);
        }

        /// <summary>
        /// Linear search by reference through DomainRegistry.Standing.
        /// </summary>
        static bool Standing(DomainRegistry.Room room)
        {
            IReadOnlyList<DomainRegistry.Room> standing = DomainRegistry.Standing;
            for (int i = 0; i < standing.Count; i++) if (ReferenceEquals(standing[i], room)) return true;
            return false;
        }

        internal static string BodyName(CharacterBody body) =>
            body ? body.GetDisplayName() : "?";

        /// <summary>
        /// Falls back to the object's name when the owner has no CharacterBody.
        /// </summary>
        internal static string OwnerName(GameObject owner)
        {
            if (!owner) return "?";
            CharacterBody body = owner.GetComponent<CharacterBody>();
            return body ? body.GetDisplayName() : owner.name;
        }

        /// <summary>
        /// A room whose Caster is missing or destroyed is logged as "?".
        /// </summary>
        internal static string RoomName(DomainRegistry.Room room) =>
            room != null && room.Caster ? room.Caster.GetDisplayName() : "?";
    }
}
