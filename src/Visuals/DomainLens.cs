using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Lights meant for a single camera only. They are switched on just before that camera culls
    // and switched off again once it has rendered, so no other camera ever sees them lit.
    internal sealed class DomainLens : MonoBehaviour
    {
        internal int Rendered;
        internal Light Key;
        internal Light Fill;
        internal bool Lit;

        /// <summary>
        /// Unity calls this only when the component sits on a Camera's GameObject.
        /// </summary>
        private void OnPreCull()
        {
            if (!Lit)
            {
                return;
            }
            if (Key && !Key.enabled)
            {
                Key.enabled = true;
            }
            if (Fill && !Fill.enabled)
            {
                Fill.enabled = true;
            }
        }

        private void OnPostRender()
        {
            // Counts every render of this camera, even when Lit is false.
            Rendered++;
            if (Key && Key.enabled)
            {
                Key.enabled = false;
            }
            if (Fill && Fill.enabled)
            {
                Fill.enabled = false;
            }
        }

        /// <summary>
        /// If this is disabled between cull and render, OnPostRender never runs, so the lights are
        /// switched off here instead of staying lit for other cameras.
        /// </summary>
        private void OnDisable()
        {
            if (Key && Key.enabled)
            {
                Key.enabled = false;
            }
            if (Fill && Fill.enabled)
            {
                Fill.enabled = false;
            }
        }
    }

    // Lets the lens pool sweep its entries once per frame.
    internal sealed class DomainLensSweeper : MonoBehaviour
    {
        private void LateUpdate()
        {
            DomainLensPool.Sweep();
        }
    }
}
