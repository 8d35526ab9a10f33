/*
 * Loads, builds and plays the mod's UI images and audio clips, keeping each result in a static
 * property that other code reads. Initialize fills the icon sprites and the portrait from PNG
 * files, and draws a procedural image in place of any file that cannot be loaded. LoadAttackSounds
 * is a coroutine that decodes WAV and MP3 files through LoadSound, which measures each clip's peak
 * and percentile loudness, then scales and soft-limits it. PlayAttackSound turns a clip into a
 * distance-attenuated, panned call to NativePcmPlayer. TryPlayVoice and PickVoice add weighted
 * random voice lines, gated by a shared cooldown that SuppressVoiceFor can push later. The two
 * icon-source lists are filled by LoadIcon, so ReportIconSources only means something after
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using BepInEx;
using UnityEngine;
using RoR2;
using RoR2.Skills;
using R2API;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// Every property stays null until Initialize or the LoadAttackSounds coroutine has reached the
    /// step that sets it, so readers must handle null.
    /// </summary>
    internal static class GojoAssets
    {
        // Draw weight of a favoured voice line, against 1 for every other line.
        private const float FavouredVoiceWeight = 2.5f;

        // Loudness target the per-sound normalisation aims at.
        private const float LoudnessTarget = 0.14f;

        // Below this sample magnitude (of +/-1) a sample counts as silence for
        // the percentile-loudness measurement in Loudness.
        private const float SilenceFloor = 0.01f;

        // Magnitude above which Limit starts to bend samples toward full scale.
        private const float LimitKnee = 0.8f;

        // Largest gain the loudness normalisation may apply.
        private const float MaximumNormalisation = 12f;

        /// <summary>
        /// Set once each by Initialize. PassiveIcon and InfinityIcon both pass the same file name
        /// to LoadIcon, so each gets its own sprite and texture built from that one file.
        /// </summary>
        internal static Sprite PassiveIcon { get; private set; }
        internal static Sprite RedIcon { get; private set; }
        internal static Sprite BlueIcon { get; private set; }
        internal static Sprite InfinityIcon { get; private set; }
        internal static Sprite PurpleIcon { get; private set; }
        internal static Sprite FistIcon { get; private set; }
        internal static Sprite KickIcon { get; private set; }
        internal static Sprite DomainIcon { get; private set; }
        internal static Sprite ReverseCursedIcon { get; private set; }
        internal static Sprite DashIcon { get; private set; }
        internal static Sprite StanceInwardIcon { get; private set; }
        internal static Sprite StanceOutwardIcon { get; private set; }
        /// <summary>
        /// Comes from the portrait PNG when it decodes, otherwise from CreatePortrait.
        /// </summary>
        internal static Texture2D Portrait { get; private set; }

        /// <summary>
        /// A missing file or a failed decode leaves these null. Chant arrays keep their fixed
        /// length and hold null in any slot whose line failed, and PlayRandomSound steps over those
        /// slots.
        /// </summary>
        internal static DecodedAttackSound RedSound { get; private set; }
        internal static DecodedAttackSound BlueSound { get; private set; }
        internal static DecodedAttackSound[] RedChant { get; private set; }
        internal static DecodedAttackSound[] BlueChant { get; private set; }
        internal static DecodedAttackSound PurpleSound { get; private set; }
        internal static DecodedAttackSound[] PurpleChant { get; private set; }
        internal static DecodedAttackSound DomainSound { get; private set; }
        internal static DecodedAttackSound DomainTheme { get; private set; }

        // Spoken line played on spawn.
        internal static DecodedAttackSound SpawnVoice { get; private set; }

        // The pool of random voice lines drawn by TryPlayVoice.
        internal static DecodedAttackSound[] VoiceLines { get; private set; }
        /// <summary>
        /// Measured on the Time.realtimeSinceStartup clock. Starting at -1000 lets the first voice
        /// check pass. Only TryPlayVoice and SuppressVoiceFor write it.
        /// </summary>
        private static float nextVoiceAllowedTime = -1000f;

        /// <summary>
        /// Shared RGBA colours with channels in 0..1. Initialize passes them into CreateIcon, and
        /// other code can read them as well.
        /// </summary>
        internal static readonly Color Red = new Color(1f, 0.08f, 0.08f, 1f);
        internal static readonly Color Blue = new Color(0.05f, 0.45f, 1f, 1f);
        internal static readonly Color Infinity = new Color(0.65f, 0.95f, 1f, 1f);
        internal static readonly Color Purple = new Color(0.65f, 0.08f, 1f, 1f);
        internal static readonly Color DomainVoid = new Color(0.2f, 0.035f, 0.42f, 1f);
        internal static readonly Color DomainGlow = new Color(0.52f, 0.18f, 1f, 1f);
        internal static readonly Color DomainStar = new Color(0.8f, 0.64f, 1f, 1f);

        /// <summary>
        /// Compared, ignoring case, against the part of a sound's Name after its first underscore,
        /// which is the file name without its extension. An entry only has an effect when some
        /// candidate's name matches it.
        /// </summary>
        private static readonly HashSet<string> favouredVoiceFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "gojo-voice2", "sukuna-laugh", "sukuna-laugh2", "your-weak"
            };

        /// <summary>
        /// LoadIcon adds to generatedIcons the names whose PNG could not be loaded, and to
        /// drawnIcons the names that loaded. Both lists only grow, so calling Initialize twice
        /// counts every icon twice.
        /// </summary>
        private static readonly List<string> generatedIcons = new List<string>();
        private static readonly List<string> drawnIcons = new List<string>();

        internal static void Initialize()
        {
            // Prefer bundled authored icon PNGs in assets/runtime/ui/icons/,
            // falling back to the generated procedural ones only when missing.
            PassiveIcon = LoadIcon("gojo-infinity",
                () => CreateIcon("texGojoPassive", GojoAssets.Infinity, Color.white,
                    IconPattern.Ring));
            RedIcon = LoadIcon("gojo-red",
                () => CreateIcon("texGojoRed", GojoAssets.Red, new Color(1f, 0.55f, 0.15f),
                    IconPattern.Burst));
            BlueIcon = LoadIcon("gojo-blue",
                () => CreateIcon("texGojoBlue", GojoAssets.Blue, Color.cyan, IconPattern.Collapse));
            InfinityIcon = LoadIcon("gojo-infinity",
                () => CreateIcon("texGojoInfinity", GojoAssets.Infinity, Color.white,
                    IconPattern.Ring));
            PurpleIcon = LoadIcon("gojo-purple",
                () => CreateIcon("texGojoPurple", GojoAssets.Purple, new Color(1f, 0.25f, 0.75f),
                    IconPattern.Ring));
            FistIcon = LoadIcon("gojo-fist",
                () => CreateIcon("texGojoFist", new Color(0.08f, 0.1f, 0.16f), GojoAssets.Infinity,
                    IconPattern.Burst));
            KickIcon = LoadIcon("gojo-kick",
                () => CreateIcon("texGojoKick", new Color(0.12f, 0.08f, 0.18f), Color.white,
                    IconPattern.Burst));
            ReverseCursedIcon = LoadIcon("gojo-rct",
                () => CreateIcon("texGojoReverseCursed", Red, Color.white,
                    IconPattern.Ring));
            DashIcon = LoadIcon("gojo-dash",
                () => CreateIcon("texGojoDash", Blue, Color.white,
                    IconPattern.Beam));
            StanceInwardIcon = LoadIcon("gojo-stance-inward",
                () => CreateIcon("texGojoStanceInward", Red, Blue,
                    IconPattern.Collapse));
            StanceOutwardIcon = LoadIcon("gojo-stance-outward",
                () => CreateIcon("texGojoStanceOutward", Blue, Red,
                    IconPattern.Burst));
            DomainIcon = LoadIcon("gojo-domain",
                () => CreateIcon("texGojoDomain", new Color(0.04f, 0.01f, 0.12f), GojoAssets.Purple,
                    IconPattern.Ring));
            // LoadPersistentTexture returns a real null on a missing or undecodable file, so the
            // ?? operator reaches CreatePortrait in both cases.
            Portrait = LoadPersistentTexture("ui/gojo-portrait.png", "texGojoPortrait") ??
                       CreatePortrait();
            // Applies the clamp, bilinear and DontUnloadUnusedAsset settings whichever path
            // produced the portrait. A repeat call only sets the same values again.
            PreparePersistentTexture(Portrait);
        }

        // Decodes the attack sounds and voice lines, yielding between assets so
        // the decoding is spread over several frames.
        internal static IEnumerator LoadAttackSounds()
        {
            // The gain argument sets the level relative to the normalised loudness. Here 0.2 gives
            // 0.2 × 1.15 × the clip's normalisation factor before limiting.
            RedSound = LoadSound("red.mp3", 0.2f);
            // Each yield return null resumes on the next frame, so this method does nothing unless
            // it is run through StartCoroutine.
            yield return null;
            BlueSound = LoadSound("blue.mp3", 1f);
            yield return null;
            RedChant = LoadChant("red-chant", 3);
            yield return null;
            BlueChant = LoadChant("blue-chant", 3);
            yield return null;
            PurpleSound = LoadSound("purple.mp3", 1f);
            yield return null;
            PurpleChant = LoadChant("purple-chant", 4);
            yield return null;
            DomainSound = LoadSound("domain.mp3", 0.2f);
            // DomainMusic.ThemeDecodeSeconds caps how much of the start of the theme LoadSound
            // decodes. DomainSound and DomainTheme are decoded in the same frame.
            DomainTheme = LoadSound("gojo-domain-theme.mp3", 1f, "Gojo", DomainMusic.ThemeDecodeSeconds);
            yield return null;
            SpawnVoice = LoadSound("gojo-voice1.mp3", 0.7f);
            string[] voiceFiles =
            {
                "gojo-voice2.mp3", "gojo-voice8.mp3", "gojo-voice9.mp3",
                "your-weak.mp3", "dont-worry.mp3", "gojo-laugh.mp3"
            };
            // Filled locally and published as VoiceLines only after every line is decoded. Until
            // then TryPlayVoice sees null and returns, and never sees a partly filled array.
            var voices = new DecodedAttackSound[voiceFiles.Length];
            for (int i = 0; i < voiceFiles.Length; i++)
            {
                voices[i] = LoadSound(voiceFiles[i], 0.55f);
                yield return null;
            }
            VoiceLines = voices;
        }

        // Draws one line from a pool, favouring the lines named in
        // favouredVoiceFiles.
        internal static DecodedAttackSound PickVoice(DecodedAttackSound[] candidates)
        {
            // A null or empty pool returns null, so callers must check the result.
            if (candidates == null || candidates.Length == 0)
                return null;

            // A null slot weighs 0 and everything else weighs 1 or 2.5. For VoiceLines,
            // gojo-voice2 and your-weak are favoured, so the total is 2×2.5 + 4×1 = 9. Each
            // favoured line is drawn with chance 2.5/9 ≈ 28% and each other line with 1/9 ≈ 11%.
            float totalWeight = 0f;
            for (int i = 0; i < candidates.Length; i++)
                totalWeight += VoiceWeight(candidates[i]);
            if (totalWeight <= 0f)
                return null;

            // Random.value includes both 0 and 1, so roll lies in [0, totalWeight]. A roll of
            // exactly 0 selects the first non-null candidate.
            float roll = UnityEngine.Random.value * totalWeight;
            for (int i = 0; i < candidates.Length; i++)
            {
                float weight = VoiceWeight(candidates[i]);
                if (weight <= 0f)
                    continue;

                // Walks the cumulative weights. The first candidate whose running sum reaches the
                // roll wins. With weights 2.5, 1, 1 and a roll of 3.2, the first step leaves 0.7
                // and the second leaves -0.3, so the second candidate is chosen.
                roll -= weight;
                if (roll <= 0f)
                    return candidates[i];
            }

            // Covers float rounding that leaves roll slightly above zero after every subtraction,
            // by returning the last candidate with weight.
            for (int i = candidates.Length - 1; i >= 0; i--)
                if (VoiceWeight(candidates[i]) > 0f)
                    return candidates[i];

            return null;
        }

        private static float VoiceWeight(DecodedAttackSound sound)
        {
            if (sound == null)
                return 0f;

            return IsFavouredVoice(sound) ? FavouredVoiceWeight : 1f;
        }

        // The file name without its extension, from the "snd{Owner}_{file}" form
        // LoadSound gives the name.
        private static bool IsFavouredVoice(DecodedAttackSound sound)
        {
            // A null or empty Name is never favoured.
            string name = sound.Name;
            if (string.IsNullOrEmpty(name))
                return false;

            // For example, "sndGojo_your-weak" yields "your-weak", which is favoured. A name with
            // no underscore is compared whole.
            int separator = name.IndexOf('_');
            string file = separator >= 0 ? name.Substring(separator + 1) : name;
            return favouredVoiceFiles.Contains(file);
        }

        // Plays one random voice line with the given chance, at most one every
        // 22 seconds.
        internal static void TryPlayVoice(Vector3 position, float chance)
        {
            // The chance is clamped to 0..1. A chance of 1 never fails the roll, while a chance of
            // 0 passes only when Random.value is exactly 0. Using the real-time clock keeps the
            // cooldown running while the game time scale is slowed or paused.
            if (VoiceLines == null || VoiceLines.Length == 0 ||
                Time.realtimeSinceStartup < nextVoiceAllowedTime ||
                UnityEngine.Random.value > Mathf.Clamp01(chance))
                return;

            DecodedAttackSound line = PickVoice(VoiceLines);
            if (line == null)
                return;

            // Plays at volume 1 with no per-sound interval. spokenLine applies the voice volume
            // setting and marks the playback as spoken for the native player.
            PlayAttackSound(line, position, 1f, 0f, ownerName: "Gojo", spokenLine: true);
            // The cooldown starts once a line is chosen, even if PlayAttackSound returned null
            // because the voice level is zero.
            nextVoiceAllowedTime = Time.realtimeSinceStartup + 22f;
        }

        // Keeps random voice lines quiet for the given number of seconds.
        internal static void SuppressVoiceFor(float seconds)
        {
            // Math.Max means a shorter suppression never shortens an existing cooldown. If the
            // cooldown ends in 15 s, SuppressVoiceFor(5) leaves it unchanged.
            nextVoiceAllowedTime = Mathf.Max(nextVoiceAllowedTime,
                Time.realtimeSinceStartup + seconds);
        }

        // Plays a decoded clip through NativePcmPlayer, attenuated by distance
        // from the main camera and panned by its direction.
        internal static NativePcmPlayer.PlaybackHandle PlayAttackSound(DecodedAttackSound sound, Vector3 position,
            float volume = 0.9f, float minimumInterval = 0f, string ownerName = "Gojo",
            bool spokenLine = false, bool holdTheLine = false, bool? voice = null)
        {
            // A clip with no samples is never played and never logged.
            if (sound == null || sound.Samples == null || sound.Samples.Length == 0)
                return null;

            // voice overrides spokenLine only for choosing the volume setting.
            // NativePcmPlayer.Play below still receives spokenLine itself.
            bool spoken = voice ?? spokenLine;
            float setting = spoken ? GameVolume.VoiceLevel : 1f;
            // A muted voice setting returns before the interval check, so LastPlaybackTime and
            // ReportedGain stay untouched.
            if (setting <= 0f)
                return null;

            float now = Time.realtimeSinceStartup;

            // Throttles each clip object separately. LastPlaybackTime starts at -1000, so the
            // first play is never blocked.
            if (minimumInterval > 0f && now - sound.LastPlaybackTime < minimumInterval)
                return null;

            float distanceGain = 1f;
            float pan = 0f;
            Camera cam = Camera.main;
            // With no main camera, the sound plays at full distance gain and centred.
            if (cam)
            {
                Vector3 offset = position - cam.transform.position;
                float distance = offset.magnitude;

                // Full gain within 4 units, falling to 0 at 75 units along a curve with exponent
                // 0.65. At 39.5 units: 1 - 35.5/71 = 0.5, and 0.5^0.65 ≈ 0.64. Beyond 75 units the
                // gain is 0, but playback is still requested.
                if (distance > 4f)
                    distanceGain = Mathf.Pow(Mathf.Clamp01(1f - (distance - 4f) / 71f), 0.65f);
                // The dot product of the camera's right axis with the unit direction gives +1 for
                // fully right, -1 for fully left and 0 ahead or behind. It is skipped within 0.01
                // units so that offset is not divided by a near-zero length.
                if (distance > 0.01f)
                    pan = Mathf.Clamp(Vector3.Dot(cam.transform.right, offset / distance), -1f, 1f);
            }

            // A negative volume becomes silence instead of an inverted signal.
            float gain = Mathf.Max(0f, volume) * setting * distanceGain;

            // Logs once per DecodedAttackSound object. A loop copy from MakeLoopable has its own
            // flag, so it logs separately.
            if (!sound.ReportedGain)
            {
                sound.ReportedGain = true;

                // fullScale multiplies the clip's stored peak by the final gain and the game's SFX
                // scale, giving the loudest sample level this play can reach.
                string facts =
                    sound.Name +
                    ": first play owner=" + ownerName +
                    " " + "peak=" + sound.Peak.ToString("0.###") +
                    " level=" + volume.ToString("0.###") +
                    (setting < 1f || spoken ? " voice=" + setting.ToString("0.###") : string.Empty) +
                    " distance=" + distanceGain.ToString("0.###") +
                    " modGame=" + GameVolume.ScaleSfx(1f).ToString("0.###") +
                    " fullScale=" + (sound.Peak * gain * GameVolume.ScaleSfx(1f)).ToString("0.####") +
                    " inaudibleBelow=0.05";

                Plugin.Log.LogInfo(facts);
            }

            float spanSeconds = 0f;
            // Only with holdTheLine is the clip length passed on, in seconds of frames. For
            // example, 88,200 interleaved samples in stereo at 44,100 Hz give 1 s. Otherwise 0 is
            // passed.
            if (holdTheLine && sound.Channels > 0 && sound.SampleRate > 0)
                spanSeconds = sound.Samples.Length / (float)(sound.Channels * sound.SampleRate);

            NativePcmPlayer.PlaybackHandle handle = NativePcmPlayer.Play(
                sound.Samples,
                sound.Channels,
                sound.SampleRate,
                gain,
                pan,
                spokenLine,
                spanSeconds);

            // Recorded after the Play call whatever handle comes back, so the interval check
            // counts from this request.
            sound.LastPlaybackTime = now;
            return handle;
        }

        // Plays a random clip of the set, skipping clips that failed to decode.
        internal static NativePcmPlayer.PlaybackHandle PlayRandomSound(DecodedAttackSound[] sounds, Vector3 position,
            float volume, float minimumInterval = 0f, string ownerName = "Jujutsu")
        {
            if (sounds == null || sounds.Length == 0)
                return null;

            // Starts at a random slot and wraps, taking the first non-null clip found. With [null,
            // A, B], starts 0 and 1 both give A and start 2 gives B, so A plays two times in
            // three.
            int start = UnityEngine.Random.Range(0, sounds.Length);
            for (int offset = 0; offset < sounds.Length; offset++)
            {
                DecodedAttackSound candidate = sounds[(start + offset) % sounds.Length];
                if (candidate != null)
                    return PlayAttackSound(candidate, position, volume, minimumInterval, ownerName);
            }

            return null;
        }

        // Cuts an already-decoded clip down to a skip/length region with
        // square-root fades at both ends, so it can be played as a loop.
        internal static DecodedAttackSound MakeLoopable(DecodedAttackSound source, float skipSeconds,
            float lengthSeconds, float fadeSeconds)
        {
            // Invalid input returns the same object unchanged, not a copy.
            if (source == null || source.Samples == null || source.Channels <= 0 || source.SampleRate <= 0)
                return source;

            int channels = source.Channels;
            // Works in frames, where one frame holds one sample per channel. The skip is clamped
            // to the last frame, and the length is capped at the frames that remain. For a 10 s
            // clip at 44,100 Hz, a skip of 2 s and a length of 10 s give a skip of 88,200 frames
            // and a length of 352,800 frames (8 s).
            int totalFrames = source.Samples.Length / channels;
            int skipFrames = Mathf.Clamp(Mathf.RoundToInt(skipSeconds * source.SampleRate),
                0, Mathf.Max(0, totalFrames - 1));
            int lengthFrames = Mathf.Min(Mathf.RoundToInt(lengthSeconds * source.SampleRate),
                totalFrames - skipFrames);
            if (lengthFrames <= 0)
                return source;

            // The fade is capped at half the region so the fade-in and fade-out never overlap.
            int fadeFrames = Mathf.Clamp(Mathf.RoundToInt(fadeSeconds * source.SampleRate),
                0, lengthFrames / 2);
            var clipped = new float[lengthFrames * channels];

            for (int i = 0; i < lengthFrames; i++)
            {
                float envelope = 1f;
                if (fadeFrames > 0)
                {
                    // The square-root ramp gives 0.5 a quarter of the way into the fade. The first
                    // frame is silent, and the last frame keeps sqrt(1/fadeFrames) instead of
                    // reaching zero.
                    if (i < fadeFrames)
                        envelope = Mathf.Sqrt(i / (float)fadeFrames);
                    else if (i >= lengthFrames - fadeFrames)
                        envelope = Mathf.Sqrt((lengthFrames - i) / (float)fadeFrames);
                }

                int sourceBase = (skipFrames + i) * channels;
                int clippedBase = i * channels;
                for (int c = 0; c < channels; c++)
                    clipped[clippedBase + c] = source.Samples[sourceBase + c] * envelope;
            }

            // A new object whose Peak stays 0 and whose ReportedGain is false, so its first-play
            // log reports a peak and fullScale of 0.
            return new DecodedAttackSound
            {
                Name = source.Name + " (loop)",
                Samples = clipped,
                Channels = channels,
                SampleRate = source.SampleRate,
                FrameCount = lengthFrames
            };
        }

        // Loudness of a decoded clip: the 75th percentile of per-sample absolute
        // amplitude, taken over samples that are not silence, read from a
        // 512-bin histogram and returned at the centre of its bin.
        private static float Loudness(float[] samples)
        {
            if (samples == null || samples.Length == 0)
                return 0f;

            const int Bins = 512;
            var histogram = new int[Bins];
            int audible = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                // Absolute value without Math.Abs. Samples at or above SilenceFloor count toward
                // the percentile.
                float a = samples[i] < 0f ? -samples[i] : samples[i];
                if (a < SilenceFloor)
                    continue;

                // Each bin spans 1/512 of full scale. Magnitudes of 1 or more, which float WAV or
                // MP3 data can hold, go into the top bin. A magnitude of 0.3 lands in bin 153.
                int bin = (int)(a * Bins);
                if (bin >= Bins)
                    bin = Bins - 1;
                histogram[bin]++;
                audible++;
            }

            if (audible == 0)
                return 0f;

            // Returns the first bin whose running count reaches three quarters of the audible
            // samples. If that is bin 153, the result is 153.5/512 ≈ 0.2998.
            float target = audible * 0.75f;
            int seen = 0;
            for (int i = 0; i < Bins; i++)
            {
                seen += histogram[i];
                if (seen >= target)
                    return (i + 0.5f) / Bins;
            }
            return 1f;
        }

        // Symmetric soft knee: identity below LimitKnee, then it approaches
        // full scale asymptotically.
        private static float Limit(float sample)
        {
            // Continuous with slope 1 at the knee, and the output magnitude always stays below 1.
            // An input of 1.0 gives 0.8 + 0.2 × 0.2/0.4 = 0.9, and an input of 2.0 gives 0.8 + 0.2
            // × 1.2/1.4 ≈ 0.971.
            float magnitude = sample < 0f ? -sample : sample;
            if (magnitude <= LimitKnee)
                return sample;

            float over = magnitude - LimitKnee;
            float range = 1f - LimitKnee;
            float limited = LimitKnee + range * (over / (over + range));
            return sample < 0f ? -limited : limited;
        }

        /// <summary>
        /// Largest absolute sample, or 0 for an empty array. It is called only with non-null
        /// arrays.
        /// </summary>
        private static float Peak(float[] samples)
        {
            float peak = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float a = samples[i] < 0f ? -samples[i] : samples[i];
                if (a > peak)
                    peak = a;
            }
            return peak;
        }

        /// <summary>
        /// Loads numbered WAV files starting at 1. For example, "red-chant" with 3 lines reads
        /// red-chant1.wav, red-chant2.wav and red-chant3.wav at gain 0.55. A failed line leaves a
        /// null slot rather than shortening the array.
        /// </summary>
        internal static DecodedAttackSound[] LoadChant(string stem, int lines,
            string ownerName = "Gojo")
        {
            var sounds = new DecodedAttackSound[lines];
            for (int i = 0; i < lines; i++)
                sounds[i] = LoadSound(stem + (i + 1) + ".wav", 0.55f, ownerName);
            return sounds;
        }

        // Decodes a WAV or MP3 asset and normalises it to LoudnessTarget.
        internal static DecodedAttackSound LoadSound(string fileName, float gain = 1f,
            string ownerName = "Gojo", float maxSeconds = 0f)
        {
            string path = JujutsuAssetPaths.Find("assets", fileName);
            // A missing file logs a warning and returns null without throwing.
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("sound: missing owner=" + ownerName + " path=" + path);
                return null;
            }

            try
            {
                float[] samples;
                int channels, sampleRate;

                // The extension alone picks the decoder. Every file not ending in .wav goes to the
                // NLayer MPEG decoder.
                if (string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
                {
                    DecodeWave(path, out samples, out channels, out sampleRate);
                }
                else
                {
                    using (var mpeg = new NLayer.MpegFile(path))
                    {
                        channels = mpeg.Channels;
                        sampleRate = mpeg.SampleRate;
                        // ReadSamples fills the buffer with interleaved floats. The list starts
                        // with room for four seconds of audio.
                        var buffer = new float[16384];
                        var list = new System.Collections.Generic.List<float>(sampleRate * channels * 4);
                        // With a positive maxSeconds only that much of the
                        // start of the file is decoded.
                        int interleavedLimit = maxSeconds > 0f
                            ? Mathf.CeilToInt(maxSeconds * sampleRate * channels)
                            : int.MaxValue;
                        int read;
                        while (list.Count < interleavedLimit && (read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                        {
                            int take = Mathf.Min(read, interleavedLimit - list.Count);
                            for (int i = 0; i < take; i++)
                                list.Add(buffer[i]);
                        }
                        samples = list.ToArray();
                    }
                }

                // Guards against division by zero when the decoder reports no channels. A file
                // that decodes to no frames logs an error and returns null.
                int frameCount = channels > 0 ? samples.Length / channels : 0;
                if (channels <= 0 || sampleRate <= 0 || frameCount <= 0)
                {
                    Plugin.Log.LogError("sound: no PCM samples file=" + fileName);
                    return null;
                }

                var sound = new DecodedAttackSound
                {
                    Name = "snd" + ownerName + "_" + Path.GetFileNameWithoutExtension(fileName),
                    Samples = samples,
                    Channels = channels,
                    SampleRate = sampleRate,
                    FrameCount = frameCount
                };

                float sourcePeak = Peak(sound.Samples);
                float sourceLoudness = Loudness(sound.Samples);

                float loudnessAdjustment = 1f;
                // A config entry that is not bound counts as enabled. Clips at or below 0.0005
                // loudness are left at their source level.
                if ((JujutsuConfig.NormaliseSounds == null || JujutsuConfig.NormaliseSounds.Value) &&
                    sourceLoudness > 0.0005f)
                {
                    // For example, a loudness of 0.035 gives 0.14/0.035 = 4. A loudness of 0.005
                    // would give 28, which is capped at 12.
                    loudnessAdjustment = Mathf.Min(LoudnessTarget / sourceLoudness, MaximumNormalisation);
                }

                // The caller's gain is clamped to 0..1 first. With gain 0.55 and an adjustment of
                // 4 the factor is 2.53, so a sample of 0.3 becomes 0.759, below the knee. A sample
                // of 0.4 becomes 1.012, which Limit bends to about 0.903.
                float outputGain = Mathf.Clamp01(gain) * 1.15f * loudnessAdjustment;
                var boosted = new float[sound.Samples.Length];
                for (int i = 0; i < boosted.Length; i++)
                    boosted[i] = Limit(sound.Samples[i] * outputGain);

                // The decoded samples are replaced by the processed copy. Because Limit output
                // stays below 1, the stored Peak is always under full scale.
                sound.Samples = boosted;
                sound.Peak = Peak(sound.Samples);

                Plugin.Log.LogInfo(
                    "sound: decoded owner=" + ownerName +
                    " file=" + fileName + " " +
                    string.Format("dur={0:F2}s ch={1} rate={2}Hz ", sound.Duration, channels, sampleRate) +
                    string.Format("samples={0} gain={1:P0} ", sound.Samples.Length, gain) +
                    string.Format("srcPeak={0:0.###} srcLoud=", sourcePeak) +
                    string.Format("{0:0.####} norm=x{1:0.##} ", sourceLoudness, loudnessAdjustment) +
                    string.Format("peak={0:0.###} loud=", sound.Peak) +
                    string.Format("{0:0.####}", Loudness(sound.Samples)));

                return sound;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(
                    "sound: decode failed owner=" + ownerName + " " +
                    string.Format("file={0} ex={1}", fileName, exception));
                return null;
            }
        }

        internal static Texture2D LoadPersistentTexture(string relativePath, string textureName)
        {
            // Relative paths are written with '/' and converted to the platform's separator before
            // lookup.
            string path = JujutsuAssetPaths.Find("assets", relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("texture: missing path=" + path);
                return null;
            }

            try
            {
                // The 2×2 size is replaced by the image's own dimensions when LoadImage succeeds.
                // Passing true marks the texture non-readable, so its pixels cannot be read back
                // on the CPU afterwards.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
                {
                    // A texture that fails to decode is destroyed before returning null.
                    UnityEngine.Object.Destroy(texture);
                    Plugin.Log.LogWarning("texture: decode failed path=" + path);
                    return null;
                }

                texture.name = textureName;
                PreparePersistentTexture(texture);
                Plugin.Log.LogInfo("texture: loaded path=" + relativePath + " " +
                    string.Format("size={0}x{1}", texture.width, texture.height));
                return texture;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("texture: load failed path=" + path + " ex=" + exception);
                return null;
            }
        }

        internal static void PreparePersistentSprite(Sprite sprite)
        {
            if (!sprite)
                return;

            // DontUnloadUnusedAsset keeps the sprite through Resources.UnloadUnusedAssets even
            // when nothing references it.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        internal static void PreparePersistentTexture(Texture2D texture)
        {
            if (!texture)
                return;

            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 1;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        // Reads an 8/16/24/32-bit integer or 32-bit float RIFF/WAVE file into
        // interleaved samples of +/-1.
        private static void DecodeWave(string path, out float[] samples, out int channels, out int sampleRate)
        {
            // Expects a RIFF/WAVE header followed by chunks. The RIFF size field is read and
            // ignored.
            using (FileStream stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                string riff = Encoding.ASCII.GetString(reader.ReadBytes(4));
                reader.ReadInt32();
                string wave = Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (riff != "RIFF" || wave != "WAVE")
                    throw new InvalidDataException("Invalid RIFF/WAVE header.");

                short format = 0;
                short bitsPerSample = 0;
                channels = 0;
                sampleRate = 0;
                byte[] data = null;

                // Walks the chunks while a full 8-byte chunk header remains, skipping any chunk
                // that is neither fmt nor data.
                while (stream.Position + 8L <= stream.Length)
                {
                    string chunkId = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int chunkSize = reader.ReadInt32();
                    // Chunks are padded to an even length. A size of 17 moves the next chunk 18
                    // bytes on.
                    long next = stream.Position + chunkSize + (chunkSize & 1);
                    // next may equal Length + 1 when a final odd chunk lacks its pad byte. That is
                    // accepted, and the position is clamped below.
                    if (chunkSize < 0 || next > stream.Length + 1L)
                        throw new InvalidDataException("Invalid WAVE chunk size.");

                    // Only the first 16 bytes of fmt are read, and the seek skips any extension.
                    // If a file repeats fmt or data chunks, the last one wins.
                    if (chunkId == "fmt ")
                    {
                        format = reader.ReadInt16();
                        channels = reader.ReadInt16();
                        sampleRate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt16();
                        bitsPerSample = reader.ReadInt16();
                    }
                    else if (chunkId == "data")
                    {
                        data = reader.ReadBytes(chunkSize);
                    }

                    stream.Position = Math.Min(next, stream.Length);
                }

                if (data == null || channels <= 0 || sampleRate <= 0)
                    throw new InvalidDataException("WAVE format or data chunk is missing.");

                int bytesPerSample = bitsPerSample / 8;
                // Format 1 is integer PCM and format 3 is IEEE float. Any other format, bit depth
                // or a zero byte width throws, which LoadSound reports as a decode failure.
                bool supportedFormat = format == 1 || format == 3;
                bool supportedBits = bitsPerSample == 8 || bitsPerSample == 16 ||
                                     bitsPerSample == 24 || bitsPerSample == 32;
                if (!supportedFormat || !supportedBits || bytesPerSample <= 0)
                    throw new InvalidDataException(string.Format("Unsupported WAVE format {0}/{1}-bit.",
                        format, bitsPerSample));

                // Counts interleaved samples across all channels. A trailing partial sample is
                // dropped.
                int count = data.Length / bytesPerSample;
                samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int offset = i * bytesPerSample;
                    if (format == 3 && bitsPerSample == 32)
                    {
                        samples[i] = BitConverter.ToSingle(data, offset);
                    }
                    else if (bitsPerSample == 8)
                    {
                        // 8-bit WAV data is unsigned and centred on 128, so 0 maps to -1 and 255
                        // maps to about 0.99.
                        samples[i] = (data[offset] - 128f) / 128f;
                    }
                    else if (bitsPerSample == 16)
                    {
                        // Dividing by 32768 maps -32768 to exactly -1 and 32767 to about 0.99997.
                        samples[i] = BitConverter.ToInt16(data, offset) / 32768f;
                    }
                    else if (bitsPerSample == 24)
                    {
                        // Builds a little-endian 24-bit value and sign-extends bit 23. Bytes 00 00
                        // 80 give 0x800000, which becomes -8388608 and then -1.
                        int value = data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16;
                        if ((value & 0x800000) != 0)
                            value |= unchecked((int)0xFF000000);
                        samples[i] = value / 8388608f;
                    }
                    else
                    {
                        samples[i] = BitConverter.ToInt32(data, offset) / 2147483648f;
                    }
                }
            }
        }

        internal static void ReportSkillIcons()
        {
            var builder = new StringBuilder();
            int missing = 0;
            // Unity's bool conversion skips entries that are null or destroyed.
            foreach (SkillDef skill in JujutsuContentPack.SkillDefs)
            {
                if (!skill)
                    continue;

                if (builder.Length > 0)
                    builder.Append(", ");

                if (!skill.icon)
                {
                    missing++;
                    builder.Append(skill.skillName + "=NONE");
                }
                else
                {
                    builder.Append(skill.skillName + "=" + skill.icon.name);
                }
            }

            // Logs the number of skills without an icon, then each skill as name=iconName, with
            // NONE where the icon is missing.
            Plugin.Log.LogInfo(string.Format("skill icons: in use missing={0} ", missing) + builder);
        }

        internal static void ReportIconSources()
        {
            // With no generated icons, logs at info level how many icons came from files.
            // Otherwise it sorts generatedIcons in place and logs a warning naming each one.
            if (generatedIcons.Count == 0)
            {
                Plugin.Log.LogInfo(string.Format("skill icons: all from files count={0}", drawnIcons.Count));
                return;
            }

            generatedIcons.Sort(StringComparer.Ordinal);
            Plugin.Log.LogWarning(
                string.Format("skill icons: files={0} ", drawnIcons.Count) +
                string.Format("generated={0} names=", generatedIcons.Count) +
                string.Join(", ", generatedIcons) +
                " fix=assets/runtime/ui/icons/<name>.png");
        }

        internal static Sprite LoadIcon(string fileName, Func<Sprite> fallback)
        {
            // Looks for ui/icons/<name>.png. The loaded texture is named "tex" followed by the
            // file name.
            Texture2D texture = LoadPersistentTexture("ui/icons/" + fileName + ".png", "tex" + fileName);
            if (!texture)
            {
                generatedIcons.Add(fileName);
                return fallback();
            }

            drawnIcons.Add(fileName);
            // These repeat what LoadPersistentTexture already set through
            // PreparePersistentTexture.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // The sprite covers the whole image, is pivoted at its centre and uses 100 pixels per
            // world unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "sprite" + fileName;
            PreparePersistentSprite(sprite);
            return sprite;
        }

        internal static Sprite CreateSkinIcon(string name, Color primary, Color secondary)
        {
            // Skin icons always use the Ring pattern.
            return CreateIcon(name, primary, secondary, IconPattern.Ring);
        }

        // Draws a 128x128 round icon in the given pattern, blending from the
        // primary to the secondary colour.
        private static Sprite CreateIcon(string name, Color primary, Color secondary, IconPattern pattern)
        {
            const int Size = 128;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[Size * Size];
            // 63.5 is the centre of the 128-pixel grid, and dividing by 64 makes the radius about
            // 1 at the edge midpoints.
            var centre = new Vector2(63.5f, 63.5f);

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Vector2 point = (new Vector2(x, y) - centre) / 64f;
                    float radius = point.magnitude;
                    float angle = Mathf.Atan2(point.y, point.x);
                    float alpha = 0f;
                    float blend = 0f;

                    switch (pattern)
                    {
                        case IconPattern.Ring:
                            // A ring peaking at radius 0.52 and fading to zero 0.1 on either side,
                            // plus a centre dot that is fully faded by radius about 0.29.
                            alpha = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.52f) * 10f);
                            alpha = Mathf.Max(alpha, Mathf.Clamp01(1f - radius * 3.5f));
                            blend = Mathf.Clamp01(1f - radius);
                            break;
                        case IconPattern.Burst:
                            // The absolute value of sin(7θ) gives 14 rays around the centre.
                            float rays = Mathf.Abs(Mathf.Sin(angle * 7f));
                            alpha = Mathf.Clamp01((1f - radius) * 1.7f + rays * 0.28f - 0.15f);
                            blend = Mathf.Clamp01(radius);
                            break;
                        case IconPattern.Collapse:
                            // The absolute value of sin(3θ + 12r) gives 6 arms that twist as the
                            // radius grows.
                            float swirl = Mathf.Abs(Mathf.Sin(angle * 3f + radius * 12f));
                            alpha = Mathf.Clamp01((1f - radius) * 1.25f + swirl * 0.35f - 0.18f);
                            blend = Mathf.Clamp01(1f - radius);
                            break;
                        case IconPattern.Beam:
                            // A horizontal band with |y| below 0.2, dimmed by up to half toward
                            // the sides, combined with a core disc fully faded at radius about
                            // 0.38.
                            float beam = Mathf.Clamp01(1f - Mathf.Abs(point.y) * 5f);
                            float core = Mathf.Clamp01(1f - radius * 2.6f);
                            alpha = Mathf.Clamp01(Mathf.Max(beam * (1f - Mathf.Abs(point.x) * 0.5f), core));
                            blend = core;
                            break;
                    }

                    Color colour = Color.Lerp(primary, secondary, blend);
                    // The edge mask is fully opaque inside radius 0.937 and reaches zero at 1.08,
                    // which gives a soft round rim.
                    colour.a = alpha * Mathf.Clamp01((1.08f - radius) * 7f);
                    pixels[y * Size + x] = colour;
                }
            }

            texture.SetPixels(pixels);
            // No mipmaps are built, and the texture is marked non-readable once it has been
            // uploaded.
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            PreparePersistentSprite(sprite);
            return sprite;
        }

        // Draws the fallback 256x256 portrait: a dark glow with a pale head
        // shape crossed by a dark blindfold band.
        private static Texture2D CreatePortrait()
        {
            const int Size = 256;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.name = "texGojoPortrait";
            var pixels = new Color[Size * Size];
            // The centre sits slightly above the middle. Dividing by 256 puts the image edges at
            // about ±0.5.
            var centre = new Vector2(128f, 133.12f);

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    Vector2 point = (new Vector2(x, y) - centre) / 256f;
                    float glow = Mathf.Clamp01(1.1f - point.magnitude * 2.1f);
                    // An ellipse with half-width 0.19 and half-height 0.28, brightest at its
                    // centre.
                    float head = Mathf.Clamp01(1f - new Vector2(point.x / 0.19f, point.y / 0.28f).magnitude);
                    float band = head * Mathf.Clamp01(1f - Mathf.Abs(point.y - 0.03f) * 45f);
                    // Hair brightens the head from y = -0.04 upward, and texture y grows upward.
                    // The band is then drawn over a thin strip around y = 0.03.
                    float hair = Mathf.Clamp01(head * (point.y + 0.04f) * 12f);

                    Color colour = Color.Lerp(new Color(0.015f, 0.025f, 0.07f), new Color(0.04f, 0.18f, 0.3f), glow);
                    colour = Color.Lerp(colour, new Color(0.78f, 0.88f, 0.94f), hair);
                    colour = Color.Lerp(colour, new Color(0.01f, 0.015f, 0.025f), band);
                    colour.a = 1f;
                    pixels[y * Size + x] = colour;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply(false, true);
            PreparePersistentTexture(texture);
            return texture;
        }

        private enum IconPattern { Ring, Burst, Collapse, Beam }

        /// <summary>
        /// Samples are interleaved by channel. FrameCount is Samples.Length divided by Channels,
        /// and Duration is derived from it. PlayAttackSound mutates ReportedGain and
        /// LastPlaybackTime, so those fields are shared across every play of the same object.
        /// </summary>
        internal sealed class DecodedAttackSound
        {
            internal string Name;
            internal float[] Samples;
            internal int Channels;
            internal int SampleRate;
            internal int FrameCount;
            internal float Peak;
            internal bool ReportedGain;

            internal float Duration
            {
                get { return SampleRate <= 0 ? 0f : FrameCount / (float)SampleRate; }
            }
            /// <summary>
            /// Starts far in the past so the first minimumInterval check in PlayAttackSound always
            /// passes.
            /// </summary>
            internal float LastPlaybackTime = -1000f;
        }
    }
}
