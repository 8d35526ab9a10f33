/*
 * Lays out up to three guide cards beside a HUD corner and finds, for each card with an on-screen
 * target, an arrow from the card's edge to just outside that target, made only of level and
 * upright legs. Solve runs one fixed pipeline over static arrays. Frame checks the request and
 * derives the corner, keep-out and ceiling. Classify and the membership steps give each card a
 * role and one of two columns, and the packing steps place the rectangles. Route generates
 * candidate paths per card and searches for a mutually clear set over several column A orders,
 * then Verify re-checks the kept arrows and Write copies them out. Each step reads state the one
 * before wrote, so one solve must finish before another starts, and an unusable request or any
 * exception yields Fallback's plain stack of badge-only cards instead.
 */
using System;

namespace GojoSatoruMod.Guide
{
    // The guide overlay's geometry: where its cards go and which path each arrow
    // takes from its card to its target. No Unity types.
    internal static class GuideLayout
    {
        // Why the last solve fell back.
        internal static string LastFallback;

        // Every size below is a pixel length and is multiplied by the sizing scale
        // when it is used. Scales outside 0.5 .. 2.0 are clamped.
        private const float CardGap = 6f, ColumnAInset = 52f, ChannelStep = 8f,
            RoofGap = 24f, KeepOutGap = 12f, LeftGap = 12f;
        /// <summary>
        /// Standoff is how far an arrow's tip stops short of its target's edge. Clearance is the
        /// margin a leg keeps from cards, the header, the panel and obstacles. Crossing and
        /// Parallel are the spacings Apart requires between two arrows, and ExitInset is how far
        /// inside a card's edge a path may leave it.
        /// </summary>
        private const float Standoff = 4f, Clearance = 3f, BracketClearance = 6f,
            Crossing = 4f, Parallel = 6f, ExitInset = 8f;
        /// <summary>
        /// Near lanes lie FirstLane beyond the tip's level, then LaneStep further per step; with s
        /// = 1 they sit 12, 21, 30 and 39 pixels out. Roof lanes also stay at least RoofLane under
        /// the corner and are RoofStep apart.
        /// </summary>
        private const float FirstLane = 12f, LaneStep = 9f, RoofLane = 8f, RoofStep = 7f,
            MarginLane = 24f;
        // The shortest leg, the shortest last leg, and how far in from the card's
        // side a path leaving its top or bottom edge starts.
        private const float MinLeg = 6f, MinLastLeg = 10f, BottomExit = 20f;
        private const float TopMargin = 24f;
        // The channel just right of a card that stands against the run panel.
        private const float PanelChannel = 7.5f;
        /// <summary>
        /// Only the first MaxCards cards are laid out, and any later ones come back deferred. A
        /// path holds at most MaxPoints points, so four legs, and a card keeps at most
        /// MaxCandidates paths. The flat per-card arrays below are indexed by card times these
        /// sizes.
        /// </summary>
        private const int MaxCards = 3, MaxCandidates = 96, MaxPoints = 5,
            MaxApproaches = 4;
        // Where a card's arrow enters its target, and what kind of lane it runs on.
        private const byte EntryBelow = 0, EntryAbove = 1, EntryLeft = 2,
            EntryRight = 3;
        /// <summary>
        /// The entry names give where the tip ends: EntryBelow ends above the target's top and
        /// moves down, EntryAbove ends under its bottom, EntryLeft ends left of its left edge and
        /// EntryRight right of its right edge.
        /// </summary>
        private const byte LanesNear = 0, LanesRoof = 1;
        // What the layouter decides a card is.
        private const int RoleSkip = 0, RoleKeyless = 1;
        /// <summary>
        /// RoleSkip marks a null card slot. ChooseDrop turns RoleStrip into RoleDrop or
        /// RoleCornerA, and Members turns a RoleCornerA card that does not fit column A into
        /// RoleCornerB.
        /// </summary>
        private const int RoleCornerA = 2, RoleStrip = 3, RoleDrop = 4,
            RoleCornerB = 5, RoleFree = 6;
        private const int ColumnNone = 0, ColumnA = 1, ColumnB = 2;
        /// <summary>
        /// Codes below 100 name one cause. The bases 100, 200, 300 and 1000 have the index of the
        /// card, target, arrow or obstacle met added to them, so Describe must test the bases from
        /// the largest down; 1002 is obstacle 2 and 301 is the arrow of the second card.
        /// </summary>
        private const int ReasonScreen = 1, ReasonShape = 2, ReasonShort = 3,
            ReasonKeepOut = 4, ReasonHeader = 5, ReasonOwnTarget = 6,
            ReasonNoRoute = 7, ReasonPanel = 8, ReasonCard = 100,
            ReasonTarget = 200, ReasonArrow = 300, ReasonObstacle = 1000;
        private static readonly Box[] NoBoxes = new Box[0];
        // The six ways three cards can stand, tried in order; two cards use two orders.
        private static readonly int[][] Orders3 = new int[][]
        {
            new int[]{0, 1, 2}, new int[]{0, 2, 1}, new int[]{1, 0, 2},
            new int[]{1, 2, 0}, new int[]{2, 0, 1}, new int[]{2, 1, 0}
        };
        private static readonly int[][] Orders2 = new int[][]
        {
            new int[]{0, 1}, new int[]{1, 0}
        };

        // Inputs and sizing, written once per solve.
        private static float s;
        /// <summary>
        /// CardWidth and HeaderHeight from the request are used as given, in pixels; only their
        /// defaults are multiplied by the scale.
        /// </summary>
        private static float cardWidth, headerHeight;
        /// <summary>
        /// corner is the request's corner after Frame grows it over neighbouring obstacles;
        /// leftCorner is read only while leftValid holds.
        /// </summary>
        private static Box screen, corner, leftCorner, keepOut;
        private static bool leftValid;
        /// <summary>
        /// ceiling is the bottom limit for both columns unless column B is relocated; an unusable
        /// one becomes the screen's bottom.
        /// </summary>
        private static float ceiling;
        /// <summary>
        /// Columns may synthesise panel from the space below the ceiling, and it is read only while
        /// panelValid holds.
        /// </summary>
        private static Box panel;
        private static bool panelValid;
        private static Box[] obstacles = NoBoxes;

        // The columns. Each is one contiguous free span.
        private static Box columnA, columnB;
        /// <summary>
        /// Set only when column A has at least 40 pixels (times the scale) of free height. When it
        /// is false no card joins column A, though columnA is still assigned.
        /// </summary>
        private static bool columnAExists;
        /// <summary>
        /// Column B's header strip is placed by StackB; Check keeps paths off it only when it is
        /// non-empty.
        /// </summary>
        private static Box header;
        /// <summary>
        /// cardCount is the number of cards handled, at most MaxCards; countA and countB are how
        /// many stand in each column.
        /// </summary>
        private static int cardCount, countA, countB;

        // One entry per card: class, column, rectangle, arrow and why.
        private static readonly int[] role = new int[MaxCards], classRole = new int[MaxCards],
            column = new int[MaxCards];
        /// <summary>
        /// routeable marks a card whose target lies on the screen; deferred marks one that Members
        /// dropped from column B for want of room.
        /// </summary>
        private static readonly bool[] routeable = new bool[MaxCards], deferred = new bool[MaxCards];
        private static readonly float[] height = new float[MaxCards];
        /// <summary>
        /// rect holds the rectangles of the attempt in progress, while finalRect holds those of the
        /// best attempt so far.
        /// </summary>
        private static readonly Box[] rect = new Box[MaxCards], target = new Box[MaxCards];
        private static readonly TargetClass[] targetClass = new TargetClass[MaxCards];
        /// <summary>
        /// Both are flattened as card * MaxApproaches + rank, where rank 0 is the entry tried
        /// first.
        /// </summary>
        private static readonly byte[] approachEntry = new byte[MaxApproaches * MaxCards],
            approachLanes = new byte[MaxApproaches * MaxCards];
        private static readonly int[] approachCount = new int[MaxCards];
        /// <summary>
        /// The y a column A card is centred on. It is the first lane for a top or bottom entry and
        /// the target's centre otherwise, and Adapt may move it between the two attempts of an
        /// order.
        /// </summary>
        private static readonly float[] nominal = new float[MaxCards];
        /// <summary>
        /// The lane index Vertical tries first, so that cards sharing a lane do not compete for the
        /// same one.
        /// </summary>
        private static readonly int[] preferredLane = new int[MaxCards];
        /// <summary>
        /// sortedA is column A in SortA's order, orderA is the permutation of it the current
        /// attempt uses, and orderB is column B from top to bottom.
        /// </summary>
        private static readonly int[] orderA = new int[MaxCards], sortedA = new int[MaxCards],
            orderB = new int[MaxCards];
        // Every path a card can take, generated once in a fixed order. Its first
        // point is the card's exit on its edge.
        private static readonly float[] candidateX = new float[MaxCards * MaxCandidates * MaxPoints],
            candidateY = new float[MaxCards * MaxCandidates * MaxPoints];
        /// <summary>
        /// candidatePoints is indexed by card * MaxCandidates + candidate. firstReason keeps a
        /// card's first rejection, which is reported when the card ends with no candidates.
        /// </summary>
        private static readonly int[] candidatePoints = new int[MaxCards * MaxCandidates],
            candidateCount = new int[MaxCards], firstReason = new int[MaxCards],
            tried = new int[MaxCards];
        /// <summary>
        /// The approach rank that produced each candidate, read by Adapt.
        /// </summary>
        private static readonly byte[] candidateApproach = new byte[MaxCards * MaxCandidates];
        /// <summary>
        /// Whether two candidates are apart, cached for one search: 0 is unknown, 1 apart and -1
        /// clashing. Compatible builds the key.
        /// </summary>
        private static readonly sbyte[] memo = new sbyte[MaxCards * MaxCards * MaxCandidates * MaxCandidates];
        /// <summary>
        /// Indexed by search depth: the card at that depth, the candidate tried now, and the
        /// candidate of the best set, with -1 meaning no arrow.
        /// </summary>
        private static readonly int[] searchCard = new int[MaxCards], current = new int[MaxCards],
            chosen = new int[MaxCards];
        /// <summary>
        /// approachNow is the rank Generate is working on and is stamped on each candidate.
        /// chosenArrows is the arrow count of the best set, and searchDone stops the search once
        /// every card has an arrow.
        /// </summary>
        private static int approachNow, searchCount, chosenArrows;
        private static bool searchDone;
        // The kept result of the routing attempts.
        private static readonly Box[] finalRect = new Box[MaxCards];
        private static readonly int[] finalPoints = new int[MaxCards],
            finalReason = new int[MaxCards];
        /// <summary>
        /// firstNominal keeps the nominals from Approaches so that every order starts from them;
        /// finalX and finalY hold the kept arrows, with MaxPoints slots per card.
        /// </summary>
        private static readonly float[] firstNominal = new float[MaxCards],
            finalX = new float[MaxCards * MaxPoints], finalY = new float[MaxCards * MaxPoints];
        /// <summary>
        /// Arrow and leg counts of the kept attempt, which Attempt compares against.
        /// </summary>
        private static int finalArrows, finalLegs;

