using System.Collections.Generic;
using EntityStates;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Mahoraga's world-cutting slash. After a wind-up that gathers a thin bar along
    /// the cut's line, a long straight slash opens ahead of him, damaging every enemy
    /// between its two ends. The aim is taken once and sent over the wire, so every
    /// client builds the same cut.
    /// </summary>
    public sealed class MahoragaWorldSlashState : MahoragaBaseState, IPosedState
    {
        /// <summary>
        /// The wind-up and the duration below are divided by attack speed in OnEnter. The damage
        /// numbers are not.
        /// </summary>
        public static float WindUp = 0.65f;
        public static float Duration = 1.35f;
        public static float Length = 45f;
        public static float Width = 3.5f;
        public static float DamageCoefficient = 14f;
        public static float Force = 3200f;
        public static float Standoff = 0.5f;

        /// <summary>
        /// These shape Open's 1.9 s run. The front flies out for 0.45 s, then overruns 15 m for
        /// another 0.3 s, with the tail 0.32 * 45 = 14.4 m behind.
        /// </summary>
        const float FlightSeconds = 0.45f;
        const float WindowShare = 0.32f;
        const float OverrunMetres = 15f;
        const float OverrunSeconds = 0.3f;
        const float LeadStandoff = 1.6f;
        const float LeadShare = 0.45f;
        const float EdgeThinning = 0.55f;
        // how far each stroke bows off the cut's chord, which is what makes it arched
        // rather than a flat slab
        const float Bow = 0.16f;

        bool cut;
        float climb;
        /// <summary>
        /// Set by OnDeserialize, so OnEnter does not replace an aim received over the wire with a
        /// local reading.
        /// </summary>
        bool climbFromWire;
        float windUp;
        float duration;

        bool IPosedState.DrivesPose { get { return true; } }
        GojoCpuPose IPosedState.Pose { get { return GojoCpuPose.SwordSlash; } }

        /// The wind-up drives the swing up to the cut's point, and the rest of the
        /// state carries it through.
        float IPosedState.PosePhase
        {
            get
            {
                var span = Mathf.Max(0.01f, duration);
                var life = Mathf.Clamp01(fixedAge / span);
                // Both spans scale with attack speed, so the split stays 0.65 / 1.35 ≈ 0.48 at any
                // speed. The clamp keeps both lerps below from dividing by zero.
                var split = Mathf.Clamp(windUp / span, 0.01f, 0.99f);
                // the phase at which the cut lands
                var cutAt = 0.36083332f;
                return life < split
                    ? Mathf.Lerp(0f, cutAt, life / split)
                    : Mathf.Lerp(cutAt, 1f, (life - split) / (1f - split));
            }
        }

        float IPosedState.PoseBob { get { return 0.05f; } }
        float IPosedState.PosePitch { get { return -12f; } }
        bool IPosedState.HoldsSlashPose { get { return false; } }
        int IPosedState.PosePriority { get { return 40; } }

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.1, so the wind-up can stretch to at most 10x. For
            // example, at attack speed 2 the wind-up is 0.325 s.
            windUp = WindUp / Mathf.Max(0.1f, attackSpeedStat);
            duration = Duration / Mathf.Max(0.1f, attackSpeedStat);
            // an aim that came over the wire is kept; otherwise it is read here
            if (!climbFromWire)
                climb = AimClimb();
            // The wheel turns through the wind-up plus the overrun, so it is still turning as the
            // cut's front runs past its length.
            Wheel()?.Turn(3, windUp + OverrunSeconds);
            JujutsuSfxAssets.PlayHeavyWhoosh(characterBody.corePosition, 0.9f);
            // Velocity is cleared once on entry, not held at zero afterwards.
            if (characterMotor)
                characterMotor.velocity = Vector3.zero;
            Gather();
        }

        /// A thin bar along the cut's line, widening and brightening toward the draw,
        /// so the player has something to dodge.
        void Gather()
        {
            // The shape outlives the sequence by 0.08 s, so it is not removed before its last
            // frame is drawn.
            var gather = Mathf.Max(0.1f, windUp);
            var thread = MahoragaFx.Shape("MahoragaSlashGather", characterBody.corePosition, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Body, gather + 0.08f, JujutsuFxTextures.Blade);
            JujutsuFxSequence.Run(gather)
                .While(t =>
                {
                    if (thread == null || !thread.Alive || !characterBody)
                        return;
                    // The bar is rebuilt from the current core position each tick, while the aim
                    // stays fixed. It follows the body but never turns.
                    var along = Along(climb);
                    var near = characterBody.corePosition + along * Standoff;
                    var k = JujutsuEase.InCubic(t);
                    MahoragaFx.Stroke(thread, near, near + along * Length,
                        Vector3.up, Width * Mathf.Lerp(0.06f, 0.5f, k), Mathf.Lerp(0.25f, 1f, k), 0.02f, 1.1f, 24);
                    thread.Envelope(0.15f + 0.55f * k);
                })
                .Every(0.16f, i =>
                {
                    if (!characterBody)
                        return;
                    // embers drift off ahead of him while he draws
                    JujutsuMotes.Burst(characterBody.corePosition + Facing() * Span(1.4f), Vector3.up,
                        MahoragaFx.Cut, Span(1.2f), JujutsuMoteKind.Ember, 6);
                })
                .At(0.85f, () =>
                {
                    if (!characterBody)
                        return;
                    JujutsuFxLights.Borrow(characterBody.corePosition,
                        Color.Lerp(MahoragaFx.Cut, Color.white, 0.4f), 7f, Span(8f), 0.22f);
                });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This runs on every client as well as the server. Each one builds the cut visuals,
            // and Cut itself returns before any damage when not on the server.
            if (!cut && fixedAge >= windUp)
            {
                cut = true;
                Cut();
            }
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        void Cut()
        {
            if (!characterBody)
                return;

            // Recomputed from the current position with the shared aim: near is 0.5 m ahead and
            // far is 45.5 m.
            var along = Along(climb);
            var near = characterBody.corePosition + along * Standoff;
            var far = near + along * Length;

            // the visuals are built on every client before the server resolves the hit
            Open(near, far, along);
            JujutsuSfxAssets.PlayMeleeHeavy(near);
            JujutsuFxShake.Directional(near, along, 0.7f);
            if (!NetworkServer.active)
                return;

            var hits = GojoDamageUtility.OverlapEnemiesBetween(near, far, Width);
            // One set serves the whole pass and is handed to every FindEnemyHealth call.
            var struck = new HashSet<HealthComponent>();
            var landed = 0;
            // Crit is rolled once, so every victim of one cut is either crit or not.
            var crit = RollCrit();
            // For example, a damageStat of 12 gives 12 * 14 = 168 before the adaptation
            // multiplier.
            var power = damageStat * DamageCoefficient * MahoragaAdaptation.PowerOf(characterBody);
            for (var i = 0; i < hits.Length; i++)
            {
                var victim = GojoDamageUtility.FindEnemyHealth(hits[i], GetTeam(), struck);
                if (!victim)
                    continue;
                landed++;
                // Health is taken before the hit so ReportRefusal can tell whether anything came
                // off.
                var before = victim.combinedHealth;
                // The push follows the facing at the moment of the cut, not the cut's own line.
                GojoDamageUtility.ApplyDamage(gameObject, victim, power, Facing() * Force, crit, 1f,
                    CutFor(victim), DamageColorIndex.Default);
                ReportRefusal(victim, before);
            }
            Toll("world-cutting slash");
            GojoDamageUtility.ReportSilentPass("Mahoraga's world-cutting slash", hits.Length, landed, power, near);
        }

        // The cut ignores armour and blocks; victims that are not player-controlled
        // also take the low-health bonus.
        static DamageTypeCombo CutFor(HealthComponent victim)
        {
            var flags = DamageTypeCombo.GenericSpecial | DamageType.BypassArmor | DamageType.BypassBlock;
            // A victim without a body counts as not player-controlled and gets the bonus.
            var player = victim.body && victim.body.isPlayerControlled;
            return player ? flags : flags | DamageType.BonusToLowHealth;
        }

        // Logs the first few living victims whose health did not drop, with the
        // immunities that could explain it.
        static int refusalsLeft = 8;
        /// <summary>
        /// The counter is static, so the cap of 8 is shared by every slash for the whole session.
        /// After that, refusals go unlogged.
        /// </summary>
        static void ReportRefusal(HealthComponent victim, float before)
        {
            if (refusalsLeft <= 0 || !victim || !victim.body)
                return;
            // Dead victims and drops under 0.01 are not counted as refusals.
            var refused = victim.alive && victim.combinedHealth >= before - 0.01f;
            if (!refused)
                return;

            refusalsLeft--;
            var body = victim.body;
            Plugin.Log.LogInfo("world slash: no damage victim=" + body.GetDisplayName() +
                " godMode=" + victim.godMode + " Immune=" + Count(body, RoR2Content.Buffs.Immune) +
                " HiddenInvincibility=" + Count(body, RoR2Content.Buffs.HiddenInvincibility) +
                " shield=" + victim.shield.ToString("0") + " barrier=" + victim.barrier.ToString("0") +
                (refusalsLeft == 0 ? " cap=8 rest=silent" : string.Empty));
        }

        static int Count(CharacterBody hit, BuffDef buff)
        {
            // A missing buff definition logs as -1 instead of throwing.
            return buff ? hit.GetBuffCount(buff) : -1;
        }

        /// <summary>
        /// Opens the cut. The front runs out to the full length and overruns it, while
        /// the tail trails it by a fixed window, so the wound travels along the line
        /// and thins as it goes. A bright edge rides just past the front, and a scar
        /// stays on the ground along the whole cut while the rest fades.
        /// </summary>
        void Open(Vector3 near, Vector3 far, Vector3 forward)
        {
            // A vertical forward would leave this at zero. The walls would then stop leaning apart
            // but still draw.
            var across = Vector3.Cross(Vector3.up, forward).normalized;
            var mid = Vector3.Lerp(near, far, 0.5f);
            // Weight comes from the base coefficient, not the final power, so visuals do not scale
            // with stats.
            var weight = Weight(DamageCoefficient);
            var life = 1.05f;
            var rest = 1.9f;
            // the swing commits with the cut, so the first frame is the frame it lands
            JujutsuFxHitStop.Hold(characterBody, 0.09f);
            // the flash only plays when the cut is near the camera
            if (MahoragaFx.NearCamera(mid, Length * 1.6f))
                JujutsuFxScreen.Flash(new Color(0.88f, 0.86f, 1f, 0.34f), 0.22f);

            var haze = MahoragaFx.Shape("MahoragaSlashHaze", near, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Haze, life, JujutsuFxTextures.Blade);
            var core = MahoragaFx.Shape("MahoragaSlashCore", near, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Core, life, JujutsuFxTextures.Blade);
            var upper = MahoragaFx.Shape("MahoragaSlashUpper", near, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Body, life, JujutsuFxTextures.Blade);
            var lower = MahoragaFx.Shape("MahoragaSlashLower", near, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Body, life, JujutsuFxTextures.Blade);
            var edge = MahoragaFx.Shape("MahoragaSlashEdge", near, Quaternion.identity,
                Color.Lerp(MahoragaFx.Cut, Color.white, 0.55f),
                JujutsuFxLayer.Core, life, JujutsuFxTextures.Blade);
            var scar = MahoragaFx.Shape("MahoragaSlashScar", near, Quaternion.identity,
                MahoragaFx.Cut, JujutsuFxLayer.Body, rest, JujutsuFxTextures.Streak);

            // the two walls lean away from the chord and rise, so they part
            var lean = across * (Width * 0.6f);
            var rise = Vector3.up * (Width * 0.55f);
            // The flight ends at 0.45 / 1.9 ≈ 0.24 of the run, and the overrun at 0.75 / 1.9 ≈
            // 0.39.
            var flightEnd = Mathf.Clamp01(FlightSeconds / rest);
            var overEnd = Mathf.Clamp01((FlightSeconds + OverrunSeconds) / rest);
            // how far the tail trails the front
            var window = Length * WindowShare;
            JujutsuFxSequence.Run(rest)
                .While(t =>
                {
                    var flight = JujutsuEase.Window(t, 0f, flightEnd);
                    // Ease-out quad: the front covers 75% of the length by the halfway point of
                    // the flight.
                    var arrived = 1f - (1f - flight) * (1f - flight);
                    var over = JujutsuEase.OutCubic(JujutsuEase.Window(t, flightEnd, overEnd));
                    // The front never sits below one width, so the strokes never collapse to zero
                    // length. It tops out at 45 + 15 = 60 m.
                    var front = Mathf.Max(Width, Length * arrived + OverrunMetres * over);
                    var tail = Mathf.Max(0f, front - window);
                    // The strokes are spent by 1.05 / 1.9 ≈ 0.55 of the run. Only the scar lasts
                    // past that.
                    var lived = JujutsuEase.Window(t, 0f, life / rest);
                    var fade = JujutsuEase.Snap(lived, 0.24f);
                    // the wound thins as it overruns and again as it fades
                    var thin = Mathf.Lerp(1f, EdgeThinning, over) * Mathf.Lerp(1f, 0.18f, JujutsuEase.OutCubic(lived));

                    var nearEnd = near + forward * tail;
                    var farEnd = near + forward * front;
                    // the bright edge rides just past the front
                    var leadTail = near + forward * (Mathf.Max(0f, front - window * LeadShare) + LeadStandoff);
                    var leadMark = near + forward * (front + LeadStandoff);

                    MahoragaFx.Stroke(haze, nearEnd, farEnd, Vector3.up,
                        Width * 3.2f * thin, 1f, Bow, 1.3f, 36);
                    MahoragaFx.Stroke(core, nearEnd, farEnd, Vector3.up,
                        Width * 0.34f * thin, 1f, Bow, 0.5f, 36);
                    MahoragaFx.Stroke(upper, nearEnd + lean, farEnd + lean + rise,
                        Vector3.up, Width * 0.5f * thin, 1f, Bow, 0.8f, 28);
                    MahoragaFx.Stroke(lower, nearEnd - lean, farEnd - lean - rise,
                        Vector3.up, Width * 0.5f * thin, 1f, Bow, 0.8f, 28);
                    MahoragaFx.Stroke(edge, leadTail, leadMark,
                        Vector3.up, Width * 0.16f * thin, 1f, Bow, 0.35f, 24);

                    if (haze != null) haze.Envelope(fade * 0.9f);
                    if (core != null) core.Envelope(fade);
                    if (upper != null) upper.Envelope(fade);
                    if (lower != null) lower.Envelope(fade);
                    if (edge != null) edge.Envelope(fade);
                    // the scar covers the ground the front has passed and fades out
                    // over the whole run
                    if (scar != null && scar.Alive)
                    {
                        MahoragaFx.Stroke(scar, near, far, Vector3.up,
                            Width * 0.22f * Mathf.Lerp(1f, 0.35f, JujutsuEase.OutCubic(t)),
                            Mathf.Clamp01(front / Length), 0.02f, 1.4f, 30);
                        // Opacity starts at 0.55 and reaches 0 at the end of the run.
                        scar.Envelope(0.55f * (1f - JujutsuEase.InQuad(t)));
                    }
                })
                .At(0.02f, () =>
                {
                    JujutsuImpact.Cut(near, forward, MahoragaFx.Cut, Length * 0.35f, weight);
                    Lamps(near, mid, weight);
                })
                .At(0.06f, () => Beacons(near, forward, life))
                .At(0.12f, () => Along(near, forward, JujutsuMoteKind.Spark))
                .At(0.26f, () =>
                {
                    Furrow(near, forward);
                    Along(near, forward, JujutsuMoteKind.Dust);
                })
                .At(0.44f, () =>
                    JujutsuMotes.Burst(mid, Vector3.up, MahoragaFx.Cut,
                        Width * 3f, JujutsuMoteKind.Smoke, 0));
        }

        static void Lamps(Vector3 near, Vector3 mid, float weight)
        {
            var flash = Color.Lerp(MahoragaFx.Cut, Color.white, 0.4f);
            JujutsuFxLights.Borrow(near, flash, Mathf.Lerp(9f, 16f, weight), 26f, 0.22f);
            JujutsuFxLights.Borrow(mid, flash, Mathf.Lerp(7f, 13f, weight), 30f, 0.22f);
        }

        // a glare flares at each point as the wound reaches it rather than all at
        // once, so the three lamps follow the cut outward
        static void Beacons(Vector3 near, Vector3 forward, float life)
        {
            for (var i = 1; i <= 3; i++)
            {
                // The beacons sit at 0.25, 0.5 and 0.75 of the length: 11.25, 22.5 and 33.75 m.
                var t = i / 4f;
                var flare = MahoragaFx.Glare("MahoragaSlashBeacon", near + forward * (Length * t),
                    MahoragaFx.Cut, Width * 1.6f, life * 0.7f, 70f * i);
                if (flare == null)
                    continue;
                var size = Width * Mathf.Lerp(3.4f, 1.6f, t);
                // The delay maps each spot to its share of the flight within the flare's 0.735 s
                // life. The last beacon waits 0.75 * 0.612 ≈ 0.46 of it. This spacing is linear,
                // while the front's travel is eased.
                var delay = t * Mathf.Clamp01(FlightSeconds / Mathf.Max(0.01f, life * 0.7f));
                JujutsuFxSequence.Run(life * 0.7f)
                    .While(u =>
                    {
                        if (!flare.Alive)
                            return;
                        var k = JujutsuEase.Window(u, delay, 1f);
                        // The blow-up finishes in the first fifth of each flare's window.
                        var blow = JujutsuEase.OutQuint(Mathf.Clamp01(k * 5f));
                        var out_ = JujutsuEase.Snap(k, 0.2f);
                        flare.Item.transform.localScale = Vector3.one
                            * Mathf.Max(0.01f, size * Mathf.Lerp(0.35f, 1f, blow) * Mathf.Lerp(0.5f, 1f, out_));
                        flare.Envelope(out_);
                    });
            }
        }

        static void Along(Vector3 near, Vector3 forward, JujutsuMoteKind kind)
        {
            for (var i = 0; i < 3; i++)
                JujutsuMotes.Burst(near + forward * (Length * (0.2f + 0.3f * i)),
                    kind == JujutsuMoteKind.Spark ? Vector3.up + forward * 0.4f : Vector3.up,
                    MahoragaFx.Cut, Width * 2f, kind, 0);
        }

        // scorches and scuffs laid on the ground along the cut
        void Furrow(Vector3 near, Vector3 forward)
        {
            // The direction is flattened so the marks run level. If it is almost vertical, the
            // facing is used instead.
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Facing();

            // three scorches along the cut, each placed on its own spot of floor
            for (var i = 0; i < 3; i++)
            {
                // Marks land at 8.1, 22.5 and 36.9 m along the cut.
                var where = near + forward * (Length * (0.18f + 0.32f * i));
                JujutsuFxScorch.Mark(where, MahoragaFx.Cut, Width * 2.2f, 14f, dark: true);
                Scuff(where, Vector3.up, Width * 2f);
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The aim is written with the state so receivers build the same line.
            writer.Write(climb);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Clamped on read, so a received aim stays in 0..1 like a locally read one.
            climb = Mathf.Clamp01(reader.ReadSingle());
            climbFromWire = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
