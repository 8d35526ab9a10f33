/*
 * Procedurally draws small white textures whose alpha traces each shape and caches one Sprite per
 * texture name. Each public method first returns its cached sprite, then otherwise calls Texture
 * with a per-pixel shading function and hands the result to Keep, which wraps and stores it. Most
 * shapes come from the distance helpers RoundedDistance and Segment. Alpha is mostly set as
 * clamp(halfWidth - distance + 0.5), which gives an edge about one pixel soft. All pixels are
 * white, so only alpha carries the shape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    /*
        Small textures drawn in code and cached, so they are usable before any
        asset bundle is open.
    */
    internal static class GuideSprites
    {
        /// <summary>
        /// Keyed by texture name; the cache checks compare with Unity's null operator, so a
        /// destroyed sprite counts as missing and is rebuilt and overwritten here.
        /// </summary>
        private static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

        private const int Scale = 2;

        // A grid line: one pixel wide, a soft edge each side, for 9-sliced rules.
        internal static Sprite Line()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideLine", out cached) && cached != null) return cached;

            Texture2D texture = Texture("JujutsuGuideLine", 4, 8, (x, y) =>
            {
                // Distance from the nearest horizontal edge, measured at pixel centres: rows 0 and
                // 7 get 0.5 and alpha 1/3, and rows 1 to 6 reach 1.5 or more and are opaque; every
                // column is identical.
                float distance = Mathf.Min(y + 0.5f, 8 - y - 0.5f);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(distance / 1.5f));
            });
            return Keep("JujutsuGuideLine", texture, Vector4.zero);
        }

        // The dropdown arrow: solid white, a soft edge, points down.
        internal static Sprite Triangle()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideTriangle", out cached) && cached != null) return cached;

            const int width = 32, height = 24;
            Texture2D texture = Texture("JujutsuGuideTriangle", width, height, (x, y) =>
            {
                // Maps column centres onto -1..1, so x = 0 gives about -0.97 and x = 31 about
                // 0.97.
                float centreX = (x + 0.5f) / width * 2f - 1f;
                float depth = (y + 0.5f) / height;
                // Positive only where |centreX| < 1 - depth, so the shape spans the full width at
                // row 0 and narrows to a point at the last row.
                float inside = (1f - depth) - Mathf.Abs(centreX);
                float edge = y + 0.5f;
                // inside is scaled by width * 0.5 (about pixels) and softened by 0.8, then centred
                // with + 0.5; for example, y = 12 and x = 16 give inside ≈ 0.448 and 0.448 * 12.8
                // + 0.5 ≈ 6.2, so alpha is 1; the second term halves row 0.
                float solid = Mathf.Min(Mathf.Clamp01(inside * width * 0.5f * 0.8f + 0.5f),
                                        Mathf.Clamp01(edge));
                return new Color(1f, 1f, 1f, solid);
            });
            return Keep("JujutsuGuideTriangle", texture, Vector4.zero);
        }

        // A filled rounded box, 9-sliced.
        internal static Sprite RoundBox()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideRoundBox", out cached) && cached != null) return cached;

            const int size = 24;
            const float radius = 6f;
            Texture2D texture = Texture("JujutsuGuideRoundBox", size, size, (x, y) =>
            {
                float distance = RoundedDistance(x, y, size, size, radius);
                // distance is signed, negative inside, so alpha is 1 from half a pixel inside the
                // outline and 0 from half a pixel outside it.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - distance));
            });
            // An 8 px border on all sides covers the 6 px corner radius plus its soft edge and
            // leaves an 8 px centre to stretch.
            float corner = 8f;
            return Keep("JujutsuGuideRoundBox", texture, new Vector4(corner, corner, corner, corner));
        }

        // The rim of that box: the filled box minus the same box shrunk by two pixels.
        internal static Sprite RoundRim()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideRoundRim", out cached) && cached != null) return cached;

            const int size = 24;
            const float radius = 6f;
            Texture2D texture = Texture("JujutsuGuideRoundRim", size, size, (x, y) =>
            {
                float distance = RoundedDistance(x, y, size, size, radius);
                float outside = Mathf.Clamp01(0.5f - distance);
                // The same box pushed 2 px inward; subtracting it leaves a band about 2 px wide
                // along the outline.
                float inside = Mathf.Clamp01(0.5f - (distance + 2f));
                return new Color(1f, 1f, 1f, Mathf.Clamp01(outside - inside));
            });
            float corner = 8f;
            return Keep("JujutsuGuideRoundRim", texture, new Vector4(corner, corner, corner, corner));
        }

        // A square frame about two pixels wide, 9-sliced.
        internal static Sprite Frame()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideFrame", out cached) && cached != null) return cached;

            const int size = 12;
            Texture2D texture = Texture("JujutsuGuideFrame", size, size, (x, y) =>
            {
                // Distance from the pixel centre to the nearest texture edge.
                float edge = Mathf.Min(Mathf.Min(x + 0.5f, size - x - 0.5f),
                                       Mathf.Min(y + 0.5f, size - y - 0.5f));
                // Alpha is 2.5 - edge: the outer rows (0.5 and 1.5) are opaque and the third row
                // (2.5) reaches 0, so the frame is two solid pixels with no partial ring.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(2f - edge + 0.5f));
            });
            const float corner = 4f;
            return Keep("JujutsuGuideFrame", texture, new Vector4(corner, corner, corner, corner));
        }

        internal static Sprite Tick()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideTick", out cached) && cached != null) return cached;
            const int size = 24;
            Texture2D texture = Texture("JujutsuGuideTick", size, size, (x, y) =>
            {
                float px = x + 0.5f, py = y + 0.5f;
                // Two strokes in pixel space with y up, joined at (9.8, 6.2); the union is the
                // smaller distance.
                float distance = Mathf.Min(Segment(px, py, 4.4f, 12.4f, 9.8f, 6.2f),
                                           Segment(px, py, 9.8f, 6.2f, 20f, 19.2f));
                // A stroke half-width of 1.9 makes the lines about 3.8 px thick, with rounded ends
                // from Segment.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(1.9f - distance + 0.5f));
            });
            return Keep("JujutsuGuideTick", texture, Vector4.zero);
        }

        internal static Sprite Cross()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideCross", out cached) && cached != null) return cached;
            const int size = 24;
            Texture2D texture = Texture("JujutsuGuideCross", size, size, (x, y) =>
            {
                float px = x + 0.5f, py = y + 0.5f;
                // The two diagonals are inset 3.6 px from each corner so that their 1.8 px
                // half-width plus the soft edge stays inside the 24 px texture.
                float first = Segment(px, py, 3.6f, 3.6f, 20.4f, 20.4f);
                float second = Segment(px, py, 3.6f, 20.4f, 20.4f, 3.6f);
                float distance = Mathf.Min(first, second);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(1.8f - distance + 0.5f));
            });
            return Keep("JujutsuGuideCross", texture, Vector4.zero);
        }

        // A stroke of dashes: repeats across a horizontal or vertical crop.
        internal static Sprite Dash(bool upright)
        {
            string name = upright ? "JujutsuGuideDashV" : "JujutsuGuideDashH";
            Sprite cached;
            if (made.TryGetValue(name, out cached) && cached != null) return cached;
            // One period is 10 px along the stroke and 4 px across it.
            int width = upright ? 4 : 10, height = upright ? 10 : 4;
            Texture2D texture = Texture(name, width, height, (x, y) =>
            {
                float along = (upright ? y : x) + 0.5f;
                // Pixels 0 to 5 along the stroke are opaque and pixel 6 (along 6.5) reaches 0, so
                // each period is 6 px of dash and 4 px of gap.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(6f - along + 0.5f));
            });
            Sprite sprite = Keep(name, texture, Vector4.zero);
            // Texture sets Clamp, so the wrap mode is switched here for tiling to repeat the dash.
            texture.wrapMode = TextureWrapMode.Repeat;
            return sprite;
        }

        // A mouse: a radius-11 capsule outline with its centre line and wheel.
        internal static Sprite Mouse()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideMouse", out cached) && cached != null) return cached;

            const int width = 24, height = 36;
            Texture2D texture = Texture("JujutsuGuideMouse", width, height, (x, y) =>
            {
                float px = x + 0.5f, py = y + 0.5f;
                // A radius of 11 on a 24 px width leaves only 1 px straight on each side, so the
                // outline reads as a capsule.
                float distance = RoundedDistance(x, y, width, height, 11f);
                // Filled capsule minus the capsule pushed in by 2.6 px gives an outline band about
                // 2.6 px wide.
                float outline = Mathf.Clamp01(0.5f - distance)
                                - Mathf.Clamp01(0.5f - (distance + 2.6f));
                // A thin line (half-width 0.9) down the centre from the top row to y ≈ 22.3.
                float tick = Segment(px, py, 12f, 35f, 12f, 22.32f);
                float lines = Mathf.Clamp01(0.9f - tick + 0.5f);
                // A thick vertical stroke (half-width 2.6) from y = 18 to 25.2, which draws the
                // wheel as a rounded pill.
                float wheel = Segment(px, py, 12f, 25.199999f, 12f, 18f);
                float dot = Mathf.Clamp01(2.6f - wheel + 0.5f);
                // The outline, line and wheel are merged by taking the largest alpha.
                return new Color(1f, 1f, 1f, Mathf.Max(outline,
                                          Mathf.Max(lines, dot)));
            });
            return Keep("JujutsuGuideMouse", texture, Vector4.zero);
        }

        // The aiming circle: 10 px radius, four ticks that stand off it, and a centre dot.
        internal static Sprite Crosshair()
        {
            Sprite cached;
            if (made.TryGetValue("JujutsuGuideCrosshair", out cached) && cached != null) return cached;

            const int size = 36;
            const float centre = size / 2f;
            Texture2D texture = Texture("JujutsuGuideCrosshair", size, size, (x, y) =>
            {
                // Coordinates relative to the texture centre, so the ring, ticks and dot can be
                // measured from the origin.
                float dx = x + 0.5f - centre, dy = y + 0.5f - centre;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // The ring is the band where the distance from the centre is near 10; with
                // half-width 1.3 it covers radii from about 8.7 to 11.3.
                float ring = Mathf.Abs(distance - 10f);
                float value = Mathf.Clamp01(1.3f - ring + 0.5f);
                float inner = 13f, outer = 17.2f;
                // Four ticks run along the axes from radius 13 to 17.2, outside the ring.
                float ticks = Mathf.Min(
                    Mathf.Min(Segment(dx, dy, 0f, inner, 0f, outer),
                              Segment(dx, dy, 0f, -inner, 0f, -outer)),
                    Mathf.Min(Segment(dx, dy, inner, 0f, outer, 0f),
                              Segment(dx, dy, -inner, 0f, -outer, 0f)));
                value = Mathf.Max(value, Mathf.Clamp01(1.3f - ticks + 0.5f));
                // The centre dot uses the raw distance from the centre, with a radius of 2.2 plus
                // the soft edge.
                value = Mathf.Max(value, Mathf.Clamp01(2.2f - distance + 0.5f));
                return new Color(1f, 1f, 1f, value);
            });
            return Keep("JujutsuGuideCrosshair", texture, Vector4.zero);
        }

        /// <summary>
        /// Signed distance from a pixel centre to a rounded rectangle that fills the texture:
        /// negative inside and positive outside. For example, with size 24 and radius 6, pixel
        /// (0,0) gives beyond 5.5 on both axes and sqrt(60.5) - 6 ≈ 1.78, which is outside, while
        /// pixel (12,12) gives -5.5 - 6 = -11.5, which is deep inside.
        /// </summary>
        private static float RoundedDistance(int x, int y, int width, int height, float radius)
        {
            float relativeX = x + 0.5f - width * 0.5f;
            float relativeY = y + 0.5f - height * 0.5f;
            float beyondX = Mathf.Abs(relativeX) - (width * 0.5f - radius);
            float beyondY = Mathf.Abs(relativeY) - (height * 0.5f - radius);
            float outside = Mathf.Max(beyondX, 0f);
            float below = Mathf.Max(beyondY, 0f);
            // The first term is the distance beyond the straight edges (the corner arcs); the
            // second term is the inside distance, which is nonzero only when the point is within
            // both bands.
            return Mathf.Sqrt(outside * outside + below * below)
                 + Mathf.Min(Mathf.Max(beyondX, beyondY), 0f) - radius;
        }

        /// <summary>
        /// Distance from point p to segment a-b, with the projection clamped to 0..1 so the ends
        /// are round caps; a zero-length segment measures to a.
        /// </summary>
        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float deltaX = bx - ax;
            float deltaY = by - ay;
            float lengthSquared = deltaX * deltaX + deltaY * deltaY;
            float along = lengthSquared > 0f
                ? Mathf.Clamp01(((px - ax) * deltaX + (py - ay) * deltaY) / lengthSquared) : 0f;
            float nearestX = ax + along * deltaX - px, nearestY = ay + along * deltaY - py;
            return Mathf.Sqrt(nearestX * nearestX + nearestY * nearestY);
        }

        /// <summary>
        /// Builds an RGBA32 texture with no mipmaps; HideAndDontSave keeps it out of the hierarchy
        /// and out of scene unloads.
        /// </summary>
        internal static Texture2D Texture(string name, int width, int height, Func<int, int, Color> shade)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) pixels[y * width + x] = shade(x, y);
            texture.SetPixels32(pixels);
            // The second argument releases the CPU copy, so the pixels can no longer be read or
            // written afterwards; wrap and filter settings can still change.
            texture.Apply(false, true);
            return texture;
        }

        private static Sprite Keep(string name, Texture2D texture, Vector4 border)
        {
            // The pivot is centred, the rate is 200 pixels per unit, and the FullRect mesh is a
            // plain quad; the border order is left, bottom, right, top.
            Sprite sprite = Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 200f, 0u, SpriteMeshType.FullRect, border);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            // Assigning by index replaces a destroyed sprite stored under the same name.
            made[name] = sprite;
            return sprite;
        }
    }
}
