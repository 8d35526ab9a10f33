/*
 * Finds a character model's left and right hand transforms by trying, in turn, the Animator's
 * humanoid mapping, a short list of exact bone names, and a loose keyword match. TryFindHands
 * reaches the model through the body's model locator and runs that search only when the model has
 * no JujutsuHandCache yet. It stores both results on that component even when one is null, logs
 * them, and on later calls only reads the stored values.
 */
using System;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Locates a body's hand bones.
    //
    // The result is cached on the model transform and the skeleton is not walked again.
    internal static class JujutsuBones
    {
        /// <summary>
        /// Exact names are tried in array order, so an earlier entry wins even if a later name sits
        /// higher in the hierarchy.
        /// </summary>
        private static readonly string[] LeftNames = { "mixamorig:LeftHand", "Bip001 L Hand", "Bip001 LeftHand" };
        private static readonly string[] RightNames = { "mixamorig:RightHand", "Bip001 R Hand", "Bip001 RightHand" };

        /// <summary>
        /// Returns true only when both hands are non-null. A missing body, model locator or model
        /// returns false without adding a cache.
        /// </summary>
        internal static bool TryFindHands(CharacterBody body, out Transform left, out Transform right)
        {
            left = null;
            right = null;
            if (!body || !body.modelLocator)
            {
                return false;
            }
            Transform model = body.modelLocator.modelTransform;
            if (!model)
            {
                return false;
            }

            JujutsuHandCache cache = model.GetComponent<JujutsuHandCache>();
            // A hand that is not found is stored as null, so that model keeps returning false on
            // later calls without searching again, and Report logs it only once.
            if (!cache)
            {
                cache = model.gameObject.AddComponent<JujutsuHandCache>();
                cache.Left = Locate(model, LeftNames, "LeftHand", "L Hand");
                cache.Right = Locate(model, RightNames, "RightHand", "R Hand");
                Report(body, cache);
            }
            left = cache.Left;
            right = cache.Right;
            return left && right;
        }

        // The rig's own humanoid mapping first, then exact names, then the loosest match.
        private static Transform Locate(Transform model, string[] exactNames, params string[] looseNames)
        {
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator && animator.isHuman)
            {
                // The array is compared by reference, so only the LeftNames field itself selects
                // the left hand; any other array, even a copy, maps to the right hand.
                Transform mapped = animator.GetBoneTransform(exactNames == LeftNames
                    ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                if (mapped)
                {
                    return mapped;
                }
            }

            // Includes inactive bones and the model transform itself.
            Transform[] bones = model.GetComponentsInChildren<Transform>(true);
            for (int n = 0; n < exactNames.Length; n++)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] && bones[i].name == exactNames[n])
                    {
                        return bones[i];
                    }
                }
            }
            // The shortest name that mentions a hand: taking the first match would sometimes return
            // the finger chain and park the anchor halfway out the fingertips.
            Transform best = null;
            for (int i = 0; i < bones.Length; i++)
            {
                if (!bones[i])
                {
                    continue;
                }
                string candidate = bones[i].name;
                bool mentions = false;
                for (int n = 0; n < looseNames.Length; n++)
                {
                    if (candidate.IndexOf(looseNames[n], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        mentions = true;
                        break;
                    }
                }
                // The strict comparison keeps the earlier bone when two matching names have the
                // same length.
                if (mentions && (!best || candidate.Length < best.name.Length))
                {
                    best = bones[i];
                }
            }
            return best;
        }

        private static void Report(CharacterBody body, JujutsuHandCache cache)
        {
            // Nothing is logged when Plugin.Log is null.
            Plugin.Log?.LogInfo($"hands: body={body.name} left={(cache.Left ? cache.Left.name : "none")} "
                + $"right={(cache.Right ? cache.Right.name : "none")}");
        }
    }

    /// <summary>
    /// Holds the search result for one model; either field stays null when that hand was not found.
    /// </summary>
    internal sealed class JujutsuHandCache : MonoBehaviour
    {
        internal Transform Left;
        internal Transform Right;
    }
}
