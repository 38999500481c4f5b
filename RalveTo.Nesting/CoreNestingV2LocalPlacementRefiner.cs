/*
 * Tries to improve the tail of a finished nesting by re-nesting the parts of its last one or two
 * used sheets on their own, once for each selected local placement strategy and compression axis.
 * Each trial's layout is copied back onto the original sheets, aligned to the bottom and then to
 * the top. A copy is kept only if all parts are placed, it uses no more sheets or waste than the
 * best so far, its angles are allowed and it passes the final safety check. The trials, their
 * workload and their time are added to the returned result.
 */
using System.Diagnostics;
using System.Globalization;

namespace RalveTo.Nesting;

/// <summary>
/// One entry per strategy and axis pair, recorded even when the engine's layout was rejected.
/// </summary>
public sealed record CoreNestingV2LocalRefinementTrial(CoreNestingV2LocalPlacementStrategies Strategy, int CompressionAxis, TimeSpan Elapsed, bool Accepted, CoreNestingV2WorkloadSnapshot Workload);
internal static class CoreNestingV2LocalPlacementRefiner
{
    /// <summary>
    /// Caps the part count that is re-nested; it also decides whether the last two sheets are
    /// nested together or only the last one.
    /// </summary>
    internal const int MaximumParts=96;
    public static CoreNestingV2Result Refine(CoreNestingV2Result baseline,RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if(options.FinalPlacementStrategies==CoreNestingV2LocalPlacementStrategies.None)return baseline;
        // Takes the two highest-index used sheets; a one-sheet job yields one entry and then skips
        // the pairing step below.
        SheetInstance[] recent=baseline.Sheets.Where(s=>s.IsUsed).OrderBy(s=>s.Index).TakeLast(2).ToArray();
        if(recent.Length==0)return baseline;
        // Two sheets are only re-nested together when they are physically identical and hold at
        // most 96 parts together; otherwise only the last sheet is used.
        var last=recent[^1];bool prefairRepaired=recent.Any(s=>!SamePhysicalSheet(s,last))||recent.Sum(s=>s.Placed.Count)>MaximumParts;
        if(prefairRepaired)recent=[last];
        RalveTo.Core.PartShape[] parts=recent.SelectMany(s=>s.Placed).Select(p=>p.Candidate.Part).ToArray();
        // Returns the baseline without refinement metrics when the part set cannot be re-nested
        // one for one: fewer than 2 or more than 96 parts, or any optional, multi-quantity or
        // toleranced part.
        if(parts.Length is <2 or >MaximumParts||parts.Any(p=>p.IsOptional||p.Quantity!=1||p.PlusTolerance!=0||p.MinusTolerance!=0))return baseline;
        var watch=Stopwatch.StartNew();CoreNestingV2Result best=baseline;CoreNestingV2WorkloadSnapshot workload=CoreNestingV2WorkloadSnapshot.Empty;
        List<CoreNestingV2LocalRefinementTrial> trials=[];
        var settingsForSheet=settings with{LeftEdgeMargin=last.MarginLeft,RightEdgeMargin=last.MarginRight,BottomEdgeMargin=last.MarginBottom,TopEdgeMargin=last.MarginTop};
        // Turns off every later improvement phase so that each trial is a plain nest, and sets
        // FinalPlacementStrategies to None so the inner engine does not start this refiner again.
        CoreNestingV2SearchOptions localOptions=options with{UsePostImprovement=false,UseFastLastSheetRepair=false,UseOnePartNewSheetRepair=false,CompareNewSheetRepairVariants=false,UseEvolutionarySearch=false,UseTargetedRotationRescue=false,UseFinalRemnantRefinement=false,UseFinalCandidateRanking=false,UseFreeSpaceCandidateRanking=false,EnablePlacementDiagnostics=false,FinalPlacementStrategies=CoreNestingV2LocalPlacementStrategies.None,UseConditionalFixedSequenceSearch=true,UseAllFixedSequences=false};
        List<CoreNestingV2LocalPlacementStrategies> strategies=new[]{CoreNestingV2LocalPlacementStrategies.ComplementaryPairs,
            CoreNestingV2LocalPlacementStrategies.Lookahead,CoreNestingV2LocalPlacementStrategies.GapFill
        }.Where(s=>options.FinalPlacementStrategies.HasFlag(s)).ToList();
        // With several flags, the combined set becomes an extra trial; ComplementaryPairs|GapFill
        // gives ComplementaryPairs, GapFill and both together, so 9 trials over the three axes.
        if(strategies.Count>1)strategies.Add(options.FinalPlacementStrategies);
        var originalParts=recent.SelectMany(s=>s.Placed).ToArray();
        foreach(CoreNestingV2LocalPlacementStrategies strategy in strategies)foreach(int axis in new[]{0,1,2})
        {
            // Axis 0 keeps the full sheet; axis 1 cuts width by a tenth of the effective width,
            // axis 2 does the same to height. For example, width 1000 with effective width 960
            // becomes 904.
            cancellation.ThrowIfCancellationRequested();double width=axis==1?last.Width-last.EffectiveWidth*.1:last.Width,
            height=axis==2?last.Height-last.EffectiveHeight*.1:last.Height;
            // The sheet quantity equals the number of re-nested sheets, so the engine may fill one
            // or two copies.
            var attemptWatch=Stopwatch.StartNew();CoreNestingV2Result local=new CoreNestingV2Engine(true,localOptions with{PlacementStrategies=strategy})
                .Nest(parts,new SingleItemList<RalveTo.Core.SheetDefinition>(new RalveTo.Core.SheetDefinition(width,height,recent.Length,last.Priority,last.Thickness,last.Material,
                Stock:null,last.CuttingToolDiameter)),settingsForSheet,cancellation);
            // Workload is counted for every trial, accepted or not.
            workload=workload.Add(local.Workload);bool accepted=false;
            // Acceptance needs every part placed and the same parts back, compared as a multiset.
            if(local.Unplaced.Count==0&&CoreNestingV2FinalRemnantRefiner.SameMultiset(originalParts,
                local.Sheets.SelectMany(s=>s.Placed).ToArray()))
                foreach(bool top in new[]{false,true})
                {
                    // Pairs the engine's sheets with the original sheets by position, so each
                    // result keeps the original sheet's index, origin and stock.
                    SheetInstance[] repairs=recent.Select((s,i)=>PlaceParts(s,local.Sheets[i],top)).ToArray();
                    if(!Acceptable(repairs,settings))continue;
                    Dictionary<int,SheetInstance> mapping=repairs.ToDictionary(s=>s.Index);
                    // Replaces only the sheets whose Index matches a repaired sheet and keeps
                    // every other baseline sheet.
                    CoreNestingV2Result complete=baseline with{Sheets=baseline.Sheets.Select(s=>mapping.GetValueOrDefault(s.Index,s)).ToArray()};
                    if(!Acceptable(baseline,best,complete))continue;
                    FinalLayoutSafetyResult safety=FinalLayoutSafety.Validate(repairs,settings);if(!safety.IsSafe)continue;best=complete;accepted=true;
                }
            attemptWatch.Stop();trials.Add(new(strategy,axis,attemptWatch.Elapsed,accepted,local.Workload));
        }
        watch.Stop();int executed=trials.Count;
        string breakdown="localPlacementStrategies="+watch.Elapsed.TotalSeconds.ToString("F3",CultureInfo.InvariantCulture)+";"+
            "executedTrials="+executed;
        // Reports an improvement when best is no longer the baseline instance. Placement
        // diagnostics are dropped in that case because they describe the baseline layout.
        return best with{LocalPlacementRefinement=new CoreNestingV2LocalRefinementMetrics(trials,watch.Elapsed,!ReferenceEquals(best,baseline),
            baseline.LastRecoverableRemnantArea,baseline.UsedSheetCount,baseline.WasteArea),Workload=baseline.Workload.Add(workload)
                .Add(CoreNestingV2WorkUnit.PostImprovementProposalStarted,executed).Add(CoreNestingV2WorkUnit.PostImprovementProposalCompleted,executed),
            TotalElapsed=baseline.TotalElapsed+watch.Elapsed,EngineElapsed=baseline.EngineElapsed+watch.Elapsed,
            PostImprovementElapsed=baseline.PostImprovementElapsed+watch.Elapsed,
            PostImprovementPhaseBreakdown=string.Join(Environment.NewLine,new[]{baseline.PostImprovementPhaseBreakdown,breakdown}.Where(s=>s.Length>0)),
            PlacementDiagnostics=ReferenceEquals(best,baseline)?baseline.PlacementDiagnostics:null};
    }
    /// <summary>
    /// Allows waste to rise by at most 1e-6 over the current best to absorb floating-point noise;
    /// the rest of the comparison is left to IsImprovement.
    /// </summary>
    internal static bool Acceptable(CoreNestingV2Result original,CoreNestingV2Result current,CoreNestingV2Result candidate)
        =>candidate.UsedSheetCount<=current.UsedSheetCount&&candidate.WasteArea<=current.WasteArea+1e-6
            &&CoreNestingV2FinalRemnantRefiner.IsImprovement(original,current,candidate);
    /// <summary>
    /// Each placed angle must either be compatible as is, or match one of the analyzer's allowed
    /// angles within 1e-6 when adaptive refinement is on, the part is not grain-locked and the
    /// angle step is positive.
    /// </summary>
    internal static bool Acceptable(IEnumerable<SheetInstance> originals,RalveTo.Core.NestingSettings settings)
        =>originals.SelectMany(s=>s.Placed).All(p=>CoreNestingV2ComplementaryPairs.CompatibleAngle(p.Candidate.Part,p.Candidate.AngleDegrees,settings)||
            settings.AdaptiveAngleRefinement&&!p.Candidate.Part.GrainLocked&&settings.AngleStepDegrees>0&&
            CoreNestingV2RotationAnalyzer.Analyze(p.Candidate.Part,settings).AllowedAngles.Any(a=>Math.Abs(a-p.Candidate.AngleDegrees)<.000001));
    /// <summary>
    /// Every property that affects placement must match exactly, including the stock key, where
    /// null equals null.
    /// </summary>
    private static bool SamePhysicalSheet(SheetInstance a,SheetInstance b)=>a.Width==b.Width&&a.Height==b.Height&&a.Thickness==b.Thickness&&
        a.MaterialKey==b.MaterialKey&&a.Stock?.Key==b.Stock?.Key&&a.CuttingToolDiameter==b.CuttingToolDiameter&&
        a.CuttingGap==b.CuttingGap&&a.Priority==b.Priority&&a.MarginLeft==b.MarginLeft&&a.MarginRight==b.MarginRight&&
        a.MarginBottom==b.MarginBottom&&a.MarginTop==b.MarginTop;
    /// <summary>
    /// Builds an empty copy of the target sheet and moves the source layout onto it. X keeps each
    /// part's offset from the sheet's MinX. With top set, every part shifts by target.MinY +
    /// EffectiveHeight − source.UsedMaxY, so the highest used point meets the top of the effective
    /// area.
    /// </summary>
    private static SheetInstance PlaceParts(SheetInstance target,SheetInstance source,bool top)
    {
        SheetInstance result=SheetInstance.CreateSingle(target.Width,target.Height,target.MarginLeft,target.MarginRight,target.MarginBottom,target.MarginTop,
            target.Thickness,target.Index,target.OriginX,target.OriginY,target.Priority,target.Material,target.Stock,target.CuttingToolDiameter,target.CuttingGap);
        foreach(PlacedPart part in source.Placed)result.Add(PlacedPart.Create(part.Candidate,target.MinX+part.MinX-source.MinX,
            top?target.MinY+target.EffectiveHeight-source.UsedMaxY+part.MinY:target.MinY+part.MinY-source.MinY));return result;
    }
}
