/*
 * Drives the execute screen for a run target. On construction it reads the target's last dry run
 * from the shell. From it, it builds one summary line per database, the workspace and database
 * names the operator must retype, and a note about the masking key. The execute command is enabled
 * only when that dry run can execute, no run is active and the typed names match exactly. Running
 * builds an ExecutionConsent, loads the target and passes it to the shell's run service with
 * progress and a cancellation token. It then lists the refusals or the per-database outcomes and
 * refreshes the shell's run states.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Risk;
using Garsato.Engine.Execution;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

public sealed partial class ExecuteViewModel : ObservableObject
{
    private readonly MainWindowViewModel _shell;
    private readonly RunTarget _target;
    /// <summary>
    /// Exists only while ExecuteAsync runs; Cancel reads it, and the finally block disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _cancel;

    /// <summary>The plan this run would execute, shown before the operator commits.</summary>
    public ObservableCollection<string> Targets { get; } = [];
    /// <summary>The committed results: refusals, or the per-database execution outcome.</summary>
    public ObservableCollection<string> Results { get; } = [];
    public ExecuteViewModel(MainWindowViewModel shell, RunTarget target)
    {
        _shell = shell;
        _target = target;
        // With no dry run, WorkspaceName stays null and HasDryRun stays false, so CanRun is false
        // and the command stays disabled.
        DryRunOutcome? last = target.LastDryRun(shell);
        if (last is not null)
        {
            WorkspaceName = last.Result.Plan.Workspace.Workspace.Name;
            IReadOnlyList<Garsato.Engine.DryRun.DatabaseDryRun> dbs = last.Result.Databases;
            // Set only when the plan has exactly one database. A non-null value turns on
            // RequiresDatabaseName; with two databases it stays null and no database name is asked
            // for.
            SingleDatabaseName = dbs.Count == 1 ? dbs[0].Plan.DatabaseName : null;
            foreach (Garsato.Engine.DryRun.DatabaseDryRun db in dbs)
            {
                // Rows are summed per action over the table steps, e.g. anonymize steps of 100 and
                // 50 rows give 150.
                long anonymized = db.Tables.Where(t => t.Action == Garsato.Engine.DryRun.TableAction.Anonymize).Sum(t => t.Rows);
                long cleared = db.Tables.Where(t => t.Action == Garsato.Engine.DryRun.TableAction.Clear).Sum(t => t.Rows);
                Targets.Add($"{db.Plan.ServerName} / {db.Plan.DatabaseName} – {db.Tables.Count} table step(s), {anonymized.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} rows anonymized, {cleared.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} rows cleared");
            }
            // Holds whether the dry run allows execution, not merely whether one exists.
            HasDryRun = last.Result.CanExecute;
            KeyNote = shell.Runs.HasDryRunKey(last.Result.Plan.Workspace)
                ? "The masking key of the dry run is used: the database gets exactly the previewed values."
                : "A new masking key is used: the fake values differ from the dry run preview (still consistent across databases).";
        }
    }

    public string Title => "Anonymize – " + _target.Title;
    public string BackText => "← Back to " + _target.Title;
    public bool RequiresWorkspaceName => !_target.IsSingleDatabase;
    public string? WorkspaceName { get; }
    public string? SingleDatabaseName { get; }
    public bool RequiresDatabaseName => SingleDatabaseName is not null;
    public bool HasDryRun { get; }
    public bool NoDryRun => !HasDryRun;
    public string? KeyNote { get; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExecuteCommand))] public partial string? TypedWorkspaceName { get; set; } = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExecuteCommand))] public partial string? TypedDatabaseName { get; set; } = "";
    /// <summary>
    /// Part of CanRun, so raising it disables the command and stops a second run from starting
    /// while one is active.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExecuteCommand))] public partial bool IsRunning { get; set; }
    [ObservableProperty] public partial string? ProgressText { get; set; }
    [ObservableProperty] public partial string? StatusText { get; set; }
    [ObservableProperty] public partial string? ReportPath { get; set; }
    [ObservableProperty] public partial string? CompliancePath { get; set; }
    [ObservableProperty] public partial string? ResidualRiskText { get; set; }
    [ObservableProperty] public partial bool IsResidualRiskWarning { get; set; }

    /// <summary>
    /// Ordinal comparison means case and spaces must match exactly: "Sales " does not match
    /// "Sales". The typed-name properties notify ExecuteCommand, so this is re-evaluated on each
    /// edit.
    /// </summary>
    private bool CanRun => HasDryRun && !IsRunning
        && (!RequiresWorkspaceName || string.Equals(TypedWorkspaceName, WorkspaceName, StringComparison.Ordinal))
        && (!RequiresDatabaseName || string.Equals(TypedDatabaseName, SingleDatabaseName, StringComparison.Ordinal));

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ExecuteAsync()
    {
        IsRunning = true;
        Results.Clear();
        ResidualRiskText = null;
        IsResidualRiskWarning = false;
        StatusText = "Running. Do not close Garsato until it finishes.";
        _cancel = new CancellationTokenSource();
        // Example text: "srv/db · Orders · Anonymize 1,200 / 5,000". When Total is 0, only Done is
        // shown, and nothing is shown when Done is 0 as well.
        IProgress<ExecutionProgress> progress = new Progress<ExecutionProgress>(p =>
            ProgressText = $"{p.Server}/{p.Database} · {p.Table} · {p.Stage}"
                + (p.Total > 0 ? $" {p.Done:N0} / {p.Total:N0}" : p.Done > 0 ? $" {p.Done:N0}" : ""));
        try
        {
            // When a name is not required, the dry run's workspace name or null is passed. The
            // null-forgiving operators lean on CanRun having matched the typed names to the
            // dry-run names.
            var consent = new ExecutionConsent(RequiresWorkspaceName ? TypedWorkspaceName! : WorkspaceName!,
                RequiresDatabaseName ? TypedDatabaseName! : null);
            var loaded = await _target.LoadAsync();
            ExecutionOutcome outcome = await _shell.Runs.ExecuteAsync(
                loaded, consent, progress, null, _cancel.Token);
            // Refusal returns early, but the finally block still resets state and refreshes the
            // run states.
            if (outcome.RefusedReasons.Count > 0)
            {
                StatusText = "Refused – nothing was changed:";
                foreach (string reason in outcome.RefusedReasons) Results.Add(reason);
                return;
            }
            // Result is read as non-null whenever no refusal reasons were given.
            ExecutionResult result = outcome.Result!;
            ReportPath = outcome.Report?.HtmlPath;
            CompliancePath = outcome.Compliance?.HtmlPath;
            if (outcome.ComplianceError is not null)
                Results.Add("Compliance report not written: " + outcome.ComplianceError);
            if (outcome.ResidualRisk is { } verdict)
            {
                ResidualRiskText = RiskVerdicts.Summary(verdict);
                // Relies on RiskVerdict's ordering: Medium and every higher verdict set the
                // warning flag.
                IsResidualRiskWarning = verdict >= RiskVerdict.Medium;
            }
            StatusText = $"Run {result.Status}.{(result.ErrorMessage is null ? "" : " " + result.ErrorMessage)}";
            foreach (DatabaseExecution db in result.Databases)
                Results.Add($"{db.Order}. {db.Plan.ServerName}/{db.Plan.DatabaseName}: {db.Status}, {db.RowsAffected:N0} row(s)"
                    + (db.ErrorMessage is null ? "" : " – " + db.ErrorMessage));
        }
        catch (Exception ex)
        {
            // Any exception, including one from loading the target, ends as status text instead of
            // propagating out of the command.
            StatusText = "Run failed: " + ex.Message;
        }
        finally
        {
            // Clearing IsRunning re-enables the command. Disposing and nulling the token makes a
            // later Cancel touch no token.
            ProgressText = null;
            IsRunning = false;
            _cancel.Dispose();
            _cancel = null;
            await _shell.RefreshRunStatesAsync();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // When no run is active the token is null and nothing is cancelled, but the status text is
        // still set.
        _cancel?.Cancel();
        StatusText = "Cancelling after the current batch…";
    }

    [RelayCommand]
    private void Back() => _target.Back();

    [RelayCommand]
    private void OpenReport() => Open(ReportPath);

    [RelayCommand]
    private void OpenComplianceReport() => Open(CompliancePath);

    private static void Open(string? path)
    {
        // A null or missing path is ignored silently. An existing file opens through the shell's
        // file association.
        if (path is not null && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
