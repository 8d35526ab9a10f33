/*
 * Draws one gesture token inside a row. Build creates every child a token could need, once, and
 * Fill then shows, hides, paints and places those children for a given GuideCap, so one view can
 * be refilled for different caps without creating new objects. Fill works left to right on a
 * running x measured from the root's left edge: first an optional link gap, then the capital,
 * whose kind picks the branch, then the bar, tag and caption placed from that capital's anchor and
 * width. The width it returns tells the caller where the token ends. Hide only fades the group and
 * leaves every child in place for the next Fill.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
    {
        /*
         * A key capital carrying a gesture's punctuation beside it: a sustained press is a bar
         * beneath it, wheel actions are small chevrons, and a select-then-act pair hangs an arrow
         * between its two capitals.
         */
        internal sealed class GuideCapView
        {
            internal const float CapHeight = 20f;
            internal const float RowHeight = 28f;
            internal const float CaptionedRowHeight = 38f;
            /// <summary>
            /// Horizontal gap kept before a linked capital. Fill adds it to x and centres the link
            /// arrow or the link word inside it.
            /// </summary>
            private const float LinkWidth = 13f;
            private const float LabelSize = 10.5f;

            /// <summary>
            /// Root carries the CanvasGroup that Fill and Hide fade as a whole, so hiding a token
            /// never touches its children's own visibility.
            /// </summary>
            internal RectTransform Root = null!;
            private CanvasGroup group = null!;
            private Image link = null!;
            private TextMeshProUGUI linkWord = null!;
            private RectTransform capRect = null!;
            private Image face = null!;
            private Image rim = null!;
            private TextMeshProUGUI label = null!;
            private Image cross = null!;
            private Image bar = null!;
            private TextMeshProUGUI tag = null!;
            private Image up = null!;
            private Image down = null!;
            private TextMeshProUGUI caption = null!;

            /// <summary>
            /// Builds the children in a fixed sibling order: link, link word, capital, bar, tag,
            /// chevrons, then caption. Every text it makes is added to the caller's list.
            /// </summary>
            internal static GuideCapView Build(RectTransform row, string name, List<TMP_Text> texts)
            {
                var view = new GuideCapView
                {
                    Root = GuideUi.Hung(row, name)
                };
                view.group = GuideUi.Group(view.Root);

                // The link arrow is a triangle turned by -90 degrees with a centred pivot, so Fill
                // can place it by its middle.
                var linkRect = GuideUi.Hung(view.Root, "Link", new Vector2(0.5f, 0.5f));
                GuideUi.Sized(linkRect, 8f, 7f);
                GuideUi.Turned(linkRect, -90f);
                view.link = GuideUi.Picture(linkRect, GuideSprites.Triangle(), GuideUi.Dim, Image.Type.Simple);
                view.linkWord = GuideUi.Words(view.Root, "LinkWord", 12f, true, GuideUi.Dim, TextAlignmentOptions.Center, texts);

                // The key capital's rim and word ride on children filling its own rectangle.
                view.capRect = GuideUi.Hung(view.Root, "Cap");
                // The capital's face sits on capRect itself, while the rim and label are stretched
                // children, so resizing capRect in Fill resizes all three.
                view.face = GuideUi.Picture(view.capRect, GuideSprites.RoundBox(), GuideUi.CapFill, Image.Type.Sliced);
                view.rim = GuideUi.Picture(GuideUi.Stretched(view.capRect, "Rim"), GuideSprites.RoundRim(), GuideUi.CapRim, Image.Type.Sliced);
                view.label = GuideUi.WordsOn(GuideUi.Stretched(view.capRect, "Label"), LabelSize, true, Color.white, TextAlignmentOptions.Center, texts);
                // Uses a centre-anchored Node, so the cross stays a 16×16 mark in the middle of
                // the capital whatever width the capital is given.
                var crossRect = GuideUi.Node(view.capRect, "Cross", new Vector2(0.5f, 0.5f));
                GuideUi.Sized(crossRect, 16f, 16f);
                view.cross = GuideUi.Picture(crossRect, GuideSprites.Cross(), GuideUi.Warn, Image.Type.Simple);

                // The bar, tag, chevrons and caption hang from Root, not from capRect, so Fill
                // positions them in root coordinates using the capital's anchor.
                var barRect = GuideUi.Hung(view.Root, "Bar");
                view.bar = GuideUi.Picture(barRect, null!, GuideUi.Yellow, Image.Type.Simple);
                view.tag = GuideUi.Words(view.Root, "Tag", 9f, true, GuideUi.Yellow, TextAlignmentOptions.TopLeft, texts);
                var upRect = GuideUi.Hung(view.Root, "WheelUp", new Vector2(0.5f, 0.5f));
                GuideUi.Sized(upRect, 7f, 6f);
                view.up = GuideUi.Picture(upRect, GuideSprites.Triangle(), GuideUi.Yellow, Image.Type.Simple);
                var downRect = GuideUi.Hung(view.Root, "WheelDown", new Vector2(0.5f, 0.5f));
                GuideUi.Sized(downRect, 7f, 6f);
                GuideUi.Turned(downRect, 180f);
                view.down = GuideUi.Picture(downRect, GuideSprites.Triangle(), GuideUi.Yellow, Image.Type.Simple);

                view.caption = GuideUi.Words(view.Root, "Caption", 8.5f, false, GuideUi.Dim, TextAlignmentOptions.Top, texts);
                return view;
            }

            /*
             * Fills the token for its cap, returning the right edge of everything it drew, measured
             * from the root's left.
             */
            internal float Fill(GuideCap cap, string keyLabel, bool first)
            {
                // Restores visibility after a possible Hide, because the group starts at alpha 0
                // when built.
                GuideUi.Alpha(group, 1f);
                float x = 0f;
                // The first token in a row never shows a link, even when its cap asks for one.
                bool hasLink = !first && cap.Before != GuideLink.None;
                bool then = hasLink && cap.Before == GuideLink.Then;
                GuideUi.Shown(link, then);
                GuideUi.Shown(linkWord, hasLink && !then);
                if (then)
                {
                    // With a centred pivot, (6.5, -11) is the middle of the 13-wide gap and the
                    // vertical middle of a capital that is placed at -1 and is 20 tall.
                    GuideUi.At(link.rectTransform, 6.5f, -11f);
                }
                else if (hasLink)
                {
                    // Any link kind other than Then shows as a word: "+" for Plus and "/" for the
                    // rest, in a box the size of the gap.
                    GuideUi.Say(linkWord, cap.Before == GuideLink.Plus ? "+" : "/");
                    GuideUi.At(linkWord.rectTransform, 0f, -1f);
                    GuideUi.Sized(linkWord.rectTransform, LinkWidth, CapHeight);
                }

                // Example: a linked cap starts its capital at x = 13, while an unlinked one starts
                // at 0.
                if (hasLink) x += LinkWidth;
                // anchor keeps the capital's left edge, and the bar, tag and caption are all
                // measured from it.
                float anchor = x;
                float captionWidth;
                bool header = false, modifierOnly = false;
                switch (cap.Key)
                {
                    // The mouse picture is 12×18, with its chevrons 17.5 to its right. Scroll
                    // shows both chevrons, ScrollUp only the upper one and ScrollDown only the
                    // lower one. With anchor 13 the chevrons land at x = 30.5.
                    case GuideKey.Scroll:
                    case GuideKey.ScrollUp:
                    case GuideKey.ScrollDown:
                        Face(GuideSprites.Mouse(), Image.Type.Simple, GuideUi.CapRim);
                        GuideUi.Shown(rim, false);
                        GuideUi.Shown(label, false);
                        GuideUi.At(capRect, x, -2f);
                        GuideUi.Sized(capRect, 12f, 18f);
                        GuideUi.Shown(up, cap.Key != GuideKey.ScrollDown);
                        GuideUi.Shown(down, cap.Key != GuideKey.ScrollUp);
                        GuideUi.At(up.rectTransform, x + 17.5f, -6.5f);
                        GuideUi.At(down.rectTransform, x + 17.5f, -15.5f);
                        // 21 covers the mouse together with its chevrons, and it is the width the
                        // bar and caption centre on.
                        captionWidth = 21f;
                        break;
                    case GuideKey.Aim:
                        Face(GuideSprites.Crosshair(), Image.Type.Simple, GuideUi.CapRim);
                        GuideUi.Shown(rim, false);
                        GuideUi.Shown(label, false);
                        GuideUi.Shown(up, false);
                        GuideUi.Shown(down, false);
                        GuideUi.At(capRect, x, -1f);
                        GuideUi.Sized(capRect, CapHeight, CapHeight);
                        captionWidth = CapHeight;
                        break;
                    // None and Literal draw plain header text with no face or rim. If Literal is
                    // null, Say shows empty text, Wide returns 0, and the width becomes 2.
                    case GuideKey.None:
                    case GuideKey.Literal:
                        header = true;
                        GuideUi.Shown(face, false);
                        GuideUi.Shown(rim, false);
                        GuideUi.Shown(up, false);
                        GuideUi.Shown(down, false);
                        GuideUi.Shown(label, true);
                        GuideUi.Say(label, cap.Literal!);
                        GuideUi.Paint(label, GuideUi.TitleInk);
                        // Example: a measured width of 40.3 gives ceil to 41, plus 2, so 43.
                        captionWidth = Mathf.Ceil(GuideUi.Wide(label, label.text)) + 2f;
                        GuideUi.At(capRect, x, -1f);
                        GuideUi.Sized(capRect, captionWidth, CapHeight);
                        break;
                    // Every other key is a pressable capital showing keyLabel. Its width has a
                    // floor of 22: a label measuring 5.3 gives max(22, 6 + 12) = 22, while one
                    // measuring 20.4 gives 33.
                    default:
                        modifierOnly = true;
                        Face(GuideSprites.RoundBox(), Image.Type.Sliced, GuideUi.CapFill);
                        GuideUi.Shown(rim, true);
                        GuideUi.Shown(up, false);
                        GuideUi.Shown(down, false);
                        GuideUi.Shown(label, true);
                        GuideUi.Say(label, keyLabel);
                        captionWidth = Mathf.Max(22f, Mathf.Ceil(GuideUi.Wide(label, label.text)) + 12f);
                        GuideUi.At(capRect, x, -1f);
                        GuideUi.Sized(capRect, captionWidth, CapHeight);
                        break;
                }

                // Only pressable capitals can be shown as dead. Header, mouse and aim capitals
                // always hide the cross and keep their own label colour.
                bool dead = modifierOnly && cap.Gesture == GuideGesture.Dead;
                GuideUi.Shown(cross, dead);
                if (modifierOnly)
                {
                    GuideUi.Paint(label, dead ? GuideUi.Dim : Color.white);
                    GuideUi.Paint(rim, dead ? GuideUi.DeadRim : GuideUi.CapRim);
                }

                // Hold draws a plain 3-high bar and Release a framed, sliced 4-high bar. Header
                // text never gets either.
                bool sustained = !header && cap.Gesture == GuideGesture.Hold;
                bool discharge = !header && cap.Gesture == GuideGesture.Release;
                GuideUi.Shown(bar, sustained || discharge);
                if (sustained || discharge)
                {
                    // The sprite and its type are reassigned only when the wanted sprite differs
                    // from the current one.
                    if (bar.sprite != (discharge ? GuideSprites.Frame() : null))
                    {
                        bar.sprite = discharge ? GuideSprites.Frame() : null;
                        bar.type = discharge ? Image.Type.Sliced : Image.Type.Simple;
                    }

                    GuideUi.At(bar.rectTransform, anchor + 3f, -23f);
                    // The bar is inset 3 on each side, so it centres under the capital. A capital
                    // width of 22 gives a bar 16 wide; the width never drops below 4.
                    GuideUi.Sized(bar.rectTransform, Mathf.Max(4f, captionWidth - 6f), discharge ? 4f : 3f);
                }

                // end starts at the capital's right edge and only grows as the tag and caption are
                // added.
                float end = anchor + captionWidth;
                bool twice = !header && cap.Gesture == GuideGesture.Twice;
                bool isAgain = !header && cap.Gesture == GuideGesture.Again;
                GuideUi.Shown(tag, twice || isAgain);
                if (twice || isAgain)
                {
                    GuideUi.Say(tag, twice ? "x2" : "again");
                    float width = Mathf.Ceil(GuideUi.Wide(tag, tag.text)) + 1f;
                    GuideUi.At(tag.rectTransform, end + 2f, -1f);
                    GuideUi.Sized(tag.rectTransform, width, 12f);
                    // Example: anchor 13 and capital width 22 give end 35. A tag measuring 11.2 is
                    // 13 wide, is placed at 37, and moves end to 51.
                    end += width + 3f;
                }

                bool named = !string.IsNullOrEmpty(cap.Caption);
                GuideUi.Shown(caption, named);
                if (named)
                {
                    GuideUi.Say(caption, cap.Caption!);
                    float width = Mathf.Ceil(GuideUi.Wide(caption, caption.text)) + 1f;
                    // The caption is centred under the capital but never starts left of the root.
                    // With anchor 0, capital width 20 and caption width 40, left is max(0, 10 −
                    // 20) = 0, and end becomes at least 40.
                    float left = Mathf.Max(0f, anchor + captionWidth * 0.5f - width * 0.5f);
                    GuideUi.At(caption.rectTransform, left, -26f);
                    GuideUi.Sized(caption.rectTransform, width, 11f);
                    end = Mathf.Max(end, left + width);
                }

                return end;
            }

            /// <summary>
            /// Shows the face and writes its sprite and type only when they change. The colour is
            /// written through Paint, which also skips unchanged values.
            /// </summary>
            private void Face(Sprite sprite, Image.Type type, Color colour)
            {
                GuideUi.Shown(face, true);
                if (face.sprite != sprite) face.sprite = sprite;
                if (face.type != type) face.type = type;
                GuideUi.Paint(face, colour);
            }

            internal void Hide() => GuideUi.Alpha(group, 0f);
        }
    }
