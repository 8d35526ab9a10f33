using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Schedules the play of one technique's effects across its runtime: a keyed step, a
    /// per-frame step while the followed object lives, and a tick that repeats at a fixed
    /// interval until the end. It holds no graphics of its own and is gone the moment its
    /// work is done or the followed object ends first.
    /// </summary>
    internal static class JujutsuFxSequence
    {
        /// <summary>Play with no anchor, for a bodyless technique.</summary>
        internal static JujutsuFxSequenceRunner Run(float duration)
        {
            return Run(duration, null);
        }

        /// <summary>Play, travelling with and ending with the object it was built on.</summary>
        internal static JujutsuFxSequenceRunner Run(float duration, Transform follow)
        {
            GameObject work = new GameObject("JujutsuFxSequence");
            JujutsuFxSequenceRunner runner = work.AddComponent<JujutsuFxSequenceRunner>();
            // The cast compares the reference itself, so a Transform that is already destroyed
            // still counts as wanted, and Begin then cancels instead of running unanchored.
            runner.Begin(duration, follow, (object)follow != null);
            return runner;
        }
    }

    /// <summary>A sequence's own work; see <see cref="JujutsuFxSequence"/>.</summary>
    internal sealed class JujutsuFxSequenceRunner : MonoBehaviour
    {
        private readonly List<Step> steps = new List<Step>(8);
        private readonly List<Repeater> repeaters = new List<Repeater>(2);
        private readonly List<Action<float>> frameSteps = new List<Action<float>>(2);
        private readonly List<Action> endSteps = new List<Action>(2);

        // A caller's repeat interval is clamped so a tick fires at most a hundred times a second.
        private const float MinimumInterval = 0.01f;

        /// <summary>
        /// Kept above zero so the progress division in Update never divides by zero. Begin replaces
        /// it with the caller's length, clamped to the same floor.
        /// </summary>
        private float duration = 0.0001f;
        private float elapsed;
        private Transform follow;
        private bool anchored;
        private bool cancelled;
        private static bool failureLogged;

        /// <summary>Do this once, at this fraction of the whole.</summary>
        internal JujutsuFxSequenceRunner At(float normalizedTime, Action step)
        {
            // The fraction becomes seconds using the duration known now, so this must follow
            // Begin, which Run always calls first. For example, 0.5 of 2 seconds lands at 1
            // second.
            return AtSeconds(normalizedTime * duration, step);
        }

        /// <summary>Do this once, at this many seconds in.</summary>
        internal JujutsuFxSequenceRunner AtSeconds(float seconds, Action step)
        {
            if (step == null)
            {
                return this;
            }
            Step keyed = new Step { time = seconds, action = step };
            int index = steps.Count;
            // Keeps steps sorted by time. The strict comparison puts a new step after any with the
            // same time, so equal times fire in the order they were added.
            for (int slot = 0; slot < steps.Count; slot++)
            {
                if (steps[slot].time > seconds)
                {
                    index = slot;
                    break;
                }
            }
            steps.Insert(index, keyed);
            return this;
        }

        /// <summary>Do this every interval seconds, for as long as the whole runs.</summary>
        internal JujutsuFxSequenceRunner Every(float interval, Action<int> step)
        {
            if (step == null)
            {
                return this;
            }
            float spacing = Mathf.Max(MinimumInterval, interval);
            // The first tick comes one interval after this is added, not at once. Its count starts
            // at 0.
            repeaters.Add(new Repeater { interval = spacing, nextAt = elapsed + spacing, count = 0, action = step });
            return this;
        }

        /// <summary>
        /// Do this every frame while the followed object lives, with the whole's progress so far
        /// as a fraction. This stops at once if the followed object is destroyed first.
        /// </summary>
        internal JujutsuFxSequenceRunner While(Action<float> step)
        {
            if (step != null)
            {
                frameSteps.Add(step);
            }
            return this;
        }

        /// <summary>Do this once, when the whole has finished.</summary>
        internal JujutsuFxSequenceRunner Then(Action step)
        {
            if (step != null)
            {
                endSteps.Add(step);
            }
            return this;
        }

        internal void Cancel()
        {
            if (cancelled)
            {
                return;
            }
            // Set before destroying so every later Invoke returns false and Update stops within
            // the same frame; Destroy itself only takes effect at the end of the frame.
            cancelled = true;
            // Unity's destroyed check: if the object is already gone, Destroy is skipped.
            if (!this)
            {
                return;
            }
            Destroy(gameObject);
        }

        internal void Begin(float length, Transform anchor, bool wanted)
        {
            duration = Mathf.Max(0.0001f, length);
            if (wanted && !anchor)
            {
                // A sequence aimed at something already gone has nothing to show.
                Cancel();
                return;
            }
            if (anchor)
            {
                follow = anchor;
                anchored = true;
                // Snapped now so steps fired on the first Update already see the anchor's place.
                transform.SetPositionAndRotation(anchor.position, anchor.rotation);
            }
        }

        private void Update()
        {
            if (cancelled)
            {
                return;
            }
            if (anchored)
            {
                if (!follow)
                {
                    // The thing this was given to is gone.
                    Cancel();
                    return;
                }
                transform.SetPositionAndRotation(follow.position, follow.rotation);
            }

            // Each frame runs keyed steps, then ticks, then per-frame steps, then the end check. A
            // false result means a step threw or cancelled, and nothing after it runs.
            float now = elapsed;
            float at = Mathf.Clamp01(now / duration);
            if (!FireDue(now))
            {
                return;
            }
            if (!FireTicks(now))
            {
                return;
            }
            if (!FireFrame(at))
            {
                return;
            }
            // Checked after the frame steps so the last frame still reports progress 1 before the
            // end steps run.
            if (now >= duration)
            {
                Finish();
                return;
            }
            // Advanced last, so the first Update runs at time zero and a step keyed at 0 fires on
            // it. This is scaled time, so a paused game freezes the sequence.
            elapsed += Time.deltaTime;
        }

        private bool FireDue(float now)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                Step step = steps[i];
                if (step.fired || step.time > now)
                {
                    continue;
                }
                // Marked before the call so a step that throws or cancels is never run again.
                step.fired = true;
                if (!Invoke(step.action))
                {
                    return false;
                }
            }
            return true;
        }

        private bool FireTicks(float now)
        {
            for (int i = 0; i < repeaters.Count; i++)
            {
                Repeater drum = repeaters[i];
                if (now < drum.nextAt)
                {
                    continue;
                }
                int slot = drum.count;
                drum.count++;
                // Counted from this frame, not the due time, so a long frame delays later ticks
                // instead of firing several at once. With interval 0.1, a tick due at 0.1 but
                // reached at 0.13 next comes at 0.23.
                drum.nextAt = now + drum.interval;
                if (!Invoke(drum.action, slot))
                {
                    return false;
                }
            }
            return true;
        }

        private bool FireFrame(float t)
        {
            for (int i = 0; i < frameSteps.Count; i++)
            {
                if (!Invoke(frameSteps[i], t))
                {
                    return false;
                }
            }
            return true;
        }

        private void Finish()
        {
            // Any keyed step not yet fired, including one placed at or past the end, is
            // flushed here rather than silently dropped.
            if (!FireDue(float.MaxValue))
            {
                return;
            }
            for (int i = 0; i < endSteps.Count; i++)
            {
                if (!Invoke(endSteps[i]))
                {
                    return;
                }
            }
            // Reached only after every end step has run; a failing one has already cancelled
            // through Fail.
            Cancel();
        }

        private bool Invoke(Action step)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
            // Also false when the step itself called Cancel, so the rest of the frame is skipped.
            return !cancelled;
        }

        private bool Invoke(Action<float> step, float value)
        {
            try
            {
                step(value);
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
            return !cancelled;
        }

        private bool Invoke(Action<int> step, int value)
        {
            try
            {
                step(value);
            }
            catch (Exception exception)
            {
                Fail(exception);
                return false;
            }
            return !cancelled;
        }

        private void Fail(Exception exception)
        {
            // Static and never reset, so only the first failure across all sequences is logged.
            if (!failureLogged)
            {
                failureLogged = true;
                Plugin.Log?.LogWarning("sequence: step threw sequence=abandoned gameplay=ok ex=" + exception);
            }
            // One throwing step abandons the whole sequence, including its end steps.
            Cancel();
        }

        private sealed class Step
        {
            internal float time;
            internal Action action;
            internal bool fired;
        }

        private sealed class Repeater
        {
            internal float interval;
            internal float nextAt;
            internal int count;
            internal Action<int> action;
        }
    }
}
