/*
 * Describes one HUD strip entry as a plain value struct, with an icon, binding text, availability,
 * charge, stock, gauge and domain clock. The interface lets a character hand out entries by index,
 * from zero up to StripSlotCount.
 */
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>One entry of a character's skill strip on the HUD.</summary>
    internal struct JujutsuStripSlot
    {
        internal Sprite Icon;
        internal string Bind;
        internal string ShortName;
        internal Color Accent;
        internal bool Available;
        internal string OverlayText;
        internal float ChargeFraction;
        internal string StockText;
        internal float GaugeFraction;
        internal Color GaugeColour;
        internal JujutsuDomainClock Domain;
    }

    internal interface IJujutsuSkillStrip
    {
        int StripSlotCount { get; }
        JujutsuStripSlot GetStripSlot(int index);
    }
}