        // Scratch for generation.
        private static readonly float[] pointX = new float[MaxPoints], pointY = new float[MaxPoints],
            entries = new float[4], lanes = new float[8], jogs = new float[16];

        /// <summary>
        /// A rectangle in screen pixels with y growing downward, so Y0 is its top edge.
        /// </summary>
        internal struct Box
        {
            internal float X0, Y0, X1, Y1;
            internal Box(float x0, float y0, float x1, float y1)
            {
                X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
            }
            internal float Width { get { return X1 - X0; } }
            internal float Height { get { return Y1 - Y0; } }
            internal float CentreX { get { return (X0 + X1) * 0.5f; } }
            internal float CentreY { get { return (Y0 + Y1) * 0.5f; } }
            /// <summary>
            /// A zero-size box counts as empty, so the default Box is empty.
            /// </summary>
            internal bool Empty { get { return X1 <= X0 || Y1 <= Y0; } }
        }

        internal struct Point
        {
            internal float X, Y;
            internal Point(float x, float y) { X = x; Y = y; }
        }

        /// <summary>
        /// One card to place. Target and Class are only read when HasTarget is set, and a height
        /// that is not positive and finite is replaced by 24 pixels times the scale.
        /// </summary>
        internal sealed class CardIn
        {
            internal float Height;
            internal bool HasTarget;
            internal Box Target;
            internal TargetClass Class;
        }

        /// <summary>
        /// SkillRow, EnergyBar, Stance and LeftCluster cards aim for column A, and StripRow cards
        /// may become the drop card. Every other class, None included, makes a free card in column
        /// B.
        /// </summary>
        internal enum TargetClass
        {
            None, SkillRow, EnergyBar, StripRow, Stance, LeftCluster, Centre, Other
        }

        /// <summary>
        /// Screen must be finite and non-empty, or the whole request falls back; any other box that
        /// is not usable is replaced by a default. Scale is clamped to 0.5 .. 2.
        /// </summary>
        internal sealed class Request
        {
            internal Box Screen, Corner, LeftCorner;
            internal float Ceiling;
            internal Box KeepOut, RunPanel;
            internal float Scale = 1f, CardWidth = 380f, HeaderHeight = 26f;
            internal Box[] Obstacles = new Box[0];
            internal CardIn[] Cards = new CardIn[0];
        }

        /// <summary>
        /// A deferred card gets no rectangle. BadgeOnly comes with a Failure text when a card has a
        /// target but no arrow was kept; a card with no target gets a rectangle and neither.
        /// </summary>
        internal sealed class CardOut
        {
            internal Box Rect;
            internal bool BadgeOnly;
            internal string Failure;
            internal bool Deferred;
            internal Point[] Arrow = new Point[0];
        }

        /// <summary>
        /// Header is column B's header strip. Cards has one entry per input card in the same order,
        /// including those past MaxCards.
        /// </summary>
        internal sealed class Result
        {
            internal Box Header;
            internal CardOut[] Cards = new CardOut[0];
        }

        // Lays out the cards and their arrows. Any problem falls back to a fixed
        // column of badge-only cards with no arrows.
        internal static Result Solve(Request request)
        {
            // Cleared first, so that a null value afterwards means Work produced the result.
            LastFallback = null;
            try
            {
                // Work returns either a complete result or null; it never falls back by itself.
                Result result = Work(request);
                if (result != null) return result;
                // Work returns null only when the request is null or its screen is unusable.
                LastFallback = "unusable request";
            }
            catch (Exception error)
            {
                // Fallback reads only the request, never the static fields Work may have left half
                // written.
                LastFallback = error.GetType().Name + ": " + error.Message;
            }
            return Fallback(request);
        }

        /// <summary>
        /// Each step below reads fields the previous one wrote. The columns need the targets
        /// Classify records, membership needs the columns, packing needs the approaches, and
        /// routing needs the packed rectangles and the header.
        /// </summary>
        private static Result Work(Request request)
        {
            if (request == null || !Frame(request)) return null;
            CardIn[] cards = request.Cards ?? new CardIn[0];
            int given = cards.Length;
            Result result = new Result { Cards = new CardOut[given] };
            for (int i = 0; i < given; i++) result.Cards[i] = new CardOut();
            cardCount = given < MaxCards ? given : MaxCards;
            // Cards past MaxCards are marked deferred here and never touched again, since every
            // later loop over the result stops at cardCount.
            for (int i = MaxCards; i < given; i++) result.Cards[i].Deferred = true;

            Classify(cards, result);
            Columns();
            // Membership changes the roles it hands out, so keep the classes to
            // restore them if column B moves.
            for (int i = 0; i < MaxCards; i++) classRole[i] = role[i];
            // Relocate tests the roles ChooseDrop and Members produce. After a move, both run
            // again from the saved classes, because ChooseDrop's test and Members' fit depend on
            // column B's new bounds.
            ChooseDrop();
            Members();
            if (Relocate())
            {
                for (int i = 0; i < MaxCards; i++) role[i] = classRole[i];
                ChooseDrop();
                Members();
            }
            // Only cards that have a column and an on-screen target get entries and a nominal;
            // other cards keep zero approaches.
            for (int i = 0; i < cardCount; i++)
                if (column[i] != ColumnNone && routeable[i]) Approaches(i);
            SortA();
            PackB();
            // Route needs column B's rectangles and the header, which PackB leaves in finalRect
            // and header.
            Route();
            // Verify runs after Route has copied the kept rectangles back into rect, which Check
            // reads.
            Verify();
            Write(result);
            return result;
        }

        // --- Frame ------------------------------------------------------------

        private static bool Frame(Request request)
        {
            // A scale that is missing, zero or negative becomes 1, and any other is clamped, so 3
            // becomes 2 and 0.2 becomes 0.5.
            s = request.Scale;
            if (!Finite(s) || s <= 0f) s = 1f;
            s = Clamp(s, 0.5f, 2f);
            screen = request.Screen;
            // Nothing can be placed without a usable screen, so Work returns null and Solve falls
            // back.
            if (!Sane(screen)) return false;
            cardWidth = request.CardWidth;
            if (!Finite(cardWidth) || cardWidth <= 0f) cardWidth = 380f * s;
            // Because a card is never wider than the screen, column B, which is shifted right to
            // keep a card's width, stays on the screen.
            cardWidth = Min(cardWidth, screen.Width);
            headerHeight = request.HeaderHeight;
            // A zero header height is allowed; only a negative or non-finite one gets the default.
            if (!Finite(headerHeight) || headerHeight < 0f) headerHeight = 26f * s;
            obstacles = request.Obstacles ?? NoBoxes;
            corner = request.Corner;
            if (!Sane(corner))
            {
                // The default corner is a 1 by 1 box 5% in from the screen's right and top edges.
                // On a 0,0 to 1920,1080 screen it runs from 1823,54 to 1824,55.
                float x1 = screen.X1 - 0.05f * screen.Width;
                float y0 = screen.Y0 + 0.05f * screen.Height;
                corner = new Box(x1 - 1f, y0, x1, y0 + 1f);
            }
            // Obstacles on the right half that touch the corner's left side or
            // hang just below it are taken into the corner; two passes let a
            // grown corner take in the next.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < obstacles.Length; i++)
                {
                    Box o = obstacles[i];
                    // Only obstacles that start at or right of the screen's centre can join the
                    // corner.
                    if (!Sane(o) || o.X0 < screen.CentreX) continue;
                    // An obstacle level with the corner that starts left of it, and whose right
                    // edge comes within 60 pixels (times the scale) of the corner's left edge,
                    // moves that edge out to its own. With corner X0 = 1500 and s = 1, a box from
                    // 1300 to 1460 is taken in, but one ending at 1430 is not.
                    if (o.Y0 < corner.Y1 && o.Y1 > corner.Y0 && o.X0 < corner.X0
                        && o.X1 > corner.X0 - 60f * s)
                        corner.X0 = o.X0;
                    // An obstacle across the corner's width, whose top lies within the corner or
                    // up to 24 pixels (times the scale) below it and which reaches further down,
                    // pulls the corner's bottom to its own.
                    if (o.X0 < corner.X1 && o.X1 > corner.X0 && o.Y0 >= corner.Y0
                        && o.Y0 < corner.Y1 + 24f * s && o.Y1 > corner.Y1)
                        corner.Y1 = o.Y1;
                }
            leftCorner = request.LeftCorner;
            leftValid = Sane(leftCorner);
            keepOut = request.KeepOut;
            if (!Sane(keepOut))
            {
                // The default keep-out is a fixed 480 by 320 box at the screen's centre and is not
                // scaled.
                keepOut = new Box(screen.CentreX - 240f, screen.CentreY - 160f,
                    screen.CentreX + 240f, screen.CentreY + 160f);
            }
            ceiling = request.Ceiling;
            // A ceiling that is unusable, or that lies below the screen's bottom, becomes the
            // screen's bottom.
            if (!Finite(ceiling) || ceiling <= 0f || ceiling > screen.Y1) ceiling = screen.Y1;
            panel = request.RunPanel;
            // A panel wholly off the screen is treated as absent.
            panelValid = Sane(panel) && Overlaps(panel, screen, 0f);
            return true;
        }

        // Gives every card its height and a role from its target's class. A card
        // with no usable target is keyless and never routed.
        private static void Classify(CardIn[] cards, Result result)
        {
            // All three slots are reset, not only cardCount of them, because the arrays are static
            // and would otherwise keep values from the previous solve.
            for (int i = 0; i < MaxCards; i++)
            {
                role[i] = RoleSkip;
                column[i] = ColumnNone;
                routeable[i] = false;
                deferred[i] = false;
                height[i] = 0f;
                rect[i] = new Box();
                target[i] = new Box();
                targetClass[i] = TargetClass.None;
                approachCount[i] = 0;
                nominal[i] = 0f;
                preferredLane[i] = 0;
                finalRect[i] = new Box();
                finalPoints[i] = 0;
                finalReason[i] = 0;
            }
            for (int i = 0; i < cardCount; i++)
            {
                CardIn card = cards[i];
                // A null card keeps RoleSkip, gets no column, and stays badge-only through Write.
                if (card == null)
                {
                    result.Cards[i].BadgeOnly = true;
                    result.Cards[i].Failure = "no card";
                    continue;
                }
                float h = card.Height;
                // Heights are capped at the screen's height, and a height of 0 or NaN becomes 24
                // pixels times the scale.
                height[i] = Finite(h) && h > 0f ? Min(h, screen.Height) : 24f * s;
                role[i] = RoleKeyless;
                // A card with no target stays keyless: it takes a place in column B but is never
                // routed.
                if (!card.HasTarget) continue;
                // A target that is unusable or wholly off the screen leaves the card keyless and
                // badge-only.
                if (!Sane(card.Target) || !Overlaps(card.Target, screen, 0f))
                {
                    result.Cards[i].BadgeOnly = true;
                    result.Cards[i].Failure = "target not on screen";
                    continue;
                }
                routeable[i] = true;
                target[i] = card.Target;
                targetClass[i] = card.Class;
                switch (card.Class)
                {
                    case TargetClass.SkillRow: role[i] = RoleCornerA; break;
                    case TargetClass.EnergyBar:
                    case TargetClass.Stance:
                    case TargetClass.LeftCluster:
                        role[i] = RoleCornerA;
                        break;
                    case TargetClass.StripRow: role[i] = RoleStrip; break;
                    // None, Centre and Other targets make free cards, which go to column B and are
                    // ordered by their targets' heights.
                    default: role[i] = RoleFree; break;
                }
            }
        }

