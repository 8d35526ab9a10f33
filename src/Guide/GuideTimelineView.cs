/*
 * Draws a timeline row: a rounded track with shaded zones, plus tick marks whose labels sit below
 * it. Build makes every graphic up front, and Fill maps each zone's and mark's time onto the given
 * pixel width as a fraction of the timeline's length, then lays out the labels. After placing the
 * labels, Fill checks every pair for overlap and decides on one of two row heights. The two label
 * arrays are scratch space shared between the placing pass and the overlap pass.
 */
using System;
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
    {
        /*
         * The static picture of a timeline, built once and reused. It always owns six marks and
         * four zones, but only the current timeline's are shown. Tick labels are centered below
         * each tick, bounded to the row, and every second one drops a line when any two of them
         * would otherwise overlap.
         */
        internal sealed class GuideTimelineView
        {
            internal const float RowHeight = 34f;
            internal const int MostMarks = 6;
            internal const int MostZones = 4;
            private const float TrackHeight = 18f;
            /// <summary>
            /// Every tick label gets a 70-wide box with top-centre alignment, so a label's centre
            /// is always its box's left plus 35.
            /// </summary>
            private const float TickLabelWidth = 70f;
            private const float LabelRow = 10f;
            private const float LabelGap = 3f;

            /// <summary>
            /// The root is hung from the row's top-left, so the negative y values used in Fill run
            /// downward.
            /// </summary>
            private RectTransform root = null!;
            private CanvasGroup group = null!;
            private RectTransform track = null!;
            private readonly float[] labelLefts = new float[MostMarks];
            private readonly float[] labelWidths = new float[MostMarks];
            private readonly Image[] zones = new Image[MostZones];
            private readonly TextMeshProUGUI[] zoneWords = new TextMeshProUGUI[MostZones];
            private readonly Image[] ticks = new Image[MostMarks];
            private readonly TextMeshProUGUI[] tickWords = new TextMeshProUGUI[MostMarks];

            internal static GuideTimelineView Build(RectTransform row, List<TMP_Text> texts)
            {
                var view = new GuideTimelineView();
                view.root = GuideUi.Hung(row, "Timeline");
                view.group = GuideUi.Group(view.root);
                view.track = GuideUi.Hung(view.root, "Track");
                // Zones are made before the rim and their words after it, so by sibling order the
                // rim draws over the zones and the words draw over the rim.
                GuideUi.Picture(view.track, GuideSprites.RoundBox(), GuideUi.TrackFill, Image.Type.Sliced);
                for (int i = 0; i < MostZones; i++)
                {
                    view.zones[i] = GuideUi.Picture(GuideUi.Hung(view.track, "Zone" + i), null!, GuideUi.Zone, Image.Type.Simple);
                }

                GuideUi.Picture(GuideUi.Stretched(view.track, "Rim"), GuideSprites.RoundRim(), GuideUi.TrackRim, Image.Type.Sliced);
                for (int i = 0; i < MostZones; i++)
                {
                    view.zoneWords[i] = GuideUi.Words(view.track, "ZoneWords" + i, 8f, false, GuideUi.Ink, TextAlignmentOptions.Center, texts);
                    view.zoneWords[i]!.overflowMode = TextOverflowModes.Ellipsis;
                }

                for (int i = 0; i < MostMarks; i++)
                {
                    view.ticks[i] = GuideUi.Picture(GuideUi.Hung(view.root, "Tick" + i), null!, GuideUi.Yellow, Image.Type.Simple);
                    view.tickWords[i] = GuideUi.Words(view.root, "TickWords" + i, 8.5f, false, GuideUi.Dim, TextAlignmentOptions.Top, texts);
                }

                return view;
            }

            /*
             * Places the picture to span `width` and returns the row's own height, which a second
             * tick row adds to.
             */
            internal float Fill(HUD? hud, GuideTimeline timeline, float left, float width)
            {
                GuideUi.Alpha(group, 1f);
                GuideUi.At(root, left, 0f);
                GuideUi.At(track, 0f, 0f);
                GuideUi.Sized(track, width, TrackHeight);
                // A zero or negative length is treated as 1, so the divisions below never divide
                // by zero.
                float length = timeline.Length > 0f ? timeline.Length : 1f;
                var zoneList = timeline.Zones ?? Array.Empty<GuideZone>();
                for (int i = 0; i < MostZones; i++)
                {
                    bool has = i < zoneList.Length;
                    // Example: length 2, width 200, and a zone from 0.5 to 1.5 gives begin 50 and
                    // end 150. Times outside the length clamp to the track's ends.
                    float begin = has ? Mathf.Clamp01(zoneList[i].From / length) * width : 0f;
                    float end = has ? Mathf.Clamp01(zoneList[i].To / length) * width : 0f;
                    // A zone narrower than one pixel is hidden together with its words.
                    has = has && (end - begin) >= 1f;
                    GuideUi.Shown(zones[i], has);
                    GuideUi.Shown(zoneWords[i], has);
                    if (!has) continue;
                    GuideUi.Paint(zones[i], zoneList[i].Warn ? GuideUi.WarnZone : GuideUi.Zone);
                    GuideUi.At(zones[i].rectTransform, begin, -2f);
                    GuideUi.Sized(zones[i].rectTransform, end - begin, 14f);
                    GuideUi.Say(zoneWords[i], GuideUi.Resolved(hud, zoneList[i].Label));
                    GuideUi.Paint(zoneWords[i], zoneList[i].Warn ? Color.white : GuideUi.Ink);
                    GuideUi.At(zoneWords[i].rectTransform, begin + 1f, 0f);
                    // The words are inset one pixel on each side of the zone, and the ellipsis set
                    // in Build cuts off any text longer than that.
                    GuideUi.Sized(zoneWords[i].rectTransform, end - begin - 2f, TrackHeight);
                }

                var markList = timeline.Marks ?? Array.Empty<GuideMark>();
                int count = Mathf.Min(markList.Length, MostMarks);
                for (int i = 0; i < MostMarks; i++)
                {
                    bool show = i < count;
                    GuideUi.Shown(ticks[i], show);
                    GuideUi.Shown(tickWords[i], show);
                    if (!show) continue;
                    float tick = Mathf.Clamp01(markList[i].At / length) * width;
                    // A 1.5-wide tick is centred on its time and runs 4 below the 18-tall track.
                    GuideUi.At(ticks[i].rectTransform, tick - 0.75f, 0f);
                    GuideUi.Sized(ticks[i].rectTransform, 1.5f, 22f);
                    GuideUi.Say(tickWords[i], GuideUi.Resolved(hud, markList[i].Label));
                    // The label box may reach left past the root as far as the row's own left edge
                    // (-left), but never past the track's right end. Example: tick 10 with left 30
                    // gives 10 − 35 = −25, which stays inside the −30 lower bound.
                    labelLefts[i] = Mathf.Clamp(tick - TickLabelWidth * 0.5f, -left, width - TickLabelWidth);
                    labelWidths[i] = GuideUi.Wide(tickWords[i], tickWords[i]!.text);
                }

                bool stacked = false;
                for (int i = 0; i < count && !stacked; i++)
                {
                    for (int j = i + 1; j < count && !stacked; j++)
                    {
                        // Two labels overlap when their centres are closer than half their summed
                        // text widths plus a 3 gap. A single clash is enough for every odd-indexed
                        // label to drop.
                        stacked = Mathf.Abs(labelLefts[i] - labelLefts[j]) < (labelWidths[i] + labelWidths[j]) * 0.5f + LabelGap;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    float drop = stacked && (i & 1) == 1 ? LabelRow : 0f;
                    GuideUi.At(tickWords[i].rectTransform, labelLefts[i], -(TrackHeight + 4f + drop));
                    GuideUi.Sized(tickWords[i].rectTransform, TickLabelWidth, 11f);
                }

                // A stacked row is 18 + 4 + 10 + 12 = 44 tall; otherwise it is the 34 of
                // RowHeight.
                float height = stacked ? TrackHeight + 4f + LabelRow + 12f : RowHeight;
                GuideUi.Sized(root, width, height);
                return height;
            }

            /// <summary>
            /// Hide only fades the group; the next Fill restores alpha 1.
            /// </summary>
            internal void Hide() => GuideUi.Alpha(group, 0f);
        }
    }
