/*
 * Drives MainViewModel.ImportDxfFilesAsync with DXF files written to fresh temporary folders, and
 * an Answers object stands in for the user's dialogs. The tests check which part rows the batch
 * adds, how many dialogs were asked and what the returned report says for repaired, empty, broken
 * and cancelled imports.
 */
using Avalonia.Headless.XUnit;
using RalveTo.Dxf;
using RalveTo.UI.ViewModels;
using RalveTo.UI.Views;
using Xunit;

namespace RalveTo.Tests;

public class DxfImportTests
{
    /// <summary>
    /// DXF group codes 10 and 20 carry x and y, so these are the corners (0,0), (200,0), (200,100),
    /// (0,100) of a 200 by 100 rectangle.
    /// </summary>
    private const string Rectangle = "10\n0\n20\n0\n10\n200\n20\n0\n10\n200\n20\n100\n10\n0\n20\n100\n";

    /// <summary>Answers the batch's dialogs as the test sets them and counts what was asked.</summary>
    private sealed class Answers : IDxfImportDialogs
    {
        /// <summary>
        /// The defaults are repair tolerance 0.2, accept at review and skip on conflict; tests
        /// override single fields with initializers and read the counters afterwards.
        /// </summary>
        public double? Tolerance = 0.2;
        public DxfConflictAction? Review = DxfConflictAction.Accept;
        public DxfConflictDecision? Conflict = new(DxfConflictAction.Skip, false);
        public int ToleranceAsked, Reviews, Conflicts;
        public bool IsCancellationRequested => false;
        public void SetProgress(int current, int total, string fileName) { }
        public void MarkCurrentCompleted(int current) { }
        public Task<double?> AskRepairToleranceAsync(string fileName) { ToleranceAsked++; return Task.FromResult(Tolerance); }
        public Task<DxfConflictAction?> ReviewAsync(DxfImportResult result) { Reviews++; return Task.FromResult(Review); }
        public Task<DxfConflictDecision?> ResolveConflictAsync(string fileName, string message) { Conflicts++; return Task.FromResult(Conflict); }
    }

    private static string Write(string name, string text)
    {
        // A new GUID-named folder for each file keeps files with the same name apart, within a
        // test and across tests.
        string directory = Path.Combine(Path.GetTempPath(), "ralveto-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Wraps the vertices as one LWPOLYLINE in an ENTITIES section; group 90 holds the vertex
    /// count, and flag 1 in group 70 closes the polyline.
    /// </summary>
    private static string Polyline(bool closed, string vertices, int count) =>
        $"0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n90\n{count}\n70\n{(closed ? 1 : 0)}\n{vertices}0\nENDSEC\n0\nEOF\n";

    [AvaloniaFact]
    public async Task Good_file_and_file_with_a_small_gap_give_two_rows_the_second_repaired()
    {
        var model = new MainViewModel();
        var answers = new Answers();
        string good = Write("bracket.dxf", Polyline(true, Rectangle, 4));
        // The open polyline's fifth vertex (0, 0.05) lies 0.05 from the first, a gap inside the
        // 0.2 tolerance that Answers returns.
        string gap = Write("plate.dxf", Polyline(false, Rectangle + "10\n0\n20\n0.05\n", 5));

        string report = await model.ImportDxfFilesAsync([good, gap], answers);

        Assert.Equal(["bracket", "plate"], model.PartSetup.Select(p => p.Name));
        Assert.False(model.PartSetup[0].ImportWasRepaired);
        Assert.True(model.PartSetup[1].ImportWasRepaired);
        Assert.Equal(gap, model.PartSetup[1].SourcePath);
        // The two files give one tolerance prompt, one review and no conflict.
        Assert.Equal((1, 1, 0), (answers.ToleranceAsked, answers.Reviews, answers.Conflicts));
        Assert.Contains("Imported with repairs: plate.dxf", report);
    }

    [AvaloniaFact]
    public async Task Empty_and_broken_files_add_no_rows_and_are_reported()
    {
        var model = new MainViewModel();
        var answers = new Answers { Conflict = new(DxfConflictAction.Skip, true) };
        string empty = Write("empty.dxf", string.Empty);
        string broken = Write("broken.dxf", "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n");

        string report = await model.ImportDxfFilesAsync([empty, broken], answers);

        Assert.Empty(model.PartSetup);
        // The two failing files lead to one conflict prompt, answered with the Skip decision set
        // above.
        Assert.Equal(1, answers.Conflicts);
        Assert.Contains("Not imported: empty.dxf", report);
        Assert.Contains("Not imported: broken.dxf", report);
        Assert.Contains("The DXF structure is broken", report);
    }

    [AvaloniaFact]
    public async Task Cancel_at_the_review_adds_none_of_the_batch()
    {
        var model = new MainViewModel();
        var answers = new Answers { Review = DxfConflictAction.Cancel };
        string good = Write("bracket.dxf", Polyline(true, Rectangle, 4));
        string gap = Write("plate.dxf", Polyline(false, Rectangle + "10\n0\n20\n0.05\n", 5));

        string report = await model.ImportDxfFilesAsync([good, gap], answers);

        // Cancelling the review drops the good file along with the repaired one, so the batch adds
        // no rows.
        Assert.Empty(model.PartSetup);
        Assert.Contains("Import cancelled", report);
    }
}
