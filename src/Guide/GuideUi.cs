/*
 * Shared helpers for the Guide views. They create rect-transform nodes, images and texts, keep
 * colours and fonts in one place, and write layout and colour values only when these change. The
 * creation helpers run once in each view's Build; the writers such as At, Sized, Paint, Say and
 * Shown run on every Fill, which is why each of them checks the current value before assigning.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
    {
        /*
         * The Guide window's node builders, painters and label utilities.
         */
        internal static class GuideUi
        {
            internal const string YellowHex = "#FFFF75";
            internal const string DimHex = "#A39EB8";
            internal const string BadgeInkHex = "#0D0A10";

            internal static readonly Color Yellow = new(1f, 1f, 0.46f);
            internal static readonly Color Backing = new(0.02f, 0.015f, 0.03f, 0.9f);
            internal static readonly Color Ink = new(0.9f, 0.88f, 0.95f);
            internal static readonly Color TitleInk = new(1f, 0.98f, 0.88f);
            internal static readonly Color Dim = new(0.64f, 0.62f, 0.72f);
            internal static readonly Color Warn = new(1f, 0.35f, 0.3f);
            internal static readonly Color CapFill = new(0.13f, 0.12f, 0.17f);
            internal static readonly Color CapRim = new(0.78f, 0.77f, 0.85f);
            internal static readonly Color DeadRim = new(0.45f, 0.43f, 0.5f);
            internal static readonly Color TrackFill = new(0.08f, 0.07f, 0.11f);
            internal static readonly Color TrackRim = new(0.45f, 0.44f, 0.52f);
            /// <summary>
            /// Zone and WarnZone reuse the RGB of Yellow and Warn, with partial alpha so the track
            /// shows through.
            /// </summary>
            internal static readonly Color Zone = new(1f, 1f, 0.46f, 0.26f);
            internal static readonly Color WarnZone = new(1f, 0.35f, 0.3f, 0.45f);
            internal static readonly Color BadgeInk = new(0.05f, 0.04f, 0.06f);
            internal static readonly Color Underlay = new(0f, 0f, 0f, 0.55f);

            /// <summary>
            /// Prefers the game's language font and falls back to the HUD anchor's font when the
            /// language font is missing.
            /// </summary>
            internal static TMP_FontAsset Font()
            {
                var language = HGTextMeshProUGUI.defaultLanguageFont;
                if (language) return language;

                // Without the game's language font, the HUD's own font is the fallback.
                return JujutsuHudAnchor.Font();
            }

            /*
             * A rect-transform node on a panel - centre-anchored, free-floating, with no size of
             * its own until one is given.
             */
            internal static RectTransform Node(Transform parent, string name, Vector2 pivot)
            {
                var go = new GameObject(name, typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = pivot;
                rect.sizeDelta = Vector2.zero;
                return rect;
            }

            /*
             * A word or a capital hung on the top-left corner of its parent, owning whatever width
             * it is given: never stretched to inherit one from a panel.
             */
            internal static RectTransform Hung(RectTransform parent, string name) => Hung(parent, name, new Vector2(0f, 1f));

            /// <summary>
            /// Because the anchors are the parent's top-left corner, anchoredPosition counts from
            /// that corner: positive x runs right and negative y runs down, which is why callers
            /// pass negative y values.
            /// </summary>
            internal static RectTransform Hung(RectTransform parent, string name, Vector2 pivot)
            {
                var go = new GameObject(name, typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = pivot;
                rect.sizeDelta = Vector2.zero;
                return rect;
            }

            /*
             * A rect-transform node stretched across its parent.
             */
            internal static RectTransform Stretched(RectTransform parent, string name)
            {
                var go = new GameObject(name, typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                Stretch(rect);
                return rect;
            }

            /// <summary>
            /// Zeroing both offsets after setting the full anchors makes the node exactly fill its
            /// parent, and it keeps following the parent's size.
            /// </summary>
            internal static void Stretch(RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }

            /*
             * A group blocking neither raycasts nor interaction, starting hidden.
             */
            internal static CanvasGroup Group(RectTransform rect)
            {
                // Starting at alpha 0 keeps a freshly built view invisible until a Fill sets alpha
                // 1.
                var group = rect.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                group.interactable = false;
                group.alpha = 0f;
                return group;
            }

            internal static Image Picture(RectTransform rect, Sprite sprite, Color colour, Image.Type type)
            {
                var image = rect.gameObject.AddComponent<Image>();
                image.sprite = sprite;
                image.type = type;
                image.color = colour;
                image.raycastTarget = false;
                return image;
            }

            /// <summary>
            /// Shorthand for WordsOn applied to a new top-left node.
            /// </summary>
            internal static TextMeshProUGUI Words(RectTransform parent, string name, float size, bool bold, Color colour, TextAlignmentOptions alignment, List<TMP_Text> all) => WordsOn(Hung(parent, name), size, bold, colour, alignment, all);

            /// <summary>
            /// Texts never wrap and spill past their box instead, so callers size boxes from Wide.
            /// Each text made is added to the caller's list, and the font is assigned only when
            /// Font returns one.
            /// </summary>
            internal static TextMeshProUGUI WordsOn(RectTransform rect, float size, bool bold, Color colour, TextAlignmentOptions alignment, List<TMP_Text> all)
            {
                var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
                text.fontSize = size;
                text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
                text.color = colour;
                text.alignment = alignment;
                text.raycastTarget = false;
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Overflow;
                text.richText = true;
                var font = Font();
                if (font) text.font = font;
                all.Add(text);
                return text;
            }

            internal static string Resolved(HUD? hud, string text)
            {
                // Empty input returns empty. When GuideText.Resolve gives null, the raw text is
                // shown as written.
                if (string.IsNullOrEmpty(text)) return string.Empty;
                return GuideText.Resolve(hud, text) ?? text;
            }

            internal static string KeyLabel(HUD? hud, GuideKey key)
            {
                var label = GuideText.Label(hud, key);
                // A key with no label shows "?" rather than an empty capital.
                return string.IsNullOrEmpty(label) ? "?" : label;
            }

            /// <summary>
            /// Lists the same six non-key kinds that GuideCapView.Fill handles outside its default
            /// pressable branch.
            /// </summary>
            internal static bool IsPressed(GuideKey key) => key is not (GuideKey.None or GuideKey.Literal or GuideKey.Scroll or GuideKey.ScrollUp or GuideKey.ScrollDown or GuideKey.Aim);

            /// <summary>
            /// Empty strings measure 0 without asking TextMesh Pro. Otherwise this returns the
            /// preferred width of value under the text's current font and size.
            /// </summary>
            internal static float Wide(TMP_Text? text, string value) => string.IsNullOrEmpty(value) ? 0f : text!.GetPreferredValues(value).x;

            /// <summary>
            /// Like the other writers below, it skips the write when the value already matches, so
            /// repeated fills leave unchanged properties alone.
            /// </summary>
            internal static void At(RectTransform rect, float x, float y)
            {
                var wanted = new Vector2(x, y);
                if (rect.anchoredPosition != wanted) rect.anchoredPosition = wanted;
            }

            internal static void At(RectTransform rect, Vector2 wanted)
            {
                if (rect.anchoredPosition != wanted) rect.anchoredPosition = wanted;
            }

            internal static void Sized(RectTransform rect, float width, float height)
            {
                var wanted = new Vector2(width, height);
                if (rect.sizeDelta != wanted) rect.sizeDelta = wanted;
            }

            internal static void Turned(RectTransform rect, float degrees)
            {
                var wanted = Quaternion.Euler(0f, 0f, degrees);
                if (rect.localRotation != wanted) rect.localRotation = wanted;
            }

            internal static void Scaled(RectTransform rect, float scale) => JujutsuHudAnchor.Scaled(rect, scale);

            internal static void Alpha(CanvasGroup group, float alpha)
            {
                if (group.alpha != alpha) group.alpha = alpha;
            }

            internal static void Paint(Graphic graphic, Color colour)
            {
                if (graphic.color != colour) graphic.color = colour;
            }

            internal static void Shown(Graphic graphic, bool shown) => JujutsuHudAnchor.Shown(graphic, shown);

            internal static void Say(TMP_Text text, string value)
            {
                // Null becomes empty, and the text is compared ordinally, so only a real change in
                // content is written.
                value ??= string.Empty;
                if (!string.Equals(text.text, value, StringComparison.Ordinal)) text.text = value;
            }

            internal static void Sized(TMP_Text text, float size)
            {
                // Uses an approximate compare, since font sizes are floats.
                if (!Mathf.Approximately(text.fontSize, size)) text.fontSize = size;
            }

            /// <summary>
            /// Gives a panel a translucent backing and a yellow rim, both with sliced rounded
            /// sprites, so they keep their corners at any size.
            /// </summary>
            internal static void Plate(RectTransform root)
            {
                var fill = JujutsuHudAnchor.Fill(root, "Backing", Backing, 0f);
                fill.sprite = GuideSprites.RoundBox();
                fill.type = Image.Type.Sliced;
                var rim = JujutsuHudAnchor.Fill(root, "Rim", Yellow, 0f);
                rim.sprite = GuideSprites.RoundRim();
                rim.type = Image.Type.Sliced;
            }
        }
    }