        // --- Columns ----------------------------------------------------------

        // A: its right edge ColumnAInset left of the HUD corner, its left edge
        // clear of the left cluster when there is one, its top and bottom trimmed
        // by whatever it spans. B: under the corner, down to the ceiling.
        private static void Columns()
        {
            // Worked with s = 1, card width 380 and corner X0 = 1500: column A runs from x 1068 to
            // 1448. It spans from the corner's top down to the ceiling or to 12 pixels above the
            // keep-out, whichever is higher.
            float ra = corner.X0 - ColumnAInset * s;
            float la = ra - cardWidth;
            float ta = corner.Y0, ba = Min(ceiling, keepOut.Y0 - KeepOutGap * s);
            float floor = screen.X0 + 8f * s;
            if (leftValid) floor = Max(floor, leftCorner.X1 + LeftGap * s);
            // The assignment first records whether column A starts right of the floor at all. If
            // it does, FreeSpan trims it, and it must keep 40 pixels (times the scale) of height.
            if (columnAExists = la >= floor)
            {
                FreeSpan(la, ra, ref ta, ref ba, false);
                columnAExists = ba - ta >= 40f * s;
            }
            columnA = new Box(la, ta, ra, ba);

            // Column B's right edge is the corner's, clipped to the screen. If a full card width
            // would cross the screen's left edge, the column moves right so it keeps the card's
            // width.
            float rb = Min(corner.X1, screen.X1), lb = Max(rb - cardWidth, screen.X0);
            rb = lb + cardWidth;
            // With no run panel given, the space below the ceiling stands in for it.
            if (!panelValid && ceiling + RoofGap * s < screen.Y1 - 1f)
            {
                panel = new Box(lb, ceiling + RoofGap * s, screen.X1, screen.Y1);
                panelValid = true;
            }
            // Column B starts 24 pixels (times the scale) under the corner and keeps the uppermost
            // free stretch above the ceiling.
            float tb = corner.Y1 + RoofGap * s, bb = ceiling;
            FreeSpan(lb, rb, ref tb, ref bb, false);
            columnB = new Box(lb, tb, rb, bb);
        }

        // When a column B card cannot fit under the header, moves column B left
        // of the run panel, down to the screen's bottom, if that span is taller.
        // Returns whether B moved.
        private static bool Relocate()
        {
            if (!panelValid) return false;
            float gap = CardGap * s;
            bool overlaps = false;
            for (int i = 0; i < cardCount; i++)
            {
                int c = role[i];
                // These are the roles that end up in column B.
                if (c != RoleDrop && c != RoleCornerB && c != RoleKeyless && c != RoleFree) continue;
                // If a card cannot fit in column B even with only the header, the column is too
                // short for it whatever the other cards do.
                if (headerHeight + gap + height[i] > columnB.Height + 0.01f) overlaps = true;
            }
            if (!overlaps) return false;
            // The new column's right edge stands 12 pixels (times the scale) left of the panel. If
            // the card width then crosses the screen's left margin, column B stays where it was.
            float rb = Min(panel.X0 - LeftGap * s, screen.X1), lb = rb - cardWidth;
            if (lb < screen.X0 + 8f * s) return false;
            float tb = corner.Y1 + RoofGap * s, bb = screen.Y1 - RoofGap * s;
            // When the new span would run beside column A, it starts below column A's bottom so
            // the two do not overlap.
            if (columnAExists && columnA.X0 < rb + gap && columnA.X1 > lb - gap)
                tb = Max(tb, columnA.Y1 + gap);
            // Trimmed from the top, so the lowest free stretch above the screen's bottom margin is
            // kept.
            FreeSpan(lb, rb, ref tb, ref bb, true);
            // The move is kept only if the new span is strictly taller than the old one.
            if (bb - tb <= columnB.Height + 0.01f) return false;
            columnB = new Box(lb, tb, rb, bb);
            return true;
        }

        // Trims the span lo..hi over x0..x1 until no obstacle, target, keep-out or
        // panel lies in it, by moving one of its edges past each box. Repeated
        // because moving one edge can meet another box.
        private static void FreeSpan(float x0, float x1, ref float lo, ref float hi,
            bool fromTop)
        {
            float gap = CardGap * s;
            // At most eight passes bound the work when boxes keep pushing the edges. A span may
            // end with its top below its bottom, and the callers' height comparisons then fail.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                // The boxes are walked in this order: obstacles, then each routeable card's
                // target, then the keep-out, then the panel when valid.
                for (int i = 0; i < obstacles.Length + cardCount + 2; i++)
                {
                    Box b;
                    if (i < obstacles.Length) b = obstacles[i];
                    else if (i < obstacles.Length + cardCount)
                    {
                        int t = i - obstacles.Length;
                        if (!routeable[t]) continue;
                        b = target[t];
                    }
                    else if (i == obstacles.Length + cardCount) b = keepOut;
                    else
                    {
                        if (!panelValid) continue;
                        b = panel;
                    }
                    // Boxes that stay more than the card gap clear of the span on any side are
                    // ignored.
                    if (!Sane(b) || b.X1 <= x0 - gap || b.X0 >= x1 + gap
                        || b.Y1 <= lo - gap || b.Y0 >= hi + gap)
                        continue;
                    // Worked with gap 6, a span from 100 to 600 and a box from 300 to 350: when
                    // trimming from the top the span's top moves to 356, otherwise its bottom
                    // moves to 294.
                    if (fromTop)
                    {
                        // Kept from the top: a box reaching the bottom pulls the
                        // bottom up, any other pushes the top down.
                        if (b.Y1 + gap >= hi)
                        {
                            if (b.Y0 - gap < hi) { hi = b.Y0 - gap; moved = true; }
                        }
                        else if (b.Y1 + gap > lo)
                        {
                            lo = b.Y1 + gap;
                            moved = true;
                        }
                    }
                    else if (b.Y0 - gap <= lo)
                    {
                        // In the default mode a box reaching the span's top pushes the top below
                        // it, and any other box cuts the bottom above it, so the uppermost free
                        // stretch is kept.
                        if (b.Y1 + gap > lo) { lo = b.Y1 + gap; moved = true; }
                    }
                    else if (b.Y0 - gap < hi) { hi = b.Y0 - gap; moved = true; }
                }
                // Stops early once a full pass moved nothing.
                if (!moved) break;
            }
        }

        // --- Membership -------------------------------------------------------

        // Of the strip cards, the rightmost one whose target lies under column B
        // with a clear drop becomes the drop card (else the rightmost reaching
        // the corner's right edge); the others join column A.
        private static void ChooseDrop()
        {
            // chosen is the best target lying under column B with a clear drop, and atEdge is the
            // best reaching the corner's right edge; in both cases the best is the one whose
            // centre lies furthest right.
            int chosen = -1, atEdge = -1;
            for (int i = 0; i < cardCount; i++)
            {
                if (role[i] != RoleStrip) continue;
                Box t = target[i];
                // The target must overlap column B by more than 16 pixels (times the scale) inside
                // either of its edges.
                if (t.X1 > columnB.X0 + 16f * s && t.X0 < columnB.X1 - 16f * s && DropClear(t))
                    if (chosen < 0 || t.CentreX > target[chosen].CentreX) chosen = i;
                if (t.X1 >= corner.X1 - 2f * s)
                    if (atEdge < 0 || t.CentreX > target[atEdge].CentreX)
                        atEdge = i;
            }
            // If neither kind exists, chosen stays -1 and every strip card joins the column A
            // candidates.
            if (chosen < 0) chosen = atEdge;
            for (int i = 0; i < cardCount; i++)
                if (role[i] == RoleStrip) role[i] = i == chosen ? RoleDrop : RoleCornerA;
        }

        // Whether a straight line from under the target down to column B's top
        // misses every obstacle other than those the target overlaps.
        private static bool DropClear(Box t)
        {
            // The drop's x is the middle of where column B, inset 16 pixels, meets the target's
            // middle 60%. A column from 1000 to 1400 and a target from 1100 to 1200 give xa 1120,
            // xb 1180 and x 1150.
            float xa = Max(columnB.X0 + 16f * s, t.X0 + t.Width * 0.2f);
            float xb = Min(columnB.X1 - 16f * s, t.X1 - t.Width * 0.2f);
            if (xa > xb) return false;
            float x = (xa + xb) * 0.5f;
            float top = columnB.Y0, lvl = t.Y1 + 4f * s;
            // Column B's top must lie below a point 4 pixels (times the scale) under the target.
            if (top <= lvl) return false;
            for (int i = 0; i < obstacles.Length; i++)
            {
                Box o = obstacles[i];
                // Obstacles overlapping the target are skipped, since the drop starts under it;
                // the rest must stay 3 pixels (times the scale) off the line.
                if (!Sane(o) || Overlaps(o, t, 0.01f)) continue;
                if (Hits(x, lvl, x, top, o, 3f * s)) return false;
            }
            return true;
        }

        // Column A takes its cards in file order while their stacked height fits;
        // the rest go to column B. Column B then drops its highest-indexed cards
        // until it fits.
        private static void Members()
        {
            // fitted is column A's stacked height so far.
            float gap = CardGap * s, fitted = 0f;
            for (int i = 0; i < cardCount; i++)
            {
                column[i] = ColumnNone;
                deferred[i] = false;
            }
            countA = 0;
            for (int i = 0; i < cardCount; i++)
                if (role[i] == RoleCornerA)
                {
                    // With gap 6 and cards of 100 and 80, the second card needs 186 pixels of
                    // column height.
                    float t = fitted + (countA > 0 ? gap : 0f) + height[i];
                    if (columnAExists && t <= columnA.Height + 0.01f)
                    {
                        fitted = t;
                        column[i] = ColumnA;
                        sortedA[countA++] = i;
                    }
                    else role[i] = RoleCornerB;
                }

            countB = 0;
            // Column B is filled with the drop card first, then corner cards, keyless cards and
            // free cards, each group in index order; the free cards are then re-sorted.
            int[] orderRoles = { RoleDrop, RoleCornerB, RoleKeyless, RoleFree };
            for (int o = 0; o < orderRoles.Length; o++)
                for (int i = 0; i < cardCount; i++)
                    if (role[i] == orderRoles[o]) orderB[countB++] = i;
            SortFree();
            for (int k = 0; k < countB; k++) column[orderB[k]] = ColumnB;
            // While column B overflows, its card with the highest index leaves and is deferred.
            // Once a single card is left across both columns, it stays even if it overflows.
            while (countB > 0 && !FitsB())
            {
                if (countA + countB <= 1) break;
                int drop = 0;
                for (int k = 1; k < countB; k++)
                    if (orderB[k] > orderB[drop]) drop = k;
                int card = orderB[drop];
                column[card] = ColumnNone;
                deferred[card] = true;
                for (int k = drop; k < countB - 1; k++) orderB[k] = orderB[k + 1];
                countB--;
            }
        }

