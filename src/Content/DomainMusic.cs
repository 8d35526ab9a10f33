using System.Collections.Generic;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // While a domain is open the game's music is paused and the theme is played over the
    // silence until the last domain closes. The theme goes through NativePcmPlayer as raw PCM,
    // and its position is kept so the next domain resumes where the last one stopped.
    internal static class DomainMusic
    {
        // How long the theme is decoded for.
        internal const float ThemeDecodeSeconds = 90f;

        /// <summary>
        /// The live playback, kept apart from the fields that compute the resume position.
        /// </summary>
        private static NativePcmPlayer.PlaybackHandle themeHandle;
        private static bool musicPaused;
        private static bool eventResultLogged;
        /// <summary>
        /// Together with the two fields below, the resume position is derived from these without
        /// querying the player.
        /// </summary>
        private static GojoAssets.DecodedAttackSound playingTheme;
        private static int playingFromFrame;
        private static float themeStartedAt;

        // The player's theme volume setting.
        internal static float ThemeVolume => GameVolume.ThemeLevel;

        // Per-theme frame to resume from.
        private static readonly Dictionary<GojoAssets.DecodedAttackSound, int> resumeFrames =
            new Dictionary<GojoAssets.DecodedAttackSound, int>();

        // Opens the domain only if the local player is close enough to hear it.
        internal static bool Open(object domain, Vector3 at, float radius)
        {
            // When the player is out of reach, the domain is neither tracked nor pauses the music.
            // A later Stop for it then only acts if no other domain is open.
            if (JujutsuFxScreen.Nearness(at, radius * ReachFactor) <= 0f)
            {
                return false;
            }

            Open(domain);
            return true;
        }

        // Every domain that currently holds the game music paused.
        private static readonly HashSet<object> openDomains = new HashSet<object>();

        // A domain is heard a little beyond its own radius.
        private const float ReachFactor = 1.6f;

        internal static void Open(object domain)
        {
            if (domain != null)
            {
                // A null domain still pauses the music but is never tracked. Only a Stop that
                // finds the set empty, or StopAll, resumes it.
                openDomains.Add(domain);
            }

            PauseGameMusic();
        }

        // Pause_Music once.
        private static void PauseGameMusic()
        {
            // The flag keeps Pause_Music and Unpause_Music posted strictly in pairs, however many
            // domains open.
            if (musicPaused)
            {
                return;
            }

            musicPaused = true;
            Post("Pause_Music");
        }

        private static void ResumeGameMusic()
        {
            if (!musicPaused)
            {
                return;
            }

            musicPaused = false;
            Post("Unpause_Music");
        }

        internal static void PlayTheme(GojoAssets.DecodedAttackSound theme, float volume)
        {
            // A theme that has played to its end is released before anything else.
            ReleaseFinishedTheme();

            // One theme, one playback.
            if (IsThemePlaying || theme is null || theme.Samples is null || theme.Samples.Length == 0)
            {
                return;
            }

            // The number of frames to wrap a resume position onto.
            int themeFrames = theme.Samples.Length / Mathf.Max(1, theme.Channels);

            // A theme never played has no entry and starts from frame 0.
            resumeFrames.TryGetValue(theme, out int from);

            // A position at or past the end starts over from frame zero.
            if (from >= themeFrames)
            {
                from = 0;
            }

            NativePcmPlayer.PlaybackHandle handle = NativePcmPlayer.PlayTrack(theme.Samples, theme.Channels, theme.SampleRate, volume, from);
            // Nothing is recorded on failure, so the banked position stays untouched.
            if (handle is null)
            {
                // Either no voice or zero volume; the resume position is kept.
                Plugin.Log.LogInfo("theme: not started reason=noVoice|zeroVolume position=kept");
                return;
            }

            themeHandle = handle;
            playingTheme = theme;
            playingFromFrame = from;
            // Real time ignores Time.timeScale, so slow motion or pause does not skew the banked
            // position.
            themeStartedAt = Time.realtimeSinceStartup;

            Plugin.Log.LogInfo(
                "theme: start name=" + (theme.Name ?? "<unnamed>") +
                $" from={from / (float)theme.SampleRate:0.0}s" +
                $" decoded={themeFrames / (float)theme.SampleRate:0.0}s");
        }

        // Starts the theme again only while some domain is still open.
        internal static void KeepTheme(GojoAssets.DecodedAttackSound theme, float volume)
        {
            // Safe to call every frame: PlayTheme ignores the call while a playback is live and
            // restarts the theme once it has finished.
            if (theme is null || openDomains.Count == 0)
            {
                return;
            }

            PlayTheme(theme, volume);
        }

        // Keeps the current position for the next start.
        private static void BankThemePosition()
        {
            if (playingTheme is null)
            {
                return;
            }

            // From frame 44100 with 2.5 s elapsed at 44100 Hz, the position is 44100 + 110250 =
            // 154350, then clamped to the theme's length.
            float elapsed = Mathf.Max(0f, Time.realtimeSinceStartup - themeStartedAt);
            int themeFrames = playingTheme.Samples.Length / Mathf.Max(1, playingTheme.Channels);
            int position = playingFromFrame + Mathf.RoundToInt(elapsed * playingTheme.SampleRate);
            resumeFrames[playingTheme] = Mathf.Clamp(position, 0, themeFrames);
            // Cleared so that a second stop cannot add the elapsed time again.
            playingTheme = null;
        }

        // True for the whole lifetime of a theme playback that has not been asked to stop.
        private static bool IsThemePlaying =>
            themeHandle != null && !themeHandle.StopRequested && !themeHandle.Finished;

        private static void ReleaseFinishedTheme()
        {
            // A finished playback is banked (usually at its end, so the next start is from zero)
            // and released, which lets PlayTheme start again.
            if (themeHandle != null && themeHandle.Finished)
            {
                StopTheme();
            }
        }

        // Ends the theme and forgets its handle; the resume position outlives it.
        private static void StopTheme()
        {
            // Banked before the voice dies, so coming back hears the rest of the theme.
            BankThemePosition();

            // Null-conditional, because StopAll and Stop call this when nothing is playing.
            themeHandle?.RequestStop();
            themeHandle = null;
        }

        // The theme stops and the game music resumes only when no other domain remains open.
        internal static void Stop(object domain)
        {
            if (domain != null)
            {
                openDomains.Remove(domain);
            }

            // Any other open domain keeps both the theme and the paused music.
            if (openDomains.Count > 0)
            {
                return;
            }

            StopTheme();

            // Resume Game Music.
            ResumeGameMusic();
        }

        internal static void StopAll()
        {
            // Drops every domain regardless of who opened it, then resumes the music once.
            openDomains.Clear();
            StopTheme();
            ResumeGameMusic();
        }

        // Posts the event on RoR2's MusicController object.
        private static void Post(string eventName)
        {
            MusicController controller = MusicController.Instance;
            if (!controller)
            {
                Plugin.Log.LogWarning("music: MusicController missing event=" + eventName);
                return;
            }

            uint playingId = AkSoundEngine.PostEvent(eventName, controller.gameObject);

            // The first result is logged once; a playing id of zero means the event was not posted.
            if (!eventResultLogged)
            {
                eventResultLogged = true;
                Plugin.Log.LogInfo(
                    $"music: posted event={eventName} playingId={playingId}" +
                    (playingId == 0u ? " invalid=true paused=false" : ""));
            }
        }
    }
}
