// Stand-in for the sound device's counters: reads the tally of the native winmm stand-in (SoundDevice.c) that the mod's PCM player writes to.
using System;
using System.Runtime.InteropServices;

namespace StandIn
{
    public static class SoundDevice
    {
        public struct Tally
        {
            public int Opened, Written, Stopped, Peak, LastPeak, OpenNow, Rate, Channels;
            public long Frames;
            public override string ToString() =>
                "sound device: opened=" + Opened + " buffers=" + Written + " stopped=" + Stopped + " frames=" + Frames + " peak=" + Peak + " lastPeak=" + LastPeak +
                " open=" + OpenNow + " lastRate=" + Rate + "Hz channels=" + Channels;
        }

        [DllImport("winmm.dll", EntryPoint = "standin_sound_tally")]
        private static extern void Read(out int opened, out int written, out int stopped, out long frames, out int peak, out int lastPeak, out int openNow, out int rate, out int channels);

        // The device's tally so far; all zero when the stand-in library is not there (on Windows the real device plays).
        public static Tally Now
        {
            get
            {
                var tally = new Tally();
                try { Read(out tally.Opened, out tally.Written, out tally.Stopped, out tally.Frames, out tally.Peak, out tally.LastPeak, out tally.OpenNow, out tally.Rate, out tally.Channels); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                return tally;
            }
        }
    }
}