        // Orders column B's free cards by their targets' heights.
        private static void SortFree()
        {
            // An insertion sort that moves only free cards and stops at any other role. Since free
            // cards come last, they end sorted by target centre y, top first, with equal heights
            // kept in index order.
            for (int i = 1; i < countB; i++)
            {
                int c = orderB[i];
                if (role[c] != RoleFree) continue;
                int j = i - 1;
                while (j >= 0 && role[orderB[j]] == RoleFree && target[orderB[j]].CentreY > target[c].CentreY)
                {
                    orderB[j + 1] = orderB[j];
                    j--;
                }
                orderB[j + 1] = c;
            }
        }

        private static bool FitsB()
        {
            // Counts the header plus each card with one gap before it: a header of 26 with cards
            // of 100 and 80 and a gap of 6 needs 218 pixels.
            float gap = CardGap * s, used = headerHeight;
            for (int k = 0; k < countB; k++) used += gap + height[orderB[k]];
            return used <= columnB.Height + 0.01f;
        }

        // A card's entries into its target, best first, at most four.
        private static void Approaches(int i)
        {
            // n counts the entries added; AddApproach ignores any past MaxApproaches.
            int n = 0;
            Box t = target[i];
            switch (targetClass[i])
            {
                case TargetClass.SkillRow:
                    AddApproach(i, ref n, EntryBelow, LanesNear);
                    AddApproach(i, ref n, EntryAbove, LanesNear);
                    break;
                case TargetClass.EnergyBar:
                    AddApproach(i, ref n, EntryBelow, LanesNear);
                    AddApproach(i, ref n, EntryLeft, LanesNear);
                    break;
                case TargetClass.StripRow:
                    AddApproach(i, ref n, EntryAbove, LanesRoof);
                    AddApproach(i, ref n, EntryLeft, LanesNear);
                    AddApproach(i, ref n, EntryRight, LanesNear);
                    AddApproach(i, ref n, EntryBelow, LanesNear);
                    break;
                case TargetClass.Stance:
                    AddApproach(i, ref n, EntryLeft, LanesNear);
                    AddApproach(i, ref n, EntryAbove, LanesRoof);
                    break;
                case TargetClass.LeftCluster:
                    // A cluster whose top is level with its corner is entered from
                    // its top first.
                    bool cornered = t.Y0 <= (leftValid ? leftCorner.Y0 : corner.Y0) + 12f * s;
                    // Cornered means the target's top lies within 12 pixels (times the scale) of
                    // the left corner's top, or of the HUD corner's top when no left corner was
                    // given.
                    if (cornered)
                    {
                        AddApproach(i, ref n, EntryBelow, LanesNear);
                        AddApproach(i, ref n, EntryAbove, LanesNear);
                        AddApproach(i, ref n, EntryRight, LanesNear);
                    }
                    else
                    {
                        AddApproach(i, ref n, EntryAbove, LanesNear);
                        AddApproach(i, ref n, EntryRight, LanesNear);
                        AddApproach(i, ref n, EntryBelow, LanesNear);
                    }
                    break;
                default:
                    // Sideways from the side facing the card's column first.
                    Box c = column[i] == ColumnA ? columnA : columnB;
                    // The first entry goes sideways into the target's side that faces the column's
                    // centre, so a target left of that centre is entered at its right edge.
                    AddApproach(i, ref n, t.CentreX < c.CentreX ? EntryRight : EntryLeft, LanesNear);
                    AddApproach(i, ref n, EntryAbove, LanesNear);
                    AddApproach(i, ref n, EntryBelow, LanesNear);
                    break;
            }
            // Packing centres the card on this value. A sideways first entry lines the card up
            // with the target's centre, and a top or bottom one lines it up with lane 0, where the
            // path out of the card's side can run straight.
            approachCount[i] = n;
            byte first = approachEntry[i * MaxApproaches];
            byte kind = approachLanes[i * MaxApproaches];
            nominal[i] = (first == EntryBelow || first == EntryAbove)
                ? Lane(i, first, kind, 0) : t.CentreY;
        }

        private static void AddApproach(int i, ref int n, byte entry, byte kind)
        {
            // Calls beyond four entries are dropped silently.
            if (n >= MaxApproaches) return;
            approachEntry[i * MaxApproaches + n] = entry;
            approachLanes[i * MaxApproaches + n] = kind;
            n++;
        }

        // The k-th horizontal lane a vertical entry may run along: above the
        // target's top for EntryBelow, under its bottom otherwise, the roof lanes
        // also kept below the corner.
        private static float Lane(int i, byte entry, byte kind, int k)
        {
            // Worked with s = 1 and a target from y 200 to 240: EntryBelow lanes are 184, 175, 166
            // and 157, and other near lanes are 256, 265, 274 and 283. Roof lanes start at 256 or
            // 8 below the corner's bottom, whichever lies further down, and step by 7.
            Box t = target[i];
            if (entry == EntryBelow)
                return t.Y0 - Standoff * s - (FirstLane + LaneStep * k) * s;
            float lvl = t.Y1 + Standoff * s;
            return kind == LanesRoof
                ? Max(lvl + FirstLane * s, corner.Y1 + RoofLane * s) + RoofStep * k * s
                : lvl + (FirstLane + LaneStep * k) * s;
        }

        // Orders column A by nominal lane; near ties are broken by how far the
        // target lies from the column's centre, then by index.
        private static void SortA()
        {
            // StandsAbove(a, b) being true puts a after b, so the result runs from the smallest
            // nominal, highest on the screen, downward.
            for (int i = 1; i < countA; i++)
            {
                int c = sortedA[i];
                int j = i - 1;
                while (j >= 0 && StandsAbove(sortedA[j], c))
                {
                    sortedA[j + 1] = sortedA[j];
                    j--;
                }
                sortedA[j + 1] = c;
            }
        }

        private static bool StandsAbove(int i, int j)
        {
            float a = nominal[i], b = nominal[j];
            // Nominals more than 2 pixels (times the scale) apart decide alone, and the larger y
            // goes later. Otherwise, an EntryBelow first entry on card i puts the card whose
            // target is nearer column A's centre later, an EntryAbove one puts it earlier, and the
            // index breaks whatever ties remain.
            if (Abs(a - b) > 2f * s) return a > b;
            byte first = approachEntry[i * MaxApproaches];
            float ca = Abs(target[i].CentreX - columnA.CentreX);
            float cb = Abs(target[j].CentreX - columnA.CentreX);
            if (first == EntryBelow && Abs(ca - cb) > 0.5f) return ca < cb;
            if (first == EntryAbove && Abs(ca - cb) > 0.5f) return ca > cb;
            return i > j;
        }

        // Column A is packed top-down, each card centred on its nominal as far as
        // the card above lets it, then pushed back up from the column's bottom.
        // Cards sharing an entry, lane kind and nominal get distinct preferred lanes.
        private static void PackA()
        {
            // The first pass never starts a card above the previous card's bottom plus the gap, so
            // a card whose nominal is higher than that is placed lower than its nominal.
            float gap = CardGap * s;
            float y = columnA.Y0;
            for (int k = 0; k < countA; k++)
            {
                int i = orderA[k];
                float t = Max(y, nominal[i] - height[i] * 0.5f);
                rect[i] = new Box(columnA.X0, t, columnA.X1, t + height[i]);
                y = t + height[i] + gap;
            }
            // The second pass walks up from the bottom and lifts any card that crosses the
            // column's bottom or the card below it. Members only admitted cards whose stacked
            // height fits, so no card is lifted above the column's top.
            y = columnA.Y1;
            for (int k = countA - 1; k >= 0; k--)
            {
                int i = orderA[k];
                if (rect[i].Y1 > y) { rect[i].Y0 = y - height[i]; rect[i].Y1 = y; }
                y = rect[i].Y0 - gap;
            }
            // A group is the cards sharing first entry, lane kind and a nominal within 2 pixels
            // (times the scale), and each card gets its rank in the group in packing order. For
            // EntryBelow the ranks run backwards, so of two such cards the upper one takes lane 1,
            // the one further from the target.
            for (int k = 0; k < countA; k++)
            {
                int i = orderA[k];
                int before = 0, size = 0;
                for (int o = 0; o < countA; o++)
                {
                    int j = orderA[o];
                    if (approachEntry[j * MaxApproaches] == approachEntry[i * MaxApproaches]
                        && approachLanes[j * MaxApproaches] == approachLanes[i * MaxApproaches]
                        && Abs(nominal[j] - nominal[i]) <= 2f * s)
                    {
                        if (o < k) before++;
                        size++;
                    }
                }
                preferredLane[i] = approachEntry[i * MaxApproaches] == EntryBelow
                    ? (size - 1 - before) : before;
            }
        }

        // Column B is stacked with its cards lifted to their targets' levels;
        // if a level card still misses its level and the first card is not the
        // drop, a stack with the header first is tried and kept only if it fits
        // and every level card meets its level. The result is then lifted back
        // onto the screen if it runs off the bottom.
        private static void PackB()
        {
            // When column B starts with the drop card, the header-first stack is not tried.
            bool anchored = countB > 0 && role[orderB[0]] == RoleDrop;
            bool off;
            // The first stack lowers each free card with a sideways first entry to its target's
            // level, and puts the header after the cards.
            bool fits = StackB(true, true, out off);
            if (off && !anchored)
            {
                Box kept = header;
                bool keptFits = fits;
                bool elsewhere;
                for (int k = 0; k < countB; k++) finalRect[orderB[k]] = rect[orderB[k]];
                // The header-first stack is kept only if it fits and every level card meets its
                // level. Otherwise the rectangles saved in finalRect are put back, along with the
                // header.
                if (!StackB(false, true, out elsewhere) || elsewhere)
                {
                    header = kept;
                    fits = keptFits;
                    for (int k = 0; k < countB; k++) rect[orderB[k]] = finalRect[orderB[k]];
                }
                else fits = true;
            }
            // If nothing fit, a plain stack with no lowering is used. It may still overrun the
            // column, and only the screen check below corrects that.
            if (!fits) StackB(true, false, out off);
            float bottom = header.Y1;
            for (int k = 0; k < countB; k++) bottom = Max(bottom, rect[orderB[k]].Y1);
            float over = bottom - (screen.Y1 - 2f * s);
            if (over > 0f)
            {
                float room = header.Y0 - (screen.Y0 + 2f * s);
                for (int k = 0; k < countB; k++)
                    room = Min(room, rect[orderB[k]].Y0 - (screen.Y0 + 2f * s));
                float up = Min(over, Max(room, 0f));
                header.Y0 -= up;
                header.Y1 -= up;
                for (int k = 0; k < countB; k++)
                {
                    rect[orderB[k]].Y0 -= up;
                    rect[orderB[k]].Y1 -= up;
                }
            }
            // PackB's result lives in finalRect, from which each routing attempt reloads column B.
            for (int k = 0; k < countB; k++) finalRect[orderB[k]] = rect[orderB[k]];
        }

