/*
 * Groups skill stock by slot family, with None as the default value.
 */
namespace GojoSatoruMod.Content
{
    public enum JujutsuStockFamily { None, Secondary, Utility, Special }
}
