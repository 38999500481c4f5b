using System.Runtime.InteropServices;

namespace RalveTo.NativeDecisions;

/// <summary>
/// ABI contract for a part before the final placement. The field order and
/// sequential layout are intentionally fixed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct OrderingRow
{
    /// <summary>
    /// With Pack = 8 the four doubles take 32 bytes and the five ints 20, padded to a 56-byte row.
    /// </summary>
    public double Width;
    public double Height;
    public double Area;
    public double Concavity;
    /// <summary>
    /// Fields are 32-bit ints rather than bool so their size matches across the native boundary.
    /// </summary>
    public int Optional;
    public int Tolerance;
    public int Priority;
    public int Holes;
    public int IdRank;
}
