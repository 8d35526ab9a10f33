/*
 * Turns a requested volume into the gain the mod plays its sounds at. It multiplies the mod's own
 * configured scale by the game's master slider and the matching sfx or music slider, which are
 * read from console variables. The sliders are used only while following is enabled. A master
 * slider at or near zero mutes the result either way. The first scaling call writes one summary of
 * the values in use to the log.
 */
using System;
using System.Globalization;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // Scales the mod's own sounds by the player's volume sliders; every console read is defensive
    // and falls back to full volume.
    internal static class GameVolume
    {
        private const string MasterConVar = "volume_master";
        private const string SfxConVar = "volume_sfx";
        private const string MusicConVar = "volume_music";

        // Any value above this is treated as a percentage.
        private const float PercentageThreshold = 1.5f;

        private static bool logged;

        /// <summary>
        /// Master times sfx, each already in 0..1: a master of 0.5 and an sfx of 0.8 give 0.4.
        /// </summary>
        internal static float Sfx => Read(MasterConVar) * Read(SfxConVar);

        internal static float Music => Read(MasterConVar) * Read(MusicConVar);

        private static void LogOnce()
        {
            if (logged)
            {
                return;
            }

            logged = true;
            Plugin.Log.LogInfo(
                $"audio: volume={ModScale:0.##} voices={VoiceLevel:0.##} " +
                $"themes={ThemeLevel:0.##} " +
                "sliders=" + (Follows ? "followed" : "ignored"));

            if (!Follows)
            {
                return;
            }

            Plugin.Log.LogInfo(
                "sliders: " +
                $"{MasterConVar}='{Raw(MasterConVar) ?? "<absent>"}'->{Read(MasterConVar):0.##} " +
                $"{SfxConVar}='{Raw(SfxConVar) ?? "<absent>"}'->{Read(SfxConVar):0.##} " +
                $"{MusicConVar}='{Raw(MusicConVar) ?? "<absent>"}'->{Read(MusicConVar):0.##} " +
                "absent=full " +
                $"sfx_gain={Sfx * ModScale:0.###} voice={VoiceLevel:0.##} " +
                $"voice_gain={VoiceLevel * Sfx * ModScale:0.###}");
        }

        /// <summary>
        /// A missing config entry counts as 1, and a negative setting is raised to 0.
        /// </summary>
        private static float ModScale => JujutsuConfig.ModVolume is null ? 1f : Mathf.Max(0f, JujutsuConfig.ModVolume.Value);

        /// <summary>
        /// A missing config entry counts as following the game sliders.
        /// </summary>
        private static bool Follows =>
            JujutsuConfig.FollowGameVolume is null || JujutsuConfig.FollowGameVolume.Value;

        // A master slider at zero silences everything the mod plays.
        private static bool Muted => Read(MasterConVar) <= 0.001f;

        /// <summary>
        /// The Muted check reads the master slider even when Follows is false. Example: volume 1,
        /// scale 1, master "50", sfx "80" give 0.5 × 0.8 = 0.4.
        /// </summary>
        internal static float ScaleSfx(float volume)
        {
            LogOnce();

            if (Muted)
            {
                return 0f;
            }

            return volume * ModScale * (Follows ? Sfx : 1f);
        }

        internal static float ScaleMusic(float volume)
        {
            LogOnce();

            if (Muted)
            {
                return 0f;
            }

            return volume * ModScale * (Follows ? Music : 1f);
        }

        internal static float VoiceLevel => JujutsuConfig.VoiceVolume is null ? 1f : Mathf.Max(0f, JujutsuConfig.VoiceVolume.Value);

        /// <summary>
        /// Without a config entry the theme level falls back to 0.05, not 1.
        /// </summary>
        internal static float ThemeLevel => JujutsuConfig.ThemeVolume is null ? 0.05f : Mathf.Max(0f, JujutsuConfig.ThemeVolume.Value);

        /// <summary>
        /// Returns null when there is no console, the convar is not found, or the read throws. The
        /// read warning is written only until the logged flag has been set.
        /// </summary>
        private static string Raw(string name)
        {
            try
            {
                RoR2.Console console = RoR2.Console.instance;
                return console != null ? console.FindConVar(name)?.GetString() : null;
            }
            catch (Exception ex)
            {
                if (!logged)
                {
                    // The console shape changed between game versions; the mod's own volume still stands.
                    Plugin.Log.LogWarning("console: read failed convar=" + name + " fallback=own_volume ex=" + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// An absent, empty or unparsable value reads as 1. For example, "100" becomes 1.0, "0.7"
        /// stays 0.7, "1.5" stays under the threshold and clamps to 1, and "-5" clamps to 0.
        /// </summary>
        private static float Read(string name)
        {
            string raw = Raw(name);
            if (string.IsNullOrEmpty(raw) ||
                !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return 1f;
            }

            // Values stored as percentages are brought back to 0..1.
            if (value > PercentageThreshold)
            {
                value /= 100f;
            }

            return Mathf.Clamp01(value);
        }
    }
}
