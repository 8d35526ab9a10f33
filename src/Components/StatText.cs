using System.Globalization;

namespace GojoSatoruMod.Components
{
    // Number formatting and the game's colour styles for skill descriptions, plus the shared
    // rule sentences the survivors' texts append.
    internal static class StatText
    {
        /// <summary>
        /// A coefficient of 2.5 reads "250%".
        /// </summary>
        internal static string Percent(float coefficient)
        {
            return Number(coefficient * 100f) + "%";
        }

        /// <summary>
        /// The same arithmetic as Percent: 0.4 reads "40%".
        /// </summary>
        internal static string Fraction(float fraction)
        {
            return Number(fraction * 100f) + "%";
        }

        internal static string Metres(float value)
        {
            return Number(value) + "m";
        }

        /// <summary>
        /// No unit; callers add the "s" themselves.
        /// </summary>
        internal static string Seconds(float value)
        {
            return Number(value);
        }

        internal static string Number(float value)
        {
            // The invariant culture keeps "." as the decimal point on every locale. "0.##" drops
            // trailing zeros: 2 reads "2" and 1.234 reads "1.23".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// These wrap text in the game's own rich-text style tags.
        /// </summary>
        internal static string Damage(string text) => "<style=cIsDamage>" + text + "</style>";
        internal static string Utility(string text) => "<style=cIsUtility>" + text + "</style>";
        internal static string Healing(string text) => "<style=cIsHealing>" + text + "</style>";
        internal static string Health(string text) => "<style=cIsHealth>" + text + "</style>";
        internal static string Sub(string text) => "<style=cSub>" + text + "</style>";

        // The shared trailing sentence about cursed energy costs.
        internal static string EnergyRule()
        {
            return Sub("Energy grows with level; rapid spending briefly raises flat costs.");
        }

        // The domain's tap-to-sustain rule: the upkeep a second and how far it rises.
        internal static string SustainRule(float duration)
        {
            // Only the upkeep comes from DomainSustain; the x3 and x5 are written here. With
            // duration 8 the text says x3 after 8s and x5 after 16s.
            return Utility("Tap it") + " inside the " + Seconds(duration) + "s to keep it up past them for as long as the bar pays: " +
                Damage(Number(DomainSustain.UpkeepFor(duration)) + " Cursed Energy a second") +
                ", rising steadily to " + Number(3f) + " times that after " + Seconds(duration) +
                "s of rent and " + Number(5f) + " times after " + Seconds(2f * duration) +
                "s. A second tap takes that back; once the bar is paying, a tap closes it.";
        }

        // The wall rule: a domain's barrier blocks in both directions.
        internal static string WallsRule()
        {
            return Utility("Its barrier is a wall") + ": nothing inside gets out, nothing outside gets in, and no blow lands across it.";
        }

        // The pooling rule: touching allied domains expand each other up to x4.
        internal static string PoolingRule(bool walled)
        {
            return Utility("Touching allied domains expand each other's area") + ", up to x" + Number(4f) + ".";
        }
    }
}
