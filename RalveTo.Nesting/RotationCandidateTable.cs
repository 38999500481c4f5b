/*
 * Caches the prepared candidate for each rotation of one part, so repeated requests for the same
 * angle reuse it. On disposal, the cache reports how many requests it served and how many distinct
 * candidates it built.
 */
using System.Runtime.CompilerServices;
using RalveTo.Core;
using Clipper2Lib;

namespace RalveTo.Nesting;

internal sealed class RotationCandidateTable : IDisposable
{
    private readonly PartShape _part;
    private readonly Dictionary<long, Candidate> _candidates;
    private long _requests;

    public RotationCandidateTable(PartShape part)
    {
        _part = part;
        _candidates = new Dictionary<long, Candidate>();
    }

    internal Candidate Get(double rotation)
    {
        _requests++;
        // Keys are exact bit patterns, so 0.0 and -0.0 are separate entries, and angles that
        // differ in the last bit also miss.
        var key = BitConverter.DoubleToInt64Bits(rotation);
        if (_candidates.TryGetValue(key, out var candidate))
        {
            return candidate;
        }

        candidate = Candidate.Create(_part, rotation);
        _candidates.Add(key, candidate);
        return candidate;
    }

    public void Dispose()
    {
        RotationPreparationDiagnostics.AddCandidates(_requests, _candidates.Count);
    }
}
