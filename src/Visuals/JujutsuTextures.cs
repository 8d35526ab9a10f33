using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Loads the jujutsu materials' maps off the frame that needs them, and
    /// compresses them once they are in.
    ///
    /// Each map is handed out at once as a white placeholder and queued; the
    /// queue reads and decodes the files a few milliseconds per frame, so a
    /// batch of large maps does not stall a single frame. Compressing cuts what
    /// the uploaded pixels take in GPU memory.
    /// </summary>
    internal static class JujutsuTextures
    {
        private struct Waiting
        {
            internal Texture2D Texture;
            internal string Path;
            internal Action<Texture2D> WhenLoaded;
        }

        /// <summary>
        /// Used only from Unity's main thread, where LoadImage and Compress must run.
        /// </summary>
        private static readonly Queue<Waiting> pending = new Queue<Waiting>();

        private static float savedMegabytes;
        private static long decodeMilliseconds;
        private static long compressMilliseconds;
        private static int done;

        /// <summary>
        /// Starts the load and returns a white stand-in now. The real image is
        /// decoded into the same texture later, so whatever took the stand-in
        /// gets the map in place.
        /// </summary>
        internal static Texture2D Load(
            string path,
            string name,
            TextureWrapMode wrapMode,
            bool sharpenAtAngles = false,
            Action<Texture2D> whenLoaded = null)
        {
            // LoadImage later replaces this size and format with the image's own.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = wrapMode
            };
            if (sharpenAtAngles)
            {
                // Bilinear with anisotropic sampling keeps the map readable on
                // surfaces seen at a glancing angle.
                texture.filterMode = FilterMode.Bilinear;
                texture.anisoLevel = 4;
            }
            texture.SetPixels32(new[]
            {
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255)
            });
            // Uploads the white texels, so anything sampling before the load sees white.
            texture.Apply();

            pending.Enqueue(new Waiting { Texture = texture, Path = path, WhenLoaded = whenLoaded });
            return texture;
        }

        /// <summary>
        /// The renderer needs the map before the queue reached it. Loads it
        /// synchronously now and leaves the rest of the queue in order.
        /// </summary>
        internal static void EnsureLoaded(Texture2D texture)
        {
            if (!texture || pending.Count == 0)
            {
                return;
            }

            // Runs exactly the starting count. Each other entry goes back to the end, so the rest
            // keep their order. A texture queued twice is filled twice.
            for (int remaining = pending.Count; remaining > 0; remaining--)
            {
                Waiting waiting = pending.Dequeue();
                if (waiting.Texture == texture)
                {
                    Fill(waiting);
                }
                else
                {
                    pending.Enqueue(waiting);
                }
            }
        }

        /// <summary>
        /// Starts queued maps only while less than four milliseconds of the
        /// frame have gone to loading, then waits for the next frame.
        /// </summary>
        internal static IEnumerator ProcessPending()
        {
            Stopwatch frame = new Stopwatch();
            while (true)
            {
                if (pending.Count == 0)
                {
                    yield return null;
                    continue;
                }

                frame.Restart();
                // The budget is checked before each map, so the first map always starts and one
                // large map can run past 4 ms.
                while (pending.Count > 0 && frame.ElapsedMilliseconds < 4L)
                {
                    Fill(pending.Dequeue());
                }
                yield return null;
            }
        }

        private static void Fill(Waiting waiting)
        {
            if (!waiting.Texture)
            {
                return;
            }

            Stopwatch watch = Stopwatch.StartNew();
            byte[] bytes;
            try
            {
                // A missing or unreadable file leaves the white placeholder.
                bytes = File.ReadAllBytes(waiting.Path);
            }
            catch (IOException exception)
            {
                Plugin.Log.LogWarning(
                    $"texture: read failed name={waiting.Texture.name} state=white ex={exception.Message}");
                return;
            }

            if (!waiting.Texture.LoadImage(bytes, false))
            {
                // The white placeholder stays.
                Plugin.Log.LogWarning($"texture: not a picture name={waiting.Texture.name} state=white");
                return;
            }
            // Counts only maps that decoded, and includes the file read.
            decodeMilliseconds += watch.ElapsedMilliseconds;

            // The callback runs before the texture is compressed.
            if (waiting.WhenLoaded != null)
            {
                try
                {
                    // The texture is still readable and uncompressed here, so a callback can
                    // measure it with MaskedShare. Compact then releases the CPU copy.
                    waiting.WhenLoaded(waiting.Texture);
                }
                catch (Exception exception)
                {
                    // A callback that throws must not stop the compression below.
                    Plugin.Log.LogWarning(
                        $"texture: callback threw name={waiting.Texture.name} loaded=true ex={exception}");
                }
            }

            Compact(waiting.Texture);
        }

        /// <summary>
        /// Share of one map's texels below alpha 128, sampled at the first mip
        /// that is 64 texels or less on one side. Returns -1 when the map cannot
        /// be measured.
        /// </summary>
        internal static float MaskedShare(Texture2D texture)
        {
            if (!texture)
            {
                return -1f;
            }

            // A 1024x512 map stops at mip 3, which is 128x64, because the height is no longer
            // above 64. That is 8192 texels.
            int mip = 0;
            while (mip + 1 < texture.mipmapCount &&
                   texture.width >> mip > 64 &&
                   texture.height >> mip > 64)
            {
                mip++;
            }

            long texels = (long)Mathf.Max(1, texture.width >> mip) *
                          Mathf.Max(1, texture.height >> mip);
            // Too large a sample is left unmeasured rather than read.
            if (texels > 65536L)
            {
                return -1f;
            }

            Color32[] pixels;
            try
            {
                pixels = texture.GetPixels32(mip);
            }
            catch (Exception)
            {
                // An unreadable texture counts as unmeasured.
                return -1f;
            }
            if (pixels == null || pixels.Length == 0)
            {
                return -1f;
            }

            int below = 0;
            for (int index = 0; index < pixels.Length; index++)
            {
                if (pixels[index].a < 128)
                {
                    below++;
                }
            }
            // 2048 of 8192 texels below alpha 128 gives 0.25.
            return (float)below / pixels.Length;
        }

        private static void Compact(Texture2D texture)
        {
            TextureFormat from = texture.format;
            float before = Megabytes(texture, from);
            Stopwatch watch = Stopwatch.StartNew();
            // Block compression needs sides that are multiples of four.
            if ((GojoSatoruMod.Content.JujutsuConfig.CompressTextures == null ||
                 GojoSatoruMod.Content.JujutsuConfig.CompressTextures.Value) &&
                texture.width % 4 == 0 && texture.height % 4 == 0)
            {
                // Passing false picks the faster, lower-quality compressor.
                texture.Compress(false);
            }

            float after = Megabytes(texture, texture.format);
            // Mips are not recomputed, and the CPU copy is released. Later GetPixels32 calls
            // throw, which MaskedShare counts as unmeasured.
            texture.Apply(false, true);
            savedMegabytes += before - after;
            compressMilliseconds += watch.ElapsedMilliseconds;
            // Counted whether or not the map was compressed.
            done++;
            Plugin.Log.LogInfo(
                $"texture: compressed name={texture.name} size={texture.width}x{texture.height} " +
                $"format={from}->{texture.format} " +
                $"vramMB={before:F1}->{after:F1} ms={watch.ElapsedMilliseconds} " +
                $"savedTotalMB={savedMegabytes:F0} ramSaved=same");

            // Logged each time a map empties the queue, including one loaded through EnsureLoaded.
            if (pending.Count == 0)
            {
                Plugin.Log.LogInfo(
                    $"textures: queue empty count={done} decodeS={decodeMilliseconds / 1000f:F2} " +
                    $"compressS={compressMilliseconds / 1000f:F2} spread=frames " +
                    $"savedMB={savedMegabytes:F0}");
            }
        }

        private static float Megabytes(Texture2D texture, TextureFormat format)
        {
            float texels = texture.width * (float)texture.height;
            // Mip chains cost a third more.
            if (texture.mipmapCount > 1)
            {
                // A 1024x1024 RGBA32 map with mips costs 1048576 × 4/3 × 32 / 8 / 1048576, about
                // 5.3 MB. As DXT5 it is about 2.7 MB.
                texels *= 1.3333334f;
            }
            return texels * BitsPerPixel(format) / 8f / 1048576f;
        }

        private static int BitsPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.DXT1:
                case TextureFormat.DXT1Crunched:
                    return 4;
                case TextureFormat.DXT5:
                case TextureFormat.BC7:
                case TextureFormat.DXT5Crunched:
                    return 8;
                case TextureFormat.RGB24:
                    return 24;
                default:
                    // Formats not listed are counted at 32 bits, so their figures are estimates.
                    return 32;
            }
        }
    }
}
