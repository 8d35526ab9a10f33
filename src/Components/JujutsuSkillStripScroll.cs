/*
 * Turns the character select screen's skill strip panel into a scrollable list while one of this
 * mod's survivors is shown, and hands the game's layout back for any other survivor. A hook on the
 * controller's Awake adds a viewport, a content rect, a ScrollRect and a scrollbar under the
 * panel. It then points the controller's strip container at the content rect, so the strips the
 * game builds land there. Each LateUpdate measures the title and description of every active
 * strip, sizes and stacks the strips by hand, and reports the list height to any size fitter on
 * the panel. Give debounces trouble and Surrender stops for good; both move the strips back to the
 * panel and restore the rects and text settings recorded on the way in.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Added by Rewire to the skill strip container. Its fields carry state between frames, and
    /// LateUpdate's call order matters: Room sets owner, fitter and borrowed, Fit records
    /// placements that Place and Verify read, and Size runs before Hold.
    /// </summary>
    internal sealed class JujutsuSkillStripScroll : MonoBehaviour
    {
        /// <summary>
        /// Base row height is the room divided by this count, however many strips are actually
        /// active.
        /// </summary>
        private const int AuthoredStripCount = 5;
        /// <summary>
        /// Width of the built scrollbar, and the extra right inset strips get when our own bar is
        /// needed.
        /// </summary>
        private const float BarWidth = 8f;
        private const float TextInset = 6f;
        /// <summary>
        /// A panel narrower than this, or a room shorter than ShortestPanel, makes the frame a
        /// problem for Give instead of being laid out.
        /// </summary>
        private const float NarrowestPanel = 240f;
        private const float ShortestPanel = 120f;
        /// <summary>
        /// Number of frames in a row that Verify lets a strip be drawn at a height other than asked
        /// before it surrenders.
        /// </summary>
        private const int WriteFailurePatience = 5;

        /// <summary>
        /// Static, so the Awake hook is added at most once however often Initialize runs.
        /// </summary>
        private static bool hooked;

        private RectTransform content;
        private RectTransform viewport;
        private float spacing;
        private RectOffset padding;
        private RectTransform panel;
        private VerticalLayoutGroup authored;
        private GameObject window;
        private ScrollRect scroll;
        private RectMask2D mask;
        private GameObject bar;
        /// <summary>
        /// Strips moved back to the panel while not surrendered, in the order they left, so Engage
        /// can return them in that order.
        /// </summary>
        private readonly List<RectTransform> lent = new List<RectTransform>();
        /// <summary>
        /// True while the window is active and strips live in content; Disengage clears it.
        /// </summary>
        private bool engaged;
        /// <summary>
        /// True when an outer ScrollRect has the panel as content and the panel also has a vertical
        /// fitter; our scroller then stays off.
        /// </summary>
        private bool borrowed;
        /// <summary>
        /// Set by the first Pin and never cleared.
        /// </summary>
        private bool pinned;
        /// <summary>
        /// Panel height read in Rewire before anything changed; a floor for Pin and for Room's
        /// fallback.
        /// </summary>
        private float authoredHeight;
        private ScrollRect owner;
        private ContentSizeFitter fitter;
        private bool blind;
        /// <summary>
        /// -1 while healthy, otherwise the unscaled time the current problem was first seen by
        /// Give.
        /// </summary>
        private float blindSince = -1f;
        private const float BlindPatience = 1f;
        /// <summary>
        /// The LayoutElement Hold writes to, with its values from before the first write, so
        /// Release can put them back.
        /// </summary>
        private LayoutElement held;
        private float heldMin = -1f;
        private float heldPreferred = -1f;
        private bool heldIsOurs;
        private bool heldEnabled;
        /// <summary>
        /// Last survivor name logged by Aside; cleared while ours shows, so the next stand-aside
        /// logs again.
        /// </summary>
        private string aside;
        /// <summary>
        /// First recorded layout of each rect touched by Place or Band, keyed by instance ID.
        /// </summary>
        private readonly Dictionary<int, Authored> asBuilt = new Dictionary<int, Authored>();
        private readonly List<RectTransform> touched = new List<RectTransform>();
        private const float CrampedFloor = 8f;
        /// <summary>
        /// Original overflow mode and minimum font of each text Squeeze changed; squeezed keeps the
        /// same texts as a list for Relax.
        /// </summary>
        private readonly Dictionary<int, Drawn> guarded = new Dictionary<int, Drawn>();
        private readonly List<TextMeshProUGUI> squeezed = new List<TextMeshProUGUI>();
        private int ignored;
        private bool surrendered;
        private string announced;
        /// <summary>
        /// Description width last used by Fit, reported by Announce.
        /// </summary>
        private float measured;
        /// <summary>
        /// Per strip: height and title band from the latest Fit.
        /// </summary>
        private readonly Dictionary<int, Placement> placed = new Dictionary<int, Placement>();
        private readonly Dictionary<int, Measurement> heights = new Dictionary<int, Measurement>();
        /// <summary>
        /// Pixels added to each measured text height, and the drift Verify tolerates.
        /// </summary>
        private const float Slack = 2f;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.UI.CharacterSelectController.Awake += Install;
        }

        private static void Install(On.RoR2.UI.CharacterSelectController.orig_Awake original, CharacterSelectController self)
        {
            // Rewire runs before the original Awake, so the controller already points at the
            // content rect when it builds strips. If Rewire throws, the error is logged and the
            // original Awake still runs with the vanilla layout.
            try
            {
                Rewire(self);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("strip scroll: install failed tab=vanilla ex=" + ex);
            }
            original(self);
        }

        private static void Rewire(CharacterSelectController self)
        {
            RectTransform container = self.skillStripContainer;
            // A missing container, or a panel that already has this component, leaves things as
            // they are instead of nesting a second viewport.
            if (!container || container.GetComponent<JujutsuSkillStripScroll>()) return;

            // Without a layout group, spacing stays 4 with zero padding, and Engage has no group
            // to disable.
            VerticalLayoutGroup layout = container.GetComponent<VerticalLayoutGroup>();

            GameObject window = new GameObject("JujutsuStripViewport", typeof(RectTransform));
            RectTransform rect = (RectTransform)window.transform;
            rect.SetParent(container, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            // First sibling, so it draws beneath any other children of the panel.
            rect.SetAsFirstSibling();
            // Kept out of the parent's sizing.
            window.AddComponent<LayoutElement>().ignoreLayout = true;

            GameObject contentObject = new GameObject("JujutsuStripContent", typeof(RectTransform));
            RectTransform content = (RectTransform)contentObject.transform;
            content.SetParent(rect, false);
            // Anchored along the top so the strips are placed from the top down.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            float spacing = 4f;
            RectOffset padding = new RectOffset(0, 0, 0, 0);
            if (layout)
            {
                spacing = layout.spacing;
                padding = layout.padding;
            }

            RectMask2D mask = window.AddComponent<RectMask2D>();
            ScrollRect scroll = window.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = rect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped keeps the content from being dragged past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            Scrollbar bar = BuildScrollbar(rect);
            scroll.verticalScrollbar = bar;
            // AutoHide hides the bar whenever the content fits inside the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            JujutsuSkillStripScroll component = container.gameObject.AddComponent<JujutsuSkillStripScroll>();
            component.content = content;
            component.viewport = rect;
            component.spacing = spacing;
            component.padding = padding;
            component.panel = container;
            component.authored = layout;
            component.window = window;
            component.scroll = scroll;
            component.mask = mask;
            component.bar = bar.gameObject;
            // Read now, while the panel still has its authored size.
            component.authoredHeight = container.rect.height;
            // The window stays hidden until Engage shows it for one of ours.
            window.SetActive(false);

            // From here on, the controller adds strips under content rather than under the panel.
            self.skillStripContainer = content;
        }

        private static Scrollbar BuildScrollbar(RectTransform panel)
        {
            // Builds a bar stretched down the right edge of the viewport, BarWidth wide. It has a
            // faint track and a handle inside a full-size sliding area; BottomToTop matches a
            // vertical ScrollRect, where the value 1 means the top.
            GameObject bar = new GameObject("JujutsuStripScrollbar",
                typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)bar.transform;
            rect.SetParent(panel, false);
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = Vector2.one;
            rect.pivot = Vector2.one;
            rect.sizeDelta = new Vector2(BarWidth, 0f);
            rect.anchoredPosition = Vector2.zero;

            Image track = bar.GetComponent<Image>();
            track.color = new Color(1f, 1f, 1f, 0.06f);

            GameObject area = new GameObject("SlidingArea", typeof(RectTransform));
            RectTransform areaRect = (RectTransform)area.transform;
            areaRect.SetParent(rect, false);
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.sizeDelta = Vector2.zero;
            areaRect.anchoredPosition = Vector2.zero;

            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRect = (RectTransform)handle.transform;
            handleRect.SetParent(areaRect, false);
            handleRect.sizeDelta = Vector2.zero;
            handle.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.35f);

            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            return scrollbar;
        }

        // The game's scroll view whose content is the panel, if any.
        private ScrollRect Owner()
        {
            // Walks every ancestor, so the nearest scroll view whose content is exactly the panel
            // is returned; one that holds the panel deeper down does not count.
            for (Transform walk = panel.parent; walk; walk = walk.parent)
            {
                ScrollRect found = walk.GetComponent<ScrollRect>();
                if (found && found.content == panel) return found;
            }
            return null;
        }

        // The panel's own content size fitter, when it sizes the height.
        private ContentSizeFitter Fitter()
        {
            ContentSizeFitter found = panel.GetComponent<ContentSizeFitter>();
            // A disabled fitter, or one that leaves the height unconstrained, counts as no fitter,
            // so the parent is taken to size the panel.
            if (!found || !found.enabled || found.verticalFit == ContentSizeFitter.FitMode.Unconstrained)
                return null;
            return found;
        }

        private float Room()
        {
            // Besides returning the room, this refreshes owner, fitter and borrowed, which Hold,
            // Engage and the scrollbar inset read later in the same frame.
            owner = Owner();
            fitter = Fitter();
            borrowed = owner && fitter;

            if (owner)
            {
                RectTransform mask = owner.viewport ? owner.viewport : owner.transform as RectTransform;
                // With an owner, the room is what its viewport shows, or the scroll view's own
                // rect when it has no viewport.
                return mask ? mask.rect.height : panel.rect.height;
            }
            if (fitter)
            {
                // No owner to hand out room: the parent's height is the room.
                RectTransform parentRect = panel.parent as RectTransform;
                return parentRect ? parentRect.rect.height : Mathf.Max(panel.rect.height, authoredHeight);
            }
            return panel.rect.height;
        }

        private void LateUpdate()
        {
            // Once the panel or any built object is gone, the component stops for good.
            if (!content || !viewport || padding == null || !panel || !window)
            {
                Surrender("cause=objects-gone");
                return;
            }
            if (surrendered)
            {
                // Surrendered: each frame pulls the strips back to the panel and only adjusts
                // text, cramped for ours and restored for others.
                Reclaim();
                if (JujutsuOurSurvivors.ShowingOurs(this)) Cramp();
                else Relax();
                return;
            }

            if (!JujutsuOurSurvivors.ShowingOurs(this))
            {
                // Another survivor is shown: vanilla layout, game text settings, strips back on
                // the panel.
                Aside(JujutsuOurSurvivors.ShownName(this));
                Relax();
                Disengage();
                return;
            }
            aside = null;

            float width = panel.rect.width;
            float room = Room();
            if (width < NarrowestPanel || room < ShortestPanel)
            {
                // The first call only starts Give's clock and changes nothing. Once BlindPatience
                // has passed, the layout is handed back and the texts are cramped, but blind can
                // clear and the list be retaken when the size recovers.
                if (Give("cause=tab-too-small tab=" + width.ToString("F0") + "x" + room.ToString("F0")))
                {
                    Disengage();
                    Cramp();
                }
                return;
            }
            // A good size clears the clock, so a later problem starts a fresh wait.
            blindSince = -1f;
            if (blind)
            {
                blind = false;
                Plugin.Log.LogInfo("skills tab: retaken tab=" + width.ToString("F0") + "x" + room.ToString("F0") + " list=ours");
            }
            // Texts squeezed while cramped get their own settings back before they are measured
            // again.
            Relax();

            Engage();

            float listWidth = content.rect.width;
            // The content width comes from the viewport stretch; at one pixel or less nothing can
            // be measured, so the frame is skipped.
            if (listWidth <= 1f)
            {
                if (Give("cause=list-no-width list=" + listWidth.ToString("F0")
                    + " tab=" + width.ToString("F0") + "x" + room.ToString("F0")))
                    Surrender("cause=list-no-width tab=" + width.ToString("F0") + "x" + room.ToString("F0"));
                return;
            }

            // The height of a strip when its caption fits, derived from the room.
            float available = room - spacing * (AuthoredStripCount - 1) - (padding.top + padding.bottom);
            // Worked example: room 500, spacing 4, no padding gives available 500 - 16 = 484 and
            // baseHeight 96.8.
            float baseHeight = available / AuthoredStripCount;
            if (baseHeight <= 1f)
            {
                if (Give("cause=no-row tabHeight=" + room.ToString("F0") + " row=" + baseHeight.ToString("F0")))
                    Surrender("cause=no-row tabHeight=" + room.ToString("F0") + " row=" + baseHeight.ToString("F0"));
                return;
            }

            // Running list height: vertical padding plus each fitted strip, with spacing only
            // between strips. For example, strips of 122, 96.8 and 96.8 with spacing 4 give 323.6.
            float total = padding.top + padding.bottom;
            float right = padding.right;

            // First pass: Fit measures every active strip and records its placement before any
            // strip is moved.
            int shown = 0;
            for (int i = 0; i < content.childCount; i++)
            {
                RectTransform strip = content.GetChild(i) as RectTransform;
                if (!strip || !strip.gameObject.activeInHierarchy) continue;
                total += Fit(strip, baseHeight) + (shown > 0 ? spacing : 0f);
                shown++;
            }

            // When the list is longer than the room and our own bar shows,
            // the bar takes its width from the strips.
            if (!borrowed && total > room) right += BarWidth;

            // Second pass: strips are stacked downward from the top padding, each at the height
            // Fit recorded.
            float top = padding.top;
            for (int i = 0; i < content.childCount; i++)
            {
                RectTransform strip = content.GetChild(i) as RectTransform;
                if (!strip || !strip.gameObject.activeInHierarchy) continue;
                top += Place(strip, padding.left, right, top, baseHeight) + spacing;
            }

            // The content height gives the ScrollRect its range; Hold then feeds the fitter,
            // Verify checks that a strip took its size, and Announce logs any change.
            Size(content, total);
            Hold(total, room);
            Verify();
            Announce(shown, room, baseHeight, total);
        }

        // Asks the panel's fitter for the list's height while borrowed, and
        // for the room otherwise.
        private void Hold(float wanted, float room)
        {
            if (!fitter) { Release(); return; }
            // Borrowed: the fitter grows the panel to the whole list so the outer scroll view
            // scrolls it. Otherwise the panel is held to the room and our own ScrollRect scrolls
            // the list.
            float hold = borrowed ? wanted : room;

            LayoutElement held = panel.GetComponent<LayoutElement>();
            if (!held)
            {
                held = panel.gameObject.AddComponent<LayoutElement>();
                heldIsOurs = true;
            }
            // Originals are captured the first time an element is seen, so Release restores values
            // from before any of our writes.
            if (this.held != held)
            {
                this.held = held;
                heldMin = held.minHeight;
                heldPreferred = held.preferredHeight;
                heldEnabled = held.enabled;
            }
            if (!held.enabled) held.enabled = true;
            if (!Mathf.Approximately(held.preferredHeight, hold)) held.preferredHeight = hold;
            // The min height is written only in MinSize mode, the mode in which the fitter reads
            // it.
            if (fitter.verticalFit == ContentSizeFitter.FitMode.MinSize
                && !Mathf.Approximately(held.minHeight, hold)) held.minHeight = hold;
        }

        private void Release()
        {
            // With nothing held, the field is just cleared.
            if (!held) { this.held = null; return; }
            held.minHeight = heldMin;
            held.preferredHeight = heldPreferred;
            // An element this component added is disabled rather than destroyed, so it stops
            // affecting layout.
            held.enabled = heldIsOurs ? false : heldEnabled;
            held = null;
        }

        private void Engage()
        {
            if (!engaged)
            {
                engaged = true;
                window.SetActive(true);
                // Lent strips go back into the list in the order they left.
                int back = 0;
                // Strips go to indices 0, 1, 2 and so on in lent order; strips the game has placed
                // in content since end up after them.
                for (int i = 0; i < lent.Count; i++)
                {
                    RectTransform strip = lent[i];
                    if (!strip) continue;
                    strip.SetParent(content, false);
                    strip.SetSiblingIndex(back++);
                }
                lent.Clear();
                // Pin acts only once over the component's whole life.
                Pin();
            }
            // Checked every frame so the group stays off while Place sets the strip rects; an
            // enabled group would set them itself.
            if (authored && authored.enabled) authored.enabled = false;

            // Our own scroller only when no foreign scroller grows the panel.
            bool nested = !borrowed;
            if (scroll && scroll.enabled != nested) scroll.enabled = nested;
            if (mask && mask.enabled != nested) mask.enabled = nested;
            if (bar && bar.activeSelf != nested) bar.SetActive(nested);
            // Puts the viewport back to filling the panel if anything moved it, writing only on a
            // difference.
            if (viewport.anchorMin != Vector2.zero || viewport.anchorMax != Vector2.one
                || viewport.pivot != new Vector2(0.5f, 0.5f)
                || viewport.sizeDelta != Vector2.zero || viewport.anchoredPosition != Vector2.zero)
            {
                viewport.anchorMin = Vector2.zero;
                viewport.anchorMax = Vector2.one;
                viewport.pivot = new Vector2(0.5f, 0.5f);
                viewport.sizeDelta = Vector2.zero;
                viewport.anchoredPosition = Vector2.zero;
            }
        }

        // Logs once for each survivor the tab stands aside for.
        private void Aside(string who)
        {
            if (aside == who) return;
            aside = who;
            Plugin.Log.LogInfo("skills tab: aside survivor=" + who + " layout=vanilla");
        }

        private void Disengage()
        {
            // Only an engaged tab has rects, a held element and a window to undo; Reclaim runs
            // either way.
            if (engaged)
            {
                engaged = false;
                GiveBack();
                Release();
                if (window) window.SetActive(false);
                if (authored) authored.enabled = true;
            }
            // The strips go back to the panel so the game finds them there.
            Reclaim();
        }

        // Records a rect's authored layout once, to be put back on standing down.
        private void Remember(RectTransform rect)
        {
            // The first record wins, so later calls never overwrite the authored values with ones
            // this component wrote.
            int id = rect.GetInstanceID();
            if (asBuilt.ContainsKey(id)) return;
            asBuilt[id] = new Authored
            {
                AnchorMin = rect.anchorMin, AnchorMax = rect.anchorMax, Pivot = rect.pivot,
                SizeDelta = rect.sizeDelta, AnchoredPosition = rect.anchoredPosition
            };
            touched.Add(rect);
        }

        private void GiveBack()
        {
            int restored = 0;
            for (int i = 0; i < touched.Count; i++)
            {
                RectTransform rect = touched[i];
                // Rects destroyed in the meantime are skipped.
                if (!rect || !asBuilt.TryGetValue(rect.GetInstanceID(), out Authored was)) continue;
                rect.anchorMin = was.AnchorMin;
                rect.anchorMax = was.AnchorMax;
                rect.pivot = was.Pivot;
                rect.sizeDelta = was.SizeDelta;
                rect.anchoredPosition = was.AnchoredPosition;
                restored++;
            }
            // The authored layouts stay recorded, so a rect touched again
            // is still restored to what it was first.
            touched.RemoveAll(rect => !rect);
            if (restored > 0) Plugin.Log.LogInfo(string.Format("skills tab: boxes restored count={0}", restored));
        }

        private void Pin()
        {
            if (pinned) return;
            pinned = true;
            // Pin fixes the height only when neither a fitter nor stretched anchors decide it. It
            // writes both the rect and a LayoutElement, so a parent layout keeps the panel at that
            // height; for example, a panel now 300 tall with an authored 320 is held at 320.
            bool sized = Fitter();
            bool stretched = !Mathf.Approximately(panel.anchorMin.y, panel.anchorMax.y);
            float height = Mathf.Max(panel.rect.height, authoredHeight);
            if (!sized && !stretched && height > 1f)
            {
                panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);
                LayoutElement element = panel.GetComponent<LayoutElement>();
                if (!element) element = panel.gameObject.AddComponent<LayoutElement>();
                element.preferredHeight = height;
                element.minHeight = height;
            }
            Plugin.Log.LogInfo(string.Format("skills tab: panel size={0:F0}x", panel.rect.width)
                + string.Format("{0:F0} authored={1:F0}", panel.rect.height, authoredHeight)
                + (sized ? " sizing=contents"
                    : stretched ? " sizing=parent" : string.Format(" sizing=group pinned={0:F0}", height))
                + (Owner() ? " owner=foreign-scroll" : "")
                + " list=ours");
        }

        // True once a problem has lasted longer than the patience allows.
        private bool Give(string reason)
        {
            // Debounce: the first call starts the clock and returns false. With the clock started
            // at 10.0, a call at 10.4 returns false and one at 11.0 returns true.
            if (blindSince < 0f)
            {
                blindSince = Time.unscaledTime;
                return false;
            }
            if (Time.unscaledTime - blindSince < BlindPatience) return false;
            // The warning is logged once per spell of blindness, not once per frame.
            if (!blind)
            {
                blind = true;
                Plugin.Log.LogWarning("skills tab: stood down layout=vanilla guard=on retake=on-measure " + reason);
            }
            return true;
        }

        private void Surrender(string reason)
        {
            // Set before Disengage, so its Reclaim does not fill lent, and later frames take the
            // surrendered path.
            surrendered = true;
            try
            {
                // Scroller and mask are turned off here, since Disengage only hides the window
                // when the tab was engaged.
                if (window)
                {
                    ScrollRect scroller = window.GetComponent<ScrollRect>();
                    if (scroller) scroller.enabled = false;
                    RectMask2D clip = window.GetComponent<RectMask2D>();
                    if (clip) clip.enabled = false;
                }
                Disengage();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("skills tab: hand back failed ex=" + ex);
            }
            // Logged even when the hand-back threw.
            Plugin.Log.LogError("skills tab: stopped for good layout=vanilla guard=on " + reason);
        }

        private void Cramp()
        {
            if (!panel) return;
            // Walks the panel's direct children, where strips sit after Reclaim.
            for (int i = 0; i < panel.childCount; i++)
            {
                RectTransform strip = panel.GetChild(i) as RectTransform;
                if (!strip) continue;
                Squeeze(Title(strip));
                Squeeze(Description(strip));
            }
        }

        private void Squeeze(TextMeshProUGUI text)
        {
            // A text already guarded is skipped, so the saved values stay the game's rather than
            // the cramp's.
            if (!text || guarded.ContainsKey(text.GetInstanceID())) return;
            guarded[text.GetInstanceID()] = new Drawn { Overflow = text.overflowMode, Floor = text.fontSizeMin };
            squeezed.Add(text);
            // A lower floor lets autosize shrink the text into the box.
            if (text.enableAutoSizing && text.fontSizeMin > CrampedFloor) text.fontSizeMin = CrampedFloor;
            // Ellipsis cuts text that still does not fit, instead of letting it spill out of its
            // box.
            if (text.overflowMode != TextOverflowModes.Ellipsis) text.overflowMode = TextOverflowModes.Ellipsis;
        }

        // The game's own choice back on every text the cramp touched.
        private void Relax()
        {
            if (squeezed.Count == 0) return;
            for (int i = 0; i < squeezed.Count; i++)
            {
                TextMeshProUGUI text = squeezed[i];
                if (!text || !guarded.TryGetValue(text.GetInstanceID(), out Drawn was)) continue;
                text.overflowMode = was.Overflow;
                // The minimum font goes back only if autosize is still on, matching Squeeze, which
                // lowers it only then.
                if (text.enableAutoSizing) text.fontSizeMin = was.Floor;
            }
            // Both collections are emptied, so the next Squeeze records fresh originals.
            squeezed.Clear();
            guarded.Clear();
        }

        // Moves every strip from the list back to the panel; unless
        // surrendered, they are remembered as lent.
        private void Reclaim()
        {
            if (!content || !panel) return;
            // Always takes child 0, because SetParent removes it from content; the counter caps
            // the loop at the starting count.
            for (int i = content.childCount; i > 0 && content.childCount > 0; i--)
            {
                Transform child = content.GetChild(0);
                if (!child) break;
                child.SetParent(panel, false);
                // Strips reclaimed after surrendering are not recorded, so nothing is ever
                // returned to content.
                if (!surrendered && child is RectTransform strip) lent.Add(strip);
            }
        }

        private void Verify()
        {
            RectTransform sample = null;
            // The sample is the first active strip that has a Fit record; with none, the counter
            // resets.
            for (int i = 0; i < content.childCount && !sample; i++)
            {
                RectTransform strip = content.GetChild(i) as RectTransform;
                if (!strip || !strip.gameObject.activeInHierarchy) continue;
                if (placed.ContainsKey(strip.GetInstanceID())) sample = strip;
            }
            if (!sample) { ignored = 0; return; }

            Placement asked = placed[sample.GetInstanceID()];
            // Within Slack, the size held: asked 122 and drawn 120.5 passes, drawn 118 counts a
            // miss.
            if (Mathf.Abs(sample.rect.height - asked.Height) <= Slack)
            {
                ignored = 0;
                return;
            }
            // Misses are counted only in a row; any good frame resets the count.
            ignored++;
            if (ignored < WriteFailurePatience) return;

            Surrender(string.Format("cause=size-ignored asked={0:F0} ", asked.Height)
                + string.Format("drawn={0:F0} frames={1}", sample.rect.height, ignored));
        }

        // One summary line per change of shape rather than one per frame.
        private void Announce(int shown, float height, float baseHeight, float wanted)
        {
            // The shape joins strip count, room, row, list height, measured width and borrowed; a
            // change in any of them logs once more.
            string shape = shown + "/" + height.ToString("F0") + "/" + baseHeight.ToString("F0")
                + "/" + wanted.ToString("F0") + "/" + measured.ToString("F0") + "/" + borrowed;
            if (shape == announced) return;
            announced = shape;
            Plugin.Log.LogInfo("skills tab: shape survivor=" + JujutsuOurSurvivors.ShownName(this)
                + string.Format(" strips={0} tab={1:F0}x{2:F0}", shown, panel.rect.width, height)
                + string.Format(" row={0:F0} wrap={1:F0}", baseHeight, measured)
                + string.Format(" list={0:F0} content={1:F0}", wanted, content.rect.height)
                + (borrowed ? " mode=borrowed" : (wanted > height ? " mode=scrolling" : " mode=fits")));
            Report();
        }

        private void Report()
        {
            // Details only the first two active strips, indexed by their position in content.
            for (int shown = 0, i = 0; i < content.childCount && shown < 2; i++)
            {
                RectTransform strip = content.GetChild(i) as RectTransform;
                if (!strip || !strip.gameObject.activeSelf) continue;
                shown++;

                TextMeshProUGUI text = Description(strip);
                TextMeshProUGUI name = Title(strip);
                Plugin.Log.LogInfo(string.Format("  strip {0}: rect={1:F0}x", i, strip.rect.width)
                    + strip.rect.height.ToString("F0")
                    + (placed.TryGetValue(strip.GetInstanceID(), out Placement asked)
                        ? string.Format(" asked={0:F0} title={1:F0}", asked.Height, asked.Title) : " measured=no")
                    + (text ? string.Format(" font={0:F1}", text.fontSize)
                        + string.Format(" autosize={0}", text.enableAutoSizing)
                        + string.Format(" range={0:F1}-{1:F1}", text.fontSizeMin, text.fontSizeMax)
                        + string.Format(" box={0:F0}x", text.rectTransform.rect.width)
                        + string.Format("{0:F0}", text.rectTransform.rect.height)
                        + string.Format(" wants={0:F0}", text.preferredHeight) : " description=none"));
                if (name)
                    Plugin.Log.LogInfo(string.Format("    title: text='{0}' font={1:F1}", name.text, name.fontSize)
                        + string.Format(" autosize={0}", name.enableAutoSizing)
                        + string.Format(" range={0:F1}-{1:F1}", name.fontSizeMin, name.fontSizeMax)
                        + string.Format(" box={0:F0}x", name.rectTransform.rect.width)
                        + string.Format("{0:F0}", name.rectTransform.rect.height)
                        + string.Format(" wantsAtCeiling={0:F0}", name.preferredHeight));
            }
        }

        // Measures the title and the description at the strip's width and
        // returns the height the strip needs, at least the base height.
        private float Fit(RectTransform strip, float baseHeight)
        {
            float wanted = baseHeight;
            float titleHeight = 0f;
            TextMeshProUGUI text = Description(strip);
            TextMeshProUGUI heading = Title(strip);
            if (text)
            {
                RectTransform box = text.rectTransform;
                float width = MeasuringWidth(box);
                // The title is measured at the description's width and its largest autosize font.
                titleHeight = TitleHeight(heading, width);
                // Without a usable width, the strip keeps baseHeight; the title height is still
                // recorded.
                if (width > 1f)
                {
                    // The description is measured at its smallest autosize font, the most it can
                    // shrink.
                    float need = Measure(text, width, false) + Slack;
                    // Three insets: above the title, between the bands and below the description.
                    // With base 96.8, title 24 and need 80, the strip wants 24 + 80 + 18 = 122.
                    wanted = Mathf.Max(baseHeight, titleHeight + need + TextInset * 3f);
                }
                measured = width;
            }
            // A strip with no description is still recorded, at baseHeight with no title band.
            placed[strip.GetInstanceID()] = new Placement { Height = wanted, Title = titleHeight };
            return wanted;
        }

        // The title's wrapped height at the width, or an estimate from its
        // drawn size when no width is known yet.
        private float TitleHeight(TextMeshProUGUI name, float width)
        {
            if (!name) return 0f;
            if (width > 1f) return Measure(name, width, true) + Slack;
            // Estimate with no width: a largest font of 20 gives 20 * 1.35 + 2 = 29.
            return DrawnAt(name, true) * 1.35f + Slack;
        }

        // The font size a text is drawn at: the autosize bound asked for,
        // or its own size when autosize is off or the bound is unset.
        private static float DrawnAt(TextMeshProUGUI text, bool largest)
        {
            if (!text.enableAutoSizing) return text.fontSize;
            float size = largest ? text.fontSizeMax : text.fontSizeMin;
            // A bound of zero or less falls back to the current font size.
            return size > 0f ? size : text.fontSize;
        }

        // Lands one strip's rect where the list is asking for it and the two
        // texts in their own bands.
        private float Place(RectTransform strip, float left, float right, float top, float baseHeight)
        {
            // A strip without a Fit record is fitted on the spot, so Place always has a height.
            if (!placed.TryGetValue(strip.GetInstanceID(), out Placement asked))
            {
                Fit(strip, baseHeight);
                asked = placed[strip.GetInstanceID()];
            }
            float wanted = asked.Height;

            // Recorded before any write, so GiveBack restores the strip's own layout.
            Remember(strip);
            if (strip.anchorMin != new Vector2(0f, 1f) || strip.anchorMax != Vector2.one
                || strip.pivot != new Vector2(0.5f, 1f))
            {
                strip.anchorMin = new Vector2(0f, 1f);
                strip.anchorMax = Vector2.one;
                strip.pivot = new Vector2(0.5f, 1f);
            }
            // Negative width trims both insets, and the x offset shifts the rect toward the larger
            // one. With left 0 and right 8, the strip is 8 narrower and sits 4 left, so the 8 come
            // off the right.
            Vector2 size = new Vector2(-(left + right), wanted);
            // A squared tolerance of 0.25 means nothing is rewritten for drift under half a pixel.
            if ((strip.sizeDelta - size).sqrMagnitude > 0.25f) strip.sizeDelta = size;
            Vector2 pos = new Vector2((left - right) * 0.5f, -top);
            if ((strip.anchoredPosition - pos).sqrMagnitude > 0.25f) strip.anchoredPosition = pos;

            Band(Title(strip), TextInset, asked.Title);
            // Title band from 6 down, description from 12 plus the title, leaving 6 below. With
            // wanted 122 and title 24, the description starts at 36 and is 80 tall, ending at 116.
            Band(Description(strip), TextInset * 2f + asked.Title, wanted - asked.Title - TextInset * 3f);

            return wanted;
        }

        // Anchors a text along the strip's top, keeping its horizontal
        // insets, and gives it a band of the given height from the top.
        private void Band(TextMeshProUGUI text, float top, float height)
        {
            if (!text) return;
            RectTransform box = text.rectTransform;
            Remember(box);
            // On re-anchoring, the box keeps its total horizontal inset, split evenly, since x is
            // set to 0; a width delta of -20 leaves 10 on each side.
            float half = Mathf.Abs(box.sizeDelta.x) * 0.5f;
            if (box.anchorMin != new Vector2(0f, 1f) || box.anchorMax != Vector2.one
                || box.pivot != new Vector2(0.5f, 1f))
            {
                box.anchorMin = new Vector2(0f, 1f);
                box.anchorMax = Vector2.one;
                box.pivot = new Vector2(0.5f, 1f);
                box.sizeDelta = new Vector2(-half * 2f, box.sizeDelta.y);
            }
            Vector2 size = new Vector2(box.sizeDelta.x, height);
            if (Mathf.Abs(box.sizeDelta.y - height) > 0.5f) box.sizeDelta = size;
            Vector2 pos = new Vector2(0f, -top);
            if ((box.anchoredPosition - pos).sqrMagnitude > 0.25f) box.anchoredPosition = pos;
        }

        private static void Size(RectTransform rect, float height)
        {
            // Keeps the width and changes the height only when it differs by over half a pixel.
            Vector2 size = new Vector2(rect.sizeDelta.x, height);
            if (Mathf.Abs(rect.sizeDelta.y - height) > 0.5f) rect.sizeDelta = size;
        }

        // The preferred height of a text at a width and drawn size, cached
        // per text until its content, width or size changes.
        private float Measure(TextMeshProUGUI text, float width, bool largest)
        {
            float size = DrawnAt(text, largest);
            int id = text.GetInstanceID();
            // A cached height is reused only while text, width (within half a pixel) and font size
            // all match.
            if (heights.TryGetValue(id, out Measurement at)
                && at.Text == text.text
                && Mathf.Abs(at.Width - width) < 0.5f
                && Mathf.Approximately(at.Size, size))
                return at.Height;
            bool wasAuto = text.enableAutoSizing;
            float wasSize = text.fontSize;
            // Autosize is turned off and the size fixed only for the measurement, then both are
            // restored, so the drawn text is left as it was.
            text.enableAutoSizing = false;
            text.fontSize = size;
            float height = text.GetPreferredValues(text.text, width, 0f).y;
            text.fontSize = wasSize;
            text.enableAutoSizing = wasAuto;
            heights[id] = new Measurement { Text = text.text, Width = width, Size = size, Height = height };
            return height;
        }

        // The width a text box gets inside the list, less the insets of every
        // horizontally stretched rect between it and the list.
        private float MeasuringWidth(RectTransform box)
        {
            // Starts from the list's inner width less 8, then adds each stretched rect's width
            // delta from the box up to the list. For example, 400 with no padding gives 392, and a
            // strip at -8 and a box at -12 bring it to 372.
            float width = content.rect.width - padding.horizontal - 8f;
            if (width <= 1f) return 0f;
            for (RectTransform walk = box; walk && walk != content; walk = walk.parent as RectTransform)
                if (!Mathf.Approximately(walk.anchorMin.x, walk.anchorMax.x)) width += walk.sizeDelta.x;
            return width;
        }

        private static TextMeshProUGUI Description(RectTransform strip)
        {
            // Fixed path inside the strip; a strip built without it has no description, and Fit
            // then keeps the base height.
            Transform panel = strip.Find("Inner/SkillDescriptionPanel/SkillDescription");
            return panel ? panel.GetComponent<TextMeshProUGUI>() : null;
        }

        private static TextMeshProUGUI Title(RectTransform strip)
        {
            // Fixed path inside the strip; without it the title takes no band.
            Transform name = strip.Find("Inner/SkillDescriptionPanel/SkillName");
            return name ? name.GetComponent<TextMeshProUGUI>() : null;
        }

        /// <summary>
        /// Rect layout as first recorded, written back by GiveBack.
        /// </summary>
        private struct Authored
        {
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 SizeDelta;
            internal Vector2 AnchoredPosition;
        }

        /// <summary>
        /// A text's overflow mode and minimum autosize font from before Squeeze.
        /// </summary>
        private struct Drawn
        {
            internal TextOverflowModes Overflow;
            internal float Floor;
        }

        /// <summary>
        /// One Measure result, with the text, width and font size it was taken at.
        /// </summary>
        private struct Measurement
        {
            internal string Text;
            internal float Width;
            internal float Size;
            internal float Height;
        }

        /// <summary>
        /// Height asked for a strip and the title band inside it, from Fit.
        /// </summary>
        private struct Placement
        {
            internal float Height;
            internal float Title;
        }
    }
}
