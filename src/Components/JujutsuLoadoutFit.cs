using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components;

/// <summary>
/// Keeps the mod's loadout buttons inside their rows when the loadout panel is too
/// narrow for them: each row's buttons are shrunk evenly to fit the room available,
/// and given back their original sizes when the mod's survivor is no longer shown.
/// </summary>
internal sealed class JujutsuLoadoutFit : MonoBehaviour
{
    /// <summary>Nothing is made narrower than this.</summary>
    private const float SmallestButton = 24f;

    /// <summary>
    /// This flag is static, so the Rebuild hook is added once per process however often Initialize
    /// runs.
    /// </summary>
    private static bool hooked;

    /// <summary>One log line per rebuild.</summary>
    private bool announce;

    private readonly List<HorizontalLayoutGroup> rows = new();
    private readonly List<Slot> slots = new();

    private bool dirty = true;
    private float panelWidth = float.NaN;

    /// <summary>True while the rows are being fitted; cleared by <see cref="Release"/>.</summary>
    private bool engaged;

    private VerticalLayoutGroup column;

    /// <summary>Hooks LoadoutPanelController.Rebuild so every rebuild attaches and re-fits.</summary>
    internal static void Initialize()
    {
        if (hooked) return;
        hooked = true;
        On.RoR2.UI.LoadoutPanelController.Rebuild += Attach;
    }

    private static void Attach(On.RoR2.UI.LoadoutPanelController.orig_Rebuild original,
        LoadoutPanelController self)
    {
        // The original Rebuild runs first so the new rows exist before the fit is marked dirty. A
        // failure is logged rather than thrown, so the rebuild itself still stands.
        original(self);
        try
        {
            var fit = self.GetComponent<JujutsuLoadoutFit>();
            // One component per panel, reused across rebuilds.
            if (!fit) fit = self.gameObject.AddComponent<JujutsuLoadoutFit>();
            fit.dirty = true;
            fit.announce = true;
        }
        catch (System.Exception error)
        {
            Plugin.Log.LogError("loadout fit: install failed ex=" + error);
        }
    }

