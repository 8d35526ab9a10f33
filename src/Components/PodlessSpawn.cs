/*
 * Strips drop-pod spawning from a body prefab: it clears the body's preferred pod and, on every
 * entity state machine named "Body", makes the initial state equal the main state so the body
 * starts directly in it.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Makes a body spawn without a drop pod.
    /// </summary>
    internal static class PodlessSpawn
    {
        /// <summary>
        /// Clears preferredPodPrefab and sets the "Body" state machine's
        /// initial state to its main state.
        /// </summary>
        internal static void Apply(GameObject bodyPrefab)
        {
            // A missing prefab or one without a CharacterBody yields null here, and the method
            // returns without changing anything.
            CharacterBody cb = bodyPrefab
                ? bodyPrefab.GetComponent<CharacterBody>()
                : null;
            if (!cb)
                return;
            cb.preferredPodPrefab = null;
            EntityStateMachine[] machines =
                bodyPrefab.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
            {
                EntityStateMachine m = machines[i];
                // Only machines named exactly "Body" are changed; any other machines on the prefab
                // keep their initial state.
                if (m.customName != "Body")
                    continue;
                System.Type from = m.initialStateType.stateType;
                System.Type to = m.mainStateType.stateType;
                // When both types already match, nothing is logged or assigned, so a second call
                // on the same prefab is silent.
                if (from != to)
                {
                    Plugin.Log.LogInfo(
                        "pod: body machine initial state swapped body="
                        + bodyPrefab.name
                        + " was=" + (from != null ? from.Name : "nothing")
                        + " now=" + (to != null ? to.Name : "nothing"));
                    m.initialStateType = m.mainStateType;
                }
            }
        }

    }
}
