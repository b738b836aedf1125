using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Desktop.Services;
using Garsato.Engine.DryRun;
using Garsato.Engine.Planning;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The dry-run screen: plain-language impact summary, warnings/issues, the Person-sets and the
/// predicted changes — plus the two actions: open the local HTML review report, and continue to commit.
/// </summary>
/// <remarks>
/// Shows the last dry run cached for the target, or runs one itself from the target.
/// </remarks>
public sealed partial class DryRunViewModel : ObservableObject
{
    private readonly MainWindowViewModel shell;
    private readonly RunTarget target;

    /// <summary>Constructor.</summary>
    public DryRunViewModel(MainWindowViewModel shell, RunTarget target)
    {
        this.shell = shell;
        this.target = target;
        this.Issues = new ObservableCollection<IssueRow>();
        this.PersonSets = new ObservableCollection<PersonSetSummary>();
        this.Databases = new ObservableCollection<DryRunDatabaseSection>();
    }
    /// <summary>Heading.</summary>
    public string Title => "Dry run – " + this.target.Title;

    /// <summary>Header back link.</summary>
    public string BackText => "← Back to " + this.target.Title;

    /// <summary>Merged issues across every phase — the plan, the dry run, and every database.</summary>
    public ObservableCollection<IssueRow> Issues { get; }
    /// <summary>The Person sets.</summary>
    public ObservableCollection<PersonSetSummary> PersonSets { get; }
    /// <summary>Per-database detail for the expanders.</summary>
    public ObservableCollection<DryRunDatabaseSection> Databases { get; }

    /// <summary>A run is in progress.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Whether a result is on screen.</summary>
    [ObservableProperty]
    public partial bool HasResult { get; set; }

    /// <summary>Whether the run may continue to execute.</summary>
    [ObservableProperty]
    public partial bool CanExecute { get; set; }

    /// <summary>Whether any issues are shown.</summary>
    [ObservableProperty]
    public partial bool HasIssues { get; set; }

    /// <summary>Whether any Person sets are shown.</summary>
    [ObservableProperty]
    public partial bool HasPersonSets { get; set; }

    /// <summary>Plain-language status line.</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; }

    /// <summary>Path of the HTML review report, if one was written.</summary>
    [ObservableProperty]
    public partial string? ReportPath { get; set; }

