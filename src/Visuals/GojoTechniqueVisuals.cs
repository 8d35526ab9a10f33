/*
 * Creates technique visuals: CreateBurst makes a new host object at a position and initialises a
 * burst component on it, while AddOrbOrnaments attaches an ornament to an existing orb. The
 * ornament builds three halo flares and, for trail times above 0.01, three trails, using the Body,
 * Core and Haze layers, and records every material it creates. Each frame it flickers the halo and
 * sizes the trails from the orb's x scale; OnDestroy destroys the recorded materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class GojoTechniqueVisuals
    {
        internal static RuntimeTechniqueBurstVisual CreateBurst(Vector3 position, Color color, float radius,
            float duration, GojoTechniqueStyle style, Vector3 facing = default)
        {
            // The host name includes the style, and the initializer places it before the component
            // is added. An omitted facing arrives as the zero vector.
            GameObject host = new GameObject("Gojo" + style + "EnergyField")
            {
                transform = { position = position }
            };
            RuntimeTechniqueBurstVisual burst = host.AddComponent<RuntimeTechniqueBurstVisual>();
            burst.Initialize(color, radius, duration, style, facing);
            return burst;
        }

        internal static void AddOrbOrnaments(GameObject orb, Color color, float trailTime)
        {
            // A missing or destroyed orb gets no ornament.
            if (!orb)
                return;
            RuntimeOrbOrnament ornament = orb.AddComponent<RuntimeOrbOrnament>();
            ornament.Initialize(color, trailTime);
        }
    }

    internal sealed class RuntimeOrbOrnament : MonoBehaviour
    {
        /// <summary>
        /// Materials made at runtime are owned here and destroyed in OnDestroy, because destroying
        /// the GameObject does not free them.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        Transform[] flares;
        GojoEffectVisual.Skin[] skins;
        TrailRenderer[] trails;
        float age;

        // Builds the flickering halo, and the light trails when the trail lasts long enough.
        internal void Initialize(Color tint, float trailTime)
        {
            BuildHalo(tint);
            // Below the threshold, trails stays null and Update returns after the halo.
            if (trailTime > 0.01f)
                BuildTrails(tint, trailTime);
        }

        void BuildHalo(Color tint)
        {
            flares = new Transform[3];
            skins = new GojoEffectVisual.Skin[3];
            for (int i = 0; i < flares.Length; i++)
            {
                Color flareTint = tint;
                flareTint.a = 1f;
                JujutsuFxLayer layer = i == 0 ? JujutsuFxLayer.Body :
                    i == 1 ? JujutsuFxLayer.Core : JujutsuFxLayer.Haze;
                flares[i] = GojoEffectVisual.BuildFlare(transform, "TechniqueHalo_" + i, flareTint, layer,
                    i % 2 == 0 ? 31f : -44f, out skins[i]);
                // Halo sizes are 0.8, 1.35 and 1.9 for indices 0, 1, 2.
                if (flares[i])
                    flares[i].localScale = Vector3.one * (0.8f + i * 0.55f);
                // Only materials that were actually created are recorded for cleanup.
                if (skins[i].Material)
                    materials.Add(skins[i].Material);
            }
        }

        void BuildTrails(Color tint, float trailTime)
        {
            trails = new TrailRenderer[3];
            for (int i = 0; i < trails.Length; i++)
            {
                GameObject child = new GameObject("TechniqueTrail_" + i);
                child.transform.SetParent(transform, false);
                float angle = (float)i / trails.Length * Mathf.PI * 2f;
                // The three emitters sit 120° apart on a 0.24 circle in the orb's local XY plane.
                child.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.24f,
                    Mathf.Sin(angle) * 0.24f, 0f);
                TrailRenderer trail = child.AddComponent<TrailRenderer>();
                JujutsuFxMaterials.PrepareRenderer(trail);
                // Staggered lifetimes of 1, 1.15 and 1.3 times trailTime, so the tails separate.
                trail.time = trailTime * (1f + i * 0.15f);
                trail.minVertexDistance = 0.12f;
                trail.numCornerVertices = 3;
                trail.numCapVertices = 3;
                // Keeps the trail component alive when it empties, for example while the orb is
                // still.
                trail.autodestruct = false;
                trail.textureMode = LineTextureMode.Stretch;
                trail.alignment = LineAlignment.View;
                trail.widthMultiplier = 0.28f;
                // Vertex colours only fade alpha along the trail; the hue comes from the material
                // tint.
                trail.startColor = new Color(1f, 1f, 1f, 1f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                Color trailTintColor = tint;
                trailTintColor.a = 1f;
                JujutsuFxLayer layer = i == 0 ? JujutsuFxLayer.Body :
                    i == 1 ? JujutsuFxLayer.Core : JujutsuFxLayer.Haze;
                GojoEffectVisual.Skin skin = GojoEffectVisual.BuildSkin("matTechniqueTrail" + i,
                    trailTintColor, layer, JujutsuFxTextures.Streak);
                if (skin.Material)
                {
                    // sharedMaterial assigns without Unity making an instance copy, so the
                    // recorded material is the one in use.
                    trail.sharedMaterial = skin.Material;
                    materials.Add(skin.Material);
                }
                trails[i] = trail;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // Trail width follows the orb's x scale, clamped to 0.2..10.
            float radius = Mathf.Clamp(transform.localScale.x, 0.2f, 10f);
            if (flares != null)
            {
                for (int i = 0; i < flares.Length; i++)
                    if (flares[i])
                        skins[i].Envelope(JujutsuEase.FlickerScaled(age + i * 1.3f, 0.82f, 9f + i * 3f));
            }
            if (trails == null)
                return;
            for (int i = 0; i < trails.Length; i++)
                if (trails[i])
                    trails[i].widthMultiplier = radius * (0.22f + i * 0.045f);
        }

        void OnDestroy()
        {
            for (int i = 0; i < materials.Count; i++)
                if (materials[i])
                    UnityEngine.Object.Destroy(materials[i]);
            materials.Clear();
        }
    }
}
