/*
 * A small one-line hint panel whose width follows its text. Fill measures the text's width through
 * GuideUi.Wide, sizes the text and the panel to fit, and returns the panel's size, so the caller
 * can choose where to Place it. GuideGhost holds a screen rectangle together with a flag saying
 * whether its position is its centre or a corner.
 */
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
{
    // A one-line hint in its own small panel, sized to its text.
    internal sealed class GuideNudgeView
    {
        /// <summary>
        /// The panel's height is fixed; only its width changes with the text.
        /// </summary>
        const float Height = 26f;

        internal RectTransform Root;
        CanvasGroup group;
        TextMeshProUGUI words;

        internal static GuideNudgeView Build(RectTransform layer, List<TMP_Text> texts)
        {
            GuideNudgeView view = new GuideNudgeView();
            view.Root = GuideUi.Node(layer, "Nudge", Vector2.zero);
            GuideUi.Sized(view.Root, 200f, Height);
            view.group = GuideUi.Group(view.Root);
            GuideUi.Plate(view.Root);
            view.words = GuideUi.Words(view.Root, "Words", 11f, false, GuideUi.Ink,
                                       TextAlignmentOptions.TopLeft, texts);
            return view;
        }

        internal Vector2 Fill(string line)
        {
            GuideUi.Say(words, line);
            // A text measuring 143.2 gives 144 + 2 = 146, and the panel is 146 + 20 = 166 wide.
            float width = UnityEngine.Mathf.Ceil(GuideUi.Wide(words, words.text)) + 2f;
            GuideUi.At(words.rectTransform, 10f, -5f);
            // 17 tall at 5 from the top leaves 4 below, inside the panel's 26.
            GuideUi.Sized(words.rectTransform, width, 17f);
            Vector2 size = new Vector2(width + 20f, Height);
            GuideUi.Sized(Root, size.x, size.y);
            return size;
        }

        internal void Place(Vector2 bottomLeft, float scale)
        {
            GuideUi.At(Root, bottomLeft);
            GuideUi.Scaled(Root, scale);
            GuideUi.Alpha(group, 1f);
        }

        internal void Hide() => GuideUi.Alpha(group, 0f);
    }

    // A rectangle on the screen, marked as measured from the centre or from a corner.
    internal struct GuideGhost
    {
        /// <summary>
        /// True when Rect's x and y give the centre, false when they give a corner.
        /// </summary>
        internal bool FromCentre;
        internal Rect Rect;

        internal static GuideGhost Centre(float x, float y, float width, float height)
            => new GuideGhost { FromCentre = true, Rect = new Rect(x, y, width, height) };

        internal static GuideGhost Corner(float x, float y, float width, float height)
            => new GuideGhost { FromCentre = false, Rect = new Rect(x, y, width, height) };
    }
}
