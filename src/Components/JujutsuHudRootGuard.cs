/*
 * Runs one persistent object, created by Initialize, whose LateUpdate checks every live HUD. It
 * moves any root child whose subtree holds a component from the GojoSatoruMod namespace into the
 * HUD's main container. HUDs whose root has one child or fewer, or whose main container is the
 * root, are left alone. Each moved name is warned about once. Any exception thrown during a sweep
 * disables the guard for the rest of the session.
 */
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal sealed class JujutsuHudRootGuard : MonoBehaviour
    {
        private const string Ours = "GojoSatoruMod.";

        private static readonly HashSet<string> reported = new HashSet<string>();

        /// <summary>
        /// Set before creation is attempted, so a failed start is not retried.
        /// </summary>
        private static bool installed;

        internal static void Initialize()
        {
            if (installed)
            {
                return;
            }

            installed = true;
            try
            {
                GameObject host = new GameObject("JujutsuHudRootGuard");
                host.AddComponent<JujutsuHudRootGuard>();
                // Keeps the guard alive across scene loads.
                DontDestroyOnLoad(host);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("hud root guard: start failed ex=" + ex);
            }
        }

        private void LateUpdate()
        {
            try
            {
                System.Collections.ObjectModel.ReadOnlyCollection<HUD> guis = HUD.readOnlyInstanceList;
                if (guis == null)
                {
                    return;
                }

                for (int i = 0; i < guis.Count; i++)
                {
                    Sweep(guis[i]);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("hud root guard: disabled after throw ex=" + ex);
                // Disabling the component stops further LateUpdate calls.
                enabled = false;
            }
        }

        private static void Sweep(HUD hud)
        {
            if (!hud || !hud.mainContainer)
            {
                return;
            }

            Transform root = hud.transform;
            if (root.childCount <= 1)
            {
                return;
            }

            Transform keep = hud.mainContainer.transform;
            if (keep == root)
            {
                return;
            }

            // Iterates in reverse because SetParent removes the child from root, which shifts the
            // later indices.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (!child || child == keep || !IsOurs(child))
                {
                    continue;
                }

                string name = child.name;
                // worldPositionStays is false, so the child keeps its local layout values under
                // the new parent.
                child.SetParent(keep, false);
                // HashSet.Add returns false for a name already seen, so each name is warned about
                // only once per session.
                if (reported.Add(name))
                {
                    Plugin.Log?.LogWarning(
                        "hud root guard: moved to MainContainer name=" + name +
                        " cause=HUD root child (HUD.Update keeps only the last) placement=may be off" +
                        " package=older than core fix=rebuild or update owning package");
                }
            }
        }

        private static bool IsOurs(Transform child)
        {
            // Includes inactive objects, so a match on any component anywhere in the subtree
            // counts.
            MonoBehaviour[] parts = child.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                if (!parts[i])
                {
                    continue;
                }

                string name = parts[i].GetType().FullName;
                if (name != null && name.StartsWith(Ours))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