    /// <summary>Run the dry run and show it.</summary>
    [RelayCommand]
    private async Task RunAsync()
    {
        this.IsBusy = true;
        this.StatusText = "Running the dry run (read-only)…";
        try
        {
            // ConfigureAwait(true) keeps the continuations on the UI thread, which the observable
            // properties and collections below need.
            var loaded = await this.target.LoadAsync().ConfigureAwait(true);
            var outcome = await this.shell.Runs.DryRunAsync(loaded).ConfigureAwait(true);

            // The outcome is cached on the shell before it is shown, so ShowLast can redisplay it
            // when the screen is opened again.
            this.shell.LastDryRun = outcome;
            this.Show(outcome);
            // Run states are refreshed only after a successful run; on failure the previous cached
            // result and lists stay on screen unchanged.
            await this.shell.RefreshRunStatesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Every exception, including one from loading the target, ends up as the status line;
            // IsBusy is still reset in finally.
            this.StatusText = "Dry run failed: " + ex.Message;
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>Open the HTML report in the system browser.</summary>
    [RelayCommand]
    private void OpenReport()
    {
        // The report may be missing or deleted after the run, so the file is checked before the
        // shell is asked to open it.
        if (this.ReportPath is not null && File.Exists(this.ReportPath))
        {
            // UseShellExecute hands the path to the system's default handler for HTML files
            // instead of starting it as an executable.
            Process.Start(new ProcessStartInfo(this.ReportPath) { UseShellExecute = true });
        }
    }

    /// <summary>Continue to the execute step for this target.</summary>
    [RelayCommand]
    private void ContinueToExecute() => this.shell.ShowExecute(this.target);

    /// <summary>Open an affected database in the source tab.</summary>
    [RelayCommand]
    private async Task OpenIssueAsync(IssueRow? issue)
    {
        // Only rows that carry both a server and a database can be opened; this matches CanOpen,
        // so a null or location-less row does nothing.
        if (issue is not null && issue.Server is { } server && issue.Database is { } database)
        {
            await this.shell.OpenIssueAsync(server, database, issue.Table, issue.Column).ConfigureAwait(true);
        }
    }

    /// <summary>Back.</summary>
    [RelayCommand]
    private void Back() => this.target.Back();

    /// <summary>
    /// Show the last dry run cached for the target, if there is one.
    /// </summary>
    public void ShowLast()
    {
        // Nothing changes when the target has no cached dry run; the screen keeps its empty state
        // with HasResult false.
        if (this.target.LastDryRun(this.shell) is { } outcome)
        {
            this.Show(outcome);
        }
    }

    private void Show(DryRunOutcome outcome)
    {
        var result = outcome.Result;
        // This list only feeds the status counts; its severity order does not reach the Issues
        // collection, which is rebuilt from the raw sources below.
        var warnings = result.AllIssues.OrderByDescending(i => i.Severity).ToList();

        this.CanExecute = result.CanExecute;
        this.ReportPath = outcome.Report.HtmlPath;
        this.HasResult = true;

        var ready = result.CanExecute ? "Ready to execute. " : "Blocked – fix the errors below. ";
        // Counts come from AllIssues, not from the rows built below, so they can differ from the
        // rows on screen if AllIssues does not hold exactly the same issues.
        this.StatusText = ready + $"{warnings.Count(i => i.Severity == IssueSeverity.Error)} error(s), "
            + $"{warnings.Count(i => i.Severity == IssueSeverity.Warning)} warning(s). Nothing was written.";

        var rows = new List<IssueRow>();
        // Plan-level and run-level issues carry no server or database, so their rows get a null
        // location, CanOpen is false and Where is empty even when the issue names a table.
        rows.AddRange(result.Plan.Issues.Concat(result.Issues).Select(i => IssueRow.From(i)));
        // Plan and dry-run database issues are both added with the same server/database labels, so
        // a database can contribute rows from both phases.
        rows.AddRange(result.Plan.Databases.SelectMany(d => d.Issues.Select(i => IssueRow.From(i, d.ServerName, d.DatabaseName))));
        rows.AddRange(result.Databases.SelectMany(d => d.Issues.Select(i => IssueRow.From(i, d.Plan.ServerName, d.Plan.DatabaseName))));
        // The collections are cleared and refilled in place rather than replaced, because they are
        // get-only properties the view is bound to.
        this.Issues.Clear();
        // The merged list is re-sorted by IsError only, so errors come first; OrderByDescending is
        // stable, so within each group rows keep their source order: plan, dry run, plan
        // databases, then dry-run databases.
        foreach (var row in rows.OrderByDescending(r => r.IsError))
        {
            this.Issues.Add(row);
        }

        this.HasIssues = this.Issues.Count > 0;

        this.PersonSets.Clear();
        foreach (var personSet in result.PersonSets)
        {
            this.PersonSets.Add(personSet);
        }

        this.HasPersonSets = this.PersonSets.Count > 0;

        this.Databases.Clear();
        foreach (var database in result.Databases)
        {
            this.Databases.Add(new DryRunDatabaseSection(
                database.Plan.ServerName + " / " + database.Plan.DatabaseName,
                database.Tables.Select(t => new DryRunTableSection(
                    t.Table.ToString(),
                    $"{t.Action}{(t.ClearMethod is { } m ? $" ({m})" : "")}",
                    t.Rows.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    t.Columns.Select(c => new DryRunColumnSection(
                        c.Column,
                        c.Rule,
                        c.Samples.Select(s => new PreviewValue(s.Before, s.After, s.Allowlisted)).ToList(),
                        c.Redaction?.Describe(t.Rows)))
                        .ToList())).ToList()));
        }
    }
}

/// <summary>
/// One merged-issue row in the validation and dry-run views: the issue, plus where in the run it
/// surfaced — and, where it names a database, a way to open that database in the source tab.
/// </summary>
/// <param name="IsError">Whether blocking.</param>
/// <param name="Message">Plain-language explanation.</param>
/// <param name="Server">The server it surfaced in — for the open action.</param>
/// <param name="Database">The database it surfaced in.</param>
/// <param name="Table">The affected table, when it names one.</param>
/// <param name="Column">The affected column, when it names one.</param>
public sealed record IssueRow(
    bool IsError, string Message, string? Server, string? Database, TableName? Table, string? Column)
{
    /// <summary>The severity word shown in the row.</summary>
    public string Severity => this.IsError ? "Error" : "Warning";

    /// <summary>Whether the row has a database to open.</summary>
    public bool CanOpen => this.Server is not null && this.Database is not null;

    /// <summary>"Open table ›" / "Open column ›" / "Open database ›" — naming the finest level it has.</summary>
    public string OpenText =>
        this.Table is null ? "Open database ›" : this.Column is null ? "Open table ›" : "Open column ›";

    /// <summary>"server/database · table.column" — where the issue applies, when it has one location.</summary>
    public string Where => this.Database is null
        ? ""
        : this.Server + "/" + this.Database + (this.Table is { } t ? " · " + t + (this.Column is null ? "" : "." + this.Column) : "");

    /// <summary>A row from a validation issue (its location, when it had one).</summary>
    public static IssueRow From(ValidationIssue issue, string? server = null, string? database = null) =>
        new(
            issue.Severity == IssueSeverity.Error,
            issue.Message,
            server,
            database,
            issue.Table,
            issue.Column);
}
