using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Loading for the whole mod family. Every step is its own recovery
    /// boundary: one failed step is named and logged and the rest finish,
    /// rather than one exception abandoning the rest in silence.
    /// </summary>
    internal static class JujutsuStartup
    {
        /// <summary>
        /// A live object able to run a coroutine. The first plugin to offer
        /// one supplies it; later offers are ignored.
        /// </summary>
        internal static MonoBehaviour Host { get; private set; }

        internal static IReadOnlyList<string> Failures { get { return failures; } }
        internal static int FailedSteps { get { return failures.Count; } }

        internal static void UseHost(MonoBehaviour host)
        {
            // Unity's bool test also treats a destroyed host as absent, so a later offer replaces
            // it.
            if (!Host) Host = host;
        }

        /// <summary>
        /// Starts one coroutine as a step. A start error counts too:
        /// StartCoroutine throws if there is no live host to run it on.
        /// </summary>
        internal static void Step(string name, Func<IEnumerator> routine)
        {
            // Only what throws while creating or starting the routine is recorded under this
            // step's name.
            Step(name, () =>
            {
                if (!Host)
                    throw new InvalidOperationException(
                        "no plugin is available to run coroutines on");
                Host.StartCoroutine(routine());
            });
        }

        internal static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The list is never cleared, so names and counts keep adding up for the whole
                // session.
                failures.Add(name);
                Plugin.Log.LogError("step: failed name=" + name + " skipped=true" + String.Format(" ex={0}", ex));
            }
        }

        /// <summary>Number of failures so far: lets a plugin say, once its own
        /// Awake has finished, exactly which of its steps did not complete.</summary>
        internal static int FailureMark()
        {
            return failures.Count;
        }

        internal static void Loaded(string package, string version, int mark, ManualLogSource log)
        {
            // For example, a mark of 2 taken at the start of Awake and 5 failures at the end gives
            // missing_steps=3.
            int missing = failures.Count - mark;
            log.LogInfo(missing == 0
                ? package + " " + version + ": loaded"
                : "" + package + " " + version + ": loaded" + String.Format(" missing_steps={0} ", missing) + "errors=above report=below");
        }

        internal static void Survivor(string name, Action action)
        {
            // The mark is taken before the action, so a rollback removes only what this survivor
            // added.
            var mark = JujutsuContentPack.MarkContent();
            try
            {
                action();
            }
            catch (Exception ex)
            {
                failures.Add(name);
                // Everything appended to the content pack since the mark is
                // removed, so no half-built survivor stays registered.
                var rolledBack = JujutsuContentPack.RollBackTo(mark);
                Plugin.Log.LogError("survivor: build failed name=" + name + " others=ok"
                    + (rolledBack == null ? " rolled_back=none" : " rolled_back=" + rolledBack)
                    + String.Format(" ex={0}", ex));
                // the rest of this startup continues. The report shows the
                // survivor as missing and the line above names why.
            }
        }

        private static readonly List<string> failures = new List<string>();
    }
}
