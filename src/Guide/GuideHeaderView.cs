/*
 * Header panel with a fixed size of 380 by 38, holding a bold title line and a dimmer keys line
 * below it. Build makes both texts once. Fill only swaps their strings and never measures, so long
 * text is cut off instead of making the panel grow. Place positions, scales and shows the panel,
 * and Hide fades it out.
 */
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    internal sealed class GuideHeaderView
    {
        /// <summary>
        /// Fixed, so callers can stack the header without asking it to measure.
        /// </summary>
        internal const float Height = 38f;

        internal RectTransform Root;
        CanvasGroup group;
        TextMeshProUGUI line;
        TextMeshProUGUI keys;

        internal static GuideHeaderView Build(RectTransform layer, List<TMP_Text> texts)
        {
            GuideHeaderView view = new GuideHeaderView();
            view.Root = GuideUi.Node(layer, "Header", Vector2.zero);
            GuideUi.Sized(view.Root, 380f, Height);
            view.group = GuideUi.Group(view.Root);
            GuideUi.Plate(view.Root);

            view.line = GuideUi.Words(view.Root, "Line", 12f, true, GuideUi.TitleInk,
                                      TextAlignmentOptions.TopLeft, texts);
            view.line.overflowMode = TextOverflowModes.Truncate; // never over the card edge
            GuideUi.At(view.line.rectTransform, 10f, -6f);
            // 360 = 380 less 10 on each side; the line spans 6 to 23 from the top, the keys 23 to
            // 36, inside 38.
            GuideUi.Sized(view.line.rectTransform, 360f, 17f);

            view.keys = GuideUi.Words(view.Root, "Keys", 9.5f, false, GuideUi.Dim,
                                      TextAlignmentOptions.TopLeft, texts);
            view.keys.overflowMode = TextOverflowModes.Truncate;
            GuideUi.At(view.keys.rectTransform, 10f, -23f);
            GuideUi.Sized(view.keys.rectTransform, 360f, 13f);
            return view;
        }

        /// <summary>
        /// Text only; sizes and positions stay as Build set them.
        /// </summary>
        internal void Fill(string lineText, string keysText)
        {
            GuideUi.Say(line, lineText);
            GuideUi.Say(keys, keysText);
        }

        internal void Place(Vector2 bottomLeft, float scale)
        {
            GuideUi.At(Root, bottomLeft);
            GuideUi.Scaled(Root, scale);
            GuideUi.Alpha(group, 1f);
        }

        internal void Hide() => GuideUi.Alpha(group, 0f);
    }
}