        // Stacks column B top-down. With `headerOnTop` the header goes after the
        // cards, otherwise before them. With `lift` a level card is lowered to
        // its target's level, and a stack that overflows is packed back up from
        // the column's bottom. Returns whether the stack fits; `offLevel` is set
        // when a level card's target does not lie beside it.
        private static bool StackB(bool headerOnTop, bool lift, out bool offLevel)
        {
            // level is where the next piece may start; a card may be lowered below it but is never
            // placed above it.
            float gap = CardGap * s, x0 = columnB.X0, x1 = columnB.X1, level = columnB.Y0;
            if (!headerOnTop)
            {
                header = new Box(x0, level, x1, level + headerHeight);
                level += headerHeight + gap;
            }
            for (int k = 0; k < countB; k++)
            {
                int c = orderB[k];
                float top = level;
                // A level card is centred on its target's centre when that lies lower: a 100 pixel
                // card whose target centre is at 500 starts at 450, unless level is already below
                // that.
                if (lift && Level(c)) top = Max(level, target[c].CentreY - height[c] * 0.5f);
                rect[c] = new Box(x0, top, x1, top + height[c]);
                level = top + height[c] + gap;
            }
            // end is the bottom of the last piece placed.
            float end = headerOnTop ? level + headerHeight : level - gap;
            if (headerOnTop) header = new Box(x0, level, x1, level + headerHeight);
            bool inside = end <= columnB.Y1 + 0.01f;
            // On overflow the stack is packed back up from the column's bottom. Each card moves up
            // just enough to end a gap above the piece under it, but never above the slot it would
            // take in a tight stack from the top.
            if (!inside && lift)
            {
                float land = columnB.Y1;
                if (headerOnTop)
                {
                    header = new Box(x0, land - headerHeight, x1, land);
                    land = header.Y0 - gap;
                }
                // slot starts at the tight stack's bottom plus one gap and steps back one card and
                // gap at a time, which gives each card's top in a tight stack.
                float slot = columnB.Y0 + (headerOnTop ? 0f : headerHeight + gap);
                for (int k = 0; k < countB; k++)
                    slot += height[orderB[k]] + gap;
                for (int k = countB - 1; k >= 0; k--)
                {
                    int c = orderB[k];
                    slot -= height[c] + gap;
                    float y = Max(Min(rect[c].Y0, land - height[c]), slot);
                    rect[c] = new Box(x0, y, x1, y + height[c]);
                    land = y - gap;
                }
                float bottom = headerOnTop ? header.Y1 : columnB.Y0;
                for (int k = 0; k < countB; k++) bottom = Max(bottom, rect[orderB[k]].Y1);
                // When the header comes last, inside also requires the header to still sit a gap
                // below the last card.
                inside = bottom <= columnB.Y1 + 0.01f && (!headerOnTop || countB == 0
                    || header.Y0 >= rect[orderB[countB - 1]].Y1 + gap - 0.01f);
                // If the last card ended too low for the header, the header is moved to a gap
                // below it, even past the column's bottom.
                if (headerOnTop && countB > 0 && header.Y0 < rect[orderB[countB - 1]].Y1 + gap)
                {
                    float y = rect[orderB[countB - 1]].Y1 + gap;
                    header = new Box(x0, y, x1, y + headerHeight);
                }
            }
            offLevel = false;
            for (int k = 0; k < countB; k++)
            {
                int c = orderB[k];
                if (!Level(c)) continue;
                float y = target[c].CentreY;
                // A level card is off level when its target's centre lies outside it or within 8
                // pixels (times the scale) of its top or bottom edge.
                if (y < rect[c].Y0 + 8f * s || y > rect[c].Y1 - 8f * s) offLevel = true;
            }
            return inside;
        }

        /// <summary>
        /// Only free cards whose first entry is sideways are lowered to their targets.
        /// </summary>
        private static bool Level(int i)
        {
            if (role[i] != RoleFree || !routeable[i] || approachCount[i] == 0) return false;
            byte entry = approachEntry[i * MaxApproaches];
            return entry == EntryLeft || entry == EntryRight;
        }

        // --- Routing ----------------------------------------------------------

        // Tries column A's orders until one routes every card, each attempt
        // repeated once with the lanes its chosen routes asked for. The best
        // attempt, by arrows and then by legs, is kept.
        private static void Route()
        {
            // Counts every card the search will route, in either column; an attempt that gives all
            // of them arrows ends the loop over orders.
            int onA = 0;
            for (int i = 0; i < cardCount; i++)
            {
                if (column[i] != ColumnNone && routeable[i]) onA++;
                firstNominal[i] = nominal[i];
            }

            // finalArrows starts at -1 so the first attempt is always kept.
            finalArrows = -1;
            finalLegs = int.MaxValue;
            // Three column A cards try all six orders and two cards try both; with one card or
            // none, the sorted order is used once.
            int[][] orders = countA == 3 ? Orders3 : countA == 2 ? Orders2 : null;
            int attempts = orders == null ? 1 : orders.Length;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // Each order holds indexes into sortedA, so the first order of each table is
                // SortA's own.
                for (int k = 0; k < countA; k++)
                    orderA[k] = orders == null ? sortedA[k] : sortedA[orders[attempt][k]];
                // Nominals are reset for each order so that one order's Adapt does not carry over.
                for (int i = 0; i < cardCount; i++) nominal[i] = firstNominal[i];
                Attempt();
                // The second attempt repacks column A around the nominals of the entries the first
                // attempt used. Either attempt is kept only if it beats the best so far.
                if (Adapt()) Attempt();
                if (finalArrows >= onA) break;
            }

