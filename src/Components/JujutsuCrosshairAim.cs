using System.Collections.ObjectModel;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Keeps projectile direction on the point the crosshair is over.
    /// </summary>
    /// <remarks>
    /// The camera sits offset from the body, so a shot fired from the body's aim origin along
    /// the camera's forward misses the point under the crosshair. On the body with authority,
    /// the aim direction is re-pointed from the aim origin through that point.
    /// </remarks>
    internal sealed class JujutsuCrosshairAim : MonoBehaviour
    {
        /// <summary>
        /// Shared by every body, so at most five corrections are reported per session in total.
        /// </summary>
        private static int reported;

        // Keeps the aim point ahead of the body, so a near crosshair point cannot turn the shot
        // around.
        private const float MinimumLead = 8f;

        // How far a camera ray that hits nothing is taken to reach.
        private const float MaximumReach = 2000f;

        // A correction smaller than this is not worth reporting.
        private const float ReportableCorrection = 15f;
        private const int ReportLimit = 5;

        RoR2.CharacterBody body;
        InputBankTest input;

        internal static void Apply(GameObject bodyPrefab)
        {
            // Adds the component once, and only to prefabs that carry a CharacterBody.
            if (!bodyPrefab || !bodyPrefab.GetComponent<CharacterBody>() || bodyPrefab.GetComponent<JujutsuCrosshairAim>()) return;
            bodyPrefab.AddComponent<JujutsuCrosshairAim>();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            input = GetComponent<InputBankTest>();
        }

        /// <summary>
        /// Running in LateUpdate puts this write after every Update of the frame. Only the body
        /// with authority is re-aimed.
        /// </summary>
        void LateUpdate()
        {
            if (!body || !input || !body.hasEffectiveAuthority) return;

            CameraRigController rig = FindRig();
            if (!rig) return;

            // Falls back to the rig's own transform when there is no scene camera.
            Transform sight = rig.sceneCam ? rig.sceneCam.transform : rig.transform;
            Vector3 toward = sight.forward;
            if (toward.sqrMagnitude < 0.0001f) return;
            toward.Normalize();

            Vector3 eye = sight.position;
            Vector3 origin = body.aimOrigin;
            // How far along the camera's forward the aim origin sits. A body behind the camera
            // counts as at the camera.
            float bodyDepth = Mathf.Max(0f, Vector3.Dot(origin - eye, toward));

            // Depth along the camera's forward to the crosshair point. When that point is not
            // ahead of the camera, the world is probed along the forward instead, and a ray that
            // hits nothing runs to the maximum reach.
            float depth = Vector3.Dot(rig.crosshairWorldPosition - eye, toward);
            // Written as a negation so that a NaN depth also takes the probe path.
            if (!(depth > 0f))
            {
                depth = MaximumReach;
                if (Physics.Raycast(new Ray(eye, toward), out RaycastHit hit, MaximumReach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    depth = hit.distance;
                }
            }

            // For example, with the body 6 m ahead of the camera and the crosshair point 3 m away,
            // depth becomes 14 m, which is 8 m beyond the body.
            depth = Mathf.Max(depth, bodyDepth + MinimumLead);
            Vector3 through = eye + toward * depth;

            Vector3 corrected = through - origin;
            // When the aim origin sits on the aim point, the direction is left as it was.
            if (corrected.sqrMagnitude < 0.0001f) return;
            corrected.Normalize();

            // Reported before assigning, so the report compares against the direction the body
            // already had.
            Report(corrected, depth, bodyDepth);
            input.aimDirection = corrected;
        }

        // The local user's rig for this body first, otherwise any rig whose target is this body.
        private CameraRigController FindRig()
        {
            ReadOnlyCollection<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            if (users != null)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    LocalUser user = users[i];
                    if (user != null && user.cameraRigController && user.cachedBody == body) return user.cameraRigController;
                }
            }

            ReadOnlyCollection<CameraRigController> all = CameraRigController.readOnlyInstancesList;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] && all[i].target == gameObject) return all[i];
                }
            }
            return null;
        }

        private void Report(Vector3 corrected, float distance, float bodyDepth)
        {
            if (reported >= ReportLimit) return;

            Vector3 was = input.aimDirection;
            if (was.sqrMagnitude < 0.0001f) return;

            float change = Vector3.Angle(was, corrected);
            if (change < ReportableCorrection) return;

            reported++;
            Plugin.Log.LogInfo($"aim: corrected body={body.name} off={change:0.0}deg " +
                             $"cameraToAim={distance:0.0}m cameraToBody={bodyDepth:0.0}m");
        }
    }
}
