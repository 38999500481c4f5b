/*
 * Produces five fixed orderings of nesting parts, using a native scoring library when it loads and
 * a managed sort otherwise. The library is loaded once and checked against an ABI version and a
 * row size before its scoring export is bound. NativeOrderings flattens each part into a row, lets
 * the native call fill one index permutation per ordering, and validates every permutation before
 * mapping indices back to parts. CreateNfpOrderings uses that result when present and otherwise
 * sorts in managed code. Calls counts only successful native runs and can be read from any thread.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RalveTo.Core;
using RalveTo.NativeDecisions;

namespace RalveTo.Nesting;

/// <summary>Self-verifying in-process experiment that scores part orderings in a native library.</summary>
public static class NativeDecisionExperiment
{
    /// <summary>
    /// The library is built at most once per process and the result is shared; TryOpen returns null
    /// when it is absent.
    /// </summary>
    private static readonly Lazy<Library?> LibraryInstance = new(static () => ProtectedNativeLibrary.TryOpen() is { } file ? new Library(file) : null);
    /// <summary>
    /// Changed only through Interlocked, so concurrent callers never lose an increment.
    /// </summary>
    private static long _calls;
    public static long Calls => Interlocked.Read(ref _calls);
    public static string? LibraryPath => LibraryInstance.Value?.Path;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int OrderCall(OrderingRow* prepared, int preparedCount, int* orders, int maximumOrders);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Number();
    private sealed class Library
    {
        private readonly IntPtr _handle; private readonly FileStream _verifiedFile;
        public string Path { get; }
        public OrderCall Order { get; }
        public unsafe Library(FileStream file)
        {
            _verifiedFile = file; Path = file.Name;
            _handle = NativeLibrary.Load(Path, typeof(NativeDecisionExperiment).Assembly, DllImportSearchPath.System32);
            int version = Marshal.GetDelegateForFunctionPointer<Number>(NativeLibrary.GetExport(_handle, "ralveto_nativedecisions_abi_version"))();
            int size = Marshal.GetDelegateForFunctionPointer<Number>(NativeLibrary.GetExport(_handle, "ralveto_nativedecisions_ordering_row_size"))();
            // Rejects the library unless it reports ABI version 1 and a row size equal to the
            // managed OrderingRow layout, so both sides read each row the same way.
            if (version != 1 || size != sizeof(OrderingRow)) throw new InvalidOperationException("The native decision library version does not match this StatefulArena build.");
            Order = Marshal.GetDelegateForFunctionPointer<OrderCall>(NativeLibrary.GetExport(_handle, "ralveto_nativedecisions_score_orders"));
        }
    }

    internal static unsafe IReadOnlyList<CoreNestingV2FixedOrdering>? NativeOrderings(IReadOnlyList<PartShape> parts)
    {
        var library = LibraryInstance.Value; if (library is null) return null;
        // Ranks distinct ids in ordinal order, so ids "b", "a", "b" map to a=0 and b=1; duplicate
        // ids share one rank.
        var idRanks = parts.Select(static part => part.Id).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).Select(static (id, index) => (id, index)).ToDictionary(static item => item.id, static item => item.index, StringComparer.Ordinal);
        var prepared = parts.Select(part => new OrderingRow { Width=part.Width, Height=part.Height, Area=part.Area,
            Concavity=part.Concavity, Optional=part.IsOptional ? 1:0, Tolerance=(int)part.ToleranceCopyKind,
            Priority=part.Priority, Holes=part.Holes.Length, IdRank=idRanks[part.Id] }).ToArray();
        // The buffer holds five orderings of parts.Count indices each; checked throws on overflow
        // instead of allocating a wrong size.
        var orders = new int[checked(parts.Count * 5)];
        // Both arrays are pinned only for the duration of the native call; a nonzero status means
        // failure.
        int status; fixed (OrderingRow* p=prepared) fixed (int* o=orders) status=library.Order(p, prepared.Length, o, orders.Length);
        if (status != 0) throw new InvalidOperationException($"The native decision library failed during ordering scoring (status {status}).");
        string[] labels = ["WidthDescending", "HeightDescending", "AreaDescending", "ConcavityDescending", "LargestHoleCountDescending"];
        var result = new CoreNestingV2FixedOrdering[5];
        for (int ordering=0; ordering<result.Length; ordering++)
        {
            var seen=new bool[parts.Count]; var ordered=new PartShape[parts.Count];
            // Ordering k occupies orders[k*Count .. k*Count+Count-1]; with 3 parts, ordering 2
            // reads orders[6..8]. Any out-of-range or repeated index throws.
            for (int i=0;i<ordered.Length;i++) { var id=orders[ordering*parts.Count+i]; if (id<0||id>=parts.Count||seen[id]) throw new InvalidOperationException("The native ordering library returned an invalid permutation."); seen[id]=true; ordered[i]=parts[id]; }
            result[ordering]=new CoreNestingV2FixedOrdering(labels[ordering],ordered);
        }
        // Reached only after all five permutations pass validation.
        Interlocked.Increment(ref _calls); return result;
    }

    /// <summary>
    /// The five fixed NFP orderings: scored by the native library where it loads, otherwise sorted
    /// here by the same labels, each after optional state, copy kind and priority, ties by id.
    /// </summary>
    internal static IReadOnlyList<CoreNestingV2FixedOrdering>? CreateNfpOrderings(IReadOnlyList<PartShape> parts)
    {
        // A null native result, meaning no library, falls through to the managed sort.
        if (NativeOrderings(parts) is { } native) return native;
        (string Label, Func<PartShape, double> Key)[] keys =
        [
            ("WidthDescending", static part => part.Width), ("HeightDescending", static part => part.Height),
            ("AreaDescending", static part => part.Area), ("ConcavityDescending", static part => part.Concavity),
            ("LargestHoleCountDescending", static part => part.Holes.Length)
        ];
        // Non-optional parts come first because false sorts before true, then copy kind ascending,
        // priority descending, the label's key descending, and ordinal id as the final tie-break.
        return keys.Select(key => new CoreNestingV2FixedOrdering(key.Label, parts
            .OrderBy(static part => part.IsOptional).ThenBy(static part => part.ToleranceCopyKind)
            .ThenByDescending(static part => part.Priority).ThenByDescending(key.Key)
            .ThenBy(static part => part.Id, StringComparer.Ordinal).ToArray())).ToArray();
    }
}