            // The kept rectangles go back into rect for Verify, and the nominals go back to the
            // values Approaches set.
            for (int i = 0; i < cardCount; i++)
            {
                nominal[i] = firstNominal[i];
                rect[i] = finalRect[i];
            }
        }

        private static void Attempt()
        {
            PackA();
            // Column B's rectangles come from PackB through finalRect and stay the same across
            // attempts.
            for (int k = 0; k < countB; k++) rect[orderB[k]] = finalRect[orderB[k]];
            RouteOnce();
            int legs = 0;
            for (int k = 0; k < searchCount; k++)
                if (chosen[k] >= 0)
                    legs += candidatePoints[searchCard[k] * MaxCandidates + chosen[k]] - 1;
            // More arrows win, and at equal arrows fewer legs win; a 2-point path counts as 1 leg
            // and a 5-point path as 4.
            if (chosenArrows > finalArrows || (chosenArrows == finalArrows && legs < finalLegs))
            {
                Keep();
                finalLegs = legs;
            }
        }

        // Moves each column A card whose chosen route uses a later entry to the
        // nominal of that entry. Returns whether any nominal changed.
        private static bool Adapt()
        {
            bool revised = false;
            for (int k = 0; k < searchCount; k++)
            {
                int i = searchCard[k], c = chosen[k];
                if (column[i] != ColumnA || c < 0) continue;
                int e = candidateApproach[i * MaxCandidates + c];
                // Rank 0 already set the nominal, so only a route through a later entry can move
                // it.
                if (e == 0) continue;
                byte entry = approachEntry[i * MaxApproaches + e];
                float wanted = entry == EntryBelow || entry == EntryAbove
                    ? Lane(i, entry, approachLanes[i * MaxApproaches + e], 0)
                    : target[i].CentreY;
                // Changes of 1 pixel or less are ignored, so rounding alone does not cause a
                // second attempt.
                if (Abs(wanted - nominal[i]) > 1f) { nominal[i] = wanted; revised = true; }
            }
            return revised;
        }

        private static void RouteOnce()
        {
            // Column A cards come first in packing order, then column B's, and the search assigns
            // paths in that order.
            searchCount = 0;
            for (int k = 0; k < countA; k++) AddSearch(orderA[k]);
            for (int k = 0; k < countB; k++) AddSearch(orderB[k]);
            for (int k = 0; k < searchCount; k++) Generate(searchCard[k]);
            // Cached answers are cleared because the candidates were just regenerated.
            Array.Clear(memo, 0, memo.Length);
            chosenArrows = -1;
            searchDone = false;
            for (int k = 0; k < MaxCards; k++)
            {
                current[k] = -1;
                chosen[k] = -1;
            }
            // Search leaves the best set in chosen and its arrow count in chosenArrows.
            Search(0, 0);
            if (chosenArrows < 0) chosenArrows = 0;
        }

        private static void AddSearch(int i)
        {
            // Cards with no column or no usable target take no part in the search.
            if (!routeable[i] || column[i] == ColumnNone) return;
            searchCard[searchCount++] = i;
        }

        // Depth-first search for the set of mutually compatible candidates with
        // the most arrows, stopping as soon as every card has one.
        private static void Search(int depth, int arrows)
        {
            // Once a full set is found, every pending level returns at once.
            if (searchDone) return;
            if (depth == searchCount)
            {
                // Only a strictly better count replaces the best, so among equal counts the first
                // set found, which uses the earliest candidates, is kept.
                if (arrows > chosenArrows)
                {
                    chosenArrows = arrows;
                    for (int i = 0; i < searchCount; i++) chosen[i] = current[i];
                    // A set in which every card has an arrow cannot be beaten, so the search
                    // stops.
                    searchDone = arrows == searchCount;
                }
                return;
            }
            // Bound: even if every remaining card got an arrow, this branch could not beat the
            // best, so it is cut.
            if (arrows + (searchCount - depth) <= chosenArrows) return;
            int card = searchCard[depth];
            int n = candidateCount[card];
            for (int c = 0; c < n; c++)
            {
                bool apart = true;
                // A candidate must be apart from the path of every earlier card that has one.
                for (int prior = 0; prior < depth && apart; prior++)
                    if (current[prior] >= 0
                        && !Compatible(prior, current[prior], depth, c)) apart = false;
                if (!apart) continue;
                current[depth] = c;
                Search(depth + 1, arrows + 1);
                if (searchDone) return;
            }
            // After every candidate has been tried, the card is also tried with no arrow, so the
            // others may still route.
            current[depth] = -1;
            Search(depth + 1, arrows);
        }

        private static bool Compatible(int depthA, int a, int depthB, int b)
        {
            // depthA is always smaller than depthB, so depthA + depthB - 1 gives 0 for depths 0
            // and 1, 1 for depths 0 and 2, and 2 for depths 1 and 2: one block of MaxCandidates by
            // MaxCandidates entries per pair of depths.
            int key = ((depthA + depthB - 1) * MaxCandidates + a) * MaxCandidates + b;
            sbyte state = memo[key];
            if (state != 0) return state > 0;
            int ca = searchCard[depthA], cb = searchCard[depthB];
            bool apart = Apart(candidateX, candidateY, (ca * MaxCandidates + a) * MaxPoints,
                candidatePoints[ca * MaxCandidates + a],
                candidateX, candidateY, (cb * MaxCandidates + b) * MaxPoints,
                candidatePoints[cb * MaxCandidates + b]);
            memo[key] = apart ? (sbyte)1 : (sbyte)-1;
            return apart;
        }

        /// <summary>
        /// finalRect takes every card's working rectangle, and the old points and reasons are
        /// cleared before this attempt's results are recorded.
        /// </summary>
        private static void Keep()
        {
            finalArrows = chosenArrows;
            for (int i = 0; i < cardCount; i++)
            {
                finalRect[i] = rect[i];
                finalPoints[i] = 0;
                finalReason[i] = 0;
            }
            for (int k = 0; k < searchCount; k++)
            {
                int i = searchCard[k], c = chosen[k];
                if (c >= 0)
                {
                    // Copies the chosen path's points into the card's slot of finalX and finalY.
                    int at = (i * MaxCandidates + c) * MaxPoints;
                    int points = candidatePoints[i * MaxCandidates + c];
                    for (int p = 0; p < points; p++)
                    {
                        finalX[i * MaxPoints + p] = candidateX[at + p];
                        finalY[i * MaxPoints + p] = candidateY[at + p];
                    }
                    finalPoints[i] = points;
                }
                else if (candidateCount[i] == 0) finalReason[i] = firstReason[i] != 0 ? firstReason[i] : ReasonNoRoute;
                else
                {
                    // Candidates existed; name a chosen arrow the first one meets.
                    finalReason[i] = ReasonNoRoute;
                    // A card that had candidates but got no arrow is blamed on the first chosen
                    // arrow that clashes with its candidate 0, the most preferred one. If none
                    // clashes, the reason stays no route.
                    for (int o = 0; o < searchCount; o++)
                    {
                        int j = searchCard[o], jc = chosen[o];
                        if (o == k || jc < 0) continue;
                        if (!Apart(candidateX, candidateY, i * MaxCandidates * MaxPoints,
                            candidatePoints[i * MaxCandidates],
                            candidateX, candidateY, (j * MaxCandidates + jc) * MaxPoints,
                            candidatePoints[j * MaxCandidates + jc]))
                        { finalReason[i] = ReasonArrow + j; break; }
                    }
                }
            }
        }

        // --- Candidate generation -----------------------------------------------------------

        private static void Generate(int i)
        {
            // The counters restart on every regeneration, since rectangles and nominals may have
            // moved.
            candidateCount[i] = firstReason[i] = tried[i] = 0;
            for (int e = 0; e < approachCount[i]; e++)
            {
                // Candidates are produced approach by approach, so their order in the array is the
                // order of preference the search follows.
                approachNow = e;
                byte entry = approachEntry[i * MaxApproaches + e];
                // Top and bottom entries end with an upright leg, and side entries with a level
                // one.
                if (entry == EntryBelow || entry == EntryAbove)
                    Vertical(i, entry, approachLanes[i * MaxApproaches + e]);
                else Horizontal(i, entry);
            }
        }

        // Candidates whose last leg is vertical: straight from the card, one bend
        // along a lane beside the card, from the card's top or bottom edge to a
        // lane, and round a channel beside the card.
        private static void Vertical(int i, byte entry, byte kind)
        {
            Box r = rect[i], t = target[i];
            bool below = entry == EntryBelow;
            // lvl is where the tip stops: Standoff above the target's top for EntryBelow, and
            // Standoff below its bottom otherwise.
            float lvl = below ? t.Y0 - Standoff * s : t.Y1 + Standoff * s;
            float unit = ExitInset * s;

            int n = 0;
            AddValue(entries, ref n, t.CentreX);
            // A second entry x sits midway across where the card, less two insets, meets the
            // target's middle 60%, so that a straight path from the card is possible.
            float lo = Max(r.X0 + 2f * unit, t.X0 + t.Width * 0.2f);
            float hi = Min(r.X1 - 2f * unit, t.X1 - t.Width * 0.2f);
            if (lo <= hi) AddValue(entries, ref n, (lo + hi) * 0.5f);
            // A wide target offers its quarters as well.
            if (t.Width > 60f * s)
            {
                // For a target 100 wide starting at 400, these add 425 and 475 to the centre 450.
                AddValue(entries, ref n, t.X0 + t.Width * 0.25f);
                AddValue(entries, ref n, t.X1 - t.Width * 0.25f);
            }

            // The kind's lanes, from the preferred one outward, three deep for
            // the roof and four otherwise.
            int count = kind == LanesRoof ? 3 : 4, used = 0;
            // The lanes are taken preferred first, then one index lower, one higher and so on:
            // with 4 lanes and preferred 1, the order is 1, 0, 2, 3.
            int preferred = Clamp(preferredLane[i], 0, count - 1);
            for (int step = 0; step < 2 * count && used < count; step++)
            {
                int k = (step & 1) == 0 ? preferred + step / 2 : preferred - (step + 1) / 2;
                if (k < 0 || k >= count) continue;
                lanes[used++] = Lane(i, entry, kind, k);
            }

            // Straight from the card's edge to the target.
            for (int e = 0; e < n; e++)
            {
                float ex = entries[e];
                // The exit x must lie at least ExitInset inside the card's sides.
                if (ex < r.X0 + unit || ex > r.X1 - unit) continue;
                // A straight leg needs the card wholly past the tip's level; for an EntryAbove
                // path the card's top must lie below it.
                if (!below && r.Y0 > lvl) Candidate(i, 2, ex, r.Y0, ex, lvl, 0f, 0f, 0f, 0f, 0f, 0f);
                else if (below && r.Y1 < lvl) Candidate(i, 2, ex, r.Y1, ex, lvl, 0f, 0f, 0f, 0f, 0f, 0f);
            }
            // Out of the card's side along a lane, then to the target.
            for (int k = 0; k < used; k++)
            {
                float lane = lanes[k];
                // The lane must cross the card's side at least ExitInset from its corners.
                if (lane < r.Y0 + unit || lane > r.Y1 - unit) continue;
                for (int e = 0; e < n; e++)
                {
                    float ex = entries[e];
                    // Only entries beside the card are used, so the level leg leaves from the side
                    // facing them.
                    if (ex > r.X1) Candidate(i, 3, r.X1, lane, ex, lane, ex, lvl, 0f, 0f, 0f, 0f);
                    else if (ex < r.X0) Candidate(i, 3, r.X0, lane, ex, lane, ex, lvl, 0f, 0f, 0f, 0f);
                }
            }
            // Out of the card's top or bottom edge to a lane beyond it.
            for (int k = 0; k < used; k++)
            {
                float lane = lanes[k];
                float edge;
                // A lane must lie more than 6 pixels (times the scale) beyond the card's top or
                // bottom; nearer lanes are skipped here.
                if (lane < r.Y0 - 6f * s) edge = r.Y0;
                else if (lane > r.Y1 + 6f * s) edge = r.Y1;
                else continue;
                for (int e = 0; e < n; e++)
                {
                    float ex = entries[e];
                    // The exit stands BottomExit in from the side nearer the entry. A card from
                    // 1000 to 1380 exits at 1360 for an entry at or right of 1190, and at 1020
                    // otherwise.
                    float x = ex >= r.CentreX ? r.X1 - BottomExit * s : r.X0 + BottomExit * s;
                    Candidate(i, 4, x, edge, x, lane, ex, lane, ex, lvl, 0f, 0f);
                }
            }

            // Out of the card's side to a channel, along it to the lane, then to
            // the target; used when the lane lies beyond the card's side.
            int channels = Channels(i, t.CentreX < r.CentreX);
            for (int k = 0; k < used; k++)
            {
                float lane = lanes[k];
                float y = Clamp(lane, r.Y0 + unit, r.Y1 - unit);
                // Only lanes 6 pixels (times the scale) or more beyond the card's inset range take
                // a channel; the path leaves the side at the nearest y it can.
                if (Abs(y - lane) < 6f * s) continue;
                for (int j = 0; j < channels; j++)
                {
                    float x = jogs[j];
                    float from;
                    // A channel within 6 pixels (times the scale) of the card's sides, or across
                    // the card, is skipped.
                    if (x > r.X1 + 6f * s) from = r.X1;
                    else if (x < r.X0 - 6f * s) from = r.X0;
                    else continue;
                    for (int e = 0; e < n; e++)
                    {
                        float ex = entries[e];
                        // Five points: out to the channel, along it to the lane, across to the
                        // entry x, then on to the tip.
                        Candidate(i, 5, from, y, x, y, x, lane, ex, lane, ex, lvl);
                    }
                }
            }
        }

        // Candidates whose last leg is horizontal: straight from the card, out
        // of its top or bottom edge, and round a channel beside the card.
        private static void Horizontal(int i, byte entry)
        {
            Box r = rect[i], t = target[i];
            bool toLeft = entry == EntryLeft;
            // lvl is the x where the tip stops, Standoff outside the target's left or right side.
            float lvl = toLeft ? t.X0 - Standoff * s : t.X1 + Standoff * s;
            float unit = ExitInset * s;
            float margin = MinLastLeg * s;

            int n = 0;
            AddValue(entries, ref n, t.CentreY);
            // As in Vertical, a second y is the middle of where the card, less two insets, meets
            // the target's middle 60%.
            float lo = Max(r.Y0 + 2f * unit, t.Y0 + t.Height * 0.2f);
            float hi = Min(r.Y1 - 2f * unit, t.Y1 - t.Height * 0.2f);
            if (lo <= hi) AddValue(entries, ref n, (lo + hi) * 0.5f);
            for (int k = 0; k < n; k++)
            {
                float ey = entries[k];
                if (ey < r.Y0 + unit || ey > r.Y1 - unit) continue;
                // For EntryLeft the card must lie wholly left of the tip, and the path leaves its
                // right side.
                if (toLeft && r.X1 < lvl) Candidate(i, 2, r.X1, ey, lvl, ey, 0f, 0f, 0f, 0f, 0f, 0f);
                else if (!toLeft && r.X0 > lvl) Candidate(i, 2, r.X0, ey, lvl, ey, 0f, 0f, 0f, 0f, 0f, 0f);
            }

            int m = 0;
            float side = toLeft ? -1f : 1f;
            for (int j = 0; j < 2; j++)
            {
                // Two jogs 12 and 20 pixels (times the scale) out from the card's side facing the
                // tip, added only when the card lies wholly on the approach side.
                if (toLeft && r.X1 < lvl) AddJog(ref m, r.X1 + (12f + 8f * j) * s, lvl, toLeft);
                else if (!toLeft && r.X0 > lvl) AddJog(ref m, r.X0 - (12f + 8f * j) * s, lvl, toLeft);
            }
            // Four more jogs step away from the tip on the side the path arrives from, at 12, 20,
            // 28 and 36 pixels (times the scale). AddJog drops any that are too close to the tip,
            // but with MinLastLeg 10 all four are kept.
            for (int j = 0; j < 4; j++) AddJog(ref m, lvl + side * (12f + 8f * j) * s, lvl, toLeft);
            // Four jogs just left of the corner and one right of it.
            for (int j = 0; j < 4; j++) AddJog(ref m, corner.X0 - ChannelStep * (j + 1) * s, lvl, toLeft);
            AddJog(ref m, corner.X1 + 24f * s, lvl, toLeft);
            for (int k = 0; k < m; k++)
            {
                float x = jogs[k];
                // A jog inside the card lets the path leave its top or bottom edge straight up or
                // down.
                if (x < r.X0 + unit || x > r.X1 - unit) continue;
                for (int y = 0; y < n; y++)
                {
                    float ey = entries[y];
                    // Three points: out of the top or bottom, along x to the entry's y, then
                    // across to the tip. This is used only for entry ys more than 6 pixels (times
                    // the scale) outside the card.
                    if (ey < r.Y0 - 6f * s) Candidate(i, 3, x, r.Y0, x, ey, lvl, ey, 0f, 0f, 0f, 0f);
                    else if (ey > r.Y1 + 6f * s) Candidate(i, 3, x, r.Y1, x, ey, lvl, ey, 0f, 0f, 0f, 0f);
                }
            }
            for (int j = 0; j < m; j++)
            {
                float x = jogs[j];
                float from;
                if (x > r.X1 + 6f * s) from = r.X1;
                else if (x < r.X0 - 6f * s) from = r.X0;
                else continue;
                // Jogs whose last leg to the tip would be shorter than MinLastLeg are skipped.
                if (Abs(lvl - x) < margin) continue;
                for (int e = 0; e < n; e++)
                {
                    float ex = entries[e];
                    float y = Clamp(ex, r.Y0 + unit, r.Y1 - unit);
                    // Only entry ys that the card's side cannot reach straight are routed through
                    // a jog.
                    if (Abs(y - ex) < 6f * s) continue;
                    // Four points: out of the side to the jog, along it to the entry's y, then
                    // across to the tip.
                    Candidate(i, 4, from, y, x, y, x, ex, lvl, ex, 0f, 0f);
                }
            }
        }

        private static void AddJog(ref int n, float x, float lvl, bool toLeft)
        {
            if (n >= jogs.Length) return;
            // A jog on the tip's far side, or within MinLastLeg of it, leaves no room for the last
            // leg; for EntryLeft with the tip at 500 and s = 1, any x above 490 is dropped.
            if (toLeft ? x > lvl - MinLastLeg * s : x < lvl + MinLastLeg * s) return;
            // Jogs within 4 pixels (times the scale) of the screen's sides, or within 2 of one
            // already listed, are dropped, and past 16 jogs the rest are ignored.
            if (x < screen.X0 + 4f * s || x > screen.X1 - 4f * s) return;
            for (int k = 0; k < n; k++) if (Abs(jogs[k] - x) < 2f * s) return;
            jogs[n++] = x;
        }

        // The vertical channels a path may run down beside a card, those on the
        // target's side first.
        private static int Channels(int i, bool targetLeft)
        {
            Box r = rect[i];
            int n = 0;
            if (targetLeft)
            {
                for (int j = 0; j < 4; j++) AddChannel(ref n, r.X0 - (12f + 8f * j) * s);
                for (int j = 0; j < 4; j++) AddChannel(ref n, corner.X0 - ChannelStep * (j + 1) * s);
                AddChannel(ref n, corner.X1 + 24f * s);
                AddChannel(ref n, corner.X1 + 32f * s);
            }
            else
            {
                for (int j = 0; j < 4; j++) AddChannel(ref n, corner.X0 - ChannelStep * (j + 1) * s);
                for (int j = 0; j < 2; j++) AddChannel(ref n, r.X1 + (12f + 8f * j) * s);
                AddChannel(ref n, corner.X1 + 24f * s);
                AddChannel(ref n, corner.X1 + 32f * s);
                for (int j = 0; j < 2; j++) AddChannel(ref n, r.X0 - (12f + 8f * j) * s);
                // A card whose right edge stands exactly LeftGap left of the panel, as a relocated
                // column B card does, also gets a channel in that gap, 7.5 pixels (times the
                // scale) from the card.
                if (panelValid && Abs(panel.X0 - LeftGap * s - r.X1) < 0.5f)
                    AddChannel(ref n, r.X1 + PanelChannel * s);
            }
            return n;
        }

        private static void AddChannel(ref int n, float x)
        {
            // The same filters as AddJog, without the test against the tip.
            if (n >= jogs.Length || x < screen.X0 + 4f * s || x > screen.X1 - 4f * s) return;
            for (int k = 0; k < n; k++) if (Abs(jogs[k] - x) < 2f * s) return;
            jogs[n++] = x;
        }

        private static void AddValue(float[] into, ref int n, float value)
        {
            // Values within 1 pixel of one already listed are dropped, and entries holds four.
            if (n >= into.Length) return;
            for (int k = 0; k < n; k++) if (Abs(into[k] - value) < 1f) return;
            into[n++] = value;
        }

        /// <summary>
        /// points is how many of the five coordinate pairs form the path; the rest are passed as
        /// zeros and ignored.
        /// </summary>
        private static void Candidate(int i, int points, float x0, float y0, float x1, float y1,
            float x2, float y2, float x3, float y3, float x4, float y4)
        {
            // Once a card has MaxCandidates paths, later ones are not even checked.
            if (candidateCount[i] >= MaxCandidates) return;
            pointX[0] = x0; pointY[0] = y0; pointX[1] = x1; pointY[1] = y1; pointX[2] = x2;
            pointY[2] = y2; pointX[3] = x3; pointY[3] = y3; pointX[4] = x4; pointY[4] = y4;
            tried[i]++;
            int reason = Check(i, pointX, pointY, 0, points);
            // The first failure is kept, unless it was a short leg and a
            // different failure comes later.
            if (reason != 0)
            {
                if (firstReason[i] == 0 || (firstReason[i] == ReasonShort && reason != ReasonShort)) firstReason[i] = reason;
                return;
            }
            // at is the card's next slot, and its points start at at * MaxPoints.
            int at = i * MaxCandidates + candidateCount[i];
            for (int p = 0; p < points; p++)
            {
                candidateX[at * MaxPoints + p] = pointX[p];
                candidateY[at * MaxPoints + p] = pointY[p];
            }
            candidatePoints[at] = points;
            candidateApproach[at] = (byte)approachNow;
            candidateCount[i]++;
        }

        // 0 when the path is usable, otherwise the reason it is not: a point off
        // the screen, a slanted or short leg, or a leg through the keep-out, a
        // card, the header, the run panel, a target or an obstacle.
        private static int Check(int i, float[] xs, float[] ys, int from, int points)
        {
            if (points < 2) return 2;
            // Every point must lie more than 1 pixel inside the screen.
            float ex = 1f;
            for (int p = 0; p < points; p++)
            {
                float x = xs[from + p], y = ys[from + p];
                if (!Finite(x) || !Finite(y) || x < screen.X0 + ex || x > screen.X1 - ex
                    || y < screen.Y0 + ex || y > screen.Y1 - ex) return ReasonScreen;
            }
            // legs is the index of the last leg.
            int legs = points - 2;
            for (int k = 0; k <= legs; k++)
            {
                float dx = xs[from + k + 1] - xs[from + k], dy = ys[from + k + 1] - ys[from + k];
                // A leg that moves in both x and y is slanted and is rejected.
                if (dx != 0f && dy != 0f) return ReasonShape;
                // With s = 1, a middle leg must be 6 pixels long and the last leg 10, so a
                // zero-length leg is always rejected.
                if (Abs(dx) + Abs(dy) < (k == legs ? MinLastLeg : MinLeg) * s) return ReasonShort;
            }
            float bracket = Clearance * s;
            Box own = target[i];
            // ahead: a target inside the keep-out can only be reached if the last leg may enter
            // the keep-out.
            bool ahead = Overlaps(own, keepOut, 0f);
            bool panes = !header.Empty;
            for (int k = 0; k <= legs; k++)
            {
                float x0 = xs[from + k], y0 = ys[from + k], x1 = xs[from + k + 1], y1 = ys[from + k + 1];
                // The last leg may enter the keep-out, the panel, other targets
                // and obstacles that overlap its own target.
                bool close = k == legs;
                if (!(close && ahead) && Hits(x0, y0, x1, y1, keepOut, 0f)) return ReasonKeepOut;
                for (int o = 0; o < cardCount; o++)
                {
                    if (column[o] == ColumnNone) continue;
                    // The card's own first leg starts on its edge, so its own card is shrunk by
                    // half a pixel for that leg. A leg from X1 rightward then does not count as a
                    // hit, while one running back across the card does.
                    float m = o == i && k == 0 ? -0.5f : bracket;
                    if (Hits(x0, y0, x1, y1, rect[o], m)) return ReasonCard + o;
                }
                if (panes && Hits(x0, y0, x1, y1, header, bracket)) return ReasonHeader;
                if (panelValid)
                {
                    // The last leg may enter the panel only when the target overlaps the panel.
                    if (!close || !Overlaps(panel, own, 0.01f))
                        if (Hits(x0, y0, x1, y1, panel, bracket)) return ReasonPanel;
                }
                for (int o = 0; o < cardCount; o++)
                {
                    if (column[o] == ColumnNone || !routeable[o]) continue;
                    if (o == i)
                    {
                        // Only the last leg may reach the card's own target.
                        if (!close && Hits(x0, y0, x1, y1, own, bracket)) return ReasonOwnTarget;
                    }
                    else
                    {
                        // The last leg may cross another placed card's target that overlaps this
                        // one; otherwise every leg keeps 6 pixels (times the scale) from other
                        // targets.
                        if (close && Overlaps(target[o], own, 0.01f)) continue;
                        if (Hits(x0, y0, x1, y1, target[o], 6f * s)) return ReasonTarget + o;
                    }
                }
                for (int o = 0; o < obstacles.Length; o++)
                {
                    Box b = obstacles[o];
                    // Obstacles that are not usable boxes are ignored.
                    if (!Sane(b) || (close && Overlaps(b, own, 0.01f))) continue;
                    if (Hits(x0, y0, x1, y1, b, bracket)) return ReasonObstacle + o;
                }
            }
            return 0;
        }

        // Whether two paths keep clear of each other: parallel legs at least
        // Parallel apart where they run side by side, crossing legs at least
        // Crossing clear of each other's ends.
        private static bool Apart(float[] ax, float[] ay, int a, int an, float[] bx, float[] by, int b, int bn)
        {
            // Worked with s = 1: level legs at y 100 and 104, over x 0 to 50 and 40 to 90, clash
            // because they run 4 apart over a shared stretch; at y 100 and 106 they pass.
            float cross = Crossing * s, parallel = Parallel * s;
            for (int p = 0; p < an - 1; p++)
            {
                float ax0 = ax[a + p], ay0 = ay[a + p], ax1 = ax[a + p + 1], ay1 = ay[a + p + 1];
                // A leg is level when its ends share y; every path given here has passed Check, so
                // none is slanted or of zero length.
                bool horizontal = ay0 == ay1;
                for (int q = 0; q < bn - 1; q++)
                {
                    float bx0 = bx[b + q], by0 = by[b + q], bx1 = bx[b + q + 1], by1 = by[b + q + 1];
                    bool otherHorizontal = by0 == by1;
                    if (horizontal && otherHorizontal)
                    {
                        if (Abs(ay0 - by0) < parallel && Spans(ax0, ax1, bx0, bx1, cross)) return false;
                    }
                    else if (!horizontal && !otherHorizontal)
                    {
                        if (Abs(ax0 - bx0) < parallel && Spans(ay0, ay1, by0, by1, cross)) return false;
                    }
                    else if (horizontal)
                    {
                        // A true crossing also counts as a clash, since Meets tests the whole
                        // length of both legs, widened by Crossing.
                        if (Meets(ax0, ax1, ay0, bx0, by0, by1, cross)) return false;
                    }
                    else if (Meets(bx0, bx1, by0, ax0, ay0, ay1, cross)) return false;
                }
            }
            return true;
        }

        // Whether two intervals overlap or come within the margin of each other.
        private static bool Spans(float a0, float a1, float b0, float b1, float margin)
        {
            // Worked with margin 4: 0..10 and 12..20 count as overlapping, since 12 < 10 + 4, but
            // 0..10 and 15..20 do not.
            return Max(Min(a0, a1), Min(b0, b1)) < Min(Max(a0, a1), Max(b0, b1)) + margin;
        }

        private static bool Meets(float hx0, float hx1, float hy, float vx, float vy0, float vy1, float margin)
        {
            // Whether an upright leg at vx and a level leg at hy come within margin of meeting,
            // each tested against the other's extent widened by margin.
            return vx > Min(hx0, hx1) - margin && vx < Max(hx0, hx1) + margin
                && hy > Min(vy0, vy1) - margin && hy < Max(vy0, vy1) + margin;
        }

        private static void Verify()
        {
            for (int i = 0; i < cardCount; i++)
            {
                if (finalPoints[i] == 0) continue;
                // Check reads rect, which Route has reset to the kept rectangles, and the header,
                // so this re-check sees the final layout.
                int result = Check(i, finalX, finalY, i * MaxPoints, finalPoints[i]);
                // Each arrow is also compared with the arrows of lower-index cards that are still
                // kept, so an arrow dropped here is not compared with later ones.
                if (result == 0) for (int o = 0; o < i; o++)
                {
                    if (finalPoints[o] > 0 && !Apart(finalX, finalY, i * MaxPoints,
                        finalPoints[i], finalX, finalY, o * MaxPoints, finalPoints[o]))
                    { result = ReasonArrow + o; break; }
                }
                if (result != 0)
                {
                    // A dropped arrow turns its card badge-only, with the reason that failed.
                    finalPoints[i] = 0;
                    finalReason[i] = result;
                }
            }
        }

        private static void Write(Result result)
        {
            result.Header = header;
            for (int i = 0; i < cardCount; i++)
            {
                CardOut c = result.Cards[i];
                // Null cards keep the badge-only state Classify gave them.
                if (role[i] == RoleSkip) continue;
                // Deferred cards, and any left without a column, lose any failure Classify set.
                if (deferred[i] || column[i] == ColumnNone)
                {
                    c.Deferred = true;
                    c.BadgeOnly = false;
                    c.Failure = null;
                    continue;
                }
                c.Rect = finalRect[i];
                // Keyless cards get their rectangle and no arrow; a card whose target was off the
                // screen keeps Classify's failure.
                if (!routeable[i]) continue;
                int points = finalPoints[i];
                if (points > 0)
                {
                    Point[] arrow = new Point[points];
                    for (int p = 0; p < points; p++)
                        arrow[p] = new Point(finalX[i * MaxPoints + p], finalY[i * MaxPoints + p]);
                    c.Arrow = arrow;
                    c.BadgeOnly = false;
                    c.Failure = null;
                }
                else
                {
                    // A routeable card with no kept arrow becomes badge-only, with the recorded
                    // reason.
                    c.BadgeOnly = true;
                    c.Failure = Describe(finalReason[i]);
                }
            }
        }

        private static string Describe(int reason)
        {
            // Card numbers in the text are one-based and obstacle numbers zero-based: 300 reads as
            // the arrow of card 1, and 1000 as obstacle 0.
            if (reason >= ReasonObstacle) return "crosses obstacle " + (reason - ReasonObstacle);
            if (reason >= ReasonArrow) return "crosses the arrow of card " + (reason - ReasonArrow + 1);
            if (reason >= ReasonTarget) return "crosses the target of card " + (reason - ReasonTarget + 1);
            if (reason >= ReasonCard) return "crosses card " + (reason - ReasonCard + 1);
            switch (reason)
            {
                case ReasonScreen: return "leaves the screen";
                case ReasonShape: return "not level or upright";
                case ReasonShort: return "no room for a leg";
                case ReasonKeepOut: return "enters the keep-out";
                case ReasonHeader: return "crosses the header";
                case ReasonOwnTarget: return "crosses its own target";
                case ReasonPanel: return "crosses the run panel";
                default: return "no route";
            }
        }

        // --- Fallback -----------------------------------------------------------------------

        // A fixed column under the corner: badge above and no arrows. Also the
        // last resort if the layouter itself throws.
        private static Result Fallback(Request request)
        {
            // Uses only locals and the request, so it does not depend on the static state Work may
            // have left half written.
            CardIn[] cards = request != null ? request.Cards : null;
            int n = cards == null ? 0 : cards.Length;
            Result result = new Result { Cards = new CardOut[n] };
            for (int i = 0; i < n; i++) result.Cards[i] = new CardOut();
            try
            {
                if (request == null) return result;
                // The same scale, width and height defaults as Frame, worked out again from the
                // request.
                float k = Finite(request.Scale) && request.Scale > 0f ? Clamp(request.Scale, 0.5f, 2f) : 1f;
                Box screen = Sane(request.Screen) ? request.Screen
                    : new Box(0f, 0f, 1920f, 1080f);
                float w = Finite(request.CardWidth) && request.CardWidth > 0f
                    ? Min(request.CardWidth, screen.Width) : Min(380f * k, screen.Width);
                float h = Finite(request.HeaderHeight) && request.HeaderHeight >= 0f
                    ? request.HeaderHeight : 26f * k;
                // Without a usable corner, a box 1 pixel wide is used, 5% in from the screen's
                // right edge and spanning the top 5% of its height.
                Box cornerBox = Sane(request.Corner) ? request.Corner
                    : new Box(screen.X1 - 0.05f * screen.Width - 1f, screen.Y0,
                              screen.X1 - 0.05f * screen.Width, screen.Y0 + 0.05f * screen.Height);
                // The column's right edge is the corner's, clipped to the screen, and its left
                // edge is clipped to the screen's left.
                float left = Max(Min(cornerBox.X1, screen.X1) - w, screen.X0);
                float above = screen.Y1 - 2f * k;
                // Cards start 24 pixels (times the scale) under the corner, but no lower than
                // leaves room for the header above the bottom margin.
                float y = Min(cornerBox.Y1 + RoofGap * k, above - h);
                bool placed = false;
                for (int i = 0; i < n; i++)
                {
                    CardIn card = cards[i];
                    CardOut cardOut = result.Cards[i];
                    float cardHeight = card != null && Finite(card.Height) && card.Height > 0f
                        ? card.Height : 24f * k;
                    // The first card is always placed. A later card is deferred when it would push
                    // the header past the bottom margin, or when its index is MaxCards or more.
                    if (placed && (y + cardHeight > above - h || i >= MaxCards))
                    {
                        cardOut.Deferred = true;
                        continue;
                    }
                    // A card too tall to fit is pulled up to end at the bottom margin, though
                    // never above the screen's top.
                    float t = Max(Min(y, above - cardHeight), screen.Y0);
                    cardOut.Rect = new Box(left, t, left + w, t + cardHeight);
                    // Cards without a target get a rectangle and no failure, while those with one
                    // are badge-only.
                    cardOut.BadgeOnly = card != null && card.HasTarget;
                    cardOut.Failure = cardOut.BadgeOnly ? "layout fallback" : null;
                    y = t + cardHeight + CardGap * k;
                    placed = true;
                }
                // The header follows the last placed card.
                result.Header = new Box(left, y, left + w, y + h);
            }
            catch (Exception)
            {
                // If even this throws, every card is marked badge-only, and cards placed before
                // the throw keep their rectangles.
                for (int i = 0; i < n; i++)
                {
                    result.Cards[i].BadgeOnly = true;
                    result.Cards[i].Failure = "layout fallback";
                }
            }
            return result;
        }

        // --- Geometry helpers -------------------------------------------------

        private static bool Hits(float ax, float ay, float bx, float by, Box r, float margin)
        {
            // Because legs are level or upright, comparing a leg's extent with the box widened by
            // margin is an exact test. Edges that only touch do not count, and a negative margin
            // shrinks the box.
            return Max(ax, bx) > r.X0 - margin && Min(ax, bx) < r.X1 + margin
                && Max(ay, by) > r.Y0 - margin && Min(ay, by) < r.Y1 + margin;
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only share an edge do not overlap unless
        /// margin is positive.
        /// </summary>
        private static bool Overlaps(Box a, Box b, float margin)
        {
            return a.X0 < b.X1 + margin && b.X0 < a.X1 + margin
                && a.Y0 < b.Y1 + margin && b.Y0 < a.Y1 + margin;
        }

        private static bool Sane(Box b)
        {
            // A box with NaN or infinite edges, or with zero or negative size, is unusable.
            return Finite(b.X0) && Finite(b.Y0) && Finite(b.X1) && Finite(b.Y1) && !b.Empty;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static float Min(float a, float b) { return a < b ? a : b; }
        private static float Max(float a, float b) { return a > b ? a : b; }
        private static float Abs(float a) { return a < 0f ? -a : a; }
        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
