/*
 * Legend panel whose height follows its text. Fill puts every row into one wrapping text, measures
 * that text at a fixed width, then sizes the panel to the text's height plus 10 above and 10 below
 * and returns that height, so callers can stack other panels beneath it. Place shows the panel,
 * and Hide fades it out.
 */
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
{
    // The guide's legend: its rows in one text, measured to fit.
    internal sealed class GuideLegendView
    {
        internal const int MostLines = 16;

        const float Pad = 10f;

        internal RectTransform Root;
        CanvasGroup group;
        TextMeshProUGUI text;

        internal float Height;

        internal static GuideLegendView Build(RectTransform layer, List<TMP_Text> texts)
        {
            GuideLegendView view = new GuideLegendView();
            view.Root = GuideUi.Node(layer, "Legend", Vector2.zero);
            GuideUi.Sized(view.Root, 380f, 100f);
            view.group = GuideUi.Group(view.Root);
            GuideUi.Plate(view.Root);

            view.text = GuideUi.Words(view.Root, "Lines", 10.5f, false, GuideUi.Ink,
                                      TextAlignmentOptions.TopLeft, texts);
            view.text.enableWordWrapping = true;
            view.text.lineSpacing = 6f; // the rows breathe without needing whole blank lines between them
            return view;
        }

        internal float Fill(string lines)
        {
            RectTransform rect = text.rectTransform;
            // 380 less 10 on each side, giving 360.
            float width = 380f - 2f * Pad;
            GuideUi.At(rect, Pad, -10f);
            // A tall area while measuring, so wrapping is not cut short.
            GuideUi.Sized(rect, width, 900f);
            GuideUi.Say(text, lines);
            text.ForceMeshUpdate();
            float height = UnityEngine.Mathf.Ceil(text.preferredHeight) + 1f; // descenders of the last row
            GuideUi.Sized(rect, width, height);
            // A preferred height of 180.4 gives 181 + 1 = 182, and the panel 182 + 20 = 202.
            Height = UnityEngine.Mathf.Ceil(height + 20f);
            GuideUi.Sized(Root, 380f, Height);
            return Height;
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
