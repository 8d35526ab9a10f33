using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.Guide
{
    // What a survivor authors for its energy page: `Pays` names the ways the
    // bar refills, `Spends` the techniques with their prices. Only the prices
    // are shown as numbers; a way back is shown by name.
    internal sealed class GuideEnergy
    {
        /// <summary>
        /// Names only, in call order. Pay drops null or empty names, so Count counts only named
        /// ways back, and that count decides where the refill card points.
        /// </summary>
        internal readonly List<string> Pays = new List<string>();
        internal readonly List<string> Spends = new List<string>();
        /// <summary>
        /// Set by SpendShare or by a written price containing '%', and never cleared. Read together
        /// with Domain to decide whether the bar card explains % prices.
        /// </summary>
        internal bool SharesSaid = false;

        internal static GuideEnergy Of() => new GuideEnergy();

        // A way the bar refills, by name; the amount is not shown.
        internal GuideEnergy Pay(string what, float amount) { if (!string.IsNullOrEmpty(what)) Pays.Add(what); return this; }

        // Flat-cost technique, authored price (GuideText.Number formats).
        internal GuideEnergy Spend(string what, float amount) { Spends.Add(what + " " + GuideText.Number(amount)); return this; }

        // Share-cost technique: the authored fraction IS the share a player
        // pays.
        internal GuideEnergy SpendShare(string what, float fraction) { Spends.Add(what + " " + GuideText.Share(GuideShared.Whole(fraction))); SharesSaid = true; return this; }

        // A price paid each second.
        internal GuideEnergy SpendPerSecond(string what, float perSecond) { Spends.Add(what + " " + GuideText.Energy(perSecond) + " a second"); return this; }

        // A price already written out; one with a '%' counts as a share.
        internal GuideEnergy Spend(string what, string price) { Spends.Add(what + " " + price); if (price != null && price.IndexOf('%') >= 0) SharesSaid = true; return this; }

        // Where the refill card points when there are ways back.
        internal GuideEnergy PaysOn(GuideTarget target) { PaysAt = target; return this; }

        /// <summary>
        /// Used only while Pays is non-empty; otherwise the refill card points at the bar's value.
        /// </summary>
        internal GuideTarget PaysAt = GuideTarget.Skill(SkillSlot.Primary);
        internal bool Domain = true;

        // A survivor without a domain: the bar card then names % prices only
        // when a share was said.
        internal GuideEnergy NoDomain() { Domain = false; return this; }
    }
}
