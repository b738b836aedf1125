using System.Globalization;
using Garsato.Storage.Index;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One entry of the recent-profiles list on the first screen, already in
/// flat, bindable form.
/// </summary>
public sealed record RecentWorkspaceItem(string Name, string FilePath, string LastUsed)
{
    /// <summary>
    /// An entry never opened has no timestamp and shows an empty string; otherwise local time in
    /// the user's short date-time pattern.
    /// </summary>
    public static RecentWorkspaceItem From(WorkspaceIndexEntry entry) =>
        new(
            entry.Name,
            entry.FilePath,
            entry.LastOpenedAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? ""
        );
}
