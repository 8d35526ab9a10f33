/*
 * Names the inputs the guide can refer to, from skill slots and movement to guide navigation,
 * ending with Literal.
 */
namespace GojoSatoruMod.Guide
{
    internal enum GuideKey
    {
        None, Primary, Secondary, Utility, Special, Jump, Sprint, Interact,
        Equipment, Ping, MoveForward, MoveBack, MoveLeft, MoveRight,
        Side1, Side2, Domain, Stance, Rct, Wheel, GuideOpen, GuideNext,
        GuideBack, Scroll, ScrollUp, ScrollDown, Aim, Literal,
    }
}
