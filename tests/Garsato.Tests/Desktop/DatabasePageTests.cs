/*
 * Headless UI tests that drive the database page's view model against a fixture database and check
 * what ends up in the profile document and on disk. Each test builds a fresh fixture with
 * CreateAsync and opens the database page. It then changes labels or profile settings through the
 * page's properties and commands, and reads the result back from the page, from the database
 * node's document or from the reloaded profile file. Order matters: FlushAsync must finish before
 * the file is read, and Until polls wherever the page updates after a command has already
 * returned.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Profiles;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels;
using Garsato.Storage.Settings;
using static Garsato.Tests.Desktop.DesktopFixture;

namespace Garsato.Tests.Desktop;

public class DatabasePageTests
{
    [AvaloniaFact]
    public async Task OpensADatabaseAndOffersTheSettingsOfAnotherServer()
    {
        // The "N" format gives 32 hex digits and the range keeps the first six, so each run gets a
        // new server name and the later lookup by name finds exactly one node.
        var otherServer = "pg-copy-" + Guid.NewGuid().ToString("N")[..6];
        var fixture = await CreateAsync(otherServer: otherServer);
        // Stored before the page opens, so the profile created on the first change can be checked
        // for this value of 2500.
        await fixture.Services.Settings.SetAsync(KnownSettings.BatchSize, "2500");
        var page = await fixture.OpenDatabaseAsync();
        // The fixture database holds four tables, listed here as schema.table in name order.
        Assert.Equal(["hr.audit_log", "hr.department", "hr.ticket", "hr.worker"], page.Tables.Select(t => t.Name));
        Assert.Equal("Profile: created on your first change.", page.ProfileText);
        // No other saved profile matches this database yet, so the page has nothing to offer
        // copying from.
        Assert.Null(page.CopySource);
        // This label change is the first change the profile text refers to, and it creates the
        // document.
        page.Tables.Single(t => t.Name == "hr.worker").ChosenLabel = ClassificationLabels.Anonymize;
        var document = (await fixture.DatabaseNodeAsync()).Document!;
        // Flushing waits for the pending save, so ExistsOnDisk reflects the write and not a save
        // still in progress.
        await document.FlushAsync();
        Assert.True(document.ExistsOnDisk);
        // The new profile takes the batch size of the settings.
        Assert.Equal(2500, document.Profile.Settings.BatchSize);

        // Registers the same fixture database under a second server name, so the profile just
        // saved for the first server is found as a copy source for the second.
        await fixture.Services.Servers.RegisterAsync(fixture.Database.Definition(otherServer));
        // The shell's node list is only rebuilt on reload, so without this the new server would
        // not be found.
        await fixture.Shell.ReloadServersAsync();
        var other = fixture.Shell.Nodes.Single(n => n.Name == otherServer);
        // The argument is the index of the server node whose database page is opened.
        var copy = await fixture.OpenDatabaseAsync(fixture.Shell.Nodes.IndexOf(other));
        Assert.NotNull(copy.CopySource);
        Assert.Contains("Use them here?", copy.CopySourceText);
        // Accepting copies the labels over and clears the offer, which the next three checks
        // confirm.
        await copy.UseCopySourceCommand.ExecuteAsync(null);
        Assert.Null(copy.CopySource);
        Assert.Equal(ClassificationLabels.Anonymize, copy.Tables.Single(t => t.Name == "hr.worker").ChosenLabel);
        Assert.StartsWith("Settings copied from", copy.StatusText);
    }

    [AvaloniaFact]
    public async Task SuggestsAndAcceptsClassificationsWithTheNextStep()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();
        // The page shows five workflow steps, and a next-step hint is present from the start.
        Assert.Equal(5, page.Steps.Count);
        Assert.NotEmpty(page.NextStepText);

        // Department is labeled by hand before suggesting, and the later check shows that
        // accepting the suggestions keeps it as Clear.
        page.Tables.Single(t => t.Name == "hr.department").ChosenLabel = ClassificationLabels.Clear;
        // Laid out, the grid's rows are controls, and the suggestions rebuild them.
        Render();
        await page.SuggestCommand.ExecuteAsync(null);
        Render();
        // The suggested text begins with the label name, for example "Anonymize" for the worker
        // table.
        Assert.StartsWith("Anonymize", page.Tables.Single(t => t.Name == "hr.worker").Suggested);
        // The next step offers to accept the suggestions, naming how many tables that changes.
        Assert.Equal("Accept suggestions", page.NextStepActionText);
        var offered = page.NextStepText;
        // A snapshot of the labels taken before accepting lets the test count how many tables the
        // acceptance actually changed.
        var before = page.Tables.ToDictionary(t => t.Name, t => t.ChosenLabel);
        await page.NextStepCommand.ExecuteAsync(null);
        // If accepting changed two tables, the offer text taken earlier must contain " 2
        // table(s)".
        Assert.Contains($" {page.Tables.Count(t => t.ChosenLabel != before[t.Name])} table(s)", offered);
        // The ticket table is left out because its label after accepting is not asserted.
        Assert.Equal(
            [("hr.audit_log", ClassificationLabels.Clear), ("hr.department", ClassificationLabels.Clear), ("hr.worker", ClassificationLabels.Anonymize)],
            page.Tables.Where(t => t.Name != "hr.ticket").Select(t => (t.Name, t.ChosenLabel)));
        // Once labels are chosen, the first workflow step counts as done.
        Assert.Equal(StepState.Done, page.Steps[0].State);

        // With every table kept, the next step lists all tables.
        foreach (var table in page.Tables)
            table.ChosenLabel = ClassificationLabels.Unchanged;
        // When no table has a label other than Unchanged, the next step switches to listing every
        // table, and running it shows all four.
        Assert.Equal("Show all tables", page.NextStepActionText);
        await page.NextStepCommand.ExecuteAsync(null);
        Assert.Equal(4, page.Tables.Count);
    }

    [AvaloniaFact]
    public async Task FiltersSelectsSetsAndOpensTables()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();

        // No table has been labeled yet, so the Unchanged filter still shows all four.
        page.TableFilter = "Unchanged";
        Assert.Equal(4, page.Tables.Count);
        // Clearing every selection first ensures that the bulk label reaches only the audit log.
        page.SelectAllCommand.Execute(false);
        page.Tables.Single(t => t.Name == "hr.audit_log").IsSelected = true;
        page.BulkClassification = ClassificationLabels.Clear;
        page.ApplyBulkCommand.Execute(null);
        // The bulk action writes straight to the document, where the Clear label is stored as
        // TableClassification.Cleared.
        Assert.Equal(TableClassification.Cleared, (await fixture.DatabaseNodeAsync()).Document!.ClassOf(new("hr", "audit_log")));
        page.TableFilter = "Clear";
        // The filtered list refreshes after the label change rather than at once, so the test
        // polls for it.
        await Until(() => page.Tables.Count == 1);
        Assert.Equal("1 of 4 tables", page.FilterCountText);

        // The table map is a separate collection from the table list, and it marks the worker
        // table as holding personal data.
        var worker = page.TableMap.Single(t => t.Name == "hr.worker");
        Assert.True(worker.IsPersonal);
        page.SelectMapTableCommand.Execute(worker);
        Assert.Equal("hr.worker", page.SelectedTable!.Name);
        Assert.IsType<TableInspectorViewModel>(page.Inspector);

        // Review next opens the columns page of the selected table, which the shell shows after a
        // delay.
        page.ReviewNextCommand.Execute(null);
        await Until(() => fixture.Shell.Content is TableColumnsViewModel);
        Assert.Equal("hr.worker", ((TableColumnsViewModel)fixture.Shell.Content!).Title);
        // The page that was left no longer follows the profile.
        var step = page.Steps[0];
        (await fixture.DatabaseNodeAsync()).Document!.UpdateTable(new("hr", "department"), t => t with { Classification = TableClassification.Cleared });
        Assert.Same(step, page.Steps[0]);
    }

    [AvaloniaFact]
    public async Task KeepsPersonsAndReferencesInTheProfile()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();
        // Profile settings are shown in the inspector pane, not as a new page.
        page.ShowProfileSettingsCommand.Execute(null);
        var persons = Assert.IsType<ProfilePersonsViewModel>(page.Inspector);

        persons.HasPersons = true;
        persons.PersonSetName = "Staff";
        // Choosing the person table fills the key column choices from that table's columns.
        persons.PersonTable = "hr.worker";
        Assert.Contains("id", persons.PersonKeyColumns);
        persons.PersonKeyColumn = "id";
        persons.AddTextReferenceCommand.Execute(null);
        persons.TextReferences[0].Table = "hr.ticket";
        persons.TextReferences[0].Columns = "contact";
        persons.TextReferences[0].MapsFrom = "hr.worker.email";
        // Entered as text and saved as the integer 250.
        persons.BatchSize = "250";
        persons.DisableTriggers = false;

        var document = (await fixture.DatabaseNodeAsync()).Document!;
        await document.FlushAsync();
        // Reloading from disk proves that the values were written and are not only held in memory.
        var saved = await ProfileSerializer.LoadAsync(document.FilePath);
        Assert.Equal(new PersonSource("Staff", new("hr", "worker"), "id"), saved.PersonSource);
        Assert.Equal(["contact"], Assert.Single(saved.TextReferences).Columns);
        Assert.Equal((250, false), (saved.Settings.BatchSize, saved.Settings.DisableTriggers));

        // Removing the only text reference must leave an empty list in the saved file.
        persons.RemoveTextReferenceCommand.Execute(persons.TextReferences[0]);
        await document.FlushAsync();
        Assert.Empty((await ProfileSerializer.LoadAsync(document.FilePath)).TextReferences);

        // A flush waits for the save that is still writing.
        int writing = 0, most = 0;
        // The hook is wrapped: writing counts the saves running at once and most keeps the peak,
        // while the original hook still runs.
        var recorded = document.AfterSave!;
        // The 300 ms delay keeps the first save running while the second change arrives.
        document.AfterSave = async d => { most = Math.Max(most, ++writing); await Task.Delay(300); await recorded(d); writing--; };
        persons.BatchSize = "300";
        // Waiting until one save is running ensures the next change lands during a write.
        await Until(() => writing == 1);
        persons.BatchSize = "400";
        await document.FlushAsync();
        // A peak of 1 shows the second save waited for the first instead of overlapping it.
        Assert.Equal(1, most);

        // A save that failed does not stop the later ones.
        File.Delete(document.FilePath);
        // A directory at the file's path makes the next save fail with an IOException.
        Directory.CreateDirectory(document.FilePath);
        persons.BatchSize = "500";
        // FlushAsync passes on the failed save's exception.
        await Assert.ThrowsAnyAsync<IOException>(document.FlushAsync);
        Directory.Delete(document.FilePath);
        persons.BatchSize = "600";
        // No flush follows this change, so the test polls until the later save recreates the file.
        await Until(() => File.Exists(document.FilePath));
    }

    [AvaloniaFact]
    public async Task RescansExportsImportsAndAddsToTheWorkspace()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();

        // The column is added outside the program, so only a rescan can notice it.
        await fixture.Database.ExecuteAsync("ALTER TABLE hr.worker ADD COLUMN nickname text");
        await page.RescanCommand.ExecuteAsync(null);
        // A change is reported as its kind, table.column and type with nullability.
        Assert.Contains("ColumnAdded hr.worker.nickname (text null)", page.SchemaChanges);

        var folder = Directory.CreateTempSubdirectory().FullName;
        // The fake dialog returns this path for both the export and the import below.
        fixture.Dialogs.PickedFile = Path.Combine(folder, "export.garsato.json");
        await page.ExportProfileCommand.ExecuteAsync(null);
        var node = await fixture.DatabaseNodeAsync();
        var exported = await ProfileSerializer.LoadAsync(fixture.Dialogs.PickedFile);
        // Comparing the serialized text checks that the exported file equals the profile in
        // memory.
        Assert.Equal(ProfileSerializer.Serialize(node.Document!.Profile), ProfileSerializer.Serialize(exported));
        // The file, changed outside the program, becomes the profile in use.
        await ProfileSerializer.SaveAsync(exported with { Settings = exported.Settings with { BatchSize = 123 } }, fixture.Dialogs.PickedFile);
        await page.ImportProfileCommand.ExecuteAsync(null);
        Assert.Equal("Profile in use.", page.StatusText);
        // After import the document points at the imported file and carries its batch size of 123.
        Assert.Equal((fixture.Dialogs.PickedFile, 123), (node.Document!.FilePath, node.Document.Profile.Settings.BatchSize));

        await page.AddToWorkspaceCommand.ExecuteAsync(null);
        // With no workspace open, adding is refused with an explanation.
        Assert.StartsWith("A workspace is only needed", page.StatusText);
        await fixture.Shell.SetWorkspaceAsync(WorkspaceDocument.Create(Path.Combine(folder, "team.garsato-workspace.json"), "de"));
        await page.AddToWorkspaceCommand.ExecuteAsync(null);
        Assert.StartsWith("Added to workspace", page.StatusText);
        // The page's profile is the workspace's only entry.
        Assert.Single(fixture.Shell.Workspace!.Workspace!.Profiles);

        await page.ShowProfileHelpCommand.ExecuteAsync(null);
        // The fake dialogs record each dialog shown, so the help dialog can be checked by name.
        Assert.Contains("profile help", fixture.Dialogs.Shown);
    }

    [AvaloniaFact]
    public async Task LeadsToTheDryRunAndAnonymizePages()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();
        // Anonymizing is not offered before a dry run has succeeded.
        Assert.False(page.CanAnonymize);

        page.DryRunCommand.Execute(null);
        var dryRun = Assert.IsType<DryRunViewModel>(fixture.Shell.Content);
        // The dry run works in the background, so the test polls until it has a result and is no
        // longer busy.
        await Until(() => dryRun.HasResult && !dryRun.IsBusy);
        // The status text is the failure message, so a failed run shows why it failed.
        Assert.True(dryRun.CanExecute, dryRun.StatusText);

        // Navigating to the node builds a fresh page, which becomes ready and able to anonymize
        // after the successful dry run.
        fixture.Shell.Navigate(await fixture.DatabaseNodeAsync());
        page = Assert.IsType<DatabaseDetailViewModel>(fixture.Shell.Content);
        await Until(() => page.IsReady && page.CanAnonymize);
        page.AnonymizeCommand.Execute(null);
        Assert.IsType<ExecuteViewModel>(fixture.Shell.Content);
    }
}
