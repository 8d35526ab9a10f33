/*
 * Guide overlay enumerations: display mode (Closed by default), the kind of target element,
 * whether the target is visible, and which part of a bar is meant.
 */
namespace GojoSatoruMod.Guide
{
    internal enum GuideMode
    {
        Closed,
        Tour,
        Guide,
        Moment,
        Nudge,
    }

    internal enum GuideTargetKind
    {
        None,
        Corner, Skill, Equipment, Sprint, Energy,
        Strip, StripAll, Stance, Health, Level, Buff, ChantCaption,
        Mahoraga, Registered,
    }

    internal enum GuideTargetState { Missing, Ghost, Visible }

    internal enum GuideBarPart { Whole, Track, Value, Caption, DomainNotch }
}
