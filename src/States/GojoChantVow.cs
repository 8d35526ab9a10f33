/*
 * Keeps, for each technique, the time until which a broken chant stays locked, on a component
 * added to the body the first time it is asked for.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Per-technique lock that keeps a broken chant from being started again for a while.
    /// </summary>
    internal sealed class GojoChantVow : MonoBehaviour
    {
        private readonly float[] lockedUntil = new float[4] { -1000f, -1000f, -1000f, -1000f };

        internal float LockedFor(GojoTechnique technique)
        {
            return Mathf.Max(0f, lockedUntil[(int)technique] - Time.time);
        }

        internal void Lock(GojoTechnique technique, float seconds)
        {
            int slot = (int)technique;
            // Taking the maximum keeps a shorter new lock from cutting an existing longer one.
            // Negative seconds count as zero.
            lockedUntil[slot] = Mathf.Max(lockedUntil[slot], Time.time + Mathf.Max(0f, seconds));
        }

        internal static GojoChantVow Of(RoR2.CharacterBody body)
        {
            if (!body) return null;
            GojoChantVow vow = body.GetComponent<GojoChantVow>();
            return vow ? vow : body.gameObject.AddComponent<GojoChantVow>();
        }
    }
}
