namespace GojoSatoruMod
{
    /// <summary>
    /// Compiled-in release identity.
    /// </summary>
    internal static class GeneratedVersion
    {
        /// <summary>
        /// As a const, this can be used in attribute arguments and switch labels.
        /// </summary>
        internal const string Value = "1.4.4";
    }
}
