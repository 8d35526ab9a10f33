using System;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // A short dash driven by velocity toward a point. The point is re-aimed every tick, and the
    // dash ends on arrival, when its time budget runs out, or when progress stalls for several
    // ticks in a row.
    internal sealed class JujutsuCloseDash
    {
        internal const float StepSpeed = 150f;

        // Close enough to count as arrived.
        const float ArriveWithin = 2f;

        // Covers at most this share of the remaining distance per tick, so arrival is a stop
        // rather than a skid past the mark.
        const float ApproachGain = 0.5f;

        // Single ticks of no progress are congestion. Three in a row are an obstacle, and
        // walking into it is worse than stopping.
        const int StallTicks = 3;
        const float StallFraction = 0.25f;

        // Margin over the time the speed alone would need to cover the distance.
        const float Grace = 0.25f;

        // Per-tick log lines are printed only for the first ticks of a dash.
        const int TicksLogged = 40;

        private float speed;
        private float timeLeft;
        private float lastDistance;
        private int stalled;

        // Named for the log lines, so the dashes that use this stay distinguishable.
        private string label;
        private int tick;

        internal bool Running { get; private set; }

        internal bool Stopped { get; private set; }

        // Grants fall-damage immunity while a dash runs and hands its release to the borrowed
        // footing.
        internal static void IgnoreFalls(CharacterBody body, bool ignoring, bool untilLanded = false)
        {
            if (!body) return;

            // Only granting sets the flag here. A release goes to the borrowed footing, which
            // holds the flag through the linger and then clears it.
            if (ignoring) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            JujutsuBorrowedFooting.Borrow(body, ignoring, untilLanded);
        }

        internal void Begin(Vector3 here, Vector3 destination, float speed, string label = "step")
        {
            // Speed is floored at 1, so the time budget below never divides by zero or by a
            // negative speed.
            this.speed = Mathf.Max(1f, speed);
            this.label = label;
            lastDistance = Vector3.Distance(here, destination);
            // For example, 30 m at 150 gives 0.2 s plus 0.25 s of grace, a budget of 0.45 s.
            timeLeft = lastDistance / this.speed + Grace;
            stalled = 0;
            tick = 0;
            Running = true;
            Stopped = false;

            if (JujutsuConfig.LogShiftCrossing.Value)
            {
                Plugin.Log.LogInfo($"closedash {label}: begin dist={lastDistance:0.00}m " +
                                 $"from={here} to={destination}");
            }
        }

        // Steers the capsule toward the point and reports arrival. The point is re-aimed each
        // call, so a moving destination is followed.
        internal bool Advance(CharacterMotor motor, Vector3 here, Vector3 destination, float deltaTime)
        {
            // After the dash ends, this keeps answering true. Stopped is set only on timeout or
            // block, never on arrival.
            if (!Running) return true;

            Vector3 toward = destination - here;
            float distance = toward.magnitude;
            if (tick < TicksLogged && JujutsuConfig.LogShiftCrossing.Value)
            {
                Plugin.Log.LogInfo(
                    $"closedash {label} t{tick:00}: at={here} mark={destination} dist={distance:0.000}m " +
                    $"moved={lastDistance - distance:+0.000;-0.000}m stalled={stalled} left={timeLeft:0.000}s");
            }
            tick++;

            // Arrival is checked before the clock, so reaching the mark on the last tick still
            // counts as arrival.
            if (distance <= ArriveWithin)
            {
                Running = false;
                Plugin.Log.LogInfo($"closedash {label}: arrived ticks={tick} dist={distance:0.000}m");
                return true;
            }

            timeLeft -= deltaTime;
            if (timeLeft <= 0f)
            {
                Running = false;
                Stopped = true;
                Plugin.Log.LogInfo($"closedash {label}: out of time ticks={tick} short={distance:0.000}m");
                return true;
            }

            // For example, at speed 150 and a tick of 0.02 s, the tick should cover 3 m. Covering
            // less than 0.75 m counts as a stalled tick.
            if (lastDistance - distance < speed * deltaTime * StallFraction)
            {
                stalled++;
                if (stalled >= StallTicks)
                {
                    Running = false;
                    Stopped = true;
                    Plugin.Log.LogInfo($"closedash {label}: stopped ticks={tick} short={distance:0.000}m cause=blocked");
                    return true;
                }
            }
            else
            {
                stalled = 0;
            }
            // Updated only on ticks that continue, so stall progress is always measured against
            // the previous continuing tick.
            lastDistance = distance;

            // Without a motor, the clock and stall checks still run, but nothing steers.
            if (motor)
            {
                // Never past what the distance allows in this tick.
                float pace = Mathf.Min(speed, distance * ApproachGain / Mathf.Max(deltaTime, 0.0001f));
                // The distance here is over 2 m, so the division is well defined.
                motor.velocity = toward / distance * pace;
            }
            return false;
        }
    }
}
