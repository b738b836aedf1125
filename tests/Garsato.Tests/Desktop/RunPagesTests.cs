/*
 * Headless UI tests for the dry run, execute and history pages, each starting from the database
 * page that PreparedAsync builds. PreparedAsync accepts the suggested labels, keeps the ticket
 * table unchanged and sets a person source. DryRunAsync starts a dry run from that page and polls
 * until it has a result. The execution test writes to the fixture database, so each test builds
 * its own fixture, and the history test expects only the dry run and the run it made itself.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Profiles;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.ViewModels.Explorer;
using static Garsato.Tests.Desktop.DesktopFixture;

namespace Garsato.Tests.Desktop;

public class RunPagesTests
{
    /// <summary>The database page with the worker table anonymized by its suggested rules, the audit
    /// log cleared and the rows linked to the person set "Staff".</summary>
    private static async Task<(DesktopFixture Fixture, DatabaseDetailViewModel Page)> PreparedAsync()
    {
        var fixture = await CreateAsync();
        var page = await fixture.OpenDatabaseAsync();
        // Suggestions must exist before they can be accepted.
        await page.SuggestCommand.ExecuteAsync(null);
        page.AcceptSuggestionsCommand.Execute(null);
        // Overriding the ticket table after accepting leaves only the audit log and the worker
        // table in the run, as the dry run checks show.
        page.Tables.Single(t => t.Name == "hr.ticket").ChosenLabel = ClassificationLabels.Unchanged;
        var document = (await fixture.DatabaseNodeAsync()).Document!;
        document.Update(p => p with { PersonSource = new PersonSource("Staff", new("hr", "worker"), "id") });
        return (fixture, page);
    }

    private static async Task<DryRunViewModel> DryRunAsync(DesktopFixture fixture, DatabaseDetailViewModel page)
    {
        // The command switches the shell's content at once, but the result arrives later, hence
        // the poll.
        page.DryRunCommand.Execute(null);
        var dryRun = Assert.IsType<DryRunViewModel>(fixture.Shell.Content);
        await Until(() => dryRun.HasResult && !dryRun.IsBusy);
        return dryRun;
    }

    [AvaloniaFact]
    public async Task ShowsADryRunAndOpensWhatItsIssuesName()
    {
        var (fixture, page) = await PreparedAsync();
        var dryRun = await DryRunAsync(fixture, page);

        Assert.True(dryRun.CanExecute, dryRun.StatusText);
        Assert.StartsWith("Ready to execute.", dryRun.StatusText);
        // The dry run writes a report file whose path the page exposes.
        Assert.True(File.Exists(dryRun.ReportPath));
        var tables = Assert.Single(dryRun.Databases).Tables;
        // The worker table is the second entry, which is why its columns are read from index 1.
        Assert.Equal([("hr.audit_log", "Clear (Truncate)"), ("hr.worker", "Anonymize")], tables.Select(t => (t.Table, t.Action)));
        var email = tables[1].Columns.Single(c => c.Column == "email");
        Assert.Equal("marko@firma.ba", email.Samples[0].Before);
        // Each sample pairs the stored value with the value it would become, and the two must
        // differ.
        Assert.NotEqual("marko@firma.ba", email.Samples[0].After);
        var staff = Assert.Single(dryRun.PersonSets);
        // The Staff set counts three persons, taken from the worker table named in the person
        // source.
        Assert.Equal(("Staff", 3), (staff.Name, staff.Persons));

        // Takes the first issue that can be opened and names a column, so opening it leads to that
        // column.
        var issue = dryRun.Issues.First(i => i.CanOpen && i.Column is not null);
        Assert.Equal("Open column ›", issue.OpenText);
        await dryRun.OpenIssueCommand.ExecuteAsync(issue);
        await Until(() => fixture.Shell.Content is TableColumnsViewModel);
        // The columns page opens with the issue's column selected.
        Assert.Equal(issue.Column, ((TableColumnsViewModel)fixture.Shell.Content!).SelectedColumn!.Name);

        // An unsaved change is saved before the dry run reads the profile file.
        page = await fixture.OpenDatabaseAsync();
        // This label change is not flushed by the test, so the dry run including department shows
        // that it saved the change before reading the profile file.
        page.Tables.Single(t => t.Name == "hr.department").ChosenLabel = ClassificationLabels.Clear;
        dryRun = await DryRunAsync(fixture, page);
        Assert.Contains(dryRun.Databases[0].Tables, t => t.Table == "hr.department");
        dryRun.ContinueToExecuteCommand.Execute(null);
        Assert.IsType<ExecuteViewModel>(fixture.Shell.Content);
    }

    [AvaloniaFact]
    public async Task ExecutesWithConsentAndShowsTheNewState()
    {
        var (fixture, page) = await PreparedAsync();
        page.AnonymizeCommand.Execute(null);
        var early = Assert.IsType<ExecuteViewModel>(fixture.Shell.Content);
        // Without a dry run the execute page says so and its command stays disabled.
        Assert.True(early.NoDryRun);
        Assert.False(early.ExecuteCommand.CanExecute(null));

        (await DryRunAsync(fixture, page)).ContinueToExecuteCommand.Execute(null);
        var execute = Assert.IsType<ExecuteViewModel>(fixture.Shell.Content);
        Assert.Equal(fixture.Database.Name, execute.SingleDatabaseName);
        Assert.False(execute.RequiresWorkspaceName);
        // The typed name must match exactly: the same name in upper case does not enable
        // execution.
        execute.TypedDatabaseName = fixture.Database.Name.ToUpperInvariant();
        Assert.False(execute.ExecuteCommand.CanExecute(null));
        execute.TypedDatabaseName = fixture.Database.Name;
        await execute.ExecuteCommand.ExecuteAsync(null);

        // A successful run writes both a report and a compliance report, and the compliance report
        // names the worker table.
        Assert.Equal("Run Succeeded.", execute.StatusText);
        Assert.StartsWith("Residual risk:", execute.ResidualRiskText);
        Assert.True(File.Exists(execute.ReportPath));
        Assert.True(File.Exists(execute.CompliancePath));
        Assert.Contains("hr.worker", await File.ReadAllTextAsync(execute.CompliancePath!));
        // The first worker's email in the database no longer holds the seeded value.
        Assert.NotEqual("marko@firma.ba", await fixture.Database.ScalarAsync<string>("SELECT email FROM hr.worker WHERE id = 1"));

        var database = await fixture.DatabaseNodeAsync();
        var worker = database.Children.OfType<TableNodeViewModel>().Single(t => t.Name == "hr.worker");
        // The tree's table node now shows the Anonymized badge at the done stage.
        Assert.Equal(("Anonymized", BadgeStage.Done), (worker.Badge, worker.BadgeStage));
        // Resetting the server node drops its loaded children, so loading again reads the
        // database's new status.
        fixture.Shell.Nodes[0].Reset();
        fixture.Shell.Navigate(fixture.Shell.Nodes[0]);
        var server = Assert.IsType<ServerDatabasesViewModel>(fixture.Shell.Content);
        await fixture.Shell.Nodes[0].EnsureLoadedAsync();
        Assert.Equal(AnonymizationStatus.Anonymized, server.Rows.Single(r => r.Name == fixture.Database.Name).Status);
    }

    [AvaloniaFact]
    public async Task ListsRunsWithTheirDetailsAndReports()
    {
        var (fixture, page) = await PreparedAsync();
        (await DryRunAsync(fixture, page)).ContinueToExecuteCommand.Execute(null);
        var execute = (ExecuteViewModel)fixture.Shell.Content!;
        execute.TypedDatabaseName = fixture.Database.Name;
        await execute.ExecuteCommand.ExecuteAsync(null);

        fixture.Shell.ShowHistoryCommand.Execute(null);
        var history = Assert.IsType<HistoryViewModel>(fixture.Shell.Content);
        // The history loads after the page opens; it holds the run first and then the dry run.
        await Until(() => history.Entries.Count == 2);
        Assert.Equal(["Run", "Dry run"], history.Entries.Select(e => e.Kind));
        history.StatusFilter = "Failed";
        // Both entries succeeded, so the Failed filter leaves nothing.
        Assert.Empty(history.Entries);
        history.StatusFilter = "All";

        // Selecting an entry shows its details in the inspector pane.
        history.Selected = history.Entries[0];
        var detail = Assert.IsType<HistoryDetailViewModel>(fixture.Shell.Inspector);
        // The details load after selection, so the test polls for the three database lines.
        await Until(() => detail.Databases.Count == 3);
        // The first line is numbered and starts with the database name and its outcome.
        Assert.StartsWith($"1. {fixture.Database.Name}: Succeeded", detail.Databases[0]);
        Assert.Contains(detail.Lines, l => l.Label == "Status" && l.Value == "Succeeded");
        Assert.True(detail.HasComplianceReport);
        Assert.Equal(execute.CompliancePath, detail.CompliancePath);
        Assert.Equal(execute.ReportPath, detail.Entry.ReportPath);
    }
}
