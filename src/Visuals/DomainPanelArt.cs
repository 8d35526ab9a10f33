/*
 * Builds the domain's screen art in code: radial speed lines, vertical streaks, a corner vignette
 * and three speech balloons, and picks a TextMeshPro face that can show a given text. Each
 * accessor keeps its sprite in a static field and calls the matching Make method only when that
 * field is empty, so each texture is built at most once while it exists. The Make methods fill a
 * Color32 array, upload it with SetPixels32 and Apply, and hand the texture to Wrap to get a
 * sprite. Fixed seeds make each variant's pattern the same on every build within a runtime. The
 * punctuation string picks the balloon, its text room and the shout text. DomainPanelQuad draws
 * one textured quad whose corners can be offset.
 */
using RoR2;
using RoR2.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Visuals
{
    // The domain's dressing, generated in code rather than shipped as assets.
    // Each texture is created the first time it is asked for.
    internal static class DomainPanelArt
    {
        private const int SpeedSize = 512;
        private const int SpeedRays = 72;
        /// <summary>
        /// 72 rays spaced 5 degrees apart cover the full 360 degrees once.
        /// </summary>
        private const float SpeedStepDegrees = 5f;
        private const float SpeedJitterDegrees = 1.5f;
        private const float SpeedHalfWidthMin = 0.6f;
        private const float SpeedHalfWidthMax = 1.4f;
        private const float SpeedInnerMin = 0.58f;
        private const float SpeedInnerMax = 0.8f;
        /// <summary>
        /// Extra angle beyond a ray's half width over which its edge fades; with the 0.7 degree
        /// ramp used in MakeSpeedLines, alpha is full out to half width minus 0.35 and reaches zero
        /// at half width plus 0.35.
        /// </summary>
        private const float SpeedEdgeDegrees = 0.35f;
        private const int StreakWidth = 256;
        private const int StreakHeight = 1024;
        private const int StreakCount = 140;
        private const float StreakLengthMin = 0.15f;
        private const float StreakLengthMax = 0.9f;
        private const float StreakTexelsMin = 1f;
        private const float StreakTexelsMax = 3f;
        private const float StreakStrengthMin = 0.4f;
        /// <summary>
        /// Fraction of a stroke's length over which each end fades in.
        /// </summary>
        private const float StreakTaper = 0.25f;
        private const int VignetteSize = 128;
        /// <summary>
        /// Vignette starts and ends as fractions of the corner distance; because the corner is 1,
        /// the 1.05 end is never reached and full peak alpha never appears.
        /// </summary>
        private const float VignetteFrom = 0.55f;
        private const float VignetteTo = 1.05f;
        private const float VignettePeak = 0.8f;
        private const int BalloonWidth = 320;
        private const int BalloonHeight = 640;
        private const int BalloonInset = 12;
        private const int BalloonOutline = 10;
        /// <summary>
        /// Balloons are rasterised at twice the texture size in each direction, and every texel
        /// averages a 2 by 2 block.
        /// </summary>
        private const int Supersample = 2;
        /// <summary>
        /// The streak face area is an ellipse centred 38 percent down from the top, with radii as
        /// fractions of width and height.
        /// </summary>
        private const float StreakFaceFromTop = 0.38f;
        private const float StreakFaceRadiusX = 0.3f;
        private const float StreakFaceRadiusY = 0.22f;
        private const float StreakFaceClearInner = 0.6f;
        private const float StreakFaceClearOuter = 1.3f;
        private const float StreakFaceKeep = 0.3f;

        internal const string EnglishShout = "DOMAIN\nEXPANSION";

        /// <summary>
        /// Point the rays and vignette are measured from, in texture fractions where v counts up
        /// from the bottom row, so 0.635 sits above the middle.
        /// </summary>
        private static readonly Vector2 Focus = new Vector2(0.5f, 0.635f);
        private static readonly Color32 BalloonFill = new Color32(255, 255, 255, 255);
        private static readonly Color32 BalloonLine = new Color32(17, 17, 17, 255);

        /// <summary>
        /// Two slots per kind, picked by the low bit of the variant.
        /// </summary>
        private static readonly Sprite[] speedLines = new Sprite[2];
        private static readonly Sprite[] streaks = new Sprite[2];
        private static Sprite vignette;
        private static Sprite calm;
        private static Sprite shout;
        private static Sprite scream;
        private static TMP_FontAsset bombard;
        /// <summary>
        /// Set once the font search has run, so a missing face is not searched for on every call.
        /// </summary>
        private static bool bombardSearched;

        // Part of the name of the preferred lettering face.
        private const string BombardierName = "bomb";

        internal static Sprite SpeedLines(int variant)
        {
            // The low bit maps even variants to 0 and odd ones to 1, negatives included, since -1
            // & 1 is 1.
            int which = variant & 1;
            if (!speedLines[which])
            {
                speedLines[which] = MakeSpeedLines(which == 0 ? 101 : 202);
            }
            return speedLines[which];
        }

        internal static Sprite Streaks(int variant)
        {
            int which = variant & 1;
            if (!streaks[which])
            {
                streaks[which] = MakeStreaks(which == 0 ? 303 : 404);
            }
            return streaks[which];
        }

        internal static Sprite Vignette()
        {
            if (!vignette)
            {
                vignette = MakeVignette();
            }
            return vignette;
        }

        /// <summary>
        /// Only the exact strings "!!!" and "!" pick the louder balloons; null, empty or any other
        /// string gets the calm one.
        /// </summary>
        internal static Sprite Balloon(string punctuation)
        {
            if (punctuation == "!!!")
            {
                if (!scream)
                {
                    // The number passed is both the random seed and the shape selector in
                    // MakeBalloon: 13 gives the scream outline, 7 the shout, 0 the plain ellipse.
                    scream = MakeBalloon("Scream", 13);
                }
                return scream;
            }
            if (punctuation == "!")
            {
                if (!shout)
                {
                    shout = MakeBalloon("Shout", 7);
                }
                return shout;
            }
            if (!calm)
            {
                calm = MakeBalloon("Calm", 0);
            }
            return calm;
        }

        // The room the balloon leaves for text, as fractions of the panel.
        internal static Vector2 TextBox(string punctuation)
        {
            // Returned as width then height, each a fraction of the panel.
            if (punctuation == "!!!")
            {
                return new Vector2(0.84f, 0.36f);
            }
            if (punctuation == "!")
            {
                return new Vector2(0.72f, 0.28f);
            }
            return new Vector2(0.8f, 0.3f);
        }

        // The declaration carries its own lines; the call only selects how loudly it lands.
        internal static string ShoutText(string punctuation)
        {
            return Punctuate(EnglishShout, punctuation);
        }

        private static string Punctuate(string text, string punctuation)
        {
            // Null or empty punctuation leaves the text as it is.
            if (string.IsNullOrEmpty(punctuation))
            {
                return text;
            }
            if (punctuation == "!!!")
            {
                // Three marks go on a line of their own; anything else is appended directly, so
                // "!" gives DOMAIN, a line break, then EXPANSION!.
                return text + "\n" + punctuation;
            }
            return text + punctuation;
        }

        // The Bombardier face when it holds every letter, otherwise the game's default language face,
        // otherwise the HUD's face. If none covers the text, the first face found is returned anyway.
        internal static TMP_FontAsset Lettering(string text, out bool glyphs)
        {
            // Line breaks are removed so they are not counted as characters a face must contain.
            string letters = string.IsNullOrEmpty(text) ? string.Empty : text.Replace("\n", string.Empty);
            TMP_FontAsset bombardier = Bombard();
            if (bombardier && Has(bombardier, letters))
            {
                glyphs = true;
                return bombardier;
            }
            TMP_FontAsset body = HGTextMeshProUGUI.defaultLanguageFont;
            if (body && Has(body, letters))
            {
                glyphs = true;
                return body;
            }
            TMP_FontAsset jujutsu = GojoSatoruMod.Components.JujutsuHudAnchor.Font();
            if (jujutsu && Has(jujutsu, letters))
            {
                glyphs = true;
                return jujutsu;
            }
            glyphs = false;
            // When no face covers the text, the default language face is skipped here, and the
            // result is null if neither the Bombardier face nor the HUD face exists.
            return bombardier ? bombardier : jujutsu;
        }

        internal static string FaceName(TMP_FontAsset face)
        {
            return face ? face.name : "none";
        }

        // Allows the Bombardier face to be searched for again, but only when it was not found.
        internal static void ForgetMissingFace()
        {
            // A face already found is kept, so only a failed search is ever repeated.
            if (!bombard)
            {
                bombardSearched = false;
            }
        }

        private static bool Has(TMP_FontAsset face, string letters)
        {
            // Empty text counts as covered by any face.
            if (letters.Length == 0)
            {
                return true;
            }
            // A face that is not fully set up may throw here.
            try
            {
                // Fallback faces are searched too, and no characters are added to the face during
                // the check.
                return face.HasCharacters(letters, out _, true, false);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static TMP_FontAsset Bombard()
        {
            if (bombard || bombardSearched)
            {
                return bombard;
            }
            bombardSearched = true;
            // This also returns loaded font assets that are not in a scene; the first whose name
            // contains the marker, in any letter case, is taken.
            TMP_FontAsset[] faces = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < faces.Length; i++)
            {
                if (faces[i] && faces[i].name.IndexOf(BombardierName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bombard = faces[i];
                    break;
                }
            }
            return bombard;
        }

        private static Texture2D NewTexture(string name, int width, int height)
        {
            // Clamp stops filtering from pulling colour in from the opposite edge; no mipmaps are
            // made, and HideAndDontSave keeps the texture out of the hierarchy, out of saved
            // scenes and out of unused-asset unloading.
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        private static Sprite Wrap(Texture2D texture)
        {
            // The sprite covers the whole texture, pivots at its centre at 100 pixels per unit,
            // and uses a full rectangle mesh rather than one trimmed to the opaque area.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // Angle and radius of a point as seen from the focus, each half scaled so the edge is at one.
        private static float EdgeRadius(float u, float v, out float angleDegrees)
        {
            // Each side of the focus is divided by its own distance to the edge, so both edges
            // read as 1: with the focus at 0.635, v of 1 gives 0.365 / 0.365 = 1 and v of 0 gives
            // -0.635 / 0.635 = -1, and a corner gives a radius of the square root of 2.
            float dx = (u - Focus.x) / (u >= Focus.x ? 1f - Focus.x : Focus.x);
            float dy = (v - Focus.y) / (v >= Focus.y ? 1f - Focus.y : Focus.y);
            angleDegrees = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
            if (angleDegrees < 0f)
            {
                angleDegrees += 360f;
            }
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // White radial rays around the focus, with softened edges, fading in from each ray's inner radius.
        private static Sprite MakeSpeedLines(int seed)
        {
            System.Random random = new System.Random(seed);
            float[] peak = new float[SpeedRays];
            float[] halfWidth = new float[SpeedRays];
            float[] inner = new float[SpeedRays];
            for (int i = 0; i < SpeedRays; i++)
            {
                // Ray i points near i times 5 degrees, moved by up to 1.5 degrees either way.
                peak[i] = i * SpeedStepDegrees + Range(random, -SpeedJitterDegrees, SpeedJitterDegrees);
                halfWidth[i] = Range(random, SpeedHalfWidthMin, SpeedHalfWidthMax);
                inner[i] = Range(random, SpeedInnerMin, SpeedInnerMax);
            }
            Texture2D texture = NewTexture("JujutsuDomainSpeedLines" + seed, SpeedSize, SpeedSize);
            Color32[] pixels = new Color32[SpeedSize * SpeedSize];
            for (int row = 0; row < SpeedSize; row++)
            {
                float v = (row + 0.5f) / SpeedSize;
                for (int column = 0; column < SpeedSize; column++)
                {
                    float angle;
                    float radius = EdgeRadius((column + 0.5f) / SpeedSize, v, out angle);
                    float alpha = 0f;
                    // Jitter can shift a ray towards a neighbour's slot, so the nearest nominal
                    // ray and both neighbours are tested.
                    int near = Mathf.RoundToInt(angle / SpeedStepDegrees);
                    for (int offset = -1; offset <= 1; offset++)
                    {
                        // Index 72 from an angle near 360 wraps to ray 0, and the second modulo
                        // turns the -1 from ray 0's left neighbour into 71.
                        int ray = (near + offset) % SpeedRays;
                        ray = (ray + SpeedRays) % SpeedRays;
                        // A ray is invisible inside its own inner radius, which gives the clear
                        // zone around the focus.
                        if (radius <= inner[ray])
                        {
                            continue;
                        }
                        // DeltaAngle measures across the 0 and 360 degree seam, so a peak at 359
                        // and a pixel at 1 are 2 degrees apart.
                        float split = Mathf.Abs(Mathf.DeltaAngle(angle, peak[ray]));
                        if (split >= halfWidth[ray] + SpeedEdgeDegrees)
                        {
                            continue;
                        }
                        float across = Mathf.Clamp01((halfWidth[ray] + SpeedEdgeDegrees - split) / 0.7f);
                        // Brightness rises from zero at the inner radius to full at the edge: with
                        // inner 0.7, a radius of 0.85 gives 0.5, and corners beyond 1 stay at
                        // full; the Max keeps the divisor positive.
                        float along = Mathf.Clamp01((radius - inner[ray]) / Mathf.Max(0.01f, 1f - inner[ray]));
                        // Where rays overlap the brighter one wins rather than their sum.
                        alpha = Mathf.Max(alpha, across * along);
                    }
                    pixels[row * SpeedSize + column] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return Wrap(texture);
        }

        // Thin vertical white strokes with tapered ends. Around the face area the strokes are
        // dimmed, but never below a fixed fraction of their strength.
        private static Sprite MakeStreaks(int seed)
        {
            System.Random random = new System.Random(seed);
            Texture2D texture = NewTexture("JujutsuDomainStreaks" + seed, StreakWidth, StreakHeight);
            float[] alpha = new float[StreakWidth * StreakHeight];
            for (int i = 0; i < StreakCount; i++)
            {
                float x = Range(random, 0f, StreakWidth);
                // Span is half the stroke width, between 0.5 and 1.5 texels.
                float span = Range(random, StreakTexelsMin, StreakTexelsMax) * 0.5f;
                float length = Range(random, StreakLengthMin, StreakLengthMax) * StreakHeight;
                // The start is chosen so the stroke always fits inside the texture height.
                float bottom = Range(random, 0f, StreakHeight - length);
                float strength = Range(random, StreakStrengthMin, 1f);
                // Bounds are widened by one texel for partly covered columns and rows, then
                // clamped to the texture.
                int left = Mathf.Max(0, Mathf.FloorToInt(x - span - 1f));
                int right = Mathf.Min(StreakWidth - 1, Mathf.CeilToInt(x + span + 1f));
                int low = Mathf.Max(0, Mathf.FloorToInt(bottom));
                int high = Mathf.Min(StreakHeight - 1, Mathf.CeilToInt(bottom + length));
                for (int y = low; y <= high; y++)
                {
                    // Place runs from 0 at the stroke's bottom to 1 at its top; texels outside
                    // that are skipped.
                    float place = (y + 0.5f - bottom) / length;
                    if (place <= 0f || place >= 1f)
                    {
                        continue;
                    }
                    // Taper is 1 through the middle and falls to 0 within the last quarter at each
                    // end; the next line smooths it with the smoothstep curve.
                    float taper = Mathf.Clamp01(Mathf.Min(place, 1f - place) / StreakTaper);
                    float fade = taper * taper * (3f - 2f * taper);
                    for (int column = left; column <= right; column++)
                    {
                        // Coverage is full where the texel centre lies within span minus 0.5 of
                        // the stroke centre and zero beyond span plus 0.5: with span 1, a texel
                        // 0.3 away gets 1 and one 1.3 away gets 0.2.
                        float across = Mathf.Clamp01(span + 0.5f - Mathf.Abs((column + 0.5f) - x));
                        float value = across * fade * strength;
                        int index = y * StreakWidth + column;
                        // Keeping the maximum stops crossing strokes from adding up past their own
                        // strength.
                        if (value > alpha[index])
                        {
                            alpha[index] = value;
                        }
                    }
                }
            }
            Color32[] pixels = new Color32[StreakWidth * StreakHeight];
            for (int i = 0; i < pixels.Length; i++)
            {
                int column = i % StreakWidth;
                int row = i / StreakWidth;
                float dx = ((column + 0.5f) / StreakWidth - 0.5f) / StreakFaceRadiusX;
                // Rows count from the bottom, so 38 percent from the top is 0.62 from the bottom.
                float dy = ((row + 0.5f) / StreakHeight - (1f - StreakFaceFromTop)) / StreakFaceRadiusY;
                // Cover is 0 inside 0.6 of the face ellipse, 1 beyond 1.3, and linear between.
                float cover = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - StreakFaceClearInner) / (StreakFaceClearOuter - StreakFaceClearInner));
                // Keep is smoothstepped from 0.3 up to 1: at a normalised distance of 0.95 cover
                // is 0.5, smoothstep is 0.5, and keep is 0.3 + 0.7 * 0.5 = 0.65.
                float keep = StreakFaceKeep + (1f - StreakFaceKeep) * cover * cover * (3f - 2f * cover);
                pixels[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha[i] * keep * 255f));
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return Wrap(texture);
        }

        private static Sprite MakeVignette()
        {
            Texture2D texture = NewTexture("JujutsuDomainVignette", VignetteSize, VignetteSize);
            Color32[] pixels = new Color32[VignetteSize * VignetteSize];
            for (int row = 0; row < VignetteSize; row++)
            {
                float v = (row + 0.5f) / VignetteSize;
                for (int column = 0; column < VignetteSize; column++)
                {
                    float angle;
                    float radius = EdgeRadius((column + 0.5f) / VignetteSize, v, out angle);
                    // Dividing by the square root of 2 puts the corners at 1. A side's midpoint,
                    // at 0.707, gives (0.707 - 0.55) / 0.5 = 0.314, smoothstep 0.234, alpha about
                    // 0.19; a corner gives 0.9, smoothstep 0.972, alpha about 0.78.
                    float fraction = Mathf.Clamp01((radius / Mathf.Sqrt(2f) - VignetteFrom) / (VignetteTo - VignetteFrom));
                    float alpha = fraction * fraction * (3f - 2f * fraction) * VignettePeak;
                    pixels[row * VignetteSize + column] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return Wrap(texture);
        }

        // A white balloon with a dark outline, drawn at twice the texture's size and averaged down.
        // The outline comes from a chamfer distance map over the covered area.
        private static Sprite MakeBalloon(string name, int seed)
        {
            // The working grid is 640 by 1280; the ellipse radii leave 24 working pixels, 12
            // texels, between the plain ellipse and each side.
            const int width = BalloonWidth * Supersample;
            const int height = BalloonHeight * Supersample;
            const float radiusX = 296f;
            const float radiusY = 616f;
            const float centreX = width * 0.5f;
            const float centreY = height * 0.5f;
            int count;
            // The seed chooses the spike count: 44 for the scream, 18 for the shout, none for the
            // calm balloon.
            if (seed == 13)
            {
                count = 44;
            }
            else if (seed == 7)
            {
                count = 18;
            }
            else
            {
                count = 0;
            }
            // At least one slot, so the arrays exist even for the calm balloon, which never reads
            // them.
            float[] peak = new float[Math.Max(1, count)];
            float[] amplitude = new float[Math.Max(1, count)];
            if (count > 0)
            {
                System.Random random = new System.Random(seed);
                // Each cell's spike tip sits off centre by up to the spread, so spikes lean
                // different ways.
                float spread = seed == 7 ? 0.25f : 0.35f;
                for (int i = 0; i < count; i++)
                {
                    peak[i] = 0.5f + Range(random, -spread, spread);
                    // Shout spikes vary in height; scream spikes share one height.
                    amplitude[i] = seed == 7 ? Range(random, 0.85f, 1.15f) : 1f;
                }
            }
            // Inside pixels start at this large value, meaning not yet measured; outside pixels
            // are 0.
            const int far = 1048576;
            int[] distance = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                float dy = (row + 0.5f - centreY) / radiusY;
                for (int column = 0; column < width; column++)
                {
                    float dx = (column + 0.5f - centreX) / radiusX;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx);
                    if (angle < 0f)
                    {
                        angle += Mathf.PI * 2f;
                    }
                    bool covered = radius <= Outline(angle, seed, count, peak, amplitude);
                    distance[row * width + column] = covered ? far : 0;
                }
            }
            // Forward pass of a 3-4 chamfer transform: straight steps cost 3 and diagonal steps 4,
            // taking the minimum from neighbours above and to the left. Neighbours off the image
            // count as 0, so the image border acts as outside.
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    int index = row * width + column;
                    int value = distance[index];
                    if (value == 0)
                    {
                        continue;
                    }
                    value = Math.Min(value, (column > 0 ? distance[index - 1] : 0) + 3);
                    value = Math.Min(value, (row > 0 ? distance[index - width] : 0) + 3);
                    value = Math.Min(value, (column > 0 && row > 0 ? distance[index - width - 1] : 0) + 4);
                    value = Math.Min(value, (column < width - 1 && row > 0 ? distance[index - width + 1] : 0) + 4);
                    distance[index] = value;
                }
            }
            // Backward pass from the bottom right; after both passes each inside pixel holds
            // roughly three times its distance in pixels to the nearest outside pixel.
            for (int row = height - 1; row >= 0; row--)
            {
                for (int column = width - 1; column >= 0; column--)
                {
                    int index = row * width + column;
                    int value = distance[index];
                    if (value == 0)
                    {
                        continue;
                    }
                    value = Math.Min(value, (column < width - 1 ? distance[index + 1] : 0) + 3);
                    value = Math.Min(value, (row < height - 1 ? distance[index + width] : 0) + 3);
                    value = Math.Min(value, (column < width - 1 && row < height - 1 ? distance[index + width + 1] : 0) + 4);
                    value = Math.Min(value, (column > 0 && row < height - 1 ? distance[index + width - 1] : 0) + 4);
                    distance[index] = value;
                }
            }
            const int inkReach = 60;  // the outline's thickness in distance-map units
            Texture2D texture = NewTexture("JujutsuDomainBalloon" + name, BalloonWidth, BalloonHeight);
            Color32[] pixels = new Color32[BalloonWidth * BalloonHeight];
            const float subpixels = Supersample * Supersample;
            for (int row = 0; row < BalloonHeight; row++)
            {
                for (int column = 0; column < BalloonWidth; column++)
                {
                    float inside = 0f;
                    float red = 0f, green = 0f, blue = 0f;
                    for (int y = 0; y < Supersample; y++)
                    {
                        for (int x = 0; x < Supersample; x++)
                        {
                            // Reads one of the four working pixels that fall in this texel.
                            int distanceValue = distance[(row * Supersample + y) * width + column * Supersample + x];
                            if (distanceValue == 0)
                            {
                                continue;
                            }
                            // A reach of 60 is about 20 working pixels, about 10 texels, of
                            // outline inside the edge.
                            Color32 ink = distanceValue <= inkReach ? BalloonLine : BalloonFill;
                            inside += 1f;
                            red += ink.r;
                            green += ink.g;
                            blue += ink.b;
                        }
                    }
                    if (inside <= 0f)
                    {
                        // Outside the balloon: the line colour at zero alpha, so filtering at the edge
                        // blends towards the outline rather than towards another colour.
                        pixels[row * BalloonWidth + column] = new Color32(BalloonLine.r, BalloonLine.g, BalloonLine.b, 0);
                        continue;
                    }
                    // Colour is averaged over covered samples only, while alpha is the covered
                    // share: 3 of 4 covered gives alpha 191.
                    pixels[row * BalloonWidth + column] = new Color32(
                        (byte)Mathf.RoundToInt(red / inside),
                        (byte)Mathf.RoundToInt(green / inside),
                        (byte)Mathf.RoundToInt(blue / inside),
                        (byte)Mathf.RoundToInt(255f * inside / subpixels));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return Wrap(texture);
        }

        // The balloon's radius at an angle, relative to the ellipse. Without cells it is the plain
        // ellipse; otherwise each cell rises to its peak and falls again, giving spikes for the shout
        // and a spiky, gently wobbling outline for the scream.
        private static float Outline(float theta, int seed, int cells, float[] peak, float[] amplitude)
        {
            // With no cells the radius is 1, the plain ellipse.
            if (cells <= 0)
            {
                return 1f;
            }
            // The angle is mapped to a cell index plus a fraction through that cell.
            float position = cells * theta / (Mathf.PI * 2f);
            int f0 = Mathf.FloorToInt(position);
            float frac = position - f0;
            // Wraps the index into range, so an angle of exactly two pi lands on cell 0.
            f0 = (f0 % cells + cells) % cells;
            float pk = peak[f0];
            // A triangle wave: 0 at cell edges, 1 at the peak. With peak 0.6, a fraction of 0.3
            // gives 0.5 and 0.8 gives 0.2 / 0.4 = 0.5.
            float interpolated = frac < pk ? frac / pk : (1f - frac) / (1f - pk);
            if (seed == 7)
            {
                // Shout radii run from 0.78 between spikes up to 0.78 + 0.22 * 1.15, about 1.03,
                // at the tallest tip, about 306 of 320 working pixels across.
                return 0.78f + 0.22f * amplitude[f0] * interpolated;
            }
            // Scream radii run from 0.9 to 1.0, plus a three-lobed wobble of 0.025 around the
            // turn.
            return 0.9f + 0.1f * interpolated + 0.025f * Mathf.Sin(3f * theta + 0.7f);
        }

        private static float Range(System.Random random, float from, float to)
        {
            // Uniform value from from up to but not including to.
            return from + (float)random.NextDouble() * (to - from);
        }
    }

    // One quad whose four corners may each sit at any two-dimensional offset from the rect's corners.
    internal sealed class DomainPanelQuad : MaskableGraphic
    {
        /// <summary>
        /// Offsets in the rect's local units, added to the matching corner of the pixel-adjusted
        /// rect.
        /// </summary>
        private Vector2 bottomLeft;
        private Vector2 topLeft;
        private Vector2 topRight;
        private Vector2 bottomRight;

        internal void SetCorners(Vector2 bottomLeftOffset, Vector2 topLeftOffset, Vector2 topRightOffset, Vector2 bottomRightOffset)
        {
            // Identical offsets return early, so the mesh is not rebuilt needlessly.
            if (bottomLeft == bottomLeftOffset && topLeft == topLeftOffset &&
                topRight == topRightOffset && bottomRight == bottomRightOffset)
            {
                return;
            }
            bottomLeft = bottomLeftOffset;
            topLeft = topLeftOffset;
            topRight = topRightOffset;
            bottomRight = bottomRightOffset;
            // Marks the mesh for rebuilding, which runs OnPopulateMesh later.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // The graphic's color tints every vertex the same.
            Color32 tint = color;
            // Texture coordinates stay at the unit square's corners, so the whole texture is
            // stretched over the quad however its corners move.
            vh.AddVert(new Vector3(rect.xMin + bottomLeft.x, rect.yMin + bottomLeft.y), tint, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(rect.xMin + topLeft.x, rect.yMax + topLeft.y), tint, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(rect.xMax + topRight.x, rect.yMax + topRight.y), tint, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(rect.xMax + bottomRight.x, rect.yMin + bottomRight.y), tint, new Vector2(1f, 0f));
            // Vertices go bottom left, top left, top right, bottom right; these two triangles
            // split the quad along the bottom left to top right diagonal.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
