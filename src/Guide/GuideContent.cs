/*
 * Link kinds between guide entries, with None as the default value.
 */
namespace GojoSatoruMod.Guide
{
    internal enum GuideLink { None, Then, Plus, Or }
}
