/*
 * Ranks rotation candidates for placing one part on a sheet. The public overload gets its choices
 * from a bounds-aware SheetRotationPreparation. The internal overload scores given choices against
 * the sheet's used extents and returns them sorted with PreferenceRank filled in.
 */
using RalveTo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RalveTo.Nesting;

public static class CoreNestingV2AngleOrdering
{
    public static IReadOnlyList<CoreNestingV2AngleChoice> Order(
        PartShape part,SheetInstance sheet,NestingSettings settings,double? preferredAngle=null)
        => new SheetRotationPreparation(part,settings,boundsAware:true,preferredAngle)
            .Get(sheet);

    /// <summary>
    /// Sort keys in order: an angle within 1e-6 degrees of preferredAngle first, then smaller
    /// projected bounding area, smaller remnant, larger contact gap, and finally the smaller angle.
    /// The rank is the 0-based position in that order.
    /// </summary>
    internal static IReadOnlyList<CoreNestingV2AngleChoice> Order(
        IReadOnlyList<CoreNestingV2AngleChoice> choices,SheetInstance sheet,double? preferredAngle)
        => choices.Select(choice=>(
            choice.Candidate,
            choice.ExceedsSheetBounds,
            Preferred:preferredAngle.HasValue
                &&Math.Abs(choice.Candidate.AngleDegrees-preferredAngle.Value)<1e-6,
            Compactness:ProjectedBoundingArea(choice.Candidate,sheet),
            Remnant:ProjectedRemnantArea(choice.Candidate,sheet),
            ContactGap:ContactGap(choice.Candidate,sheet)))
        .OrderBy(c=>c.Preferred?0:1)
        .ThenBy(c=>c.Compactness)
        .ThenBy(c=>c.Remnant)
        .ThenByDescending(c=>c.ContactGap)
        .ThenBy(c=>c.Candidate.AngleDegrees)
        .Select((c,rank)=>new CoreNestingV2AngleChoice(
            c.Candidate,
            PreferenceRank:rank,
            c.Compactness,
            c.Remnant,
            c.ContactGap){ExceedsSheetBounds=c.ExceedsSheetBounds})
        .ToArray();

    private static double ProjectedBoundingArea(Candidate candidate,SheetInstance sheet)
    {
        // The footprint grows to cover both the used extents and the candidate. Example: used
        // 100x50 with a 40x80 candidate gives 100x80=8000.
        double width=Math.Max(sheet.UsedWidth,candidate.Width);
        double height=Math.Max(sheet.UsedHeight,candidate.Height);
        return width*height;
    }

    private static double ProjectedRemnantArea(Candidate candidate,SheetInstance sheet)
    {
        // Takes the larger of the right strip and the top strip left free, clamped at zero.
        // Example: effective 200x100, used 100x50, candidate 40x80 gives right 100*100=10000 and
        // top 200*20=4000, so 10000.
        double rightWidth=Math.Max(0,sheet.EffectiveWidth-Math.Max(sheet.UsedWidth,candidate.Width));
        double topHeight=Math.Max(0,sheet.EffectiveHeight-Math.Max(sheet.UsedHeight,candidate.Height));
        return Math.Max(rightWidth*sheet.EffectiveHeight,sheet.EffectiveWidth*topHeight);
    }

    private static double ContactGap(Candidate candidate,SheetInstance sheet)
    {
        // An unused sheet scores zero. Otherwise the score is the closer match on either axis:
        // used 100x50 against 40x80 gives min(60,30)=30.
        if(!sheet.IsUsed)return 0;
        return Math.Min(Math.Abs(candidate.Width-sheet.UsedWidth),Math.Abs(candidate.Height-sheet.UsedHeight));
    }
}

public sealed record CoreNestingV2AngleChoice(
    Candidate Candidate,int PreferenceRank,double ProjectedBoundingArea,
    double ProjectedRemnantArea,double ContactGap)
{
    public double AngleDegrees=>Candidate.AngleDegrees;
    /// <summary>
    /// Order copies this flag through unchanged and never sorts on it.
    /// </summary>
    internal bool ExceedsSheetBounds{get;init;}
}
