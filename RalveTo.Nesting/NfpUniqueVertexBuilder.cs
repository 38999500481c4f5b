using System.Runtime.CompilerServices;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class NfpUniqueVertexBuilder
{
    // Tournament rows remain live for connection ordering. A hostile
    // high-vertex invariant entry must not also pin a duplicate coordinate
    // dictionary and vertex list for the worker lifetime.
    internal const int MaximumRetainedCapacity = 32_768;

    /// <summary>
    /// Each thread keeps its own scratch, so no lock is needed; the field is taken and set to null
    /// for the duration of a call, so a re-entrant call on the same thread builds a fresh one.
    /// </summary>
    [ThreadStatic]
    private static Scratch? s_cached;

    internal static (int HashEntries, int ListCapacity) RetainedCapacities =>
        (s_cached?.Keys.EnsureCapacity(0) ?? 0, s_cached?.Vertices.Capacity ?? 0);

    internal static void ReleaseCache()
        => s_cached = null;

    internal static Point2D[] Collect(ReadOnlySpan<NfpPiece> pieces, bool reuse)
    {
        // Without reuse every call allocates new scratch and the thread cache is never touched.
        if (!reuse) return Collect(pieces, new Scratch());

        var scratch = s_cached ?? new Scratch();
        s_cached = null;
        try { return Collect(pieces, scratch); }
        finally
        {
            // Mutation cannot throw, so clear after the produced set has been used.
            bool retain = scratch.Keys.EnsureCapacity(0) <= MaximumRetainedCapacity &&
                          scratch.Vertices.Capacity <= MaximumRetainedCapacity;
            scratch.Keys.Clear();
            scratch.Vertices.Clear();
            // A nested call may have stored its own scratch in the meantime; that one is kept and
            // this one is discarded.
            if (retain && s_cached is null)
                s_cached = scratch;
        }
    }

    private static Point2D[] Collect(ReadOnlySpan<NfpPiece> pieces, Scratch scratch)
    {
        foreach (var piece in pieces)
            foreach (var vertex in piece.PointSpan)
            {
                // Keys compare raw bit patterns, so 0.0 and -0.0 count as distinct vertices and a
                // NaN matches only a NaN with the same bits; first occurrence order is kept.
                var key = (BitConverter.DoubleToInt64Bits(vertex.X),
                           BitConverter.DoubleToInt64Bits(vertex.Y));
                if (scratch.Keys.Add(key))
                    scratch.Vertices.Add(vertex);
            }

        // ToArray returns a right-sized result before finally clears mutable
        // scratch.
        return scratch.Vertices.ToArray();
    }

    private sealed class Scratch
    {
        internal readonly HashSet<(long X, long Y)> Keys = new();
        internal readonly List<Point2D> Vertices = new();
    }
}
