using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide {
    // One numbered badge of a guide's sequence: a yellow face with its
    // numeral in the badge ink, filling the badge's one rect.
    internal sealed class GuideBadgeView {
        internal const float Size = 16f;
        private const float NumberSize = 10.5f;

        private RectTransform root;
        private Image face;
        private TextMeshProUGUI number;
        internal bool Placed;
        internal Rect Area;

        internal static GuideBadgeView Build(RectTransform layer, string name,
                List<TMP_Text> texts) {
            GuideBadgeView view = new GuideBadgeView();
            view.root = GuideUi.Node(layer, name, new Vector2(0.5f, 0.5f));
            // With a null sprite the Image draws a plain yellow square.
            view.face = GuideUi.Picture(view.root, null, GuideUi.Yellow, Image.Type.Simple);
            // The face and numeral stay disabled until the first Show.
            view.face.enabled = false;
            RectTransform box = GuideUi.Stretched(view.root, "Number");
            view.number = GuideUi.WordsOn(box, NumberSize, true, GuideUi.BadgeInk,
                TextAlignmentOptions.Center, texts);
            view.number.enabled = false;
            return view;
        }

        internal void Show(Vector2 centre, float scale, string text) {
            float dim = Size * scale;
            GuideUi.At(root, centre);
            GuideUi.Sized(root, dim, dim);
            GuideUi.Sized(number, NumberSize * scale);
            GuideUi.Say(number, text);
            GuideUi.Shown(face, true);
            GuideUi.Shown(number, true);
            // Area is the badge's square at this centre and scale, kept for overlap tests.
            Area = new Rect(centre.x - dim * 0.5f, centre.y - dim * 0.5f, dim, dim);
            Placed = true;
        }

        internal void Hide() {
            GuideUi.Shown(face, false);
            GuideUi.Shown(number, false);
            Placed = false;
        }

        // Seats a size-sized badge just outside one of the outer frame's
        // four corners, where it lands on none of the blocked rects and
        // stays on the screen. With none free it sits on the middle of the
        // target's yMax edge.
        internal static Vector2 Spot(Rect outer, Rect target, float size, List<Rect> blocked, Rect screen) {
            float half = size * 0.5f;
            // Bit 0 of i picks the xMin or xMax side, and i < 2 picks the yMax side. The yMax
            // corners are tried first, xMin before xMax.
            for (int i = 0; i < 4; i++) {
                float x = (i & 1) == 0 ? outer.xMin - half : outer.xMax + half;
                // Offsetting the centre by half a size on both axes puts the badge's inner corner
                // exactly on the frame's corner.
                float y = i < 2 ? outer.yMax + half : outer.yMin - half;
                Rect area = new Rect(x - half, y - half, size, size);
                if (area.xMin < screen.xMin || area.xMax > screen.xMax
                        || area.yMin < screen.yMin || area.yMax > screen.yMax) {
                    continue;
                }
                bool clear = true;
                for (int j = 0; j < blocked.Count && clear; j++) {
                    if (blocked[j].Overlaps(area)) {
                        clear = false;
                    }
                }
                if (clear) {
                    return new Vector2(x, y);
                }
            }
            // This fallback ignores both the screen bounds and the blocked rects.
            return new Vector2(target.center.x, target.yMax);
        }
    }
}
