using BepInEx.Configuration;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Mirrors Sukuna's rotation and position data, when enabled in the config.
    /// </summary>
    internal static class SukunaDataMirror
    {
        /// <summary>
        /// An unbound config entry reads as disabled.
        /// </summary>
        internal static bool Enabled => JujutsuConfig.SukunaMirrorData != null && JujutsuConfig.SukunaMirrorData.Value;

        /// <summary>
        /// Negating y and z reflects rotation across the YZ plane, matching the position mirror's
        /// negated x.
        /// </summary>
        internal static Quaternion Mirror(Quaternion value) => new Quaternion(value.x, -value.y, -value.z, value.w);
        internal static Vector3 Mirror(Vector3 value) => new Vector3(-value.x, value.y, value.z);
    }
}
