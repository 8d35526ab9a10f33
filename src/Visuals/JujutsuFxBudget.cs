/*
 * Keeps the number of live effect objects of each kind within a fixed cap. Register appends the
 * new object, drops entries already destroyed, then destroys the oldest until the count fits.
 * Available reports how many more fit, and Clear or ClearAll destroy and forget everything
 * tracked. The lists are static, so every caller shares them.
 */
using UnityEngine;
using System.Collections.Generic;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Keeps transient visual objects below a fixed count per category. A newly
    /// registered object replaces the oldest of the same category once the cap is passed.
    /// </summary>
    internal static class JujutsuFxBudget
    {
        internal enum Kind : int
        {
            Scorch,
            Debris,
            Motes,
            Mesh,
        }

        // Per-kind limits, in Kind order.
        private static readonly int[] Caps = { 20, 140, 24, 320 };
        /// <summary>
        /// Each list is oldest first, because Register appends at the end and evicts from index 0.
        /// </summary>
        private static readonly List<GameObject>[] live =
        {
            new List<GameObject>(24),
            new List<GameObject>(160),
            new List<GameObject>(32),
            new List<GameObject>(360)
        };

        internal static GameObject Register(GameObject item, Kind kind)
        {
            if (!item) return null;

            var list = live[(int)kind];
            list.Add(item);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // Walking backward lets RemoveAt run without skipping entries, and Unity's bool
                // check is false for destroyed objects.
                if (!list[i]) list.RemoveAt(i);
            }

            int cap = Caps[(int)kind];
            // Example: Debris at 141 after the add loses only its single oldest entry.
            while (list.Count > cap)
            {
                var old = list[0];
                list.RemoveAt(0);
                if (old && old != item) Object.Destroy(old);
            }
            return item;
        }

        internal static int Available(Kind kind, int wanted)
        {
            var list = live[(int)kind];
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!list[i]) list.RemoveAt(i);
            }
            // Example: Scorch with 18 live and 5 wanted gives 2, and 0 once the count reaches the
            // cap of 20.
            return Mathf.Clamp(Caps[(int)kind] - list.Count, 0, wanted);
        }

        internal static void Clear(Kind kind)
        {
            var list = live[(int)kind];
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i]) Object.Destroy(list[i]);
            }
            list.Clear();
        }

        internal static void ClearAll()
        {
            for (int i = 0; i < live.Length; i++) Clear((Kind)i);
        }
    }
}
