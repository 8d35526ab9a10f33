using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /*
        The HUD's small sprites, drawn in code and cached by name like the guide's: the leaning plate,
        well and blades of the cursed energy bar, its rim, flow hatch, reserve column and domain notch,
        a soft glow, and the domain clock's ring.
    */
    internal static class JujutsuHudSprites
    {
        internal enum Shading
        {
            Flat,
            Well,
            Lit,
        }

        // The bar's lean: pixels across per pixel of height.
        private const float Skew = 0.36f;

        private static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        // A parallelogram `width` across, leaning right as it rises; Well is shadowed under its top edge,
        // Lit is brightest along it.
        internal static Sprite Slant(string name, int width, int height, Shading shading)
        {
            return Drawn(name, width + Lean(height), height, (x, y) =>
            {
                float up = (y + 0.5f) / height;
                float light = shading == Shading.Well ? Mathf.Lerp(1f, 0.55f, up)
                            : shading == Shading.Lit ? Mathf.Lerp(0.8f, 1f, up)
                            : 1f;
                return new Color(light, light, light, Inside(x, y, width, height, 0f));
            });
        }

        // The outline of the same parallelogram, one pixel wide.
        internal static Sprite SlantRim(string name, int width, int height)
        {
            return Drawn(name, width + Lean(height), height, (x, y) =>
                new Color(1f, 1f, 1f, Mathf.Clamp01(Inside(x, y, width, height, 0f) - Inside(x, y, width, height, 1f))));
        }

        // An upright column, brightest at its top, for a band stretched to any width.
        internal static Sprite Column(string name, int height)
        {
            return Drawn(name, 4, height, (x, y) =>
                new Color(1f, 1f, 1f, Mathf.Lerp(0.7f, 1f, (y + 0.5f) / height)));
        }

        // One period of leaning stripes `stripe` pixels wide, to be tiled along the track.
        internal static Sprite Hatch(int period, float stripe, int height)
        {
            string name = "JujutsuHudHatch" + period + "x" + height + "s" + stripe;
            Sprite sprite = Drawn(name, period, height, (x, y) =>
            {
                float along = Mathf.Repeat(x + 0.5f - (y + 0.5f) * Skew, period);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Min(along, stripe - along) + 0.5f));
            });
            sprite.texture.wrapMode = TextureWrapMode.Repeat;
            return sprite;
        }

        // The domain's mark on the bar: a small triangle pointing down.
        internal static Sprite Notch()
        {
            const int width = 12, height = 7;
            return Drawn("JujutsuHudNotch", width, height, (x, y) =>
            {
                float across = Mathf.Abs((x + 0.5f) / width * 2f - 1f);
                float inside = (y + 0.5f) / height - across;
                return new Color(1f, 1f, 1f, Mathf.Clamp01(inside * height + 0.5f));
            });
        }

        // A soft round glow, falling off to nothing at its edge.
        internal static Sprite Glow()
        {
            const int size = 32;
            return Drawn("JujutsuHudGlow", size, size, (x, y) =>
            {
                float fall = 1f - Mathf.Clamp01(Distance(x, y, size) / (size * 0.5f));
                return new Color(1f, 1f, 1f, fall * fall);
            });
        }

        // A ring `thickness` pixels wide touching the edges of a `size` square.
        internal static Sprite Ring(string name, int size, int thickness)
        {
            return Drawn(name, size, size, (x, y) =>
            {
                float fromEdge = size * 0.5f - Distance(x, y, size);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Min(fromEdge, thickness - fromEdge) + 0.5f));
            });
        }

        private static int Lean(int height)
        {
            return Mathf.CeilToInt(height * Skew);
        }

        // Coverage of a pixel by the parallelogram shrunk by `inset` pixels on every side.
        private static float Inside(int x, int y, int width, int height, float inset)
        {
            float px = x + 0.5f, py = y + 0.5f;
            float left = py * Skew + inset;
            float across = Mathf.Min(px - left, left + width - 2f * inset - px);
            float upright = Mathf.Min(py - inset, height - inset - py);
            return Mathf.Clamp01(Mathf.Min(across, upright) + 0.5f);
        }

        private static float Distance(int x, int y, int size)
        {
            float dx = x + 0.5f - size * 0.5f, dy = y + 0.5f - size * 0.5f;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static Sprite Drawn(string name, int width, int height, Func<int, int, Color> shade)
        {
            Sprite cached;
            if (made.TryGetValue(name, out cached) && cached != null) return cached;

            Texture2D texture = Guide.GuideSprites.Texture(name, width, height, shade);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f,
                0u, SpriteMeshType.FullRect, Vector4.zero);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            made[name] = sprite;
            return sprite;
        }
    }
}
