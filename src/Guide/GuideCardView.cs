/*
 * Builds one guide card's UI objects once, then lays them out again on every Fill call, from top
 * to bottom, and returns the card's height. Fill walks a running y offset down the card. Each part
 * is placed at -y, then y grows by that part's height, and parts whose text is empty are switched
 * off. FillDiagram draws either the timeline or a row of key caps, and scales that row down so it
 * never runs wider than the inner width. Place and Hide only move, scale or fade the root, so
 * every built object is kept between uses.
 */
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
{
    // One card of the guide: a numbered badge with the title beside it, the key
    // caps or the timeline below, then the body, an optional try-it line with
    // its tick, and a note.
    internal sealed class GuideCardView
    {
        /// <summary>
        /// Card width in UI units; Inner and the root's size are both derived from it.
        /// </summary>
        internal const float Width = 380f;

        /// <summary>
        /// Size of the fixed pool of cap views; a card with more keys shows only its first six.
        /// </summary>
        internal const int MostCaps = 6;

        const float Pad = 10f;
        const float PadTop = 8f;
        const float PadBottom = 8f;
        /// <summary>
        /// 380 - 2 * 10 = 360.
        /// </summary>
        const float Inner = Width - 2f * Pad; // every stacked part shares this width
        const float BadgeSize = 18f;
        const float Gap = 5f;
        /// <summary>
        /// The badge starts at x = Pad - 2 = 8 and is 18 wide, so it ends at 26; the title at 34
        /// leaves a gap of 8.
        /// </summary>
        const float TitleLeft = 34f; // the title clears the badge
        const float TitleSize = 13f;
        /// <summary>
        /// The body shrinks through BodySizes until it fits in this many lines; Overflow is set
        /// when even the smallest size does not fit.
        /// </summary>
        const int BodyLines = 3;

        // What the body steps down through to fit its lines.
        static readonly float[] BodySizes = { 11.5f, 10.75f, 10f };

        readonly GuideCapView[] caps = new GuideCapView[MostCaps];

        internal RectTransform Root;
        CanvasGroup group;
        TextMeshProUGUI number;
        TextMeshProUGUI title;
        RectTransform row;
        GuideTimelineView timeline;
        TextMeshProUGUI body;
        Image tryBox, tryTick;
        TextMeshProUGUI tryWords;
        TextMeshProUGUI note;

        /// <summary>
        /// Height, Lines, Overflow and BodySize hold the results of the last Fill, for callers to
        /// read.
        /// </summary>
        internal float Height;
        internal int Lines;
        internal bool Overflow;
        internal float BodySize;

        internal static GuideCardView Build(RectTransform layer, string name, List<TMP_Text> texts)
        {
            GuideCardView view = new GuideCardView();
            view.Root = GuideUi.Node(layer, name, Vector2.zero);
            // A placeholder height; Fill sets the real one.
            GuideUi.Sized(view.Root, Width, 100f);
            view.group = GuideUi.Group(view.Root);
            GuideUi.Plate(view.Root);

            RectTransform badge = GuideUi.Hung(view.Root, "Badge");
            // Offsets are measured down from the card's top, so they are negative: the badge sits
            // at (8, -7).
            GuideUi.At(badge, Pad - 2f, -(PadTop - 1f));
            GuideUi.Sized(badge, BadgeSize, BadgeSize);
            GuideUi.Picture(badge, null, GuideUi.Yellow, Image.Type.Simple);
            view.number = GuideUi.WordsOn(GuideUi.Stretched(badge, "Number"), 11f, true,
                                          GuideUi.BadgeInk, TextAlignmentOptions.Center, texts);

            view.title = GuideUi.Words(view.Root, "Title", TitleSize, true, GuideUi.TitleInk,
                                       TextAlignmentOptions.TopLeft, texts);
            view.title.enableWordWrapping = true;

            view.row = GuideUi.Hung(view.Root, "Diagram");
            // All six caps are built up front, so Fill only reuses and hides them and never
            // creates objects.
            for (int i = 0; i < MostCaps; i++)
                view.caps[i] = GuideCapView.Build(view.row, "Cap" + i, texts);
            // The timeline shares the row with the caps, because a timed card draws its starting
            // key with caps[0].
            view.timeline = GuideTimelineView.Build(view.row, texts);

            view.body = GuideUi.Words(view.Root, "Body", BodySizes[0], false, GuideUi.Ink,
                                      TextAlignmentOptions.TopLeft, texts);
            view.body.enableWordWrapping = true;

            view.tryBox = GuideUi.Picture(GuideUi.Hung(view.Root, "TryBox"), GuideSprites.Frame(),
                                          GuideUi.Yellow, Image.Type.Sliced);
            GuideUi.Sized(view.tryBox.rectTransform, 12f, 12f);
            view.tryTick = GuideUi.Picture(GuideUi.Hung(view.Root, "TryTick"), GuideSprites.Tick(),
                                           GuideUi.Yellow, Image.Type.Simple);
            GuideUi.Sized(view.tryTick.rectTransform, BadgeSize - 3f, BadgeSize - 3f);
            view.tryWords = GuideUi.Words(view.Root, "Try", 10.5f, false, GuideUi.Ink,
                                          TextAlignmentOptions.TopLeft, texts);
            // Truncated so the try text stays on the single 16-unit line that Fill gives it.
            view.tryWords.overflowMode = TextOverflowModes.Truncate;

            view.note = GuideUi.Words(view.Root, "Note", 9f, false, GuideUi.Dim,
                                      TextAlignmentOptions.TopRight, texts);
            return view;
        }

        // Lay everything out and return the height to put under this card.
        internal float Fill(HUD hud, GuideCard card, string numberText, string titleText,
                            string bodyText, string tryText, string noteText, bool ticked)
        {
            // Distance from the card's top to the next free spot.
            float y = PadTop;

            GuideUi.Say(number, numberText);
            RectTransform titleRect = title.rectTransform;
            GuideUi.At(titleRect, TitleLeft, -y);
            // A provisional 60-unit height, used only while the title is measured.
            GuideUi.Sized(titleRect, Width - TitleLeft - Pad, 60f);
            GuideUi.Say(title, titleText);
            title.ForceMeshUpdate();
            // At least the badge's height, so a one-line title still clears the badge: a preferred
            // height of 15.2 becomes 16, then 18.
            float titleH = UnityEngine.Mathf.Max(BadgeSize, UnityEngine.Mathf.Ceil(title.preferredHeight));
            GuideUi.Sized(titleRect, Width - TitleLeft - Pad, titleH);
            y += titleH + Gap;

            // FillDiagram returns the diagram's height plus its gap, or 0 when there is no
            // diagram.
            y += FillDiagram(hud, card, y);

            bool hasBody = !string.IsNullOrEmpty(bodyText);
            GuideUi.Shown(body, hasBody);
            // Reset first, so a card without a body reports 0 lines, no overflow and the largest
            // size.
            Lines = 0;
            Overflow = false;
            BodySize = BodySizes[0];
            if (hasBody)
            {
                RectTransform bodyRect = body.rectTransform;
                GuideUi.At(bodyRect, Pad, -y);
                // A tall area, so line counting is not cut short.
                GuideUi.Sized(bodyRect, Inner, 400f);
                GuideUi.Say(body, bodyText);
                // Tries 11.5, then 10.75, then 10, and stops at the first size that gives 3 lines
                // or fewer; if none fits, the size stays at 10.
                for (int i = 0; i < BodySizes.Length; i++)
                {
                    GuideUi.Sized(body, BodySizes[i]);
                    BodySize = BodySizes[i];
                    body.ForceMeshUpdate();
                    Lines = body.textInfo.lineCount;
                    if (Lines <= BodyLines) break;
                }
                Overflow = Lines > BodyLines;
                // Rounded up plus one unit: a preferred height of 41.3 gives 43, and y then grows
                // by 43 + 4.
                float bodyH = UnityEngine.Mathf.Ceil(body.preferredHeight) + 1f;
                GuideUi.Sized(bodyRect, Inner, bodyH);
                y += bodyH + Gap - 1f;
            }

            bool hasTry = !string.IsNullOrEmpty(tryText);
            GuideUi.Shown(tryBox, hasTry);
            GuideUi.Shown(tryWords, hasTry);
            if (hasTry)
            {
                // The box sits 2 units lower than the line's top, the tick 1 unit left of the
                // padding, and the text 19 units in, past both.
                GuideUi.At(tryBox.rectTransform, Pad, -(y + 2f));
                GuideUi.At(tryTick.rectTransform, Pad - 1f, -y);
                GuideUi.At(tryWords.rectTransform, Pad + 19f, -y);
                GuideUi.Sized(tryWords.rectTransform, Inner - 19f, 16f);
                GuideUi.Say(tryWords, tryText);
                // The try row takes the badge's height, 18.
                y += BadgeSize;
            }
            // Runs even with no try line, so a tick and yellow text left over from an earlier card
            // are cleared.
            Tick(hasTry && ticked);

            bool hasNote = !string.IsNullOrEmpty(noteText);
            GuideUi.Shown(note, hasNote);
            if (hasNote)
            {
                GuideUi.At(note.rectTransform, Pad, -y);
                GuideUi.Sized(note.rectTransform, Inner, 13f);
                GuideUi.Say(note, noteText);
                // Note height 13 plus a gap of 1.
                y += 14f;
            }

            y += PadBottom;
            // Example: an 18-unit title with nothing else gives 8 + 18 + 5 = 31, then 31 + 8 = 39.
            Height = UnityEngine.Mathf.Ceil(y);
            GuideUi.Sized(Root, Width, Height);
            return Height;
        }

        // The key caps in a row, or the timeline with the key that starts it,
        // scaled down to fit the inner width. A pressed key shows its label.
        float FillDiagram(HUD hud, GuideCard card, float y)
        {
            // Null Caps counts as no keys.
            GuideCap[] keys = card.Caps ?? new GuideCap[0];
            bool timed = card.Timeline != null;
            // A timeline wins over caps when a card has both.
            int count = timed ? 0 : UnityEngine.Mathf.Min(keys.Length, MostCaps);
            // Nothing to draw: hide everything and return 0, so Fill adds no gap.
            if (!timed && count == 0)
            {
                for (int i = 0; i < MostCaps; i++) caps[i].Hide();
                timeline.Hide();
                return 0f;
            }

            float capSize;
            float width;
            if (timed)
            {
                // The starting key on the left, the chart across the rest of the width.
                GuideKey scored = card.Timeline.Key;
                // None and Literal have no key cap to draw, so the chart starts at x = 0 and takes
                // the full width.
                bool hasKey = scored != GuideKey.None && scored != GuideKey.Literal;
                float keySize = 0f;
                float chartLeft = 0f;
                if (hasKey)
                {
                    // The cap shows the key's label only while the key is pressed; caps[0].Fill
                    // returns the width the cap used.
                    keySize = caps[0].Fill(GuideCap.Tap(scored),
                                           GuideUi.IsPressed(scored) ? GuideUi.KeyLabel(hud, scored) : string.Empty, true);
                    GuideUi.At(caps[0].Root, 0f, 0f);
                    GuideUi.Sized(caps[0].Root, keySize, GuideTimelineView.RowHeight);
                    // The chart starts 6 units past the key cap.
                    chartLeft = keySize + 6f;
                }
                // Every cap after the key is hidden, and all of them when there is no key.
                for (int i = hasKey ? 1 : 0; i < MostCaps; i++) caps[i].Hide();

                // The timeline returns its row height; width is Inner, so the scale stays 1.
                capSize = timeline.Fill(hud, card.Timeline, chartLeft, Inner - chartLeft);
                width = Inner;
            }
            else
            {
                timeline.Hide();
                bool hasCaption = false;
                // If any shown cap has a caption, every cap uses the captioned row height, so the
                // row stays even.
                for (int i = 0; i < count; i++)
                    hasCaption |= !string.IsNullOrEmpty(keys[i].Caption);
                capSize = hasCaption ? GuideCapView.CaptionedRowHeight : GuideCapView.RowHeight;

                float total = 0f;
                for (int i = 0; i < MostCaps; i++)
                {
                    if (i >= count) { caps[i].Hide(); continue; }
                    GuideCap cap = keys[i];
                    cap.Literal = GuideUi.Resolved(hud, cap.Literal);
                    cap.Caption = GuideUi.Resolved(hud, cap.Caption);
                    GuideKey pressing = cap.Key;
                    float w = caps[i].Fill(cap, GuideUi.IsPressed(pressing) ? GuideUi.KeyLabel(hud, pressing) : string.Empty, i == 0);
                    GuideUi.At(caps[i].Root, total, 0f);
                    GuideUi.Sized(caps[i].Root, w, capSize);
                    // Caps are spaced 4 apart; three 40-wide caps give total 132, and the trailing
                    // 4 is dropped, giving 128.
                    total += w + 4f;
                }
                width = UnityEngine.Mathf.Max(0f, total - 4f);
            }

            // A 450-wide row gets scale 360 / 450 = 0.8 and reports capSize * 0.8 + 5.
            float scale = width > Inner ? Inner / width : 1f;
            GuideUi.At(row, Pad, -y);
            // At least Inner wide, so a short row still spans the card.
            GuideUi.Sized(row, UnityEngine.Mathf.Max(width, Inner), capSize);
            GuideUi.Scaled(row, scale);
            return capSize * scale + Gap;
        }

        // The tick shows and the try line turns yellow once the step is done.
        internal void Tick(bool ticked)
        {
            // Checks tryWords.enabled, so a card without a try line never shows the tick.
            GuideUi.Shown(tryTick, ticked && tryWords.enabled);
            GuideUi.Paint(tryWords, ticked ? GuideUi.Yellow : GuideUi.Ink);
        }

        internal void Place(Vector2 bottomLeft, float scale)
        {
            GuideUi.At(Root, bottomLeft);
            GuideUi.Scaled(Root, scale);
            // Shows the card by fading it in; Hide fades it out without moving it.
            GuideUi.Alpha(group, 1f);
        }

        internal void Hide() => GuideUi.Alpha(group, 0f);
    }
}
