namespace RalveTo.UI
{
    /// <summary>Public Beta is on by default.</summary>
    public static class BuildVariant
    {
        /// <summary>
        /// Every member is const, so any code that references these values has them compiled in and
        /// must be rebuilt when they change.
        /// </summary>
        public const bool IsDeveloperBuild = false;
        public const bool RequiresLicense = true;
        /// <summary>
        /// This is built from ProductBrand.Name at compile time, so changing the brand name also
        /// changes this display name.
        /// </summary>
        public const string DisplayName = ProductBrand.Name + " – Beta";
    }
}
