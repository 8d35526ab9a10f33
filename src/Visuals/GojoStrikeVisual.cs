/*
 * Plays a brief strike mark: Initialize clamps size to at least 0.4, fixes the life at 0.18 s,
 * caches the ribbon callbacks, builds three crack meshes with random fan directions and fires the
 * impact once through Land. Each frame Update opens the cracks along an eased length, narrows
 * halfWidth, rebuilds each crack's path in the shared path list, feeds it to Ribbon and fades the
 * skins, calling Finish once age reaches duration. halfWidth is state shared between Update and
 * CrackWidthAt, which Ribbon samples after it is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // A short strike: three jagged crack ribbons open out from the point of impact,
    // thin as they spread and fade away quickly, with a strike impact and a surface
    // mark on landing.
    internal sealed class GojoStrikeVisual : GojoEffectVisual
    {
        const int Cracks = 3;
        const int CrackPoints = 11;
        /// <summary>
        /// Share of the phase over which the cracks reach full length; after that only the fade
        /// changes.
        /// </summary>
        const float OpenShare = 0.32f;

        GameObject[] cracks;
        Mesh[] crackMeshes;
        Vector3[] crackDirections;
        Skin[] crackSkins;
        /// <summary>
        /// The three callbacks are cached once so that each Ribbon call does not allocate a new
        /// delegate.
        /// </summary>
        Func<float, float> crackWidth;
        Func<float, Color> crackEdge;
        Func<float, Color> crackSpine;
        float halfWidth;
        float size;

        internal void Initialize(float scale)
        {
            size = Mathf.Max(0.4f, scale);
            // The life is fixed regardless of scale.
            duration = 0.18f;

            crackWidth = CrackWidthAt;
            crackEdge = CrackEdgeAt;
            crackSpine = CrackSpineAt;

            BuildCracks();
            Land();
        }

        void BuildCracks()
        {
            cracks = new GameObject[Cracks];
            crackMeshes = new Mesh[Cracks];
            crackDirections = new Vector3[Cracks];
            crackSkins = new Skin[Cracks];
            for (int i = 0; i < Cracks; i++)
            {
                // Base angles 0, π/3 and 2π/3, plus up to 0.4 rad of jitter. Each crack runs both
                // ways through the centre, so half a turn covers the full circle. Squashing y by
                // 0.35 before normalising tilts the cracks toward the horizontal.
                float angle = (float)i / Cracks * Mathf.PI + UnityEngine.Random.value * 0.4f;
                crackDirections[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle) * 0.35f, 0f).normalized;
                JujutsuFxLayer layer = Layers[i % Layers.Length];
                crackSkins[i] = MakeSkin(
                    "matGojoStrikeCrack" + i,
                    new Color(0.95f, 0.96f, 1f, 1f),
                    layer,
                    JujutsuFxTextures.Blade);
                cracks[i] = MakeMeshChild("StrikeCrack_" + i, crackSkins[i].Material, false, out crackMeshes[i]);
            }
        }

        void Land()
        {
            Vector3 at = transform.position;
            Vector3 facing = transform.forward;
            float span = size * 0.9f;
            // The weight is taken at 1.6 times the size, so strikes read heavier than their visual
            // size.
            float level = WeightFor(size * 1.6f);

            JujutsuImpact.Strike(at, facing, new Color(0.95f, 0.96f, 1f, 1f), span, level, true, true);
            JujutsuImpact.Surface(at, Vector3.up, span, transmit: false);
        }

        // A crack that widens into the middle of its arc and closes again at both tips.
        float CrackWidthAt(float t)
        {
            // The power of 0.6 shifts the widest point toward the start: the sine peaks where
            // t^0.6 = 0.5, at t ≈ 0.315, and the width is zero at t = 0 and t = 1.
            return halfWidth * Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.6f));
        }

        Color CrackEdgeAt(float t)
        {
            return new Color(1f, 1f, 1f, 0f);
        }

        Color CrackSpineAt(float t)
        {
            // The spine is opaque at t = 0 and drops to alpha 0.7 at t = 1; the edges are fully
            // transparent, giving a soft falloff across the ribbon.
            return new Color(1f, 1f, 1f, 1f - t * 0.3f);
        }

        void Update()
        {
            age += Time.deltaTime;
            float t = Phase;
            float open = JujutsuEase.OutExpo(JujutsuEase.Window(t, 0f, OpenShare));
            float fade = JujutsuEase.Snap(t, 0.22f);

            for (int i = 0; i < cracks.Length; i++)
            {
                if (!cracks[i] || !crackMeshes[i])
                    continue;

                // Half-length of each crack, growing from 0.35 to 1.6 times the size as open
                // rises.
                float across = size * Mathf.Lerp(0.35f, 1.6f, open);
                // Narrows from 0.2 × size to 0.07 × size over the life.
                halfWidth = size * 0.2f * Mathf.Lerp(1f, 0.35f, JujutsuEase.OutCubic(t));

                Vector3 axis = crackDirections[i];
                // Perpendicular to the crack within the XY plane, used for the sideways offsets.
                Vector3 normal = new Vector3(-axis.y, axis.x, 0f).normalized;
                path.Clear();
                for (int p = 0; p <= CrackPoints; p++)
                {
                    float k = (float)p / CrackPoints;
                    // jog bows the whole crack sideways, by 9% of across at its middle. twist adds
                    // 2.5 wiggles at 3%, phase-shifted by i so that the cracks differ.
                    float jog = Mathf.Sin(k * Mathf.PI) * across * 0.09f;
                    float twist = Mathf.Sin(k * Mathf.PI * 5f + i) * across * 0.03f;
                    // k = 0 maps to -across along the axis and k = 1 to +across, so the path
                    // passes through the impact point.
                    path.Add(axis * ((k - 0.5f) * 2f * across) + normal * (jog + twist));
                }

                JujutsuFxMesh.Ribbon(crackMeshes[i], path, Vector3.forward, crackWidth, crackEdge, crackSpine);
                crackSkins[i].Envelope(fade);
            }

            if (age >= duration)
                Finish();
        }

        /// <summary>
        /// Reused for every crack and frame. It holds CrackPoints + 1 = 12 points, and Clear keeps
        /// the capacity.
        /// </summary>
        readonly List<Vector3> path = new List<Vector3>(CrackPoints + 1);
    }
}
