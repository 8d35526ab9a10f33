/*
 * Creates the runtime orb and domain visuals. Each gets a new GameObject at the given position
 * with the matching component, initialised in the same call. RegrowDomain builds a replacement
 * domain, moves the old domain's screen veil onto it, then destroys the old domain.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Factory for the runtime orb and domain visuals.
    internal static class RuntimeVisuals
    {
        /// <summary>
        /// Shorter overload that uses GojoFxLook.Family as the look.
        /// </summary>
        internal static RuntimeOrbVisual CreateOrb(Vector3 position, Color color, float radius, float trailTime = 0f,
            GojoTechniqueStyle style = GojoTechniqueStyle.Red)
            => CreateOrb(position, color, radius, trailTime, style, GojoFxLook.Family);

        internal static RuntimeOrbVisual CreateOrb(Vector3 position, Color color, float radius, float trailTime,
            GojoTechniqueStyle style, GojoFxLook look)
        {
            GameObject go = null;
            // Any exception while adding or initialising the orb destroys the half-built object
            // and returns null, so callers must handle a null orb.
            try
            {
                go = CreateOrbObject("GojoControlledOrb", position);
                RuntimeOrbVisual visual = go.AddComponent<RuntimeOrbVisual>();
                visual.Initialize(color, radius, trailTime, style, look);
                // Cosmetic shell around the orb.
                GojoOrbShell.Attach(go, color, style, look);
                return visual;
            }
            catch (Exception ex)
            {
                if (go != null) UnityEngine.Object.Destroy(go);
                Plugin.Log.LogError($"gojo orb: visual create failed ex={ex}");
                return null;
            }
        }

        internal static RuntimeDomainVisual CreateDomain(Vector3 position, float radius, float duration, Color? tint = null, Color? shellTint = null, int rank = 0)
        {
            // Unlike CreateOrb, this has no exception guard. Initialize builds every part and runs
            // the seal flash before the visual is returned.
            GameObject go = new GameObject("GojoUnlimitedVoid");
            go.transform.position = position;
            var visual = go.AddComponent<RuntimeDomainVisual>();
            visual.Initialize(radius, duration, tint, shellTint, rank);
            return visual;
        }

        // Re-zone: builds a new domain at the new anchor, hands the old one's screen veil over and
        // destroys the old one.
        internal static RuntimeDomainVisual RegrowDomain(RuntimeDomainVisual old, Vector3 position, float radius, float lifetimeLeft, Color? tint = null, Color? shellTint = null, int rank = 0)
        {
            // The replacement is created first, so its own seal may already hold a veil; in that
            // case TakeVignetteFrom releases the old ticket instead of moving it. Either way the
            // old domain's ticket is zeroed before it is destroyed.
            RuntimeDomainVisual replacement = CreateDomain(position, radius, lifetimeLeft, tint, shellTint, rank);
            if (old != null)
            {
                replacement.TakeVignetteFrom(old);
                // Unity defers Destroy to the end of the frame, so both domains still render for
                // the current frame.
                UnityEngine.Object.Destroy(old.gameObject);
            }
            return replacement;
        }

        private static GameObject CreateOrbObject(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            return go;
        }

    }
}
