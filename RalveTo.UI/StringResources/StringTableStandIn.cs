// Stand-in, not the original: StringTable's accessors read the cache fho and, on a miss, decode
// their slice of a hidden string block through fhp. That block and its decoder are not part of this
// code and are not rebuilt. This fhp decodes nothing: it gives each entry its own accessor name
// ("String2809"), so entries stay distinct. Nothing calls StringTable.
namespace StringResources
{
    internal partial class StringTable
    {
        private static readonly string?[] fho = new string?[3129];

        private static string fhp(int index, int offset, int length) => fho[index] = "String" + index;
    }
}
