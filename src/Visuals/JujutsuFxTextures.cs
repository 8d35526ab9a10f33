using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The bitmaps effects are shaped from. Every bitmap here is generated rather than
    /// shipped, which keeps the mod free of art assets and of any asset-path coupling.
    /// </summary>
    internal static class JujutsuFxTextures
    {
        private static Texture2D radial;
        private static Texture2D streak;
        private static Texture2D blade;
        private static Texture2D spark;
        private static Texture2D smoke;
        private static Texture2D scorch;
        private static Texture2D grain;
        private static Texture2D fill;

        /// <summary>One lobe in the middle, fading to nothing at the edge. A sphere or a round plane.</summary>
        internal static Texture2D Radial
        {
            // Unity's truth test, so a texture destroyed elsewhere is rebuilt on the next read.
            get { return radial ? radial : radial = BuildRadial(); }
        }

        /// <summary>A half-strength centre, fading to nothing at the edge. A brow or a disc underside.</summary>
        internal static Texture2D Fill
        {
            get { return fill ? fill : fill = BuildFill(); }
        }

        /// <summary>One long lobe across the middle, oriented with the cell's length. A ribbon or a limb.</summary>
        internal static Texture2D Streak
        {
            get { return streak ? streak : streak = BuildStreak(); }
        }

        /// <summary>A streak that begins at a point and widens along itself. A cord or a mane.</summary>
        internal static Texture2D Blade
        {
            get { return blade ? blade : blade = BuildBlade(); }
        }

        /// <summary>A four-armed point. A spark, lit against nothing.</summary>
        internal static Texture2D Spark
        {
            get { return spark ? spark : spark = BuildSpark(); }
        }

        /// <summary>Broken light, brighter toward the middle of the cell. A puff of smoke.</summary>
        internal static Texture2D Smoke
        {
            get { return smoke ? smoke : smoke = BuildSmoke(); }
        }

        /// <summary>A ragged disc. A burn on the ground.</summary>
        internal static Texture2D Scorch
        {
            get { return scorch ? scorch : scorch = BuildScorch(); }
        }

        /// <summary>White noise, dense light. A dust sheet seen edge-on.</summary>
        internal static Texture2D Grain
        {
            get { return grain ? grain : grain = BuildGrain(); }
        }

        /// <summary>Put a bitmap on a material, whichever property its shader reports.</summary>
        internal static void Apply(Material material, Texture2D texture)
        {
            if (!material || !texture)
            {
                return;
            }
            // Both names are set so either kind of shader works; a shader with neither is left
            // untouched.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }
        }

        /// <summary>Tile a bitmap for a sheet that travels, such as dust carried across the air.</summary>
        internal static void Tile(Material material, Vector2 scale, Vector2 offset)
        {
            if (!material)
            {
                return;
            }
            if (material.HasProperty("_MainTex"))
            {
                material.SetTextureScale("_MainTex", scale);
                material.SetTextureOffset("_MainTex", offset);
            }
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTextureScale("_BaseMap", scale);
                material.SetTextureOffset("_BaseMap", offset);
            }
        }

        internal static Texture2D Build(string name, int size, System.Func<float, float, Color32> shade)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name };
            // Clamped, so a shape fading to nothing at its edge does not bleed in from the opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Neither saved with a scene nor unloaded with it, so the cached bitmap outlives level
            // changes.
            texture.hideFlags = HideFlags.HideAndDontSave;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // Sampled at pixel centres, so the grid is symmetric about 0.5: at size 128 the
                // first pixel reads 0.0039 and the last 0.9961.
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    pixels[y * size + x] = shade(u, v);
                }
            }
            texture.SetPixels32(pixels);
            // Rebuilds the mip chain from the new pixels and leaves the texture readable.
            texture.Apply(true, false);
            return texture;
        }

        private static Color32 Shade(float shape, float corePower = 0.55f)
        {
            shape = Mathf.Clamp01(shape);
            byte alpha = (byte)Mathf.RoundToInt(shape * 255f);
            // Colour follows a root of the shape, so it stays brighter than the alpha toward the
            // edge: shape 0.25 gives alpha 64 and colour 119.
            byte core = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Pow(shape, corePower)) * 255f);
            return new Color32(core, core, core, alpha);
        }

        private static Texture2D BuildRadial()
        {
            return Build("texJujutsuFxRadial", 128, (u, v) =>
            {
                float dx = u - 0.5f, dy = v - 0.5f;
                // Scaled so d is 1 at the edge of the inscribed circle; corners clamp to zero.
                float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                float round = Mathf.Clamp01(1f - d);
                // A quadratic falloff to the edge, with a separate tight core that keeps the
                // middle a bright point.
                float core = Mathf.Clamp01(1f - d * 4.2f) * 0.85f;
                // The core only adds where d is below about 0.24, and the clamp keeps the centre
                // at 1.
                return Shade(Mathf.Clamp01(round * round + core));
            });
        }

        private static Texture2D BuildFill()
        {
            return Build("texJujutsuFxFill", 128, (u, v) =>
            {
                // Half strength at the centre, falling to nothing at the edge of the disc.
                float dx = u - 0.5f, dy = v - 0.5f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) * 2f;
                float face = Mathf.Clamp01(1f - d * d);
                // White, with the shape carried only in alpha: d of 0.5 gives face 0.75 and alpha
                // 96.
                return new Color32(255, 255, 255, (byte)Mathf.RoundToInt(face * 127.5f));
            });
        }

        private static Texture2D BuildStreak()
        {
            return Build("texJujutsuFxStreak", 128, (u, v) =>
            {
                float across = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2f);
                float along = across * across;
                // The ends fade into the clear.
                float ends = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 6.5f);
                // Full strength from about u 0.15 to 0.85; the 6.5 factor sets how short the fade
                // is.
                ends = JujutsuEase.OutCubic(ends);
                return Shade(along * ends);
            });
        }

        private static Texture2D BuildBlade()
        {
            return Build("texJujutsuFxBlade", 128, (u, v) =>
            {
                // Narrow at the point, widening along its own length, falling away at the base.
                float width = Mathf.Lerp(0.16f, 1f, Mathf.Clamp01(u * 5f)) * Mathf.Clamp01(1f - JujutsuEase.InQuad(u));
                // The floor keeps the division finite where the width shrinks toward nothing at
                // the base.
                float across = Mathf.Clamp01(1f - Mathf.Abs(v - 0.5f) * 2f / Mathf.Max(0.02f, width));
                float minor = across * across * Mathf.Clamp01(1f - u * 0.35f);
                return Shade(minor, 0.4f);
            });
        }

        private static Texture2D BuildSpark()
        {
            return Build("texJujutsuFxSpark", 64, (u, v) =>
            {
                float dx = (u - 0.5f) * 2f, dy = (v - 0.5f) * 2f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float major = Mathf.Clamp01(1f - d * 3.4f);
                float core = major * major;
                // Each arm is a band about 0.04 wide on either side of an axis, fading out at the
                // cell edge.
                float arm = Mathf.Clamp01(1f - Mathf.Abs(dy) * 26f) * Mathf.Clamp01(1f - Mathf.Abs(dx));
                float cross = Mathf.Clamp01(1f - Mathf.Abs(dx) * 26f) * Mathf.Clamp01(1f - Mathf.Abs(dy));
                return Shade(Mathf.Clamp01(core + (arm + cross) * 0.55f), 0.35f);
            });
        }

        private static Texture2D BuildSmoke()
        {
            return Build("texJujutsuFxSmoke", 128, (u, v) =>
            {
                float dx = (u - 0.5f) * 2f, dy = (v - 0.5f) * 2f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float fall = JujutsuEase.InOut(Mathf.Clamp01(1f - d));
                // Value stays within 0 to 1, so grain runs 0 to 0.85 and scales the falloff by
                // 0.55 to 1.4 before the clamp.
                float grain = Value(u * 4.3f, v * 4.3f, 11) * 0.55f + Value(u * 9.1f, v * 9.1f, 29) * 0.3f;
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(fall * (0.55f + grain)) * 255f);
                return new Color32(255, 255, 255, alpha);
            });
        }

        private static Texture2D BuildScorch()
        {
            return Build("texJujutsuFxScorch", 128, (u, v) =>
            {
                float dx = (u - 0.5f) * 2f, dy = (v - 0.5f) * 2f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(dy, dx);
                // A rough edge from a few layered waves around the disc.
                float jag = 0.16f * Mathf.Sin(angle * 5f + 1.3f) + 0.09f * Mathf.Sin(angle * 11f + 4.1f)
                            + 0.05f * Mathf.Sin(angle * 23f);
                // The waves move the edge by at most 0.30 either way, so it lies between 0.70 and
                // 1.30. The 2.6 factor makes the rim fade over about 0.38 inward.
                float disc = Mathf.Clamp01((1f + jag - d) * 2.6f);
                // Thin streaks where the sine nears its peak, fading with distance and gone past d
                // of 1.
                float soot = Mathf.Clamp01(Mathf.Abs(Mathf.Sin(angle * 6.5f + d * 3f)) > 0.955f ? 1f - d : 0f);
                byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(JujutsuEase.InQuad(disc) * 0.85f + soot * 0.6f) * 255f);
                return new Color32(255, 255, 255, alpha);
            });
        }

        private static Texture2D BuildGrain()
        {
            Texture2D texture = Build("texJujutsuFxGrain", 64, (u, v) =>
            {
                float n = Value(u * 6f, v * 6f, 7) * 0.6f + Value(u * 13f, v * 13f, 23) * 0.3f
                          + Value(u * 27f, v * 27f, 51) * 0.1f;
                byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(n) * 255f);
                return new Color32(value, value, value, value);
            });
            // Overrides the clamp set in Build, so Tile can repeat this bitmap.
            texture.wrapMode = TextureWrapMode.Repeat;
            return texture;
        }

        /// <summary>Value noise, for grain and for breaking up a bitmap.</summary>
        private static float Value(float x, float y, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = JujutsuEase.InOut(x - x0), fy = JujutsuEase.InOut(y - y0);
            float a = Hash(x0, y0, seed);
            float b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed);
            float d = Hash(x0 + 1, y0 + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Hash(int x, int y, int seed)
        {
            // Integer overflow wraps here because the code is not in a checked context, and that
            // wrap is part of the mixing.
            int h = x * 374761393 + y * 668265263 + seed * 1442695040;
            h = (h ^ (h >> 13)) * 1274126177;
            // Keeps the low 24 bits and divides by their maximum, so the result spans 0 to 1
            // inclusive.
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777215f;
        }
    }
}
