/*
 * Formats one history entry for a list: local start time, run kind, workspace file name, status,
 * and a row count that stays empty when none is recorded.
 */
using System.Globalization;
using System.IO;
using Garsato.Storage.History;

namespace Garsato.Desktop.ViewModels;

public sealed record HistoryRowViewModel(HistoryEntry Entry)
{
    public const string TimeFormat = "dd.MM.yyyy HH:mm:ss";
    public string When => Entry.StartedAt.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
    /// <summary>
    /// Any kind other than exactly "DryRun" shows as "Run".
    /// </summary>
    public string Kind => Entry.Kind == "DryRun" ? "Dry run" : "Run";
    public string Workspace => Path.GetFileName(Entry.WorkspacePath);
    public string Status => Entry.Status;
    public string Rows => Entry.RowsAffected?.ToString("N0", CultureInfo.CurrentCulture) ?? "";
}
