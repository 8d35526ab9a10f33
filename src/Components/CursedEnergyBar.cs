/*
 * Builds a slanted cursed-energy bar on each game HUD and redraws it every frame from the
 * CursedEnergyController on the body that HUD is following. Initialize hooks HUD.Awake once.
 * Attach then runs Build, which finds the anchor, creates a hidden host with a CanvasGroup, lets
 * BuildContent lay out the images and labels, and records the bar under the HUD's instance id so
 * For can find it. Each Update resolves the controller, resets its tracking state when the body or
 * network authority changes, and advances the ember trail with AdvanceEmber. It then sizes the
 * ember, fill, marks and text row. All lengths are pixels along a TrackWidth-long track, rounded
 * to quarter pixels.
 */
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal sealed class CursedEnergyBar : MonoBehaviour
    {
        /// <summary>
        /// Colour of a freshly spent ember trail; also used by the spend receipt and the strain
        /// label.
        /// </summary>
        internal static readonly Color EmberHot = new Color(1f, 0.70f, 0.25f, 1f);

        /// <summary>
        /// Colour an ember cools to; also tints the shortfall region after a refused cast.
        /// </summary>
        internal static readonly Color EmberCool = new Color(0.69f, 0.2f, 0.12f, 1f);

        private static readonly Color EmberEdge = new Color(1f, 0.95f, 0.82f, 1f);

        private static readonly Color Cold = new Color(0.85f, 0.96f, 1f, 1f);

        private static readonly Color Reach = new Color(0.95f, 0.94f, 1f, 1f);

        private static readonly Color ReachHot = new Color(1f, 0.98f, 0.92f, 1f);

        private static readonly Color DomainDim = new Color(0.72f, 0.70f, 0.82f, 1f);

        internal static readonly Color DomainLit = new Color(1f, 0.95f, 0.84f, 1f);

        private static readonly Color PlateInk = new Color(0.027f, 0.016f, 0.043f, 1f);

        private static readonly Color WellRest = new Color(0.15f, 0.12f, 0.22f, 1f);

        private static readonly Color WellEmpty = new Color(0.42f, 0.12f, 0.10f, 1f);

        private static readonly Color Ink = new Color(0.96f, 0.96f, 1f, 1f);

        private static readonly Color DefaultAccent = new Color(0.62f, 0.40f, 0.95f, 1f);

        /// <summary>
        /// Full width of the host rect, which hangs from the bottom-right corner of its anchor.
        /// </summary>
        internal const float Width = 260f;

        private const float Height = 32f;

        /// <summary>
        /// Horizontal lean per pixel of height, so each slanted shape is widened by its height
        /// times Skew.
        /// </summary>
        private const float Skew = 0.36f;

        /// <summary>
        /// The plate box is PlateWidth + Height * Skew wide: 248 + 11.52 = 259.52.
        /// </summary>
        private const int PlateWidth = 248;

        /// <summary>
        /// Offset of the track inside the content rect; DrawMarks adds TrackAcross because the
        /// domain notch lives in content coordinates, not track coordinates.
        /// </summary>
        private const float TrackAcross = 5f;

        private const float TrackUp = 4f;

        /// <summary>
        /// Length that fractions of energy are scaled onto; fill, ember, band and marks are all
        /// measured against it.
        /// </summary>
        private const int TrackWidth = 236;

        private const int TrackHeight = 16;

        /// <summary>
        /// 16 * 0.36 = 5.76 px of lean, so TrackSpan is 241.76.
        /// </summary>
        private const float TrackLean = TrackHeight * Skew;

        /// <summary>
        /// Width of the track rect including lean; Filled images take width / TrackSpan as their
        /// fillAmount.
        /// </summary>
        private const float TrackSpan = TrackWidth + TrackLean;

        /// <summary>
        /// Bottom of the text row, just above the track top at TrackUp + TrackHeight = 20.
        /// </summary>
        private const float RowUp = 21f;

        private const float RowHeight = 11f;

        private const int SlabWidth = 6;

        private const int SlashWidth = 2;

        /// <summary>
        /// Tile period of the hatch sprite and the wrap length of flowPhase.
        /// </summary>
        private const int FlowPeriod = 18;

        private const float FlowStripe = 3f;

        /// <summary>
        /// Vertical lift of the host above its anchor's bottom edge.
        /// </summary>
        private const float LiftAboveSkills = 96f;

        /// <summary>
        /// Stops Initialize from subscribing the HUD.Awake hook more than once.
        /// </summary>
        private static bool hooked;

        /// <summary>
        /// Passed by reference to JujutsuHudAnchor.Find on every build, so its value carries over
        /// between HUDs.
        /// </summary>
        private static bool reportedAnchor;

        private static TMP_FontAsset cachedFont;

        private static TMP_FontAsset kanjiFont;

        /// <summary>
        /// Set after the first scan so a missing font is not searched for again; kanjiFont then
        /// stays null.
        /// </summary>
        private static bool kanjiSearched;

        /// <summary>
        /// Bars keyed by HUD instance id; For and Remember remove entries whose bar has been
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<int, CursedEnergyBar> byHud = new Dictionary<int, CursedEnergyBar>();

        /// <summary>
        /// Scratch list reused by Remember, because entries cannot be removed from byHud while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<int> deadHuds = new List<int>();

        internal RectTransform Root => transform as RectTransform;

        internal RectTransform Track => well ? well.rectTransform : null;

        internal RectTransform Value => valueLabel ? valueLabel.rectTransform : null;

        internal RectTransform Caption => caption ? caption.rectTransform : null;

        internal RectTransform CaptionLatin => captionLatin ? captionLatin.rectTransform : null;

        internal RectTransform DomainNotch => domainNotch ? domainNotch.rectTransform : null;

        /// <summary>
        /// True only when the bar is built, visible through its CanvasGroup, and its content is
        /// active.
        /// </summary>
        internal bool Drawn => built
                               && group
                               && group.alpha > 0f
                               && content
                               && content.activeSelf;

        internal bool ValueDrawn => Drawn
                                    && valueLabel
                                    && valueLabel.enabled;

        internal bool DomainNotchDrawn => Drawn
                                          && domainNotch
                                          && domainNotch.enabled;

        private HUD hud;

        private GameObject content;

        private CanvasGroup group;

        private Image well;

        private Image rim;

        private Image ember;

        private Image emberSlab;

        private Image emberGlow;

        private Image emberSlash;

        private Image fill;

        private Image fillSlab;

        private RectTransform flowClip;

        private Image flow;

        private Image band;

        private Image fillGlow;

        private Image fillSlash;

        private Image reachGlow;

        private Image reachSlash;

        private Image shortfall;

        private Image domainGlow;

        private Image domainNotch;

        private TextMeshProUGUI caption;

        private TextMeshProUGUI captionLatin;

        private TextMeshProUGUI strainLabel;

        private TextMeshProUGUI receiptLabel;

        private TextMeshProUGUI valueLabel;

        /// <summary>
        /// Last strings handed to JujutsuHudAnchor.Set by reference, one for each label.
        /// </summary>
        private string valueShown;

        private string receiptShown;

        private string strainShown;

        private bool built;

        /// <summary>
        /// Body that Retarget last ran for; cleared when no controller is found, so the next body
        /// found retargets.
        /// </summary>
        private GameObject lastTarget;

        /// <summary>
        /// GenericSkill components of the target, read every frame by Dearest and DomainFraction.
        /// </summary>
        private GenericSkill[] slots;

        private Color fillColour;

        private Color capColour;

        private Color bandColour;

        private Color rimColour;

        /// <summary>
        /// Accent the palette uses at zero strain; strainedAccent is the one it blends toward when
        /// blendsWithStrain is set.
        /// </summary>
        private Color restAccent;

        private Color strainedAccent;
        private bool blendsWithStrain;

        /// <summary>
        /// Sentinels that no real value matches, so each label is written on its first draw;
        /// blendDrawn uses -1 because strain levels run 0 to 24.
        /// </summary>
        private int valueDrawn = int.MinValue;

        private int receiptDrawn = int.MinValue;

        private int strainDrawn = int.MinValue;

        private int blendDrawn = -1;

        /// <summary>
        /// Strain at which the palette reaches strainedAccent completely.
        /// </summary>
        private const float StrainFullAt = 1.25f;

        /// <summary>
        /// Timestamps start at -10 so that Envelope of now minus them is 0 until a real event
        /// happens.
        /// </summary>
        private float flareAt = -10f;

        private float lastFreeCastAt = -10f;

        private float domainFlashAt = -10f;

        private float episodeAt = -10f;

        /// <summary>
        /// Authority is checked against this identity, or against the controller's GameObject when
        /// the body has none.
        /// </summary>
        private NetworkIdentity identity;

        private bool authority;

        /// <summary>
        /// Set when this client has neither authority nor an active server; the fill and value
        /// label are then hidden.
        /// </summary>
        private bool blind;

        /// <summary>
        /// Cache so GetComponent runs only when the HUD's target body changes.
        /// </summary>
        private GameObject probedTarget;

        private CursedEnergyController probedEnergy;

        /// <summary>
        /// Energy level the ember trail reaches to; it is kept at or above current and recedes
        /// toward it after a spend.
        /// </summary>
        private float emberEnergy;

        /// <summary>
        /// Time until which the ember trail stays put after a spend.
        /// </summary>
        private float holdUntil;

        /// <summary>
        /// 1 while the ember is held, then fading to 0 over 0.8 s; drives its colour and glow.
        /// </summary>
        private float emberHeat;

        /// <summary>
        /// Lets DrawMarks flash only on the frame the domain notch becomes affordable; Retarget
        /// sets it to true so a switch of body does not flash.
        /// </summary>
        private bool domainWasLit;

        /// <summary>
        /// Energy spent in the current run of spends, shown as the receipt; every spend pushes
        /// episodeUntil 1 s further on.
        /// </summary>
        private float episodeSpent;

        private float episodeUntil;

        private float lastCurrent;

        private float lastMaximum;

        /// <summary>
        /// Hatch scroll offset, kept in the range 0 to FlowPeriod.
        /// </summary>
        private float flowPhase;

        private float lastGranted;

        /// <summary>
        /// Effects are on when the config entry is absent or when it is enabled.
        /// </summary>
        private static bool Effects => JujutsuConfig.EnergyBarEffects == null
                                       || JujutsuConfig.EnergyBarEffects.Value;

        /// <summary>
        /// Returns the bar built for this HUD, or null; a stale entry whose bar was destroyed is
        /// removed on the way.
        /// </summary>
        internal static CursedEnergyBar For(HUD hud)
        {
            if (!hud)
            {
                return null;
            }
            int id = hud.GetInstanceID();
            CursedEnergyBar bar;
            if (byHud.TryGetValue(id, out bar))
            {
                if (bar)
                {
                    return bar;
                }
                byHud.Remove(id);
            }
            return null;
        }

        /// <summary>
        /// Drops entries for destroyed bars before storing, so byHud does not keep entries for dead
        /// HUDs; a second bar for the same id replaces the first.
        /// </summary>
        private static void Remember(HUD hud, CursedEnergyBar bar)
        {
            deadHuds.Clear();
            foreach (KeyValuePair<int, CursedEnergyBar> pair in byHud)
            {
                if (!pair.Value)
                {
                    deadHuds.Add(pair.Key);
                }
            }
            for (int i = 0; i < deadHuds.Count; i++)
            {
                byHud.Remove(deadHuds[i]);
            }
            byHud[hud.GetInstanceID()] = bar;
        }



        /// <summary>
        /// Idempotent: repeat calls return at once.
        /// </summary>
        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }



        /// <summary>
        /// Runs the HUD's own Awake first, then builds; a build failure is logged instead of
        /// thrown, so the HUD's Awake still completes.
        /// </summary>
        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            original(self);
            if (!self)
            {
                return;
            }
            try
            {
                Build(self);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("energy bar: build failed ex=" + ex);
            }
        }



        /// <summary>
        /// With no anchor found no bar is made for this HUD. The host starts at alpha 0 with
        /// raycasts and interaction off, and Update reveals it once a controller appears.
        /// </summary>
        private static void Build(HUD hud)
        {
            Transform parent = JujutsuHudAnchor.Find(hud, ref reportedAnchor);
            if (!parent)
            {
                return;
            }
            GameObject host = new GameObject("JujutsuCursedEnergyBar", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform) host.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(1f, 0f);

            rt.anchorMax = new Vector2(1f, 0f);

            rt.pivot = new Vector2(1f, 0f);

            rt.sizeDelta = new Vector2(Width, Height);

            rt.anchoredPosition = new Vector2(0f, LiftAboveSkills);

            CursedEnergyBar bar = host.AddComponent<CursedEnergyBar>();

            bar.hud = hud;

            bar.group = host.GetComponent<CanvasGroup>();

            bar.group.blocksRaycasts = false;

            bar.group.interactable = false;

            bar.group.alpha = 0f;

            // Content is built before Remember, so a throw in BuildContent leaves this HUD
            // unregistered.
            bar.BuildContent(rt);

            Remember(hud, bar);

            Plugin.Log.LogInfo(
                "energy bar: built pos=" + rt.anchoredPosition + " size=" + rt.sizeDelta
                + " track=" + bar.well.rectTransform.sizeDelta
                + " trackPos=" + bar.well.rectTransform.anchoredPosition
                + (kanjiFont ? " caption=" + kanjiFont.name : " caption=latin kanji=none"));

        }


        /// <summary>
        /// Children draw in creation order, so later ones cover earlier ones: ember under fill,
        /// then band, slab, flow, shortfall, glows and slashes, with the rim and domain marks over
        /// the track. Content stretches over the root so that deactivating it hides everything at
        /// once.
        /// </summary>
        private void BuildContent(RectTransform root)
        {
            content = new GameObject("Content", typeof(RectTransform));

            RectTransform rt = (RectTransform) content.transform;

            rt.SetParent(root, false);

            rt.anchorMin = Vector2.zero;

            rt.anchorMax = Vector2.one;

            rt.offsetMin = Vector2.zero;

            rt.offsetMax = Vector2.zero;

            GameObject plate = JujutsuHudAnchor.Box(
                rt, "Plate",
                new Color(PlateInk.r, PlateInk.g, PlateInk.b, 0.88f),
                new Vector2(0f, 0f),
                new Vector2(PlateWidth + Height * Skew, Height),
                new Vector2(0f, 0f));

            plate.GetComponent<Image>().sprite = JujutsuHudSprites.Slant(
                "JujutsuHudPlate", PlateWidth, (int) Height,
                JujutsuHudSprites.Shading.Flat);

            GameObject trackObject = JujutsuHudAnchor.Box(
                rt, "Track", WellRest,
                new Vector2(0f, 0f),
                new Vector2(TrackSpan, TrackHeight),
                new Vector2(TrackAcross, TrackUp));

            RectTransform track = (RectTransform) trackObject.transform;

            well = trackObject.GetComponent<Image>();

            well.sprite = JujutsuHudSprites.Slant(
                "JujutsuHudWell", TrackWidth, TrackHeight,
                JujutsuHudSprites.Shading.Well);

            // Track children are clipped to the slanted well sprite; showMaskGraphic keeps the
            // well itself visible.
            trackObject.AddComponent<Mask>().showMaskGraphic = true;

            Sprite blade = JujutsuHudSprites.Slant(
                "JujutsuHudBlade", TrackWidth, TrackHeight,
                JujutsuHudSprites.Shading.Lit);

            Sprite slab = JujutsuHudSprites.Slant(
                "JujutsuHudSlab", SlabWidth, TrackHeight,
                JujutsuHudSprites.Shading.Lit);

            Sprite slash = JujutsuHudSprites.Slant(
                "JujutsuHudSlash", SlashWidth, TrackHeight,
                JujutsuHudSprites.Shading.Flat);

            // Made before the fill, so the fill hides the ember's left part and only the stretch
            // ahead of the fill shows.
            ember = Blade(track, "Ember", blade);

            emberSlab = Shape(track, "EmberSlab", slab, SlabWidth + TrackLean);

            fill = Blade(track, "Fill", blade);

            // Reserved band drawn over the fill; DrawFill sizes it to the cost of the dearest
            // affordable skill.
            band = JujutsuHudAnchor.Bar(
                track, "Reserved", new Vector2(0f, 0.5f), 0f, TrackHeight);

            band.sprite = JujutsuHudSprites.Column(
                "JujutsuHudColumn", TrackHeight);

            band.type = Image.Type.Simple;

            fillSlab = Shape(track, "FillSlab", slab, SlabWidth + TrackLean);

            // Rectangular clip for the hatch, whose width DrawFill sets to the fill width each
            // frame.
            GameObject clipObject = new GameObject(
                "FlowClip",
                typeof(RectTransform),
                typeof(RectMask2D));

            flowClip = (RectTransform) clipObject.transform;

            flowClip.SetParent(track, false);

            flowClip.anchorMin = new Vector2(0f, 0.5f);

            flowClip.anchorMax = new Vector2(0f, 0.5f);

            flowClip.pivot = new Vector2(0f, 0.5f);

            flowClip.sizeDelta = new Vector2(0f, TrackHeight);

            flowClip.anchoredPosition = Vector2.zero;

            // One FlowPeriod wider than the track, so shifting it left by up to a period still
            // covers the whole clip.
            flow = Shape(
                flowClip, "Flow",
                JujutsuHudSprites.Hatch(FlowPeriod, FlowStripe, TrackHeight), TrackSpan + FlowPeriod);

            flow.type = Image.Type.Tiled;

            flow.color = new Color(1f, 1f, 1f, 0.10f);

            shortfall = JujutsuHudAnchor.Bar(
                track, "Shortfall", new Vector2(0f, 0.5f), 0f, TrackHeight);

            emberGlow = Soft(track, "EmberGlow", 18f);

            emberSlash = Shape(track, "EmberSlash", slash, SlashWidth + TrackLean);

            fillGlow = Soft(track, "FillGlow", 20f);

            fillSlash = Shape(track, "FillSlash", slash, SlashWidth + TrackLean);

            reachGlow = Soft(track, "ReachGlow", 20f);

            reachSlash = Shape(track, "ReachSlash", slash, SlashWidth + TrackLean);

            // A sibling of the track rather than a child, so the well mask does not clip it and it
            // draws over every track child.
            GameObject rimObject = JujutsuHudAnchor.Box(
                rt, "Rim", Color.white,
                new Vector2(0f, 0f),
                new Vector2(TrackSpan, TrackHeight),
                new Vector2(TrackAcross, TrackUp));

            rim = rimObject.GetComponent<Image>();

            rim.sprite = JujutsuHudSprites.SlantRim(
                "JujutsuHudRim", TrackWidth, TrackHeight);

            // Anchored at the content's bottom-left corner; DrawMarks sets its x each frame to
            // match the notch.
            domainGlow = Soft(rt, "DomainGlow", 12f);

            domainGlow.rectTransform.anchorMin = Vector2.zero;
            domainGlow.rectTransform.anchorMax = Vector2.zero;

            domainGlow.rectTransform.anchoredPosition = new Vector2(
                0f, 3f);

            domainNotch = Shape(
                rt, "DomainNotch", JujutsuHudSprites.Notch(), 6f);

            domainNotch.rectTransform.anchorMin = Vector2.zero;
            domainNotch.rectTransform.anchorMax = Vector2.zero;
            domainNotch.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            domainNotch.rectTransform.sizeDelta = new Vector2(
                6f, 3.5f);

            domainNotch.rectTransform.anchoredPosition = new Vector2(
                0f, 1.85f);

            float rowAcross = 15.92f;

            // With a font holding both caption characters, a two-character caption and a smaller
            // Latin line are shown; otherwise only the Latin caption, and captionLatin stays null,
            // which Retarget checks.
            TMP_FontAsset kanji = FindKanjiFont();

            if (kanji)
            {
                caption = Readout(rt, "Caption", 9.2f, rowAcross, 26f);
                caption.font = kanji;
                caption.fontStyle = FontStyles.Bold;
                caption.alignment = TextAlignmentOptions.Left;
                caption.text = "呪力";

                captionLatin = Readout(rt, "CaptionLatin", 6.6f, rowAcross + 22f, 90f);
                captionLatin.fontStyle = FontStyles.Bold | FontStyles.Italic;
                captionLatin.characterSpacing = 12f;
                captionLatin.alignment = TextAlignmentOptions.Left;
                captionLatin.text = "CURSED ENERGY";
            }
            else
            {
                caption = Readout(rt, "Caption", 7.4f, rowAcross, 110f);
                caption.fontStyle = FontStyles.Bold | FontStyles.Italic;
                caption.characterSpacing = 12f;
                caption.alignment = TextAlignmentOptions.Left;
                caption.text = "CURSED ENERGY";
            }

            strainLabel = Readout(rt, "Strain", 8.4f, 112f, 40f);

            strainLabel.alignment = TextAlignmentOptions.Left;

            strainLabel.fontStyle = FontStyles.Bold | FontStyles.Italic;

            strainLabel.color = EmberHot;

            valueLabel = Readout(rt, "Value", 11.5f, 216f, 40f);

            valueLabel.alignment = TextAlignmentOptions.Right;

            valueLabel.fontStyle = FontStyles.Bold | FontStyles.Italic;

            valueLabel.color = Ink;

            receiptLabel = Readout(rt, "Receipt", 11.5f, 172f, 40f);

            receiptLabel.alignment = TextAlignmentOptions.Right;

            receiptLabel.fontStyle = FontStyles.Bold | FontStyles.Italic;

            receiptLabel.color = EmberHot;

            // Right-middle pivot at x 212 puts the receipt's right edge 4 px left of the value
            // label, which starts at 216, and lets DrawRow's scale grow it leftward around that
            // edge.
            RectTransform receiptRect = receiptLabel.rectTransform;

            receiptRect.pivot = new Vector2(1f, 0.5f);

            receiptRect.anchoredPosition = new Vector2(
                216f - 4f, RowUp + RowHeight * 0.5f);

            // Update turns itself off until this is set.
            built = true;
        }

        /// <summary>
        /// Horizontally filled image growing from the left, starting empty; DrawEmber and DrawFill
        /// set its amount as a width over TrackSpan.
        /// </summary>
        private static Image Blade(RectTransform track, string name, Sprite sprite)
        {
            Image image = JujutsuHudAnchor.Fill(track, name, Color.white, 0f);

            image.sprite = sprite;

            image.type = Image.Type.Filled;

            image.fillMethod = Image.FillMethod.Horizontal;

            image.fillOrigin = (int)Image.OriginHorizontal.Left;

            image.fillAmount = 0f;

            return image;
        }

        /// <summary>
        /// Fixed-width image anchored at the parent's left-middle, placed along the track with
        /// JujutsuHudAnchor.Across.
        /// </summary>
        private static Image Shape(RectTransform parent, string name, Sprite sprite, float width)
        {
            Image image = JujutsuHudAnchor.Bar(parent, name, new Vector2(0f, 0.5f), width, TrackHeight);

            image.sprite = sprite;

            image.type = Image.Type.Simple;

            return image;
        }

        /// <summary>
        /// Square glow with a centred pivot, so Across places its centre rather than its left edge.
        /// </summary>
        private static Image Soft(RectTransform parent, string name, float size)
        {
            Image image = JujutsuHudAnchor.Bar(
                parent, name, new Vector2(0f, 0.5f), size, size);

            image.rectTransform.pivot = new Vector2(0.5f, 0.5f);

            image.sprite = JujutsuHudSprites.Glow();

            image.type = Image.Type.Simple;

            return image;
        }

        /// <summary>
        /// Text anchored at the parent's bottom-left, RowHeight tall, placed at (across, RowUp);
        /// callers override the default right alignment as needed.
        /// </summary>
        private static TextMeshProUGUI Readout(
            RectTransform parent, string name, float size, float across, float width)
        {
            TextMeshProUGUI text = JujutsuHudAnchor.Text(parent, name, size, Ink);

            RectTransform rect = text.rectTransform;

            rect.anchorMin = Vector2.zero;

            rect.anchorMax = Vector2.zero;

            rect.pivot = Vector2.zero;

            rect.sizeDelta = new Vector2(width, RowHeight);

            rect.anchoredPosition = new Vector2(across, RowUp);

            text.alignment = TextAlignmentOptions.Right;

            return text;
        }



        /// <summary>
        /// A null result is not cached, so a later call asks JujutsuHudAnchor.Font again.
        /// </summary>
        internal static TMP_FontAsset FindFont()
        {
            if (cachedFont)
            {
                return cachedFont;
            }
            cachedFont = JujutsuHudAnchor.Font();
            return cachedFont;
        }

        /// <summary>
        /// Scans every loaded TMP font once and keeps the first one that has both caption
        /// characters. A font loaded after that scan is not found.
        /// </summary>
        private static TMP_FontAsset FindKanjiFont()
        {
            if (kanjiSearched)
            {
                return kanjiFont;
            }
            kanjiSearched = true;
            TMP_FontAsset[] all =
                Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset font = all[i];
                if (font
                    && font.HasCharacter('呪') == true
                    && font.HasCharacter('力') == true)
                {
                    kanjiFont = font;
                    break;
                }
            }
            return kanjiFont;
        }

        /// <summary>
        /// Rounds to the nearest quarter: 94.4 * 4 = 377.6, rounded to 378, times 0.25 gives 94.5.
        /// The alpha terms written as Quantised(x * Height) / Height therefore move in steps of
        /// 1/128.
        /// </summary>
        private static float Quantised(float value)
        {
            return Mathf.Round(value * 4f) * 0.25f;
        }

        /// <summary>
        /// Pulse shape: 0 before the event, 1 for plateau seconds, then a quadratic fall to 0 over
        /// fall seconds. With plateau 0.033 and fall 0.25, since = 0.158 gives t = 0.5 and 0.25.
        /// </summary>
        private static float Envelope(float since, float plateau, float fall)
        {
            if (since < 0f)
            {
                return 0f;
            }
            if (since < plateau)
            {
                return 1f;
            }
            float t = (since - plateau) / fall;

            if (t >= 1f)
            {
                return 0f;
            }
            return (1f - t) * (1f - t);
        }

        /// <summary>
        /// Compares only the x size, since every rect it is used on is kept square.
        /// </summary>
        private static void Sized(RectTransform rect, float size)
        {
            if (Mathf.Approximately(rect.sizeDelta.x, size))
            {
                return;
            }
            rect.sizeDelta = new Vector2(size, size);
        }



        /// <summary>
        /// Order matters: the controller is resolved, state resynced on a new target or on gaining
        /// authority, the ember advanced, and only then are the layers drawn from this frame's
        /// values.
        /// </summary>
        private void Update()
        {
            if (!built)
            {
                enabled = false;
                return;
            }
            GameObject target = hud ? hud.targetBodyObject : null;
            if (target != probedTarget)
            {
                probedTarget = target;
                probedEnergy = target
                                   ? target.GetComponent<CursedEnergyController>()
                                   : null;
            }
            CursedEnergyController energy = probedEnergy;

            // No controller on the target: hide the bar and forget the target, so a returning body
            // goes through Retarget.
            if (energy == null)
            {
                if (group.alpha != 0f)
                {
                    group.alpha = 0f;
                }
                if (content.activeSelf)
                {
                    content.SetActive(false);
                }
                lastTarget = null;
                return;
            }
            if (content.activeSelf != true)
            {
                content.SetActive(true);
            }
            if (target != lastTarget)
            {
                Retarget(target, energy);
            }
            bool wasAuthority = authority;
            authority = identity
                        ? Util.HasEffectiveAuthority(identity)
                        : Util.HasEffectiveAuthority(energy.gameObject);
            // On gaining authority the trackers are reset to the present values, so the jump since
            // the last frame is not read as a spend or a regain.
            if (authority && !wasAuthority)
            {
                emberEnergy = energy.Current;
                lastCurrent = energy.Current;
                lastGranted = energy.GrantedCapacity;
                episodeSpent = 0f;
                episodeUntil = 0f;
                holdUntil = 0f;
                flareAt = -10f;
            }
            float current = energy.Current;
            float max = energy.Maximum;
            // Clamped to 0 to 1; a zero or negative maximum gives an empty bar instead of a
            // division by zero.
            float fraction = max > 0f ? Mathf.Clamp01(current / max) : 0f;
            blind = authority == false && NetworkServer.active == false;
            // Viewers without authority see the bar at 55% alpha.
            float dim = authority ? 1f : 0.55f;
            if (group.alpha != dim)
            {
                group.alpha = dim;
            }
            float granted = energy.GrantedCapacity;
            // The rise in GrantedCapacity since last frame is taken out of this frame's change in
            // Current below.
            float overCap = Mathf.Max(0f, granted - lastGranted);
            lastGranted = granted;
            // When the maximum changes, the ember level is capped at the new maximum.
            if (!Mathf.Approximately(max, lastMaximum))
            {
                emberEnergy = Mathf.Min(emberEnergy, max);
                lastMaximum = max;
            }
            bool effects = Effects && authority;
            float now = Time.time;
            // Example: current 50, last frame 60, no grant gives delta -10, which AdvanceEmber
            // treats as a spend.
            float delta = current - lastCurrent - overCap;
            lastCurrent = current;
            if (blendsWithStrain)
            {
                // Strain is cut into 25 steps so Palette runs only when the step changes; strain
                // 0.625 gives 0.5 * 24 = 12, a half blend.
                int level = Mathf.RoundToInt(Mathf.Clamp01(energy.Strain / StrainFullAt) * 24f);
                if (level != blendDrawn)
                {
                    blendDrawn = level;
                    Palette(Color.Lerp(restAccent, strainedAccent, level / 24f));
                }
            }
            AdvanceEmber(delta, current, max, now, effects);
            float freeCast = energy.FreeCastAt;
            // A newer FreeCastAt than last seen flares the fill glow.
            if (effects && freeCast > lastFreeCastAt)
            {
                flareAt = now;
            }
            lastFreeCastAt = freeCast;
            // Example: current 40 of 100 gives 236 * 0.4 = 94.4, quantised to 94.5 px.
            float fillWidth = blind
                                  ? 0f
                                  : Quantised(TrackWidth * fraction);
            // The well turns the empty colour at 1.5% or less, but not for blind viewers, who see
            // no fraction at all.
            JujutsuHudAnchor.Tint(
                well, !blind && fraction <= 0.015f ? WellEmpty : WellRest);
            JujutsuHudAnchor.Tint(rim, rimColour, blind ? 0.25f : 0.55f);
            DrawEmber(fillWidth, max, effects);
            DrawFill(energy, current, max, fillWidth, now, effects);
            DrawMarks(energy, current, max, fillWidth, now, effects);
            DrawRow(energy, current, now);
        }

        /// <summary>
        /// Picks the accent from the character's EnergyColour when its alpha is above 0, else the
        /// survivor's primary colour, else the default. It then resets every tracker to the new
        /// controller, so nothing from the previous body flares or shows as spent.
        /// </summary>
        private void Retarget(GameObject target, CursedEnergyController energy)
        {
            lastTarget = target;
            slots = target.GetComponents<GenericSkill>();
            identity = target.GetComponent<NetworkIdentity>();
            JujutsuCharacter character = JujutsuCharacters.ForBody(
                target.GetComponent<CharacterBody>());

            restAccent = DefaultAccent;
            if (character != null && character.EnergyColour.a > 0f)
            {
                restAccent = character.EnergyColour;
            }
            else if (character != null && character.Survivor)
            {
                restAccent = character.Survivor.primaryColor;
            }
            restAccent.a = 1f;
            blendsWithStrain = character != null && character.StrainedEnergyColour.a > 0f;
            strainedAccent = blendsWithStrain
                                 ? character.StrainedEnergyColour
                                 : restAccent;
            strainedAccent.a = 1f;
            blendDrawn = -1;
            Palette(restAccent);
            Color legend = Color.Lerp(restAccent, Color.white, 0.3f);
            JujutsuHudAnchor.Tint(
                caption, new Color(legend.r, legend.g, legend.b, 0.95f));

            if (captionLatin)
            {
                JujutsuHudAnchor.Tint(
                    captionLatin, new Color(legend.r, legend.g, legend.b, 0.6f));
            }
            emberEnergy = energy.Current;
            emberHeat = 0f;
            lastCurrent = energy.Current;
            lastMaximum = energy.Maximum;
            lastGranted = energy.GrantedCapacity;
            holdUntil = 0f;
            flareAt = -10f;
            // Taking the present FreeCastAt keeps an earlier free cast from flaring on the first
            // frame.
            lastFreeCastAt = energy.FreeCastAt;
            domainFlashAt = -10f;
            domainWasLit = true;
            episodeSpent = 0f;
            episodeUntil = 0f;
            episodeAt = -10f;
        }

        /// <summary>
        /// Derives the fill, cap and rim colours by mixing the accent toward white. The band goes
        /// darker on a bright fill (luma at least 0.6 by the 0.299/0.587/0.114 weights) and lighter
        /// on a dark one, so it stands out either way.
        /// </summary>
        private void Palette(Color accent)
        {
            fillColour = Color.Lerp(accent, Color.white, 0.08f);

            capColour = Color.Lerp(accent, Color.white, 0.78f);

            rimColour = Color.Lerp(accent, Color.white, 0.25f);

            float luma = 0.299f * fillColour.r + 0.587f * fillColour.g + 0.114f * fillColour.b;

            bandColour = luma >= 0.6f
                             ? Color.Lerp(fillColour, Color.black, 0.45f)
                             : Color.Lerp(fillColour, Color.white, 0.40f);
        }

        /// <summary>
        /// Spends hold the trail at the pre-spend level, current - delta, for 0.6 s. After the hold
        /// the recession eases in over 0.25 s to at most half the maximum per second, and it stops
        /// at current. Example: max 100 after a spend of 20, the trail holds for 0.6 s, then by
        /// 0.25 s later it drops 50 per second.
        /// </summary>
        private void AdvanceEmber(float delta, float current, float maximum, float now, bool effects)
        {
            // An expired episode clears the receipt total before this frame's spend is added.
            if (now >= episodeUntil)
            {
                episodeSpent = 0f;
            }
            // Without effects the trail follows current directly.
            if (!effects)
            {
                emberEnergy = current;
                holdUntil = 0f;
            }
            if (delta < -0.001f)
            {
                emberEnergy = Mathf.Max(emberEnergy, current - delta);

                holdUntil = now + 0.6f;
                // A new episode, one with 0.5 or less spent so far, restarts the receipt's pop
                // animation.
                if (episodeSpent <= 0.5f)
                {
                    episodeAt = now;
                }
                episodeSpent -= delta;
                episodeUntil = now + 1f;
            }
            if (current > emberEnergy)
            {
                emberEnergy = current;
            }
            if (now >= holdUntil)
            {
                float recede = Mathf.SmoothStep(0f, 1f, (now - holdUntil) / 0.25f);
                emberEnergy = Mathf.Max(
                    current,
                    emberEnergy - 0.5f * maximum * recede * Time.deltaTime);
            }
            emberHeat = now < holdUntil
                            ? 1f
                            : 1f - Mathf.Clamp01((now - holdUntil) / 0.8f);
            // A regain larger than 1.2% of the maximum in a single frame flares the fill glow.
            if (effects && delta > maximum * 0.012f)
            {
                flareAt = now;
            }
            if (effects)
            {

                // While a spend is held the hatch scrolls backward at 44 px/s; otherwise it runs
                // forward at 14 px/s.
                float speed = now < holdUntil ? -44f : 14f;

                flowPhase = Mathf.Repeat(flowPhase + speed * Time.deltaTime, FlowPeriod);
            }
        }

        /// <summary>
        /// Ember width is clamped between the fill width and TrackWidth. The trail and its slab and
        /// slash show only with effects on and more than 0.75 px ahead of the fill; the glow also
        /// needs heat above 0.05.
        /// </summary>
        private void DrawEmber(float fillWidth, float maximum, bool effects)
        {
            float emberWidth = maximum > 0f
                                   ? Mathf.Clamp(Quantised(TrackWidth * emberEnergy / maximum), fillWidth, TrackWidth)
                                   : fillWidth;

            bool wakes = effects && emberWidth - fillWidth > 0.75f;
            JujutsuHudAnchor.Shown(ember, wakes);
            JujutsuHudAnchor.Shown(emberSlab, wakes);
            JujutsuHudAnchor.Shown(emberSlash, wakes);
            JujutsuHudAnchor.Shown(emberGlow, wakes && emberHeat > 0.05f);
            if (!wakes)
            {
                return;
            }
            Color warmth = Color.Lerp(EmberCool, EmberHot, emberHeat);
            JujutsuHudAnchor.Filled(ember, emberWidth / TrackSpan);
            JujutsuHudAnchor.Tint(ember, warmth, 0.96f);
            JujutsuHudAnchor.Across(
                emberSlab.rectTransform, emberWidth - SlabWidth);
            JujutsuHudAnchor.Tint(emberSlab, warmth, 0.96f);
            JujutsuHudAnchor.Across(
                emberSlash.rectTransform, emberWidth - SlashWidth);
            // The edge slash brightens with heat, from 0.35 to 0.95 alpha.
            JujutsuHudAnchor.Tint(
                emberSlash, EmberEdge,
                Quantised((0.35f + 0.6f * emberHeat) * Height) / Height);
            if (emberHeat > 0.05f)
            {
                JujutsuHudAnchor.Across(
                    emberGlow.rectTransform, emberWidth - 0.8f + TrackLean * 0.5f);
                JujutsuHudAnchor.Tint(
                    emberGlow, EmberHot,
                    Quantised(0.4f * emberHeat * Height) / Height);
            }
        }

        /// <summary>
        /// Draws the fill and layers the reserved band, hatch, glow and slash onto its right end.
        /// Nothing is drawn under 0.75 px.
        /// </summary>
        private void DrawFill(
            CursedEnergyController energy, float current, float maximum, float fillWidth, float now, bool effects)
        {
            bool lit = fillWidth > 0.75f;
            JujutsuHudAnchor.Shown(fill, lit);
            JujutsuHudAnchor.Shown(fillSlab, lit);
            JujutsuHudAnchor.Shown(fillGlow, lit);
            JujutsuHudAnchor.Shown(fillSlash, lit);
            JujutsuHudAnchor.Shown(flow, lit && effects);
            float dearest = Dearest(energy, maximum);
            if (!lit)
            {
                JujutsuHudAnchor.Shown(band, false);
                return;
            }
            JujutsuHudAnchor.Filled(fill, fillWidth / TrackSpan);
            JujutsuHudAnchor.Tint(fill, fillColour);

            // The band shows only when the dearest skill is affordable now. It covers the right
            // end of the fill: max 100, current 60 gives a fill of 141.5; a cost of 25 gives 59
            // px, from 82.5 to 141.5.
            bool held = authority && dearest > 0f && dearest <= current;
            float reserved = held
                                 ? Mathf.Min(Quantised(TrackWidth * dearest / maximum), fillWidth)
                                 : 0f;
            // Bands of 6.75 px or less are left hidden.
            bool showBand = reserved > 6.75f;

            JujutsuHudAnchor.Shown(band, showBand);
            if (showBand)
            {
                JujutsuHudAnchor.Across(band.rectTransform, fillWidth - reserved);

                JujutsuHudAnchor.Width(band.rectTransform, reserved);

                JujutsuHudAnchor.Tint(band, bandColour, 0.22f);
            }
            JujutsuHudAnchor.Across(fillSlab.rectTransform, fillWidth - SlabWidth);

            JujutsuHudAnchor.Tint(
                fillSlab, held ? Color.Lerp(fillColour, bandColour, 0.22f) : fillColour);
            if (effects)
            {
                JujutsuHudAnchor.Width(flowClip, fillWidth);
                // Offset runs from -FlowPeriod to 0, rounded to half pixels, and the hatch tiles
                // keep the clip covered.
                JujutsuHudAnchor.Across(flow.rectTransform, Mathf.Round((flowPhase - FlowPeriod) * 2f) / 2f);
            }
            // After a flare the glow grows from 20 to 30 px and shifts toward Cold, then falls
            // back over 0.25 s.
            float swell = effects ? Envelope(now - flareAt, 0.033f, 0.25f) : 0f;
            float bloom = Quantised((0.5f + 0.5f * swell) * Height) / Height;
            JujutsuHudAnchor.Across(
                fillGlow.rectTransform, fillWidth - 1f + TrackLean * 0.5f);
            Sized(fillGlow.rectTransform, Quantised(20f + 10f * swell));
            JujutsuHudAnchor.Tint(
                fillGlow, Color.Lerp(capColour, Cold, swell), bloom);

            JujutsuHudAnchor.Across(
                fillSlash.rectTransform, fillWidth - SlashWidth);

            JujutsuHudAnchor.Tint(
                fillSlash, Color.Lerp(capColour, Color.white, swell * 0.7f), 0.96f);
        }

        /// <summary>
        /// Highest GetCost among slots with a CursedEnergySkillDef. Slots whose cost fraction
        /// reaches the largest fraction, the domain share, are left out, so the band shows the
        /// dearest other skill. Without authority, slots or a positive maximum it returns 0.
        /// </summary>
        private float Dearest(CursedEnergyController energy, float maximum)
        {
            if (!authority || ReferenceEquals(slots, null) || maximum <= 0f)
            {
                return 0f;
            }
            float domainFraction = DomainFraction();
            float dearest = 0f;
            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i])
                {
                    continue;
                }
                CursedEnergySkillDef def = slots[i].skillDef as CursedEnergySkillDef;
                if (ReferenceEquals(def, null)
                    || domainFraction > 0f
                    && def.energyCostFraction >= domainFraction - 0.0001f)
                {
                    continue;
                }
                float cost = def.GetCost(energy);
                if (cost > dearest)
                {
                    dearest = cost;
                }
            }
            return dearest;
        }

        /// <summary>
        /// Largest energyCostFraction over all slots; 0 when no slot has a CursedEnergySkillDef.
        /// </summary>
        private float DomainFraction()
        {
            float fraction = 0f;
            if (ReferenceEquals(slots, null))
            {
                return 0f;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                if (!slots[i])
                {
                    continue;
                }
                CursedEnergySkillDef def = slots[i].skillDef as CursedEnergySkillDef;
                if (!ReferenceEquals(def, null))
                {
                    fraction = Mathf.Max(fraction, def.energyCostFraction);
                }
            }
            return fraction;
        }

        /// <summary>
        /// Marks a refused cast for about half a second: the shortfall covers the part of the price
        /// beyond the fill, and a glow and slash sit at the price. It also places the domain notch
        /// at the largest cost fraction, dim until the energy reaches it.
        /// </summary>
        private void DrawMarks(
            CursedEnergyController energy, float current, float maximum, float fillWidth, float now, bool effects)
        {
            float refused = effects ? Envelope(now - energy.RefusedAt, 0.033f, 0.45f) : 0f;

            bool struck = refused > 0f && maximum > 0f;

            JujutsuHudAnchor.Shown(reachGlow, struck);
            JujutsuHudAnchor.Shown(reachSlash, struck);
            JujutsuHudAnchor.Shown(shortfall, struck);
            if (struck)
            {
                // Kept 1 px inside each end of the track, so the marks stay within the well.
                float refusedWidth = Mathf.Clamp(Quantised(TrackWidth * energy.RefusedPrice / maximum), 1f, TrackWidth - 1f);

                float heldWidth = Mathf.Min(fillWidth, refusedWidth);
                JujutsuHudAnchor.Across(shortfall.rectTransform, heldWidth);

                JujutsuHudAnchor.Width(shortfall.rectTransform, Mathf.Max(0f, refusedWidth - heldWidth));

                JujutsuHudAnchor.Tint(
                    shortfall, EmberCool,
                    Quantised(0.32f * refused * Height) / Height);

                JujutsuHudAnchor.Across(reachGlow.rectTransform, refusedWidth + TrackLean * 0.5f);
                JujutsuHudAnchor.Tint(
                    reachGlow, ReachHot,
                    Quantised(0.7f * refused * Height) / Height);

                JujutsuHudAnchor.Across(reachSlash.rectTransform, refusedWidth - 1f);
                JujutsuHudAnchor.Tint(
                    reachSlash, Color.Lerp(Reach, ReachHot, refused),
                    Quantised(Mathf.Lerp(0.6f, 1f, refused) * Height) / Height);
            }

            float share = DomainFraction();
            JujutsuHudAnchor.Shown(domainNotch, share > 0f);
            if (share <= 0f)
            {
                JujutsuHudAnchor.Shown(domainGlow, false);
                domainWasLit = false;
                return;
            }
            // Example: share 0.5 gives 5 + 118 = 123 px across the content; the clamp keeps the
            // notch 3 px from the track ends.
            float across = TrackAcross + Mathf.Clamp(Quantised(TrackWidth * share), 3f, TrackWidth - 3f);
            JujutsuHudAnchor.Across(domainNotch.rectTransform, across);
            // Lit once current covers the share, with 0.001 of slack for rounding; the first lit
            // frame starts the flash.
            bool lit = authority && current >= maximum * share - 0.001f;
            if (lit && !domainWasLit)
            {
                domainFlashAt = now;
            }
            domainWasLit = lit;
            JujutsuHudAnchor.Shown(domainGlow, lit);
            if (!lit)
            {
                JujutsuHudAnchor.Tint(
                    domainNotch, DomainDim,
                    0.35f);

                return;

            }
            float bright = effects ? Envelope(now - domainFlashAt, 0.033f, 0.3f) : 0f;
            JujutsuHudAnchor.Across(domainGlow.rectTransform, across);
            Sized(domainGlow.rectTransform, Quantised(12f + 6f * bright));

            JujutsuHudAnchor.Tint(
                domainGlow, DomainLit,
                Quantised((0.45f + 0.4f * bright) * Height) / Height);

            JujutsuHudAnchor.Tint(
                domainNotch, DomainLit,
                Quantised(Mathf.Lerp(0.92f, 1f, bright) * Height) / Height);
        }

        /// <summary>
        /// Writes the value, receipt and strain labels, reformatting a string only when its
        /// displayed integer changes.
        /// </summary>
        private void DrawRow(CursedEnergyController energy, float current, float now)
        {
            JujutsuHudAnchor.Shown(valueLabel, !blind);
            if (!blind)
            {
                // Rounded up, so 0.2 energy left reads as 1 instead of 0.
                int whole = Mathf.CeilToInt(current);

                if (whole != valueDrawn)
                {
                    valueDrawn = whole;
                    JujutsuHudAnchor.Set(valueLabel, whole.ToString(), ref valueShown);
                }
            }
            // The receipt shows while an episode is running and more than 0.5 has been spent.
            bool showDebt = authority && now < episodeUntil && episodeSpent > 0.5f;
            JujutsuHudAnchor.Shown(receiptLabel, showDebt);
            if (showDebt)
            {
                int spent = Mathf.CeilToInt(episodeSpent);
                if (spent != receiptDrawn)
                {
                    receiptDrawn = spent;
                    JujutsuHudAnchor.Set(receiptLabel, "-" + spent, ref receiptShown);
                }
                // Pops to 1.28 scale at the start of an episode and settles over 0.14 s, in steps
                // of 1/64.
                float flashScale = 1f + 0.28f * Envelope(now - episodeAt, 0.02f, 0.14f);

                JujutsuHudAnchor.Scaled(receiptLabel.rectTransform, Quantised(flashScale * 16f) / 16f);
                // Fades out over the last 0.3 s before the episode ends.
                float fade = Mathf.Min(1f, (episodeUntil - now) / 0.3f);
                JujutsuHudAnchor.Tint(
                    receiptLabel,
                    new Color(EmberHot.r, EmberHot.g, EmberHot.b, Quantised(fade * Height) / Height));
            }
            float multiplier = energy.StrainMultiplier;
            bool showStrain = authority && multiplier >= 1.05f;
            JujutsuHudAnchor.Shown(strainLabel, showStrain);
            if (!showStrain)
            {
                return;
            }
            // Rounded to tenths, so the label is reformatted only when the shown digit changes:
            // 1.26 becomes 13, shown as x1.3.
            int tenths = Mathf.FloorToInt(multiplier * 10f + 0.5f);
            if (tenths == strainDrawn)
            {
                return;
            }
            strainDrawn = tenths;
            JujutsuHudAnchor.Set(
                strainLabel, "x" + multiplier.ToString("0.0"), ref strainShown);
        }
    }
}
