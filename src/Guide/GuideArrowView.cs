/*
 * Draws one guide arrow as Unity UI images: a chain of straight line runs that ends in a triangle
 * head. Build creates every image once and in a fixed sibling order, so the underlay runs and the
 * underlay head come before the yellow shafts and head and render beneath them. Draw then lays out
 * and shows those images for a path of points, and Hide fades the whole arrow out. Cover is a
 * static helper that needs no instance: it reports the screen rects an arrow on the same points
 * and scale would take up.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide {
    // One guide's arrow: a polyline of up to Segments straight runs
    // ending in one triangle head. A dark underlay runs under the yellow
    // shaft so the arrow reads against anything it lands on.
    internal sealed class GuideArrowView {
        /// <summary>
        /// Sizes the run arrays, so a path passed to Draw or Cover holds at most Segments + 1
        /// points.
        /// </summary>
        internal const int Segments = 4;

        private const float Shaft = 3f;
        private const float Under = 6f;
        private const float HeadLength = 11f;
        private const float HeadWidth = 12f;

        private RectTransform root;
        private CanvasGroup group;
        private readonly Image[] unders = new Image[Segments];
        private readonly Image[] shafts = new Image[Segments];
        private Image head;
        private Image headUnder;
        /// <summary>
        /// Set by a successful Draw and cleared by Hide or by a Draw that rejects its path.
        /// </summary>
        internal bool Drawn;

        internal static GuideArrowView Build(RectTransform layer, string name) {
            GuideArrowView view = new GuideArrowView();
            view.root = GuideUi.Node(layer, name, new Vector2(0.5f, 0.5f));
            view.group = GuideUi.Group(view.root);
            for (int i = 0; i < Segments; i++) {
                view.unders[i] = GuideUi.Picture(
                    GuideUi.Node(view.root, "Under" + i, new Vector2(0f, 0.5f)),
                    GuideSprites.Line(), GuideUi.Underlay, Image.Type.Simple);
            }
            // Made between the underlay runs and the yellow runs so that it, too, sits beneath all
            // the yellow images.
            view.headUnder = GuideUi.Picture(
                GuideUi.Node(view.root, "HeadUnder", new Vector2(0.5f, 1f)),
                GuideSprites.Triangle(), GuideUi.Underlay, Image.Type.Simple);
            for (int i = 0; i < Segments; i++) {
                view.shafts[i] = GuideUi.Picture(
                    GuideUi.Node(view.root, "Shaft" + i, new Vector2(0f, 0.5f)),
                    GuideSprites.Line(), GuideUi.Yellow, Image.Type.Simple);
            }
            view.head = GuideUi.Picture(
                GuideUi.Node(view.root, "Head", new Vector2(0.5f, 1f)),
                GuideSprites.Triangle(), GuideUi.Yellow, Image.Type.Simple);
            return view;
        }

        // Draws the first `count` points of the path (2..Segments + 1);
        // the last is the head's tip. Returns false when the path cannot
        // be drawn, with the arrow hidden.
        internal bool Draw(Vector2[] points, int count, float scale) {
            if (count < 2 || count > Segments + 1) {
                Hide();
                return false;
            }
            // Only the last run sets the head's direction and how long the head may be.
            Vector2 apex = points[count - 1];
            Vector2 heading = apex - points[count - 2];
            float length = heading.magnitude;
            // A last run shorter than 2 units has no usable direction, so the arrow is hidden
            // instead of pointing at random.
            if (length < 2f) {
                Hide();
                return false;
            }
            heading /= length;
            Vector2 tip = apex;
            // The head is capped at 80% of the last run. At scale 1 a 20-unit run keeps the full
            // 11, while a 10-unit run gets min(11, 8) = 8.
            float headLength = Mathf.Min(HeadLength * scale, length * 0.8f);
            // The shaft stops 70% of the head's length short of the tip, so it ends inside the
            // triangle and no square end pokes past its point. With an 11-unit head it stops 7.7
            // units back.
            Vector2 shaftEnd = tip - heading * (headLength * 0.7f);

            for (int i = 0; i < Segments; i++) {
                // With count points there are count - 1 runs, and the images for any runs past
                // that are hidden.
                bool shown = i < count - 1;
                GuideUi.Shown(unders[i], shown);
                GuideUi.Shown(shafts[i], shown);
                if (!shown) {
                    continue;
                }
                Vector2 from = points[i];
                // Only the last run ends at shaftEnd. The earlier runs reach the next point.
                Vector2 to = i == count - 2 ? shaftEnd : points[i + 1];
                Lay(unders[i].rectTransform, from, to, Under * scale);
                Lay(shafts[i].rectTransform, from, to, Shaft * scale);
            }

            float angle = Mathf.Atan2(heading.y, heading.x) * Mathf.Rad2Deg;
            RectTransform headRect = head.rectTransform;
            // The head node's pivot is its top centre, so that point sits on the tip. Turning the
            // node by angle - 90 aims its +y along the heading, and the body hangs back over the
            // shaft.
            GuideUi.At(headRect, tip);
            GuideUi.Sized(headRect, HeadWidth * scale, headLength);
            GuideUi.Turned(headRect, angle - 90f);
            RectTransform underRect = headUnder.rectTransform;
            // The dark head is pushed 1.5 units past the tip and drawn wider and 4 units longer
            // than the yellow head, so it shows as a rim around it.
            GuideUi.At(underRect, tip + heading * (1.5f * scale));
            GuideUi.Sized(underRect, 17f * scale, headLength + 4f * scale);
            GuideUi.Turned(underRect, angle - 90f);
            GuideUi.Alpha(group, 1f);
            Drawn = true;
            return true;
        }

        // Orients a line rect from one point to the next. A line sprite's
        // own direction is the rect's +x, so turning the rect turns the
        // line.
        private static void Lay(RectTransform rect, Vector2 from, Vector2 to, float width) {
            Vector2 run = to - from;
            float length = run.magnitude;
            // A zero-length run falls back to pointing right, which avoids dividing by zero. It
            // then draws as a width-by-width square.
            Vector2 direction = length > 0.001f ? run / length : Vector2.right;
            // Starting half a width before from and adding a full width to the length makes each
            // run overrun both its ends by width/2. This caps the joints between runs. For
            // example, (0,0) to (10,0) at width 3 covers x from -1.5 to 11.5.
            GuideUi.At(rect, from - direction * (width * 0.5f));
            GuideUi.Sized(rect, length + width, width);
            GuideUi.Turned(rect, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
        }

        // The ink a drawn arrow lays down, as rects: the shaft runs grown
        // a few pixels so the underlay's edges are covered, and the head's
        // extent.
        internal static void Cover(Vector2[] points, int count, float scale, List<Rect> into) {
            if (count < 2 || count > Segments + 1) {
                return;
            }
            // Rect k covers the box of points k and k+1, grown 4 × scale on every side.
            float grow = 4f * scale;
            for (int i = 0; i + 1 < count; i++) {
                Vector2 from = points[i];
                Vector2 to = points[i + 1];
                into.Add(Rect.MinMaxRect(
                    Mathf.Min(from.x, to.x) - grow,
                    Mathf.Min(from.y, to.y) - grow,
                    Mathf.Max(from.x, to.x) + grow,
                    Mathf.Max(from.y, to.y) + grow));
            }
            Vector2 apex = points[count - 1];
            Vector2 heading = apex - points[count - 2];
            float length = heading.magnitude;
            // Unlike Draw, Cover only stops on a near-zero last run, and the run boxes are already
            // added by then.
            if (length < 0.001f) {
                return;
            }
            Vector2 tip = apex;
            // This span uses the full head length, capped only by the run's length, and not Draw's
            // 80% cap.
            Vector2 shaftEnd = tip - heading / length
                * Mathf.Min(HeadLength * scale, length);
            float halfHead = 9.5f * scale;
            // The head's box follows the dominant axis of the heading. At scale 1, with tip
            // (100,50) and heading (20,0), it spans x 89 to 100 and y 40.5 to 59.5.
            bool horizontal = Mathf.Abs(heading.x) >= Mathf.Abs(heading.y);
            into.Add(Rect.MinMaxRect(
                horizontal ? Mathf.Min(tip.x, shaftEnd.x) : tip.x - halfHead,
                horizontal ? tip.y - halfHead : Mathf.Min(tip.y, shaftEnd.y),
                horizontal ? Mathf.Max(tip.x, shaftEnd.x) : tip.x + halfHead,
                horizontal ? tip.y + halfHead : Mathf.Max(tip.y, shaftEnd.y)));
        }

        internal void Hide() {
            // Only the group's alpha changes. The images keep their layout, so the next Draw can
            // reuse them.
            GuideUi.Alpha(group, 0f);
            Drawn = false;
        }
    }
}
