/*
 * Round-trips a job through SaveJob and OpenJob, checks that a broken job file leaves the current
 * work untouched, and checks recovery through StartSession. Setup gives two rectangle parts and a
 * 1000 by 500 first sheet. NestAsync runs RenestCoreAsync with the token from the nesting start.
 * Layout and Rows turn sheets and part rows into strings that can be compared across view models.
 */
using Avalonia.Headless.XUnit;
using RalveTo.Core;
using RalveTo.UI.ViewModels;
using Xunit;

namespace RalveTo.Tests;

/// <summary>
/// Save and open a job, and the recovery of the current nesting after a session without a clean
/// exit. Nesting runs call what the authorised path calls after the beta licence check.
/// </summary>
public class JobTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("ralveto-jobs-").FullName;

    private static MainViewModel Setup(string? recoveryDirectory = null)
    {
        var model = new MainViewModel { RecoveryDirectory = recoveryDirectory };
        model.AddImportedPart(PartShape.Rectangle("Plate", 200, 100, quantity: 4), "/parts/Plate.dxf");
        model.AddImportedPart(PartShape.Rectangle("Strip", 300, 50, quantity: 2), "/parts/Strip.dxf");
        model.SheetSetup[0].Width = 1000;
        model.SheetSetup[0].Height = 500;
        return model;
    }

    private static async Task NestAsync(MainViewModel model)
    {
        // The start object supplies the cancellation token for the run and is disposed when the
        // run ends.
        using var start = model.TryBeginNestingStart()!;
        await model.RenestCoreAsync(start.CancellationToken, null, null);
    }

    /// <summary>
    /// Writes each sheet as width x height x multiplicity, followed by every part's id, angle and
    /// position, so equal strings mean equal placements.
    /// </summary>
    private static string Layout(MainViewModel model) => string.Join(" | ", model.Sheets.Select(s =>
        $"{s.Width}x{s.Height}x{s.Multiplicity}: " + string.Join(", ", s.Parts.Select(p => $"{p.Part.Id} {p.AngleDegrees} {p.X} {p.Y}"))));

    private static string Rows(MainViewModel model) => string.Join(", ", model.PartSetup.Select(p => $"{p.Name} {p.Quantity} {p.Nested}"));

    [AvaloniaFact]
    public async Task A_saved_job_opens_in_a_new_view_model_with_the_same_parts_sheets_and_placements()
    {
        var model = Setup();
        model.PartSetup[1].Quantity = 3;
        await NestAsync(model);
        string path = Path.Combine(NewFolder(), "job.json");

        Assert.True(model.SaveJob(path));
        var opened = new MainViewModel();
        Assert.True(opened.OpenJob(path));

        // Strip's quantity was raised to 3 before nesting, and all 4 plates and 3 strips were
        // nested.
        Assert.Equal("Plate 4 4, Strip 3 3", Rows(opened));
        Assert.NotEmpty(opened.Sheets);
        Assert.Equal(Layout(model), Layout(opened));
        // Setup never sets a thickness, so it comes back null.
        Assert.Equal((1000m, 500m, null), (opened.SheetSetup[0].Width, opened.SheetSetup[0].Height, opened.SheetSetup[0].Thickness));
        Assert.Equal(model.UtilizationDisplay, opened.UtilizationDisplay);
    }

    [AvaloniaFact]
    public void A_job_file_that_is_not_json_leaves_the_current_work_and_reports_the_error()
    {
        var model = Setup();
        string path = Path.Combine(NewFolder(), "broken.json");
        File.WriteAllText(path, "{ \"ApplicationVersion\": ");

        Assert.False(model.OpenJob(path));

        // The rows are unchanged: quantities 4 and 2, with nothing nested.
        Assert.Equal("Plate 4 0, Strip 2 0", Rows(model));
        Assert.Contains("broken.json could not be opened", model.OperationNotice);
    }

    [AvaloniaFact]
    public async Task The_nesting_of_a_session_without_a_clean_exit_is_restored_at_the_next_start_and_not_after_a_clean_exit()
    {
        string sessions = NewFolder(), recovery = NewFolder();
        var first = MainViewModel.StartSession(sessions, recovery, out var none);
        Assert.Null(none);
        var model = Setup(recovery);
        await NestAsync(model);
        // Ends without Complete, as a crash leaves it.
        first.Dispose();

        // Because the first session was left unfinished, this start returns a job whose rows and
        // layout match the nesting done in it.
        var second = MainViewModel.StartSession(sessions, recovery, out var recovered);
        Assert.NotNull(recovered);
        var restored = new MainViewModel();
        restored.ApplyJob(recovered);
        Assert.Equal(Rows(model), Rows(restored));
        Assert.Equal(Layout(model), Layout(restored));
        // Complete marks a clean exit, so the third start finds nothing to recover.
        second.Complete();

        using var third = MainViewModel.StartSession(sessions, recovery, out var afterCleanExit);
        Assert.Null(afterCleanExit);
    }
}
