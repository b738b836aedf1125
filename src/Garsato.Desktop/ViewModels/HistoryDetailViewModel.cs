/*
 * Shows one history entry as read-only detail: label/value lines, links to its report files, and,
 * for runs, a per-database and per-table breakdown. The constructor fills the lines at once. For
 * entries of kind "Run" it also looks for a compliance report next to the report file and starts
 * loading database records in the background. The two open commands act only when the matching Has
 * property is true.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Storage.History;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

public sealed partial class HistoryDetailViewModel : ObservableObject
{
    public HistoryEntry Entry { get; }
    public string? CompliancePath { get; }
    public ObservableCollection<NodeInfoLine> Lines { get; } = [];
    public ObservableCollection<string> Databases { get; } = [];
    public bool HasComplianceReport => CompliancePath is not null;
    /// <summary>
    /// The compliance report takes precedence, so at most one of the two Has flags is true. The
    /// existence check runs again each time the property is read.
    /// </summary>
    public bool HasReport => !HasComplianceReport && Entry.ReportPath is not null && File.Exists(Entry.ReportPath);

    public HistoryDetailViewModel(HistoryEntry entry, AppServices services)
    {
        Entry = entry;
        // Any kind other than "DryRun" is shown as "Run".
        Lines.Add(new NodeInfoLine("Kind", entry.Kind == "DryRun" ? "Dry run" : "Run"));
        Lines.Add(new NodeInfoLine("Status", entry.Status));
        Lines.Add(new NodeInfoLine("Workspace", entry.WorkspacePath));
        Lines.Add(new NodeInfoLine("Targets", entry.Targets));
        Lines.Add(new NodeInfoLine("Started", entry.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
        // A null finish time is shown as a dash.
        Lines.Add(new NodeInfoLine("Finished", entry.FinishedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "–"));
        if (entry.OsUser is not null) Lines.Add(new NodeInfoLine("User", entry.OsUser));
        if (entry.Message is not null) Lines.Add(new NodeInfoLine(entry.Kind == "DryRun" ? "Summary" : "Error", entry.Message));
        if (entry.Kind == "Run")
        {
            string? candidate = entry.ReportPath is null ? null : Garsato.Reporting.ReportWriter.CompliancePathFor(entry.ReportPath);
            // Stays null if the derived file was missing when the view model was built.
            CompliancePath = candidate is not null && File.Exists(candidate) ? candidate : null;
            // Not awaited, so the constructor returns before any rows exist and Databases fills in
            // afterwards.
            _ = LoadDatabasesAsync(services);
        }
    }

    [RelayCommand]
    private void OpenReport()
    {
        if (HasReport) Open(Entry.ReportPath!);
    }

    [RelayCommand]
    private void OpenComplianceReport()
    {
        if (HasComplianceReport) Open(CompliancePath!);
    }

    /// <summary>
    /// Shell execution opens the file with the program the operating system associates with it.
    /// </summary>
    private static void Open(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    private async Task LoadDatabasesAsync(AppServices services)
    {
        foreach (RunDatabaseRecord database in await services.History.GetRunDatabasesAsync(Entry.Id))
        {
            // For example, order 2, "Sales", status "Done" and 1234 rows give "2. Sales: Done,
            // 1,234 row(s)" under an English culture. A null row count is shown as 0.
            Databases.Add($"{database.ExecutionOrder}. {database.DatabaseName}: {database.Status}, {database.RowsAffected ?? 0:N0} row(s)");
            // Each database's table lines follow it directly, indented four spaces.
            foreach (RunTableRecord table in database.Tables)
                Databases.Add($"    {table.TableName} · {table.Classification} · {table.RowsAffected ?? 0:N0} rows · {table.DurationMs ?? 0} ms · {table.Status}");
        }
    }
}
