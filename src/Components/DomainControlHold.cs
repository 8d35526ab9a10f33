/*
 * Holds a caster's controls by making the rig take this object as its camera override: control
 * input is refused, while look and the HUD stay allowed and the camera state passes through
 * unchanged. Push picks the local user's rig for the body, or else any rig targeting it. It gives
 * up, returning null, when there is no rig or another override is already set; otherwise it
 * installs a hidden instance. Release drops the override only if this instance still owns it, then
 * destroys the instance.
 */
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Holds a caster's controls for their own domain without touching what
    // the domain does: the camera keeps its state, and look and the HUD stay
    // free.
    internal sealed class DomainControlHold : ScriptableObject, ICameraStateProvider
    {
        /// <summary>
        /// The same blend time is used when the hold goes on and when it comes off, so both changes
        /// ease in the same way.
        /// </summary>
        private const float Blend = 0.05f;

        private CameraRigController rig;
        private CharacterBody body;

        internal static DomainControlHold Push(CharacterBody body)
        {
            CameraRigController found = FindRig(body);
            if (!found)
            {
                Plugin.Log.LogInfo("domain panel: control hold skipped caster=" + DomainCutIn.Name(body) +
                    " reason=noRig");
                return null;
            }

            // Someone else already owns the camera; leave it to them.
            if (found.overrideCam != null)
            {
                Plugin.Log.LogInfo("domain panel: control hold skipped caster=" + DomainCutIn.Name(body) +
                    " reason=overrideHeld by=" + found.overrideCam.GetType().Name);
                return null;
            }

            DomainControlHold hold = CreateInstance<DomainControlHold>();
            // HideAndDontSave keeps the instance out of the hierarchy and out of scene unloads, so
            // the Destroy in Release is what frees it.
            hold.hideFlags = HideFlags.HideAndDontSave;
            hold.rig = found;
            hold.body = body;
            found.SetOverrideCam(hold, Blend);
            // The held flag records whether the rig actually reports this instance as its override
            // after the call.
            Plugin.Log.LogInfo("domain panel: control held caster=" + DomainCutIn.Name(body) +
                " rig=" + found.name +
                " held=" + ReferenceEquals(found.overrideCam, hold));
            return hold;
        }

        internal void Release(string cause)
        {
            // Checks ownership first, so a release after another provider took the rig does not
            // clear theirs; a destroyed rig counts as not held.
            bool held = rig && ReferenceEquals(rig.overrideCam, this);
            if (held)
            {
                rig.SetOverrideCam(null, Blend);
            }

            Plugin.Log.LogInfo("domain panel: control released caster=" + DomainCutIn.Name(body) +
                " held=" + held + " cause=" + cause);
            Destroy(this);
        }

        /// <summary>
        /// Left empty on purpose: the camera state passed in by reference is returned as it came.
        /// </summary>
        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
        }

        public bool IsUserLookAllowed(CameraRigController cameraRigController)
        {
            return true;
        }

        /// <summary>
        /// Returning false here is the hold itself: the caster's control input is blocked while
        /// look stays free.
        /// </summary>
        public bool IsUserControlAllowed(CameraRigController cameraRigController)
        {
            return false;
        }

        public bool IsHudAllowed(CameraRigController cameraRigController)
        {
            return true;
        }

        // The local user's own rig first, then any rig targeting the body.
        private static CameraRigController FindRig(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }

            ReadOnlyCollection<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            if (users != null)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    LocalUser user = users[i];
                    if (user != null && user.cameraRigController && user.cachedBody == body)
                    {
                        return user.cameraRigController;
                    }
                }
            }

            ReadOnlyCollection<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
            if (rigs != null)
            {
                for (int i = 0; i < rigs.Count; i++)
                {
                    if (rigs[i] && rigs[i].target == body.gameObject)
                    {
                        return rigs[i];
                    }
                }
            }

            return null;
        }
    }
}
