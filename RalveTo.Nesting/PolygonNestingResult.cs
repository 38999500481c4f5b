using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>A full solution: sheets with their parts, plus parts that could not be placed.</summary>
public sealed class PolygonNestingResult
{
    private readonly IReadOnlyList<PriorityGroupOutcome> _priorityGroupOutcomes;

    public NestingResourceReport? ResourceUsage { get; init; }

    /// <summary>
    /// Sheets and unplaced parts are kept by reference, and priority outcomes are computed once
    /// here, so later changes to either list are not reflected in PriorityGroupOutcomes.
    /// </summary>
    public PolygonNestingResult(IReadOnlyList<SheetInstance> sheets, IReadOnlyList<PartShape> unplaced, SortOrder? order, PlacementStrategy strategy, string selectionName, NestingDiagnostics? diagnostics = null, TimeSpan? elapsed = null, TimeSpan? sequenceElapsed = null, int sequencesTried = 1)
    {
        Diagnostics = diagnostics ?? new NestingDiagnostics();
        Sheets = sheets;
        Unplaced = unplaced;
        Order = order;
        Strategy = strategy;
        SelectionName = selectionName;
        Elapsed = elapsed ?? TimeSpan.Zero;
        // With no sequence time given, the whole pass time stands in, so SequenceElapsed never
        // exceeds Elapsed unless passed explicitly.
        SequenceElapsed = sequenceElapsed ?? Elapsed;
        // Clamped so at least one sequence is always reported, even for zero or negative input.
        SequencesTried = Math.Max(1, sequencesTried);
        _priorityGroupOutcomes = PriorityGroupingEngine.Analyze(sheets, unplaced);
    }

    /// <summary>Time at which the incumbent feasible result was last improved, when known.</summary>
    public TimeSpan? FirstFeasibleElapsed { get; internal set; }
    /// <summary>Managed allocation delta observed around nesting, in bytes.</summary>
    public long AllocatedBytes { get; internal set; }

    public IReadOnlyList<SheetInstance> Sheets { get; }
    public IReadOnlyList<PartShape> Unplaced { get; }
    /// <summary>Required parts that still could not be placed after all sheets.</summary>
    public int UnplacedRequiredCount => Unplaced.Count(static b => !b.IsOptional);
    /// <summary>Optional parts left unassigned.</summary>
    public int UnplacedOptionalCount => Unplaced.Count(static b => b.IsOptional);
    public NestingDiagnostics Diagnostics { get; }

    // ── Which candidate produced this result (for diagnostics / tuning) ───────
    public SortOrder? Order { get; }
    public PlacementStrategy Strategy { get; }
    public string SelectionName { get; }
    /// <summary>Total elapsed time of the pass that produced this result.</summary>
    public TimeSpan Elapsed { get; internal set; }
    /// <summary>Elapsed time until this candidate became the incumbent winner.</summary>
    public TimeSpan SequenceElapsed { get; internal set; }
    /// <summary>How many sequences had been evaluated when the winner was selected.</summary>
    public int SequencesTried { get; internal set; } = 1;
    /// <summary>Thread id that executed the incumbent sequence; 0 means it was not recorded.</summary>
    public int ThreadId { get; internal set; }

    // ── Aggregates for selecting between candidate solutions ──────────────────
    public int PlacedCount { get { int n = 0; foreach (var s in Sheets) n += s.Placed.Count; return n; } }
    public int UsedSheetCount { get { int n = 0; foreach (var s in Sheets) if (s.IsUsed) n++; return n; } }
    public double UsedSheetArea => Sheets.Where(s => s.IsUsed).Sum(s => s.Area);
    public bool PriorityGroupingApplied { get; internal set; }
    public double GroupingMaterialIncreasePercent { get; internal set; }
    public NestingQualityMetrics Quality => NestingQualityMetrics.From(this);

    /// <summary>Per-priority member placement and split status.</summary>
    public IReadOnlyList<PriorityGroupOutcome> PriorityGroupOutcomes => _priorityGroupOutcomes;
    /// <summary>
    /// A group on three sheets counts as two splits; a group on zero or one sheet counts as none.
    /// </summary>
    public int PriorityGroupSplitCount => PriorityGroupOutcomes.Sum(static g => Math.Max(0, g.SheetNumbers.Count - 1));
    /// <summary>
    /// Only Required groups decide this, so it is true when there are no Required groups.
    /// </summary>
    public bool RequiredPriorityGroupsSatisfied => PriorityGroupOutcomes.Where(static g => g.Mode == PartGroupingMode.RequireSameSheet).All(static g => g.IsSatisfied);

    /// <summary>Used-sheet utilization: parts area / utilized sheet area. 0..1, higher is better.</summary>
    public double Utilization
    {
        get
        {
            double sheetArea = 0, partArea = 0;
            foreach (var s in Sheets)
            {
                if (!s.IsUsed) continue;
                sheetArea += s.Area; partArea += s.PlacedArea;
            }
            // Returns 0 rather than dividing by zero when no sheet is used.
            return sheetArea > 0 ? partArea / sheetArea : 0;
        }
    }

    /// <summary>Σ per-sheet (occupied / sheet)² over used sheets — higher means parts packed into fewer, denser sheets.</summary>
    public double Concentration
    {
        // Squaring rewards uneven fill: two sheets at 0.9 and 0.1 give 0.82, while two at 0.5 give
        // only 0.5.
        get { double c = 0; foreach (var s in Sheets) if (s.IsUsed) { var u = s.Utilization; c += u * u; } return c; }
    }

    /// <summary>Σ per-sheet used-extent ratio over used sheets — lower is better.</summary>
    public double Spread
    {
        get { double r = 0; foreach (var s in Sheets) if (s.IsUsed) r += s.UsedExtentRatio; return r; }
    }

    /// <summary>Dimensions of the largest reusable remnant across all used sheets.</summary>
    public (double Length, double Width) LargestRemnant
    {
        get
        {
            // Remnants are compared by area, so a long thin remnant can win over a squarer one;
            // with no used sheet the result is (0, 0).
            double bestArea = 0;
            (double Length, double Width) best = (0, 0);
            foreach (var s in Sheets)
            {
                if (!s.IsUsed) continue;
                var r = s.LargestRemnant; double a = r.Width * r.Height;
                // Strict comparison keeps the first sheet's remnant when areas tie.
                if (a > bestArea) { bestArea = a; best = r; }
            }
            return best;
        }
    }

    /// <summary>Overall score for this layout (higher is better). Weights placed-part count far above sheet count,
    /// then concentration and spread.</summary>
    public double Score => 1_000_000d * PlacedCount - 1_000d * UsedSheetCount + 100 * Concentration - 60 * Spread;
}
