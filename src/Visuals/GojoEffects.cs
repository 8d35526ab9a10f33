/*
 * Static factories, each of which creates a named GameObject at the given point, adds one visual
 * component, initializes it from the arguments and returns the component.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class GojoEffects
    {
        // Each effect gets its own GameObject carrying its visual component.

        internal static GojoCollapseVisual Collapse(Vector3 at, Color colour, float radius, float life)
        {
            GameObject go = new GameObject("GojoBlueCollapse");
            go.transform.position = at;
            var v = go.AddComponent<GojoCollapseVisual>();
            // Initialize runs right after AddComponent, before the component's first Update, so
            // its fields are set by the first frame.
            v.Initialize(colour, radius, life);
            return v;
        }

        internal static GojoRepulseVisual Repulse(Vector3 at, Color colour, float radius, float life, Vector3 facing = default)
        {
            GameObject go = new GameObject("GojoRedRepulse");
            go.transform.position = at;
            // A facing shorter than 0.01, including the zero default, leaves the identity
            // rotation, and the visual is told there is no facing.
            bool hasFacing = facing.sqrMagnitude > 0.0001f;
            if (hasFacing) go.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            var v = go.AddComponent<GojoRepulseVisual>();
            v.Initialize(colour, radius, life, hasFacing);
            return v;
        }

        internal static GojoHollowVisual Hollow(Vector3 at, Color colour, float radius, float life)
        {
            GameObject go = new GameObject("GojoHollowPurple");
            go.transform.position = at;
            var v = go.AddComponent<GojoHollowVisual>();
            v.Initialize(colour, radius, life);
            return v;
        }

        internal static GojoDomeVisual Shell(Vector3 at, Color colour, float fromRadius, float toRadius, float life, bool seal = false)
        {
            // The seal flag chooses both the object's name and the variant passed to Initialize.
            GameObject go = new GameObject(seal ? "GojoDomainSeal" : "GojoDomainShell");
            go.transform.position = at;
            var v = go.AddComponent<GojoDomeVisual>();
            v.Initialize(colour, fromRadius, toRadius, life, seal);
            return v;
        }

        internal static GojoStrikeVisual Strike(Vector3 at, Vector3 facing, float size = 1f)
        {
            GameObject go = new GameObject("GojoStrike");
            go.transform.position = at;
            // The same threshold applies here, but the strike is not told whether a facing was
            // given.
            if (facing.sqrMagnitude > 0.0001f) go.transform.rotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            var v = go.AddComponent<GojoStrikeVisual>();
            v.Initialize(size);
            return v;
        }
    }
}
