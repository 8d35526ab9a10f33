/*
 * Adds a small readout to each HUD when it wakes and keeps it current every frame from the HUD's
 * target body. Initialize hooks HUD.Awake once, and Attach lets the game's Awake run before Build
 * creates the panel, which starts hidden. Build also clears entries for destroyed readouts from a
 * static map keyed by HUD instance id, then registers the new one. Update shows or hides the
 * content and rewrites the label only when the text from Describe changes. For, Root and Drawn let
 * other code find a HUD's readout and tell whether it is showing.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Mahoraga's adaptation readout above the health bar: how many times his wheel has turned
    /// and whether World-Cutting Slash is open, or the worn wheel's turns while it is worn.
    /// Shown only while the HUD's body has one or the other.
    /// </summary>
    internal sealed class MahoragaHud : MonoBehaviour
    {
        private const float Width = 220f;
        private const float Height = 24f;
        /// <summary>
        /// The pivot sits at the bottom and the anchor at the parent's top-left corner, so Lift
        /// places the readout's bottom edge 8 units above the parent's top.
        /// </summary>
        private const float Lift = 8f;
        private static readonly Color PlateInk = new Color(0.027f, 0.016f, 0.043f, 0.88f);

        private static bool hooked;
        /// <summary>
        /// Shared by every Build call and handed by reference to JujutsuHudAnchor.FindLeft.
        /// </summary>
        private static bool reportedAnchor;
        /// <summary>
        /// Keyed by HUD instance id. A value can become a destroyed Unity object, and For and Build
        /// drop such entries.
        /// </summary>
        private static readonly Dictionary<int, MahoragaHud> byHud = new Dictionary<int, MahoragaHud>();
        /// <summary>
        /// A reused scratch list, so stale keys are gathered first and removed afterwards instead
        /// of changing byHud while it is being enumerated.
        /// </summary>
        private static readonly List<int> deadHuds = new List<int>();

        private HUD hud;
        private GameObject content;
        private CanvasGroup group;
        private TextMeshProUGUI label;
        private string shown;
        private bool built;

        internal RectTransform Root => transform as RectTransform;

        /// <summary>
        /// True only once Build has finished and Update is currently showing text.
        /// </summary>
        internal bool Drawn => built
                               && group
                               && group.alpha > 0f
                               && content
                               && content.activeSelf;

        /// <summary>
        /// Returns null for a missing HUD, for one with no entry, or for one whose readout was
        /// destroyed; that last case also removes the stale entry.
        /// </summary>
        internal static MahoragaHud For(HUD hud)
        {
            if (!hud)
            {
                return null;
            }
            int id = hud.GetInstanceID();
            MahoragaHud readout;
            if (byHud.TryGetValue(id, out readout))
            {
                if (readout)
                {
                    return readout;
                }
                byHud.Remove(id);
            }
            return null;
        }

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            original(self);
            // Because the original runs first, the HUD's own Awake has finished before Build
            // searches it for an anchor.
            if (!self)
            {
                return;
            }
            // A failed build is logged, and the HUD goes on without the readout.
            try
            {
                Build(self);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("mahoraga hud: build failed ex=" + ex);
            }
        }

        private static void Build(HUD hud)
        {
            Transform parent = JujutsuHudAnchor.FindLeft(hud, ref reportedAnchor);
            // When no anchor is found, nothing is built or registered, so For returns null for
            // this HUD.
            if (!parent)
            {
                return;
            }
            GameObject host = new GameObject("MahoragaAdaptationReadout", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)host.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0f);
            rt.sizeDelta = new Vector2(Width, Height);
            rt.anchoredPosition = new Vector2(0f, Lift);

            MahoragaHud readout = host.AddComponent<MahoragaHud>();
            readout.hud = hud;
            readout.group = host.GetComponent<CanvasGroup>();
            readout.group.blocksRaycasts = false;
            readout.group.interactable = false;
            // The panel starts invisible and never blocks raycasts; Update decides when it shows.
            readout.group.alpha = 0f;

            readout.content = new GameObject("Content", typeof(RectTransform));
            RectTransform inner = (RectTransform)readout.content.transform;
            inner.SetParent(rt, false);
            inner.anchorMin = Vector2.zero;
            inner.anchorMax = Vector2.one;
            inner.offsetMin = Vector2.zero;
            inner.offsetMax = Vector2.zero;
            JujutsuHudAnchor.Fill(inner, "Plate", PlateInk, 0f);
            // The icon is a square of Height - 4 = 20 units placed 2 units in, spanning 2 to 22.
            // The label's left offset of Height + 2 = 26 keeps the text clear of it.
            GameObject icon = JujutsuHudAnchor.Box(inner, "Wheel", MahoragaAssets.Brass,
                new Vector2(0f, 0.5f), new Vector2(Height - 4f, Height - 4f), new Vector2(2f, 0f));
            icon.GetComponent<Image>().sprite = MahoragaAssets.AdaptIcon;
            readout.label = JujutsuHudAnchor.Text(inner, "Turns", 14f, MahoragaAssets.Brass);
            readout.label.rectTransform.offsetMin = new Vector2(Height + 2f, 0f);
            readout.label.alignment = TextAlignmentOptions.Left;
            readout.content.SetActive(false);
            // Update checks this flag and disables a readout that Build did not complete.
            readout.built = true;

            deadHuds.Clear();
            foreach (KeyValuePair<int, MahoragaHud> pair in byHud)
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
            // Registering the same HUD again overwrites its earlier entry.
            byHud[hud.GetInstanceID()] = readout;
            Plugin.Log.LogInfo("mahoraga hud: built pos=" + rt.anchoredPosition + " size=" + rt.sizeDelta);
        }

        private void Update()
        {
            if (!built)
            {
                // Disabling the component stops further Update calls on it.
                enabled = false;
                return;
            }
            GameObject target = hud ? hud.targetBodyObject : null;
            CharacterBody holder = target ? target.GetComponent<CharacterBody>() : null;
            string text = holder ? Describe(holder) : null;
            bool showing = text != null;
            // SetActive is called only when visibility actually changes.
            if (content.activeSelf != showing)
            {
                content.SetActive(showing);
            }
            group.alpha = showing ? 1f : 0f;
            // The TextMeshPro text is assigned only when the string differs from the last one
            // shown.
            if (showing && text != shown)
            {
                shown = text;
                label.text = text;
            }
        }

        // The worn wheel first, else the holder's own Mahoraga; null when there is neither.
        private static string Describe(CharacterBody holder)
        {
            // A worn wheel takes precedence over any living Mahoraga.
            if (MahoragaWornWheel.IsWorn(holder))
            {
                return "WHEEL  " + MahoragaWornWheel.TurnsOf(holder) + " turns";
            }

            // Returns the first living Mahoraga whose master is owned by the holder's master. With
            // 3 turns and adaptation open, the text reads "MAHORAGA  3/" followed by Ceiling and "
            // SLASH".
            for (int i = 0; i < MahoragaAdaptation.Living.Count; i++)
            {
                MahoragaAdaptation shikigami = MahoragaAdaptation.Living[i];
                CharacterBody body = shikigami ? shikigami.GetComponent<CharacterBody>() : null;
                CharacterMaster master = body ? body.master : null;
                if (master && master.minionOwnership && holder.master && master.minionOwnership.ownerMaster == holder.master)
                {
                    int turns = MahoragaAdaptation.TurnsOf(body);
                    return "MAHORAGA  " + turns + "/" + MahoragaAdaptation.Ceiling
                        + (MahoragaAdaptation.IsAdapted(body) ? "  SLASH" : string.Empty);
                }
            }

            // Null makes Update hide the readout.
            return null;
        }
    }
}
