/*
 * Maps each pose onto a named clip in the loaded library and a time inside that clip. It also
 * holds the helpers around that choice: strike timing tables, idle breaks, held stances, skin
 * lookup and diagnostic logging. TryResolveClip is the entry point when drawing a pose. A held
 * clip overrides everything, a Gojo set tries TryResolveGojoClip next, and otherwise a switch
 * names the clip and takes its time from a strike window, a fixed sweep, a held end, the pose
 * phase or the clock. SampleIndices then turns that time into two neighbouring samples and a blend
 * fraction.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Picks the Sukuna clip a locomotion or combat beat is drawn from.
    /// </summary>
    internal sealed partial class SukunaMixamoAnimationDriver : MonoBehaviour
    {
    /// <summary>
    /// Skin index stored by NotifySkinApplied. CurrentSkin returns it when no skin controller sits
    /// in the parents, and the starting -1 makes HasShinjukuFlight answer false.
    /// </summary>
    int appliedSkin = -1;

    static readonly StrikeWindow[] SukunaFistFightStrikes =
    {
        new StrikeWindow(1.57f, 0.396f, 0.8f),
        new StrikeWindow(0.9f, 0.461f, 0.45f),
        new StrikeWindow(2.73f, 0.576f, 0.86f),
        new StrikeWindow(4.03f, 0.864f, 0.63f)
    };

    /// <summary>
    /// Window for the Stomp pose, whichever set is loaded.
    /// </summary>
    static readonly StrikeWindow YujiStompStrike = new StrikeWindow(0.75f, 0.4f, 0.6f);

    static readonly StrikeWindow SukunaSpinKickStrike = new StrikeWindow(0.73f, 0.346f, 0.374f);

    static readonly StrikeWindow[] TodoFistFightStrikes =
    {
        new StrikeWindow(1.2f, 0.6f, 0.25f),
        new StrikeWindow(1.7f, 0.25f, 0.32f),
        new StrikeWindow(2.33f, 0.32f, 0.33f),
        new StrikeWindow(3f, 0.33f, 0.32f),
        new StrikeWindow(3.63f, 0.32f, 0.15f),
        new StrikeWindow(3.93f, 0.15f, 0.2f),
        new StrikeWindow(4.3f, 0.2f, 0.37f)
    };

    static readonly TodoSwing[] TodoSwings =
    {
        new TodoSwing("PunchJab", 0, new StrikeWindow(0.2f, 0.2f, 0.3f)),
        new TodoSwing("PunchCross", 1, new StrikeWindow(0.3f, 0.3f, 0.34f)),
        new TodoSwing("PunchCross", 3, new StrikeWindow(0.3f, 0.3f, 0.34f)),
        new TodoSwing(null, 3, default(StrikeWindow))
    };

    /// <summary>
    /// Toji's ten swings mix punch, sword and kick clips, each with its own window and a FistFight
    /// window index to fall back to.
    /// </summary>
    static readonly TodoSwing[] TojiSwings =
    {
        new TodoSwing("PunchCross", 0, new StrikeWindow(0.3f, 0.3f, 0.34f)),
        new TodoSwing("SwordAttackStanding", 1, new StrikeWindow(0.41f, 0.41f, 0.2f)),
        new TodoSwing("SwordAttack", 2, new StrikeWindow(0.4f, 0.4f, 0.2f)),
        new TodoSwing("PunchCross", 3, new StrikeWindow(0.3f, 0.3f, 0.34f)),
        new TodoSwing("SwordDraw", 3, new StrikeWindow(1f, 0.6f, 0.2f)),
        new TodoSwing("Kick", 2, new StrikeWindow(0.3f, 0.3f, 0.5f)),
        new TodoSwing("SwordAttackStanding", 0, new StrikeWindow(0.41f, 0.41f, 0.2f)),
        new TodoSwing("SwordAttack", 1, new StrikeWindow(0.4f, 0.4f, 0.2f)),
        new TodoSwing("SwordAttackStanding", 2, new StrikeWindow(0.41f, 0.41f, 0.25f)),
        new TodoSwing("PunchJab", 0, new StrikeWindow(0.2f, 0.07f, 0.3f))
    };

    /// <summary>
    /// Replaces the SpinKick window when the Toji set owns a Kick clip.
    /// </summary>
    static readonly StrikeWindow TojiKickStrike = new StrikeWindow(0.3f, 0.3f, 0.5f);

    /// <summary>
    /// Yuki's four swings. Their leads are shorter than their impact times, so each clip starts
    /// partway in rather than at its first frame.
    /// </summary>
    static readonly TodoSwing[] YukiSwings =
    {
        new TodoSwing("PunchJab", 0, new StrikeWindow(0.2f, 0.19f, 0.3f)),
        new TodoSwing("PunchCross", 1, new StrikeWindow(0.3f, 0.14f, 0.34f)),
        new TodoSwing("Overhand", 2, new StrikeWindow(0.433f, 0.3f, 0.33f)),
        new TodoSwing("GarudaHalo", 3, new StrikeWindow(0.467f, 0.45f, 0.25f))
    };

    static readonly StrikeWindow TodoSpinKickStrike = new StrikeWindow(0.87f, 0.55f, 0.55f);

    /// <summary>
    /// Yuji's two FistFight windows; combo step 1 and every later step use the second.
    /// </summary>
    static readonly StrikeWindow[] YujiFistFightStrikes =
    {
        new StrikeWindow(0.833f, 0.294f, 0.5f),
        new StrikeWindow(1.533f, 0.294f, 0.63f)
    };

    static readonly StrikeWindow YujiSpinKickStrike = new StrikeWindow(0.733f, 0.294f, 0.63f);

    /// <summary>
    /// Resolves poses of a Gojo set from that set's own clip names. It returns false for poses it
    /// does not name, or when the library lacks the named clip, and TryResolveClip then falls
    /// through to the shared switch.
    /// </summary>
    bool TryResolveGojoClip(GojoCpuPose pose, float phase, int comboStep, out AnimationClipData clip, out float sampleTime)
    {
        clip = null;
        sampleTime = 0f;

        string clipName;
        switch (pose)
        {
            case GojoCpuPose.Jump:
            case GojoCpuPose.Fall:
                clipName = "Fall";
                break;
            case GojoCpuPose.Flight:
                clipName = HasShinjukuFlight ? "FlightShinjuku" : "Flight";
                break;
            case GojoCpuPose.FlightCast:
            case GojoCpuPose.Red:
            case GojoCpuPose.Blue:
                clipName = "CastStand";
                break;
            case GojoCpuPose.Heal:
                // Heal is used when present. Otherwise Cast stands in, and it is timed below like
                // any one-shot clip rather than by raw phase.
                clipName = cachedLibrary != null && cachedLibrary.Clips.ContainsKey("Heal") ? "Heal" : "Cast";
                break;
            case GojoCpuPose.Purple:
                clipName = "Purple";
                break;
            case GojoCpuPose.Domain:
                clipName = "Domain";
                break;
            case GojoCpuPose.PunchLeft:
            case GojoCpuPose.PunchRight:
                clipName = "Punch";
                break;
            case GojoCpuPose.SpinKick:
                clipName = "Kick";
                break;
            default:
                return false;
        }

        if (cachedLibrary == null || !cachedLibrary.Clips.TryGetValue(clipName, out clip))
        {
            clip = null;
            return false;
        }

        // Domain plays three clip seconds across the pose: phase 0.5 gives 1.5 s, capped at the
        // clip's length.
        if (pose == GojoCpuPose.Domain)
        {
            sampleTime = Mathf.Min(clip.Duration, Mathf.Clamp01(phase) * 3f);
            return true;
        }

        // These take the pose phase as clip time directly; SampleIndices later wraps or clamps it
        // according to the clip's Loop flag.
        if (pose == GojoCpuPose.Fall || pose == GojoCpuPose.Jump || pose == GojoCpuPose.Flight || clipName == "Heal")
        {
            sampleTime = phase;
            return true;
        }

        float progress = Mathf.Clamp01(phase);
        if (clipName == "Punch")
        {
            // One clip holds the three combo hits in equal thirds.
            int step = Mathf.Clamp(comboStep, 0, 2);
            // Example: a 1.5 s clip, comboStep 1 and progress 0.5 give a third of 0.5 s and a
            // sample at 0.75 s. Steps above 2 stay in the last third.
            float third = clip.Duration / 3f;
            sampleTime = third * (step + progress);
        }
        else
        {
            // Other clips play once across the pose: progress 0.25 of a 2 s clip gives 0.5 s. The
            // clamp below is then a no-op.
            sampleTime = clip.Duration * progress;
        }

        sampleTime = Mathf.Clamp(sampleTime, 0f, clip.Duration);
        return true;
    }

    /// <summary>
    /// Tells whether the shared library holds the clip TryResolveClip would draw for a punch or
    /// spin kick. A Gojo set, or a library not yet loaded, always answers false.
    /// </summary>
    internal bool HasAttackClip(GojoCpuPose pose)
    {
        if (cachedLibrary == null || gojoClipSet)
        {
            return false;
        }

        switch (pose)
        {
            case GojoCpuPose.PunchLeft:
            case GojoCpuPose.PunchRight:
                return cachedLibrary.Clips.ContainsKey("FistFight");
            case GojoCpuPose.SpinKick:
                return cachedLibrary.Clips.ContainsKey("SpinKick");
            default:
                return false;
        }
    }

    string HeldIdleOrNull()
    {
        // An empty request counts as no request at all.
        string held = string.IsNullOrEmpty(HeldIdleClip) ? null : HeldIdleClip;
        // A held stance the library lacks falls through to Idle; the field
        // still holds the request, so it is drawn once the clip is there.
        var drawn = held != null && cachedLibrary != null
                    && cachedLibrary.Clips.ContainsKey(held) ? held : null;

        // Log which stance is drawn, and on whose body, each time it changes.
        if (!string.Equals(drawn, heldIdleReported, StringComparison.Ordinal)
            || !string.Equals(held, heldIdleRequestedReported, StringComparison.Ordinal))
        {
            // Both the drawn and the requested values are remembered, so a change in either one
            // writes exactly one log line.
            heldIdleReported = drawn;
            heldIdleRequestedReported = held;
            Plugin.Log.LogInfo($"idle: held={drawn ?? "none"}"
                + $" body={(transform.root ? transform.root.name : name)}"
                + (held != null && drawn == null ? $" missing={held}" : string.Empty));
        }

        if (drawn != null)
        {
            idleVariantUntil = 0f; // the break yields to what is held
        }
        return drawn;
    }

    /// <summary>
    /// Names the clip for a pose and the time to sample it at. stretched is set when a strike
    /// window or sweep drives the time, and ApplyPose then snaps in with its shortest transition.
    /// ApplyPose calls this only after initialization succeeded, so cachedLibrary is loaded here.
    /// Returns false when the pose has no case or its clip is absent.
    /// </summary>
    bool TryResolveClip(
        GojoCpuPose pose,
        float phase,
        float strength,
        int comboStep,
        float stateDuration,
        float hitPhase,
        out AnimationClipData clip,
        out float sampleTime,
        out bool stretched)
    {
        clip = null;
        sampleTime = 0f;
        stretched = false;

        if (pose != GojoCpuPose.Flight)
        {
            // Climb state lives only across consecutive Flight poses; any other pose resets it, so
            // the next flight starts from Hover.
            climbing = false;
        }

        string clipName;
        bool holdsEnd = false;
        bool rawPhase = false;
        float normalized = phase;
        StrikeWindow? window = null;
        Vector2? sweep = null;

        // A held clip replaces the pose entirely.
        if (holdsClip && cachedLibrary != null
            && cachedLibrary.Clips.TryGetValue(heldClipName, out clip))
        {
            // Held time runs from when the hold began; a frozen hold only
            // sways around its sample.
            float now = Time.time - heldClipStartedAt;
            // Frozen example: sway 0.1 at rate 0.5 swings the sample ±0.1 s about heldClipTime
            // once every 2 s. Unfrozen time advances from heldClipTime at heldClipSpeed, so a loop
            // at speed 0 stays on one frame without sway.
            sampleTime = heldClipFrozen
                ? heldClipTime + Mathf.Sin(now * heldClipSwayRate * 2f * Mathf.PI) * heldClipSway
                : heldClipTime + (now * heldClipSpeed);
            return true;
        }

        // A Gojo-authored set resolves its own clip names first.
        if (gojoClipSet && TryResolveGojoClip(pose, phase, comboStep, out clip, out sampleTime))
        {
            return true;
        }

        switch (pose)
        {
            case GojoCpuPose.Idle:
                // A held stance wins; otherwise ChooseIdleClip may swap an idle break in for Idle.
                clipName = HeldIdleOrNull() ?? ChooseIdleClip("Idle");
                break;
            case GojoCpuPose.Lobby:
                // The configured lobby clip is used when the library has it, else Idle, and either
                // can then be replaced by an idle break.
                clipName = JujutsuConfig.SukunaLobbyClip.Value;
                if (string.IsNullOrWhiteSpace(clipName) || !cachedLibrary.Clips.ContainsKey(clipName))
                {
                    clipName = "Idle";
                }

                clipName = ChooseIdleClip(clipName);
                break;
            case GojoCpuPose.Walk:
                clipName = "Walk";
                break;
            case GojoCpuPose.Sprint:
                clipName = "Run";
                break;
            case GojoCpuPose.RunBackward:
                clipName = "RunBackward";
                break;
            case GojoCpuPose.Fall:
                clipName = "Fall";
                break;
            case GojoCpuPose.PunchLeft:
            case GojoCpuPose.PunchRight:
                // One clip, a strike window per combo hit, so the hit lands
                // on its impact frame.
                clipName = "FistFight";
                StrikeWindow[] strikes = todoClipSet ? TodoFistFightStrikes
                    : yujiClipSet ? YujiFistFightStrikes
                    : SukunaFistFightStrikes;
                // Steps past the table's end reuse its last window; negative steps use the first.
                window = strikes[Mathf.Clamp(comboStep, 0, strikes.Length - 1)];

                // Character sets own a clip per swing; one their library
                // lacks falls back to FistFight and a window of the shared
                // table.
                if (todoClipSet)
                {
                    var todoSwing = TodoSwings[Mathf.Clamp(comboStep, 0, TodoSwings.Length - 1)];
                    bool owned = todoSwing.Clip != null
                                 && cachedLibrary.Clips.ContainsKey(todoSwing.Clip);
                    clipName = owned ? todoSwing.Clip : "FistFight";
                    window = owned ? todoSwing.Window : strikes[
                        Mathf.Clamp(todoSwing.FallbackStrike, 0, strikes.Length - 1)];
                }
                else if (tojiClipSet)
                {
                    // A step of 12 clamps to the tenth entry, a PunchJab whose window starts only
                    // 0.07 s before its impact.
                    var tojiSwing = TojiSwings[Mathf.Clamp(comboStep, 0, TojiSwings.Length - 1)];
                    bool owned = tojiSwing.Clip != null
                                 && cachedLibrary.Clips.ContainsKey(tojiSwing.Clip);
                    clipName = owned ? tojiSwing.Clip : "FistFight";
                    window = owned ? tojiSwing.Window : strikes[
                        Mathf.Clamp(tojiSwing.FallbackStrike, 0, strikes.Length - 1)];
                }
                else if (yukiClipSet)
                {
                    var yukiSwing = YukiSwings[Mathf.Clamp(comboStep, 0, YukiSwings.Length - 1)];
                    bool owned = yukiSwing.Clip != null
                                 && cachedLibrary.Clips.ContainsKey(yukiSwing.Clip);
                    clipName = owned ? yukiSwing.Clip : "FistFight";
                    window = owned ? yukiSwing.Window : strikes[
                        Mathf.Clamp(yukiSwing.FallbackStrike, 0, strikes.Length - 1)];
                }
                break;
            case GojoCpuPose.SpreadFlight:
                clipName = "PlusUltra";
                break;
            case GojoCpuPose.SpinKick:
                clipName = "SpinKick";
                // Each set's SpinKick window; Toji, Yuki and Sukuna sets share
                // SukunaSpinKickStrike unless Toji's Kick takes over below.
                window = todoClipSet ? TodoSpinKickStrike
                    : yujiClipSet ? YujiSpinKickStrike : SukunaSpinKickStrike;

                // Toji's set draws its own standing kick when it has one.
                if (tojiClipSet && cachedLibrary.Clips.ContainsKey("Kick"))
                {
                    clipName = "Kick";
                    window = TojiKickStrike;
                }
                break;
            case GojoCpuPose.Red:
            case GojoCpuPose.Blue:
                clipName = "Slash";
                break;
            case GojoCpuPose.SwordSlash:
                clipName = "SwordSlash";
                // Sweeps the first SwordSlashPlayed seconds, so contact at SwordSlashContact falls
                // at about phase 0.36, which is SwordSlashContactPhase.
                sweep = new Vector2(0f, SwordSlashPlayed);
                break;
            case GojoCpuPose.Crouch:
                clipName = "Crouch";
                // Played once over the pose and left on the last frame from phase 1 onward.
                holdsEnd = true;
                break;
            case GojoCpuPose.Counter:
                clipName = "Counter";
                holdsEnd = true;
                break;
            case GojoCpuPose.Cast:
                clipName = "PiercingBlood";
                break;
            case GojoCpuPose.Heal:
                // The outward clip when it is asked for and present.
                clipName = HealOutward && cachedLibrary.Clips.ContainsKey("HealOut")
                    ? "HealOut" : "Heal";
                // Heal clips take the pose phase as clip time, like the Gojo path.
                rawPhase = true;
                break;
            case GojoCpuPose.Domain:
                // Swept over the first 1.35 s of the clip.
                clipName = "Domain";
                sweep = new Vector2(0f, 1.35f);
                break;
            case GojoCpuPose.Stomp:
                clipName = "Stomp";
                window = YujiStompStrike;
                break;
            case GojoCpuPose.Purple:
                clipName = "Fuga";
                holdsEnd = true;
                break;
            case GojoCpuPose.SprintStop:
                clipName = "SprintStop";
                holdsEnd = true;
                break;
            case GojoCpuPose.BladeSkate:
                clipName = "Skate";
                break;
            // Direction-specific turns, so the body yaws with its feet.
            case GojoCpuPose.RunTurnLeft:
                clipName = "RunTurnLeft";
                break;
            case GojoCpuPose.RunTurnRight:
                clipName = "RunTurnRight";
                break;
            case GojoCpuPose.Flight:
                // Climb speed picks the clip, with separate thresholds for
                // entering and leaving the climb.
                climbing = climbing ? HoverClimbSpeed >= HoverClimbLeave : HoverClimbSpeed > HoverClimbEnter;
                // Entering the climb needs a speed above 2, and staying in it needs at least 1, so
                // a speed of 1.5 keeps whichever state held last frame and the clip does not
                // flicker. HoverClimb falls back to Hover, then Idle.
                clipName = climbing && cachedLibrary.Clips.ContainsKey("HoverClimb")
                    ? "HoverClimb" : cachedLibrary.Clips.ContainsKey("Hover") ? "Hover" : "Idle";
                break;
            default:
                return false;
        }

        // Every name from the switch is checked here. A missing clip refuses the pose, and
        // ApplyPose may then keep the last pose for a moment.
        if (!cachedLibrary.Clips.TryGetValue(clipName, out clip))
        {
            return false;
        }

        if (rawPhase)
        {
            // The pose phase is sampled as clip time as it stands.
            sampleTime = phase;
            return true;
        }

        // Timing sources are tried in order: strike window, sweep, held end, then looping time. A
        // pose sets at most one of the first three.
        if (window.HasValue)
        {
            // Impact frame at the moment this pose's hit lands.
            stretched = true;
            sampleTime = window.Value.Sample(phase, stateDuration, hitPhase);
            return true;
        }

        if (sweep.HasValue)
        {
            // x and y are the first and last clip seconds; phase 0.5 of the Domain sweep samples
            // 0.675 s.
            Vector2 range = sweep.Value;
            stretched = true;
            sampleTime = Mathf.Lerp(range.x, range.y, Mathf.Clamp01(phase));
            return true;
        }

        // normalized equals phase, so the clip reaches its end at phase 1 and holds there.
        if (holdsEnd)
        {
            // Pose phase, played once and held on the last frame.
            sampleTime = Mathf.Clamp01(normalized) * clip.Duration;
        }
        else
        {
            // A tenth of the phase becomes clip time, so phase 5 samples 0.5 s, and SampleIndices
            // wraps it when the clip loops.
            if (IsLocomotion(pose))
            {
                // Locomotion is driven by the pose machine's own phase.
                sampleTime = phase * 0.10f;
                return true;
            }
            // Breaks are timed from when ChooseIdleClip rolled them, so each starts on its first
            // frame and ends when idleVariantUntil passes.
            if (clip.Name.StartsWith(IdleVariantClip, StringComparison.Ordinal))
            {
                // A single pass: the break plays through once at the pace it
                // was authored at.
                sampleTime = Time.time - idleVariantStartedAt;
                return true;
            }
            // Idle and Lobby run slower; the airborne clips slower still,
            // since their pauses are the point.
            float rate = pose == GojoCpuPose.Lobby ? 0.55f
                   : pose == GojoCpuPose.Idle ? 0.72f
                   : pose == GojoCpuPose.Flight ? 0.72f
                   : pose == GojoCpuPose.Fall ? 0.85f : 1f;
            // Absolute time, not pose time, keeps these loops running smoothly across pose
            // changes; at the Lobby rate of 0.55, ten seconds show 5.5 clip seconds.
            sampleTime = Time.time * rate;
        }
        return true;
    }

    /// <summary>
    /// Poses whose clip time comes from pose phase, and the only poses that can feed the lower-body
    /// layer in ApplyPose.
    /// </summary>
    static bool IsLocomotion(GojoCpuPose pose)
    {
        return pose == GojoCpuPose.Walk || pose == GojoCpuPose.Sprint || pose == GojoCpuPose.RunBackward
               || pose == GojoCpuPose.RunTurnLeft || pose == GojoCpuPose.RunTurnRight
               || pose == GojoCpuPose.BladeSkate;
    }

    /// <summary>
    /// Poses whose own clip keeps the legs even while a locomotion layer is wanted; Crouch is
    /// included through the default branch.
    /// </summary>
    static bool OwnsItsLegs(GojoCpuPose pose)
    {
        switch (pose)
        {
            case GojoCpuPose.SpinKick:
            case GojoCpuPose.SprintStop:
            case GojoCpuPose.BladeSkate:
            case GojoCpuPose.SpreadFlight:
                return true;
            default:
                return pose == GojoCpuPose.Crouch;
        }
    }

    /// <summary>
    /// Marks bones the lower layer may replace and that take the body blend rather than the arm
    /// blend: the hips, plus any name containing Leg, Foot or a toe marker.
    /// </summary>
    static bool IsLowerBodyBone(string sourceName)
    {
        return sourceName == "mixamorig:Hips"
               || sourceName.IndexOf("UpLeg", StringComparison.Ordinal) >= 0
               || sourceName.IndexOf("Leg", StringComparison.Ordinal) >= 0
               || sourceName.IndexOf("Foot", StringComparison.Ordinal) >= 0
               || sourceName.IndexOf("ToeBase", StringComparison.Ordinal) >= 0
               || sourceName.IndexOf("Toe_End", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Example: a looping 2 s clip with 61 samples at 2.5 s wraps to 0.5 s, giving position 15,
    /// samples 15 and 16 and phase 0. Without looping it clamps to 2 s, and left and right both
    /// become 60. The Max guards the division for zero-length clips.
    /// </summary>
    static void SampleIndices(AnimationClipData clip, float sampleTime, out int left, out int right, out float phase)
    {
        float duration = Mathf.Max(0.001f, clip.Duration);
        float time = clip.Loop
            ? Mathf.Repeat(sampleTime, duration)
            : Mathf.Clamp(sampleTime, 0f, clip.Duration);
        float position = time / duration * (clip.SampleCount - 1);
        left = Mathf.Clamp(Mathf.FloorToInt(position), 0, clip.SampleCount - 1);
        right = Mathf.Min(left + 1, clip.SampleCount - 1);
        phase = position - left;
    }

    /// <summary>
    /// The idle clip held in place of the chosen one, or null when nothing
    /// is held.
    /// </summary>
    internal string HeldIdleClip { get; set; }

    /// <summary>
    /// Finds the driver under the body's model animator and sets its held idle; a body without one
    /// is left alone. Null or empty clears the hold.
    /// </summary>
    internal static void SetHeldIdle(RoR2.CharacterBody body, string clip)
    {
        var animator = GojoModelAnimator.Find(body);
        var driver = animator ? animator.GetComponent<SukunaMixamoAnimationDriver>() : null;
        if (driver)
        {
            driver.HeldIdleClip = clip;
        }
    }

    /// <summary>
    /// Last drawn and last requested held idle, kept only so that HeldIdleOrNull logs on change.
    /// </summary>
    string heldIdleReported;
    string heldIdleRequestedReported;

    /// <summary>Logs where an arm ended: the named bone's rotation on the
    /// object it resolved to, against the captured rest.</summary>
    void ReportArm(GojoCpuPose pose, string boneName)
    {
        // Matches by target transform name. A native rig carries the mixamorig names, while a
        // retargeted rig carries the mapped names, so there these names find no link and nothing
        // is logged.
        int index = links.FindIndex(l => l.Target && l.Target.name == boneName);
        if (index < 0)
        {
            return;
        }

        Quaternion applied = RelativeRotation(links[index].Target);
        Quaternion rest = links[index].TargetBindRelative;
        Vector3 euler = applied.eulerAngles;
        Vector3 restEuler = rest.eulerAngles;
        Plugin.Log.LogInfo($"arm: pose={pose} bone={boneName} applied="
                                    + $"({euler.x:0}, {euler.y:0}, {euler.z:0}) rest=({restEuler.x:0}, "
                                    + $"{restEuler.y:0}, {restEuler.z:0}) "
                                    + $"delta={Quaternion.Angle(applied, rest):0.0}deg "
                                    + $"body={(transform.root ? transform.root.name : name)}");
    }

    void WriteRelativeRotations(Quaternion[] relative)
    {
        for (int index = 0; index < links.Count; index++)
        {
            BoneLink link = links[index];
            if (link.Target)
            {
                // Turns a container-relative rotation into a local one using the parent's current
                // relative rotation. The result therefore depends on parents being written earlier
                // in the loop, and links follow BoneMap order.
                link.Target.localRotation = link.Target.parent
                    ? Quaternion.Inverse(RelativeRotation(link.Target.parent)) * relative[index]
                    : relative[index];
            }
        }
    }

    /// <summary>
    /// Returns the standing clip or an idle break. Breaks are rolled at most once per
    /// IdleVariantInterval and, once picked, are held for their full length.
    /// </summary>
    string ChooseIdleClip(string standing)
    {
        List<string> variants = IdleVariants();
        if (variants == null || variants.Count == 0)
        {
            return standing;
        }

        // While a break runs, the same break is returned on every frame.
        if (Time.time < idleVariantUntil)
        {
            return currentIdleVariant ?? standing;
        }

        // nextIdleRollAt starts at 0, so the first call rolls at once. Each roll, hit or miss,
        // waits nine seconds for the next, and 45% of rolls pick a break.
        if (Time.time >= nextIdleRollAt)
        {
            nextIdleRollAt = Time.time + IdleVariantInterval;
            if (UnityEngine.Random.value < IdleVariantChance)
            {
                string variant = variants[UnityEngine.Random.Range(0, variants.Count)];
                // A listed name missing from the library ends this roll without a break, and the
                // wait still applies.
                if (!cachedLibrary.Clips.TryGetValue(variant, out AnimationClipData variantClip))
                {
                    return standing;
                }

                currentIdleVariant = variant;
                idleVariantStartedAt = Time.time;
                idleVariantUntil = Time.time + variantClip.Duration;
                return variant;
            }
        }

        return standing;
    }

    /// <summary>
    /// Collects IdleVariant, IdleVariant2, IdleVariant3 and so on, stopping at the first gap: a
    /// library holding IdleVariant, IdleVariant2 and IdleVariant4 yields two breaks. The list is
    /// rebuilt only when animationFileName changes.
    /// </summary>
    List<string> IdleVariants()
    {
        if (cachedLibrary == null)
        {
            return null;
        }

        if (idleVariants != null && string.Equals(idleVariantsFor, animationFileName, StringComparison.Ordinal))
        {
            return idleVariants;
        }

        idleVariants = new List<string>();
        if (cachedLibrary.Clips.ContainsKey(IdleVariantClip))
        {
            idleVariants.Add(IdleVariantClip);
            for (int number = 2; ; number++)
            {
                string variant = IdleVariantClip + number;
                if (!cachedLibrary.Clips.ContainsKey(variant))
                {
                    break;
                }

                idleVariants.Add(variant);
            }
        }

        idleVariantsFor = animationFileName;
        Plugin.Log.LogInfo($"idle breaks: file={animationFileName} breaks="
            + (idleVariants.Count == 0 ? "none" : string.Join(", ", idleVariants)));
        return idleVariants;
    }

    /// <summary>
    /// True when the library cannot draw the pose at all, and ApplyPose then skips its short gap
    /// hold. Locomotion needs Run or Walk, Jump and Fall need Fall, and Flight needs Hover or Idle.
    /// Poses not listed answer false.
    /// </summary>
    bool IsUnanswerable(GojoCpuPose pose)
    {
        if (cachedLibrary == null)
        {
            return true;
        }

        switch (pose)
        {
            case GojoCpuPose.Walk:
            case GojoCpuPose.Sprint:
            case GojoCpuPose.RunBackward:
            case GojoCpuPose.RunTurnLeft:
            case GojoCpuPose.RunTurnRight:
                return !cachedLibrary.Clips.ContainsKey("Run") && !cachedLibrary.Clips.ContainsKey("Walk");
            case GojoCpuPose.Jump:
            case GojoCpuPose.Fall:
                return !cachedLibrary.Clips.ContainsKey("Fall");
            case GojoCpuPose.SprintStop:
                return !cachedLibrary.Clips.ContainsKey("SprintStop");
            case GojoCpuPose.BladeSkate:
                return !cachedLibrary.Clips.ContainsKey("Skate");
            case GojoCpuPose.Flight:
                return !cachedLibrary.Clips.ContainsKey("Hover") && !cachedLibrary.Clips.ContainsKey("Idle");
            default:
                return false;
        }
    }

    /// <summary>
    /// An airborne pose on either side of a transition stretches it to AirborneTransitionDuration.
    /// </summary>
    static bool IsAirborne(GojoCpuPose pose)
    {
        return pose == GojoCpuPose.Fall || pose == GojoCpuPose.Jump || pose == GojoCpuPose.Flight;
    }

    internal bool HasShinjukuFlight
    {
        get
        {
            int skin = CurrentSkin();
            // True only when the current skin's wardrobe model is shinjuku.model and the library
            // holds FlightShinjuku. The log below fires once per distinct pair of skin and answer.
            bool own = skin >= 0
                       && GojoExtraSkins.WardrobeModelForSkin(skin) == "shinjuku.model"
                       && cachedLibrary != null
                       && cachedLibrary.Clips.ContainsKey("FlightShinjuku");
            if (reportedPoses.Add($"authored {skin} {own}"))
            {
                Plugin.Log.LogInfo($"flight clip: body={name} skin={skin} "
                    + "wardrobe=" + (GojoExtraSkins.WardrobeModelForSkin(skin) ?? "none")
                    + " library=" + (cachedLibrary == null ? "not loaded" : "loaded")
                    + " FlightShinjuku=" + (cachedLibrary != null && cachedLibrary.Clips.ContainsKey("FlightShinjuku") ? "present" : "absent")
                    + " use=" + (own ? "own" : "shared Flight"));
            }

            return own;
        }
    }

    /// <summary>
    /// The parent search runs once, found or not. Without a controller, the skin announced through
    /// NotifySkinApplied is used.
    /// </summary>
    int CurrentSkin()
    {
        if (!skinControllerResolved)
        {
            skinControllerResolved = true;
            skinController = GetComponentInParent<RoR2.ModelSkinController>();
        }

        if (!skinController)
        {
            return appliedSkin;
        }

        return skinController.currentSkinIndex;
    }

    internal static void NotifySkinApplied(GameObject root, int skinIndex)
    {
        if (!root)
        {
            return;
        }

        // Inactive children are included, so drivers on disabled models also learn the skin.
        SukunaMixamoAnimationDriver[] drivers = root.GetComponentsInChildren<SukunaMixamoAnimationDriver>(true);
        if (drivers.Length == 0)
        {
            return;
        }

        foreach (SukunaMixamoAnimationDriver driver in drivers)
        {
            driver.appliedSkin = skinIndex;
        }

        Plugin.Log.LogInfo($"skin announced: skin={skinIndex} drivers={drivers.Length} "
            + "root=" + root.name
            + " wardrobe=" + (GojoExtraSkins.WardrobeModelForSkin(skinIndex) ?? "none"));
    }

    /// <summary>
    /// Logs what bind pose each container captured for its arms, and where
    /// its shoulders sit.
    /// </summary>
    void ReportCapturedArms(string[] targetNames, Transform[] targetBones)
    {
        Plugin.Log.LogInfo($"bind captured: owner={DescribeOwner()} " +
                $"{DescribeCapturedBone("mixamorig:LeftArm")} " +
                $"{DescribeCapturedBone("mixamorig:RightArm")} " +
                $"{DescribeCapturedBone("mixamorig:LeftForeArm")}");

        // The bind is container-relative, but the shoulder sockets are not,
        // so the arm positions and the scale chain are logged as well.
        Plugin.Log.LogInfo($"arm placement: owner={DescribeOwner()} " +
            $"{DescribeBoneSide(targetNames, targetBones, "mixamorig:LeftArm")} " +
            $"{DescribeBoneSide(targetNames, targetBones, "mixamorig:RightArm")} " +
            $"scales={DescribeScaleChain()}");
    }

    string DescribeOwner()
    {
        Transform cursor = transform;
        // Climbs until the cursor's parent is the root, returning the root's direct child, or this
        // object itself when it is the root or a child of it.
        while (cursor.parent && cursor.parent.parent)
        {
            cursor = cursor.parent;
        }

        return cursor.name;
    }

    string DescribeBoneSide(string[] targetNames, Transform[] targetBones, string boneName)
    {
        // The position is local to the bone's parent, not to the container.
        string label = boneName.Replace("mixamorig:", string.Empty);
        int count = Mathf.Min(targetNames != null ? targetNames.Length : 0,
                              targetBones != null ? targetBones.Length : 0);
        for (int i = 0; i < count; i++)
        {
            if (string.Equals(targetNames[i], boneName, StringComparison.Ordinal)
                && targetBones[i])
            {
                Vector3 local = targetBones[i].localPosition;
                return $"{label}=({local.x:0.###}, {local.y:0.###}, {local.z:0.###})";
            }
        }

        return label + "=missing";
    }

    string DescribeScaleChain()
    {
        string chain = string.Empty;
        // Lists this object first, then each parent up to the root, and ends with the combined
        // lossyScale.
        for (Transform cursor = transform; cursor; cursor = cursor.parent)
        {
            Vector3 s = cursor.localScale;
            chain += $"{cursor.name}=({s.x:0.###}, {s.y:0.###}, {s.z:0.###}) ";
        }

        Vector3 lossy = transform.lossyScale;
        return chain + $"lossy=({lossy.x:0.###}, {lossy.y:0.###}, {lossy.z:0.###})";
    }

    string DescribeCapturedBone(string boneName)
    {
        if (!TryGetCapturedBind(boneName, out Quaternion bind))
        {
            return boneName + "=missing";
        }

        Vector3 euler = bind.eulerAngles;
        string label = boneName.Replace("mixamorig:", string.Empty);
        return $"{label}=({euler.x:0}, {euler.y:0}, {euler.z:0})";
    }

    /// <summary>
    /// Searches the bind captured by CaptureBindPose by name. It fails when nothing was captured or
    /// the two arrays disagree in length, and Initialize then reads the bone's current rotation
    /// instead.
    /// </summary>
    bool TryGetCapturedBind(string targetName, out Quaternion bindRotation)
    {
        bindRotation = Quaternion.identity;
        if (bindBoneNames == null || bindRotations == null || bindBoneNames.Length != bindRotations.Length)
        {
            return false;
        }

        for (int i = 0; i < bindBoneNames.Length; i++)
        {
            if (string.Equals(bindBoneNames[i], targetName, StringComparison.Ordinal))
            {
                bindRotation = bindRotations[i];
                return true;
            }
        }

        return false;
    }

    void EnsureInitialized()
    {
        // Runs at most once for a driver nobody configured. Every descendant transform, inactive
        // ones included, is offered under its own name. A failed attempt is not retried here; only
        // Configure runs Initialize again.
        if (ready || initializationAttempted)
        {
            return;
        }

        initializationAttempted = true;
        var descendants = GetComponentsInChildren<Transform>(true);
        var descendantNames = new string[descendants.Length];
        for (int i = 0; i < descendants.Length; i++)
        {
            descendantNames[i] = descendants[i].name;
        }

        Initialize(descendantNames, descendants);
    }

    /// <summary>
    /// Where a strike's impact frame sits in its clip, with how much clip
    /// leads up to it and follows it.
    /// </summary>
    readonly struct StrikeWindow
    {
        readonly float impact;
        readonly float lead;
        readonly float follow;
        const float SlowestRecovery = 0.75f;

        internal StrikeWindow(float impact, float lead, float follow)
        {
            this.impact = impact;
            this.lead = lead;
            this.follow = follow;
        }

        /// <summary>
        /// Maps pose phase onto clip time so that the impact frame lands exactly at hitPhase.
        /// Before the hit, the clip is drawn back from impact by the state time still to go, scaled
        /// by LeadRate; after it, forward by the time since the hit, scaled by FollowRate, each
        /// stopping at lead or follow. With impact 1.57, lead 0.396, follow 0.8, a 0.5 s state and
        /// hitPhase 0.4, phases 0, 0.2, 0.4 and 1 give 1.174, 1.372, 1.57 and 2.37.
        /// </summary>
        internal float Sample(float phase, float stateDuration, float hitPhase)
        {
            // States shorter than 0.05 s are timed as 0.05 s.
            float duration = Mathf.Max(0.05f, stateDuration);
            float at = Mathf.Clamp01(phase);
            float hit = Mathf.Clamp01(hitPhase);
            if (at < hit)
            {
                float untilHit = (hit - at) * duration;
                return impact - Mathf.Min(lead, untilHit * LeadRate(lead, hit * duration));
            }

            float sinceHit = (at - hit) * duration;
            return impact + Mathf.Min(follow, sinceHit * FollowRate(follow, (1f - hit) * duration));
        }

        /// <summary>
        /// The lead never plays slower than authored. With more state time than lead, the clip
        /// waits lead seconds before impact, then runs at normal speed into it.
        /// </summary>
        static float LeadRate(float clipSeconds, float stateSeconds)
        {
            return Mathf.Max(1f, clipSeconds / Mathf.Max(0.001f, stateSeconds));
        }

        /// <summary>
        /// Recovery may slow to 0.75 of authored speed and no further: 0.8 s of follow over 2 s of
        /// state plays at 0.75, reaches its end after about 1.07 s, then holds.
        /// </summary>
        static float FollowRate(float clipSeconds, float stateSeconds)
        {
            return Mathf.Max(SlowestRecovery, clipSeconds / Mathf.Max(0.001f, stateSeconds));
        }
    }

    /// <summary>
    /// One combo step for a character set: its own clip and window, and an index into the shared
    /// FistFight table used when the clip is null or absent.
    /// </summary>
    readonly struct TodoSwing
    {
        internal TodoSwing(string clip, int fallbackStrike, StrikeWindow window)
        {
            Clip = clip;
            FallbackStrike = fallbackStrike;
            Window = window;
        }

        internal string Clip { get; }

        internal int FallbackStrike { get; }

        internal StrikeWindow Window { get; }
    }
    } // partial class SukunaMixamoAnimationDriver
}
