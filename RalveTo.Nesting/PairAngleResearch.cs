/*
 * Gates an alternative ordering of (A, B) rotation-angle pairs behind a switch that is off by
 * default. Begin turns the switch on for the current async flow. Pairs yields every combination of
 * aAngles and bAngles. While the switch is off, pairs come in plain row-major order. While it is
 * on, each A angle's part is placed on its own sheet, PocketAngleOrdering ranks the B angles
 * against it, and pairs are sorted by that rank.
 */
using System.Threading;
using RalveTo.Core;
namespace RalveTo.Nesting;

/// <summary>
/// Test-owned derivation case-level research switch.  The default is false, so
/// production construction order remains angle-outer/sibling-inner.
/// </summary>
public static class PairAngleResearch
{
    /// <summary>
    /// AsyncLocal keeps the switch scoped to the calling async flow, so parallel tests do not see
    /// each other's setting.
    /// </summary>
    private static readonly AsyncLocal<bool> Active = new();
    public static IDisposable Begin(bool enabled = true)
    {
        bool previous = Active.Value;
        Active.Value = enabled;
        // Disposing restores the value seen at Begin, so nested scopes unwind correctly, e.g. true
        // inside false returns to false.
        return new Scope(() => Active.Value = previous);
    }
    internal static bool Eligible(NestingSettings settings)
        => Active.Value && settings.AngleStepDegrees > 0 && settings.AngleStepDegrees < 90;
    internal readonly record struct AnglePair(double A, double B, int OriginalIndex, bool BasePair);
    /// <summary>
    /// Because this is an iterator, the switch check and the size limit run on first enumeration,
    /// not when Pairs is called.
    /// </summary>
    internal static IEnumerable<AnglePair> Pairs(PartShape part,
        NestingSettings settings, double[] aAngles,
        IReadOnlyList<double> bAngles, RotationCandidateTable candidates,
        CancellationToken token, bool classifyBase = false)
    {
        bool eligible = Eligible(settings);
        if (eligible && (long)aAngles.Length * bAngles.Count > 16_384)
            throw new NotSupportedException(
                vj.avp.uT());
        double[] quarters = eligible || classifyBase
            ? PolygonNestingEngine.AnglesFor(part, settings with { AngleStepDegrees = 90 }) : [];
        // Row-major order makes OriginalIndex i*bCount+j; for example, with 3 B angles, pair (1,2)
        // gets index 5.
        if (!eligible) { for (int i=0;i<aAngles.Length;i++) for (int j=0;j<bAngles.Count;j++) yield return new(aAngles[i],bAngles[j],i*bAngles.Count+j,classifyBase&&IsQuarter(aAngles[i])&&IsQuarter(bAngles[j])); yield break; }
        var anchored = new List<(AnglePair Pair, int Tie)>();
        for (int i=0;i<aAngles.Length;i++) {
            token.ThrowIfCancellationRequested();
            Candidate a = candidates.Get(aAngles[i]);
            var sheet = SheetInstance.CreateSingle(a.Width,a.Height,0,part.Thickness,0,0,0,500,
                vj.avp.p());
            sheet.Add(PlacedPart.Create(a,0,0));
            var order = PocketAngleOrdering.Ordered(part,bAngles,sheet,null,token)
                .Select((d,tie)=>(d,tie)).ToDictionary(x=>x.d,x=>x.tie);
            for (int j=0;j<bAngles.Count;j++)
                anchored.Add((new(aAngles[i],bAngles[j],i*bAngles.Count+j,
                    IsQuarter(aAngles[i])&&IsQuarter(bAngles[j])), order[bAngles[j]]));
        }
        // Base pairs come first in index order, ignoring rank; the rest are sorted by rank, then
        // index.
        foreach(var x in anchored.OrderBy(x=>x.Pair.BasePair?0:1).ThenBy(x=>x.Pair.BasePair?0:x.Tie).ThenBy(x=>x.Pair.OriginalIndex))
            yield return x.Pair;
        bool IsQuarter(double angle)
        {
            double span=settings.UseSymmetryReduction?part.Symmetry.DistinctSpanDegrees:360;
            if(part.Symmetry.IsFullyRotational||span<=0) return true;
            // The angle is matched to a quarter angle modulo the span, within 1e-6 on either side;
            // for example, with span 180, 270 matches quarter 90.
            return quarters.Any(q=>{double d=((angle-q)%span+span)%span;return d<1e-6||span-d<1e-6;});
        }
    }
    public sealed record Visit(double A,double B,int OriginalIndex,
        bool BasePair,long Positions,bool Completed,bool HasOffset);
    /// <summary>
    /// The close action runs at most once; a repeated Dispose does nothing.
    /// </summary>
    private sealed class Scope(Action close):IDisposable { private bool disposed; public void Dispose(){ if(!disposed){disposed=true;close();} } }
}
