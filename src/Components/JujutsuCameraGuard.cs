using System;
using System.Reflection;
using System.Text;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Keeps the rig usable when its own update lets an exception out of a hooked prolog.
    /// </summary>
    /// <remarks>
    /// When CameraRigController.EarlyUpdate throws, the active camera mode's instance data is
    /// rebuilt, and a domain override camera that keeps throwing on consecutive frames is
    /// dropped. The first failure is described in full, and an error follows once the failures
    /// reach a ceiling.
    /// </remarks>
    internal static class JujutsuCameraGuard
    {
        /// <summary>
        /// After this many failures, a single error is logged; catching continues after it.
        /// </summary>
        const int ReportCeiling = 20;
        const int DropAfterConsecutiveFrames = 3;

        static bool hooked;
        static int failures;
        static bool exhausted;
        static bool droppedReported;
        static int consecutive;
        static int lastFailureFrame = -1;

        static FieldInfo contextField;
        static FieldInfo instanceSlot;
        /// <summary>
        /// The lookup runs once. A failed lookup is not retried, so repair stays unavailable for
        /// the session.
        /// </summary>
        static bool fieldSearched;

        internal static void Install()
        {
            if (hooked) return;
            hooked = true;
            // hooked is set before the try, so a hook that fails to install is not attempted
            // again.
            try
            {
                On.RoR2.CameraRigController.EarlyUpdate += Guard;
                Plugin.Log?.LogInfo("camera guard: installed");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"camera guard: install failed ex={ex}");
            }
        }

        /// <summary>Replaces the instance data on demand, for callers that can see why it is needed.</summary>
        internal static bool Refresh(CameraRigController rig)
        {
            if (!rig) return false;
            try
            {
                return Write(rig);
            }
            catch
            {
                return false;
            }
        }

        private static void Guard(On.RoR2.CameraRigController.orig_EarlyUpdate original, CameraRigController self)
        {
            try
            {
                original(self);
            }
            catch (Exception ex)
            {
                // Counts failures across all rigs and never resets.
                failures++;
                Repair(self, ex);
            }
        }

        private static void Repair(CameraRigController rig, Exception exception)
        {
            // True only for the very first failure of the session.
            bool first = failures == 1;
            if (first) Describe(rig, exception);

            // Throws in consecutive frames are counted, so an override camera that keeps
            // failing can be dropped.
            consecutive = Time.frameCount == lastFailureFrame + 1 ? consecutive + 1 : 1;
            lastFailureFrame = Time.frameCount;
            // Counted before the null check, so a destroyed rig still extends or breaks the
            // streak.
            if (!rig) return;

            try
            {
                // Only these two override types are ever dropped. Any other override keeps its
                // place and only gets its instance data rebuilt.
                if ((rig.overrideCam is GojoFaceCamera || rig.overrideCam is DomainControlHold)
                    && consecutive >= DropAfterConsecutiveFrames)
                {
                    rig.SetOverrideCam(null, 0.3f);
                    if (!droppedReported)
                    {
                        droppedReported = true;
                        Plugin.Log?.LogWarning($"camera guard: dropped domain shot consecutiveThrows={consecutive}");
                    }
                }

                if (Write(rig) && first)
                {
                    Plugin.Log?.LogWarning($"camera guard: rebuilt instance data mode='{rig.cameraMode?.GetType().Name}'");
                }
            }
            catch (Exception ex)
            {
                if (first) Plugin.Log?.LogError($"camera guard: repair failed ex={ex}");
            }

            // Equality plus the flag keep this error to exactly one.
            if (failures == ReportCeiling && !exhausted)
            {
                exhausted = true;
                Plugin.Log?.LogError($"camera guard: repair not holding throws={ReportCeiling} " +
                               "catching=yes camera,hud=mayMisbehave");
            }
        }

        // Logs the mode, instance data and override the rig held when the first throw happened.
        private static void Describe(CameraRigController rig, Exception exception)
        {
            string mode = "none";
            string instance = "none";
            try
            {
                if (rig && rig.cameraMode != null) mode = rig.cameraMode.GetType().Name;
                if (Locate(rig))
                {
                    object context = contextField.GetValue(rig);
                    object value = context == null ? null : instanceSlot.GetValue(context);
                    instance = value == null ? "null" : value.GetType().FullName;
                }
                else
                {
                    instance = "slotNotFound";
                }
            }
            catch
            {
                // A probe that cannot read the rig leaves the labels it already has.
            }

            Plugin.Log?.LogError($"camera guard: rig update threw hud,camera=wouldBeLost mode='{mode}' instanceData='{instance}' " +
                           $"override='{(rig && rig.overrideCam != null ? rig.overrideCam.GetType().Name : "none")}' " +
                           $"action=repair ex={exception}");
        }

        // The rig's context field is found by name, and the instance data slot is its first
        // field typed as object.
        private static bool Locate(CameraRigController rig)
        {
            if (fieldSearched) return contextField != null && instanceSlot != null;
            // Returning without marking the search as done lets a later call with a live rig still
            // try the lookup.
            if (!rig) return false;
            fieldSearched = true;

            try
            {
                contextField = typeof(CameraRigController).GetField(
                    "cameraModeContext",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (contextField == null)
                {
                    Plugin.Log?.LogWarning("camera guard: cameraModeContext=none repair=unavailable");
                    return false;
                }

                FieldInfo[] slots = contextField.FieldType.GetFields(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var layout = new StringBuilder();
                for (int i = 0; i < slots.Length; i++)
                {
                    if (layout.Length > 0) layout.Append(", ");
                    layout.Append(slots[i].FieldType.Name).Append(' ').Append(slots[i].Name);
                    // The first field typed exactly as object is taken. The loop still walks every
                    // field so the layout can be logged.
                    if (instanceSlot == null && slots[i].FieldType == typeof(object)) instanceSlot = slots[i];
                }

                if (instanceSlot == null)
                {
                    Plugin.Log?.LogWarning($"camera guard: no object slot context={contextField.FieldType.Name} " +
                                   $"repair=unavailable slots={layout}");
                    return false;
                }

                Plugin.Log?.LogInfo($"camera guard: repair via slot=cameraModeContext.{instanceSlot.Name} " +
                               $"context=[{layout}]");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"camera guard: rig unreadable ex={ex}");
                return false;
            }
        }

        private static bool Write(CameraRigController rig)
        {
            if (!rig || !Locate(rig)) return false;
            CameraModeBase mode = rig.cameraMode;
            if (mode == null) return false;

            // If the context is a value type, GetValue returns a boxed copy. The write-back below
            // is what makes the new slot value reach the rig.
            object context = contextField.GetValue(rig);
            if (context == null) return false;
            // Fresh instance data from the current mode replaces whatever the slot held.
            instanceSlot.SetValue(context, mode.CreateInstanceData(rig));
            contextField.SetValue(rig, context);
            return true;
        }
    }
}
