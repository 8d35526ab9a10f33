/*
 * Holds camera framing data for domain captures. DomainFrame is an immutable set of eleven
 * placement numbers, DomainShotRow pairs a strip frame with a bolt frame plus a push distance,
 * punctuation and an accent colour, and DomainShots builds one preset row per name in its static
 * constructor. Preset rows start with the bolt equal to the strip, and each With method returns a
 * new row instead of changing the existing one. Every preset shares the 0.4 field-of-view scale,
 * the 0.38 eye-from-top value and a zero lens-below-eye.
 */
using System.Globalization;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // One camera placement, in the caster's body frame.
    internal readonly struct DomainFrame
    {
        internal readonly float EyeSide;
        internal readonly float EyeAboveHead;
        internal readonly float EyeAhead;
        internal readonly float LensToFace;
        internal readonly float LensBelowEye;
        internal readonly float EyeFromTop;
        internal readonly float SideAngle;
        internal readonly float FovScale;
        internal readonly float AimAboveFeet;
        internal readonly float Distance;
        internal readonly float Rise;

        /// <summary>
        /// The arguments are all floats taken in field order, so a swapped pair compiles without
        /// complaint.
        /// </summary>
        internal DomainFrame(float eyeSide, float eyeAboveHead, float eyeAhead, float lensToFace,
            float lensBelowEye, float eyeFromTop, float sideAngle, float fovScale, float aimAboveFeet,
            float distance, float rise)
        {
            EyeSide       = eyeSide;
            EyeAboveHead  = eyeAboveHead;
            EyeAhead      = eyeAhead;
            LensToFace    = lensToFace;
            LensBelowEye  = lensBelowEye;
            EyeFromTop    = eyeFromTop;
            SideAngle     = sideAngle;
            FovScale      = fovScale;
            AimAboveFeet  = aimAboveFeet;
            Distance      = distance;
            Rise          = rise;
        }

        // The same frame turned further round by the given angle.
        internal DomainFrame Turned(float degrees)
        {
            // Only SideAngle changes; a frame at -15 turned by 30 ends up at 15.
            return new DomainFrame(EyeSide, EyeAboveHead, EyeAhead, LensToFace, LensBelowEye,
                EyeFromTop, SideAngle + degrees, FovScale, AimAboveFeet, Distance, Rise);
        }
    }

    // One camera row for capturing a standing domain: a strip frame and a bolt frame, plus the
    // row's push distance, punctuation and accent colour.
    internal sealed class DomainShotRow
    {
        // Distance of the aimed bolt frame.
        internal const float AimedBoltDistance = 4.5f;

        internal readonly string Name;
        internal readonly DomainFrame Strip;
        internal readonly DomainFrame Bolt;
        /// <summary>
        /// True while the bolt is the strip frame itself (Row and WithLegacySolo), and false for an
        /// aimed solo bolt.
        /// </summary>
        internal readonly bool BoltUsesHead;
        internal readonly float PushEnd;
        internal readonly string Punctuation;
        internal readonly Color Accent;

        internal DomainShotRow(string name, DomainFrame strip, DomainFrame bolt, bool boltUsesHead,
            float pushEnd, string punctuation, Color accent)
        {
            Name          = name;
            Strip         = strip;
            Bolt          = bolt;
            BoltUsesHead  = boltUsesHead;
            PushEnd       = pushEnd;
            Punctuation   = punctuation;
            Accent        = accent;
        }

        // The row with its bolt replaced by an aimed frame that keeps the strip's eye and lens.
        internal DomainShotRow WithAimedSolo(float sideAngle, float riseAboveAim, float aimAboveFeet,
            float fieldOfViewScale)
        {
            // The eye and lens values are copied from the strip; the distance is fixed at 4.5,
            // riseAboveAim becomes Rise and fieldOfViewScale becomes FovScale.
            DomainFrame solo = new DomainFrame(
                Strip.EyeSide, Strip.EyeAboveHead, Strip.EyeAhead,
                Strip.LensToFace, Strip.LensBelowEye, Strip.EyeFromTop,
                sideAngle, fieldOfViewScale, aimAboveFeet, AimedBoltDistance, riseAboveAim);
            return new DomainShotRow(Name, Strip, solo, false, PushEnd, Punctuation, Accent);
        }

        // The row with the bolt standing where the strip does.
        internal DomainShotRow WithLegacySolo()
        {
            // Strip and bolt become the same frame again, which undoes an aimed solo.
            return new DomainShotRow(Name, Strip, Strip, true, PushEnd, Punctuation, Accent);
        }

        // Both frames turned by the given angle, named by how far round they went.
        internal DomainShotRow WithStripSide(float degrees)
        {
            // The angle is appended with "0.#": "gojo" turned by 22.5 becomes "gojo+22.5", and
            // turned by -15 becomes "gojo+-15".
            return new DomainShotRow(
                Name + "+"
                + degrees.ToString("0.#", CultureInfo.InvariantCulture),
                Strip.Turned(degrees), Bolt.Turned(degrees), BoltUsesHead, PushEnd, Punctuation,
                Accent);
        }
    }

    internal static class DomainShots
    {
        /// <summary>
        /// Each preset is assigned once, in the static constructor, before any first use of the
        /// class.
        /// </summary>
        internal static readonly DomainShotRow Gojo;
        internal static readonly DomainShotRow Sukuna;
        internal static readonly DomainShotRow SukunaHeian;
        internal static readonly DomainShotRow Yuji;
        internal static readonly DomainShotRow Naoya;
        internal static readonly DomainShotRow Hakari;
        internal static readonly DomainShotRow Dagon;
        internal static readonly DomainShotRow Yuki;
        internal static readonly DomainShotRow Yuta;

        /// <summary>
        /// The field-of-view scale that Row gives every preset strip.
        /// </summary>
        private const float Fov = 0.4f;

        static DomainShots()
        {
            // Gojo at -15 and Yuta at -50 are the only presets that start with a non-zero side
            // angle.
            Gojo = Row(name: "gojo",
                eyeSide: -0.046f, eyeAbove: 0.089f, eyeAhead: 0.139f,
                stripLens: 1.87f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: -15f, stripAimAboveFeet: 1.904f, stripDistance: 2.025f,
                stripRise: 0.103f, pushEnd: 0.6f,
                punctuation: ".", accent: new Color(0.52f, 0.18f, 1f, 1f));

            Sukuna = Row(name: "sukuna",
                eyeSide: 0, eyeAbove: 0.127f, eyeAhead: 0.122f,
                stripLens: 1.61f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 2.048f, stripDistance: 1.4f,
                stripRise: 0.071f, pushEnd: 2.44f,
                punctuation: ".", accent: new Color(0.86f, 0.035f, 0.08f, 1f));

            // Shares its accent and its 2.44 push with the sukuna row, and differs only in its eye
            // and strip numbers.
            SukunaHeian = Row(name: "sukuna-heian",
                eyeSide: -0.02f, eyeAbove: 0.089f, eyeAhead: 0.194f,
                stripLens: 1.65f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 2.197f, stripDistance: 1.48f,
                stripRise: 0.076f, pushEnd: 2.44f,
                punctuation: ".", accent: new Color(0.86f, 0.035f, 0.08f, 1f));

            Yuji = Row(name: "yuji",
                eyeSide: 0, eyeAbove: 0.102f, eyeAhead: 0.102f,
                stripLens: 1.61f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 1.877f, stripDistance: 1.405f,
                stripRise: 0.072f, pushEnd: 1.75f,
                punctuation: "!", accent: new Color(0.35f, 0.71f, 1f, 1f));

            Naoya = Row(name: "naoya",
                eyeSide: -0.003f, eyeAbove: 0.076f, eyeAhead: 0.131f,
                stripLens: 2.01f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 1.735f, stripDistance: 2.04f,
                stripRise: 0.104f, pushEnd: 2.04f,
                punctuation: "!", accent: new Color(1f, 0.82f, 0.3f, 1f));

            Hakari = Row(name: "hakari",
                eyeSide: 0, eyeAbove: 0.097f, eyeAhead: 0.127f,
                stripLens: 1.27f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 1.998f, stripDistance: 1.195f,
                stripRise: 0.061f, pushEnd: 1.4f,
                punctuation: "!!!", accent: new Color(0.3f, 0.87f, 0.4f, 1f));

            // The only preset whose eyeAbove is negative, with the longest lens and distance of
            // the set.
            Dagon = Row(name: "dagon",
                eyeSide: 0, eyeAbove: -0.06f, eyeAhead: 0.253f,
                stripLens: 2.76f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 1.875f, stripDistance: 3.22f,
                stripRise: 0.164f, pushEnd: 1.09f,
                punctuation: "!!!", accent: new Color(0.18f, 0.66f, 0.62f, 1f));

            Yuki = Row(name: "yuki",
                eyeSide: 0, eyeAbove: 0.058f, eyeAhead: 0.147f,
                stripLens: 1.38f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: 0f, stripAimAboveFeet: 1.968f, stripDistance: 1.78f,
                stripRise: 0.091f, pushEnd: 1.55f,
                punctuation: "!", accent: new Color(0.55f, 0.35f, 0.92f, 1f));

            Yuta = Row(name: "yuta",
                eyeSide: -0.127f, eyeAbove: 0.137f, eyeAhead: 0.047f,
                stripLens: 1.56f, stripBelow: 0.0f, stripFromTop: 0.38f,
                stripSide: -50f, stripAimAboveFeet: 1.653f, stripDistance: 1.755f,
                stripRise: 0.09f, pushEnd: 0.4f,
                punctuation: ".", accent: new Color(0.97f, 0.42f, 1f, 1f));
        }

        /// <summary>
        /// The strip numbers map one to one onto DomainFrame; stripBelow goes to LensBelowEye and
        /// stripFromTop to EyeFromTop.
        /// </summary>
        private static DomainShotRow Row(string name, float eyeSide, float eyeAbove, float eyeAhead,
            float stripLens, float stripBelow, float stripFromTop, float stripSide,
            float stripAimAboveFeet, float stripDistance, float stripRise, float pushEnd,
            string punctuation, Color accent)
        {
            DomainFrame strip = new DomainFrame(
                eyeSide, eyeAbove, eyeAhead,
                stripLens, stripBelow, stripFromTop,
                stripSide, Fov, stripAimAboveFeet, stripDistance, stripRise);
            // The same frame serves as strip and bolt, with BoltUsesHead true, matching what
            // WithLegacySolo produces.
            return new DomainShotRow(name, strip, strip, true, pushEnd, punctuation, accent);
        }
    }
}
