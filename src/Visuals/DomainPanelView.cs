using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using HG;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GojoSatoruMod.Visuals
{
    // Panel Domain cut-in. A local screen-space view that arranges cast records this
    // machine already holds into jujutsu panels across the locally visible HUD: one's own
    // cast, the casts seen as a bystander, or the cast of a spectated body. Never networked.
    // A panel shows its cast's lens capture and falls back to the body's portrait icon.
    internal sealed class DomainPanelView : MonoBehaviour
    {
        // One view per HUD this client has attached to. LateUpdate drives each of them.
        private static readonly List<DomainPanelView> views = new List<DomainPanelView>(2);

        /// <summary>
        /// Balloons sort one above this.
        /// </summary>
        internal const int SortingOrder = 90;
        private const float MarginY = 36f;           // 36px top and bottom
        private const float PanelOfWidth = 0.28f;
        /// <summary>
        /// Combined width of a full row, as a share of the box.
        /// </summary>
        private const float PanelOfSlot = 0.72f;
        private const float SlantOfHeight = 0.035f;

        private const float InkBorder = 14f;           // ink border thickness, px (canvas px)
        private const float PaperKeyline = 3f;         // paper keyline, px
        private const float StrikeSeconds = 0.05f;     // hard ink strike reveal (the cut)
        private const float StrikeWidth = 1.3f;        // panel width during the strike, x
        private const float FacePop = 1.06f;           // face overshoot, x
        private const float FacePopSeconds = 0.14f;    // face overshoot length
        private const float ImpactPaperSeconds = 0.05f; // 0-50ms: white italic on black
        internal const float ImpactInkUntil = 0.09f;   // 50-90ms: black italic on white
        private const float SpeedAlpha = 0.55f;        // speed lines during push and impact
        private const float SpeedHold = 0.10f;         // speed lines held past PushEnd
        private const float SpeedFade = 0.25f;         // speed-line fade
        private const float FrozenInk = 0.20f;         // frozen strip ink alpha
        internal const float GiveWaySeconds = 0.14f;   // 140ms ease past the seal, page and panel
        private const float LeaveWidth = 0.2f;         // width as a lone panel leaving, x
        private const float StreakAlpha = 0.35f;       // calm streak alpha
        private const float SpectatorSettle = 0.5f;    // watched this long before spectate opens
        private const float WatchdogPastSeal = 2f;     // forced down this long past the seal
        private const float BalloonPop = 1.15f;        // overshoots to 115%
        private const float BalloonPopSeconds = 0.16f; // reaching rest at 160ms
        private const float BalloonEarliest = 0.30f;   // earliest a balloon may appear, seconds
        private const float BalloonBeforePush = 0.15f; // how far before PushEnd it pops
        private const float BalloonBeforeSeal = 0.50f; // never later than this before the seal
        private const float SoloTilt = -3f;            // a lone panel's balloon tilt, degrees
        private static readonly float[] BalloonTilt = { -3f, 2.5f, -4f, 3f };
        private const float BalloonOfPanel = 0.40f;    // balloon width, x panel
        private const float BalloonMinWidth = 170f;
        private const float BalloonMaxWidth = 260f;
        private const float BalloonTallness = 2.1f;    // height x width, the sprite's own shape
        private const float BalloonOverhang = 0.25f;   // the tail and straightening spine
        private const float BalloonTop = 0.02f;        // top of panel, x height down
        private const float BalloonMaxOfHeight = 0.34f; // balloon height cap, x panel height
        private const float BalloonFontOfHeight = 0.075f; // max font size, x balloon height
        private const float BaselineFollow = 0.05f;    // idle frame-time ease

        /// <summary>
        /// Statics are per process and shared by every view.
        /// </summary>
        private static int built;
        private static bool reportedNotBuilt;
        private static bool reportedAnchor;
        private static int reportedFirstFrames;  // bit per page size already logged
        private static bool warmed;
        internal static readonly Color Ink = new Color(0.043f, 0.043f, 0.055f, 1f);    // #0B0B0E
        internal static readonly Color Paper = new Color(0.957f, 0.945f, 0.91f, 1f);    // #F4F1E8
        internal static readonly Color BalloonInk = new Color(0.067f, 0.067f, 0.067f, 1f); // #111111

        private HUD hud;
        private RectTransform holder;
        private CanvasGroup group;
        private Canvas canvas;
        private int uiLayer;

        // Five prefab panels, fixed forever. Showing strip n is moving the panel that shows
        // strip n and fading the rest, never mutating one panel's cast in place.
        private readonly Panel[] panels = new Panel[5];
        /// <summary>
        /// Slot to panel, left to right; null for empty slots.
        /// </summary>
        private readonly Panel[] slotPanel = new Panel[4];

        // The page as shown this frame, left to right. Empty means no page is up.
        private readonly List<DomainCast> strips = new List<DomainCast>(4);
        /// <summary>
        /// -1 while no page is up; also the start time for the watchdog.
        /// </summary>
        private float shownSince = -1f;

        // Role of the page on screen right now: own, spectate, or bystander. A change of
        // role ends the page and shows the other one as a fresh page.
        private enum Role { None, Caster, Spectator, Bystander }
        private Role shownRole = Role.None;
        private int forcedSerial = -1;   // do not rebind one forced down by the watchdog
        private readonly List<DomainCast> pageScratch = new List<DomainCast>(4);

        // Bystander: seal once, when the last strip this client saw has frozen.
        // -1 while no seal is accepted yet.
        private float bystanderSealAt = -1f;

        // Layout key: a changed key re-lays the structure once, a still one does not. The
        // key is the role, the box size and the ordered serial list.
        private bool laid;
        private Role keyRole;
        private int keyCount;
        private readonly int[] keySerials = new int[4];
        private Vector2 keySize;
        private float layW;
        private float layH;
        private float layPH;              // box height less both 36px margins
        private float layPanelW;
        private float laySlant;

        // Page camera-fade suppression. Camera fading would hide the panels over a
        // faded body.
        private bool fadeSaved;
        private bool fadeWas;
        private CameraRigController fadeRig;
        private Role fadeRole;

        // Spectator settle: the body watched and since when.
        private CharacterBody watchedBody;
        private float watchedSince;
        /// <summary>
        /// Candidate count from the last recount, for the layout log.
        /// </summary>
        private int qualified;
        private DomainCast lastAnchor;
        // render-cost truth and performance budget
        private float baselineMs = -1f;
        private bool pageOn;
        private float pageSince;
        private int pageFrames;
        private float pageSumMs;
        private float pageMaxMs;
        private int pageMaxPanels;
        private int pageMaxLenses;

        // Set once LateUpdate throws; panels off then.
        private bool broken;
        private bool reportedFailure;

        // Builds the view under hud, once per hud.
        internal static void Attach(HUD hud)
        {
            if (!hud)
            {
                return;
            }
            // Walks backward so RemoveAt does not skip entries. Destroyed views fail Unity's null
            // test and are pruned here.
            for (int idx = views.Count - 1; idx >= 0; idx--)
            {
                if (!views[idx])
                {
                    views.RemoveAt(idx);
                }
                else if (views[idx].hud == hud)
                {
                    return; // already attached to this hud
                }
            }
            // A main container that is the HUD root itself counts as not built.
            if (!hud.mainContainer || hud.mainContainer.transform == hud.transform)
            {
                ReportNotBuilt(hud);
                return;
            }
            // The shared screen anchor for the jujutsu HUD.
            Transform anchor = JujutsuHudAnchor.Container(hud, ref reportedAnchor);
            if (!anchor)
            {
                ReportNotBuilt(hud);
                return;
            }
            DomainPanelArt.ForgetMissingFace();
            GameObject go = new GameObject("JujutsuDomainPanels",
                typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(anchor, false);
            // Anchored layout everywhere, no fixed rect, so everything positions from size.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Last sibling: drawn after the anchor's other children.
            rt.SetAsLastSibling();
            CanvasGroup grp = go.GetComponent<CanvasGroup>();
            // Starts hidden; LateUpdate raises it while any panel is visible.
            grp.alpha = 0f;
            // The panels never take pointer input.
            grp.blocksRaycasts = false;
            grp.interactable = false;
            // Ignoring parent groups keeps the HUD's own group alpha from dimming the panels.
            grp.ignoreParentGroups = true;
            // Own canvas and sort order (90), above the HUD's own canvas.
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;
            DomainPanelView view = go.AddComponent<DomainPanelView>();
            view.hud = hud;
            view.holder = rt;
            view.group = grp;
            view.canvas = canvas;
            view.uiLayer = anchor.gameObject.layer;
            view.Build();
            view.ApplyLayer();
            views.Add(view);
            // Counts builds across all HUDs; only the first logs the full line with font and
            // canvas size.
            built++;
            if (built == 1)
            {
                bool glyphsOk;
                TMP_FontAsset face = DomainPanelArt.Lettering(DomainPanelArt.ShoutText("."),
                    out glyphsOk);
                Rect canvasRect = ((RectTransform)anchor).rect;
                Plugin.Log.LogInfo($"domain panel: view built hud={hud.name} " +
                    $"parent={anchor.name} sortingOrder={SortingOrder} " +
                    $"layer={go.layer} font={DomainPanelArt.FaceName(face)} " +
                    $"glyphs={(glyphsOk ? "ok" : "missing")} " +
                    $"lang={LanguageName()} text=literal " +
                    $"canvas={Mathf.RoundToInt(canvasRect.width)}x" +
                    $"{Mathf.RoundToInt(canvasRect.height)}");
            }
            else
            {
                Plugin.Log.LogInfo($"domain panel: view rebuilt hud={hud.name} count={built}");
            }
        }

        // Reported once: this client's view wiring failed, panels off.
        private static void ReportNotBuilt(HUD hud)
        {
            if (reportedNotBuilt)
            {
                return;
            }
            reportedNotBuilt = true;
            Plugin.Log.LogWarning($"domain panel: view not built hud={hud.name} " +
                $"mainContainer={(hud.mainContainer ? "hud-root" : "missing")} panels=off");
        }

        // Current game language for the log line; never throws.
        private static string LanguageName()
        {
            try
            {
                string name = RoR2.Language.currentLanguageName;
                return string.IsNullOrEmpty(name) ? "none" : name;
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        // True when some attached, working view currently resolves to viewer as its local viewer.
        internal static bool AnyViewFor(CharacterBody viewer)
        {
            if (!viewer)
            {
                return false;
            }
            for (int idx = 0; idx < views.Count; idx++)
            {
                DomainPanelView view = views[idx];
                // A broken view counts as none.
                if (view && !view.broken && view.hud && view.hud.localUserViewer != null &&
                    view.hud.localUserViewer.cachedBody == viewer)
                {
                    return true;
                }
            }
            return false;
        }

        private void Build()
        {
            for (int idx = 0; idx < panels.Length; idx++)
            {
                panels[idx] = MakePanel(idx);
            }
            WarmSprites();
        }

        // Render every fixed sprite once, before the first visible cast. Sprites cache
        // whole; this removes the first-use spike of drawing the seal balloon, its
        // variants and the speed-line groups mid-strike.
        private static void WarmSprites()
        {
            if (warmed)
            {
                return;
            }
            // Set before the try, so a throwing warm-up is not retried on the next build.
            warmed = true;
            try
            {
                DomainPanelArt.SpeedLines(1);
                DomainPanelArt.Streaks(0);
                DomainPanelArt.Streaks(1);
                DomainPanelArt.Balloon(".");
                DomainPanelArt.Balloon("!");
                DomainPanelArt.Balloon("!!!");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"domain panel: sprite warm-up threw (drawn on first use instead) ex={ex.Message}");
            }
        }

        // One prefab panel: a root with scale x = panel width, containing the paper/ink
        // edges, the paper window with the face and vignette, the strip, the speed lines,
        // and the seal balloon. The balloon is a sibling with no mask and its own canvas:
        // a seal is never clipped.
        private Panel MakePanel(int index)
        {
            Panel panel = new Panel();
            GameObject rootObj = new GameObject("Panel" + index,
                typeof(RectTransform), typeof(CanvasGroup));
            panel.Root = (RectTransform)rootObj.transform;
            // Anchored top-left with a centred pivot. The 64 px size is a placeholder until Lay.
            panel.Root.SetParent(holder, false);
            panel.Root.anchorMin = new Vector2(0f, 1f);
            panel.Root.anchorMax = new Vector2(0f, 1f);
            panel.Root.pivot = new Vector2(0.5f, 0.5f);
            panel.Root.sizeDelta = new Vector2(64f, 64f);
            panel.Group = rootObj.GetComponent<CanvasGroup>();
            panel.Group.alpha = 0f;
            panel.Group.blocksRaycasts = false;
            panel.Group.interactable = false;

            panel.InkEdge = Quad(panel.Root, "Ink", Ink);
            panel.InkEdge.enabled = false;
            panel.PaperEdge = Quad(panel.Root, "Paper", Paper);
            panel.PaperEdge.enabled = false;
            panel.Window = Quad(panel.Root, "Window", Color.white); // mask shapes it
            panel.Window.enabled = false;
            // The window quad clips everything under it through the mask without drawing itself.
            panel.Window.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            RectTransform mask = panel.Window.rectTransform;
            // Backing: drawn before the face, so the window is ink until the face is up,
            // then the face covers it.
            panel.Backing = JujutsuHudAnchor.Fill(mask, "Backing", Ink, 0f);
            panel.Backing.enabled = false;

            GameObject faceObj = new GameObject("Face", typeof(RectTransform));
            RectTransform faceRt = (RectTransform)faceObj.transform;
            faceRt.SetParent(mask, false);
            faceRt.anchorMin = Vector2.zero;
            faceRt.anchorMax = Vector2.one;
            faceRt.offsetMin = Vector2.zero;
            faceRt.offsetMax = Vector2.zero;
            panel.Face = faceObj.AddComponent<RawImage>();
            panel.Face.color = Color.white;
            panel.Face.raycastTarget = false;
            panel.Face.enabled = false;

            panel.Vignette = JujutsuHudAnchor.Fill(mask, "Vignette", Ink, 0f);
            panel.Vignette.sprite = DomainPanelArt.Vignette();
            panel.Vignette.preserveAspect = false;
            panel.Vignette.enabled = false;

            panel.StripPaper = JujutsuHudAnchor.Fill(mask, "StripPaper", Paper, 0f);
            panel.StripPaper.enabled = false;
            panel.StripInk = JujutsuHudAnchor.Fill(mask, "StripInk", Ink, 0f);
            panel.StripInk.enabled = false;
            // The speed layer starts fully transparent.
            panel.Speed = JujutsuHudAnchor.Fill(mask, "Speed", new Color(Ink.r, Ink.g, Ink.b, 0f), 0f);
            panel.Speed.sprite = DomainPanelArt.Streaks(0);
            panel.Speed.preserveAspect = false;
            panel.Speed.enabled = false;

            // The seal balloon: its own object with its own canvas and no mask.
            GameObject balloon = new GameObject("Balloon", typeof(RectTransform));
            panel.BalloonRect = (RectTransform)balloon.transform;
            // A child of Root but outside the mask, so the window shape never clips it; it still
            // follows the root's scale.
            panel.BalloonRect.SetParent(panel.Root, false);
            panel.BalloonRect.anchorMin = new Vector2(0.5f, 0.5f);
            panel.BalloonRect.anchorMax = new Vector2(0.5f, 0.5f);
            panel.BalloonRect.pivot = new Vector2(0.5f, 0.5f);
            panel.BalloonRect.sizeDelta = new Vector2(230f, 343f);
            Canvas balloonCanvas = balloon.AddComponent<Canvas>();
            balloonCanvas.overrideSorting = true;
            // One above the view's canvas, so a balloon draws over every panel, neighbours
            // included.
            balloonCanvas.sortingOrder = SortingOrder + 1;
            panel.BalloonShape = JujutsuHudAnchor.Fill(panel.BalloonRect, "Shape", Color.white, 0f);
            panel.BalloonShape.preserveAspect = false;
            panel.BalloonShape.enabled = false;
            panel.Text = JujutsuHudAnchor.Text(panel.BalloonRect, "Text", 30f, BalloonInk);
            panel.TextRect = panel.Text.rectTransform;
            panel.TextRect.anchorMin = new Vector2(0.5f, 0.5f);
            panel.TextRect.anchorMax = new Vector2(0.5f, 0.5f);
            panel.TextRect.pivot = new Vector2(0.5f, 0.5f);
            panel.TextRect.anchoredPosition = Vector2.zero;
            panel.Text.fontStyle = FontStyles.Bold;
            panel.Text.alignment = TextAlignmentOptions.Center;
            panel.Text.enableWordWrapping = false;
            // Auto-sizes between 14 and the cap LayBalloon sets per layout.
            panel.Text.enableAutoSizing = true;
            panel.Text.fontSizeMin = 14f;
            panel.Text.fontSizeMax = 26f;
            panel.Text.lineSpacing = -12f;
            panel.Text.characterSpacing = -1f;
            panel.Text.color = BalloonInk;
            panel.Text.raycastTarget = false;
            panel.Text.enabled = false;

            // Every new panel starts unbound and hidden.
            HidePanel(panel);
            return panel;
        }

        private static DomainPanelQuad Quad(RectTransform parent, string name, Color colour)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            DomainPanelQuad quad = obj.AddComponent<DomainPanelQuad>();
            quad.color = colour;
            quad.raycastTarget = false;
            return quad;
        }

        // Everything new is assigned to the holder's layer so a culling mask cannot hide
        // it; re-applied after every layout, cheap while it holds.
        private void ApplyLayer()
        {
            // Includes inactive children.
            Transform[] all = holder.GetComponentsInChildren<Transform>(true);
            for (int idx = 0; idx < all.Length; idx++)
            {
                if (all[idx].gameObject.layer != uiLayer)
                {
                    all[idx].gameObject.layer = uiLayer;
                }
            }
        }

        private void LateUpdate()
        {
            if (broken)
            {
                return; // panels off this client
            }
            CharacterBody viewer = null;
            try
            {
                // Sweep runs first, before any of this frame's lookups.
                DomainCutIn.Sweep();
                viewer = hud && hud.localUserViewer != null
                    ? hud.localUserViewer.cachedBody
                    : null;
                CameraRigController rig = hud ? hud.cameraRigController : null;
                DrawPage(viewer, rig);
                // Leavers animate after DrawPage, so a panel that started leaving this frame draws
                // its first eased frame now.
                DrawLeaving(Time.time);
                // Visible stays true through a leave, so the holder stays up until the last leaver
                // is hidden.
                SetAlpha(AnyVisible() ? 1f : 0f);
            }
            catch (Exception ex)
            {
                // Once set, this view draws nothing for the rest of its life, and AnyViewFor stops
                // counting it.
                broken = true;
                if (group)
                {
                    group.alpha = 0f;
                }
                // Fading is restored on failure too, so the rig is not left with fading off.
                RestorePageFading("failed");
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    Plugin.Log.LogWarning($"domain panel: failed viewer={DomainCutIn.Name(viewer)} panels=off ex={ex}");
                }
            }
        }

        // One frame of page state:
        //   viewer alive, pageable cast -> own page anchored on that cast
        //   viewer alive, no cast       -> bystander page
        //   viewer dead                 -> the spectated body's cast, once watched past its settle
        //   page seal landed            -> hold, then down once
        private void DrawPage(CharacterBody viewer, CameraRigController rig)
        {
            bool viewerAlive = viewer &&
                viewer.healthComponent && viewer.healthComponent.alive;
            Role desired = Role.None;
            DomainCast anchor = null;
            bool viewerHasNone = false;
            if (viewerAlive)
            {
                watchedBody = null;
                // While the viewer is alive the watched body is cleared, so a later death restarts
                // the spectator settle.
                anchor = DomainCutIn.Find(viewer);
                if (anchor != null && anchor.Pageable)
                {
                    desired = Role.Caster;
                }
                else
                {
                    // A record that exists but is not pageable gives no page at all. Only a viewer
                    // with no record routes to the bystander page.
                    viewerHasNone = anchor == null;
                    anchor = null;
                }
            }
            else
            {
                CharacterBody target = rig ? rig.targetBody : null;
                // Switching the spectated body restarts the 0.5 s settle.
                if (target != watchedBody)
                {
                    watchedBody = target;
                    watchedSince = Time.time;
                }
                DomainCast anyTarget = target ? DomainCutIn.Find(target) : null;
                if (anyTarget != null && anyTarget.Pageable &&
                    Time.time - watchedSince >= SpectatorSettle)
                {
                    desired = Role.Spectator;
                    anchor = anyTarget;
                }
            }
            if (viewerHasNone)
            {
                DrawBystander(viewer, rig);
                return;
            }
            if (anchor == null)
            {
                Metrics(false, false, viewer);
                EndPage(EndedReason(), viewer);
                return;
            }
            // A forced-down record stays off this view while it is the anchor. forcedSerial
            // survives ResetPage, and only a different serial clears the block.
            if (forcedSerial == anchor.Serial)
            {
                // Not rebound once forced down.
                return;
            }
            if (shownSince >= 0f)
            {
                // EndPage resets the page, so the code below opens the new role or caster as a
                // fresh page in the same frame.
                if (shownRole != desired ||
                    (lastAnchor != null && !ReferenceEquals(lastAnchor, anchor)))
                {
                    // Role ended (caster died mid-page, or the viewed body changed) or
                    // the page was handed from one caster straight to another: end the
                    // page, the same ease-out as any other page end.
                    EndPage(shownRole == Role.Spectator ? "spectateEnded" :
                        shownRole == Role.Bystander ? "bystanderEnded" : "ownEnded", viewer);
                }
            }
            bool sealing = anchor.Sealed;
            // A page first seen already sealed is never opened.
            if (sealing && shownSince < 0f)
            {
                Metrics(false, false, viewer);
                EndPage(desired == Role.Spectator ? "spectateEnded" : "ownSealed", viewer);
                return;
            }
            // The strips are recounted every frame until the page seals; a sealed page
            // keeps the set it had.
            if (!sealing || !strips.Contains(anchor))
            {
                qualified = DomainCutIn.Strips(anchor, strips);
            }
            if (desired == Role.Spectator && strips.Count < 2)
            {
                // Alone-in-page never shows on spectate.
                Metrics(false, false, viewer);
                EndPage("count<2", viewer);
                return;
            }
            // Fading is saved only when the page opens; later frames reuse that save.
            if (shownSince < 0f)
            {
                shownSince = Time.time;
                shownRole = desired;
                SavePageFading(rig, desired);
            }
            lastAnchor = anchor;
            // Watchdog: a lingering record may not hold the page open. Forced down once,
            // never re-bound.
            if (Time.time - shownSince > anchor.SealAt + WatchdogPastSeal)
            {
                ForceDown(anchor, viewer);
                return;
            }
            Vector2 size = holder.rect.size;
            // Below 64 px either way, nothing is laid out, drawn or sampled this frame, but the
            // page stays open.
            if (size.x < 64f || size.y < 64f)
            {
                return; // canvas not laid out yet
            }
            string reason = null;
            // The key is ignored while sealing, so the seal plays on the last layout even if the
            // box resizes or the set changes.
            if (!laid || (!sealing && KeyChanged(desired, size)))
            {
                // LayoutReason compares against the old key, so it must run before Lay overwrites
                // it.
                reason = LayoutReason(desired);
                Lay(desired, size);
            }
            // Alternates two sprite variants at 12 Hz: 0 for 1/12 s, then 1.
            int variant = (int)(Time.time * 12f) % 2;
            if (sealing)
            {
                DrawPageSeal(anchor, anchor.SealedAt, variant);
            }
            else
            {
                DrawPanels(anchor, rig, variant);
            }
            if (reason != null)
            {
                LogLayout(viewer, desired, reason);
            }
            Metrics(true, sealing, viewer);
            ReportFirstFrame();
        }

        // Why this page is not on screen, named after the role that ended.
        private string EndedReason()
        {
            switch (shownRole)
            {
                case Role.Spectator:
                    return "spectateEnded";
                case Role.Bystander:
                    return "bystanderEnded";
                default:
                    return lastAnchor != null && lastAnchor.Sealed ? "ownSealed" : "ownEnded";
            }
        }

        // No cast of its own: the viewer sees this client's pageable casts as a bystander
        // page. It opens with at least two strips, none on the viewer's own body; the set
        // follows its records until all of them freeze, then seals once on the last freeze.
        private void DrawBystander(CharacterBody viewer, CameraRigController rig)
        {
            // A page of another role ends first; the bystander page may then open in the same
            // frame.
            if (shownSince >= 0f && shownRole != Role.Bystander)
            {
                EndPage(EndedReason(), viewer);
            }
            int candidates = DomainCutIn.PageStrips(pageScratch);
            DropInterrupted(pageScratch);
            // A strip on the viewer's own body keeps the bystander page shut.
            bool viewerInSet = HoldsBody(pageScratch, viewer);
            DropUnseen(pageScratch);
            float now = Time.time;
            if (shownSince < 0f)
            {
                // Opens only with two or more strips, none on the viewer, none forced
                // down, and not all of them frozen already.
                if (pageScratch.Count < 2 || viewerInSet ||
                    HoldsSerial(pageScratch, forcedSerial) || AllFrozen(pageScratch))
                {
                    Metrics(false, false, viewer);
                    EndPage(EndedReason(), viewer);
                    return;
                }
                strips.Clear();
                for (int idx = 0; idx < pageScratch.Count; idx++)
                {
                    strips.Add(pageScratch[idx]);
                }
                // qualified is the candidate count before filtering, reported as "shown of
                // qualified" in the layout line.
                qualified = candidates;
                bystanderSealAt = -1f;
                shownSince = now;
                shownRole = Role.Bystander;
                SavePageFading(rig, Role.Bystander);
            }
            else if (bystanderSealAt < 0f)
            {
                // Until the seal, the set follows the current records while they still
                // share a serial with it; otherwise interrupted strips drop out.
                if (!viewerInSet && SharesSerial(pageScratch, strips))
                {
                    strips.Clear();
                    for (int idx = 0; idx < pageScratch.Count; idx++)
                    {
                        strips.Add(pageScratch[idx]);
                    }
                    qualified = candidates;
                }
                else
                {
                    DropInterrupted(strips);
                }
                if (strips.Count == 0)
                {
                    Metrics(false, false, viewer);
                    EndPage("bystanderEnded", viewer);
                    return;
                }
                if (AllFrozen(strips))
                {
                    // The seal is the last freeze, accepted only while it is fresh: a set
                    // found frozen later ends without a seal.
                    DomainCast last = LastFrozen(strips);
                    // The freshness window is 50 ms, or two frames when frames run long. At 60 fps
                    // two frames are 33 ms, so the 50 ms floor holds; at 20 fps it widens to 100
                    // ms.
                    if (now - last.FrozenAt > Mathf.Max(0.05f, 2f * Time.deltaTime))
                    {
                        Metrics(false, false, viewer);
                        EndPage("bystanderEnded", viewer);
                        return;
                    }
                    bystanderSealAt = last.FrozenAt;
                }
            }
            // Down once the seal's impact and give-way have run.
            bool settling = bystanderSealAt >= 0f;
            // The page goes down 0.09 + 0.14 = 0.23 s after the last freeze, once the give-way has
            // finished.
            if (settling && now >= bystanderSealAt + ImpactInkUntil + GiveWaySeconds)
            {
                Metrics(false, false, viewer);
                EndPage("bystanderEnded", viewer);
                return;
            }
            // Watchdog: no set stays past its latest due seal plus WatchdogPastSeal.
            if (now > LatestDueSeal(strips) + WatchdogPastSeal)
            {
                ForceDown(strips[0], viewer);
                return;
            }
            Vector2 size = holder.rect.size;
            if (size.x < 64f || size.y < 64f)
            {
                return;
            }
            string reason = null;
            // Settling freezes the layout the same way sealing does.
            if (!laid || (!settling && KeyChanged(Role.Bystander, size)))
            {
                reason = LayoutReason(Role.Bystander);
                Lay(Role.Bystander, size);
            }
            int variant = (int)(now * 12f) % 2;
            if (settling)
            {
                DrawPageSeal(LastFrozen(strips), bystanderSealAt, variant);
            }
            else
            {
                DrawPanels(null, rig, variant);
            }
            if (reason != null)
            {
                LogLayout(viewer, Role.Bystander, reason);
            }
            Metrics(true, settling, viewer);
            ReportFirstFrame();
        }

        private static void DropInterrupted(List<DomainCast> list)
        {
            for (int idx = list.Count - 1; idx >= 0; idx--)
            {
                if (list[idx] == null || list[idx].Outcome == DomainCastOutcome.Interrupted)
                {
                    list.RemoveAt(idx);
                }
            }
        }

        // A frozen record not on the page yet and never rendered is not brought up.
        private void DropUnseen(List<DomainCast> list)
        {
            for (int idx = list.Count - 1; idx >= 0; idx--)
            {
                DomainCast cast = list[idx];
                // A frozen record already on the page stays. One not on the page and not yet
                // rendered by the lens pool is left out.
                if (cast.Frozen && !HoldsSerial(strips, cast.Serial) && !DomainLensPool.HasRendered(cast))
                {
                    list.RemoveAt(idx);
                }
            }
        }

        private static bool HoldsBody(List<DomainCast> list, CharacterBody body)
        {
            if (!body)
            {
                return false;
            }
            for (int idx = 0; idx < list.Count; idx++)
            {
                if (list[idx].Body == body)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HoldsSerial(List<DomainCast> list, int serial)
        {
            // A negative serial matches nothing, so a forcedSerial of -1 never blocks a page.
            if (serial < 0)
            {
                return false;
            }
            for (int idx = 0; idx < list.Count; idx++)
            {
                if (list[idx].Serial == serial)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool SharesSerial(List<DomainCast> a, List<DomainCast> b)
        {
            for (int idx = 0; idx < a.Count; idx++)
            {
                if (HoldsSerial(b, a[idx].Serial))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool AllFrozen(List<DomainCast> list)
        {
            for (int idx = 0; idx < list.Count; idx++)
            {
                if (!list[idx].Frozen)
                {
                    return false;
                }
            }
            return true;
        }

        private static DomainCast LastFrozen(List<DomainCast> list)
        {
            DomainCast last = list[0];
            for (int idx = 1; idx < list.Count; idx++)
            {
                // >= lets a later entry win a tie. The list must hold at least one entry.
                if (list[idx].FrozenAt >= last.FrozenAt)
                {
                    last = list[idx];
                }
            }
            return last;
        }

        private static float LatestDueSeal(List<DomainCast> list)
        {
            // An empty list yields negative infinity.
            float latest = float.NegativeInfinity;
            for (int idx = 0; idx < list.Count; idx++)
            {
                latest = Mathf.Max(latest, list[idx].StartedAt + list[idx].SealAt);
            }
            return latest;
        }

        private bool KeyChanged(Role role, Vector2 size)
        {
            if (role != keyRole || size != keySize || strips.Count != keyCount)
            {
                return true;
            }
            for (int idx = 0; idx < strips.Count; idx++)
            {
                if (strips[idx].Serial != keySerials[idx])
                {
                    return true;
                }
            }
            return false;
        }

        // Why this layout pass happened, for the one layout line.
        private string LayoutReason(Role role)
        {
            string start;
            switch (role)
            {
                case Role.Bystander:
                    start = "bystander";
                    break;
                case Role.Spectator:
                    start = "spectate";
                    break;
                default:
                    start = "own";
                    break;
            }
            if (!laid)
            {
                return start;
            }
            for (int idx = 0; idx < strips.Count; idx++)
            {
                if (!KeyHad(strips[idx].Serial))
                {
                    return "arrive";
                }
            }
            return strips.Count >= keyCount ? start : "leave";
        }

        private bool KeyHad(int serial)
        {
            for (int idx = 0; idx < keyCount; idx++)
            {
                if (keySerials[idx] == serial)
                {
                    return true;
                }
            }
            return false;
        }

        // Lays the page out from the box. A panel still showing a strip's serial keeps
        // it; unmatched panels leave; each remaining strip binds a free panel. Leavers
        // sit behind the page.
        private void Lay(Role role, Vector2 size)
        {
            float now = Time.time;
            int n = strips.Count;
            // Dimensions from the box only, never from mutable panel state.
            layW = size.x;
            layH = size.y;
            // Example: a 1080 box gives 1080 - 72 = 1008 of panel height.
            layPH = layH - 2f * MarginY;
            // Panel width is the smaller of 28% of the box and an equal share of 72% of it; Max(1,
            // n) keeps an empty set from dividing by zero. At 1920 wide, n=1 gives min(537.6,
            // 1382.4) = 537.6 and n=4 gives min(537.6, 345.6) = 345.6, so four panels fill 72% of
            // the width.
            layPanelW = Mathf.Min(PanelOfWidth * layW, PanelOfSlot * layW / Mathf.Max(1, n));
            // The lean scales with panel height: 0.035 x 1008 = 35.28 px at a 1080 box.
            laySlant = SlantOfHeight * layPH;

            // Touched marks a panel claimed this pass, so a panel backs only one slot and
            // a second strip with the same serial takes a different panel.
            for (int idx = 0; idx < panels.Length; idx++)
            {
                panels[idx].Touched = false;
            }
            // Pass one: each slot keeps the panel already showing its serial. Lay expects at most
            // four strips, the size of slotPanel and keySerials.
            for (int slot = 0; slot < slotPanel.Length; slot++)
            {
                slotPanel[slot] = null;
                if (slot >= n)
                {
                    continue;
                }
                int serial = strips[slot].Serial;
                for (int idx = 0; idx < panels.Length; idx++)
                {
                    Panel panel = panels[idx];
                    if (panel.Cast != null && panel.Serial == serial && !panel.Touched)
                    {
                        panel.Touched = true;
                        slotPanel[slot] = panel;
                        break;
                    }
                }
            }
            // Pass two: bound panels that no slot claimed start leaving.
            for (int idx = 0; idx < panels.Length; idx++)
            {
                Panel panel = panels[idx];
                if (panel.Cast != null && !panel.Touched)
                {
                    StartLeave(panel, now);
                }
            }
            // Pass three: unclaimed slots bind a free panel. With at most four strips, at most
            // three panels are claimed when one is needed, so TakeFree always finds one of the
            // five.
            for (int slot = 0; slot < n; slot++)
            {
                if (slotPanel[slot] != null)
                {
                    continue;
                }
                Panel panel = TakeFree();
                Bind(panel, strips[slot], now);
                panel.Touched = true;
                slotPanel[slot] = panel;
            }
            // Leavers go to the back first, then bound panels are raised in slot order, so a
            // higher slot draws over a lower one.
            for (int idx = 0; idx < panels.Length; idx++)
            {
                if (panels[idx].LeaveFrom >= 0f)
                {
                    panels[idx].Root.SetAsFirstSibling(); // leavers sit behind the page
                }
            }
            for (int slot = 0; slot < n; slot++)
            {
                Place(slotPanel[slot], slot, n, strips[slot]);
                slotPanel[slot].Root.SetAsLastSibling();
            }

            laid = true;
            keyRole = role;
            keySize = size;
            keyCount = n;
            for (int idx = 0; idx < keySerials.Length; idx++)
            {
                // Unused key slots hold -1, which no bound serial equals.
                keySerials[idx] = idx < n ? strips[idx].Serial : -1;
            }
            ApplyLayer();
        }

        // A panel with no record: a never-used one first, else the longest-gone leaver.
        private Panel TakeFree()
        {
            Panel oldestLeaver = null;
            for (int idx = 0; idx < panels.Length; idx++)
            {
                Panel panel = panels[idx];
                if (panel.Cast != null || panel.Touched)
                {
                    continue;
                }
                // No cast and no leave time means hidden and idle.
                if (panel.LeaveFrom < 0f)
                {
                    return panel;
                }
                if (oldestLeaver == null || panel.LeaveFrom < oldestLeaver.LeaveFrom)
                {
                    oldestLeaver = panel;
                }
            }
            if (oldestLeaver != null)
            {
                // The leaver is cut off mid-ease and fully reset before it is rebound.
                HidePanel(oldestLeaver);
            }
            return oldestLeaver;
        }

        private void Bind(Panel panel, DomainCast cast, float now)
        {
            panel.Cast = cast;
            panel.Serial = cast.Serial;
            panel.ShownAt = now;
            panel.LeaveFrom = -1f;
            // The source starts as portrait when the lens pool has refused; DrawPanel re-derives
            // it every frame.
            panel.Source = DomainLensPool.Refused ? "portrait" : "lens";
            panel.Backdrop = false;
            panel.Visible = true;
            Show(panel.InkEdge, true);
            Show(panel.PaperEdge, true);
            Show(panel.Window, true);
            Show(panel.Backing, true);
            Show(panel.Face, false);        // the lens arrives on a later frame
            Show(panel.Vignette, false);
            Show(panel.StripPaper, false);
            Show(panel.StripInk, false);
            Show(panel.Speed, false);
            panel.BalloonUsed = false;
            Show(panel.BalloonShape, false);
            Show(panel.Text, false);
            SetGroupAlpha(panel.Group, 1f); // a recycled leaver is back to opaque
        }

        // Centered row at the box's height less the margins; neighbouring panels lean
        // alternately.
        private void Place(Panel panel, int slot, int n, DomainCast cast)
        {
            float width = layPanelW;
            float ph = layPH;
            float slant = laySlant;
            // The row is centred. The leftover width is split on both sides, and each slot sits at
            // its own half-width. At 1920 wide with four 345.6 panels, the row starts at 268.8,
            // slot 0 centres at 441.6 and slot 3 at 1478.4.
            float centerX = 0.5f * (layW - n * width) + (slot + 0.5f) * width;
            // The row sits between the two 36 px margins: a 1008 panel centres 540 below the top.
            float centerY = MarginY + 0.5f * ph;
            bool wideTop = WideTop(slot, n);

            panel.BoxWidth = width;
            panel.BoxHeight = ph;
            // The root is widened by the slant on both sides so the leaning corners stay inside
            // it.
            Vector2 box = new Vector2(width + 2f * slant, ph);
            if (panel.Root.sizeDelta != box)
            {
                panel.Root.sizeDelta = box;
            }
            // The root is anchored at the holder's top-left, so y is a negative offset downward.
            Vector2 pos = new Vector2(centerX, -centerY);
            if (panel.Root.anchoredPosition != pos)
            {
                panel.Root.anchoredPosition = pos;
            }
            // Ink border band first, then the thin paper keyline inside it: two nested
            // parallelograms sharing the same lean; the paper window inside both.
            Shape(panel.InkEdge, 0f, slant, ph, wideTop);
            Shape(panel.PaperEdge, InkBorder, slant, ph, wideTop);
            Vector2 window = Shape(panel.Window, InkBorder + PaperKeyline, slant, ph, wideTop);
            // Max(1, ...) keeps a degenerate window from yielding a zero or negative aspect for
            // the uv maths.
            panel.WindowAspect = Mathf.Max(1f, window.x) / Mathf.Max(1f, window.y);
            // The balloon is re-laid with the panel, so its size follows the new box.
            LayBalloon(panel, slot, n, cast);
        }

        // Alternating lean, counted from the row's middle slot.
        private static bool WideTop(int slot, int n)
        {
            // Offsets from the middle slot use integer division, and even and odd offsets
            // alternate, so neighbours always lean apart. A negative odd offset gives -1 in C#,
            // which is still non-zero. n=4: the middle is 1, so slots 0..3 give false, true,
            // false, true.
            return (slot - (n - 1) / 2) % 2 == 0;
        }

        // Edge geometry: the band inset along the lean, with the horizontal extent
        // stretched so the band keeps its width across the slant.
        // Returns the window's own size.
        private static Vector2 Shape(DomainPanelQuad quad, float band, float slant, float ph,
            bool wideTop)
        {
            // slope is the horizontal shift per unit of height across the full two-slant lean;
            // Max(1, ph) keeps a zero height from dividing by zero. At ph 1008 and slant 35.28,
            // slope = 0.07.
            float slope = 2f * slant / Mathf.Max(1f, ph);
            // At slope 0.07 the 14 px ink border insets about 15.0 px horizontally. Band 0 insets
            // nothing, so the outer ink quad fills the root.
            float padX = band * (Mathf.Sqrt(1f + slope * slope) + slope);
            // The corner shift spans only the band's inner height. Band 0 gives 0.07 x 1008 =
            // 70.56 px, exactly the two slants the root was widened by. Band 17 gives 0.07 x 974 =
            // 68.18 px.
            float padY = slope * (ph - 2f * band);
            RectTransform rt = quad.rectTransform;
            Vector2 min = new Vector2(padX, band);
            Vector2 max = new Vector2(-padX, -band);
            if (rt.offsetMin != min)
            {
                rt.offsetMin = min;
            }
            if (rt.offsetMax != max)
            {
                rt.offsetMax = max;
            }
            Vector2 topEnd = new Vector2(padY, 0f);
            Vector2 bottomEnd = new Vector2(-padY, 0f);
            // Which corners move sets the lean direction. The same wideTop for all three quads
            // keeps ink, paper and window parallel.
            if (wideTop)
            {
                quad.SetCorners(topEnd, Vector2.zero, Vector2.zero, bottomEnd);
            }
            else
            {
                quad.SetCorners(Vector2.zero, topEnd, bottomEnd, Vector2.zero);
            }
            // This reads the root's size, so Place must set the root's sizeDelta before shaping.
            // Otherwise the window size, and the aspect derived from it, come from the previous
            // box.
            Vector2 box = ((RectTransform)rt.parent).sizeDelta;
            return new Vector2(box.x - 2f * padX, box.y - 2f * band);
        }

        // Seal balloon: BalloonOfPanel of the panel width, clamped, its top BalloonTop of
        // the height below the panel top, overhanging the panel's right edge by a quarter
        // of its own width.
        private void LayBalloon(Panel panel, int slot, int n, DomainCast cast)
        {
            string punctuation = cast.Row != null ? cast.Row.Punctuation : ".";
            // Example: a 345.6 px panel gives 0.4 x 345.6 = 138.2, clamped up to 170; a 700 px
            // panel clamps down to 260.
            float width = Mathf.Clamp(BalloonOfPanel * panel.BoxWidth,
                BalloonMinWidth, BalloonMaxWidth);
            // Height follows the 2.1 shape but is capped at 34% of the panel. Width 170 at panel
            // height 1008 gives min(357, 343) = 343, so the cap wins and the sprite is squashed
            // slightly, since preserveAspect is off on the shape.
            float height = Mathf.Min(Mathf.Round(BalloonTallness * width),
                Mathf.Round(BalloonMaxOfHeight * panel.BoxHeight));
            float centerX = 0.5f * panel.BoxWidth + 0.25f * width;
            // The top edge is 2% of the height below the panel top: 504 - 20.16 = 483.84 at panel
            // height 1008.
            float top = 0.5f * panel.BoxHeight - BalloonTop * panel.BoxHeight;
            // The position is the balloon's centre (pivot 0.5) measured from the panel's centre.
            // It therefore spans from 0.75 of its width left of the panel's right edge to 0.25
            // right of it. With panel 345.6 and balloon 170x343, pos = (130.3, 312.34).
            Vector2 pos = new Vector2(centerX - 0.5f * width, top - 0.5f * height);
            if (panel.BalloonRect.anchoredPosition != pos)
            {
                panel.BalloonRect.anchoredPosition = pos;
            }
            Vector2 size = new Vector2(width, height);
            if (panel.BalloonRect.sizeDelta != size)
            {
                panel.BalloonRect.sizeDelta = size;
            }
            // A lone panel's balloon takes SoloTilt; otherwise tilts cycle by slot.
            float rotation = n <= 1 ? SoloTilt : BalloonTilt[slot % BalloonTilt.Length];
            panel.BalloonRect.localRotation = Quaternion.Euler(0f, 0f, rotation);
            Sprite bubble = DomainPanelArt.Balloon(punctuation);
            if (panel.BalloonShape.sprite != bubble)
            {
                panel.BalloonShape.sprite = bubble;
            }
            Vector2 textBox = DomainPanelArt.TextBox(punctuation);
            panel.TextRect.sizeDelta = new Vector2(width * textBox.x, height * textBox.y);
            string shout = DomainPanelArt.ShoutText(punctuation);
            bool glyphsOk;
            TMP_FontAsset face = DomainPanelArt.Lettering(shout, out glyphsOk);
            if (face && panel.Text.font != face)
            {
                panel.Text.font = face;
            }
            if (panel.Text.text != shout)
            {
                panel.Text.text = shout;
            }
            // The auto-size cap follows the balloon height: round(0.075 x 343) = 26.
            panel.Text.fontSizeMax = Mathf.Round(BalloonFontOfHeight * height);
            // DrawBalloon shows nothing until this is set. Bind and HidePanel clear it.
            panel.BalloonUsed = true;
        }

        // Per-frame draws for every panel still bound to its strip.
        private void DrawPanels(DomainCast anchor, CameraRigController rig, int variant)
        {
            float now = Time.time;
            for (int slot = 0; slot < strips.Count && slot < slotPanel.Length; slot++)
            {
                Panel panel = slotPanel[slot];
                DomainCast cast = strips[slot];
                // A slot is drawn only when its panel is bound to this very record object, not
                // just the same serial.
                if (panel != null && ReferenceEquals(panel.Cast, cast))
                {
                    DrawPanel(panel, cast, anchor, rig, variant, now);
                }
            }
        }

        private void DrawPanel(Panel panel, DomainCast cast, DomainCast anchor,
            CameraRigController rig, int variant, float now)
        {
            // Asked for every frame for each bound strip. A null lens sends the face down the
            // portrait path.
            Texture lens = DomainLensPool.Want(cast, rig);
            panel.Source = lens == null ? "portrait" : "lens";
            float age = now - panel.ShownAt;
            bool inStrike = age < StrikeSeconds;

            SetGroupAlpha(panel.Group, 1f);
            if (inStrike)
            {
                TintQuad(panel.InkEdge, Paper, 1f);
                Show(panel.Face, false);
                Show(panel.Vignette, false);
                JujutsuHudAnchor.Tint(panel.StripPaper, Paper, 1f);
                Show(panel.StripPaper, true);
                Show(panel.StripInk, false);
                Show(panel.Speed, false);
                // During the first 50 ms the panel narrows from 1.3x to its width, 1.15x at 25 ms.
                // The face stays hidden and the strip is paper, and the return skips every layer
                // below.
                SetWidth(panel, Mathf.Lerp(StrikeWidth, 1f, Mathf.Clamp01(age / StrikeSeconds)));
                DrawBalloon(panel, cast);
                return;
            }
            RealLayers(panel, cast);
            SetWidth(panel, 1f);
            float faceAge = age - StrikeSeconds;
            Vector3 pop;
            // A lens texture that has not rendered yet is not shown; the ink backing fills the
            // window until it has.
            if (lens != null && DomainLensPool.HasRendered(cast))
            {
                if (panel.Face.texture != lens)
                {
                    panel.Face.texture = lens;
                }
                SetUv(panel.Face, LensUv(panel.WindowAspect));
                // Measured scene exposure.
                SetExposure(panel.Face, DomainLensPool.Exposure(cast));
                Show(panel.Face, true);
                panel.Source = "lens";
            }
            else if (lens == null)
            {
                Texture portrait = cast.Body ? cast.Body.portraitIcon : null;
                if (portrait)
                {
                    if (panel.Face.texture != portrait)
                    {
                        panel.Face.texture = portrait;
                    }
                    SetUv(panel.Face, PortraitUv(panel.WindowAspect));
                    SetExposure(panel.Face, 1f);
                    Show(panel.Face, true);
                }
                else
                {
                    Show(panel.Face, false);
                }
                panel.Source = "portrait";
            }
            else
            {
                Show(panel.Face, false); // renderer warming; nothing to show yet
                panel.Source = "lens";
            }
            // faceAge counts from the end of the strike, so the 1.06 overshoot settles over the
            // next 140 ms, 1.03 at 70 ms.
            float pop01 = Mathf.Lerp(FacePop, 1f, Mathf.Clamp01(faceAge / FacePopSeconds));
            pop = new Vector3(pop01, pop01, 1f);
            if (panel.Face.rectTransform.localScale != pop)
            {
                panel.Face.rectTransform.localScale = pop;
            }

            // Only strips other than the anchor run the freeze stages. The anchor keeps its
            // streaks until the page itself seals.
            if (!ReferenceEquals(cast, anchor) && cast.Frozen)
            {
                float frozenAge = now - cast.FrozenAt;
                // The vignette stays off while the lens pool draws it into a captured backdrop.
                Show(panel.Vignette, !panel.Backdrop);
                // The second test keeps the paper strike for at least the frame the freeze lands
                // in, even when one frame is longer than 50 ms.
                if (frozenAge < StrikeSeconds || cast.FrozenAt > now - Time.deltaTime)
                {
                    JujutsuHudAnchor.Tint(panel.StripPaper, Paper, 1f);
                    Show(panel.StripPaper, true);
                    Show(panel.StripInk, false);
                    Show(panel.Speed, false);
                }
                else if (frozenAge < ImpactInkUntil)
                {
                    JujutsuHudAnchor.Tint(panel.StripInk, Ink, 1f);
                    Show(panel.StripPaper, false);
                    Show(panel.StripInk, true);
                    SetSpeedSprite(panel, variant);
                    JujutsuHudAnchor.Tint(panel.Speed, Paper, 1f);
                    Show(panel.Speed, true);
                }
                else
                {
                    JujutsuHudAnchor.Tint(panel.StripInk, Ink, FrozenInk);
                    Show(panel.StripPaper, false);
                    Show(panel.StripInk, true);
                    Show(panel.Speed, false);
                }
            }
            else
            {
                Show(panel.StripPaper, false);
                Show(panel.StripInk, false);
                DrawStreaks(panel, cast, variant);
            }
            DrawBalloon(panel, cast);
        }

        // Restores the ink edge after the strike's paper tint.
        private static void RealLayers(Panel panel, DomainCast cast)
        {
            // Runs on every non-strike frame and every seal frame.
            TintQuad(panel.InkEdge, Ink, 1f);
        }

        // The face's uv window, from the panel's own window aspect and the capture's
        // aspect (0.6). Narrower window: keep the full capture height and take a
        // horizontal slice; wider window: keep the full capture width and take a
        // vertical slice.
        private static Rect LensUv(float aspect)
        {
            // A zero or negative aspect falls back to the whole texture.
            if (aspect <= 0f)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }
            // Example: a 0.3 window gives u = 0.5, the middle half of the capture's width (0.25 to
            // 0.75). A 1.2 window gives v = 0.5, the middle half of its height.
            if (aspect < 0.6f)
            {
                float u = aspect / 0.6f;
                return new Rect((1f - u) * 0.5f, 0f, u, 1f);
            }
            float v = 0.6f / aspect;
            return new Rect(0f, (1f - v) * 0.5f, 1f, v);
        }

        // The fallback portrait icon's uv window: preserved, never stretched; a
        // horizontal slice when the window is narrower than square, a vertical one
        // otherwise.
        private static Rect PortraitUv(float aspect)
        {
            if (aspect <= 0f)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }
            // Example: a 0.5 window takes the middle half of the icon's width; a 2.0 window takes
            // the middle half of its height.
            if (aspect < 1f)
            {
                return new Rect((1f - aspect) * 0.5f, 0f, aspect, 1f);
            }
            float v = 1f / aspect;
            return new Rect(0f, (1f - v) * 0.5f, 1f, v);
        }

        // Speed streaks at 35 percent over the face, hotter (55 percent) during the push,
        // then easing back. When the lens pool draws them as a captured backdrop, the
        // overlay streaks and vignette stand down.
        private static void DrawStreaks(Panel panel, DomainCast cast, int variant)
        {
            float pushStart, pushEnd;
            // A cast with no Row passes PushEnd 0.
            DomainFraming.PushWindow(cast.Row != null ? cast.Row.PushEnd : 0f, cast.SealAt,
                out pushStart, out pushEnd);
            float age = cast.Age;
            float targetAlpha;
            if (age < pushStart) // calm
            {
                targetAlpha = StreakAlpha;
            }
            else if (age <= pushEnd + SpeedHold) // hot, held past PushEnd
            {
                targetAlpha = SpeedAlpha;
            }
            else // ramp back to calm
            {
                // Example with PushEnd 1.0: hot until 1.10, the ramp is halfway at 1.225 (alpha
                // 0.45), and it is calm again at 1.35.
                targetAlpha = Mathf.Lerp(SpeedAlpha, StreakAlpha, Mathf.Clamp01((age - pushEnd - SpeedHold) / SpeedFade));
            }
            Sprite streak = DomainPanelArt.Streaks(variant);
            Color source = cast.Row != null ? cast.Row.Accent : Paper;
            // A captured backdrop is tried only while the face comes from the lens. The portrait
            // path always uses the overlay streaks and vignette.
            panel.Backdrop = panel.Source == "lens" &&
                DomainLensPool.Backdrop(cast, LensUv(panel.WindowAspect),
                    streak ? streak.texture : null,
                    new Color(source.r, source.g, source.b, targetAlpha),
                    DomainPanelArt.Vignette().texture, Ink);
            if (panel.Backdrop)
            {
                Show(panel.Speed, false);
                Show(panel.Vignette, false);
                return;
            }
            Show(panel.Vignette, true);
            if (panel.Speed.sprite != streak)
            {
                panel.Speed.sprite = streak;
            }
            JujutsuHudAnchor.Tint(panel.Speed, source, targetAlpha);
            Show(panel.Speed, true);
        }

        private static void SetSpeedSprite(Panel panel, int variant)
        {
            Sprite lines = DomainPanelArt.SpeedLines(variant);
            if (panel.Speed.sprite != lines)
            {
                panel.Speed.sprite = lines;
            }
        }

        // Balloon pop: starts at 115% and settles to 100% over 160ms. It appears no
        // earlier than 0.30s after start and no later than 0.50s before the seal.
        private static void DrawBalloon(Panel panel, DomainCast cast)
        {
            if (!panel.BalloonUsed)
            {
                return;
            }
            float pushEnd = cast.Row != null ? cast.Row.PushEnd : 0f;
            // The balloon appears 0.15 s before PushEnd, but not before 0.30 s, and never later
            // than 0.50 s before the seal. The seal bound wins over the 0.30 floor, and Max(0)
            // keeps the result non-negative. Example: PushEnd 1.0 and SealAt 2.0 give 0.85; SealAt
            // 0.6 gives 0.10.
            float appearAt = Mathf.Max(0f, Mathf.Min(
                Mathf.Max(BalloonEarliest, pushEnd - BalloonBeforePush),
                cast.SealAt - BalloonBeforeSeal));
            float age = cast.Age;
            bool visible = age >= appearAt;
            Show(panel.BalloonShape, visible);
            Show(panel.Text, visible);
            if (!visible)
            {
                return;
            }
            float popAge = Mathf.Clamp01((age - appearAt) / BalloonPopSeconds);
            // Squared progress eases in. At 80 ms t = 0.5, so the scale is 1.15 - 0.15 x 0.25 =
            // 1.1125; it reaches 1.0 at 160 ms.
            float pop = Mathf.Lerp(BalloonPop, 1f, popAge * popAge);
            Vector3 scale = new Vector3(pop, pop, 1f);
            if (panel.BalloonRect.localScale != scale)
            {
                panel.BalloonRect.localScale = scale;
            }
        }

        // The page's seal hold, shared by every page flavour: a paper strike, then an
        // ink impact with speed lines, then frozen strips other than the held one in
        // faint ink while the whole page eases out over GiveWaySeconds.
        private void DrawPageSeal(DomainCast held, float sealedAt, int variant)
        {
            float now = Time.time;
            float seal = now - sealedAt;
            // The same one-frame rule as a strip freeze: a seal landing this frame always gets its
            // paper strike.
            bool strike = seal < StrikeSeconds ||
                sealedAt > now - Time.deltaTime;
            bool impact = !strike && seal < ImpactInkUntil;
            // There is no give-way during strike or impact. From 90 ms on, hide runs 0 to 1 over
            // 140 ms and drives both alpha (1 - hide) and width (1.0 down to 0.2).
            float hide = strike | impact ? 0f : JujutsuEase.OutCubic(
                Mathf.Clamp01((seal - ImpactInkUntil) / GiveWaySeconds));
            for (int slot = 0; slot < strips.Count && slot < slotPanel.Length; slot++)
            {
                Panel panel = slotPanel[slot];
                if (panel == null || !ReferenceEquals(panel.Cast, strips[slot]))
                {
                    continue;
                }
                DomainCast cast = strips[slot];
                RealLayers(panel, cast);
                // Resets the face pop, so a seal landing mid-overshoot holds the face at rest
                // size.
                if (panel.Face.rectTransform.localScale != Vector3.one)
                {
                    panel.Face.rectTransform.localScale = Vector3.one;
                }
                if (strike)
                {
                    JujutsuHudAnchor.Tint(panel.StripPaper, Paper, 1f);
                    Show(panel.StripPaper, true);
                    Show(panel.StripInk, false);
                    Show(panel.Speed, false);
                }
                else if (impact)
                {
                    JujutsuHudAnchor.Tint(panel.StripInk, Ink, 1f);
                    Show(panel.StripPaper, false);
                    Show(panel.StripInk, true);
                    SetSpeedSprite(panel, variant);
                    JujutsuHudAnchor.Tint(panel.Speed, Paper, 1f);
                    Show(panel.Speed, true);
                }
                else
                {
                    // After the impact, faint ink stays only on frozen strips other than the held
                    // one; the held strip's ink is hidden.
                    bool frozenOther = !ReferenceEquals(cast, held) && cast.Frozen;
                    JujutsuHudAnchor.Tint(panel.StripInk, Ink, FrozenInk);
                    Show(panel.StripPaper, false);
                    Show(panel.StripInk, frozenOther);
                    Show(panel.Speed, false);
                }
                SetGroupAlpha(panel.Group, 1f - hide);
                SetWidth(panel, Mathf.Lerp(1f, LeaveWidth, hide));
            }
        }

        // A panel gone from the set keeps only this: a 140ms ease out, then recycled.
        // Width family only, the same curve as the page.
        private void DrawLeaving(float now)
        {
            for (int idx = 0; idx < panels.Length; idx++)
            {
                Panel panel = panels[idx];
                if (panel.LeaveFrom < 0f)
                {
                    continue;
                }
                // After 140 ms the leaver is hidden and free for TakeFree.
                float t = Mathf.Clamp01((now - panel.LeaveFrom) / GiveWaySeconds);
                if (t >= 1f)
                {
                    HidePanel(panel);
                    continue;
                }
                float eased = JujutsuEase.OutCubic(t);
                SetGroupAlpha(panel.Group, 1f - eased);
                SetWidth(panel, Mathf.Lerp(1f, LeaveWidth, eased));
            }
        }

        // This panel has no cast from now on: it finishes its own 140ms ease out. A
        // panel that never drew has nothing to animate and is released at once.
        private static void StartLeave(Panel panel, float now)
        {
            panel.Cast = null;
            panel.Serial = -1;
            // A panel that never drew has no ease to run.
            if (!panel.Visible)
            {
                HidePanel(panel);
                return;
            }
            panel.LeaveFrom = now;
        }

        private static void HidePanel(Panel panel)
        {
            panel.Cast = null;
            panel.Serial = -1;
            panel.ShownAt = -1f;
            panel.LeaveFrom = -1f;
            panel.Visible = false;
            panel.BalloonUsed = false;
            panel.Backdrop = false;
            SetGroupAlpha(panel.Group, 0f);
            Show(panel.InkEdge, false);
            Show(panel.PaperEdge, false);
            Show(panel.Window, false);
            Show(panel.Backing, false);
            Show(panel.Face, false);
            Show(panel.Vignette, false);
            Show(panel.StripPaper, false);
            Show(panel.StripInk, false);
            Show(panel.Speed, false);
            Show(panel.BalloonShape, false);
            Show(panel.Text, false);
            SetWidth(panel, 1f);
        }

        private bool AnyVisible()
        {
            for (int idx = 0; idx < panels.Length; idx++)
            {
                if (panels[idx].Visible)
                {
                    return true;
                }
            }
            return false;
        }

        // The page leaves the screen, view-local. A sealed page hides at once; other
        // endings take the leave ease.
        private void EndPage(string reason, CharacterBody viewer)
        {
            if (shownSince >= 0f)
            {
                bool settled = shownRole == Role.Bystander
                    ? bystanderSealAt >= 0f
                    : lastAnchor != null && lastAnchor.Sealed;
                float now = Time.time;
                for (int idx = 0; idx < panels.Length; idx++)
                {
                    if (panels[idx].Cast != null)
                    {
                        // A settled page has already eased out through the seal's give-way.
                        if (settled)
                        {
                            HidePanel(panels[idx]); // the give-way was the hold
                        }
                        else
                        {
                            StartLeave(panels[idx], now);
                        }
                    }
                }
                RestorePageFading(reason);
                Plugin.Log.LogInfo($"domain panel: hidden viewer={DomainCutIn.Name(viewer)} role={RoleName(shownRole)} reason={reason} shown={DomainCutIn.F(Time.time - shownSince)}");
                if (pageOn)
                {
                    EndPageMetrics(viewer);
                }
            }
            else if (fadeSaved)
            {
                RestorePageFading(reason);
            }
            // ResetPage runs even when no page was up.
            ResetPage();
        }

        private void ForceDown(DomainCast anchor, CharacterBody viewer)
        {
            for (int idx = 0; idx < panels.Length; idx++)
            {
                if (panels[idx].Cast != null)
                {
                    HidePanel(panels[idx]);
                }
            }
            RestorePageFading("watchdog");
            Plugin.Log.LogWarning($"domain panel: overstay forced down viewer={DomainCutIn.Name(viewer)} shown={DomainCutIn.F(Time.time - shownSince)}s own={anchor.Serial} live={DomainCutIn.LiveList()}");
            // Only one serial is remembered; a later forced-down record replaces it.
            forcedSerial = anchor.Serial;
            if (pageOn)
            {
                EndPageMetrics(viewer);
            }
            ResetPage();
        }

        private void ResetPage()
        {
            shownSince = -1f;
            shownRole = Role.None;
            laid = false;
            keyCount = 0;
            lastAnchor = null;
            bystanderSealAt = -1f;
            strips.Clear();
            for (int slot = 0; slot < slotPanel.Length; slot++)
            {
                slotPanel[slot] = null;
            }
        }

        // Camera fading suppressed for the whole page so a fading body cannot cover the
        // panels, restored the moment the page leaves, under any path. A rig with an
        // override is never touched.
        private void SavePageFading(CameraRigController rig, Role role)
        {
            // Only the first rig of a page is saved, and a missing rig means there is nothing to
            // suppress.
            if (fadeSaved || !rig)
            {
                return;
            }
            if (rig.hasOverride)
            {
                Plugin.Log.LogInfo($"domain panel: page fading role={RoleName(role)} rig={rig.name} saved=False");
                return;
            }
            fadeWas = rig.enableFading;
            rig.enableFading = false;
            fadeRig = rig;
            fadeRole = role;
            fadeSaved = true;
            Plugin.Log.LogInfo($"domain panel: page fading role={RoleName(role)} rig={rig.name} saved=True");
        }

        private void RestorePageFading(string reason)
        {
            if (!fadeSaved)
            {
                return;
            }
            fadeSaved = false;
            // Unity's overloaded null check also treats a destroyed rig as gone, so its fading is
            // not written.
            bool rigAlive = fadeRig != null;
            if (rigAlive)
            {
                fadeRig.enableFading = fadeWas;
            }
            // The null-conditional tolerates the logger being absent.
            Plugin.Log?.LogInfo($"domain panel: page fading role={RoleName(fadeRole)} rig={(rigAlive ? fadeRig.name : "gone")} restored={rigAlive} reason={reason}");
            fadeRig = null;
        }

        // Layout change: one line, once.
        private void LogLayout(CharacterBody viewer, Role role, string reason)
        {
            System.Text.StringBuilder order = new System.Text.StringBuilder("[");
            for (int idx = 0; idx < strips.Count; idx++)
            {
                if (idx > 0)
                {
                    order.Append(", ");
                }
                Panel panel = idx < slotPanel.Length ? slotPanel[idx] : null;
                order.Append(DomainCutIn.Name(strips[idx].Body)).Append('#').Append(strips[idx].Serial)
                    .Append(':').Append(panel != null ? panel.Source : "none");
            }
            order.Append(']');
            Plugin.Log.LogInfo($"domain panel: layout viewer={DomainCutIn.Name(viewer)} role={RoleName(role)} mode=panel strips={strips.Count}" +
                $" shown={strips.Count} of {qualified} order={order} panelW={DomainCutIn.F(layPanelW)} slant={DomainCutIn.F(laySlant)} reason={reason}");
        }

        // One-time first-frame report per page size: is this prefab actually rendering?
        private void ReportFirstFrame()
        {
            // Clamped to 30 so 1 << size stays a positive int; counts above 30 share one bit. The
            // mask is static, so each size is reported once per process.
            int size = Mathf.Clamp(strips.Count, 0, 30);
            int bit = 1 << size;
            if ((reportedFirstFrames & bit) != 0)
            {
                return;
            }
            reportedFirstFrames |= bit;
            bool lens = false;
            for (int idx = 0; idx < strips.Count; idx++)
            {
                lens |= DomainLensPool.HasRendered(strips[idx]);
            }
            Canvas rootCanvas = canvas ? canvas.rootCanvas : null;
            Plugin.Log.LogInfo($"domain panel: first frame mode=panel strips={strips.Count} " +
                $"canvas={Mathf.RoundToInt(layW)}x{Mathf.RoundToInt(layH)} " +
                $"scaleFactor={DomainCutIn.F(rootCanvas ? rootCanvas.scaleFactor : 0f)} " +
                $"layer={base.gameObject.layer} lensRendered={lens}");
        }

        // Render cost: frame-time sampler over this view. With no page up, baselineMs
        // follows the client's frame time through a slow ease. A page's samples are
        // summed and logged as one line when it ends.
        private void Metrics(bool page, bool sealing, CharacterBody viewer)
        {
            // Time.deltaTime is zero while the time scale is zero, so paused frames are neither
            // sampled nor eased into the baseline.
            if (Time.deltaTime <= 0f)
            {
                return; // no frame time to sample
            }
            // Unscaled delta, so a changed time scale does not distort the frame time.
            float frameMs = Time.unscaledDeltaTime * 1000f;
            if (!page)
            {
                // The first idle sample seeds the baseline. After that each idle frame moves it 5%
                // toward the current frame: a 16 ms baseline with a 20 ms frame gives 16.2.
                baselineMs = baselineMs < 0f ? frameMs : Mathf.Lerp(baselineMs, frameMs, BaselineFollow);
                if (pageOn)
                {
                    EndPageMetrics(viewer);
                }
                return;
            }
            // A page that opens on its seal still starts the sample window, with zero frames.
            if (!pageOn)
            {
                pageOn = true;
                pageSince = Time.unscaledTime;
                pageFrames = 0;
                pageSumMs = 0f;
                pageMaxMs = 0f;
                pageMaxPanels = 0;
                pageMaxLenses = 0;
            }
            if (sealing)
            {
                return; // seal holds are not sampled
            }
            pageFrames++;
            pageSumMs += frameMs;
            pageMaxMs = Mathf.Max(pageMaxMs, frameMs);
            pageMaxPanels = Mathf.Max(pageMaxPanels, strips.Count);
            pageMaxLenses = Mathf.Max(pageMaxLenses, DomainLensPool.ActiveLenses);
        }

        private void EndPageMetrics(CharacterBody viewer)
        {
            pageOn = false;
            Plugin.Log.LogInfo($"domain panel: page ended viewer={DomainCutIn.Name(viewer)} " +
                $"panels={pageMaxPanels} seconds={DomainCutIn.F(Time.unscaledTime - pageSince)} frames={pageFrames} " +
                $"avgMs={DomainCutIn.F(pageFrames > 0 ? pageSumMs / pageFrames : 0f)} maxMs={DomainCutIn.F(pageMaxMs)} " +
                $"baselineMs={DomainCutIn.F(Mathf.Max(0f, baselineMs))} lenses={pageMaxLenses} " +
                $"rtMiB={DomainCutIn.F(DomainLensPool.TextureMiB)}");
        }

        private static string RoleName(Role role)
        {
            switch (role)
            {
                case Role.Caster:
                    return "caster";
                case Role.Spectator:
                    return "spectator";
                case Role.Bystander:
                    return "bystander";
                default:
                    return "none";
            }
        }

        private void SetAlpha(float alpha)
        {
            if (group && !Mathf.Approximately(group.alpha, alpha))
            {
                group.alpha = alpha;
            }
        }

        private static void SetGroupAlpha(CanvasGroup canvasGroup, float alpha)
        {
            if (canvasGroup && !Mathf.Approximately(canvasGroup.alpha, alpha))
            {
                canvasGroup.alpha = alpha;
            }
        }

        private static void SetWidth(Panel panel, float width)
        {
            Vector3 scale = new Vector3(width, 1f, 1f);
            if (panel.Root.localScale != scale)
            {
                panel.Root.localScale = scale;
            }
        }

        private static void TintQuad(DomainPanelQuad quad, Color colour, float alpha)
        {
            Color tint = new Color(colour.r, colour.g, colour.b, alpha);
            if (quad.color != tint)
            {
                quad.color = tint;
            }
        }

        private static void Show(Graphic graphic, bool on)
        {
            if (graphic && graphic.enabled != on)
            {
                graphic.enabled = on;
            }
        }

        private static void SetExposure(RawImage face, float exposure)
        {
            // The measured exposure rides as a gray vertex colour: the UI shader
            // multiplies vertex colour into the texture, and the set is change-only.
            float gray = Mathf.LinearToGammaSpace(Mathf.Clamp01(exposure));
            Color tint = new Color(gray, gray, gray, 1f);
            if (face.color != tint)
            {
                face.color = tint;
            }
        }

        private static void SetUv(RawImage image, Rect uv)
        {
            if (image.uvRect != uv)
            {
                image.uvRect = uv;
            }
        }

        // Destroyed with its holder: end the page's fading suppression if one is open.
        private void OnDestroy()
        {
            RestorePageFading("destroyed");
            views.Remove(this);
        }

        private sealed class Panel
        {
            internal RectTransform Root;
            internal CanvasGroup Group;
            internal DomainPanelQuad InkEdge;
            internal DomainPanelQuad PaperEdge;
            internal DomainPanelQuad Window;
            internal Image Backing;
            internal RawImage Face;
            internal Image Vignette;
            internal Image StripPaper;
            internal Image StripInk;
            internal Image Speed;
            internal RectTransform BalloonRect;
            internal Image BalloonShape;
            internal RectTransform TextRect;
            internal TextMeshProUGUI Text;
            internal DomainCast Cast;
            internal bool Visible;
            internal bool Touched;          // claimed during the current Lay's reconciliation pass
            // Page geometry from the last layout.
            internal float BoxWidth;
            internal float BoxHeight;
            internal float WindowAspect;
            internal bool BalloonUsed;
            internal bool Backdrop;         // captured backdrop, not overlay streaks
            internal int Serial = -1;       // the bound cast's serial, -1 when unbound
            internal float ShownAt = -1f;   // this panel's own strike clock
            internal float LeaveFrom = -1f; // -1 while bound; own 140ms ease-out otherwise
            internal string Source = "lens"; // lens or portrait
        }
    }
}
