/*
 * Draws an on-screen guide for the local player's survivor, built under each HUD's main panel when
 * that HUD wakes. Update reads key edges, checks that the player controls a live body on a stage
 * that has settled, and moves a per-user GuideSession through its modes: closed, tour, guide,
 * moment and nudge. LateUpdate (Track) refills every widget when the session's version or the key
 * labels change; otherwise it re-measures targets, obstacles and the roof and lays out again only
 * when something moved. Layout asks the GuideLayout solver to place cards, splitting a page into
 * up to three parts, and Apply positions cards, arrows, brackets and badges. Read pages, tour
 * state, nudges and shown moments persist through GuideMemory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide
{
    // The guide's on-screen drawing, built once per HUD from code under the HUD's main panel.
    [DefaultExecutionOrder(32000)]
    internal sealed class GuideOverlay : MonoBehaviour
    {
        /// <summary>
        /// The anchors run below 0 and above 1 by the same amount, so with zero offsets the layer
        /// overhangs the main panel equally on every side.
        /// </summary>
        private const float LayerAnchorMin = -0.055555556f;
        private const float LayerAnchorMax = 1.0555556f;

        /// <summary>
        /// Written together with overrideSorting, so this canvas sorts on its own instead of
        /// following its parent; Draw writes it again if anything changes it.
        /// </summary>
        private const int SortingOrder = 30;

        // A page draws at most three cards; the widget pools are sized to match.
        private const int MostCards = 3;

        /// <summary>
        /// Sizes the bracket, badge and slot pools. Slot numbers never exceed it, so the Numbers
        /// table, which runs to "16", always has a label for them.
        /// </summary>
        private const int MostTargets = 16;
        /// <summary>
        /// Layout's split loop stops after this many parts, and partResults and partOrders are
        /// sized to match.
        /// </summary>
        private const int MostParts = 3;

        /// <summary>
        /// All timings here are in unscaled seconds. Open reuses the last closed page only when it
        /// was closed less than this long ago.
        /// </summary>
        private const float ReopenWindow = 60f;
        /// <summary>
        /// MarkRead counts a page as read only after PageSeen reaches this.
        /// </summary>
        private const float ReadAfter = 1.5f;
        /// <summary>
        /// Once the map has been open this long (MapSeen), Apply stops tracking its frames and
        /// Track hides them.
        /// </summary>
        private const float MapFramesFor = 6f;
        /// <summary>
        /// Clocks closes a moment after this long and a nudge after NudgeFor.
        /// </summary>
        private const float MomentFor = 7f;
        private const float NudgeFor = 8f;
        /// <summary>
        /// Moments fire at least this far apart, and the poll that looks for one runs at most every
        /// MomentPoll.
        /// </summary>
        private const float MomentGap = 20f;
        private const float MomentPoll = 0.25f;
        /// <summary>
        /// Gate needs the body in control for this long before the stage counts as settled.
        /// </summary>
        private const float ControlSettle = 1f;
        /// <summary>
        /// Track re-reads the HUD's obstacle rectangles at most this often.
        /// </summary>
        private const float ObstacleInterval = 0.25f;

        /// <summary>
        /// The ceiling and run panel are re-read this often and count as moved only past RoofMoved
        /// units; RoofMargin, times the scale, is the gap kept below the ceiling and above the
        /// corner.
        /// </summary>
        private const float RoofInterval = 0.5f;
        private const float RoofMoved = 8f;
        private const float RoofMargin = 24f;

        /// <summary>
        /// Edge tolerance for Differs and centre tolerance for Pulsed, in layer units.
        /// </summary>
        private const float Moved = 1f;
        /// <summary>
        /// A size change under this fraction of the laid size is a pulse: a laid width of 100 that
        /// becomes 120 is a pulse (20 &lt; 25), but 130 is not.
        /// </summary>
        private const float Pulse = 0.25f;
        /// <summary>
        /// Bounds for the corner scale taken from JujutsuGuideTargets.CornerScale; every card,
        /// arrow and badge size is multiplied by the clamped value.
        /// </summary>
        private const float MinScale = 0.8f;
        private const float MaxScale = 1.25f;

        // Keeps cards out of the centre of the screen.
        private const float KeepOutX = 240f;
        /// <summary>
        /// Both values are half extents around the layer's centre. On a 1920×1080 layer the
        /// kept-out box spans x 720..1200 and y 380..700.
        /// </summary>
        private const float KeepOutY = 160f;

        /// <summary>
        /// Multiplies unscaled time inside the sine in Track, which drives the bracket breath value
        /// between 0.55 and 1.0.
        /// </summary>
        private const float BreathRate = 7.853982f;

        /// <summary>
        /// The single Probe log runs this long after the overlay first draws.
        /// </summary>
        private const float ProbeDelay = 0.5f;
        /// <summary>
        /// After a wheel page turn, Wheel ignores scrolling for WheelPause; partial scrolling that
        /// has seen no new input for WheelForget is dropped.
        /// </summary>
        private const float WheelPause = 0.18f;
        private const float WheelForget = 0.4f;

        /// <summary>
        /// Static, so Initialize adds the HUD.Awake hook only once no matter how many times it is
        /// called.
        /// </summary>
        private static bool hooked;

        // Warnings that would otherwise repeat every frame.
        private static bool reportedNoPanel;
        private static bool reportedFallback;
        private static bool reportedDisabled;
        /// <summary>
        /// The sorting line in Draw is logged only the first time Draw has to rewrite the canvas
        /// sorting.
        /// </summary>
        private static bool reportedSorting;

        /// <summary>
        /// Static: the glyph check runs once per font asset for the whole process, and only for the
        /// game's default language font.
        /// </summary>
        private static TMP_FontAsset glyphsCheckedFor;

        /// <summary>
        /// Static, so the chat line in Refused appears only once per process, while the log warning
        /// repeats on every refused press.
        /// </summary>
        private static bool refusalSaid;

        private HUD hud;
        private RectTransform layer;
        private Canvas canvas;
        private CanvasGroup group;
        /// <summary>
        /// False until BuildViews has finished; Update and LateUpdate do nothing while it is false.
        /// </summary>
        private bool built;
        /// <summary>
        /// The font last pushed to every text; ApplyFont compares against it so texts are restyled
        /// only when GuideUi.Font returns a different asset.
        /// </summary>
        private TMP_FontAsset fontApplied;
        private GuideHeaderView header;
        private GuideLegendView legend;
        private GuideNudgeView nudge;

        /// <summary>
        /// The HUD target cached by RefreshTarget. body, identity, book and character are
        /// recomputed from it only when the target object changes.
        /// </summary>
        private GameObject bodyObject;
        private CharacterBody body;
        private NetworkIdentity identity;
        /// <summary>
        /// book and character are either both set or book is null; RefreshTarget enforces the pair.
        /// </summary>
        private GuideBook book;
        private JujutsuCharacter character;
        /// <summary>
        /// The session for the HUD's local user, taken from GuideSession.For; Step fetches a new
        /// one whenever the user id differs from sessionUser.
        /// </summary>
        private GuideSession session;

        /// <summary>
        /// The previous frame's held state for each key, so that Rising reports only the frame a
        /// key goes down.
        /// </summary>
        private bool guideHeld;
        private bool nextHeld;
        private bool backHeld;
        private bool pageDownHeld;
        private bool pageUpHeld;
        /// <summary>
        /// Set in Fill from GuideText.ArrowKeysTaken; while true, Usable treats a guide key bound
        /// to Left or Right Arrow as unusable.
        /// </summary>
        private bool arrowsTaken;
        /// <summary>
        /// True when the last Step saw mouse-and-keyboard input; ControlGained auto-opens only for
        /// such a player.
        /// </summary>
        private bool keyboardUser;

        /// <summary>
        /// The body whose settling Gate is timing, and when that timing began. Nulling gateBody
        /// restarts the timer on the next Gate call.
        /// </summary>
        private GameObject gateBody;
        private float gateSince;
        /// <summary>
        /// Unscaled time before which Moments does not poll the book's moment conditions again.
        /// </summary>
        private float nextMomentPoll;
        /// <summary>
        /// True while the overlay is visible; Track, and so all filling and layout, runs only while
        /// it is set.
        /// </summary>
        private bool drawing;
        /// <summary>
        /// Set by the binding event and consumed in the next Step, which then decides whether the
        /// labels need a refill.
        /// </summary>
        private bool bindingsPinged;
        /// <summary>
        /// The input source current at the last Fill; a binding ping with a different source forces
        /// a refill so the labels show that device's keys.
        /// </summary>
        private MPEventSystem.InputSource filledSource;
        /// <summary>
        /// Key of the last "open" log line (what, part, mode), so one relayout of the same view is
        /// logged only once.
        /// </summary>
        private string loggedOpen;
        private bool subscribed;

        /// <summary>
        /// What the last Fill put on screen; Track, Layout and Apply branch on it.
        /// </summary>
        private View view;
        private GuidePage drawnPage;
        private string drawnTitle;
        private string survivorName;
        private string keysLine;
        /// <summary>
        /// Bottom-left corner of the layer rect at the last Layout. ToBox subtracts it to give the
        /// solver coordinates starting at zero, and ToLayer adds it back.
        /// </summary>
        private Vector2 origin;
        /// <summary>
        /// Layer size at the last Layout; Track relayouts when the size moves more than half a unit
        /// (squared distance over 0.25).
        /// </summary>
        private Vector2 drawnScreen;
        private float nextObstacleRead;
        /// <summary>
        /// True when Apply last showed the map's frames; Track forces a relayout once MapSeen
        /// passes MapFramesFor so they are hidden.
        /// </summary>
        private bool framesShown;
        /// <summary>
        /// Unscaled size returned by the nudge view; PlaceNudge multiplies its width by the current
        /// scale.
        /// </summary>
        private Vector2 nudgeSize;
        /// <summary>
        /// Only the first slotCount slots are in use; AddSlot fills them in order and HideAll sets
        /// the count back to zero.
        /// </summary>
        private int slotCount;
        private int shownCount;
        /// <summary>
        /// How many HUD obstacles lead the obstacle list in the last request; NameObstacle uses it
        /// to tell HUD panels from target rectangles.
        /// </summary>
        private int requestObstacles;
        /// <summary>
        /// The ceiling and run panel used by the last request, which RoofChanged compares new
        /// readings against.
        /// </summary>
        private float nextRoofRead;
        private float laidCeiling;
        private Rect laidRunPanel;

        /// <summary>
        /// probed marks the one diagnostic probe as done; probeAt is when it is due, with zero or
        /// less meaning not yet scheduled.
        /// </summary>
        private bool probed;
        private float probeAt;

        /// <summary>
        /// Scroll gathered toward a whole page turn, when scroll input last arrived, and when the
        /// pause after a turn ends.
        /// </summary>
        private float wheelGathered;
        private float wheelAt;
        private float wheelDeafUntil;

        /// <summary>
        /// Counts from the last Apply, used only in the open log line.
        /// </summary>
        private int arrowsDrawn;
        private int badgeOnly;

        /// <summary>
        /// Must run before any HUD wakes: the overlay is attached from the HUD.Awake hook, so a HUD
        /// already awake gets none.
        /// </summary>
        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;

            GuideSession.Initialize();
            On.RoR2.UI.HUD.Awake += Attach;
        }

        /// <summary>
        /// The HUD's own Awake runs first, so its panels exist before the overlay is parented under
        /// them. Any throw from Build is reported and switches the guide off through GuideBooks.
        /// </summary>
        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD hud)
        {
            original(hud);
            try
            {
                Build(hud);
            }
            catch (Exception ex)
            {
                GuideBooks.Report("overlay part=Build", ex);
                GuideBooks.SwitchOff("overlay build failed");
            }
        }

        private static void Build(HUD hud)
        {
            // Unity's object test treats a destroyed HUD or panel like a missing one, so both skip
            // the build.
            GameObject mainPanel = hud && hud.mainUIPanel ? hud.mainUIPanel : null;
            if (!mainPanel)
            {
                if (!reportedNoPanel)
                {
                    reportedNoPanel = true;
                    Plugin.Log.LogWarning("guide: build skipped reason=noMainUIPanel");
                }
                // A missing panel is handled like a thrown build: the guide is switched off
                // through the same call.
                GuideBooks.SwitchOff("overlay build failed");
                return;
            }

            GameObject layerObject = new GameObject("JujutsuGuide", typeof(RectTransform));
            RectTransform root = (RectTransform)layerObject.transform;
            // worldPositionStays is false, so anchors and offsets are read relative to the main
            // panel and not kept from world space.
            root.SetParent(mainPanel.transform, false);

            root.anchorMin = new Vector2(LayerAnchorMin, LayerAnchorMin);
            root.anchorMax = new Vector2(LayerAnchorMax, LayerAnchorMax);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // A nested canvas with overrideSorting draws at SortingOrder regardless of the parent
            // canvas's order.
            Canvas canvas = layerObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;

            // The group starts invisible and neither blocks raycasts nor takes interaction, so the
            // overlay never catches clicks; Draw only changes its alpha.
            CanvasGroup group = layerObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
            // OnEnable may run inside AddComponent, before the fields below are assigned; it only
            // subscribes and marks labels dirty, which uses none of them.
            var overlay = layerObject.AddComponent<GuideOverlay>();
            overlay.hud = hud;
            overlay.layer = root;
            overlay.canvas = canvas;
            overlay.group = group;

            // A throwing BuildViews leaves a half-built layer, so it is destroyed before the
            // exception goes on to Attach, which reports it and switches the guide off.
            try
            {
                overlay.BuildViews();
            }
            catch
            {
                Destroy(layerObject);
                throw;
            }
            // Done after BuildViews so every widget created there also gets the panel's render
            // layer; Probe's "seen" check tests this layer against the camera's culling mask.
            SetLayer(layerObject.transform, mainPanel.layer);

            // Only after the widgets exist: BuildViews can still throw.
            overlay.built = true;
            // Keeps the layer hidden and makes sure sorting is set; the first visible drawing
            // comes from Step.
            overlay.Draw(false);
            Plugin.Log.LogInfo("guide: build hud=" + hud.GetInstanceID() +
                " texts=" + overlay.texts.Count +
                " font=" + (overlay.fontApplied ? overlay.fontApplied.name : "none") +
                " layer=" + layerObject.layer + " parentLayer=" + mainPanel.layer);
        }

        /// <summary>
        /// Depth-first over the whole subtree, the root included.
        /// </summary>
        private static void SetLayer(Transform node, int layer)
        {
            node.gameObject.layer = layer;
            for (int i = 0; i < node.childCount; i++)
            {
                SetLayer(node.GetChild(i), layer);
            }
        }

        /// <summary>
        /// Creation order is sibling order, and later siblings draw on top: brackets, then arrows,
        /// then badges, then cards, with header, legend and nudge last. texts goes to each builder
        /// so ApplyFont can later reach their text objects.
        /// </summary>
        private void BuildViews()
        {
            for (int i = 0; i < MostTargets; i++)
            {
                brackets[i] = GuideBracketView.Build(layer, "Frame" + i, texts);
                slots[i] = new Slot();
            }
            for (int i = 0; i < MostCards; i++)
            {
                arrows[i] = GuideArrowView.Build(layer, "Arrow" + i);
            }
            // AFTER the brackets: the layering draws badges over corner marks.
            for (int i = 0; i < MostTargets; i++)
            {
                badges[i] = GuideBadgeView.Build(layer, "Badge" + i, texts);
            }
            for (int i = 0; i < MostCards; i++)
            {
                cards[i] = GuideCardView.Build(layer, "Card" + i, texts);
                shown[i] = new Shown();
            }
            header = GuideHeaderView.Build(layer, texts);
            legend = GuideLegendView.Build(layer, texts);
            nudge = GuideNudgeView.Build(layer, texts);
            // Records the font in place at build time; the build log prints "none" when it is
            // missing.
            fontApplied = GuideUi.Font();
        }

        /// <summary>
        /// Labels are marked dirty because bindings or the HUD target may have changed while the
        /// component was disabled.
        /// </summary>
        private void OnEnable()
        {
            Subscribe();
            labelsDirty = true;
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Writes GuideMemory out as the HUD goes away, so progress from this session is saved; a
        /// failure is only reported.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();

            try
            {
                GuideMemory.Flush();
            }
            catch (Exception ex)
            {
                GuideBooks.Report("overlay part=Destroy", ex);
            }
        }

        /// <summary>
        /// The subscribed flag keeps repeated OnEnable calls from adding each handler twice, and
        /// lets Unsubscribe run safely from both OnDisable and OnDestroy.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed)
            {
                return;
            }
            subscribed = true;

            InputBindingDisplayController.onBindingsChanged += OnBindingsChanged;
            HUD.onHudTargetChangedGlobal += OnHudTargetChanged;
            // Binds builds a new array on each call; null config entries are skipped, both here
            // and when unsubscribing.
            ConfigEntry<KeyboardShortcut>[] entries = Binds();
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null)
                {
                    entries[i].SettingChanged += OnBindChanged;
                }
            }
        }

        private void Unsubscribe()
        {
            if (!subscribed)
            {
                return;
            }
            subscribed = false;

            InputBindingDisplayController.onBindingsChanged -= OnBindingsChanged;
            HUD.onHudTargetChangedGlobal -= OnHudTargetChanged;
            ConfigEntry<KeyboardShortcut>[] entries = Binds();
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null)
                {
                    entries[i].SettingChanged -= OnBindChanged;
                }
            }
        }

        /// <summary>
        /// The ten key settings whose text appears in labels; a change to any of them marks the
        /// labels dirty.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut>[] Binds()
        {
            return new ConfigEntry<KeyboardShortcut>[]
            {
                JujutsuConfig.SideSkill1Key, JujutsuConfig.SideSkill2Key, JujutsuConfig.DomainKey,
                JujutsuConfig.StanceKey, JujutsuConfig.WheelKey, JujutsuConfig.RctKey,
                JujutsuConfig.IncarnationKey, JujutsuConfig.HintsKey,
                JujutsuConfig.GuideNextKey, JujutsuConfig.GuideBackKey
            };
        }

        /// <summary>
        /// Only sets a flag: Step decides next frame whether the change needs a refill.
        /// </summary>
        private void OnBindingsChanged()
        {
            try
            {
                bindingsPinged = true;
            }
            catch (Exception ex)
            {
                GuideBooks.Report("overlay part=Bindings", ex);
            }
        }

        /// <summary>
        /// The event is global, so only a change on this overlay's own HUD marks the labels dirty.
        /// </summary>
        private void OnHudTargetChanged(HUD changed)
        {
            try
            {
                if (changed == hud)
                {
                    labelsDirty = true;
                }
            }
            catch (Exception ex)
            {
                GuideBooks.Report("overlay part=Target", ex);
            }
        }

        private void OnBindChanged(object sender, EventArgs e)
        {
            try
            {
                labelsDirty = true;
            }
            catch (Exception ex)
            {
                GuideBooks.Report("overlay part=Bind", ex);
            }
        }

        // Update = input and session; LateUpdate = re-reading the live layout so the arrows
        // follow the widget they point at.
        private void Update()
        {
            // Nothing runs until Build has marked the widgets as complete.
            if (!built)
            {
                return;
            }
            try
            {
                Step();
            }
            catch (Exception ex)
            {
                // A throw hides the overlay for this frame only; Step runs again on the next
                // Update.
                Off();
                GuideBooks.Report("overlay part=Update", ex);
            }
        }

        /// <summary>
        /// Track runs first, then the one-time probe in its own try, so a failing probe is marked
        /// done and never retried without affecting tracking.
        /// </summary>
        private void LateUpdate()
        {
            if (!built)
            {
                return;
            }
            try
            {
                Track();
            }
            catch (Exception ex)
            {
                Off();
                // The log names the drawn page, or the view name when no page is drawn.
                GuideBooks.Report("overlay part=LateUpdate page=" +
                    (drawnPage != null ? drawnPage.Id : view.ToString()), ex);
            }

            // The probe runs only while drawing, only once, and only after Draw has scheduled it
            // and its time has come.
            if (drawing && !probed && probeAt > 0f && Time.unscaledTime >= probeAt)
            {
                try
                {
                    Probe();
                }
                catch (Exception ex)
                {
                    probed = true;
                    GuideBooks.Report("overlay part=Probe", ex);
                }
            }
        }

        /// <summary>
        /// Clears drawing so Track stops, then hides the group. The group test matters because Off
        /// can run while the layer is being torn down.
        /// </summary>
        private void Off()
        {
            drawing = false;
            if (group)
            {
                Draw(false);
            }
        }

        /// <summary>
        /// Order matters. Memory ticks first; key edges are read even when the guide cannot act, so
        /// held flags stay current; then the user, session, target, authority and body checks run,
        /// each of which hides the overlay and returns on failure. After that come the run and
        /// survivor sync, the gate, key dispatch, clocks, moments and tries, and finally the
        /// visibility write.
        /// </summary>
        private void Step()
        {
            GuideMemory.Tick();
            if (GuideBooks.Disabled)
            {
                if (!reportedDisabled)
                {
                    reportedDisabled = true;
                    Plugin.Log.LogWarning("guide: overlay hidden reason=disabled");
                }
                // While the guide is disabled the guide key is still edge-checked, so each new
                // press logs one refusal.
                if (Rising(ref guideHeld, Held(JujutsuConfig.HintsKey)))
                {
                    Refused("disabled");
                }
                Off();
                return;
            }

            LocalUser user = hud ? hud.localUserViewer : null;

            MPEventSystem events = user != null ? user.eventSystem : null;
            // Only mouse-and-keyboard input counts. With a gamepad active every edge reads false
            // and the held flags drop to false, so a key still down when the device switches back
            // counts as a new press.
            bool keyboard = events && events.currentInputSource == MPEventSystem.InputSource.MouseAndKeyboard;
            keyboardUser = keyboard;

            bool guideOpen = Rising(ref guideHeld, keyboard && Held(JujutsuConfig.HintsKey));
            bool next = Rising(ref nextHeld, keyboard && Usable(JujutsuConfig.GuideNextKey) &&
                Held(JujutsuConfig.GuideNextKey));
            // The |= operator evaluates both sides, so the Page Down flag is updated even when the
            // bound next key rose this frame.
            next |= Rising(ref pageDownHeld, keyboard && Input.GetKey(KeyCode.PageDown));
            bool back = Rising(ref backHeld, keyboard && Usable(JujutsuConfig.GuideBackKey) &&
                Held(JujutsuConfig.GuideBackKey));
            back |= Rising(ref pageUpHeld, keyboard && Input.GetKey(KeyCode.PageUp));

            // The labels spell the live keys, so a rebind or a switch of input device repaints them.
            if (bindingsPinged)
            {
                bindingsPinged = false;
                // A ping is honoured when the overlay is hidden, since the refill waits until the
                // next draw, or when the input device differs from the one used at the last fill;
                // otherwise it is dropped.
                if (!drawing || (events && events.currentInputSource != filledSource))
                {
                    labelsDirty = true;
                }
            }

            if (user == null)
            {
                Off();
                return;
            }

            // A new user brings a new session, and bodyObject is cleared so RefreshTarget re-reads
            // the target even if it is the same object.
            if (session == null || sessionUser != user.id)
            {
                session = GuideSession.For(user.id);
                sessionUser = user.id;
                bodyObject = null;
                book = null;
                labelsDirty = true;
            }

            RefreshTarget();
            // The refusal is logged only when the target is a jujutsu character without a book;
            // other survivors stay silent.
            if (book == null)
            {
                if (guideOpen && character != null)
                {
                    Refused("noBook");
                }
                Off();
                return;
            }

            // The overlay shows only for the body this user is viewing when that body has
            // effective authority here; otherwise the gate timer restarts.
            if (user.cachedBodyObject != bodyObject || !identity || !Util.HasEffectiveAuthority(identity))
            {
                gateBody = null;
                Off();
                return;
            }

            // A new body resets the moment spacing, so a moment may fire on it right away, and any
            // moment open for the old body is closed.
            if (session.MomentBody != bodyObject)
            {
                session.MomentBody = bodyObject;
                session.LastMomentAt = float.NegativeInfinity;
                if (session.Mode == GuideMode.Moment)
                {
                    Plugin.Log.LogInfo("guide: moment closed id=" +
                        (session.Moment != null ? session.Moment.Id : "none") + " reason=newBody");
                    session.Moment = null;
                    session.Mode = GuideMode.Closed;
                    session.Changed();
                }
            }

            float now = Time.unscaledTime;
            // The close is logged only when CatchUpWithRun returns true.
            if (session.CatchUpWithRun(now))
            {
                Plugin.Log.LogInfo("guide: closed reason=run survivor=" + character.Key);
            }
            // Keys are compared ordinally; a different survivor key starts the session over for
            // that survivor.
            if (!string.Equals(session.SurvivorKey, character.Key, StringComparison.Ordinal))
            {
                session.Begin(character.Key);
            }

            HealthComponent health = body.healthComponent;
            bool ownAndAlive = health && health.alive;
            // Any cursor opener, for mouse or for gamepad, means a menu owns input, and the guide
            // then ignores its keys.
            bool inCursorMode = events &&
                (events.cursorOpenerCount > 0 || events.cursorOpenerForGamepadCount > 0);

            // Gate is called on every frame, dead or alive, so its timer resets when control is
            // lost.
            bool settled = Gate(ownAndAlive, now);

            bool ready = ownAndAlive && !inCursorMode && settled;
            // A press that arrives while the guide cannot act is logged with the reason, but next
            // and back only when the guide is already open.
            if (!ready && (guideOpen || ((next || back) && session.Mode != GuideMode.Closed)))
            {
                Plugin.Log.LogInfo("guide: key=" + (guideOpen ? "guide" : next ? "next" : "back") +
                    " ignored alive=" + ownAndAlive + " cursor=" + inCursorMode +
                    " settled=" + settled + " mode=" + session.Mode);
            }

            // Called on every frame so a silent wheel clears its gathered scroll. It listens only
            // for a keyboard player with the tour or guide open, input unblocked, the wheel set to
            // turn pages for this HUD, and no other control claiming it.
            int crossing = Wheel(
                ready && keyboard &&
                !JujutsuInput.IsBlocked && (session.Mode == GuideMode.Tour || session.Mode == GuideMode.Guide) &&
                GuideText.WheelTurnsPages(hud) && !JujutsuInput.WheelClaimed, now);

            if (ready)
            {
                // At most one action per frame, in priority order: guide key, next, back, then a
                // wheel turn.
                if (guideOpen)
                {
                    Key("guide", 0);
                }
                else if (next && session.Mode != GuideMode.Closed)
                {
                    Key("next", 1);
                }
                else if (back && session.Mode != GuideMode.Closed)
                {
                    Key("back", -1);
                }
                else if (crossing != 0)
                {
                    Key(crossing > 0 ? "wheelDown" : "wheelUp", crossing);
                }

                // Unscaled delta, so seen time keeps counting while the game's time scale is zero.
                Clocks(Time.unscaledDeltaTime);
                // Moments are only looked for while nothing else is showing.
                if (session.Mode == GuideMode.Closed)
                {
                    Moments();
                }
                Tries();
            }

            drawing = ready && session.Mode != GuideMode.Closed;
            Draw(drawing);
        }

        /// <summary>
        /// Besides the alpha, Draw re-enables the canvas if something disabled it, restores the
        /// sorting override, and schedules the probe on the first visible draw.
        /// </summary>
        private void Draw(bool on)
        {
            GuideUi.Alpha(group, on ? 1f : 0f);

            if (canvas)
            {
                if (!canvas.enabled)
                {
                    canvas.enabled = true;
                }

                // Only written when different, and logged once.
                if (canvas.isActiveAndEnabled && (!canvas.overrideSorting || canvas.sortingOrder != SortingOrder))
                {
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = SortingOrder;
                    if (!reportedSorting)
                    {
                        reportedSorting = true;
                        Plugin.Log.LogInfo("guide: sorting set override=" + canvas.overrideSorting +
                            " order=" + canvas.sortingOrder);
                    }
                }
            }

            // One probe per overlay, a moment after it first draws.
            if (on && !probed && probeAt <= 0f)
            {
                probeAt = Time.unscaledTime + ProbeDelay;
            }
        }

        // Logs where the first visible card actually is on screen, with the canvas, camera and
        // alpha facts that decide whether it can be seen.
        private void Probe()
        {
            // Set first, so a throw further down does not leave the probe due again.
            probed = true;

            Canvas rootCanvas = canvas ? canvas.rootCanvas : null;
            Camera camera = rootCanvas ? rootCanvas.worldCamera : null;

            var sb = new System.Text.StringBuilder(512);
            sb.Append("guide: drawn layer=").Append(gameObject.layer)
                .Append(" canvas=").Append(canvas && canvas.enabled ? "on" : "off")
                .Append(" override=").Append(canvas && canvas.overrideSorting).Append(" order=").Append(canvas ? canvas.sortingOrder : -1)
                .Append(" root=").Append(rootCanvas ? rootCanvas.name : "none")
                .Append(" mode=").Append(rootCanvas ? rootCanvas.renderMode.ToString() : "none")
                .Append(" camera=").Append(camera ? camera.name : "none")
                .Append(" mask=").Append(camera ? camera.cullingMask : 0)
                // A canvas on a layer the render camera does not draw is never seen.
                .Append(" seen=").Append(camera && (camera.cullingMask & (1 << gameObject.layer)) != 0 ? "yes" : "NO")
                .Append(" alpha=");
            // Walks from this layer to the root and logs each CanvasGroup alpha as a percent,
            // since nested groups multiply and any one at zero hides the guide.
            for (Transform t = transform; t; t = t.parent)
            {
                UnityEngine.CanvasGroup group = t.GetComponent<UnityEngine.CanvasGroup>();
                if (group)
                {
                    sb.Append(t.name).Append(':').Append(Mathf.RoundToInt(group.alpha * 100f)).Append(' ');
                }
            }

            RectTransform first = null;
            // Logs the first card on screen, or the header when no card is shown.
            for (int i = 0; i < MostCards && !first; i++)
            {
                if (shown[i].OnScreen)
                {
                    first = cards[i].Root;
                }
            }
            if (!first && header != null)
            {
                first = header.Root;
            }
            if (first)
            {
                var corners = new Vector3[4];
                // Corner 0 is bottom-left and corner 2 is top-right; without a camera they are
                // logged in world units without conversion.
                first.GetWorldCorners(corners);
                Vector3 low = camera ? camera.WorldToScreenPoint(corners[0]) : corners[0];
                Vector3 high = camera ? camera.WorldToScreenPoint(corners[2]) : corners[2];
                sb.Append("first=").Append(first.name).Append(" screen=(")
                    .Append(Mathf.RoundToInt(low.x)).Append(',')
                    .Append(Mathf.RoundToInt(low.y)).Append(")-(")
                    .Append(Mathf.RoundToInt(high.x)).Append(',')
                    .Append(Mathf.RoundToInt(high.y)).Append(") of ")
                    .Append(Screen.width).Append('x').Append(Screen.height)
                    .Append(" scale=").Append(Mathf.RoundToInt(first.lossyScale.x * 1000f));

                Image image = first.GetComponentInChildren<Image>();
                if (image)
                {
                    sb.Append(" image=").Append(image.name)
                        .Append(" depth=").Append(image.canvasRenderer.absoluteDepth)
                        .Append(" cull=").Append(image.canvasRenderer.cull)
                        .Append(" sprite=").Append(image.sprite ? image.sprite.name : "none");
                }
                TMP_Text text = first.GetComponentInChildren<TMP_Text>();
                if (text)
                {
                    sb.Append(" text=").Append(text.name)
                        .Append(" depth=").Append(text.canvasRenderer.absoluteDepth)
                        .Append(" chars=").Append(text.textInfo != null ? text.textInfo.characterCount : -1)
                        .Append(" font=").Append(text.font ? text.font.name : "none");
                }
            }
            else
            {
                sb.Append("first=none");
            }

            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Every refused press logs a warning; the chat line is shown once per process.
        /// </summary>
        private void Refused(string reason)
        {
            Plugin.Log.LogWarning("guide: key=guide ignored reason=" + reason + " survivor=" +
                (character != null ? character.Key : "none"));
            if (!refusalSaid)
            {
                refusalSaid = true;
                Chat.AddMessage("The guide is off for this session after an error. LogOutput.log says why.");
            }
        }

        /// <summary>
        /// Reports only the frame a key goes down. While input is blocked the edge is swallowed but
        /// the state is still recorded, so a key pressed during a block and still held afterwards
        /// does not fire.
        /// </summary>
        private static bool Rising(ref bool wasDown, bool down)
        {
            bool rising = down && !wasDown && !JujutsuInput.IsBlocked;
            wasDown = down;
            return rising;
        }

        private static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && JujutsuInput.IsHeld(entry.Value);
        }

        // A null, or an arrow key another control owns, is not pressed.
        private bool Usable(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null)
            {
                return false;
            }

            // Only the main key is checked, against the arrowsTaken value from the last Fill.
            KeyCode key = entry.Value.MainKey;
            return !arrowsTaken || (key != KeyCode.RightArrow && key != KeyCode.LeftArrow);
        }

        /// <summary>
        /// Runs every Step but does work only when the HUD target object changes.
        /// </summary>
        private void RefreshTarget()
        {
            GameObject target = hud.targetBodyObject;
            if (target == bodyObject)
            {
                return;
            }

            bodyObject = target;
            body = target ? target.GetComponent<CharacterBody>() : null;
            identity = body ? body.networkIdentity : null;
            character = null;
            // GuideBooks.For fills character as well; a book without a character is dropped below.
            book = body ? GuideBooks.For(body, out character) : null;

            // Book and character stay as a pair.
            if (character == null)
            {
                book = null;
            }

            // A new target restarts the control timer and the labels, since the survivor name may
            // differ.
            gateBody = null;
            labelsDirty = true;
        }

        // True once the body has been in control for a settle period on this stage.
        private bool Gate(bool ownAndAlive, float now)
        {
            // Stage id 0 means no stage, which never settles. GatedStage and DecidedStage live in
            // the session, so a stage settled once stays settled for this user even if the body
            // dies or mounts a vehicle.
            Stage stage = Stage.instance;
            int stageId = stage ? stage.GetInstanceID() : 0;
            bool settled = stageId != 0 && session.GatedStage == stageId;

            // Dead or riding a vehicle: the timer restarts, but a stage that already settled still
            // reports true.
            if (!ownAndAlive || body.currentVehicle)
            {
                gateBody = null;
                return settled;
            }

            if (settled)
            {
                // If the gate was reached while a moment was showing, the auto-open decision
                // waits; it runs on the first settled call after the moment ends, and "after" then
                // measures from when the timer started.
                if (session.DecidedStage != stageId && session.Mode != GuideMode.Moment)
                {
                    session.DecidedStage = stageId;
                    ControlGained(now - gateSince);
                }
                return true;
            }

            // Trace: a body gains control at t=10, so this call starts the timer and returns
            // false; at t=11.0 the second branch sees 1.0 ≥ ControlSettle and settles the stage.
            if (gateBody != bodyObject)
            {
                gateBody = bodyObject;
                gateSince = now;
                return false;
            }

            if (now - gateSince >= ControlSettle && stageId != 0)
            {
                session.GatedStage = stageId;
                if (session.Mode != GuideMode.Moment)
                {
                    session.DecidedStage = stageId;
                    ControlGained(now - gateSince);
                }
                return true;
            }

            return false;
        }

        // A survivor whose tour has never started gets the tour; one with an open tour and
        // unread pages gets a short reminder.
        private void ControlGained(float after)
        {
            // Auto-open needs the config switch on, the guide closed and a keyboard player.
            if (JujutsuConfig.GuideAutoOpen == null || !JujutsuConfig.GuideAutoOpen.Value ||
                session.Mode != GuideMode.Closed || !keyboardUser)
            {
                return;
            }

            string survivor = character.Key;
            GuideMemory.Tour tour = GuideMemory.TourOf(survivor);
            if (tour == GuideMemory.Tour.New)
            {
                StartTour(after);
                return;
            }

            // Nudges are counted per survivor in GuideMemory, and none is shown once the count
            // reaches GuideMemory.MaximumNudges or the tour is not open.
            int nudges = GuideMemory.Nudges(survivor);
            if (tour != GuideMemory.Tour.Open || nudges >= GuideMemory.MaximumNudges)
            {
                return;
            }

            RefreshPages();
            int unread = CountUnread();
            if (unread == 0)
            {
                return;
            }

            // The nudge is counted before it shows, so it counts even if it is dismissed at once.
            GuideMemory.CountNudge(survivor);
            session.NudgeUnread = unread;
            session.ShownFor = 0f;
            session.Mode = GuideMode.Nudge;
            session.Changed();
            Plugin.Log.LogInfo("guide: nudge survivor=" + survivor +
                " unread=" + unread + " count=" + (nudges + 1) + "/3");
        }

        /// <summary>
        /// Opens the tour on the first unread page. With pages but nothing unread, the tour
        /// finishes at once and the map shows with its closing line.
        /// </summary>
        private void StartTour(float after)
        {
            RefreshPages();
            if (pages.Count == 0)
            {
                Once("nopages|" + character.Key, "guide: tour skipped survivor=" + character.Key +
                    " reason=noPages");
                return;
            }

            int first = NextUnread(-1);
            Plugin.Log.LogInfo("guide: tour start survivor=" + character.Key +
                " gate=control after=" + Tenths(after) + "s pages=" + pages.Count +
                " unread=" + CountUnread());

            // Recorded even when the tour finishes at once, so FinishTour compares memory resets
            // against this moment.
            session.TourResets = GuideMemory.Resets;

            if (first < 0)
            {
                // Nothing unread for this survivor.
                FinishTour();
                return;
            }

            // Touring is set before Show so the session records the page as part of the tour.
            BeginTouring();
            session.Show(GuideMode.Tour, pages[first].Id);
        }

        private void BeginTouring()
        {
            session.Touring = true;
            session.TourResets = GuideMemory.Resets;
        }

        // Records the tour as done unless memory was reset mid-tour or another body took over.
        private void FinishTour()
        {
            string survivor = character.Key;
            // here holds only while the body still maps to the same character object. A tour is
            // written as done when memory was not reset since it began, or when, despite a reset,
            // every page has been read again.
            bool here = ReferenceEquals(JujutsuCharacters.ForBody(body), character);
            bool kept = here && (GuideMemory.Resets == session.TourResets || CountUnread() == 0);
            if (kept)
            {
                GuideMemory.SetTour(survivor, GuideMemory.Tour.Done);
                GuideMemory.Flush();
            }
            session.Touring = false;
            // The tour always ends on the map in Guide mode; ClosingLine makes MapFooter print its
            // closing sentence only when here is true.
            session.Show(GuideMode.Guide, null);
            session.ClosingLine = here;
            Plugin.Log.LogInfo("guide: tour done survivor=" + survivor +
                " read=" + (pages.Count - CountUnread()) + "/" + pages.Count +
                (kept ? string.Empty : here ? " written=no reason=reset" : " written=no reason=secondBody"));
        }

        // Gathers scroll input into whole page turns, then stays deaf for a short pause.
        private int Wheel(bool listening, float now)
        {
            if (!listening || now < wheelDeafUntil)
            {
                wheelGathered = 0f;
                return 0;
            }

            float delta = Input.mouseScrollDelta.y;
            if (delta == 0f)
            {
                if (now - wheelAt > WheelForget)
                {
                    wheelGathered = 0f;
                }
                return 0;
            }

            // Reversing direction discards what had gathered the other way.
            if (wheelGathered != 0f && Mathf.Sign(delta) != Mathf.Sign(wheelGathered))
            {
                wheelGathered = 0f;
            }

            wheelGathered += delta;
            wheelAt = now;

            // Trace: three scroll steps of -0.4 gather to -1.2, so one forward turn is returned,
            // the total resets to zero and the wheel stays deaf for WheelPause.
            if (Mathf.Abs(wheelGathered) < 1f)
            {
                return 0;
            }

            // Scroll up (positive y) walks back, matching "Page Up" everywhere else here.
            int direction = wheelGathered < 0f ? 1 : -1;
            wheelGathered = 0f;
            wheelDeafUntil = now + WheelPause;
            return direction;
        }

        // `direction`: +1 forward, -1 back, 0 toggle. `name` is only for the log line.
        private void Key(string name, int direction)
        {
            // The mode and page before the action are kept only for the log line.
            GuideMode before = session.Mode;
            string beforeId = session.PageId;

            if (direction == 0)
            {
                Toggle();
            }
            else if (before == GuideMode.Nudge)
            {
                // A nudge has no pages of its own: either direction shows the guide.
                Resume();
            }
            else if (before == GuideMode.Moment)
            {
                OpenMomentPage();
            }
            else
            {
                Turn(direction);
            }

            Plugin.Log.LogInfo("guide: key=" + name + " mode=" + before +
                " page=" + (beforeId ?? "map") + " now=" + session.Mode + " page=" + (session.PageId ?? "map") +
                " part=" + (session.Part + 1) + "/" + partCount);
        }

        /// <summary>
        /// The guide key closes an open tour or guide, opens a moment's full page, turns a nudge
        /// into the tour, and opens the guide from closed.
        /// </summary>
        private void Toggle()
        {
            switch (session.Mode)
            {
                case GuideMode.Tour:
                case GuideMode.Guide:
                    Close();
                    break;

                case GuideMode.Moment:
                    OpenMomentPage();
                    break;

                case GuideMode.Nudge:
                    Resume();
                    break;

                default:
                    Open();
                    break;
            }
        }

        // Reopens the page that was open a moment ago if it is recent and still exists; stale
        // or gone, the map opens.
        private void Open()
        {
            RefreshPages();

            string pageId = null;
            bool touring = false;
            // Trace: closed on page 3 at t=100 and reopened at t=130, page 3 returns; at t=170,
            // the map. A map that was closed has a null id and simply reopens as the map. The tour
            // resumes only if it was touring when closed and is not yet done.
            if (Time.unscaledTime - session.ClosedAt < ReopenWindow &&
                (session.ClosedPageId == null || IndexOf(session.ClosedPageId) >= 0))
            {
                pageId = session.ClosedPageId;
                touring = session.ClosedTouring && GuideMemory.TourOf(character.Key) != GuideMemory.Tour.Done;
            }

            session.Touring = touring;
            session.Show(touring ? GuideMode.Tour : GuideMode.Guide, pageId);
        }

        /// <summary>
        /// The first unread page resumes the tour; with nothing unread, the map opens in Guide
        /// mode.
        /// </summary>
        private void Resume()
        {
            RefreshPages();
            int unread = NextUnread(-1);
            if (unread < 0)
            {
                session.Touring = false;
                session.Show(GuideMode.Guide, null);
                return;
            }

            BeginTouring();
            session.Show(GuideMode.Tour, pages[unread].Id);
        }

        /// <summary>
        /// The moment is consumed. Its page opens in Guide mode if the current page list still
        /// contains it, otherwise the map.
        /// </summary>
        private void OpenMomentPage()
        {
            RefreshPages();
            GuideMoment moment = session.Moment;
            session.Moment = null;
            int index = moment != null ? IndexOf(moment.PageId) : -1;
            session.Touring = false;
            session.Show(GuideMode.Guide, index >= 0 ? pages[index].Id : null);
        }

        /// <summary>
        /// MarkRead runs first, while PageSeen still belongs to the page being closed. A tour
        /// closed partway is stored as Open so nudges and the map footer can offer to continue it.
        /// </summary>
        private void Close()
        {
            bool read = MarkRead();
            string survivor = character.Key;
            bool stillTouring = session.Touring && GuideMemory.TourOf(survivor) != GuideMemory.Tour.Done;
            if (stillTouring)
            {
                GuideMemory.SetTour(survivor, GuideMemory.Tour.Open);
            }
            Plugin.Log.LogInfo("guide: close page=" + (session.PageId ?? "map") +
                " read=" + (read ? "yes" : "no") + " touring=" + (session.Touring ? "yes" : "no"));

            // Saved before Touring is cleared, for Open to read back.
            session.ClosedTouring = session.Touring;

            session.Touring = false;
            session.ClosedAt = Time.unscaledTime;
            session.ClosedPageId = session.PageId;
            session.ClosingLine = false;
            session.Mode = GuideMode.Closed;
            session.Changed();
        }

        // Forward steps through the parts, then to the next page, and past the last page shows
        // the map; back steps through the parts, then to the page before.
        private void Turn(int direction)
        {
            if (session.Mode != GuideMode.Tour && session.Mode != GuideMode.Guide)
            {
                return;
            }

            if (direction > 0)
            {
                // partCount comes from Layout's split of the current page.
                if (session.Part + 1 < partCount)
                {
                    session.Part++;
                    session.Changed();
                    return;
                }

                // Reaching the page's end counts as seeing it as much as closing it does.
                MarkRead();
                RefreshPages();
                int index = session.PageId == null ? -1 : IndexOf(session.PageId);
                // While touring, forward skips read pages; with none left after this one, the tour
                // finishes.
                if (session.Touring)
                {
                    int unread = NextUnread(index);
                    if (unread < 0)
                    {
                        FinishTour();
                        return;
                    }

                    session.Show(GuideMode.Tour, pages[unread].Id);
                    return;
                }

                // Forward from the map with an open tour goes back into the tour at its first
                // unread page.
                if (index < 0 && GuideMemory.TourOf(character.Key) == GuideMemory.Tour.Open)
                {
                    int unread = NextUnread(-1);
                    if (unread >= 0)
                    {
                        BeginTouring();
                        session.Show(GuideMode.Tour, pages[unread].Id);
                        return;
                    }
                }

                // From the map index is -1, so forward opens page 0; past the last page it shows
                // the map. With five pages, forward from index 4 gives 5, which is not below 5, so
                // the map opens.
                int next = index + 1;
                session.Show(session.Mode, next < pages.Count ? pages[next].Id : null);
                return;
            }

            if (session.Part > 0)
            {
                session.Part--;
                session.Changed();
                return;
            }

            RefreshPages();
            int at = session.PageId == null ? -1 : IndexOf(session.PageId);
            // Back from the map opens the last page, and back from page 0 reaches the map, so back
            // cycles through the map as well.
            int previous = at < 0 ? pages.Count - 1 : at - 1;
            session.Show(session.Mode, previous >= 0 ? pages[previous].Id : null);
        }

        // Counts as read once the player has stayed on the page long enough.
        private bool MarkRead()
        {
            // The map never counts as read; PageSeen is collected by Clocks.
            if (session.PageId == null || session.PageSeen < ReadAfter)
            {
                return false;
            }

            GuideMemory.MarkRead(character.Key, session.PageId);
            return true;
        }

        /// <summary>
        /// Open pages and the map collect seen time separately. Moments and nudges close themselves
        /// after their time without marking anything.
        /// </summary>
        private void Clocks(float delta)
        {
            switch (session.Mode)
            {
                case GuideMode.Tour:
                case GuideMode.Guide:
                    if (session.PageId != null)
                    {
                        session.PageSeen += delta;
                    }
                    else
                    {
                        session.MapSeen += delta;
                    }
                    break;

                case GuideMode.Moment:
                    session.ShownFor += delta;
                    if (session.ShownFor >= MomentFor)
                    {
                        session.Moment = null;
                        session.Mode = GuideMode.Closed;
                        session.Changed();
                    }
                    break;

                case GuideMode.Nudge:
                    session.ShownFor += delta;
                    if (session.ShownFor >= NudgeFor)
                    {
                        session.Mode = GuideMode.Closed;
                        session.Changed();
                    }
                    break;
            }
        }

        // Polls the book's moments and shows the first one that fires and has not been shown.
        private void Moments()
        {
            List<GuideMoment> moments = book.Moments;
            if (moments == null || moments.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;

            // Throttled twice: by the gap since the last moment and by the poll interval.
            if (now - session.LastMomentAt < MomentGap || now < nextMomentPoll)
            {
                return;
            }

            Stage stage = Stage.instance;
            // Moments wait until Gate has decided the auto-open for this stage. nextMomentPoll
            // advances only after this check, so until then each frame re-checks the cheap
            // conditions.
            if (!stage || session.DecidedStage != stage.GetInstanceID())
            {
                return;
            }
            nextMomentPoll = now + MomentPoll;

            Context();

            for (int i = 0; i < moments.Count; i++)
            {
                GuideMoment moment = moments[i];
                // A moment is skipped when it is incomplete, already in memory, or its Fires
                // condition, asked with the shared context, is false.
                if (moment == null || moment.Fires == null || moment.Card == null ||
                    string.IsNullOrEmpty(moment.Id) || GuideMemory.MomentShown(moment.Id) ||
                    !GuideBooks.Ask(moment.Fires, context, NamesOf(moment).Fires))
                {
                    continue;
                }

                // Written to memory before showing, so later polls skip it.
                GuideMemory.MarkMoment(moment.Id);
                session.LastMomentAt = now;
                session.Moment = moment;
                session.ShownFor = 0f;
                session.Mode = GuideMode.Moment;
                session.Changed();
                Plugin.Log.LogInfo("guide: moment id=" + moment.Id + " survivor=" + character.Key);
                return;
            }
        }

        // Memoised, because the poll runs repeatedly.
        private GuideOverlay.MomentNames NamesOf(GuideMoment moment)
        {
            GuideOverlay.MomentNames names;
            if (!momentNames.TryGetValue(moment, out names))
            {
                names = new GuideOverlay.MomentNames
                {
                    Fires = "moment=" + moment.Id + " part=Fires",
                    Try = "moment=" + moment.Id + " part=Try",
                    Latch = character.Key + "|moment|" + moment.Id
                };
                momentNames[moment] = names;
            }
            return names;
        }

        // Ticks off each card on screen whose "Try" condition the player has met.
        private void Tries()
        {
            // Runs only when the drawn widgets match the session's current version, so each entry
            // refers to the card actually on screen.
            if (session.Mode == GuideMode.Closed || session.Mode == GuideMode.Nudge || drawnVersion != session.Version)
            {
                return;
            }

            for (int i = 0; i < shownCount; i++)
            {
                Shown entry = shown[i];
                if (!entry.OnScreen || entry.Ticked || entry.Card == null || entry.Card.Try == null ||
                    !GuideBooks.Ask(entry.Card.Try, body, entry.Where))
                {
                    continue;
                }

                entry.Ticked = true;
                // The latch goes into the session, so a later refill of the same card reads Ticked
                // from Latched and keeps the tick.
                session.Latched.Add(entry.Latch);
                cards[i].Tick(true);
                Plugin.Log.LogInfo("guide: try done " + entry.Where);
            }
        }

        /// <summary>
        /// The shared context passed to page filters, moment conditions and Live text; refreshed
        /// before each of those uses.
        /// </summary>
        private void Context()
        {
            context.Body = body;
            context.Hud = hud;
            context.Players = PlayerCharacterMasterController.instances.Count;
        }

        /// <summary>
        /// pages is rebuilt from the book on each call, filtered by the current context, so page
        /// indexes are only valid until the next refresh.
        /// </summary>
        private void RefreshPages()
        {
            Context();
            pages.Clear();
            GuideBooks.PagesFor(book, context, pages);

            // A null or idless entry has no identity to key progress by.
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                if (pages[i] == null || string.IsNullOrEmpty(pages[i].Id))
                {
                    pages.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Ordinal match on the page id; null or absent gives -1.
        /// </summary>
        private int IndexOf(string pageId)
        {
            if (pageId == null)
            {
                return -1;
            }
            for (int i = 0; i < pages.Count; i++)
            {
                if (string.Equals(pages[i].Id, pageId, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Searches strictly after the given index; -1 searches from the first page.
        /// </summary>
        private int NextUnread(int after)
        {
            for (int i = after + 1; i < pages.Count; i++)
            {
                if (!GuideMemory.HasRead(character.Key, pages[i].Id))
                {
                    return i;
                }
            }
            return -1;
        }

        private int CountUnread()
        {
            int count = 0;
            for (int i = 0; i < pages.Count; i++)
            {
                if (!GuideMemory.HasRead(character.Key, pages[i].Id))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A version or label change takes the full Fill path, which lays out on its own and
        /// returns. Otherwise only the cheap checks below run, and Layout runs only if one of them
        /// reports a change.
        /// </summary>
        private void Track()
        {
            if (!drawing || session == null || book == null)
            {
                return;
            }

            if (labelsDirty || drawnVersion != session.Version)
            {
                Fill();
                return;
            }

            bool changed = false;
            // A squared length over 0.25 means the layer size moved by more than half a unit.
            if ((layer.rect.size - drawnScreen).sqrMagnitude > 0.25f)
            {
                changed = true;
            }

            float now = Time.unscaledTime;

            if (now >= nextObstacleRead)
            {
                nextObstacleRead = now + ObstacleInterval;
                changed |= ReadObstacles();
            }

            // The nudge is placed from the corner alone, so it skips the roof check.
            if (view != GuideOverlay.View.Nudge && now >= nextRoofRead)
            {
                nextRoofRead = now + RoofInterval;
                changed |= RoofChanged();
            }

            changed |= Measure();

            // The map's frames go away after they have been shown long enough.
            if (view == GuideOverlay.View.Map && framesShown && session.MapSeen >= MapFramesFor)
            {
                changed = true;
            }

            if (changed)
            {
                Layout(false);
            }

            // The breath value swings between 0.55 and 1.0; only the brackets in use get it.
            float breath = 0.775f + 0.225f * Mathf.Sin(now * BreathRate);
            for (int i = 0; i < slotCount; i++)
            {
                brackets[i].Breathe(breath);
            }
        }

        // The expensive path: strings, glyph sets, TMP meshes, one real layout.
        private void Fill()
        {
            // Both are cleared first, so a throw later in Fill does not make every frame retry the
            // refill.
            labelsDirty = false;
            drawnVersion = session.Version;

            MPEventSystem events = hud.localUserViewer != null ? hud.localUserViewer.eventSystem : null;
            // Without an event system the labels are filled for mouse and keyboard.
            filledSource = events ? events.currentInputSource : MPEventSystem.InputSource.MouseAndKeyboard;

            ApplyFont();
            RefreshPages();
            arrowsTaken = GuideText.ArrowKeysTaken(hud);
            // Every pool is reset before filling, so nothing from the previous view survives.
            HideAll();

            scale = Mathf.Clamp(JujutsuGuideTargets.CornerScale(hud, layer), MinScale, MaxScale);
            survivorName = SurvivorName();
            keysLine = KeysLine();

            switch (session.Mode)
            {
                case GuideMode.Tour:
                case GuideMode.Guide:
                {
                    int index = IndexOf(session.PageId);
                    // A page no longer in the list falls back to the map, and the session is moved
                    // there with part 0.
                    if (index < 0)
                    {
                        session.PageId = null;
                        session.Part = 0;
                        FillMap();
                    }
                    else
                    {
                        FillPage(index);
                    }
                    break;
                }

                case GuideMode.Moment:
                    // A moment without a card cannot be drawn, so the guide closes instead.
                    if (!FillMoment())
                    {
                        session.Mode = GuideMode.Closed;
                        session.Changed();
                        return;
                    }
                    break;

                case GuideMode.Nudge:
                    FillNudge();
                    break;

                // Closed: every widget was hidden above and nothing more is filled.
                default:
                    return;
            }

            // Obstacles are read fresh and both timers restart, so Track does not re-read them the
            // next frame.
            ReadObstacles();

            nextObstacleRead = Time.unscaledTime + ObstacleInterval;
            nextRoofRead = Time.unscaledTime + RoofInterval;

            Layout(true);
        }

        private void HideAll()
        {
            header.Hide();
            legend.Hide();
            nudge.Hide();

            for (int i = 0; i < MostCards; i++)
            {
                cards[i].Hide();
                arrows[i].Hide();
                shown[i].OnScreen = false;
                shown[i].Card = null;
                shown[i].Slot = -1;
            }

            for (int i = 0; i < MostTargets; i++)
            {
                brackets[i].Hide();
                badges[i].Hide();
                slots[i].Tracked = false;
            }

            shownCount = 0;
            slotCount = 0;
            drawnPage = null;
            drawnIndex = -1;
            drawnTitle = null;
            framesShown = false;
            // One part until Layout has split the page.
            partCount = 1;
        }

        /// <summary>
        /// Does nothing when GuideUi.Font returns no font. Texts are restyled only when the font
        /// asset changes, and only those still alive and using another font.
        /// </summary>
        private void ApplyFont()
        {
            TMP_FontAsset primary = GuideUi.Font();
            if (!primary)
            {
                return;
            }

            if (primary != fontApplied)
            {
                fontApplied = primary;
                for (int i = 0; i < texts.Count; i++)
                {
                    if (texts[i] && texts[i].font != primary)
                    {
                        texts[i].font = primary;
                    }
                }
            }

            if (!ReferenceEquals(glyphsCheckedFor, primary) && ReferenceEquals(primary, HGTextMeshProUGUI.defaultLanguageFont))
            {
                glyphsCheckedFor = primary;
                GuideBooks.CheckGlyphs(primary);
            }
        }

        /// <summary>
        /// Fills up to MostCards non-null cards. Numbers count drawn cards, while Where and Latch
        /// use the source index: for cards [A, null, B], B is number 2, logs as card=3 and latches
        /// on index 2.
        /// </summary>
        private void FillPage(int index)
        {
            GuidePage page = pages[index];
            view = View.Page;
            drawnPage = page;
            drawnIndex = index;
            drawnTitle = GuideUi.Resolved(hud, page.Title);

            GuideCard[] source = page.Cards ?? new GuideCard[0];
            int count = 0;
            for (int i = 0; i < source.Length && count < MostCards; i++)
            {
                GuideCard card = source[i];
                if (card == null)
                {
                    continue;
                }

                Shown entry = shown[count];
                string where = page.Id + " card=" + (i + 1);
                entry.Card = card;
                entry.Number = count + 1;
                entry.Where = where + " part=Try";
                entry.Latch = character.Key + "|" + page.Id + "|" + i;
                // A card already ticked this session stays ticked when its page is refilled.
                entry.Ticked = session.Latched.Contains(entry.Latch);
                entry.OnScreen = false;
                // The slot gets the card's number, so its badge shows the same number as the card;
                // a target that does not resolve leaves the card without a slot.
                entry.Slot = card.Target != null ? AddSlot(card.Target, entry.Number, index) : -1;
                // Fill returns the card's unscaled height, which CardIn later multiplies by the
                // scale.
                entry.Height = cards[count].Fill(hud, card, Numbers[entry.Number], GuideUi.Resolved(hud, card.Title),
                    BodyOf(card, where), string.IsNullOrEmpty(card.TryText) ? null :
                        "Try: " + GuideUi.Resolved(hud, card.TryText), null, entry.Ticked);

                // Logged once per page and card position.
                if (cards[count].Overflow)
                {
                    Once("overflow|" + where, "guide: text overflow page=" + page.Id +
                        " card=" + (i + 1) + " lines=" + cards[count].Lines + " size=10 grew=yes");
                }
                count++;
            }

            if (source.Length > MostCards)
            {
                Once("long|" + page.Id, "guide: page too long page=" + page.Id +
                    " cards=" + source.Length + " drawn=" + MostCards);
            }

            shownCount = count;
        }

        // One numbered frame per distinct target across all pages, with a legend line each.
        private void FillMap()
        {
            view = View.Map;
            seenTargets.Clear();
            dropped.Clear();

            // First pass: does any card on any page target a single strip entry?
            bool stacks = false;
            for (int i = 0; i < pages.Count && !stacks; i++)
            {
                GuideCard[] source = pages[i].Cards;
                for (int c = 0; source != null && c < source.Length; c++)
                {
                    if (source[c] != null && source[c].Target != null && source[c].Target.Kind == GuideTargetKind.Strip)
                    {
                        stacks = true;
                        break;
                    }
                }
            }

            int stackAt = -1;
            bool boxed = false;
            for (int i = 0; i < pages.Count; i++)
            {
                GuideCard[] source = pages[i].Cards;
                if (source == null)
                {
                    continue;
                }

                for (int c = 0; c < source.Length; c++)
                {
                    GuideTarget target = source[c] != null ? source[c].Target : null;
                    if (target == null || target.Kind == GuideTargetKind.Corner)
                    {
                        continue;
                    }

                    // With single strip entries present, a StripAll target gets no frame of its
                    // own; the first page that has one is remembered as the fallback.
                    if (target.Kind == GuideTargetKind.StripAll && stacks)
                    {
                        if (stackAt < 0)
                        {
                            stackAt = i;
                        }
                        continue;
                    }

                    // The energy bar gets one frame for the whole bar.
                    bool wholeBar = target.Kind == GuideTargetKind.Energy;
                    // Every energy target collapses to the one whole-bar frame named "energy"; all
                    // other targets are deduplicated by name.
                    if (MapEntry(wholeBar ? WholeBar : target,
                                (wholeBar ? "energy" : target.Name), i))
                    {
                        boxed |= target.Kind == GuideTargetKind.Strip;
                    }
                }
            }

            // The remembered StripAll frame is added only when no single strip entry got a frame.
            if (stackAt >= 0 && !boxed)
            {
                MapEntry(GuideTarget.StripAll, GuideTarget.StripAll.Name, stackAt);
            }

            // Logged once per survivor, listing every target that did not fit.
            if (dropped.Count > 0)
            {
                Once("mapfull|" + character.Key, "guide: map full survivor=" + character.Key +
                    " kept=" + MostTargets + " dropped=" + string.Join(",", dropped));
            }

            var sb = new System.Text.StringBuilder(1024);
            for (int i = 0; i < slotCount; i++)
            {
                Slot slot = slots[i];
                if (i > 0)
                {
                    sb.Append('\n');
                }

                // The number leads the line, then the key, then the page's title.
                sb.Append("<mark=").Append(GuideUi.YellowHex).Append("E6><color=")
                    .Append(GuideUi.BadgeInkHex).Append("><b> ").Append(Numbers[slot.Number]).Append(" </b></color></mark>  ");
                GuideKey key = KeyOf(slot.Target);
                if (key != GuideKey.None)
                {
                    sb.Append("<b><color=").Append(GuideUi.YellowHex).Append('>')
                        .Append(GuideUi.KeyLabel(hud, key)).Append("</color></b>  ");
                }
                // Each line ends with the 1-based number of the first page that uses the target.
                sb.Append(GuideUi.Resolved(hud, pages[slot.Page].Title)).Append("  <color=")
                    .Append(GuideUi.DimHex).Append(">p.").Append(Count(slot.Page + 1)).Append("</color>");
            }

            if (slotCount > 0)
            {
                sb.Append("\n\n");
            }
            sb.Append("<size=92%><color=")
                .Append(GuideUi.DimHex).Append('>').Append(MapFooter())
                .Append("</color></size>");

            legend.Fill(sb.ToString());
        }

        /// <summary>
        /// The first page to use a target claims it; later uses are ignored. True only when a new
        /// slot was added, which also needs the target to resolve.
        /// </summary>
        private bool MapEntry(GuideTarget target, string element, int page)
        {
            if (!seenTargets.Add(element))
            {
                return false;
            }

            if (slotCount >= MostTargets)
            {
                dropped.Add(element);
                return false;
            }

            return AddSlot(target, slotCount + 1, page) >= 0;
        }

        /// <summary>
        /// Picks one footer line, in order: closing only, the end-of-tour line, continue the tour,
        /// end the tour, or turn to page 1. Trace: pages exist, two unread and the tour open gives
        /// "... continues the tour: 2 unread pages. ... closes."
        /// </summary>
        private string MapFooter()
        {
            string open = GuideUi.KeyLabel(hud, GuideKey.GuideOpen);
            if (pages.Count == 0)
            {
                return open + " closes.";
            }

            string next = NextLabel();
            if (session.ClosingLine)
            {
                return "That is everything. " + open + " brings this map back; " + next + " walks the pages again.";
            }
            int unread = CountUnread();

            if (unread > 0 && (session.Touring || GuideMemory.TourOf(character.Key) == GuideMemory.Tour.Open))
            {
                return next + " continues the tour: " + Count(unread) + (unread == 1 ? " unread page. " : " unread pages. ") + open + " closes.";
            }

            if (session.Touring)
            {
                return "Numbers match the frames. " + next + " ends the tour; " + open + " closes.";
            }

            return "Numbers match the frames. " + next + " turns to page 1; " + open + " closes.";
        }

        /// <summary>
        /// A moment shows one card as number 1; its slot has page -1 because it belongs to no page,
        /// and the card carries an extra line naming the key that opens the full page.
        /// </summary>
        private bool FillMoment()
        {
            GuideMoment moment = session.Moment;
            if (moment == null || moment.Card == null)
            {
                return false;
            }

            view = View.Moment;

            GuideCard card = moment.Card;
            GuideOverlay.MomentNames names = NamesOf(moment);
            Shown entry = shown[0];
            entry.Card = card;
            entry.Number = 1;
            entry.Where = names.Try;
            entry.Latch = names.Latch;
            entry.Ticked = session.Latched.Contains(entry.Latch);
            entry.Slot = card.Target != null ? AddSlot(card.Target, 1, -1) : -1;
            entry.Height = cards[0].Fill(hud, card, Numbers[1], GuideUi.Resolved(hud, card.Title),
                BodyOf(card, "moment=" + moment.Id),
                string.IsNullOrEmpty(card.TryText) ? null : "Try: " + GuideUi.Resolved(hud, card.TryText),
                GuideUi.KeyLabel(hud, GuideKey.GuideOpen) + " opens the whole page", entry.Ticked);
            shownCount = 1;
            return true;
        }

        /// <summary>
        /// The nudge is one line; its size is kept for PlaceNudge.
        /// </summary>
        private void FillNudge()
        {
            view = View.Nudge;
            int unread = session.NudgeUnread;
            nudgeSize = nudge.Fill("Guide: " + Count(unread) + (unread == 1 ? " page unread · " : " pages unread · ") +
                GuideUi.KeyLabel(hud, GuideKey.GuideOpen));
        }

        // A card's optional Live text is appended to its fixed text; one that throws is
        // retired for good and the fixed text stands alone.
        private string BodyOf(GuideCard card, string @where)
        {
            string fallback = GuideUi.Resolved(hud, card.Text);
            Func<GuideContext, string> live = card.Live;
            // The retired set is static and keyed by the delegate, so one failure silences that
            // Live text for every overlay for the rest of the process.
            if (live == null || retiredLive.Contains(live))
            {
                return fallback;
            }

            string extra = null;
            try
            {
                extra = live(context);
            }
            catch (Exception ex)
            {
                retiredLive.Add(live);
                Plugin.Log.LogWarning("guide: retired " + @where + " part=Live");
                GuideBooks.Report(@where + " part=Live", ex);
            }

            if (string.IsNullOrEmpty(extra))
            {
                return fallback;
            }
            extra = GuideUi.Resolved(hud, extra);

            // A space joins the two parts only when the fixed text is not empty.
            if (fallback.Length > 0)
            {
                return fallback + " " + extra;
            }

            return extra;
        }

        // Adds a target to the tracking list. Returns its index, or -1 when full or unresolved.
        private int AddSlot(GuideTarget target, int number, int page)
        {
            if (slotCount >= MostTargets)
            {
                return -1;
            }

            // Resolve measures the target in layer coordinates; a Missing target takes no slot.
            GuideTargetState state = JujutsuGuideTargets.Resolve(hud, layer, target, out Rect measured);
            if (state == GuideTargetState.Missing)
            {
                return -1;
            }

            Slot slot = slots[slotCount];
            slot.Target = target;
            slot.State = state;
            // Rect is where the layout saw the target; Framed is where the brackets currently sit.
            // They start equal and part only on a pulse.
            slot.Rect = measured;
            slot.Framed = measured;
            slot.Number = number;
            slot.Page = page;
            slot.Tracked = true;

            // Returns the index taken, then advances the count.
            return slotCount++;
        }

        // Re-measures every slot; true when one has moved enough to redo the layout.
        private bool Measure()
        {
            bool moved = false;

            for (int i = 0; i < slotCount; i++)
            {
                Slot slot = slots[i];
                if (!slot.Tracked)
                {
                    continue;
                }

                GuideTargetState state = JujutsuGuideTargets.Resolve(hud, layer, slot.Target, out Rect measured);
                // A state change, such as a target turning into a ghost, always counts as a move.
                if (state != slot.State)
                {
                    slot.State = state;
                    slot.Rect = measured;
                    moved = true;
                    continue;
                }

                // A pulse only resizes the widget in place: the frame follows it without a new
                // layout.
                if (Differs(measured, slot.Framed, Moved))
                {
                    // Trace: laid Rect 100×40 centred at (500,300); measured 110×44 at the same
                    // centre is a pulse, so only the bracket refits; a centre moved by 3 units
                    // instead marks a move and forces a new layout.
                    if (Pulsed(measured, slot.Rect))
                    {
                        slot.Framed = measured;
                        brackets[i].Frame(measured, scale, state == GuideTargetState.Ghost);
                    }
                    else
                    {
                        slot.Rect = measured;
                        moved = true;
                    }
                }
            }

            return moved;
        }

        // Size changed, position did not.
        private static bool Pulsed(Rect now, Rect laid)
        {
            // Compared with the laid Rect, not the last frame: the centre must stay within Moved
            // on both axes and each size change must stay under Pulse of the laid size.
            return Mathf.Abs(now.center.x - laid.center.x) <= Moved &&
                Mathf.Abs(now.center.y - laid.center.y) <= Moved &&
                Mathf.Abs(now.width - laid.width) < laid.width * Pulse &&
                Mathf.Abs(now.height - laid.height) < laid.height * Pulse;
        }

        private bool ReadObstacles()
        {
            // Scratch lists are filled first, so nothing changes unless the obstacle set has
            // actually moved.
            obstacleScratch.Clear();
            obstacleNameScratch.Clear();
            JujutsuGuideTargets.Obstacles(hud, layer, obstacleScratch, obstacleNameScratch);

            // A different count or any rect moved past Moved, compared in order, counts as a
            // change.
            bool moved = obstacleScratch.Count != obstacles.Count;
            for (int i = 0; i < obstacleScratch.Count && !moved; i++)
            {
                moved = Differs(obstacleScratch[i], obstacles[i], Moved);
            }

            if (moved)
            {
                obstacles.Clear();
                obstacles.AddRange(obstacleScratch);
                // Names are copied along with the rects so index i names rect i.
                obstacleNames.Clear();
                obstacleNames.AddRange(obstacleNameScratch);
            }

            return moved;
        }

        private bool RoofChanged()
        {
            // Compared against the values stored by the last Request.
            float ceiling = JujutsuGuideTargets.Ceiling(hud, layer);
            Rect runPanel = JujutsuGuideTargets.RunPanel(hud, layer);
            return Mathf.Abs(ceiling - laidCeiling) > RoofMoved || Differs(runPanel, laidRunPanel, RoofMoved);
        }

        private static bool Differs(Rect a, Rect b, float by)
        {
            // True when any one edge differs by more than by.
            return Mathf.Abs(a.xMin - b.xMin) > by || Mathf.Abs(a.yMin - b.yMin) > by ||
                Mathf.Abs(a.xMax - b.xMax) > by || Mathf.Abs(a.yMax - b.yMax) > by;
        }

        // `opened` logs once per page, part and mode.
        private void Layout(bool opened)
        {
            // origin, drawnScreen and scale are refreshed before the request so every conversion
            // below uses the current layer.
            Rect area = layer.rect;
            origin = area.min;
            drawnScreen = area.size;
            scale = Mathf.Clamp(JujutsuGuideTargets.CornerScale(hud, layer), MinScale, MaxScale);

            // The nudge skips the solver and sits above the corner.
            if (view == View.Nudge)
            {
                PlaceNudge(area);
                if (opened)
                {
                    Plugin.Log.LogInfo("guide: open nudge unread=" + session.NudgeUnread +
                        " survivor=" + character.Key);
                }
                return;
            }

            // Moments reserve no header height, since only pages and the map draw a header.
            GuideLayout.Request request = Request(area, view != View.Moment);
            // The map lays out one item, the legend.
            int count = view == View.Map ? 1 : shownCount;

            // Cards the solver defers move on to the next part of the page, up to MostParts.
            order.Clear();
            for (int i = 0; i < count; i++)
            {
                order.Add(i);
            }

            // Trace: three cards where the solver defers card 2 give part 0 with order [0,1,2] and
            // part 1 with [2]. Each part keeps its whole order, so result.Cards[i] lines up with
            // partOrders[part][i].
            partCount = 0;
            while (true)
            {
                GuideLayout.Result result = Solve(request, order);
                partResults[partCount] = result;
                List<int> whole = partOrders[partCount];
                whole.Clear();
                whole.AddRange(order);

                deferred.Clear();
                bool placed = false;
                for (int i = 0; i < order.Count; i++)
                {
                    if (result.Cards[i].Deferred)
                    {
                        deferred.Add(order[i]);
                    }
                    else
                    {
                        placed = true;
                    }
                }
                if (!placed && order.Count > 0)
                {
                    // Never a part with nothing on it.
                    result.Cards[0].Deferred = false;
                    deferred.Remove(order[0]);
                }

                partCount++;
                order.Clear();
                order.AddRange(deferred);
                // After MostParts parts, cards still deferred stay deferred in the last result,
                // and Apply leaves them off the screen.
                if (order.Count == 0 || partCount == MostParts)
                {
                    break;
                }
            }
            // A relayout can produce fewer parts, so the current part is clamped into range.
            session.Part = Mathf.Clamp(session.Part, 0, partCount - 1);
            // Only the current part is placed; the other parts' results are kept for no other use
            // here.
            Apply(partResults[session.Part], partOrders[session.Part], area);

            WriteHeader();

            if (opened)
            {
                string what = view == View.Map ? "map"
                    : view == View.Moment ? "moment:" + (session.Moment != null ? session.Moment.Id : "?")
                    : drawnPage.Id;

                // Page, part and mode together, so turning to another part or mode logs again.
                string key = what + "#" + session.Part + "#" + session.Mode;
                if (string.Equals(key, loggedOpen, StringComparison.Ordinal))
                {
                    return;
                }
                loggedOpen = key;

                Plugin.Log.LogInfo("guide: open page=" + what + " mode=" + session.Mode +
                    " part=" + (session.Part + 1) + "/" + partCount +
                    " cards=" + shownCount + " targets=" + slotCount + " arrows=" + arrowsDrawn +
                    " badges=" + badgeOnly + " s=" + Mathf.RoundToInt(scale * 100f) +
                    " res=" + Mathf.RoundToInt(area.width) + "x" + Mathf.RoundToInt(area.height));

                // The split is logged once per view and layer resolution.
                if (partCount > 1)
                {
                    Once("split|" + what + "|" + Mathf.RoundToInt(area.width) + "x" +
                        Mathf.RoundToInt(area.height), "guide: layout split page=" +
                        what + " parts=" + partCount);
                }
            }
        }

        /// <summary>
        /// Everything is in solver coordinates, with the layer's bottom-left at zero. The ceiling
        /// is lowered by the scaled roof margin.
        /// </summary>
        private GuideLayout.Request Request(Rect area, bool withHeader)
        {

            laidCeiling = JujutsuGuideTargets.Ceiling(hud, layer);
            laidRunPanel = JujutsuGuideTargets.RunPanel(hud, layer);

            var request = new GuideLayout.Request
            {
                Screen = new GuideLayout.Box(0f, 0f, area.width, area.height),
                Scale = scale,
                CardWidth = GuideCardView.Width * scale,
                HeaderHeight = withHeader ? GuideHeaderView.Height * scale : 0f,
                Corner = ToBox(JujutsuGuideTargets.Corner(hud, layer)),
                LeftCorner = ToBox(JujutsuGuideTargets.LeftCorner(hud, layer)),
                Ceiling = laidCeiling - origin.y - RoofMargin * scale,
                RunPanel = ToBox(laidRunPanel)
            };

            float halfWidth = area.width * 0.5f;
            float halfHeight = area.height * 0.5f;
            request.KeepOut = new GuideLayout.Box(halfWidth - KeepOutX, halfHeight - KeepOutY,
                halfWidth + KeepOutX, halfHeight + KeepOutY);

            int real = 0;
            for (int i = 0; i < slotCount; i++)
            {
                if (slots[i].State != GuideTargetState.Missing)
                {
                    real++;
                }
            }
            // HUD obstacles come first and resolved targets after them; requestObstacles records
            // the boundary for NameObstacle.
            var list = new GuideLayout.Box[obstacles.Count + real];
            requestObstacles = obstacles.Count;
            int at = 0;
            for (int i = 0; i < obstacles.Count; i++)
            {
                list[at++] = ToBox(obstacles[i]);
            }
            // The targets themselves are obstacles too, after the HUD's own.
            for (int i = 0; i < slotCount; i++)
            {
                if (slots[i].State != GuideTargetState.Missing)
                {
                    list[at++] = ToBox(slots[i].Rect);
                }
            }
            request.Obstacles = list;

            return request;
        }

        /// <summary>
        /// Any failure, whether a throw, a null result, a count mismatch or a null card, falls back
        /// to Stack. LastFallback is read right after Solve and logged once per view and survivor.
        /// </summary>
        private GuideLayout.Result Solve(GuideLayout.Request request, List<int> items)
        {
            var inputs = new GuideLayout.CardIn[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                inputs[i] = CardIn(items[i], request);
            }
            request.Cards = inputs;

            GuideLayout.Result result = null;
            try
            {
                result = GuideLayout.Solve(request);
                string fallback = GuideLayout.LastFallback;
                if (fallback != null)
                {
                    string what = drawnPage != null ? drawnPage.Id : view.ToString();
                    Once("lf|" + what + "|" + character.Key,
                        "guide: layout fallback page=" + what + " survivor=" + character.Key +
                        " reason=" + fallback);
                }
            }
            catch (Exception ex)
            {
                GuideBooks.Report("layout page=" + (drawnPage != null ? drawnPage.Id : view.ToString()), ex);
            }

            if (result == null || result.Cards == null || result.Cards.Length != inputs.Length ||
                Incomplete(result))
            {
                if (!reportedFallback)
                {
                    reportedFallback = true;
                    Plugin.Log.LogWarning("guide: layout fallback reason=" +
                        (result == null ? "null" : "cards") + " stacked=right");
                }
                result = Stack(request);
            }
            return result;
        }

        private static bool Incomplete(GuideLayout.Result result)
        {
            for (int i = 0; i < result.Cards.Length; i++)
            {
                if (result.Cards[i] == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The map's legend height is scaled by at most 1, so it shrinks on small screens but never
        /// grows. Target data goes in only for a slot that resolved.
        /// </summary>
        private GuideLayout.CardIn CardIn(int item, GuideLayout.Request request)
        {
            if (view == View.Map)
            {
                return new GuideLayout.CardIn
                {
                    Height = legend.Height * Mathf.Min(scale, 1f)
                };
            }

            Shown entry = shown[item];
            var inputs = new GuideLayout.CardIn { Height = entry.Height * scale };
            if (entry.Slot >= 0 && slots[entry.Slot].State != GuideTargetState.Missing)
            {
                Slot slot = slots[entry.Slot];
                inputs.HasTarget = true;
                inputs.Target = ToBox(slot.Rect);
                inputs.Class = ClassOf(slot.Target, inputs.Target, request);
            }
            return inputs;
        }

        // The solver's stand-in: the cards stacked in one column above the corner, or at a
        // fixed spot when there is no corner.
        private GuideLayout.Result Stack(GuideLayout.Request request)
        {
            var result = new GuideLayout.Result { Cards = new GuideLayout.CardOut[request.Cards.Length] };
            float width = request.CardWidth;

            // Without a corner the column's right edge is at 95% of the width and its bottom at
            // 30% of the height.
            float right = request.Corner.Empty ? request.Screen.X1 * 0.95f : request.Corner.X1;
            float floor = request.Corner.Empty ? request.Screen.Y1 * 0.3f : request.Corner.Y1 + RoofMargin * scale;
            // Stacks from the last card upward, so the first card ends on top. Trace at scale 1,
            // corner Y1=200, heights 100 and 80: the floor starts at 224, card 1 spans 224..304,
            // card 0 spans 310..410, and the header starts at 416.
            for (int i = request.Cards.Length - 1; i >= 0; i--)
            {
                float height = request.Cards[i].Height;
                result.Cards[i] = new GuideLayout.CardOut
                {
                    Rect = new GuideLayout.Box(right - width, floor, right, floor + height),
                    BadgeOnly = request.Cards[i].HasTarget
                };
                floor += height + 6f * scale;
            }

            result.Header = new GuideLayout.Box(right - width, floor, right, floor + request.HeaderHeight);
            return result;
        }

        private void Apply(GuideLayout.Result result, List<int> items, Rect area)
        {
            // Placed rectangles join the obstacle list as they are placed.
            blocked.Clear();
            // Starts from the HUD obstacles; target rectangles are not added, but each card,
            // arrow, header and badge is added as it is placed.
            blocked.AddRange(obstacles);

            arrowsDrawn = 0;
            badgeOnly = 0;

            for (int i = 0; i < slotCount; i++)
            {
                slots[i].Tracked = false;
            }
            for (int i = 0; i < MostCards; i++)
            {
                shown[i].OnScreen = false;
            }

            int drawnArrows = 0;
            float below = float.NegativeInfinity;
            float left = 0f;

            // A null result places nothing; the hiding and header code below still runs.
            if (result != null)
            for (int i = 0; i < items.Count; i++)
            {
                GuideLayout.CardOut card = result.Cards[i];
                if (card.Deferred)
                {
                    continue;
                }

                Rect cardRect = ToLayer(card.Rect);
                blocked.Add(cardRect);
                // Remembers the card with the greatest top edge, which the header fallback uses.
                if (cardRect.yMax > below)
                {
                    below = cardRect.yMax;
                    left = cardRect.xMin;
                }

                if (view == View.Map)
                {
                    legend.Place(cardRect.min, Mathf.Min(scale, 1f));
                    continue;
                }

                int n = items[i];
                Shown entry = shown[n];
                // Cards keep their widget index across parts, so the card widget matches shown[n].
                cards[n].Place(cardRect.min, scale);
                entry.OnScreen = true;

                int slot = entry.Slot;
                bool tracked = slot >= 0 && slots[slot].State != GuideTargetState.Missing;
                if (tracked)
                {
                    slots[slot].Tracked = true;
                }

                bool drawnArrow = false;
                GuideLayout.Point[] path = card.Arrow;
                // An arrow needs a tracked target, a solver path of at least two points and a free
                // arrow widget, and the card must not be badge-only.
                if (tracked && !card.BadgeOnly && path != null && path.Length >= 2 && drawnArrows < MostCards)
                {
                    int legs = Mathf.Min(path.Length, polyline.Length);
                    for (int p = 0; p < legs; p++)
                    {
                        polyline[p] = new Vector2(path[p].X + origin.x, path[p].Y + origin.y);
                    }
                    // The polyline holds five points; a longer path is not drawn, and the badge
                    // reason then reports legs as the path's point count minus one.
                    drawnArrow = path.Length <= polyline.Length && arrows[drawnArrows].Draw(polyline, legs, scale);

                    if (drawnArrow)
                    {
                        drawnArrows++;
                        arrowsDrawn++;
                        // The arrow's cover joins blocked, so badges placed afterwards stay off
                        // it.
                        GuideArrowView.Cover(polyline, legs, scale, blocked);
                    }
                }

                if (tracked && !drawnArrow)
                {
                    badgeOnly++;
                    // The solver's own failure text is preferred; otherwise the reason is derived
                    // here.
                    RouteFailed(entry, card.Failure ??
                        (card.BadgeOnly ? "badge" : path == null || path.Length < 2 ? "noArrow" : "legs=" + (path.Length - 1)), area);
                }
            }

            // Unused arrows and cards left for other parts are hidden.
            for (int i = drawnArrows; i < MostCards; i++)
            {
                arrows[i].Hide();
            }
            for (int i = 0; i < MostCards; i++)
            {
                if (!shown[i].OnScreen)
                {
                    cards[i].Hide();
                }
            }

            // The header goes where the solver put it, else under the lowest card, else above
            // the corner.
            if (view == View.Page || view == View.Map)
            {
                // A null result leaves the default box, so the header falls back to the other two
                // placements.
                GuideLayout.Box at = result == null ? default : result.Header;
                float cardWidth = GuideCardView.Width * scale;
                float height = GuideHeaderView.Height * scale;
                Rect head;
                if (!at.Empty)
                {
                    head = ToLayer(at);
                }
                else if (below > float.NegativeInfinity)
                {
                    // The header sits 6 × scale beyond the top edge of the highest card.
                    head = new Rect(left, below + 6f * scale, cardWidth, height);
                }
                else
                {
                    head = new Rect(AboveCorner(area, cardWidth), new Vector2(cardWidth, height));
                }

                header.Place(head.min, scale);
                blocked.Add(head);
            }

            // The map's frames show only during its first MapFramesFor seconds; after that no slot
            // is tracked, so brackets and badges hide and Measure skips them.
            if (view == View.Map)
            {
                framesShown = session.MapSeen < MapFramesFor;
                for (int i = 0; i < slotCount; i++)
                {
                    slots[i].Tracked = framesShown && slots[i].State != GuideTargetState.Missing;
                }
            }

            var panel = new Rect(area.xMin, area.yMin, area.width, area.height);
            // Each tracked slot is framed at its laid rect, and its badge spot avoids everything
            // already blocked; each badge then blocks the ones after it.
            for (int i = 0; i < MostTargets; i++)
            {
                if (i >= slotCount || !slots[i].Tracked)
                {
                    brackets[i].Hide();
                    badges[i].Hide();
                    continue;
                }

                Slot slot = slots[i];
                slot.Framed = slot.Rect;
                brackets[i].Frame(slot.Rect, scale, slot.State == GuideTargetState.Ghost);

                float badgeSize = GuideBadgeView.Size * scale;
                Vector2 badge = GuideBadgeView.Spot(brackets[i].Outer, slot.Rect, badgeSize,
                    blocked, panel);
                badges[i].Show(badge, scale, Numbers[slot.Number]);
                blocked.Add(badges[i].Area);
            }
        }

        // Logs once per page, card, reason and resolution why a card got a badge instead of an
        // arrow.
        private void RouteFailed(Shown entry, string reason, Rect area)
        {
            // The resolution is part of the key, so a resize logs the failure again.
            reason = NameObstacle(reason);

            string what = drawnPage != null ? drawnPage.Id : view.ToString();

            string res = Mathf.RoundToInt(area.width) + "x" + Mathf.RoundToInt(area.height);
            Once("route|" + what + "|" + entry.Number + "|" + reason + "|" + res,
                "guide: route fail page=" + what + " card=" + entry.Number + " reason=" + reason +
                " res=" + res + " s=" + Mathf.RoundToInt(scale * 100f) + " -> badge");
        }

        // The solver's names for its own rejections end in an index into its input list; this
        // maps them back, so a log line says which panel or widget the answer hit.
        private const string CrossesObstacle = "crosses obstacle ";

        /// <summary>
        /// Trace: "crosses obstacle 5" with three HUD obstacles gives at=2, the third resolved
        /// slot, logged as target:name. Text that does not parse, or a negative index, is returned
        /// unchanged.
        /// </summary>
        private string NameObstacle(string reason)
        {
            int index;
            if (reason == null || !reason.StartsWith(CrossesObstacle, StringComparison.Ordinal) ||
                !int.TryParse(reason.Substring(CrossesObstacle.Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0)
            {
                return reason;
            }

            string name = null;
            if (index < requestObstacles)
            {
                name = index < obstacleNames.Count ? obstacleNames[index] : null;
            }
            else
            {
                int at = index - requestObstacles;
                for (int i = 0; i < slotCount && name == null; i++)
                {
                    if (slots[i].State != GuideTargetState.Missing && at-- == 0)
                    {
                        name = "target:" + slots[i].Target.Name;
                    }
                }
            }

            return name != null ? reason + " obstacle=" + name : reason;
        }

        private void PlaceNudge(Rect area)
        {
            // The stored nudge width is unscaled, so it is multiplied by the scale here.
            nudge.Place(AboveCorner(area, nudgeSize.x * scale), scale);
        }

        // Right-aligned with the corner and just past it; without a corner, a fixed spot.
        private Vector2 AboveCorner(Rect area, float width)
        {
            Rect corner = JujutsuGuideTargets.Corner(hud, layer);
            float right = corner.width > 0f ? corner.xMax : area.xMin + area.width * 0.95f;
            // The bottom edge lands RoofMargin × scale beyond the corner's top.
            float bottom = corner.height > 0f ? corner.yMax + RoofMargin * scale : area.yMin + area.height * 0.3f;
            return new Vector2(right - width, bottom);
        }

        // Says which page, and where in it the reader is, since a split page reads as one
        // short page otherwise.
        private void WriteHeader()
        {
            if (view != View.Page && view != View.Map)
            {
                return;
            }

            // Trace: page 2 of 5 split into two parts, showing part 1, reads "2 · 1/2"; unsplit it
            // reads "2/5". During a tour the line starts with "First look".
            string start = session.Touring ? "First look · " : string.Empty;
            string where;
            if (view == View.Map)
            {
                where = start + survivorName + " · Map · " + Count(pages.Count) +
                    (pages.Count == 1 ? " page" : " pages");
            }
            else
            {
                string at = partCount > 1
                    ? Count(drawnIndex + 1) + " · " + Count(session.Part + 1) + "/" + Count(partCount)
                    : Count(drawnIndex + 1) + "/" + Count(pages.Count);
                where = start + survivorName + " · " + drawnTitle + " · " + at;
            }

            header.Fill(where, keysLine);
        }

        private string KeysLine()
        {
            // "wheel or" appears only when the wheel turns pages for this HUD.
            return GuideUi.KeyLabel(hud, GuideKey.GuideOpen) + " closes · " +
                (GuideText.WheelTurnsPages(hud) ? "wheel or " : string.Empty) + BackLabel() + " / " + NextLabel() + " turn the page";
        }

        /// <summary>
        /// Page Down always turns the page in Step, so it is named when the bound next key cannot
        /// be used.
        /// </summary>
        private string NextLabel()
        {
            if (!Usable(JujutsuConfig.GuideNextKey))
            {
                return "Page Down";
            }
            return GuideUi.KeyLabel(hud, GuideKey.GuideNext);
        }

        private string BackLabel()
        {
            if (!Usable(JujutsuConfig.GuideBackKey))
            {
                return "Page Up";
            }
            return GuideUi.KeyLabel(hud, GuideKey.GuideBack);
        }

        private string SurvivorName()
        {
            // Uses the survivor's display name when one exists and is not empty, else the key;
            // either way uppercased.
            string name = character.Survivor != null ? Language.GetString(character.Survivor.displayNameToken) : character.Key;
            return string.IsNullOrEmpty(name) ? character.Key.ToUpperInvariant() : name.ToUpperInvariant();
        }

        /// <summary>
        /// Strip targets carry their own key; kinds not listed have no key in the map legend.
        /// </summary>
        private static GuideKey KeyOf(GuideTarget target)
        {
            switch (target.Kind)
            {
                case GuideTargetKind.Skill:
                    switch (target.Slot)
                    {
                        case SkillSlot.Primary: return GuideKey.Primary;
                        case SkillSlot.Secondary: return GuideKey.Secondary;
                        case SkillSlot.Utility: return GuideKey.Utility;
                        case SkillSlot.Special: return GuideKey.Special;
                    }
                    return GuideKey.None;

                case GuideTargetKind.Equipment:
                    return GuideKey.Equipment;

                case GuideTargetKind.Sprint:
                    return GuideKey.Sprint;

                case GuideTargetKind.Strip:
                    return target.Bind;

                case GuideTargetKind.Stance:
                    return GuideKey.Stance;
            }

            return GuideKey.None;
        }

        // Which region of the HUD a target belongs to, for the layout solver.
        private GuideLayout.TargetClass ClassOf(GuideTarget target, GuideLayout.Box box, GuideLayout.Request request)
        {
            switch (target.Kind)
            {
                case GuideTargetKind.Corner:
                case GuideTargetKind.Skill:
                case GuideTargetKind.Equipment:
                case GuideTargetKind.Sprint:
                    return GuideLayout.TargetClass.SkillRow;

                case GuideTargetKind.Energy:
                    return GuideLayout.TargetClass.EnergyBar;

                case GuideTargetKind.Strip:
                case GuideTargetKind.StripAll:
                    return GuideLayout.TargetClass.StripRow;

                case GuideTargetKind.Stance:
                    return GuideLayout.TargetClass.Stance;

                case GuideTargetKind.Health:
                case GuideTargetKind.Level:
                case GuideTargetKind.Buff:
                case GuideTargetKind.Mahoraga:
                    return GuideLayout.TargetClass.LeftCluster;

                case GuideTargetKind.ChantCaption:
                    return GuideLayout.TargetClass.Centre;

                case GuideTargetKind.Registered:
                    // Classified by the box's centre.
                    float bx = box.CentreX;
                    float by = box.CentreY;
                    // Trace: any is 80 × scale of slack. The centre zone covers the middle half of
                    // the width and 60% of the height: on 1920×1080 that is x 480..1440, y
                    // 216..864.
                    float any = 80f * scale;
                    GuideLayout.Box strip = request.Corner;
                    if (!strip.Empty && bx >= strip.X0 && bx <= strip.X1 && by >= strip.Y0 && by <= strip.Y1 + any)
                    {
                        return GuideLayout.TargetClass.StripRow;
                    }
                    GuideLayout.Box left = request.LeftCorner;
                    if (!left.Empty && bx <= left.X1 && by <= left.Y1 + any)
                    {
                        return GuideLayout.TargetClass.LeftCluster;
                    }
                    GuideLayout.Box frame = request.Screen;
                    if (Mathf.Abs(bx - frame.CentreX) <= frame.Width * 0.25f &&
                        Mathf.Abs(by - frame.CentreY) <= frame.Height * 0.3f)
                    {
                        return GuideLayout.TargetClass.Centre;
                    }
                    return GuideLayout.TargetClass.Other;
            }

            return GuideLayout.TargetClass.Other;
        }

        /// <summary>
        /// ToBox and ToLayer are inverses around origin.
        /// </summary>
        private GuideLayout.Box ToBox(Rect rect)
        {
            return new GuideLayout.Box(rect.xMin - origin.x, rect.yMin - origin.y,
                rect.xMax - origin.x, rect.yMax - origin.y);
        }

        private Rect ToLayer(GuideLayout.Box box)
        {
            return new Rect(box.X0 + origin.x, box.Y0 + origin.y, box.Width, box.Height);
        }

        /// <summary>
        /// Uses the shared table for 0..16 and invariant formatting otherwise.
        /// </summary>
        private static string Count(int value)
        {
            return value >= 0 && value < Numbers.Length ? Numbers[value] : value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trace: 1.26 s rounds to 13 tenths, giving "1.3"; negative input gives "0.0".
        /// </summary>
        private static string Tenths(float seconds)
        {
            int tenths = Mathf.Max(0, Mathf.RoundToInt(seconds * 10f));
            return (tenths / 10).ToString(CultureInfo.InvariantCulture) + "." +
                (tenths % 10).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The set is static, so each key logs once per process across every overlay.
        /// </summary>
        private static void Once(string key, string line)
        {
            if (reported.Add(key))
            {
                Plugin.Log.LogInfo(line);
            }
        }

        private readonly List<TMP_Text> texts = new List<TMP_Text>(160);

        private readonly GuideCardView[] cards = new GuideCardView[MostCards];
        private readonly GuideArrowView[] arrows = new GuideArrowView[MostCards];
        private readonly GuideBracketView[] brackets = new GuideBracketView[MostTargets];
        private readonly GuideBadgeView[] badges = new GuideBadgeView[MostTargets];

        /// <summary>
        /// -1 matches no user id, so the first Step always fetches a session.
        /// </summary>
        private int sessionUser = -1;
        private readonly GuideContext context = new GuideContext();
        private readonly List<GuidePage> pages = new List<GuidePage>();

        private bool labelsDirty = true;
        /// <summary>
        /// -1 matches no session version, so the first Track always fills.
        /// </summary>
        private int drawnVersion = -1;
        private int drawnIndex = -1;
        private float scale = 1f;
        private int partCount = 1;

        /// <summary>
        /// Pools sized by MostTargets and MostCards; shown is indexed by card position, the same
        /// index as cards.
        /// </summary>
        private readonly Slot[] slots = new Slot[MostTargets];
        private readonly Shown[] shown = new Shown[MostCards];
        /// <summary>
        /// obstacles holds the set the last layout used; the scratch lists receive each new reading
        /// before comparing.
        /// </summary>
        private readonly List<Rect> obstacles = new List<Rect>(32);
        private readonly List<Rect> obstacleScratch = new List<Rect>(32);
        // Same order as the obstacle rects.
        private readonly List<string> obstacleNames = new List<string>(32);
        private readonly List<string> obstacleNameScratch = new List<string>(32);
        // What placed cards, arrows and badges must stay clear of.
        private readonly List<Rect> blocked = new List<Rect>(64);

        /// <summary>
        /// Per-fill scratch for FillMap: target names already framed, and those dropped once the
        /// map was full.
        /// </summary>
        private readonly HashSet<string> seenTargets = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> dropped = new List<string>();
        /// <summary>
        /// One solver result and order per part, reused between layouts.
        /// </summary>
        private readonly GuideLayout.Result[] partResults = new GuideLayout.Result[MostParts];
        private readonly List<int>[] partOrders = new List<int>[]
        {
            new List<int>(MostCards),
            new List<int>(MostCards),
            new List<int>(MostCards)
        };
        /// <summary>
        /// Working lists for the split loop: the cards still to place and those deferred by the
        /// last solve.
        /// </summary>
        private readonly List<int> order = new List<int>(MostCards);
        private readonly List<int> deferred = new List<int>(MostCards);
        /// <summary>
        /// The most points an arrow can draw.
        /// </summary>
        private readonly Vector2[] polyline = new Vector2[5];
        /// <summary>
        /// Covers 0 to 16, enough for every slot and card number.
        /// </summary>
        private static readonly string[] Numbers = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9",
            "10", "11", "12", "13", "14", "15", "16" };

        /// <summary>
        /// The one energy target the map frames for all energy entries.
        /// </summary>
        private static readonly GuideTarget WholeBar = GuideTarget.Energy(GuideBarPart.Whole);

        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<Func<GuideContext, string>> retiredLive = new HashSet<Func<GuideContext, string>>();

        /// <summary>
        /// Static and keyed by the moment object, so log names are built only once per moment for
        /// the process.
        /// </summary>
        private static readonly Dictionary<GuideMoment, MomentNames> momentNames =
            new Dictionary<GuideMoment, MomentNames>();

        private sealed class MomentNames
        {
            internal string Fires;
            internal string Try;
            internal string Latch;
        }

        /// <summary>
        /// Rect is where the layout saw the target; Framed is where its brackets sit now. Page is
        /// the page index, or -1 for a moment.
        /// </summary>
        private sealed class Slot
        {
            internal GuideTarget Target;
            internal GuideTargetState State;
            internal Rect Rect;
            internal Rect Framed;
            internal int Number;
            internal int Page;
            internal bool Tracked;
        }

        /// <summary>
        /// One per card position: the card, its number, the log name and latch key for its Try,
        /// whether it is ticked or on screen, its slot (-1 for none), and its unscaled height.
        /// </summary>
        private sealed class Shown
        {
            internal GuideCard Card;
            internal int Number;
            internal string Where;
            internal string Latch;
            internal bool Ticked;
            internal bool OnScreen;
            internal int Slot = -1;
            internal float Height;
        }

        /// <summary>
        /// None is the default before the first fill.
        /// </summary>
        private enum View
        {
            None,
            Page,
            Map,
            Moment,
            Nudge
        }
    }
}
