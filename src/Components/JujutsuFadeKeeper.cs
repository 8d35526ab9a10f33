/*
 * Keeps the fade of a survivor's extra mesh renderers, those its CharacterModel does not track, in
 * line with the model's own fade. One component is added per qualifying body when it starts.
 * LateUpdate rescans the model's renderers every half second. It then reads the model's fade
 * through reflection and writes it into each collected renderer's property block, skipping the
 * write while the value stays within one 8-bit step of what was last written.
 */
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Tells our own renderers how far ours fades this frame.
    /// </summary>
    internal sealed class JujutsuFadeKeeper : MonoBehaviour
    {
        private static readonly int FadeProperty = Shader.PropertyToID("_Fade");
        private const float Rescan = 0.5f;
        /// <summary>
        /// One step of an 8-bit channel; for example, written 0.500 and wanted 0.503 differ by
        /// 0.003, which is below about 0.0039, so no write happens.
        /// </summary>
        private const float Step = 1f / 255f;
        private const int MostReports = 4;

        /// <summary>
        /// Looked up once for all instances; fadeSearched stops repeated lookups even when the
        /// field is not found.
        /// </summary>
        private static FieldInfo fadeField;
        private static bool fadeSearched;
        private static MaterialPropertyBlock block;
        /// <summary>
        /// Static, so at most four carrying lines are logged across all bodies.
        /// </summary>
        private static int reports;

        private readonly List<Renderer> ours = new List<Renderer>(48);
        /// <summary>
        /// NaN means nothing has been written since the last scan, which forces the next LateUpdate
        /// to paint.
        /// </summary>
        private float written = float.NaN;

        private CharacterModel model;
        private float nextScan;
        private bool announced;

        internal static void Initialize()
        {
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        private static void OnBodyStart(RoR2.CharacterBody body)
        {
            // Bodies outside the mod's set, or already carrying a keeper, are left alone so that
            // no body gets two.
            if (!body || !Content.JujutsuOurSurvivors.IncludesAnyBody(body)
                || body.GetComponent<JujutsuFadeKeeper>())
            {
                return;
            }
            body.gameObject.AddComponent<JujutsuFadeKeeper>();
        }

        private void LateUpdate()
        {
            // Unscaled time keeps rescans on a half-second rhythm while the game is paused or
            // slowed.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + Rescan;
                Scan();
            }
            if (!model || ours.Count == 0)
            {
                return;
            }
            float wanted = Wanted();
            // Writing unchanged values every frame is a dirty renderer for
            // nothing.
            if (!float.IsNaN(written) && Mathf.Abs(wanted - written) < Step)
            {
                return;
            }
            Paint(wanted);
        }

        private void Scan()
        {
            if (!model)
            {
                ModelLocator locator = GetComponent<ModelLocator>();
                Transform modelTransform = locator ? locator.modelTransform : null;
                model = modelTransform ? modelTransform.GetComponent<CharacterModel>()
                    : GetComponentInChildren<CharacterModel>(true);
                if (!model)
                {
                    return;
                }
            }
            // The list is rebuilt from scratch, so renderers added or destroyed since the last
            // scan are picked up.
            ours.Clear();
            CharacterModel.RendererInfo[] driven = model.baseRendererInfos;
            Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer renderer = all[i];
                if (!renderer)
                {
                    continue;
                }
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                {
                    continue;
                }
                // Anything listed in baseRendererInfos gets _Fade from its own
                // material template and from CharacterModel. Painting those
                // again would desync them.
                if (IsDriven(driven, renderer))
                {
                    continue;
                }
                ours.Add(renderer);
            }
            // Reset so the rebuilt list gets painted even when the fade has not changed.
            written = float.NaN;
        }

        private static bool IsDriven(CharacterModel.RendererInfo[] driven, Renderer renderer)
        {
            if (driven == null)
            {
                return false;
            }
            for (int i = 0; i < driven.Length; i++)
            {
                if (driven[i].renderer == renderer)
                {
                    return true;
                }
            }
            return false;
        }

        private float Wanted()
        {
            // An invisible model forces a fade of zero, whatever the stored field holds.
            if (model.visibility == VisibilityLevel.Invisible)
            {
                return 0f;
            }
            if (!fadeSearched)
            {
                fadeSearched = true;
                fadeField = typeof(CharacterModel).GetField("fade",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // A missing or non-float field is dropped, after which every body is drawn fully
                // solid at 1 with a single warning.
                if (fadeField == null || fadeField.FieldType != typeof(float))
                {
                    fadeField = null;
                    Plugin.Log.LogWarning("fade keeper: CharacterModel.fade unreadable fallback=solid");
                }
            }
            // Clamped to the 0 to 1 range, so an out-of-range value is written as the nearest end.
            return fadeField != null
                ? Mathf.Clamp01((float)fadeField.GetValue(model))
                : 1f;
        }

        private void Paint(float fade)
        {
            block = block ?? new MaterialPropertyBlock();
            int drawn = 0;
            for (int i = 0; i < ours.Count; i++)
            {
                Renderer renderer = ours[i];
                if (!renderer)
                {
                    continue;
                }
                // The existing block is read first so other properties already set on the renderer
                // survive and only _Fade changes.
                renderer.GetPropertyBlock(block);
                block.SetFloat(FadeProperty, fade);
                renderer.SetPropertyBlock(block);
                drawn++;
            }
            written = fade;
            // Announced once per instance, at its first paint that reached a renderer.
            if (!announced && drawn > 0)
            {
                announced = true;
                if (reports < MostReports)
                {
                    reports++;
                    Plugin.Log.LogInfo(
                        "fade keeper: carrying body=" + name + " " +
                        "gameDriven=" + (model.baseRendererInfos != null ? model.baseRendererInfos.Length : 0) + " " +
                        "unlisted=" + drawn + " " +
                        "firstFade=" + fade.ToString("0.00") + " " +
                        "maxReports=" + MostReports);
                }
            }
        }
    }
}
