// Stand-in for MMHOOK's On.RoR2.TeleportHelper hook events: each runs the stand-in's own method through the hook chain.
namespace On.RoR2
{
    public static class TeleportHelper
    {
        public delegate void orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool(global::UnityEngine.GameObject gameObject, global::UnityEngine.Vector3 newPosition, global::UnityEngine.Vector3 delta, global::UnityEngine.Quaternion newRotation, bool useRotation);
        public delegate void hook_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool(orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool orig, global::UnityEngine.GameObject gameObject, global::UnityEngine.Vector3 newPosition, global::UnityEngine.Vector3 delta, global::UnityEngine.Quaternion newRotation, bool useRotation);
        internal static readonly global::On.HookList<hook_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool, orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool> onTeleport_GameObject_Vector3_Vector3_Quaternion_bool = new global::On.HookList<hook_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool, orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool>();
        /// <summary>
        /// Unlike MMHOOK, which detours the game's teleport method when a hook is added, this event
        /// only stores the hook, which runs through
        /// RunOnTeleport_GameObject_Vector3_Vector3_Quaternion_bool.
        /// </summary>
        public static event hook_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool { add => onTeleport_GameObject_Vector3_Vector3_Quaternion_bool.Add(value); remove => onTeleport_GameObject_Vector3_Vector3_Quaternion_bool.Remove(value); }
        internal static void RunOnTeleport_GameObject_Vector3_Vector3_Quaternion_bool(orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool original, global::UnityEngine.GameObject gameObject, global::UnityEngine.Vector3 newPosition, global::UnityEngine.Vector3 delta, global::UnityEngine.Quaternion newRotation, bool useRotation)
        {
            orig_OnTeleport_GameObject_Vector3_Vector3_Quaternion_bool chain = onTeleport_GameObject_Vector3_Vector3_Quaternion_bool.Chain(original, (hook, next) => (global::UnityEngine.GameObject a0, global::UnityEngine.Vector3 a1, global::UnityEngine.Vector3 a2, global::UnityEngine.Quaternion a3, bool a4) => hook(next, a0, a1, a2, a3, a4));
            chain(gameObject, newPosition, delta, newRotation, useRotation);
        }
    }
}
