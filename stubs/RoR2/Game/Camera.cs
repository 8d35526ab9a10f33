// Stand-in for Risk of Rain 2's camera rig (CameraRigController, RoR2.CameraModes, CameraState, override camera providers): a third-person camera behind the target along the aim.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CameraModes;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public class ModelCamera : MonoBehaviour
    {
        public Camera attachedCamera;
        public static ModelCamera instance { get; private set; }
        private void Awake() { instance = this; if (!attachedCamera) attachedCamera = GetComponent<Camera>(); }
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform;
        public Transform cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public Vector3 modelPositionOffset;
        public float minDistance = 1f;
        public float maxDistance = 10f;
        public UnityEngine.Events.UnityEvent triggerOnLogbook;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(instancesList);

        public Camera sceneCam;
        public RoR2.UI.HUD hud;
        public LocalUser localUserViewer;
        public NetworkUser viewer;
        public GameObject target;
        public float baseFov = 60f;
        public float fadeStartDistance = 1f;
        public float fadeEndDistance = 4f;
        public bool enableFading = true;
        public CameraState currentCameraState;
        public Vector3 crosshairWorldPosition;
        public Vector3 aimDirection = Vector3.forward;
        public float distance = 6f;
        public float height = 1f;
        public CameraModeBase cameraMode = CameraModePlayerBasic.playerBasic;
        private CameraModeBase.CameraModeContext cameraModeContext;
        public ICameraStateProvider overrideCam { get; private set; }
        private float overrideLerpDuration;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
        public bool hasOverride => overrideCam != null;

        private void Awake()
        {
            if (!sceneCam) sceneCam = GetComponentInChildren<Camera>();
            cameraModeContext.cameraInfo = this;
            cameraModeContext.instanceData = cameraMode?.CreateInstanceData(this);
        }
        private void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        /// <summary>
        /// This stub only stores the lerp duration. UpdateCamera applies the override's state in
        /// full on the next frame, whereas the game's rig blends from the camera mode's state
        /// toward the override over that duration.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
            overrideLerpDuration = lerpDuration;
        }

        private void Update() => EarlyUpdate();

        public void EarlyUpdate() => On.RoR2.CameraRigController.RunEarlyUpdate(s => s.EarlyUpdateOwn(), this);

        private void EarlyUpdateOwn()
        {
            if (cameraMode != null && cameraModeContext.instanceData == null) cameraModeContext.instanceData = cameraMode.CreateInstanceData(this);
            if (localUserViewer != null && !target) { CharacterBody b = localUserViewer.cachedBody; if (b) target = b.gameObject; }
        }

        private void LateUpdate() => UpdateCamera();

        // Places the camera from its mode (and the override provider), and finds the crosshair point along its forward.
        public void UpdateCamera()
        {
            var state = new CameraState { fov = baseFov, rotation = Quaternion.identity };
            if (cameraMode != null) cameraMode.CollectCameraState(this, cameraModeContext.instanceData, ref state);
            overrideCam?.GetCameraState(this, ref state);
            currentCameraState = state;
            transform.position = state.position;
            transform.rotation = state.rotation;
            if (sceneCam)
            {
                sceneCam.transform.position = state.position;
                sceneCam.transform.rotation = state.rotation;
                sceneCam.fieldOfView = state.fov;
            }
            Vector3 forward = state.rotation * Vector3.forward;
            crosshairWorldPosition = Physics.Raycast(new Ray(state.position, forward), out RaycastHit hit, 1000f)
                ? hit.point : state.position + forward * 1000f;
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public struct CameraModeContext
        {
            public CameraRigController cameraInfo;
            public object instanceData;
        }

        public abstract object CreateInstanceData(CameraRigController cameraRigController);
        public abstract void CollectCameraState(CameraRigController rig, object instanceData, ref CameraState state);
    }

    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public class InstanceData
        {
            public float pitch;
            public float yaw;
            public Vector3 lastTargetPosition;
        }

        public override object CreateInstanceData(CameraRigController cameraRigController) => new InstanceData();

        // Behind the target along the rig's aim direction, a little above its core.
        public override void CollectCameraState(CameraRigController rig, object instanceData, ref CameraState state)
        {
            Vector3 dir = rig.aimDirection.sqrMagnitude > 0.0001f ? rig.aimDirection.normalized : Vector3.forward;
            Vector3 pivot = rig.transform.position;
            CharacterBody body = rig.targetBody;
            if (body) pivot = body.corePosition;
            else if (rig.target) pivot = rig.target.transform.position;
            if (instanceData is InstanceData data) data.lastTargetPosition = pivot;
            state.position = pivot + Vector3.up * rig.height - dir * rig.distance;
            state.rotation = Quaternion.LookRotation(dir, Vector3.up);
            state.fov = rig.baseFov;
        }
    }
}
