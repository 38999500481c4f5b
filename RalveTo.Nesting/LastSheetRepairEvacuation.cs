using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Moves one part from a sheet being emptied onto the given sheets: the first sheet, in the given
/// order, that accepts the part and has room for it at one of its allowed angles receives it.
/// </summary>
internal static class LastSheetRepairEvacuation
{
    /// <summary>
    /// Adds the part to the first sheet where a search finds a safe position and returns true;
    /// returns false and leaves every sheet unchanged when no sheet has room.
    /// </summary>
    internal static bool Apply(PartShape part, IReadOnlyList<SheetInstance> sheets, NestingSettings settings, CancellationToken cancellationToken)
    {
        var angles = CoreNestingV2RotationAnalyzer.Analyze(part, settings).AllowedAngles;
        foreach (var sheet in sheets.Where(sheet => sheet.Accepts(part)))
        {
            var sheetSettings = sheet.ApplyCuttingTool(settings);
            var gap = PolygonNestingEngine.SearchGap(sheetSettings);
            foreach (var angle in angles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = Candidate.Create(part, angle);
                if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight)
                    continue;
                var position = PolygonNestingEngine.FindFirstFit(candidate, sheet, gap, sheetSettings.GridStep,
                    sheetSettings.AllowHoleNesting, sheetSettings.ConcavityThreshold, sheetSettings.UseContactPointSearch,
                    new NestingDiagnostics(), sheetSettings.UseNfpCandidateSearch, cancellationToken);
                if (position is not { } found)
                    continue;
                sheet.Add(PlacedPart.Create(candidate, found.X, found.Y));
                return true;
            }
        }

        return false;
    }
}
