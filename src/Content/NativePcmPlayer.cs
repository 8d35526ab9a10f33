/*
 * Plays float sample arrays through winmm's wave mapper, each voice on its own background thread.
 * Play and PlayTrack make a PlaybackHandle and hand it to StartVoice, which scales the volume,
 * caps the live voices at eight, converts the samples to interleaved 16-bit stereo bytes and
 * starts a thread running PlayWorker. PlayWorker opens the device, writes one buffer, polls until
 * the device is done or a stop is asked for, then resets, unprepares, closes and frees. Spoken
 * lines share one slot: an allowed new line asks the current one to stop, and a realtime hold
 * drops lines that come too soon. The voice count and the slot are shared across threads and
 * changed only through Interlocked.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GojoSatoruMod.Visuals;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    // Plays generated PCM through winmm's wave mapper, one background thread per voice.
    internal static class NativePcmPlayer
    {
        /// <summary>
        /// Passed as the device id so winmm chooses the output device; its bits read as -1 when
        /// turned into an IntPtr.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        private const uint WhdrDone = 1;
        private const uint MmsysNoError = 0;
        /// <summary>
        /// The unprepare result that the release loop waits and retries on.
        /// </summary>
        private const uint WaveStillPlaying = 33;
        private const int MaximumConcurrentVoices = 8;
        /// <summary>
        /// Incremented before a voice starts and decremented when its thread ends or when it is
        /// turned away.
        /// </summary>
        private static int activeVoices;
        /// <summary>
        /// The handle of the line now speaking, or null; a worker clears it on exit only if it
        /// still holds its own handle.
        /// </summary>
        private static PlaybackHandle currentSpokenLine;
        // The realtime moment a line may next start. Measured to the real clock, never to the
        // game's scaled one: slow motion must not lengthen the breath a character takes between lines.
        private static float spokenLineHeldUntil = -1000f;

        // Lets the work that started the voice stop it or find out whether it has finished.
        internal sealed class PlaybackHandle
        {
            /// <summary>
            /// Volatile because the caller's thread writes these and the worker thread reads them.
            /// </summary>
            private volatile bool stopRequested;
            private volatile bool finished;
            internal bool StopRequested => stopRequested;
            internal bool Finished => finished;
            internal void RequestStop() { stopRequested = true; }
            internal void MarkFinished() { finished = true; }
        }

        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr waveOut, IntPtr deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr waveOut, IntPtr header, uint headerSize);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr waveOut, IntPtr header, uint headerSize);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr waveOut, IntPtr header, uint headerSize);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr waveOut);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr waveOut);

        /// <summary>
        /// Returns null when the line is dropped or the voice is refused. Example: holdSeconds 2 at
        /// realtime 10 drops every spoken line asked for before 12. The hold and the stop of the
        /// previous line happen before StartVoice, so they stand even if that call then refuses the
        /// voice.
        /// </summary>
        internal static PlaybackHandle Play(float[] samples, int channels, int sampleRate, float volume, float pan, bool spokenLine = false, float holdSeconds = 0f)
        {
            var handle = new PlaybackHandle();
            // A line that comes too soon is not delayed: it is dropped. A line that is allowed
            // stops the one still speaking.
            if (spokenLine)
            {
                if (Time.realtimeSinceStartup < spokenLineHeldUntil) { return null; }
                if (holdSeconds > 0f) { spokenLineHeldUntil = Time.realtimeSinceStartup + holdSeconds; }
                // Exchange hands back the previous holder; its worker notices the request at its
                // next 10 ms poll.
                Interlocked.Exchange(ref currentSpokenLine, handle)?.RequestStop();
            }
            return StartVoice(samples, channels, sampleRate, volume, pan, handle, spokenLine) ? handle : null;
        }

        // A long recording, scaled by the music level and optionally started part-way through.
        internal static PlaybackHandle PlayTrack(float[] samples, int channels, int sampleRate, float volume, int startFrame = 0)
        {
            var handle = new PlaybackHandle();
            // Centred, outside the spoken-line slot, and scaled by the music level.
            return StartVoice(samples, channels, sampleRate, volume, 0f, handle, false, startFrame, true) ? handle : null;
        }

        private static bool StartVoice(float[] samples, int channels, int sampleRate, float volume, float pan, PlaybackHandle handle, bool ownsSpokenLineSlot, int startFrame = 0, bool music = false)
        {
            // The one scaling point for every voice the mod sends to the ear: music follows the
            // music level, everything else the sound-effect level.
            volume = music ? GameVolume.ScaleMusic(volume) : GameVolume.ScaleSfx(volume);
            // Checked after scaling, so a muted game level drops the voice before any thread
            // starts.
            if (samples == null || samples.Length == 0 || channels <= 0 || sampleRate <= 0 || volume <= 0.001f) return false;
            // Reserving first and checking after keeps the cap exact under races: a ninth
            // simultaneous caller sees 9 and gives its place back.
            if (Interlocked.Increment(ref activeVoices) > MaximumConcurrentVoices)
            {
                Interlocked.Decrement(ref activeVoices);
                return false;
            }
            byte[] pcm = BuildStereoPcm16(samples, channels, volume, pan, startFrame);
            // Four bytes per stereo frame; for example 88200 bytes at 44100 Hz make 22050 frames,
            // or 500 ms.
            int durationMilliseconds = Mathf.CeilToInt(pcm.Length / 4f / sampleRate * 1000f);
            // The finally frees the voice count and the spoken slot even if playback throws;
            // CompareExchange keeps a newer line's handle from being wiped.
            new Thread(() => { try { PlayWorker(pcm, sampleRate, durationMilliseconds, handle); } finally { handle?.MarkFinished(); if (ownsSpokenLineSlot && handle != null) { Interlocked.CompareExchange(ref currentSpokenLine, null, handle); } Interlocked.Decrement(ref activeVoices); } })
            {
                IsBackground = true,
                Name = "JujutsuPcmVoice"
            }.Start();
            return true;
        }

        private static byte[] BuildStereoPcm16(float[] samples, int channels, float volume, float pan, int startFrame)
        {
            // Integer division drops any trailing partial frame; startFrame is clamped into the
            // clip.
            int frameCount = samples.Length / channels;
            int first = Mathf.Clamp(startFrame, 0, frameCount);
            int remaining = frameCount - first;
            var bytes = new byte[remaining * 4];
            float clampedPan = Mathf.Clamp(pan, -1f, 1f);
            // Pan only lowers the far side, to at most 0.28 of it. Example: pan 0.5 gives left
            // 0.64 times volume and right full volume.
            float leftScale = volume * (clampedPan > 0f ? 1f - clampedPan * 0.72f : 1f);
            float rightScale = volume * (clampedPan < 0f ? 1f + clampedPan * 0.72f : 1f);
            for (int i = 0; i < remaining; i++)
            {
                int source = (first + i) * channels;
                float left = samples[source];
                // Mono is copied to both sides; with more than two channels only the first two are
                // read.
                float right = channels > 1 ? samples[source + 1] : left;
                short leftPcm = FloatToPcm16(left * leftScale);
                short rightPcm = FloatToPcm16(right * rightScale);
                int offset = i * 4;
                // Each 16-bit sample is stored low byte first, left then right.
                bytes[offset] = unchecked((byte)leftPcm);
                bytes[offset + 1] = unchecked((byte)(leftPcm >> 8));
                bytes[offset + 2] = unchecked((byte)rightPcm);
                bytes[offset + 3] = unchecked((byte)(rightPcm >> 8));
            }
            return bytes;
        }

        private static short FloatToPcm16(float sample)
        {
            float clamped = Mathf.Clamp(sample, -1f, 1f);
            // Negative values scale by 32768 and positive by 32767, so -1 and 1 reach the two ends
            // of the short range.
            return (short)Mathf.RoundToInt(clamped < 0f ? clamped * 32768f : clamped * 32767f);
        }

        private static void PlayWorker(byte[] pcm, int sampleRate, int durationMilliseconds, PlaybackHandle handle)
        {
            IntPtr waveOut = IntPtr.Zero;
            IntPtr pcmPointer = IntPtr.Zero;
            IntPtr headerPointer = IntPtr.Zero;
            int headerSize = Marshal.SizeOf<WaveHeader>();
            try
            {
                // Describes exactly the bytes built above: plain PCM, two channels, 16 bits,
                // 4-byte frames.
                var format = new WaveFormat
                {
                    FormatTag = 1,
                    Channels = 2,
                    SamplesPerSecond = (uint)sampleRate,
                    AverageBytesPerSecond = (uint)(sampleRate * 4),
                    BlockAlign = 4,
                    BitsPerSample = 16,
                    ExtraSize = 0
                };
                uint status = waveOutOpen(out waveOut, new IntPtr(unchecked((int)WaveMapper)), ref format, IntPtr.Zero, IntPtr.Zero, 0);
                if (status != MmsysNoError) { Plugin.Log.LogError("waveOutOpen: failed code=" + status); return; }

                // The device reads from unmanaged memory, which stays put while the clip plays.
                pcmPointer = Marshal.AllocHGlobal(pcm.Length);
                Marshal.Copy(pcm, 0, pcmPointer, pcm.Length);
                var header = new WaveHeader { Data = pcmPointer, BufferLength = (uint)pcm.Length };
                headerPointer = Marshal.AllocHGlobal(headerSize);
                Marshal.StructureToPtr(header, headerPointer, false);
                status = waveOutPrepareHeader(waveOut, headerPointer, (uint)headerSize);
                if (status != MmsysNoError) { Plugin.Log.LogError("waveOutPrepareHeader: failed code=" + status); return; }
                status = waveOutWrite(waveOut, headerPointer, (uint)headerSize);
                if (status != MmsysNoError) { Plugin.Log.LogError("waveOutWrite: failed code=" + status); return; }

                // The wait ends when the device gives the buffer back or a stop is requested,
                // with a guard a little past the clip's own length.
                int guardMilliseconds = Math.Max(1500, durationMilliseconds + 3000);
                // Polls every 10 ms until the guard; a 500 ms clip gets max(1500, 3500) = 3500 ms.
                for (int elapsed = 0; elapsed < guardMilliseconds; elapsed += 10)
                {
                    // Re-read from unmanaged memory each pass, since the device sets the done flag
                    // there.
                    WaveHeader finished = Marshal.PtrToStructure<WaveHeader>(headerPointer);
                    if ((finished.Flags & WhdrDone) != 0) { break; }
                    if (handle != null && handle.StopRequested) { break; }
                    Thread.Sleep(10);
                }
            }
            catch (ThreadAbortException)
            {
                // An abort just ends the wait; the finally still closes and frees.
            }
            catch (Exception caught)
            {
                Plugin.Log.LogError("playback: failed ex=" + caught);
            }
            finally
            {
                if (waveOut != IntPtr.Zero)
                {
                    // Reset stops output and returns the buffer so unprepare can succeed; the loop
                    // still retries for up to about a second.
                    waveOutReset(waveOut);
                    if (headerPointer != IntPtr.Zero)
                    {
                        uint releaseStatus;
                        int releaseAttempts = 0;
                        do
                        {
                            releaseStatus = waveOutUnprepareHeader(waveOut, headerPointer, (uint)headerSize);
                            if (releaseStatus == WaveStillPlaying) { Thread.Sleep(10); }
                            releaseAttempts++;
                        }
                        while (releaseStatus == WaveStillPlaying && releaseAttempts < 100);
                    }
                    waveOutClose(waveOut);
                }
                // Freed only after the device is closed, so it no longer reads these buffers.
                if (headerPointer != IntPtr.Zero) { Marshal.FreeHGlobal(headerPointer); }
                if (pcmPointer != IntPtr.Zero) { Marshal.FreeHGlobal(pcmPointer); }
            }
        }

        /// <summary>
        /// Sequential layout keeps these fields in winmm's order for marshalling; WaveFormat
        /// mirrors WAVEFORMATEX and WaveHeader mirrors WAVEHDR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            internal ushort FormatTag;
            internal ushort Channels;
            internal uint SamplesPerSecond;
            internal uint AverageBytesPerSecond;
            internal ushort BlockAlign;
            internal ushort BitsPerSample;
            internal ushort ExtraSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            internal IntPtr Data;
            internal uint BufferLength;
            internal uint BytesRecorded;
            internal IntPtr User;
            internal uint Flags;
            internal uint Loops;
            internal IntPtr Next;
            internal IntPtr Reserved;
        }
    }
}