    /// <summary>
    /// Fitted each frame, since the panel width and the buttons can change after
    /// the first measurement.
    /// </summary>
    private void LateUpdate()
    {
        if (!JujutsuOurSurvivors.ShowingOurs(this))
        {
            // Release runs once, on the first frame the mod's survivor is gone, then the component
            // stays idle.
            if (engaged)
                Release();
            return;
        }

        var panel = transform as RectTransform;
        float measured = panel ? panel.rect.width : 0f;

        // A width change alone triggers recollecting the rows and a fresh set of log lines.
        if (!dirty && !Mathf.Approximately(measured, panelWidth))
        {
            dirty = true;
            announce = true;
        }

        if (dirty)
        {
            rows.Clear();
            // Rows are collected including inactive ones, so rows that later become active are
            // fitted too.
            GetComponentsInChildren(true, rows);
            column = GetComponent<VerticalLayoutGroup>();
            panelWidth = measured;
            dirty = false;
            engaged = true;
        }

        float usable = measured
            - (column ? column.padding.horizontal : 0f);

        bool narrowed = false;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!row)
            {
                // A destroyed row forces the list to be rebuilt on the next frame.
                dirty = true;
                continue;
            }
            narrowed |= FitRow(row, usable);
        }

        // All rows log in the same frame, then logging stops until the next rebuild or width
        // change.
        if (narrowed)
            announce = false;
    }

    private bool FitRow(HorizontalLayoutGroup group, float fromPanel)
    {
        var strip = group.transform as RectTransform;
        if (!strip) return false;

        var band = strip.parent as RectTransform;
        float gaps = group.padding.horizontal;

        float stripRoom = strip.rect.width - gaps;
        float bandRoom = band ? band.rect.width - gaps : 0f;

        // The narrowest of the panel and of the row and its parent, where those have been laid out, is taken as the room.
        float room = fromPanel - gaps;
        // A width of 1 or less means the row has not been laid out yet, so it is ignored.
        if (stripRoom > 1f) room = Mathf.Min(room, stripRoom);
        if (band && bandRoom > 1f) room = Mathf.Min(room, bandRoom);
        if (room <= 1f) return false;

        slots.Clear();
        for (int i = 0; i < strip.childCount; i++)
        {
            var child = strip.GetChild(i).gameObject;
            if (!child.activeSelf || !child.GetComponent<HGButton>()) continue;

            var slot = child.GetComponent<Slot>();
            if (!slot) slot = child.AddComponent<Slot>();
            if (slot.Usable) slots.Add(slot);
        }

        if (slots.Count == 0)
            return false;

        // Example: room 300, spacing 4, five buttons give (300 - 16) / 5 = 56.8. The floor of
        // SmallestButton means a crowded row can still overflow.
        float drawn = Mathf.Max(SmallestButton,
            (room - group.spacing * (slots.Count - 1)) / slots.Count);

        bool moved = false;
        foreach (var slot in slots)
            moved |= slot.Apply(drawn);

        // FitRow returns true only when it logged, which is what ends the announcing in
        // LateUpdate.
        if (!announce)
            return false;

        Plugin.Log.LogInfo(
            $"loadout row: fit name={(band ? band.name : group.name)} " +
            $"buttons={slots.Count} asking={slots[0].Natural:0} " +
            $"room={room:0} container={stripRoom:0} row={bandRoom:0} " +
            $"panel={fromPanel - gaps:0} " +
            (moved ? $"drawn={drawn:0} shrunk=yes" : "shrunk=no"));

        return true;
    }

    /// <summary>Gives back the measured sizes when the mod stops fitting the rows.</summary>
    private void Release()
    {
        engaged = false;

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!row) continue;

            var strip = row.transform as RectTransform;
            if (!strip) continue;

            for (int j = 0; j < strip.childCount; j++)
            {
                var slot = strip.GetChild(j).GetComponent<Slot>();
                if (slot) slot.Restore();
            }
        }

        rows.Clear();
        dirty = true;
        panelWidth = float.NaN;
    }

    /// <summary>
    /// One button of a row: remembers its layout element's original sizes and
    /// applies the fitted width.
    /// </summary>
    internal sealed class Slot : MonoBehaviour
    {
        private LayoutElement element;
        private bool captured;

        private float minWidth;
        private float preferredWidth;
        private float minHeight;
        private float preferredHeight;

        /// <summary>The width last applied, or NaN when the original sizes are in place.</summary>
        private float applied = float.NaN;

        internal bool Usable
        {
            get { Capture(); return (bool)element; }
        }

        internal float Natural
        {
            get { Capture(); return preferredWidth; }
        }

        /// <summary>
        /// Measures the layout element once, at first use.
        /// </summary>
        private void Capture()
        {
            if (captured) return;
            captured = true;

            element = GetComponent<LayoutElement>();
            if (!element) return;

            minWidth = element.minWidth;
            preferredWidth = element.preferredWidth;
            minHeight = element.minHeight;
            preferredHeight = element.preferredHeight;
        }

        /// <summary>
        /// <paramref name="size"/> is the width every button in the row is fitted
        /// to, so they stay identical. Returns whether the button was made smaller.
        /// </summary>
        internal bool Apply(float size)
        {
            Capture();
            if (!element) return false;

            // A button is never drawn wider than its own preferred width.
            float width = Mathf.Min(size, preferredWidth);
            // An unchanged width skips rewriting the layout element.
            if (width == applied)
                return width < preferredWidth;

            applied = width;

            if (width >= preferredWidth)
            {
                Write(minWidth, preferredWidth, minHeight, preferredHeight);
                return false;
            }

            // Height is set to the same value as width, so shrunk buttons stay square.
            Write(width, width, width, width);
            return true;
        }

        internal void Restore()
        {
            Capture();
            // Nothing is written back unless a width was applied.
            if (!element || float.IsNaN(applied)) return;

            applied = float.NaN;
            Write(minWidth, preferredWidth, minHeight, preferredHeight);
        }

        private void Write(float min, float preferred, float minTall, float preferredTall)
        {
            element.minWidth = min;
            element.preferredWidth = preferred;
            element.minHeight = minTall;
            element.preferredHeight = preferredTall;
        }
    }
}
