/*
 * Shows run history. Up to 200 entries are loaded into _all, and Entries is rebuilt from that list
 * whenever the status or text filter changes, without reloading. The constructor starts the first
 * load without awaiting it, so Entries stays empty until it completes. The load command fetches
 * again and reapplies the filters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Workflow;
using System.Collections.ObjectModel;

namespace Garsato.Desktop.ViewModels;

/// <summary>The run history (read-only): the latest entries, filtered by status and by
/// workspace path or targets.</summary>
public sealed partial class HistoryViewModel : ObservableObject, ICenterView
{
    private readonly AppServices _services;
    private IReadOnlyList<Garsato.Storage.History.HistoryEntry> _all = [];

    public IReadOnlyList<string> StatusFilters { get; } = ["All", "Succeeded", "Blocked", "Failed", "Cancelled", "Running"];
    public ObservableCollection<HistoryRowViewModel> Entries { get; } = [];
    [ObservableProperty] public partial string StatusFilter { get; set; } = "All";
    [ObservableProperty] public partial string? TextFilter { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Inspector))]
    public partial HistoryRowViewModel? Selected { get; set; }
    /// <summary>
    /// Builds a new detail view model on every read; the Selected change notification makes
    /// bindings read it again.
    /// </summary>
    public object? Inspector => Selected is { } s ? new HistoryDetailViewModel(s.Entry, _services) : null;

    public HistoryViewModel(AppServices services)
    {
        _services = services;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        _all = await _services.History.ListAsync(200);
        Apply();
    }

    partial void OnStatusFilterChanged(string value) => Apply();
    partial void OnTextFilterChanged(string? value) => Apply();

    private void Apply()
    {
        Entries.Clear();
        // Status must match exactly unless the filter is "All". Text matches, case-insensitively,
        // as a substring of the workspace path or the targets, and blank text matches every entry.
        foreach (Garsato.Storage.History.HistoryEntry entry in _all.Where(e =>
            (StatusFilter == "All" || e.Status == StatusFilter)
            && (string.IsNullOrWhiteSpace(TextFilter)
                || e.WorkspacePath.Contains(TextFilter, StringComparison.OrdinalIgnoreCase)
                || e.Targets.Contains(TextFilter, StringComparison.OrdinalIgnoreCase))))
            Entries.Add(new HistoryRowViewModel(entry));
    }
}
