using System;
using System.Collections.Generic;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace GojoSatoruMod.Components
{
    // A row of up to five skill boxes lifted above the HUD's own skill icons.
    //
    // It pivots at its right edge, so it grows only leftward as slots are
    // added. It is a group of five permanent boxes rather than a cloned skill
    // icon, each with room for a charge, a stock count and a cooldown gauge.
    internal sealed class JujutsuSkillStrip : MonoBehaviour
    {
        const int Capacity = 5;
        const float Size = 58f;
        const float Gap = 7f;
        const float LiftAboveSkills = 150f;
        internal const float TopEdge = 208f;
        internal const float SlotCentre = 179f;
        internal const float FullWidth = 188f;

        static bool hooked;
        static bool reportedAnchor;

        HUD hud;
        RectTransform root;
        SlotView[] views;
        CanvasGroup group;

        // RectTransform of the strip's root.
        internal RectTransform Root { get { return root; } }

        // Whether the slot at `index` has a built, active view to read. A box
        // is not guaranteed to be active every frame, so this and the other
        // accessors below all return null on a missing slot rather than
        // throwing.
        bool IsLive(int index)
        {
            return views != null &&
                   index >= 0 && index < views.Length &&
                   views[index] != null &&
                   views[index].Root != null &&
                   views[index].Root.activeSelf;
        }

        internal RectTransform SlotRect(int index)
        {
            return IsLive(index)
                ? (RectTransform)views[index].Root.transform
                : null;
        }

        // The label under the slot box at `index`, or null when the slot is
        // not built or has no label.
        internal RectTransform SlotNameRect(int index)
        {
            return IsLive(index) && views[index].Name != null
                ? views[index].Name.rectTransform
                : null;
        }

        // The cooldown gauge back under the slot box at `index`, or null when
        // the slot is not built, the gauge back is unassigned, or the gauge is
        // not currently shown.
        internal RectTransform SlotGaugeRect(int index)
        {
            if (!IsLive(index)) return null;
            SlotView view = views[index];
            if (view.GaugeBack == null || !view.GaugeBack.gameObject.activeSelf) return null;
            return view.GaugeBack.rectTransform;
        }

        // The clock ring of the slot at `index`, or null when the slot is not
        // built, the clock is unassigned, or the clock is not currently
        // enabled.
        internal RectTransform SlotClockRect(int index)
        {
            if (!IsLive(index)) return null;
            SlotView view = views[index];
            if (view.Clock == null || !view.Clock.enabled) return null;
            return view.Clock.rectTransform;
        }

        // The bind label currently drawn on slot `index`, or null when not
        // built.
        internal string SlotBind(int index)
        {
            return IsLive(index) ? views[index].BindDrawn : null;
        }

        // The RectTransform of a live slot showing `bind`, counted from the
        // right: the match after `skip` others, or the last one found when
        // there are fewer. `matches` reports how many slots show that bind.
        internal RectTransform SlotDrawnWith(string bind, int skip, out int matches)
        {
            matches = 0;
            RectTransform match = null;
            if (string.IsNullOrEmpty(bind) || views == null) return null;
            // A negative skip behaves as 0, which returns the rightmost match.
            skip = Mathf.Max(0, skip);
            for (int i = views.Length - 1; i >= 0; i--)
            {
                if (!IsLive(i) || !string.Equals(views[i].BindDrawn, bind, StringComparison.Ordinal)) continue;
                // The scan runs right to left, and `match` keeps being replaced while `matches` is
                // at most `skip`. With three matches and skip 1 it ends on the second from the
                // right. With skip 5 and two matches it ends on the leftmost. `matches` still
                // counts every one.
                if (matches <= skip)
                    match = (RectTransform)views[i].Root.transform;
                matches++;
            }
            return match;
        }

        internal static void Initialize()
        {
            // Without this guard, a second call would add Attach again and build two strips on
            // every HUD.
            if (hooked) return;
            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        static void Attach(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            // The HUD's own Awake runs first, so its hierarchy exists before the anchor is looked
            // up.
            orig(self);
            if (self == null) return;
            // A failure here has to leave the rest of the HUD working rather
            // than unwinding RoR2's Awake.
            try { Build(self); }
            catch (Exception ex)
            { Plugin.Log.LogError("skill strip: build failed ex=" + ex); }
        }

        static void Build(HUD hud)
        {
            Transform anchor = JujutsuHudAnchor.Find(hud, ref reportedAnchor);
            if (anchor == null) return;

            GameObject go = new GameObject("JujutsuSkillStrip", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(anchor, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            // Five slots wide at build. Update replaces this every frame with the width of the
            // visible slots.
            rt.sizeDelta = new Vector2(318f, Size);
            rt.anchoredPosition = new Vector2(0f, LiftAboveSkills);

            CanvasGroup canvasGroup = go.GetComponent<CanvasGroup>();
            // The strip never takes pointer input from the HUD beneath it. It stays invisible
            // until Update finds slots to show.
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            canvasGroup.alpha = 0f;

            JujutsuSkillStrip strip = go.AddComponent<JujutsuSkillStrip>();
            strip.group = canvasGroup;
            strip.hud = hud;
            strip.root = rt;
            strip.views = new SlotView[Capacity];
            for (int i = 0; i < Capacity; i++)
                strip.views[i] = strip.BuildSlot(rt, i);

            Remember(hud, strip);
            Plugin.Log.LogInfo(string.Format("skill strip: built slots={0}", Capacity));
        }

        SlotView BuildSlot(RectTransform parent, int index)
        {
            SlotView view = new SlotView();
            GameObject go = new GameObject("Slot" + index.ToString(), typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(Size, Size);
            view.Root = go;

            view.Frame = JujutsuHudAnchor.Fill(rt, "Frame", Color.white, 3f);
            JujutsuHudAnchor.Fill(rt, "Background", new Color(0.02f, 0.01f, 0.03f, 0.95f), 0f);
            view.Icon = JujutsuHudAnchor.Fill(rt, "Icon", Color.white, -4f);
            view.Icon.preserveAspect = true;
            view.Dim = JujutsuHudAnchor.Fill(rt, "Dim", new Color(0f, 0f, 0f, 0.6f), -4f);
            view.Charge = JujutsuHudAnchor.Bar(rt, "Charge", new Vector2(0f, 1f), 52f, 3f, -4f);
            view.Overlay = JujutsuHudAnchor.Text(rt, "Overlay", 22f, Color.white);
            view.Overlay.alignment = TextAlignmentOptions.Center;

            // The domain clock: a ring filled radially from the top, with a
            // spark riding its edge and a readout in the centre.
            view.Clock = JujutsuHudAnchor.Fill(rt, "DomainClock", Color.white, 4f);
            view.Clock.sprite = JujutsuHudSprites.Ring("JujutsuHudClockRing", 66, 4);
            view.Clock.type = Image.Type.Filled;
            view.Clock.fillMethod = Image.FillMethod.Radial360;
            view.Clock.fillOrigin = (int)Image.Origin360.Top;
            // Filling counter-clockwise from the top is what the spark angle in ApplyClock
            // assumes.
            view.Clock.fillClockwise = false;
            // The clock starts disabled, so SlotClockRect returns null until a domain phase turns
            // it on.
            view.Clock.enabled = false;

            view.ClockSpark = JujutsuHudAnchor.Bar(rt, "DomainClockSpark", new Vector2(0.5f, 0.5f), 18f, 18f, 0f);
            view.ClockSpark.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            view.ClockSpark.sprite = JujutsuHudSprites.Glow();
            view.ClockSpark.enabled = false;

            view.ClockText = JujutsuHudAnchor.Text(rt, "DomainClockText", 22f, CursedEnergyBar.DomainLit);
            view.ClockText.alignment = TextAlignmentOptions.Center;
            view.ClockText.fontStyle = FontStyles.Bold | FontStyles.Italic;
            view.ClockText.enableAutoSizing = true;
            view.ClockText.fontSizeMin = 11f;
            view.ClockText.fontSizeMax = 22f;
            view.ClockText.rectTransform.offsetMin = new Vector2(3f, 0f);
            view.ClockText.rectTransform.offsetMax = new Vector2(-3f, 0f);
            view.ClockText.enabled = false;

            view.StockBox = JujutsuHudAnchor.Box(rt, "StockBox", new Color(0f, 0f, 0f, 0.82f),
                                                 new Vector2(1f, 1f), new Vector2(40f, 16f), new Vector2(-2f, -2f));
            view.Stock = JujutsuHudAnchor.Text((RectTransform)view.StockBox.transform, "Stock", 11f, Color.white);
            view.Stock.alignment = TextAlignmentOptions.Center;

            GameObject bindBox = JujutsuHudAnchor.Box(rt, "BindBox", new Color(0f, 0f, 0f, 0.9f),
                                                      new Vector2(0f, 0f), new Vector2(31f, 19f), new Vector2(2f, 2f));
            view.Bind = JujutsuHudAnchor.Text((RectTransform)bindBox.transform, "Bind", 14f, Color.white);
            view.Bind.alignment = TextAlignmentOptions.Center;

            view.Name = JujutsuHudAnchor.Text(rt, "Name", 11f, new Color(0.9f, 0.94f, 1f, 1f));
            view.Name.alignment = TextAlignmentOptions.Center;
            view.Name.enableAutoSizing = true;
            view.Name.fontSizeMin = 7f;
            view.Name.fontSizeMax = 11f;
            RectTransform nameRect = view.Name.rectTransform;
            nameRect.anchorMin = new Vector2(0f, 0f);
            nameRect.anchorMax = new Vector2(1f, 0f);
            nameRect.pivot = new Vector2(0.5f, 1f);
            // With stretched horizontal anchors, this makes the label 7 wider than the box and 14
            // tall. It hangs 4 below the box from its top edge.
            nameRect.sizeDelta = new Vector2(7f, 14f);
            nameRect.anchoredPosition = new Vector2(0f, -4f);

            view.GaugeBack = JujutsuHudAnchor.Bar(rt, "GaugeBack", new Vector2(0f, 0f), Size, 4f, 0f);
            view.GaugeBack.color = new Color(0.05f, 0.06f, 0.09f, 0.85f);
            view.GaugeBack.rectTransform.anchoredPosition = new Vector2(0f, -20f);
            // The fill is a child of the back, so hiding the back hides the fill as well. Apply
            // sets its width from the fraction.
            view.Gauge = JujutsuHudAnchor.Bar((RectTransform)view.GaugeBack.transform, "GaugeFill", new Vector2(0f, 0f), Size, 4f, 0f);
            return view;
        }

        // The HUD a strip belongs to, found by id rather than by a field on
        // the MonoBehaviour.
        static readonly Dictionary<int, JujutsuSkillStrip> byHud = new Dictionary<int, JujutsuSkillStrip>();
        // Reused across every Remember; cleared at the start each call.
        static readonly List<int> deadHuds = new List<int>();

        internal static JujutsuSkillStrip For(HUD hud)
        {
            if (hud == null) return null;
            int id = hud.GetInstanceID();
            JujutsuSkillStrip strip;
            if (byHud.TryGetValue(id, out strip))
            {
                // Unity's null check is also true for a destroyed strip, and such an entry is
                // dropped on lookup.
                if (strip != null) return strip;
                byHud.Remove(id);
            }
            return null;
        }

        // HUDs that die during the session only sit in the table until the
        // next Remember, so each Remember also prunes the dead entries it
        // finds. Cheap because Remember runs once per HUD spawn.
        static void Remember(HUD hud, JujutsuSkillStrip strip)
        {
            deadHuds.Clear();
            foreach (KeyValuePair<int, JujutsuSkillStrip> entry in byHud)
                if (entry.Value == null) deadHuds.Add(entry.Key);
            for (int i = 0; i < deadHuds.Count; i++) byHud.Remove(deadHuds[i]);
            byHud[hud.GetInstanceID()] = strip;
        }

        // Built once per HUD, one box per slot, and never rebuilt: nothing is
        // instantiated or reparented later. Each slot turns its own box on and
        // off to match what the body holds.
        sealed class SlotView
        {
            internal GameObject Root;
            internal Image Frame;
            internal Image Icon;
            internal Image Dim;
            internal Image Charge;
            internal Image GaugeBack;
            internal Image Gauge;
            internal TextMeshProUGUI Overlay;
            internal TextMeshProUGUI Bind;
            internal TextMeshProUGUI Name;
            internal TextMeshProUGUI Stock;
            internal GameObject StockBox;
            // The domain clock: a ring with a spark riding its edge and a
            // readout in the centre, shown only during a domain phase.
            internal Image Clock;
            internal Image ClockSpark;
            internal TextMeshProUGUI ClockText;
            // What the readout currently shows, so it is only formatted when
            // it actually changes.
            internal string ClockShown;
            // Which domain phase the view is showing, and since when.
            internal JujutsuDomainPhase PhaseDrawn;
            // Whether the sustain state was last drawn as armed, and since
            // when, for the flash on change.
            internal bool ArmedDrawn;
            // The bind the slot is currently drawn with, so SlotDrawnWith can
            // look the RectTransform back up.
            internal string BindDrawn;
            /// <summary>
            /// This matches no real readout, so the first draw always formats the text.
            /// </summary>
            internal int ClockDrawn = int.MinValue;
            /// <summary>
            /// Starting 10 s in the past puts both flashes well past plateau + fall, so nothing
            /// flashes on the first draw.
            /// </summary>
            internal float PhaseAt = -10f;
            internal float ArmedAt = -10f;
        }

        internal bool Drawn
        {
            get
            {
                return group != null && group.alpha > 0f && LiveSlots > 0;
            }
        }

        // How many slots are being shown.
        internal int LiveSlots
        {
            get
            {
                int n = 0;
                if (views == null) return 0;
                for (int i = 0; i < views.Length; i++)
                    if (IsLive(i)) n++;
                return n;
            }
        }

        const int ClockBorder = 4;
        const float ClockWarnSeconds = 3f;

        // Plateau-then-quadratic curve over [0, 1] output. Below the plateau
        // threshold the value holds at 1; past the plateau it decays as
        // (1 - progress)^2 over `fall` seconds and floors at 0. Shared by the
        // clock and the spark that rides its edge.
        static float Flash(float since, float plateau, float fall)
        {
            // Negative elapsed time gives no flash rather than a full one.
            if (since < 0f) return 0f;
            if (since < plateau) return 1f;
            // With plateau 0.033 and fall 0.3, at since 0.183 `left` is 0.5 and the result is
            // 0.25. Past plateau + fall it stays at 0.
            float left = 1f - (since - plateau) / fall;
            return left < 0f ? 0f : left * left;
        }

        // The last body this read from, and what it offered. The component
        // lookup allocates, so it runs once when the body changes instead of
        // every frame.
        GameObject cachedTarget;
        IJujutsuSkillStrip[] sources;

        void Update()
        {
            GameObject target = hud != null ? hud.targetBodyObject : null;
            if (target != cachedTarget)
            {
                cachedTarget = target;
                sources = target != null ? Order(target.GetComponents<IJujutsuSkillStrip>()) : null;
            }

            int wanted = 0;
            if (sources != null)
                for (int i = 0; i < sources.Length; i++)
                    if (sources[i] != null) wanted += Mathf.Max(0, sources[i].StripSlotCount);

            // Slots beyond the five boxes get no box. Order puts reverse cursed sources last, so
            // their slots are the first to be cut.
            int visible = Mathf.Min(wanted, views.Length);
            if (visible == 0)
            {
                // Deactivating the boxes makes IsLive false, so LiveSlots and Drawn report nothing
                // and every slot accessor returns null.
                if (group != null && group.alpha != 0f) group.alpha = 0f;
                // Deactivate the slot boxes themselves, not just the panel.
                for (int i = 0; i < views.Length; i++)
                    if (views[i].Root != null && views[i].Root.activeSelf) views[i].Root.SetActive(false);
                return;
            }

            if (group != null && group.alpha != 1f) group.alpha = 1f;
            // Three slots give 58 * 3 + 7 * 2 = 188, the value of FullWidth. Five slots give 318,
            // the width the strip is built with.
            float width = Size * visible + Gap * (visible - 1);
            Vector2 size = new Vector2(Mathf.Max(width, 1f), Size);
            if (root.sizeDelta != size) root.sizeDelta = size;

            for (int i = 0; i < views.Length; i++)
            {
                bool show = i < visible;
                if (views[i].Root.activeSelf != show) views[i].Root.SetActive(show);
                if (!show) continue;

                ((RectTransform)views[i].Root.transform).anchoredPosition =
                    new Vector2(-Size * (visible - 1 - i) - Gap * (visible - 1 - i), 0f);

                Apply(views[i], Resolve(i));
            }
        }

        // Reverse cursed technique sources go last, so their slots stand at
        // the right end of the row.
        static IJujutsuSkillStrip[] Order(IJujutsuSkillStrip[] found)
        {
            // With fewer than two sources there is nothing to reorder, and the array is returned
            // as given.
            if (found == null || found.Length < 2) return found;
            IJujutsuSkillStrip[] kept = new IJujutsuSkillStrip[found.Length];
            int n = 0;
            for (int i = 0; i < found.Length; i++)
                if (!(found[i] is JujutsuReverseCursed)) kept[n++] = found[i];
            for (int i = 0; i < found.Length; i++)
                if (found[i] is JujutsuReverseCursed) kept[n++] = found[i];
            return kept;
        }

        // The row as the body reports it, concatenated in order. A source
        // with several slots owns that many boxes next to each other.
        JujutsuStripSlot Resolve(int index)
        {
            if (sources == null) return default(JujutsuStripSlot);
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] == null) continue;
                int n = Mathf.Max(0, sources[i].StripSlotCount);
                // `index` has been reduced to the source's own numbering. With sources holding 2
                // and 3 slots, row index 3 becomes slot 1 of the second source.
                if (index < n) return sources[i].GetStripSlot(index);
                index -= n;
            }
            return default(JujutsuStripSlot);
        }

        static void Apply(SlotView view, JujutsuStripSlot slot)
        {
            JujutsuDomainClock clock = slot.Domain;
            bool domain = clock.Phase != JujutsuDomainPhase.None;
            // Rented counts as sustained even when Sustains is false.
            bool sustain = clock.Phase == JujutsuDomainPhase.Rented ||
                           (domain && clock.Sustains);
            // The frame takes its colour from the phase: the cool ember while
            // sustained, otherwise the slot's accent, faded during a domain
            // phase that is not sustained.
            JujutsuHudAnchor.Tint(view.Frame,
                     sustain ? CursedEnergyBar.EmberCool : slot.Accent,
                     domain && !sustain ? 0.3f : 0.9f);
            view.Icon.sprite = slot.Icon;
            view.Icon.enabled = view.Icon.sprite != null;
            // Desaturated when unavailable, so the slot still communicates
            // not-ready at a glance.
            view.Icon.color = slot.Available || domain
                ? Color.white
                : new Color(0.34f, 0.32f, 0.35f, 1f);
            // During a phase the dim darkens as the domain closes.
            bool cd = !domain && !string.IsNullOrEmpty(slot.OverlayText);
            view.Dim.enabled = cd || domain;
            JujutsuHudAnchor.Tint(view.Dim, Color.black,
                     domain ? Mathf.Round((0.56f + 0.30f * Mathf.Clamp01(clock.CloseProgress)) * 32f) / 32f
                            : 0.6f);
            view.Overlay.enabled = cd;
            if (cd) view.Overlay.text = slot.OverlayText;
            ApplyClock(view, slot);
            // Charge bar along the top edge.
            bool charging = slot.ChargeFraction >= 0f;
            view.Charge.enabled = charging;
            if (charging)
                view.Charge.rectTransform.sizeDelta =
                    new Vector2(52f * Mathf.Clamp01(slot.ChargeFraction), 3f);
            // Stock count in its own box at the top-right corner.
            bool stocked = !string.IsNullOrEmpty(slot.StockText);
            if (view.StockBox.activeSelf != stocked) view.StockBox.SetActive(stocked);
            if (stocked) view.Stock.text = slot.StockText;
            // The cooldown gauge under the box.
            bool gauged = slot.GaugeFraction >= 0f;
            if (view.GaugeBack.gameObject.activeSelf != gauged) view.GaugeBack.gameObject.SetActive(gauged);
            if (gauged)
            {
                view.Gauge.color = slot.GaugeColour;
                view.Gauge.rectTransform.sizeDelta =
                    new Vector2(Size * Mathf.Clamp01(slot.GaugeFraction), 4f);
            }

            view.Bind.text = slot.Bind ?? string.Empty;
            // Null is stored as empty, so SlotBind gives "" for a live unbound slot. SlotDrawnWith
            // rejects empty binds, so such slots never match.
            view.BindDrawn = slot.Bind ?? string.Empty;
            // While sustained, "SUSTAIN" replaces the skill's short name.
            view.Name.text = sustain ? "SUSTAIN" : (slot.ShortName ?? string.Empty);
        }

        // The domain clock: a ring whose fill follows the domain's own
        // fraction, a spark at the head of the fill, and a readout of the
        // remaining time, or of the per-second cost while rented.
        static void ApplyClock(SlotView view, JujutsuStripSlot slot)
        {
            JujutsuDomainClock clock = slot.Domain;
            float now = Time.time;
            if (clock.Phase != view.PhaseDrawn)
            {
                view.PhaseDrawn = clock.Phase;
                view.PhaseAt = now;
                // The rented readout keys ClockDrawn by rent per second and the countdown keys it
                // by tenths, so the same number can mean different text. Resetting it here forces
                // the readout to be reformatted whenever the phase changes.
                view.ClockDrawn = int.MinValue;
            }

            bool on = clock.Phase != JujutsuDomainPhase.None;
            JujutsuHudAnchor.Shown(view.Clock, on);
            JujutsuHudAnchor.Shown(view.ClockText, on);
            if (!on)
            {
                JujutsuHudAnchor.Shown(view.ClockSpark, false);
                // Clearing this means a phase entered with Sustains already true still counts as a
                // change and flashes.
                view.ArmedDrawn = false;
                return;
            }

            if (clock.Phase == JujutsuDomainPhase.Rented)
            {
                // The ring runs full and pulses while rented.
                view.ArmedDrawn = true;
                JujutsuHudAnchor.Shown(view.ClockSpark, false);
                // On entering the phase, hold a bright flash for a plateau and
                // then settle back quadratically to the resting ember.
                float popped = Flash(now - view.PhaseAt, 0.033f, 0.3f);
                // The sine rate of 6.2 makes one pulse roughly every second. The alpha then stays
                // between 0.6 and 1 before the flash is mixed in.
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 6.2f);
                JujutsuHudAnchor.Filled(view.Clock, 1f);
                JujutsuHudAnchor.Tint(view.Clock,
                         Color.Lerp(CursedEnergyBar.EmberHot, Color.white, popped),
                         Mathf.Round(Mathf.Lerp(0.6f + 0.4f * pulse, 1f, popped) * 32f) / 32f);
                // Say what the spend is — whole per second, so the number changes
                // only when the rent does instead of every frame.
                int perSecond = Mathf.Max(1, Mathf.RoundToInt(clock.Rent));
                if (perSecond != view.ClockDrawn)
                {
                    view.ClockDrawn = perSecond;
                    JujutsuHudAnchor.Set(view.ClockText, "-" + perSecond.ToString() + "<size=58%>/s</size>", ref view.ClockShown);
                }
                JujutsuHudAnchor.Tint(view.ClockText, CursedEnergyBar.EmberHot);
                JujutsuHudAnchor.Scaled(view.ClockText.rectTransform, Mathf.Round((1f + 0.35f * popped) * 16f) / 16f);
                return;
            }

            if (clock.Sustains != view.ArmedDrawn)
            {
                view.ArmedDrawn = clock.Sustains;
                view.ArmedAt = now;
            }
            // A flash when the sustain state changes.
            float fresh = Flash(now - view.ArmedAt, 0.033f, 0.28f);
            // In the last few seconds each whole second also flashes briefly.
            bool closing = clock.Seconds <= ClockWarnSeconds;
            float tell = Mathf.Max(fresh,
                closing ? Flash(Mathf.Ceil(clock.Seconds) - clock.Seconds, 0.03f, 0.2f) : 0f);
            Color hot = closing && clock.Sustains
                ? CursedEnergyBar.EmberHot
                : Color.Lerp(slot.Accent, Color.white, 0.78f);
            hot = Color.Lerp(hot,
                             clock.Sustains ? CursedEnergyBar.EmberHot : Color.white,
                             fresh);
            // The ring's fill, quantized to a 512th.
            float fill = Mathf.Round(clock.Fraction * 512f) / 512f;
            JujutsuHudAnchor.Filled(view.Clock, fill);
            JujutsuHudAnchor.Tint(view.Clock, hot, Mathf.Round((0.82f + 0.18f * tell) * 32f) / 32f);

            // The spark at the head of the fill, so the eye has one thing to
            // follow instead of the whole ring.
            bool ticking = fill > 0.004f && fill < 0.998f;
            JujutsuHudAnchor.Shown(view.ClockSpark, ticking);
            if (ticking)
            {
                // The angle is measured clockwise from the top; the point is
                // pushed out onto the square edge of the box and snapped to
                // half a pixel.
                float theta = (1f - fill) * Mathf.PI * 2f;
                float dx = Mathf.Sin(theta);
                float dy = Mathf.Cos(theta);
                // Dividing by the larger component projects the unit circle onto a square 31 units
                // from the centre on each side.
                float scale = 31f / Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
                Vector2 point = new Vector2(Mathf.Round(dx * scale * 2f) / 2f,
                                            Mathf.Round(dy * scale * 2f) / 2f);
                RectTransform rt = view.ClockSpark.rectTransform;
                if (rt.anchoredPosition != point) rt.anchoredPosition = point;
                JujutsuHudAnchor.Tint(view.ClockSpark, Color.Lerp(hot, Color.white, 0.6f),
                         Mathf.Round((0.8f + 0.2f * tell) * 32f) / 32f);
            }

            // The remaining time in whole seconds from ten up, and in tenths
            // below ten.
            int tenths = Mathf.CeilToInt(clock.Seconds * 10f);
            // The readout is keyed by one int in two ranges: 10 s and up store 1000 plus the whole
            // seconds, and below that the tenths. For example, 12.3 s gives tenths 123 and stores
            // 1012, drawn "12", while 4.21 s gives tenths 43, drawn "4.3". Tenths below 100 never
            // reach 1000, so the ranges cannot collide.
            int drawn = tenths >= 100 ? 1000 + Mathf.CeilToInt(clock.Seconds) : tenths;
            if (drawn != view.ClockDrawn)
            {
                view.ClockDrawn = drawn;
                JujutsuHudAnchor.Set(view.ClockText,
                        drawn >= 1000 ? (drawn - 1000).ToString()
                                      : (drawn / 10) + "." + (drawn % 10),
                        ref view.ClockShown);
            }
            JujutsuHudAnchor.Tint(view.ClockText, closing && clock.Sustains ? CursedEnergyBar.EmberHot : CursedEnergyBar.DomainLit);
            JujutsuHudAnchor.Scaled(view.ClockText.rectTransform, Mathf.Round((1f + 0.3f * tell) * 16f) / 16f);
        }
    }

}
