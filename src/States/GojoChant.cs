using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// The spoken sentence that winds a technique up before it fires.
    ///
    /// Each line is timed, captioned and voiced; the bar is charged per line,
    /// and the finished lines make up the tier that scales the technique.
    /// </summary>
    internal sealed class GojoChant
    {
        internal const float MaximumOutputBonus = 0.5f;
        internal const float PurpleOutputBonus = 0.5f;
        internal const float PurpleSizeBonus = 0.3f;
        internal const float PurpleSpeedBonus = 0.4f;
        internal const float OrbSizeBonus = 0.3f;
        internal const float VowLockDuration = 10f;

        // When the first line of each sentence is spoken.
        internal const float PurpleFirstLine = 0.30f;
        internal const float OrbFirstLine = 0.60f;

        // When each sentence's vow binds, and how long it runs.
        internal const float PurpleVowStart = 2.56f;
        internal const float PurpleVowDuration = 3.56f;
        internal const float PurpleHoldCeiling = 3.7f;
        internal const float RedVowStart = 1.92f;
        internal const float RedVowDuration = 3f;
        internal const float BlueVowStart = 2.27f;
        internal const float BlueVowDuration = 3.6f;

        /// <summary>
        /// Times are in seconds of state age and must rise line by line, since LinesDueBy and
        /// Advance stop at the first one not yet reached. Purple's last line starts as its vow
        /// binds.
        /// </summary>
        internal static readonly float[] PurpleLineTimes = { 0.3f, 0.78f, 1.4f, 2.56f };
        internal static readonly float[] RedLineTimes = { 0.6f, 1.22f, 1.78f };
        internal static readonly float[] BlueLineTimes = { 0.6f, 1.37f, 2.09f };

        /// <summary>
        /// Each text entry pairs with the time at the same index. A missing entry shows a null
        /// caption.
        /// </summary>
        static readonly string[] RedLineText = { "Phase", "Paramita", "Pillar of light" };
        static readonly string[] BlueLineText = { "Phase", "Twilight", "The eyes of prajna" };
        static readonly string[] PurpleLineText =
            { "Nine ropes", "Polarized light", "Crow and declaration", "Between front and back" };

        readonly float[] times;
        readonly GojoAssets.DecodedAttackSound[] lines;
        readonly string[] written;
        readonly Color tint;
        readonly float vowStart;
        readonly float vowDuration;
        int reached;
        NativePcmPlayer.PlaybackHandle handle;
        bool announced;

        // The share of the bar one line costs: what the sentence runs past
        // its free first third, spread over its lines.
        internal static float LineFraction(float chantedTotal, int lines)
        {
            if (lines <= 0) return 0f;
            // Example: Purple totals 0.8 over 4 lines, so each line costs (0.8 - 1/3) / 4 ≈ 0.117
            // of the bar. Orbs total 0.625 over 3 lines, about 0.097 each. A total under a third
            // costs nothing, and zero lines returns 0 rather than dividing by zero.
            return Mathf.Max(0f, chantedTotal - 1f / 3f) / (float)lines;
        }

        // Paid line by line from the cursed energy bar.
        internal static bool ChargeForLine(CharacterBody body, float chantedTotal, int lines)
        {
            CursedEnergyController bar = body ? body.GetComponent<CursedEnergyController>() : null;
            // A body without a bar is never refused.
            if (!bar) return true;   // no bar: nothing to pay

            // The price scales with the bar's maximum, so a bar of 100 pays about 11.7 per Purple
            // line.
            float price = LineFraction(chantedTotal, lines) * bar.Maximum;
            bool paid = bar.TrySpend(price);
            Plugin.Log?.LogInfo("chant: line price=" + price.ToString("0.0")
                + " bar=" + bar.Maximum.ToString("0")
                + " share=" + LineFraction(chantedTotal, lines).ToString("P0")
                + " result=" + (paid ? "paid" : "refused") + " left=" + bar.Current.ToString("0"));
            return paid;
        }

        internal static float PurpleSizeScale(float tier) => 1f + PurpleSizeBonus * Mathf.Clamp01(tier);
        internal static float PurpleSpeedScale(float tier) => 1f + PurpleSpeedBonus * Mathf.Clamp01(tier);
        internal static float OrbSizeScale(float tier) => 1f + OrbSizeBonus * Mathf.Clamp01(tier);

        internal static int PurpleLines => PurpleLineTimes.Length;

        /// <summary>
        /// The count comes from the red times, so the blue sentence must keep the same number of
        /// lines.
        /// </summary>
        internal static int OrbLines => RedLineTimes.Length;

        internal int Reached => reached;

        int stopped = -1;   // -1: nothing cut the sentence

        internal GojoChant(float[] lineTimes, GojoAssets.DecodedAttackSound[] lineSounds,
            string[] lineText, Color lineTint, float start, float duration)
        {
            times = lineTimes;
            lines = lineSounds;
            written = lineText;
            tint = lineTint;
            vowStart = start;
            vowDuration = duration;
        }

        internal static GojoChant Purple()
        {
            return new GojoChant(PurpleLineTimes, GojoAssets.PurpleChant, PurpleLineText,
                GojoAssets.Purple, PurpleVowStart, PurpleVowDuration);
        }

        internal static GojoChant Orb(bool red)
        {
            return red
                ? new GojoChant(RedLineTimes, GojoAssets.RedChant, RedLineText,
                    GojoAssets.Red, RedVowStart, RedVowDuration)
                : new GojoChant(BlueLineTimes, GojoAssets.BlueChant, BlueLineText,
                    GojoAssets.Blue, BlueVowStart, BlueVowDuration);
        }

        static bool HasVoice(GojoAssets.DecodedAttackSound[] voice)
        {
            if (voice == null) return false;
            for (int i = 0; i < voice.Length; i++)
            {
                if (voice[i] != null) return true;
            }
            return false;
        }

        // Whether this press opens a sentence: only on the authority, with
        // decoded lines, no vow lock and enough in the bar to open it.
        internal static bool WillChant(CharacterBody body, GojoTechnique technique, bool authority)
        {
            if (!authority || !body) return false;

            if (!HasVoice(VoiceFor(technique)))
            {
                Plugin.Log?.LogInfo(Name(technique) + ": no chant reason=no_decoded_lines");
                return false;
            }

            GojoChantVow vow = GojoChantVow.Of(body);
            float locked = vow != null ? vow.LockedFor(technique) : 0f;
            if (locked > 0f)
            {
                Plugin.Log?.LogInfo(Name(technique) + ": no chant reason=vow_lock "
                    + "locked=" + locked.ToString("0.0"));
                return false;
            }

            CursedEnergyController bar = body.GetComponent<CursedEnergyController>();
            if (bar)
            {
                // Opening only checks one line's share. The rest of the sentence is paid line by
                // line as it is spoken.
                float cost = OpeningCost(technique) * bar.Maximum;
                if (!bar.CanSpend(cost))
                {
                    Plugin.Log?.LogInfo(Name(technique) + ": no chant reason=bar "
                        + "cost=" + cost.ToString("0") + " have=" + bar.Current.ToString("0"));
                    return false;
                }
            }
            return true;
        }

        // The bar share the whole sentence costs.
        internal static float SentenceFraction(GojoTechnique technique) =>
            technique == GojoTechnique.Purple
                ? LineFraction(0.8f, PurpleLines) * PurpleLines
                : LineFraction(0.625f, OrbLines) * OrbLines;

        // What opening the windup costs: one line's share of the bar.
        internal static float OpeningCost(GojoTechnique technique) =>
            technique == GojoTechnique.Purple
                ? LineFraction(0.8f, PurpleLines)
                : LineFraction(0.625f, OrbLines);

        internal static bool CanAffordLine(CharacterBody body, GojoTechnique technique)
        {
            CursedEnergyController bar = body ? body.GetComponent<CursedEnergyController>() : null;
            // Without a bar, a line is always affordable.
            return !bar || bar.CanSpend(OpeningCost(technique) * bar.Maximum);
        }

        internal static string Name(GojoTechnique technique)
        {
            switch (technique)
            {
                case GojoTechnique.Red: return "Reversal Red";
                case GojoTechnique.Blue: return "Lapse Blue";
                case GojoTechnique.WorldSplit: return "World Splitting Dismantle";
                default: return "Hollow Purple";
            }
        }

        static GojoAssets.DecodedAttackSound[] VoiceFor(GojoTechnique technique)
        {
            switch (technique)
            {
                case GojoTechnique.Red: return GojoAssets.RedChant;
                case GojoTechnique.Blue: return GojoAssets.BlueChant;
                default: return GojoAssets.PurpleChant;
            }
        }

        // Lines whose whole hold has passed by the given age.
        internal int LinesDone(float age)
        {
            if (times == null || times.Length == 0) return 0;
            int done = 0;
            for (int i = 0; i < times.Length; i++)
            {
                // A line counts as done when the next one starts. The last one counts as done at
                // vowDuration. For Red, the lines are done at 1.22, 1.78 and 3.0.
                float next = i + 1 < times.Length ? times[i + 1] : vowDuration;
                if (age >= next) done++;
            }
            return stopped < 0 ? done : Mathf.Min(done, stopped);
        }

        /// <summary>
        /// Negative counts clamp to 0. With StopAfter(0), no line counts and IsSealed is true at
        /// once.
        /// </summary>
        internal void StopAfter(int paidLines) => stopped = Mathf.Max(0, paidLines);

        // Lines whose start has been reached by the given age.
        internal int LinesDueBy(float age)
        {
            if (times == null) return 0;
            int due = 0;
            while (due < times.Length && age >= times[due]) due++;
            return due;
        }

        internal int Length => times == null ? 0 : times.Length;

        internal float Tier(float age)
        {
            return times == null || times.Length == 0
                ? 0f : (float)LinesDone(age) / times.Length;
        }

        // The vow binds once the age reaches its start.
        internal bool IsBound(float age) => age >= vowStart;

        // True once every line that will be said has finished.
        internal bool IsSealed(float age)
        {
            if (times == null || times.Length == 0) return false;
            // A stopped sentence seals at its stop point instead of its full length.
            return LinesDone(age) >= (stopped < 0 ? times.Length : stopped);
        }

        // Plays every line the clock has reached, so a long frame cannot
        // skip a word.
        internal void Advance(CharacterBody body, Vector3 at, float age)
        {
            if (times == null) return;
            int last = stopped < 0 ? times.Length : stopped;
            // A loop rather than a single check lets one late tick catch up several lines. The
            // index never passes the stop point.
            while (reached < last && age >= times[reached])
            {
                Say(reached, body, at);
                reached++;
            }
        }

        float HoldFor(int index)
        {
            if (times == null || index < 0 || index >= times.Length) return 0f;
            float next = index + 1 < times.Length ? times[index + 1] : vowDuration;
            // The last line's caption holds until vowDuration. The 0.1 s floor keeps a caption
            // visible even when two lines share a time.
            return Mathf.Max(0.1f, next - times[index]);
        }

        void Say(int index, CharacterBody body, Vector3 at)
        {
            if (!announced)
            {
                announced = true;
                // Other voice lines are suppressed only once per sentence, for the whole vow plus
                // one spare second.
                GojoAssets.SuppressVoiceFor(vowDuration + 1f);
            }

            GojoChantCaption.Show(body,
                written != null && index < written.Length ? written[index] : null,
                tint, HoldFor(index));

            GojoAssets.DecodedAttackSound line =
                lines != null && index < lines.Length ? lines[index] : null;
            // A line with no decoded sound still shows its caption.
            if (line == null) return;

            // Only the latest line's handle is kept, so Cut stops just that one.
            handle = GojoAssets.PlayAttackSound(line, at, 0.9f);
        }

        // Stops the line being spoken and its caption, so neither runs on
        // over whatever replaced the sentence.
        internal void Cut(CharacterBody body)
        {
            handle?.RequestStop();
            handle = null;
            GojoChantCaption.Dismiss(body);
        }

        // A broken chant locks that technique's chant for a while.
        internal static void Broke(RoR2.CharacterBody body, GojoTechnique technique)
        {
            // Of adds the vow component on first use, so the lock stays on the body.
            GojoChantVow.Of(body)?.Lock(technique, VowLockDuration);
            Plugin.Log?.LogInfo(Name(technique) + ": chant broken "
                + "lock=" + VowLockDuration.ToString("0"));
        }

        internal static float OutputScale(float tier, float maximum = MaximumOutputBonus)
        {
            // A negative maximum counts as zero and the tier clamps to 0..1. At tier 0.5 with the
            // default bonus, the result is 1.25.
            return 1f + Mathf.Max(0f, maximum) * Mathf.Clamp01(tier);
        }

        // A brief light and a burst of sparks when the vow seals.
        internal static void ShowVowSealed(Vector3 at, Color colour, float size)
        {
            JujutsuFxLights.Borrow(at, Color.Lerp(colour, Color.white, 0.45f),
                6f, Mathf.Clamp(size * 4f, 5f, 18f), 0.12f);
            JujutsuMotes.Burst(at, Vector3.up, colour, size * 0.9f, JujutsuMoteKind.Spark, 12);
        }
    }
}
