/*
 * Records how a nesting run tried to place each part and how often each sheet rejected a position.
 * During placement, a caller builds an Attempt for a part from the sheets already in use, adds
 * rejection reasons to it, then passes it to AddDecision, which stores an immutable decision with
 * a Finnish summary. Sheet-level counts build up separately through AddSheetRejection. Create
 * rebuilds an instance from existing data and checks it first.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed class CoreNestingV2PlacementDiagnostics
{
    private readonly List<CoreNestingV2PartDecision> _decisions = [];
    private readonly Dictionary<int, CoreNestingV2SheetRejections> _sheets = [];

    public IReadOnlyList<CoreNestingV2PartDecision> Decisions => _decisions;

    public IReadOnlyDictionary<int, CoreNestingV2SheetRejections> SheetRejections => _sheets;

    internal static CoreNestingV2PlacementDiagnostics Create(
        IReadOnlyList<CoreNestingV2PartDecision> decisions,
        IReadOnlyDictionary<int, IReadOnlyDictionary<V2PlacementRejection, int>> sheets)
    {
        var diagnostics = new CoreNestingV2PlacementDiagnostics();
        // ToArray gives each stored decision its own copy of the sheet list, so later changes to
        // the caller's list do not reach it.
        diagnostics._decisions.AddRange(decisions.Select(decision => decision with
        {
            UsedSheetsTried = decision.UsedSheetsTried.ToArray()
        }));

        foreach (var sheet in sheets)
        {
            foreach (var rejection in sheet.Value)
            {
                // Sheet numbers start at 1, so zero or negative keys throw, as do undefined
                // reasons and negative counts. A sheet with an empty reason map adds nothing.
                if (sheet.Key <= 0 || !Enum.IsDefined(rejection.Key) || rejection.Value < 0)
                    throw new ArgumentException("V2 placement diagnostics contain an invalid sheet, rejection reason, or count.");
                diagnostics.AddSheetRejection(sheet.Key, rejection.Key, rejection.Value);
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Sheet numbers are zero-based indices plus one, so sheets at indices 0 and 2 become [1, 3].
    /// </summary>
    internal Attempt CreateAttempt(PartShape part, IReadOnlyList<SheetInstance> usedSheets) => new(
        part.Id,
        usedSheets.Select(sheet => sheet.Index + 1).ToArray());

    /// <summary>
    /// UnopenedSheetsTried and the rejection summary are read at this call, so set them on the
    /// attempt before calling.
    /// </summary>
    internal void AddDecision(Attempt attempt, int? placedSheetNumber, bool openedNewSheet) => _decisions.Add(new(
        attempt.PartId,
        attempt.UsedSheetNumbers,
        attempt.UnopenedSheetsTried,
        placedSheetNumber,
        openedNewSheet,
        attempt.CreateRejectionSummary()));

    internal void AddSheetRejection(int sheetNumber, V2PlacementRejection reason, int count = 1)
    {
        // The entry is created on the first rejection for a sheet, and later calls add to its
        // counts.
        if (!_sheets.TryGetValue(sheetNumber, out var diagnostics))
            _sheets[sheetNumber] = diagnostics = new CoreNestingV2SheetRejections();
        diagnostics.Add(reason, count);
    }

    internal sealed class Attempt
    {
        private readonly Dictionary<V2PlacementRejection, int> _rejections = [];
        public Attempt(string partId, IReadOnlyList<int> usedSheetNumbers)
        {
            PartId = partId;
            UsedSheetNumbers = usedSheetNumbers;
        }

        public string PartId { get; }
        public IReadOnlyList<int> UsedSheetNumbers { get; }
        public int UnopenedSheetsTried { get; set; }

        /// <summary>
        /// GetValueOrDefault returns 0 for an unseen reason, so the first call stores just the
        /// count.
        /// </summary>
        public void AddRejection(V2PlacementRejection reason, int count = 1) =>
            _rejections[reason] = _rejections.GetValueOrDefault(reason) + count;

        /// <summary>
        /// With no rejections, a fixed message is returned. Otherwise entries are sorted by enum
        /// value, so two TooLarge rejections give "Liian iso tontti=2".
        /// </summary>
        public string CreateRejectionSummary() => _rejections.Count == 0
            ? "Ei sopivaa tontin kohtaa."
            : string.Join(", ", _rejections.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key.ToFinnish()}={pair.Value}"));
    }
}

public sealed record CoreNestingV2PartDecision(
    string PartId,
    IReadOnlyList<int> UsedSheetsTried,
    int UnopenedSheetsTried,
    int? PlacedSheetNumber,
    bool OpenedNewSheet,
    string RejectionSummary);

public sealed class CoreNestingV2SheetRejections
{
    private readonly Dictionary<V2PlacementRejection, int> _counts = [];
    public IReadOnlyDictionary<V2PlacementRejection, int> Counts => _counts;
    internal void Add(V2PlacementRejection reason, int count) => _counts[reason] = _counts.GetValueOrDefault(reason) + count;
}

public static class V2PlacementRejectionText
{
    /// <summary>
    /// Values not listed here fall back to the enum member name.
    /// </summary>
    public static string ToFinnish(this V2PlacementRejection reason) => reason switch
    {
        V2PlacementRejection.TooLarge => "Liian iso tontti",
        V2PlacementRejection.InsufficientFreeArea => "Vapaa pinta-ala ei riitä",
        V2PlacementRejection.PreviouslyFailed => "Aiempi epäonnistuminen",
        V2PlacementRejection.NfpNoPosition => "NFP ei löytänyt kohtaa",
        V2PlacementRejection.NfpCollisionRejected => "NFP hylkäsi törmäävän kohdan",
        V2PlacementRejection.GridNoPosition => "Ruudukko ei löytänyt kohtaa",
        _ => reason.ToString()
    };
}
