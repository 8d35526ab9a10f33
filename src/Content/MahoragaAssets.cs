using System.Collections;
using UnityEngine;

namespace GojoSatoruMod.Content
{
    /// <summary>
    /// The Mahoraga's icons, portrait and sounds, loaded once with the mod.
    /// The wheel icon is drawn in code when no icon file is found.
    /// </summary>
    internal static class MahoragaAssets
    {
        /// <summary>The "mahoraga-adapt" icon, also used by every Mahoraga buff.</summary>
        internal static Sprite AdaptIcon { get; private set; }

        /// <summary>The "mahoraga-ring" icon; falls back to the adapt icon.</summary>
        internal static Sprite RingIcon { get; private set; }

        /// <summary>The portrait (ui/mahoraga-portrait.png).</summary>
        internal static Texture2D Portrait { get; private set; }

        internal static GojoAssets.DecodedAttackSound AdaptSound { get; private set; }
        internal static GojoAssets.DecodedAttackSound Adapt2Sound { get; private set; }
        internal static GojoAssets.DecodedAttackSound SummonSound { get; private set; }

        internal static void Initialize()
        {
            AdaptIcon = GojoAssets.LoadIcon("mahoraga-adapt", CreateWheelIcon);
            // This must run after AdaptIcon is set, because its fallback returns that icon.
            RingIcon = GojoAssets.LoadIcon("mahoraga-ring", () => AdaptIcon);
            Portrait = GojoAssets.LoadPersistentTexture("ui/mahoraga-portrait.png", "texMahoragaPortrait");
            // Only a portrait that actually loaded is prepared.
            if (Portrait) GojoAssets.PreparePersistentTexture(Portrait);
        }

        internal static IEnumerator LoadSounds()
        {
            AdaptSound = GojoAssets.LoadSound("mahoraga-adapt1.mp3", 0.55f, "Mahoraga");
            yield return null;
            Adapt2Sound = GojoAssets.LoadSound("mahoraga-adapt2.mp3", 0.55f, "Mahoraga");
            yield return null;
            SummonSound = GojoAssets.LoadSound("mahoraga-summon.mp3", 0.7f, "Mahoraga");
        }

        /// <summary>A wheel in one tone: a rim, a hub and eight spokes.</summary>
        private static Sprite CreateWheelIcon()
        {
            return DrawWheelIcon(Brass, false, "texMahoragaWheel");
        }

        /// <summary>The wheel in any tone; a struck wheel carries a red
        /// diagonal cut.</summary>
        internal static Sprite DrawWheelIcon(Color tone, bool struck, string textureName)
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = textureName;
            tex.wrapMode = TextureWrapMode.Clamp;
            var centre = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // d is scaled so that radius 1 reaches the middle of each edge, which puts the
                    // corners near 1.41.
                    var d = (new Vector2(x, y) - centre) / (size * 0.5f);
                    float radius = d.magnitude;
                    float angle = Mathf.Atan2(d.y, d.x);

                    // Rim ink peaks at radius 0.78 and falls to zero 1/14 (about 0.07) to either
                    // side.
                    float rim = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.78f) * 14f);
                    float hub = Mathf.Clamp01((0.20f - radius) * 14f);
                    // |sin 4θ| peaks at eight angles, 45° apart and 22.5° off the axes. The power
                    // 24 narrows these into thin spokes, which begin past the hub near 0.16 and
                    // fade out before the rim by 0.80.
                    float spokes = Mathf.Pow(Mathf.Abs(Mathf.Sin(angle * 4f)), 24f)
                        * Mathf.Clamp01((0.80f - radius) * 6f) * Mathf.Clamp01((radius - 0.16f) * 12f);
                    float ink = Mathf.Max(rim, Mathf.Max(hub, spokes));
                    // Pixels are fully opaque up to radius about 0.91 and transparent from 1.08,
                    // so the corners are cut away.
                    float alpha = Mathf.Clamp01((1.08f - radius) * 6f);

                    var c = Color.Lerp(Color.black, tone, ink);
                    c *= Mathf.Lerp(0.45f, 1f, alpha);
                    if (struck)
                    {
                        // A cut from upper left to lower right, over everything.
                        float stroke = Mathf.Clamp01(1f - Mathf.Abs(d.y + d.x) * 6f) * Mathf.Clamp01((0.95f - radius) * 8f);
                        c = Color.Lerp(c, new Color(0.62f, 0.16f, 0.16f, 1f) * Mathf.Lerp(0.45f, 1f, alpha), stroke);
                    }
                    c.a = alpha;
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            // makeNoLongerReadable frees the CPU copy of the texture, so its pixels cannot be read
            // back afterwards.
            tex.Apply(false, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            GojoAssets.PreparePersistentSprite(sprite);
            return sprite;
        }

        /// <summary>The gilt tone ability icons and the adaptation buffs share.</summary>
        internal static readonly Color Brass = new Color(0.93f, 0.78f, 0.42f);
    }
}
