/*
 * Hooks the logbook page's SetEntry so that, for a limited number of pages per scene, it logs what
 * the game's model panel ends up showing: the entry and its prefab, the panel and its render
 * texture, the spawned model with up to four renderers, the camera framing, and the lights that
 * reach the manualRender layer. Initialize installs the hook once and resets the page budget on
 * every scene change. Report lets the game's own SetEntry run, then defers Describe to the second
 * RoR2Application.onUpdate callback. Describe writes the page line and then calls DescribeInstance
 * and DescribeCamera, which read private ModelPanel fields through FieldInfo handles cached at
 * initialization.
 */
using System;
using System.Reflection;
using System.Text;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using RoR2.UI;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The collection's model page is delegated to the game because hand-rolling its camera is what made
    /// it appear incomplete, yet the game's own framing is still unverified. Log what it ends up with, in
    /// the generic terms the game itself uses, so the next test can change one number at a time.
    /// </summary>
    internal static class JujutsuLogbookProbe
    {
        /// <summary>
        /// Per-scene budget: once pagesReported reaches 8, Report stops scheduling descriptions
        /// until a scene change sets the counter back to zero.
        /// </summary>
        private const int MostPagesReported = 8;

        private static int pagesReported;
        private static bool installed;
        /// <summary>
        /// Reflection handles for private ModelPanel fields. Any of them may be null if GetField
        /// finds no match, and the readers below then fall back to null, NaN or Vector3.zero
        /// instead of throwing.
        /// </summary>
        private static FieldInfo modelInstanceField;
        private static FieldInfo pivotPointField;
        private static FieldInfo minDistanceField;
        private static FieldInfo maxDistanceField;
        private static FieldInfo zoomField;
        private static FieldInfo rigField;
        private static FieldInfo modelCameraField;

        internal static void Initialize()
        {
            // Without this guard, a second call would subscribe the hook and the scene handler
            // again, and every page would be reported twice.
            if (installed) return;
            installed = true;
            const BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
            modelInstanceField = typeof(ModelPanel).GetField("modelInstance", privateInstance);
            pivotPointField = typeof(ModelPanel).GetField("pivotPoint", privateInstance);
            minDistanceField = typeof(ModelPanel).GetField("minDistance", privateInstance);
            maxDistanceField = typeof(ModelPanel).GetField("maxDistance", privateInstance);
            zoomField = typeof(ModelPanel).GetField("zoom", privateInstance);
            rigField = typeof(ModelPanel).GetField("cameraRigController", privateInstance);
            modelCameraField = typeof(ModelPanel).GetField("modelCamera", privateInstance);

            On.RoR2.UI.LogBook.LogBookPage.SetEntry += Report;
            // Gives each scene its own fresh allowance of eight pages.
            SceneManager.activeSceneChanged += (went, arrived) => pagesReported = 0;
            Plugin.Log.LogInfo($"logbook probe: armed pages={MostPagesReported} reports=model,camera");
        }

        private static void Report(On.RoR2.UI.LogBook.LogBookPage.orig_SetEntry original, LogBookPage self,
            UserProfile userProfile, Entry entry)
        {
            // The game's SetEntry runs first so the page is populated before anything is counted
            // or inspected. Skipping it would leave the page unfilled.
            original(self, userProfile, entry);
            // Unity's bool check on self also rejects a destroyed page. Entries turned away here
            // do not use up the budget.
            if (!self || entry == null || pagesReported >= MostPagesReported) return;

            pagesReported++;
            // SetEntry is the start of a page coming alive, not proof the model has finished swapping in,
            // so measure after the frame has caught up rather than guessing at how long that takes.
            var wait = 2;
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            // Trace: wait starts at 2, the first update drops it to 1 and returns, and the second
            // drops it to 0, unsubscribes and describes the page.
            Action tick = null;
            tick = () =>
            {
                if (--wait > 0) return;
                RoR2Application.onUpdate -= tick;
                Describe(self, userProfile, entry);
            };
            RoR2Application.onUpdate += tick;
        }

        private static void Describe(LogBookPage page, UserProfile userProfile, Entry entry)
        {
            // An exception anywhere in the description is logged as a warning, so it never escapes
            // into the update callback.
            try
            {
                if (!page) return;
                var summary = new StringBuilder();
                string name;
                // If GetDisplayName throws, the raw name token is logged instead, or "?" when that
                // token is null.
                try { name = entry.GetDisplayName(userProfile); }
                catch (Exception) { name = entry.nameToken ?? "?"; }

                summary.Append($"logbook probe: page name=\"{name}\"");
                var prefab = entry.modelPrefab;
                summary.Append($" model={(prefab ? prefab.name : "NONE")}");
                // A null address logs as empty quotes, which keeps the field present on every
                // line.
                summary.Append($" address='{entry.modelPrefabAddress?.AssetGUID ?? string.Empty}'");

                var panel = page.modelPanel;
                if (!panel)
                {
                    summary.Append(" panel=none");
                    Plugin.Log.LogInfo(summary.ToString());
                    return;
                }

                // The box is the panel's grandparent. When the panel has no parent it is null and
                // is logged as "missing".
                var box = panel.transform.parent != null ? panel.transform.parent.parent : null;
                summary.Append($" panel={(panel.isActiveAndEnabled ? "live" : "notLive")}");
                summary.Append($" box={(box ? (box.gameObject.activeInHierarchy ? "on" : "OFF") : "missing")}");
                summary.Append($" texture={(panel.renderTexture ? $"{panel.renderTexture.width}x{panel.renderTexture.height}" : "NONE")}");
                // One optional decimal, so 60 prints as "60" and 37.5 as "37.5".
                summary.Append($" fov={panel.fov:0.#}");
                summary.Append($" background={Describe(panel.camBackgroundColor)}");
                Plugin.Log.LogInfo(summary.ToString());

                // Reached only when a panel exists. The early return above skips both the instance
                // and the camera lines.
                DescribeInstance(panel);
                DescribeCamera(panel);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("logbook probe: describe failed ex=" + ex);
            }
        }

        private static void DescribeInstance(ModelPanel panel)
        {
            // Yields null if the field handle is missing or the value is not a GameObject. The
            // check below then logs "none".
            var instance = modelInstanceField?.GetValue(panel) as GameObject;
            if (!instance)
            {
                Plugin.Log.LogInfo("  instance: none drawn=nothing");
                return;
            }

            // Passing true includes renderers on inactive children, so they are counted and
            // flagged objectInactive rather than silently dropped.
            var renderers = instance.GetComponentsInChildren<Renderer>(true);
            var prefix = new StringBuilder();
            prefix
                .Append($"  instance: name='{instance.name}'")
                .Append($" state={(instance.activeInHierarchy ? "active" : "INACTIVE")}")
                .Append($" pos={Describe(instance.transform.position)}")
                .Append($" scale={Describe(instance.transform.lossyScale)}")
                .Append($" renderers={renderers.Length}");
            Plugin.Log.LogInfo(prefix.ToString());

            // Only the first four renderers get a detail line, although the total was already
            // logged above.
            for (var index = 0; index < renderers.Length && index < 4; index++)
            {
                var renderer = renderers[index];
                if (!renderer) continue;
                var material = renderer.sharedMaterial;
                var shader = material ? material.shader : null;
                var bounds = renderer.bounds;
                // colour and mainTex print "n/a" when the material lacks the property and "NONE"
                // when the texture slot is empty. Shader support and pass count fall back to false
                // and 0 without a material.
                Plugin.Log.LogInfo(
                    $"    renderer: name='{renderer.gameObject.name}'" +
                    $" enabled={(renderer.enabled ? "on" : "OFF")}" +
                    $"{(renderer.gameObject.activeInHierarchy ? string.Empty : " objectInactive=yes")}" +
                    $" layer={renderer.gameObject.layer}" +
                    $" layerName='{LayerMask.LayerToName(renderer.gameObject.layer)}'" +
                    $" visible={renderer.isVisible}" +
                    $" boundsCentre={Describe(bounds.center)}" +
                    $" boundsSize={Describe(bounds.size)}" +
                    $" material='{(material ? material.name : "NONE")}'" +
                    $" shader='{(shader ? shader.name : "NONE")}'" +
                    $" supported={(shader && shader.isSupported)}" +
                    $" passes={(material ? material.passCount : 0)}" +
                    $" colour={(material && material.HasProperty("_Color") ? Describe(material.GetColor("_Color")) : "n/a")}" +
                    $" mainTex={(material && material.HasProperty("_MainTex") ? (material.GetTexture("_MainTex") ? material.GetTexture("_MainTex").name : "NONE") : "n/a")}");
            }
        }

        private static void DescribeCamera(ModelPanel panel)
        {
            var rig = rigField?.GetValue(panel) as CameraRigController;
            var modelCamera = modelCameraField?.GetValue(panel) as ModelCamera;
            var camera = modelCamera ? modelCamera.attachedCamera : null;
            // The unboxing casts run only when the handle exists. Otherwise NaN is used, so the
            // computed distance also prints NaN instead of a plausible number.
            var minimumDistance = minDistanceField != null ? (float)minDistanceField.GetValue(panel) : float.NaN;
            var maximumDistance = maxDistanceField != null ? (float)maxDistanceField.GetValue(panel) : float.NaN;
            var zoom = zoomField != null ? (float)zoomField.GetValue(panel) : float.NaN;
            var pivot = pivotPointField != null ? (Vector3)pivotPointField.GetValue(panel) : Vector3.zero;

            var framing = new StringBuilder();
            // LerpUnclamped gives min + (max − min) × zoom. For example, with min 1, max 5 and
            // zoom 0.5 the line shows at=3m, and zoom values outside 0..1 are not clamped.
            framing
                .Append($"  framing: pivot={Describe(pivot)}")
                .Append($" distance={minimumDistance:0.###}-{maximumDistance:0.###}")
                .Append($" zoom={zoom:0.##}")
                .Append($" at={Mathf.LerpUnclamped(minimumDistance, maximumDistance, zoom):0.###}m");
            if (camera)
            {
                framing
                    .Append($" camera={Describe(camera.transform.position)}")
                    .Append($" facing={Describe(camera.transform.forward)}")
                    .Append($" clip={camera.nearClipPlane:0.###}-{camera.farClipPlane:0.}")
                    .Append($" path={camera.actualRenderingPath}")
                    .Append($" mask=0x{camera.cullingMask:X}")
                    .Append($" clears={camera.clearFlags}")
                    .Append($" background={Describe(camera.backgroundColor)}");
            }
            else framing.Append(" camera=none");
            // The rig position is appended only when a rig exists. Unlike the camera, there is no
            // "none" marker.
            if (rig) framing.Append($" rig={Describe(rig.transform.position)}");
            Plugin.Log.LogInfo(framing.ToString());

            // Count the active lights whose culling mask reaches the manualRender layer the model is drawn on.
            var visibleLights = 0;
            var lights = new StringBuilder("  lights:");
            // Scans every Light object Unity returns for the loaded scenes, on each described
            // page.
            foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (!light || !light.isActiveAndEnabled) continue;
                // A bitwise AND with the layer's mask bit. A zero result means the light's culling
                // mask excludes the layer, so the light is skipped.
                if ((light.cullingMask & RoR2.LayerIndex.manualRender.mask) == 0) continue;
                visibleLights++;
                // Only the first four matching lights are detailed, but the final
                // reachManualRender count includes all of them.
                if (visibleLights <= 4)
                    lights.Append($" | {light.type} name='{light.gameObject.name}' intensity={light.intensity:0.##}" +
                        $" colour={Describe(light.color)} mask=0x{light.cullingMask:X}");
            }
            lights.Append($" | reachManualRender={visibleLights}");
            Plugin.Log.LogInfo(lights.ToString());
        }

        /// <summary>
        /// Two optional decimals per component, so (1.234, 0, −2.5) prints as "(1.23, 0, -2.5)".
        /// The Color overload formats r, g, b and a the same way.
        /// </summary>
        private static string Describe(Vector3 value) => $"({value.x:0.##}, {value.y:0.##}, {value.z:0.##})";
        private static string Describe(Color value) => $"rgba({value.r:0.##}, {value.g:0.##}, {value.b:0.##}, {value.a:0.##})";
    }
}
