/*
 * Hooks both ModelSkinController skin paths so a requested index is clamped into the controller's
 * skins array before the game applies it. The neck fit, animation driver and fade repair are told
 * which skin landed after the original application finishes, either straight away or when its
 * coroutine ends. The async path also waits one more frame and logs a layout probe for models
 * inside a character-select mannequin slot. The probed set is static and only ever added to, so
 * each model name and skin pair is logged once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.ContentManagement;
using RoR2.SurvivorMannequins;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Keeps every skin application inside the roster that was actually built.
    /// </summary>
    internal static class SkinIndexGuard
    {
        /// <summary>
        /// Each call adds another pair of hooks, which would run every step twice per apply, so
        /// this should run only once.
        /// </summary>
        internal static void Initialize()
        {
            On.RoR2.ModelSkinController.ApplySkin += ApplySkin;
            On.RoR2.ModelSkinController.ApplySkinAsync += ApplySkinAsync;
        }

        private static void ApplySkin(On.RoR2.ModelSkinController.orig_ApplySkin original,
            ModelSkinController self, int skinIndex)
        {
            // Clamping comes before the original call, so the game never gets an index outside the
            // skins array; with 3 skins a request of 5 applies 2 and a request of -1 applies 0.
            int applied = Clamp(self, skinIndex);
            Plugin.Log.LogInfo(
                $"skin: apply requested={skinIndex} applied={applied} model={self.name}");
            TextureAudit.NoteSkin($"{self.name}#{applied}");
            original(self, applied);
            // These notifications follow the original call so they act on the model as the skin
            // has just left it.
            JujutsuNeckFit.NotifySkinApplied(self.gameObject, applied);
            SukunaMixamoAnimationDriver.NotifySkinApplied(self.gameObject, applied);
            SkinFadeRepair.AfterSkinApplied(self.gameObject);
        }

        private static IEnumerator ApplySkinAsync(
            On.RoR2.ModelSkinController.orig_ApplySkinAsync original,
            ModelSkinController self, int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            int applied = Clamp(self, skinIndex);
            TextureAudit.NoteSkin($"{self.name}#{applied}");
            // The returned enumerator is wrapped rather than returned directly, so the fitting
            // steps run only after it has been driven to its end.
            IEnumerator inner = original(self, applied, unloadType);
            return FitAfter(inner, self, applied);
        }

        private static IEnumerator FitAfter(IEnumerator inner, ModelSkinController self, int applied)
        {
            while (inner != null && inner.MoveNext()) yield return inner.Current;
            // The controller may be destroyed while the coroutine ran; Unity's bool check is false
            // for a destroyed object, so the steps are skipped.
            if (self)
            {
                JujutsuNeckFit.NotifySkinApplied(self.gameObject, applied);
                SukunaMixamoAnimationDriver.NotifySkinApplied(self.gameObject, applied);
                SkinFadeRepair.AfterSkinApplied(self.gameObject);
            }
            // One frame later the mannequin has had its slot placement, so the
            // probe reports where the model is actually drawn.
            yield return null;
            if (self) MannequinProbe(self, applied);
        }

        /// <summary>
        /// Reports where a slotted model sits and how large it draws, relative to the slot and to
        /// its display root. Any exception is caught and logged so the probe cannot break skin
        /// application.
        /// </summary>
        private static void MannequinProbe(ModelSkinController self, int applied)
        {
            try
            {
                SurvivorMannequinSlotController slot = self.GetComponentInParent<
                    SurvivorMannequinSlotController>();
                // Short-circuit order matters: a model with no slot returns before its key is
                // recorded, and Add returning false marks a pair already logged.
                if (!slot || !probed.Add($"{self.name}#{applied}")) return;
                Transform display = self.transform;
                // Climbs from the model to the ancestor directly under the slot, which serves as
                // the display root for the reported offsets.
                while (display.parent
                    && display.parent != slot.transform) display = display.parent;
                Transform hips = null;
                // The true argument includes inactive transforms so a hidden hips bone is still
                // found; the first exact name match wins.
                foreach (Transform value in self.GetComponentsInChildren<Transform>(true))
                    if (value.name == "mixamorig:Hips") { hips = value; break; }
                bool any = false;
                Bounds bounds = default;
                int renderers = 0;
                // Only enabled renderers on active objects count, so the bounds cover what is
                // drawn. The box starts from the first renderer rather than the default zero box,
                // which would pull the centre toward the origin.
                foreach (SkinnedMeshRenderer renderer in self
                    .GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    if (!any) { bounds = renderer.bounds; any = true; }
                    else bounds.Encapsulate(renderer.bounds);
                    renderers++;
                }
                Plugin.Log.LogInfo($"mannequin: skin={applied} model={self.name} display='{display.name}' "
                    + $"displayAtSlot={Triple(slot.transform.InverseTransformPoint(display.position))} "
                    + $"displayScale={Triple(display.localScale)} "
                    + $"hips={(hips ? Triple(display.InverseTransformPoint(hips.position)) : "none")} "
                    + $"drawnCentre={(any ? Triple(display.InverseTransformPoint(bounds.center)) : "none")} "
                    + $"drawnSize={(any ? Triple(bounds.size) : "none")} renderers={renderers}");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogInfo($"mannequin: probe threw {exception.Message}");
            }
        }

        /// <summary>
        /// Uses three decimals in the invariant culture so logs read the same under a decimal-comma
        /// locale; (1.5, 0, -2) becomes 1.500/0.000/-2.000.
        /// </summary>
        private static string Triple(Vector3 value)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return $"{value.x.ToString("0.000", c)}/{value.y.ToString("0.000", c)}/{value.z.ToString("0.000", c)}";
        }

        /// <summary>
        /// A missing controller or a null or empty skins array returns 0 instead of clamping
        /// against an upper bound of -1. Otherwise the index is clamped to 0..count-1, and a line
        /// is logged only when the value changed.
        /// </summary>
        private static int Clamp(ModelSkinController controller, int skinIndex)
        {
            int count = controller && controller.skins != null ? controller.skins.Length : 0;
            if (count <= 0) return 0;
            int used = Mathf.Clamp(skinIndex, 0, count - 1);
            if (used != skinIndex)
                Plugin.Log.LogInfo($"skin: clamped requested={skinIndex} model={controller.name} "
                    + $"available={count} used={used}");
            return used;
        }

        /// <summary>
        /// Keys are name#skinIndex, the same form as the texture audit note.
        /// </summary>
        private static readonly HashSet<string> probed = new HashSet<string>();
    }
}
