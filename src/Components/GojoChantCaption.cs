/*
 * Shows chant lines as a small pale card to the right of the crosshair, one card per HUD.
 * Initialize hooks HUD.Awake once, and after the game's own Awake runs, Build creates the card
 * under the jujutsu container, fully transparent, and adds it to a static list. Show and Dismiss
 * walk that list and prune destroyed captions, and only the caption whose HUD is watching the
 * given body reacts. Display sets the text, the border tint and a hold deadline. Update keeps
 * alpha at 1 until that deadline, then fades it to 0 over FadeSeconds.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    // The chant as readable words beside the reticle. The caption is a child of the HUD's
    // jujutsu container, created when the HUD wakes so it exists before anyone casts.
    internal sealed class GojoChantCaption : MonoBehaviour
    {
        /// <summary>
        /// Width and height of the square card in HUD units; after Padding on each side the words
        /// have 150 - 2*12 = 126 units each way.
        /// </summary>
        private const float Size = 150f;
        // Sits just right of the crosshair.
        private const float GapFromCrosshair = 140f;
        // Blank space kept between the text and the card's border in every direction.
        private const float Padding = 12f;
        /// <summary>
        /// Auto-sizing bounds: TextMeshPro shrinks the text from LargestText toward SmallestText
        /// until the wrapped line fits the padded area.
        /// </summary>
        private const float SmallestText = 13f;
        private const float LargestText = 46f;
        /// <summary>
        /// Once holdUntil has passed, alpha falls linearly to zero over this many seconds; 0.2 s
        /// past the deadline gives 1 - 0.2/0.4 = 0.5.
        /// </summary>
        private const float FadeSeconds = 0.4f;
        private const float BorderThickness = 2f;

        /// <summary>
        /// Guards Initialize so the HUD.Awake hook is added once, however often Initialize is
        /// called.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Built captions, one per HUD; For, Show and Dismiss drop entries whose object has been
        /// destroyed, and OnDestroy removes its own entry.
        /// </summary>
        private static readonly List<GojoChantCaption> live = new List<GojoChantCaption>(2);

        private RoR2.UI.HUD hud;
        private CanvasGroup group;
        private TextMeshProUGUI label;
        private Image background;
        private Image[] edges;
        /// <summary>
        /// Time.time until which the card stays fully opaque; Dismiss can pull it down to now to
        /// start the fade early.
        /// </summary>
        private float holdUntil;
        /// <summary>
        /// Static so the flag outlives any one HUD; it is handed by reference to
        /// JujutsuHudAnchor.Container.
        /// </summary>
        private static bool reportedAnchor;
        /// <summary>
        /// Cached for all captions once a font is found, so the search in CaptionFont repeats only
        /// while nothing has been found.
        /// </summary>
        private static TMP_FontAsset captionFont;
        private static bool reportedFonts;

        // ------------------------------------------------------------ attach

        internal static GojoChantCaption For(RoR2.UI.HUD hud)
        {
            // The loop walks backwards so that RemoveAt on a destroyed entry does not skip the
            // next one; the result is null when no caption was built for this HUD.
            if (!hud) return null;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                GojoChantCaption caption = live[i];
                if (!caption) { live.RemoveAt(i); continue; }
                if (caption.hud == hud) return caption;
            }
            return null;
        }

        internal RectTransform Card => transform as RectTransform;
        internal CanvasGroup Group => group;
        /// <summary>
        /// True while any part of the card is visible, including partway through the fade.
        /// </summary>
        internal bool Drawn => group && group.alpha > 0f;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;

            On.RoR2.UI.HUD.Awake += Attach;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, RoR2.UI.HUD hud)
        {
            // The game's Awake runs first so the HUD's children exist before the container is
            // looked up; a build failure is logged, not thrown, so the HUD still finishes waking.
            original.Invoke(hud);
            try { Build(hud); }
            catch (System.Exception ex) { Plugin.Log.LogError("chant caption: build failed ex=" + ex); }
        }

        private static void Build(RoR2.UI.HUD hud)
        {
            Transform parent = JujutsuHudAnchor.Container(hud, ref reportedAnchor);
            // Without a container no caption is made for this HUD, so it never enters live and
            // Show passes it by.
            if (!parent) return;

            GameObject obj = new GameObject("GojoChantCaption",
                new System.Type[] { typeof(RectTransform), typeof(CanvasGroup) });
            RectTransform card = (RectTransform)obj.transform;
            card.SetParent(parent, false);
            // The card is anchored at the parent's centre with a left-middle pivot, so its left
            // edge sits GapFromCrosshair right of centre and it grows rightward, vertically
            // centred.
            card.anchorMin = new Vector2(0.5f, 0.5f);
            card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0f, 0.5f);
            card.sizeDelta = new Vector2(Size, Size);
            card.anchoredPosition = new Vector2(GapFromCrosshair, 0f);

            GojoChantCaption caption = obj.AddComponent<GojoChantCaption>();
            caption.hud = hud;
            caption.group = obj.GetComponent<CanvasGroup>();
            // The card starts hidden and lets clicks pass through, so it never blocks HUD input.
            caption.group.alpha = 0f;
            caption.group.blocksRaycasts = false;
            caption.group.interactable = false;

            // A full-size fill added before the bars and the text; as an earlier sibling it is
            // drawn beneath them.
            caption.background = Fill(card, "Background", new Color(0.97f, 0.96f, 0.94f, 0.94f));

            // Four edge bars that carry the technique's colour while a line is shown.
            caption.edges = new Image[]
            {
                Bar(card, "Top",    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, BorderThickness)),
                Bar(card, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, BorderThickness)),
                Bar(card, "Left",   new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(BorderThickness, 0f)),
                Bar(card, "Right",  new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(BorderThickness, 0f)),
            };

            // Text starts at LargestText; the auto-sizing set below lets long lines shrink to
            // SmallestText.
            caption.label = JujutsuHudAnchor.Text(card, "Line", LargestText, new Color(0.07f, 0.06f, 0.09f));
            caption.label.alignment = TextAlignmentOptions.Center;
            caption.label.enableAutoSizing = true;
            caption.label.fontSizeMin = SmallestText;
            caption.label.fontSizeMax = LargestText;
            // Padding on every side keeps the words off the border.
            caption.label.enableWordWrapping = true;
            // The label's corners are pulled Padding units inward from its anchors on every side.
            RectTransform textRect = (RectTransform)caption.label.transform;
            textRect.offsetMin = new Vector2(Padding, Padding);
            textRect.offsetMax = new Vector2(-Padding, -Padding);
            // Italic with light letter spacing.
            caption.label.fontStyle = FontStyles.Italic;
            caption.label.characterSpacing = 6f;
            // When no font asset is found, the label keeps the font that JujutsuHudAnchor.Text
            // gave it.
            TMP_FontAsset font = CaptionFont();
            if (font) caption.label.font = font;

            // The caption is registered only after every part is built, so a build that throws
            // leaves nothing in live.
            live.Add(caption);
        }

        // Picks a loaded font by name fragments in order of preference, falling back to the
        // HUD anchor's font, and logs the choice and the loaded fonts once.
        private static TMP_FontAsset CaptionFont()
        {
            // A cached font ends the search at once.
            if (captionFont) return captionFont;

            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Fragments are tried in this order, and for each one the first asset whose lowercased
            // name contains it wins, so a name with "italic" beats one with only "serif".
            string[] wanted = { "italic", "serif", "bombardier" };
            // The outer loop stops as soon as a fragment has matched.
            for (int w = 0; w < wanted.Length && !captionFont; w++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] && !string.IsNullOrEmpty(all[i].name)
                        && all[i].name.ToLowerInvariant().Contains(wanted[w]))
                    {
                        captionFont = all[i];
                        break;
                    }
                }
            }
            if (!captionFont) captionFont = JujutsuHudAnchor.Font();

            // The list of loaded fonts is logged on the first call only, even if later calls
            // search again.
            if (!reportedFonts)
            {
                reportedFonts = true;
                System.Text.StringBuilder loaded = new System.Text.StringBuilder();
                for (int i = 0; i < all.Length; i++)
                {
                    if (!all[i] || string.IsNullOrEmpty(all[i].name)) continue;
                    if (loaded.Length > 0) loaded.Append(", ");
                    loaded.Append(all[i].name);
                }
                Plugin.Log.LogInfo("chant caption: font=" + (captionFont ? captionFont.name : "none")
                    + " loaded=[" + (loaded.Length > 0 ? loaded.ToString() : "none") + "]");
            }
            return captionFont;
        }

        /// <summary>
        /// Creates a child image stretched over the whole parent with zero offsets; it ignores
        /// raycasts so input passes through it.
        /// </summary>
        private static Image Fill(RectTransform parent, string name, Color colour)
        {
            GameObject obj = new GameObject(name, new System.Type[] { typeof(RectTransform) });
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Image image = obj.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        // A border segment: a full-edge anchored rect with a fixed thickness.
        private static Image Bar(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
        {
            GameObject obj = new GameObject(name, new System.Type[] { typeof(RectTransform) });
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // With a centre pivot and zero position each bar is centred on its edge line, so half
            // of BorderThickness lies outside the card; the zero size along the edge makes the bar
            // span the full side.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            Image image = obj.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        // ------------------------------------------------------------ display

        // Shows the line only on the caster's own HUD.
        internal static void Show(CharacterBody body, string line, Color tint, float hold)
        {
            // A missing body or an empty line returns at once, so such a call never re-shows or
            // changes the card.
            if (!body || string.IsNullOrEmpty(line)) return;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                GojoChantCaption caption = live[i];
                if (!caption) { live.RemoveAt(i); continue; }
                // Every caption is offered the line; Display keeps it only on the HUD that watches
                // this body.
                caption.Display(body, line, tint, hold);
            }
        }

        // Starts the fade at once on the caster's own HUD.
        internal static void Dismiss(CharacterBody body)
        {
            if (!body) return;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                GojoChantCaption caption = live[i];
                if (!caption) { live.RemoveAt(i); continue; }
                // Min never pushes a deadline that has already passed later; Update fades from
                // this moment.
                if (caption.Follows(body)) caption.holdUntil = Mathf.Min(caption.holdUntil, Time.time);
            }
        }

        private bool Follows(CharacterBody body)
        {
            // True only when this HUD's target object is the body's own GameObject.
            return hud && hud.targetBodyObject && body
                && hud.targetBodyObject == body.gameObject;
        }

        private void Display(CharacterBody body, string line, Color tint, float hold)
        {
            if (!Follows(body) || !label) return;

            label.text = line;
            if (edges != null)
            {
                // A darker shade of the tint for the border.
                Color rim = Color.Lerp(tint, Color.black, 0.25f);
                for (int i = 0; i < edges.Length; i++) if (edges[i]) edges[i].color = rim;
            }
            // The hold is at least 0.1 s, so a zero or negative value still shows the line briefly
            // before it fades.
            holdUntil = Time.time + Mathf.Max(0.1f, hold);
            // Setting alpha to 1 restarts any fade already in progress.
            if (group) group.alpha = 1f;
        }

        private void Update()
        {
            // A hidden card does no work; once alpha reaches 0, only Display brings it back.
            if (!group || group.alpha <= 0f) return;
            float past = Time.time - holdUntil;
            if (past <= 0f) { group.alpha = 1f; return; }
            // 0.3 s past the deadline gives 1 - 0.3/0.4 = 0.25; at 0.4 s or later alpha clamps to
            // 0 and the check above stops further updates.
            group.alpha = Mathf.Clamp01(1f - past / FadeSeconds);
        }

        private void OnDestroy()
        {
            // Keeps the static list from holding a destroyed caption.
            live.Remove(this);
        }
    }
}
