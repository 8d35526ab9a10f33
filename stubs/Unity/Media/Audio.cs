// Stand-in for Unity's AudioSource and AudioClip: real sample buffers, playback state timed against the unscaled clock, no sound output.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// AudioClip.Create allocates a zeroed buffer of samples × channels floats. AudioSource does
    /// not track playback as it goes: isPlaying and time are worked out on each read from the
    /// unscaled clock, the start time and pitch.
    /// </summary>
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels passed to AudioClip.Create must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[(long)lengthSamples * channels] };
            if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(clip.data); }
            return clip;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Stand-in record of what was played, for the driver and tests.
        public static readonly List<string> played = new List<string>();

        private bool playing, paused;
        private double startTime, pausedAt;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spread;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        private double Now => Time.realtimeSinceStartup;
        /// <summary>
        /// Negative pitch still moves time forward here, at its absolute rate, whereas Unity plays
        /// the clip backwards.
        /// </summary>
        private double Elapsed => ((paused ? pausedAt : Now) - startTime) * Mathf.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                if (clip == null) return false;
                if (!loop && Elapsed >= clip.length) { playing = false; return false; }
                return true;
            }
        }
        public float time
        {
            get => clip == null || !playing ? 0f : (float)(loop && clip.length > 0f ? Elapsed % clip.length : Math.Min(Elapsed, clip.length));
            set => startTime = (paused ? pausedAt : Now) - value / Math.Max(0.0001f, Mathf.Abs(pitch));
        }

        public void Play()
        {
            playing = true; paused = false; startTime = Now;
            if (clip != null) played.Add(clip.name);
        }
        public void Play(ulong delay) => PlayDelayed(delay / 44100f);
        public void PlayDelayed(float delay) { Play(); startTime = Now + delay; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { if (playing && !paused) { paused = true; pausedAt = Now; } }
    }
}
