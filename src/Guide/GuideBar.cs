/*
 * Lists the gesture kinds, Tap through Dead, used by guide text.
 */
namespace GojoSatoruMod.Guide
{
    internal enum GuideGesture { Tap, Hold, Release, Twice, Again, Dead }
}
