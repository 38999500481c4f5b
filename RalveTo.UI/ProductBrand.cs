/*
 * Holds compile-time brand strings; SeoTitle is Name joined to a fixed suffix when the code is
 * compiled.
 */
namespace RalveTo.UI
{
    public static class ProductBrand
    {
        public const string Name        = "PSLNest";
        public const string Descriptor  = "Precision QuareTro Nesting Software";
        public const string SeoTitle    = Name + " – DXF nesting software for precision sheet cutting";
    }
}
