/*
 * Puts the view of the body's own camera rig at a fixed point in front of the body, looking back
 * at it, for as long as the returned instance is held. Push finds the rig, picks a flat front
 * direction, swaps in short fade distances while keeping the old ones, and registers the instance
 * as the rig's override. The rig then asks GetCameraState for the view's position, rotation and
 * field of view. Release puts the fade distances back, hands the view back only if this instance
 * still holds it, and destroys the instance, so each successful Push should be paired with one
 * Release.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Fixed third-person shot facing the body, installed as a camera override on the
    // rig that follows it. User look and control are disabled while it holds; the rig's
    // fade distances are shortened for the shot and restored on release.
    internal sealed class GojoFaceCamera : ScriptableObject, ICameraStateProvider
    {
        /// <summary>
        /// Horizontal distance from the aim point to the camera along ahead; because ahead is a
        /// flat unit vector, the camera never sits straight above or below the aim point.
        /// </summary>
        private const float Distance = 4.5f;
        /// <summary>
        /// Added to corePosition to get the aim point when no feet-based aim was requested.
        /// </summary>
        private const float HeadHeight = 0.55f;
        /// <summary>
        /// Seconds passed to SetOverrideCam when the shot is installed; BlendOut is used when it is
        /// handed back.
        /// </summary>
        private const float BlendIn = 0.35f;
        internal const float BlendOut = 0.3f;
        /// <summary>
        /// Metres above the aim point for the straight-on Push; PushHighAngle uses SukunaRise
        /// instead, putting the camera 1.5 m above the aim.
        /// </summary>
        private const float GojoRise = 0.15f;
        private const float SukunaRise = 1.5f;
        /// <summary>
        /// Lowest camera height above the feet; GetCameraState lifts any position below it.
        /// </summary>
        private const float FloorClearance = 0.35f;
        /// <summary>
        /// Rig fade distances written while the shot holds; the rig's previous values are kept in
        /// restoreFadeStart and restoreFadeEnd.
        /// </summary>
        private const float ShotFadeStart = 0.1f;
        private const float ShotFadeEnd = 0.4f;
        private const float GojoSideAngle = 0f;
        internal const float SukunaSideAngle = 32f;

        private CharacterBody body;
        private float rise;
        private float restoreFadeStart;
        private float restoreFadeEnd;
        private bool fadeOverridden;
        /// <summary>
        /// Flat unit direction from the aim point to the camera, fixed at Push time: the camera
        /// follows the body's position but not its turning.
        /// </summary>
        private Vector3 ahead;
        private bool aimsAboveFeet;
        private float aimAboveFeet;
        /// <summary>
        /// Zero unless the five-argument Push sets it; zero or less leaves the rig's field of view
        /// as given.
        /// </summary>
        private float fieldOfViewScale;
        /// <summary>
        /// Rig the shot was installed on, used by Release when FindRig no longer returns one, for
        /// example after the body is gone.
        /// </summary>
        private CameraRigController ownerRig;

        private static GojoFaceCamera Create(CharacterBody owner, Vector3 frontDirection, float riseAboveHead)
        {
            var camera = CreateInstance<GojoFaceCamera>();
            // Keeps the instance out of the scene and out of scene saving; Release destroys it
            // explicitly.
            camera.hideFlags = HideFlags.HideAndDontSave;
            camera.body = owner;
            camera.ahead = frontDirection;
            camera.rise = riseAboveHead;
            return camera;
        }

        internal static GojoFaceCamera Push(CharacterBody body) => Push(body, GojoSideAngle, GojoRise);

        // Args: side yaw off the body's facing (deg); the camera rises higher above the aim point.
        internal static GojoFaceCamera PushHighAngle(CharacterBody body, float sideAngle) => Push(body, sideAngle, SukunaRise);

        // Args: side yaw off the body's facing (deg), vertical rise (m), displayed
        // aim height above the feet (m), and a field of view multiplier.
        internal static GojoFaceCamera Push(CharacterBody body, float sideAngle, float riseAboveAim, float aimAboveFeet, float fieldOfViewScale)
        {
            // These settings are written after the instance is already installed; GetCameraState
            // reads them on every call, so they apply from its next call.
            var camera = Push(body, sideAngle, riseAboveAim);
            // Null means no rig was found, and nothing is set or logged.
            if (camera != null)
            {
                camera.aimsAboveFeet = true;
                camera.aimAboveFeet = aimAboveFeet;
                camera.fieldOfViewScale = fieldOfViewScale;
                Plugin.Log.LogInfo($"domain shot: aim=feet+{aimAboveFeet:0.##}m " +
                                   $"rise={riseAboveAim:0.##}m fov=x{fieldOfViewScale:0.##}");
            }
            return camera;
        }

        internal static GojoFaceCamera Push(CharacterBody body, float sideAngle, float riseAboveHead)
        {
            CameraRigController rig = FindRig(body);
            if (!rig)
            {
                Plugin.Log.LogWarning($"domain shot: skipped body={body.name} rigs={CountRigs()} owned=none");
                return null;
            }

            CharacterDirection direction = body.GetComponent<CharacterDirection>();
            // Facing comes from CharacterDirection when present; its height is dropped so the
            // camera offset stays level.
            Vector3 facing = direction ? direction.forward : Vector3.zero;
            facing.y = 0f;
            // Fallback direction runs from the rig's current position to the body, flattened, so
            // the new camera lands past the body looking back toward where the old view was.
            Vector3 fromCamera = body.corePosition - rig.transform.position;
            fromCamera.y = 0f;

            Vector3 front;
            // A threshold of 0.0001 on the squared length means any flat length under 0.01 counts
            // as no direction; world forward is the last fallback.
            if (facing.sqrMagnitude > 0.0001f)
            {
                front = facing.normalized;
            }
            else if (fromCamera.sqrMagnitude > 0.0001f)
            {
                front = fromCamera.normalized;
            }
            else
            {
                front = Vector3.forward;
            }
            // Example: front (0,0,1) with sideAngle 32 becomes about (0.53, 0, 0.85); rotating
            // about up keeps front flat and of unit length.
            if (Mathf.Abs(sideAngle) > 0.01f)
            {
                front = Quaternion.AngleAxis(sideAngle, Vector3.up) * front;
            }

            GojoFaceCamera camera = Create(body, front, riseAboveHead);
            camera.ownerRig = rig;
            // The rig's fade values are saved before they are overwritten, and fadeOverridden lets
            // Release put them back exactly once.
            camera.restoreFadeStart = rig.fadeStartDistance;
            camera.restoreFadeEnd = rig.fadeEndDistance;
            camera.fadeOverridden = true;
            rig.fadeStartDistance = ShotFadeStart;
            rig.fadeEndDistance = ShotFadeEnd;
            rig.SetOverrideCam(camera, BlendIn);

            // Used only by the log line below.
            Vector3 cameraDerived = fromCamera.sqrMagnitude > 0.0001f ? fromCamera.normalized : Vector3.zero;
            Plugin.Log.LogInfo($"domain shot: rig={rig.name} body={body.name} " +
                               $"side={sideAngle:0.#}deg front=({front.x:0.##}, {front.y:0.##}, {front.z:0.##}) " +
                               $"src={(direction ? "CharacterDirection" : "camera")} " +
                               $"cameraDerived=({cameraDerived.x:0.##}, {cameraDerived.y:0.##}, {cameraDerived.z:0.##}) " +
                               $"held={ReferenceEquals(rig.overrideCam, camera)}");
            return camera;
        }

        internal void Release()
        {
            // A rig found now wins over the one stored at Push; if neither exists, only Destroy
            // runs.
            CameraRigController rig = FindRig(body) ?? ownerRig;
            if (rig)
            {
                if (fadeOverridden)
                {
                    fadeOverridden = false;
                    rig.fadeStartDistance = restoreFadeStart;
                    rig.fadeEndDistance = restoreFadeEnd;
                }
                // Hands the view back only while this instance still holds it, so an override
                // installed after this one is left in place.
                if (ReferenceEquals(rig.overrideCam, this))
                {
                    rig.SetOverrideCam(null, BlendOut);
                }
            }
            // The instance is unusable afterwards; callers should drop their reference after
            // Release.
            Destroy(this);
        }

        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            // With the body gone, the state passed in is left unchanged.
            if (!body)
            {
                return;
            }

            // Example with the default Push: a core at y 1 and ahead (0,0,1) give an aim at y 1.55
            // and a position 4.5 m further along z at y 1.70; PushHighAngle's rise of 1.5 puts it
            // at y 3.05.
            Vector3 aim = aimsAboveFeet
                ? body.footPosition + Vector3.up * aimAboveFeet
                : body.corePosition + Vector3.up * HeadHeight;
            Vector3 position = aim + ahead * Distance + Vector3.up * rise;
            // A camera below feet + 0.35 is lifted to that height in y only; the look rotation is
            // then computed from the lifted point.
            float floor = body.footPosition.y + FloorClearance;
            if (position.y < floor)
            {
                position.y = floor;
            }

            cameraState.position = position;
            // aim minus position is never zero, because the horizontal offset is always 4.5 m.
            cameraState.rotation = Quaternion.LookRotation(aim - position, Vector3.up);
            if (fieldOfViewScale > 0f)
            {
                // Example: a baseFov of 60 with a scale of 1.2 gives 72; it is computed from
                // baseFov on each call, so it does not compound.
                cameraState.fov = cameraRigController.baseFov * fieldOfViewScale;
            }
        }

        /// <summary>
        /// Look and control are refused while the rig uses this provider, but the HUD stays shown.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;

        public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;

        public bool IsHudAllowed(CameraRigController cameraRigController) => true;

        // Prefers the local user whose body this is, then any rig targeting the body.
        private static CameraRigController FindRig(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }

            // A local user whose cached body is this one is preferred over any other rig.
            var users = LocalUserManager.readOnlyLocalUsersList;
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

            // Works on a copy of the instance list; an empty array stands in when the list is
            // null.
            CameraRigController[] rigs = CameraRigController.readOnlyInstancesList != null
                ? CameraRigController.readOnlyInstancesList.ToArray()
                : Array.Empty<CameraRigController>();
            foreach (CameraRigController rig in rigs)
            {
                // Fallback: the first rig in list order whose target is the body's GameObject;
                // null when none matches.
                if (rig && rig.target == body.gameObject)
                {
                    return rig;
                }
            }
            return null;
        }

        private static int CountRigs()
        {
            // Count for the skip warning only; zero when the list is null.
            return CameraRigController.readOnlyInstancesList == null ? 0 : CameraRigController.readOnlyInstancesList.Count;
        }
    }
}
