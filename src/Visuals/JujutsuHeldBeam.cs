/*
 * Drives a beam made of three stacked slash visuals (core, body and edge) that span the same start
 * and end points. Open replaces any existing layers. Aim re-targets whichever layers still test
 * true. Close releases each layer and clears its field.
 */
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class JujutsuHeldBeam
    {
        /// <summary>
        /// Each constant is passed as the fade argument when its layer is created, so the three
        /// layers get different values.
        /// </summary>
        private const float CoreFade = 0.14f;
        private const float BodyFade = 0.11f;
        private const float EdgeFade = 0.08f;

        private RuntimeSlashVisual core;
        private RuntimeSlashVisual body;
        private RuntimeSlashVisual edge;

        /// <summary>
        /// This reads true while any single layer still tests true, so a beam with only some layers
        /// left still counts as open.
        /// </summary>
        internal bool IsOpen => core || body || edge;

        internal void Open(Vector3 start, Vector3 end, float coreWidth, Color coreColour, float bodyWidth, Color bodyColour, float edgeWidth, Color edgeColour)
        {
            // Closing first means a second Open call releases the earlier layers instead of
            // leaving them behind.
            Close();

            core = SukunaVisuals.CreateHeldSlash(start, end, coreWidth, CoreFade, coreColour);
            body = SukunaVisuals.CreateHeldSlash(start, end, bodyWidth, BodyFade, bodyColour);
            edge = SukunaVisuals.CreateHeldSlash(start, end, edgeWidth, EdgeFade, edgeColour);
        }

        internal void Aim(Vector3 start, Vector3 end, float snap)
        {
            if (core)
            {
                core.SetEnds(start, end);
                core.SetWidthScale(snap);
            }

            if (body)
            {
                body.SetEnds(start, end);
                body.SetWidthScale(snap);
            }

            // Only the ends move for the edge layer; it keeps the width it was opened with and
            // ignores snap.
            if (edge)
            {
                edge.SetEnds(start, end);
            }
        }

        internal void Close()
        {
            Release(ref core);
            Release(ref body);
            Release(ref edge);
        }

        private static void Release(ref RuntimeSlashVisual slash)
        {
            if (slash)
            {
                slash.Release();
            }

            // The field is cleared even when the test failed, so later checks never act on a stale
            // reference.
            slash = null;
        }
    }
}
