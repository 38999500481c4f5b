/*
 * Nests a large part list in consecutive windows on a bounded set of active sheets, then checks
 * that the final layout is exact. Run asks the planner for each window's parts and sheets and
 * nests them with one engine. Each attempt is recorded in the accumulator before the planner
 * decides whether to accept it or to retry the window with all sheets. Grouping totals carry from
 * one window's winner into the next window's budget. After the last window, required parts that
 * are still unplaced get one completion pass on the final sheets; optional fill runs once, and
 * Validate audits the combined result before it is returned.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Owns bounded-active-sheet execution and exact final-layout validation.
/// </summary>
internal static class CoreNestingV2RollingBatchRunner
{
	/// <summary>
	/// Null inputs throw before any work, and cancellation is checked before each window and each
	/// attempt. The returned metrics record the number of windows, the retries and the peak
	/// active-sheet count next to the validated result.
	/// </summary>
	public static CoreNestingV2RollingExecution Run(IReadOnlyList<PartShape> parts, IReadOnlyList<SheetDefinition> stock, NestingSettings s, CoreNestingV2SearchOptions o, CancellationToken ct = default, IProgress<CoreNestingV2RollingProgress>? progress = null, int windowSize = 600, CoreNestingV2RollingBatchPolicy? policy = null)
	{
		ArgumentNullException.ThrowIfNull(parts);
		ArgumentNullException.ThrowIfNull(stock);
		ArgumentNullException.ThrowIfNull(s);
		ArgumentNullException.ThrowIfNull(o);
		ct.ThrowIfCancellationRequested();
		// The input lists are copied to arrays and the settings records are shallow-copied with an
		// empty with, so the whole run works on one fixed snapshot; a null policy falls back to
		// Normal.
		var allParts=parts.ToArray(); var allStock=stock.ToArray(); var s2=s with{}; var o2=o with{}; var effectivePolicy=policy??CoreNestingV2RollingBatchPolicy.Normal;
		var all=CoreNestingV2SheetSource.Create(allStock,s2).Create();
		// The planner owns the window order, the active sheet subset and the master sheets; the
		// policy supplies the active used-sheet limit and whether full-stock retries are allowed.
		var planner=CoreNestingV2RollingBatchPlanner.Create(allParts,all,s2,windowSize,effectivePolicy.ActiveUsedSheetCount,effectivePolicy.AllowFullStockRetry);
		var engine=new CoreNestingV2Engine(true,o2);
		var accumulator=new RollingResultAccumulator(o2); var windows=new List<CoreNestingV2RollingWindowMetrics>(); var total=Stopwatch.StartNew();
		// Only parts with a non-empty PriorityGroup and the default GroupingMode count as grouped,
		// and the waste allowance is the strictest one among them (allowances of 5 and 10 give 5).
		// The grouping flag and the area totals below persist across windows.
		var groupedParts=allParts.Where(static p=>p.PriorityGroup.Length>0&&p.GroupingMode==default).ToArray(); var hasPriorityGroups=groupedParts.Length>0; var groupWasteAllowance=hasPriorityGroups?groupedParts.Min(static p=>p.GroupWasteAllowancePercent):0; var priorityGroupingApplied=false; var groupingMaterialIncreaseArea=0d; var groupingBaselineUsedSheetArea=0d; var previousOrderedIndex=0; var peakActive=0;
		// Ceiling division: 1250 ordered parts with a window of 600 gives (1250+599)/600 = 3
		// windows, and zero parts gives 0, which Math.Max raises to 1.
		var plannedWindows=Math.Max(1,(planner.TotalOrderedPartCount+windowSize-1)/windowSize);
		while(!planner.IsComplete)
		{
			ct.ThrowIfCancellationRequested();
			// The window number is 1-based. requestedCount is taken before acceptance moves the
			// planner on, so it still counts the parts that this window handles.
			var number=planner.AcceptedWindowCount+1; var requestedCount=planner.CurrentParts.Count;
			// Keep timing work off the hot path unless observation is enabled.
			var windowTimePlan=NestingTimeObservation.Enabled(vj.avp.gY())
				? NestingTimePlan.EstimateGeometryWork(planner.CurrentParts,null)
				: 0;
			// The snapshot of FullStockRetryWinnerCount lets the code tell later whether this
			// window's full-stock retry won. activeStockCount is the active set at the start of
			// the window.
			var retries=0; var wasRetry=false; var winnerRetries=planner.FullStockRetryWinnerCount; var activeStockCount=planner.CurrentActiveSheetIndices.Count;
			var initialAttempt=-1;
			CoreNestingV2Result? initialResult=null;
			var winningAttempt=-1;
			CoreNestingV2Result? accepted=null;
			peakActive=Math.Max(peakActive,activeStockCount);
			var windowTimer=Stopwatch.StartNew();
			progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.WindowStarted,number,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,activeStockCount));
			CoreNestingV2RollingBatchAcceptance acceptance;
			// The loop runs once when the planner accepts the first result, and again each time
			// the planner answers RetryWithAllSheets.
			do
			{
				ct.ThrowIfCancellationRequested();
				retries++;
				peakActive=Math.Max(peakActive,planner.CurrentActiveSheetIndices.Count);
				// Each attempt builds its sheets from the planner's current state, so a retry sees
				// whatever sheet set the planner chose after asking for it.
				var source=planner.CreateInitialSheets();
				var activeArea=source.Where(static sheet=>sheet.IsUsed).Sum(static sheet=>sheet.Area);
				// The spare area is the master used-sheet area that lies outside this attempt's
				// used sheets, clamped at zero (master 10, active 4 gives 6). No budget is built
				// when no part is grouped.
				var budget=hasPriorityGroups?new CoreNestingV2GroupingBudget(Math.Max(0,planner.MasterUsedSheetArea-activeArea),groupingMaterialIncreaseArea,groupWasteAllowance,priorityGroupingApplied):null;
				var result=engine.Nest(planner.CurrentParts,source,s2,ct,false,budget,true);
				// Optional fill runs once on the aggregate result at the end, so a window result
				// that has already tried it is rejected.
				if(result.OptionalFillAttempted) throw new InvalidOperationException(vj.avp.gy());
				// Every attempt is added before acceptance, so a losing initial attempt still adds
				// its counters and workload to the aggregate.
				var attempt=accumulator.Add(result);
				acceptance=planner.AcceptInitialResult(result);
				// After a retry request, the initial attempt is kept as the fallback; continue
				// jumps to the while condition, which holds, so the loop runs again.
				if(acceptance==CoreNestingV2RollingBatchAcceptance.RetryWithAllSheets)
				{
					wasRetry=true;
					initialAttempt=attempt;
					initialResult=result;
					progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.FullStockRetry,number,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,planner.CurrentActiveSheetIndices.Count));
					continue;
				}
				// The count rises only if the planner let the retry win. If it did not, a window
				// that retried keeps its initial attempt: for example, with the winner count at 2
				// before and after, winningAttempt becomes initialAttempt.
				var acceptedWinningRetry=planner.FullStockRetryWinnerCount>winnerRetries;
				if(wasRetry&&!acceptedWinningRetry)
				{
					winningAttempt=initialAttempt;
					accepted=initialResult!;
				}
				else
				{
					winningAttempt=attempt;
					accepted=result;
				}
				// Only the winner is marked as accepted. The accepted list feeds the aggregate's
				// "accepted" flags and its last-winner values, while the counters still sum over
				// every attempt.
				accumulator.Accept(winningAttempt);
			}while(acceptance==CoreNestingV2RollingBatchAcceptance.RetryWithAllSheets);
			if(accepted is null) throw new InvalidOperationException(vj.avp.gZ());
			// The grouping flag is sticky across windows, but the area totals are replaced by the
			// winner's values and passed back into the next window's budget.
			priorityGroupingApplied|=accepted.PriorityGroupingApplied;
			if(hasPriorityGroups)
			{
				groupingBaselineUsedSheetArea=accepted.GroupingBaselineUsedSheetArea;
				groupingMaterialIncreaseArea=accepted.GroupingMaterialIncreaseArea;
			}

			windowTimer.Stop();
			// A checkpoint is offered once each window is accepted, using the current master
			// sheets.
			if(NestingRunProtection.Active) NestingRunProtection.CaptureActive(planner.CreateFreshSheets(),vj.avp.gz(),false);
			// The running index counts ordered parts already handled; it drives the progress
			// reports and the estimate of remaining time.
			previousOrderedIndex+=requestedCount;
			// The estimate is positive only when observation was enabled for this window. The
			// remaining time scales the per-part estimate by the parts left: a plan of 30 for 600
			// parts with 650 left gives 32.5. Math.Max guards an empty window.
			if(windowTimePlan>0)
			{
				NestingTimeObservation.ReportProgress(
					vj.avp.gY(),
					vj.avp.HA(),
					windowTimePlan,
					windowTimer.Elapsed.TotalSeconds,
					windowTimePlan/Math.Max(1,requestedCount)*Math.Max(0,planner.TotalOrderedPartCount-previousOrderedIndex),
					0);
			}
			// The winner flag here repeats the comparison made inside the loop, so it is true only
			// when this window's retry won.
			windows.Add(new CoreNestingV2RollingWindowMetrics(number,requestedCount,retries,activeStockCount,wasRetry,planner.FullStockRetryWinnerCount>winnerRetries,planner.MasterUsedSheetCount,planner.Unplaced.Count,windowTimer.Elapsed));
			progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.WindowCompleted,number,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,activeStockCount));
		}
		NestingTimeObservation.Stage(vj.avp.gY(),vj.avp.fU());
		// These are the master sheets after every window, and the completion pass starts from
		// them.
		var sheets=planner.CreateFreshSheets();
		var allUnplaced=planner.Unplaced.ToArray();
		// Required and optional leftovers are split so that the completion pass nests only
		// required parts, and the optional ones wait for optional fill.
		var requiredUnplaced=allUnplaced.Where(static part=>!part.IsOptional).ToArray();
		var optionalOnly=allUnplaced.Where(static part=>part.IsOptional).ToArray();
		// This stays zero when no required part was left over; otherwise it becomes the number the
		// completion pass managed to place.
		var requiredUnplacedCount=0;
		if(requiredUnplaced.Length>0)
		{
			progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.RequiredCompletion,windows.Count,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,sheets.Count));
			// This exact pass repairs the final pool without
			// mixing it with optional work.  Windowing remains the first attempt.
			var groupingBudget=hasPriorityGroups?new CoreNestingV2GroupingBudget(0,groupingMaterialIncreaseArea,groupWasteAllowance,priorityGroupingApplied):null;
			// The required leftovers are nested onto the full final sheet list, and its result is
			// recorded and accepted like a window attempt, so its counters join the aggregate.
			var requiredResult=engine.Nest(requiredUnplaced,sheets,s2,ct,false,groupingBudget,true);
			var requiredAttempt=accumulator.Add(requiredResult);
			accumulator.Accept(requiredAttempt);
			priorityGroupingApplied|=requiredResult.PriorityGroupingApplied;
			if(hasPriorityGroups)
			{
				groupingBaselineUsedSheetArea=requiredResult.GroupingBaselineUsedSheetArea;
				groupingMaterialIncreaseArea=requiredResult.GroupingMaterialIncreaseArea;
			}
			sheets=requiredResult.Sheets;
			// The number placed is the leftover count minus the count still unplaced: 12 leftovers
			// with 3 still unplaced gives 9.
			requiredUnplacedCount=requiredUnplaced.Length-requiredResult.UnplacedRequiredCount;
			allUnplaced=requiredResult.Unplaced.Concat(optionalOnly).ToArray();
		}
		// Deferred overproduction is reported as unplaced, so every input part appears in the
		// result and the conservation audit balances.
		var finalUnplaced=allUnplaced.Concat(planner.DeferredOverproduction).ToArray();
		var engineResult=accumulator.CreateEngineResult(sheets,finalUnplaced,total.Elapsed,priorityGroupingApplied,groupingBaselineUsedSheetArea,groupingMaterialIncreaseArea);
		progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.OptionalFill,windows.Count,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,sheets.Count));
		// Optional fill runs once, on the aggregate built from the final sheets and the unplaced
		// list.
		var withOptional=CoreNestingV2OptionalFill.Add(engineResult,s2,ct);
		// TotalElapsed is overwritten after the stopwatch stops, so it includes optional fill.
		// Validate requires the used-sheet count from before optional fill, so the fill must not
		// raise it.
		total.Stop();withOptional=withOptional with{TotalElapsed=total.Elapsed};Validate(allParts,withOptional,s2,engineResult.UsedSheetCount);
		var execution=new CoreNestingV2RollingBatchMetrics(windows.Count,windowSize,planner.TotalOrderedPartCount,planner.DeferredOverproduction.Count,planner.FullStockRetryCount,planner.FullStockRetryWinnerCount,requiredUnplaced.Length,requiredUnplacedCount,peakActive,total.Elapsed,windows.ToArray(),accumulator.PlacementDiagnostics)
			{ActiveUsedSheetLimit=effectivePolicy.ActiveUsedSheetCount,FullStockRetryEnabled=effectivePolicy.AllowFullStockRetry};
		// The final report passes zero as the active-sheet count.
		progress?.Report(new CoreNestingV2RollingProgress(CoreNestingV2RollingProgressStage.Completed,windows.Count,plannedWindows,previousOrderedIndex,planner.TotalOrderedPartCount,0));
		return new(withOptional,execution);
	}
	/// <summary>
	/// Validates the real collection return, accepted sheets, and identity-counted
	/// ownership. Sheet recency is deliberately not part of the allowed expected state.
	/// </summary>
	private static void Validate(IReadOnlyList<PartShape> parts,CoreNestingV2Result result,NestingSettings settings,int expectedUsedSheetCount)
	{
		// The geometric check comes first. A layout with collisions or edge violations fails with
		// both counts in the message.
		var safety=FinalLayoutSafety.Validate(result.Sheets,settings);
		if(!safety.IsSafe) throw new InvalidOperationException(vj.avp.Ha()+vj.avp.bx()+safety.CollisionCount+vj.avp.bY()+safety.EdgeViolationCount+vj.avp.by());
		if(!CoreNestingV2ConstraintPolicy.HasEveryCompletePriorityGroup(result)) throw new InvalidOperationException(vj.avp.HB());
		// The used-sheet count must equal the count given by the caller exactly, not just stay
		// under it.
		if(result.UsedSheetCount!=expectedUsedSheetCount) throw new InvalidOperationException(vj.avp.Hb());
		// Each placement must be allowed on its sheet, and a grain-locked part must lie at a
		// multiple of 180 degrees.
		foreach(var sheet in result.Sheets) foreach(var placed in sheet.Placed)
		{
			var part=placed.Candidate.Part;
			if(!sheet.Accepts(part)) throw new InvalidOperationException(vj.avp.HC()+part.Id+vj.avp.Hc());
			if(part.GrainLocked&&!IsAxisAligned(placed.Candidate.AngleDegrees)) throw new InvalidOperationException(vj.avp.HD()+part.Id+vj.avp.Hd());
		}
		// The expected multiset is rebuilt from the input parts through the same global batch
		// order, deferred overproduction included, so the audit is independent of the planner's
		// bookkeeping.
		var order=CoreNestingV2GlobalBatchOrder.Create(parts);
		var expected=CountParts(order.Parts.Concat(order.DeferredOverproduction));
		// The conservation audit counts parts by their complete identity, not by Id alone.
		var actual=CountParts(result.Sheets.SelectMany(static sheet=>sheet.Placed).Select(static placed=>placed.Candidate.Part).Concat(result.Unplaced));
		// Equal key counts plus an equal count for every expected key mean the two multisets are
		// identical: nothing is lost, duplicated or swapped.
		if(expected.Count!=actual.Count||expected.Any(p=>!actual.TryGetValue(p.Key,out var n)||n!=p.Value)) throw new InvalidOperationException(vj.avp.HE());
	}
	/// <summary>
	/// The angle is folded into [0, 180), and only values within 1e-6 of 0 or 180 pass. So -180,
	/// 360 and 179.9999999 pass, while 90 and -90 fail.
	/// </summary>
	private static bool IsAxisAligned(double angle)
	{
		var rounded=angle%180; if(rounded<0) rounded+=180;
		return rounded<=1e-6||180-rounded<=1e-6;
	}
	/// <summary>
	/// Builds a multiset keyed by full part identity, where each duplicate adds one to its key's
	/// count.
	/// </summary>
	private static Dictionary<FinalPartIdentity,int> CountParts(IEnumerable<PartShape> parts)
	{
		var result=new Dictionary<FinalPartIdentity,int>();
		foreach(var part in parts) { var key=FinalPartIdentity.Create(part); result[key]=result.GetValueOrDefault(key)+1; }
		return result;
	}
	/// <summary>
	/// Record-struct equality compares every field. The doubles are stored as raw bit patterns, so
	/// matching is exact: 0.0 and -0.0 differ, and a NaN matches itself.
	/// </summary>
	private readonly record struct FinalPartIdentity(string Id,long GeometryVersion,long WidthBits,long HeightBits,long AreaBits,int Priority,bool GrainLocked,bool IsOptional,ToleranceCopyKind ToleranceCopyKind,long ThicknessBits,string MaterialKey,string PriorityGroup,PartGroupingMode GroupingMode,long GroupWasteBits)
	{
		public static FinalPartIdentity Create(PartShape part)=>new(part.Id,part.GeometryVersion,BitConverter.DoubleToInt64Bits(part.Width),BitConverter.DoubleToInt64Bits(part.Height),BitConverter.DoubleToInt64Bits(part.Area),part.Priority,part.GrainLocked,part.IsOptional,part.ToleranceCopyKind,BitConverter.DoubleToInt64Bits(part.Thickness),part.MaterialKey,part.PriorityGroup,part.GroupingMode,BitConverter.DoubleToInt64Bits(part.GroupWasteAllowancePercent));
	}
	/// <summary>
	/// Keeps every attempt's heavy geometry out of the long-lived accumulation,
	/// then builds one aggregate result for downstream finalization.
	/// </summary>
	private sealed class RollingResultAccumulator
	{
		/// <summary>
		/// The settings are needed only at aggregation, where a workload policy override takes
		/// precedence.
		/// </summary>
		private readonly CoreNestingV2SearchOptions _options;
		/// <summary>
		/// Holds every attempt, each stripped of its geometry; the index of an attempt is its
		/// position in this list.
		/// </summary>
		private readonly List<CoreNestingV2Result> _attempts;
		/// <summary>
		/// Holds only the winners, and may hold the same stripped instance that sits in the
		/// attempts list.
		/// </summary>
		private readonly List<CoreNestingV2Result> _accepted;
		private readonly List<CoreNestingV2PlacementDiagnostics> _placementDiagnostics;
		/// <summary>
		/// Placement attribution is kept separate from result retention so every
		/// attempted window remains observable after its lightweight result is
		/// appended.
		/// </summary>
		public IReadOnlyList<CoreNestingV2PlacementDiagnostics> PlacementDiagnostics=>_placementDiagnostics.ToArray();

		public RollingResultAccumulator(CoreNestingV2SearchOptions o) { _options = o; _attempts = []; _accepted = []; _placementDiagnostics=[]; }

		/// <summary>
		/// Diagnostics are saved separately before the copy drops the sheets, the unplaced parts
		/// and the diagnostics. The returned index is what Accept expects.
		/// </summary>
		public int Add(CoreNestingV2Result r)
		{
			var diagnostics=r.PlacementDiagnostics;
			if(diagnostics is not null) _placementDiagnostics.Add(diagnostics);
			_attempts.Add(r with { Sheets = Array.Empty<SheetInstance>(), Unplaced = Array.Empty<PartShape>(),PlacementDiagnostics=null });
			return _attempts.Count - 1;
		}
		public void Accept(int attemptIndex)
		{
			// The unsigned cast also rejects negative indexes, because -1 becomes a very large
			// value.
			if((uint)attemptIndex>=(uint)_attempts.Count) throw new ArgumentOutOfRangeException(nameof(attemptIndex));
			_accepted.Add(_attempts[attemptIndex]);
		}
		/// <summary>
		/// Fails unless at least one attempt was added and one was accepted. Counters and
		/// "attempted" flags cover all attempts, "accepted" flags and winner lists cover accepted
		/// ones only, and the before-values come from the last accepted result.
		/// </summary>
		public CoreNestingV2Result CreateEngineResult(IReadOnlyList<SheetInstance> sheets,IReadOnlyList<PartShape> unplaced,TimeSpan elapsed,bool priorityGroupingApplied,double groupingBaselineUsedSheetArea,double groupingMaterialIncreaseArea)
		{
			if(_attempts.Count==0) throw new InvalidOperationException(vj.avp.tb());
			if(_accepted.Count==0) throw new InvalidOperationException(vj.avp.tC());
			var last=_accepted[^1];
			var workload=_attempts.Select(static attempt=>attempt.Workload).Aggregate(CoreNestingV2WorkloadSnapshot.Empty,static (current,next)=>current.Add(next));
			// Sheets are reordered by Index. The grouping increase percent is 100 × increase /
			// baseline, so 2 over 40 gives 5, and it is 0 when the baseline is at most 1e-7.
			var r = new CoreNestingV2Result(sheets.OrderBy(static sheet=>sheet.Index).ToArray(),unplaced.ToArray(),elapsed,Sum(a => a.EngineElapsed),Sum(a => a.CandidateChecks),Sum(a => a.NfpSearches),
				Sum(a => a.NfpHits),CacheTotal(_attempts.Select(a=>a.CacheProfile)))
			{ SequencesTried=Sum(a=>a.SequencesTried),PriorityGroupingApplied=priorityGroupingApplied,GroupingMaterialIncreasePercent=groupingBaselineUsedSheetArea>1e-7?100*groupingMaterialIncreaseArea/groupingBaselineUsedSheetArea:0,GroupingBaselineUsedSheetArea=groupingBaselineUsedSheetArea,GroupingMaterialIncreaseArea=groupingMaterialIncreaseArea,
				FixedSequenceAttempts=Sum(a=>a.FixedSequenceAttempts),EvolutionaryAttemptsTried=Sum(a=>a.EvolutionaryAttemptsTried),EvolutionarySearchElapsed=Sum(a=>a.EvolutionarySearchElapsed),EvolutionarySearchBudgetReached=_attempts.Any(a=>a.EvolutionarySearchBudgetReached),
				ExistingSheetSearches=Sum(a=>a.ExistingSheetSearches),NewSheetSearches=Sum(a=>a.NewSheetSearches),ExactPlacementFailureIndexHits=Sum(a=>a.ExactPlacementFailureIndexHits),ExactPlacementFailureReplayedGridPositions=Sum(a=>a.ExactPlacementFailureReplayedGridPositions),
				NfpCandidatePositions=Sum(a=>a.NfpCandidatePositions),NfpRejectedCandidates=Sum(a=>a.NfpRejectedCandidates),GridFallbacks=Sum(a=>a.GridFallbacks),NfpElapsed=Sum(a=>a.NfpElapsed),HoleAndConcavitySearches=Sum(a=>a.HoleAndConcavitySearches),HoleAndConcavityCandidatePositions=Sum(a=>a.HoleAndConcavityCandidatePositions),HoleAndConcavityRejectedCandidates=Sum(a=>a.HoleAndConcavityRejectedCandidates),
				HolePlacements=Sum(a=>a.HolePlacements),ConcavityPlacements=Sum(a=>a.ConcavityPlacements),PairHintAttempts=Sum(a=>a.PairHintAttempts),PairPlacements=Sum(a=>a.PairPlacements),PairHintFallbacks=Sum(a=>a.PairHintFallbacks),FourPartHintCandidatePositions=Sum(a=>a.FourPartHintCandidatePositions),FourPartPairPlacements=Sum(a=>a.FourPartPairPlacements),AdaptiveAnglePlacements=Sum(a=>a.AdaptiveAnglePlacements),AdaptivePairPlacements=Sum(a=>a.AdaptivePairPlacements),NewSheetRepairVariantsCompared=_attempts.Any(a=>a.NewSheetRepairVariantsCompared),NewSheetRepairUsedByWinner=_accepted.Any(a=>a.NewSheetRepairUsedByWinner),NewSheetRepairVariantsSkipped=_attempts.Any(a=>a.NewSheetRepairVariantsSkipped),OnePartRepairAttempts=Sum(a=>a.OnePartRepairAttempts),OnePartRepairSuccesses=Sum(a=>a.OnePartRepairSuccesses),OnePartRepairFailureCacheHits=Sum(a=>a.OnePartRepairFailureCacheHits),OnePartRepairFailureCacheReplayedCandidatePositions=Sum(a=>a.OnePartRepairFailureCacheReplayedCandidatePositions),OnePartRepairElapsed=Sum(a=>a.OnePartRepairElapsed),NewSheetSelections=_accepted.SelectMany(static a=>a.NewSheetSelections).ToArray() };
			// Phase entries get 1-based attempt labels. The best unrecoverable waste is the
			// smallest positive value, or 0. Diagnostics are kept only for a single attempt with
			// one diagnostic. The interruption cause is the first one that is not None.
			r=r with {WinningSequenceName=vj.avp.tc()+_attempts.Count+vj.avp.tD(),
			PostImprovementAttempted=_attempts.Any(static a=>a.PostImprovementAttempted),PostImprovementAccepted=_accepted.Any(static a=>a.PostImprovementAccepted),
			PostImprovementAttempts=Sum(static a=>a.PostImprovementAttempts),
			PostImprovementCompletedProposals=Sum(static a=>a.PostImprovementCompletedProposals),
			PostImprovementSheetIndexes=_accepted.SelectMany(static a=>a.PostImprovementSheetIndexes).Distinct().OrderBy(static a=>a).ToArray(),PostImprovementElapsed=Sum(static a=>a.PostImprovementElapsed),
			PostImprovementPhaseBreakdown=string.Join(vj.avp.td(),_attempts.Select(static (a,index)=>(Attempt:a,Index:index)).Where(static item=>item.Attempt.PostImprovementPhaseBreakdown.Length>0).Select(static item=>vj.avp.vi()+(item.Index+1)+vj.avp.kM()+item.Attempt.PostImprovementPhaseBreakdown)),
			OperationTimings=CombineOperations(_attempts.SelectMany(static a=>a.OperationTimings)),
			PostImprovementPhaseOperations=_attempts.SelectMany(static (a,index)=>a.PostImprovementPhaseOperations.Select(phase=>(vj.avp.vi()+(index+1)+vj.avp.kM()+phase.PhaseName,phase.Operations))).ToArray(),
			PostImprovementBestObservedRemnantArea=_accepted.Max(static a=>a.PostImprovementBestObservedRemnantArea),
			PostImprovementBestObservedUnrecoverableWaste=_accepted.Select(static a=>a.PostImprovementBestObservedUnrecoverableWaste).Where(static waste=>waste>0).DefaultIfEmpty(0).Min(),
			BeforePostImprovementWasteArea=last.BeforePostImprovementWasteArea,BeforePostImprovementLargestRemnant=last.BeforePostImprovementLargestRemnant,BeforePostImprovementLastUsefulRemnant=last.BeforePostImprovementLastUsefulRemnant,
			TargetedRotationRescueAttempted=_attempts.Any(static a=>a.TargetedRotationRescueAttempted),TargetedRotationRescueAccepted=_accepted.Any(static a=>a.TargetedRotationRescueAccepted),TargetedRotationRescueEmptiedSourceSheet=_accepted.Any(static a=>a.TargetedRotationRescueEmptiedSourceSheet),
			TargetedRotationRescueElapsed=Sum(static a=>a.TargetedRotationRescueElapsed),
			TargetedRotationRescueMoves=_accepted.SelectMany(static a=>a.TargetedRotationRescueMoves).ToArray(),
			TargetedRotationRescuePlacementRequests=Sum(static a=>a.TargetedRotationRescuePlacementRequests),
			TargetedRotationRescuePlacementSearches=Sum(static a=>a.TargetedRotationRescuePlacementSearches),
			TargetedRotationRescueCacheHits=Sum(static a=>a.TargetedRotationRescueCacheHits),
			BeforeTargetedRotationRescueUsedSheetCount=last.BeforeTargetedRotationRescueUsedSheetCount,BeforeTargetedRotationRescueWasteArea=last.BeforeTargetedRotationRescueWasteArea,BeforeTargetedRotationRescueRemnantArea=last.BeforeTargetedRotationRescueRemnantArea,
			PlacementDiagnostics=_attempts.Count==1&&_placementDiagnostics.Count==1?_placementDiagnostics[0]:null,
			FourPartBaselineCompared=_attempts.Any(static a=>a.FourPartBaselineCompared),FourPartLayoutAccepted=_accepted.Any(static a=>a.FourPartLayoutAccepted),Workload=workload,WorkloadPolicy=_options.WorkloadPolicyOverride??last.WorkloadPolicy,WorkloadEnvironment=last.WorkloadEnvironment,
			InterruptionCause=_attempts.Select(static a=>a.InterruptionCause).FirstOrDefault(static cause=>cause!=CoreNestingV2InterruptionCause.None),
			};
			return r;
		}
		private int Sum(Func<CoreNestingV2Result,int> f) => _attempts.Sum(f);
		private long Sum(Func<CoreNestingV2Result,long> f) => _attempts.Sum(f);
		/// <summary>
		/// TimeSpans are summed through their ticks, because Enumerable.Sum has no TimeSpan
		/// overload.
		/// </summary>
		private TimeSpan Sum(Func<CoreNestingV2Result,TimeSpan> f) => TimeSpan.FromTicks(_attempts.Sum(a=>f(a).Ticks));
		/// <summary>
		/// Each of the four cache kinds is totalled separately across every attempt's profile.
		/// </summary>
		private static GeometryCacheProfile CacheTotal(IEnumerable<GeometryCacheProfile> profiles)
		{
			var all=profiles.ToArray();
			return new GeometryCacheProfile(Usage(all.Select(static p=>p.CandidateGeometry)),Usage(all.Select(static p=>p.AngleSets)),Usage(all.Select(static p=>p.ConvexDecomposition)),Usage(all.Select(static p=>p.NoFitPolygons)));
		}
		/// <summary>
		/// Requests and builds are summed independently for one cache kind.
		/// </summary>
		private static GeometryCacheUsage Usage(IEnumerable<GeometryCacheUsage> usages)=>new(usages.Sum(static u=>u.Requests),usages.Sum(static u=>u.Builds));
		/// <summary>
		/// Rebuilds the aggregate telemetry with exact call/time sums for each
		/// operation, merging duplicate operation rows.
		/// </summary>
		private static IReadOnlyList<EngineOperationTiming> CombineOperations(IEnumerable<EngineOperationTiming> timings)=>
			timings.GroupBy(static timing=>timing.Operation).OrderBy(static group=>group.Key)
				.Select(static group=>new EngineOperationTiming(group.Key,group.Sum(static timing=>timing.Calls),TimeSpan.FromTicks(group.Sum(static timing=>timing.Elapsed.Ticks)))).ToArray();
	}
}
