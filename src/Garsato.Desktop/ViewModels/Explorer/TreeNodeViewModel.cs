using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>
/// A node of the *Explorer* tree: server → database → table → column. Children are
/// loaded on first expansion.
/// </summary>
public abstract partial class TreeNodeViewModel : ObservableObject
{
    /// <summary>
    /// Starts true for nodes that cannot expand, so expansion never calls their loader.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Starts completed, so awaiting before any load returns at once.
    /// </summary>
    private Task _loading = Task.CompletedTask;
    /// <summary>
    /// Counts the loads started, so a load that a refresh overtook leaves the children alone.
    /// </summary>
    private int _loads;

    protected TreeNodeViewModel(string name, bool canExpand)
    {
        Name = name;
        if (canExpand)
        {
            // The placeholder gives the tree view an expander before anything is loaded.
            Children.Add(new PlaceholderNodeViewModel("Loading…"));
        }
        else
        {
            _loaded = true;
        }
    }

    public string Name { get; }

    [ObservableProperty]
    public partial string? Detail { get; set; }

    [ObservableProperty]
    public partial string? Badge { get; set; }

    /// <summary>
    /// An honest explanation of <see cref="Badge"/>, for its tooltip: *Selected* and
    /// *Verified* are decisions and statuses, never a claim about a result, and must not
    /// behave like *Done* without saying so.
    /// </summary>
    [ObservableProperty]
    public partial string? BadgeTip { get; set; }

    [NotifyPropertyChangedFor(nameof(IsBadgeVerified))]
    [NotifyPropertyChangedFor(nameof(IsBadgeDone))]
    [ObservableProperty]
    public partial BadgeStage BadgeStage { get; set; } = BadgeStage.None;

    /// <summary>Drives the distinct *Verified* styling – a dry run, not a result.</summary>
    public bool IsBadgeVerified => BadgeStage == BadgeStage.Verified;

    /// <summary>Drives the distinct *Done* styling – a run did this, per its log.</summary>
    public bool IsBadgeDone => BadgeStage == BadgeStage.Done;

    /// <summary>Why this node cannot be used – shown dimmed, with the reason as a tooltip.</summary>
    [ObservableProperty]
    public partial string? BlockedReason { get; set; }

    public bool IsBlocked => BlockedReason is not null;
    public double Opacity => IsBlocked ? 0.45 : 1.0;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = [];

    /// <summary>Whether the node is expanded; expanding loads the children on first use.</summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>False when filtering hides the node.</summary>
    [ObservableProperty]
    public partial bool IsVisible { get; set; } = true;

    /// <summary>
    /// Re-reads the branch. Already-loaded branches are rebuilt lazily on the next
    /// expansion; an expanded one is refreshed at once.
    /// </summary>
    public void Reset()
    {
        // Cleared before reloading, so a collapsed node loads again on its next expansion.
        _loaded = false;
        Children.Clear();
        Children.Add(new PlaceholderNodeViewModel("Loading…"));
        if (IsExpanded)
        {
            _loading = LoadAsync();
        }
    }

    /// <summary>Expands the node, loading children on first use. Safe to await repeatedly.</summary>
    public Task EnsureLoadedAsync()
    {
        // Setting IsExpanded starts the load through OnIsExpandedChanged, which also sets
        // _loading, so the Task returned here is that load.
        IsExpanded = true;
        return _loading;
    }

    /// <summary>Filters the subtree; a branch stays visible when something below matches.</summary>
    public bool ApplyFilter(string? text, TableClassification? classification)
    {
        var anyChild = false;
        foreach (var child in Children)
        {
            // Every child is filtered, with no early exit, so each one's visibility gets updated.
            anyChild |= child.ApplyFilter(text, classification);
        }
        IsVisible = anyChild || SelfMatches(text, classification);
        return IsVisible;
    }

    protected virtual bool SelfMatches(string? text, TableClassification? classification)
        => classification is null && NameMatches(text);

    protected bool NameMatches(string? text)
        => string.IsNullOrWhiteSpace(text) || Name.Contains(text, StringComparison.OrdinalIgnoreCase);

    protected abstract Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync();

    private async Task LoadAsync()
    {
        // Set before the first await, so a second expansion during the load does not start another
        // one.
        _loaded = true;
        var load = ++_loads;
        IReadOnlyList<TreeNodeViewModel> loaded;
        try
        {
            // A blocked node never queries the server; its only child shows the reason.
            loaded = IsBlocked
                ? [new PlaceholderNodeViewModel(BlockedReason!)]
                : await LoadChildrenAsync();
        }
        catch (Exception e)
        {
            // Cleared again so the next expansion retries instead of keeping the error.
            _loaded = false;
            loaded = [new PlaceholderNodeViewModel("Could not load: " + e.Message)];
        }
        if (load != _loads)
        {
            return;
        }
        Children.Clear();
        foreach (var child in loaded)
        {
            Children.Add(child);
        }
        // An explicit "(empty)" child keeps an empty branch apart from one still loading.
        if (loaded.Count == 0)
        {
            Children.Add(new PlaceholderNodeViewModel("(empty)"));
        }
    }

    /// <summary>
    /// IsBlocked and Opacity derive from BlockedReason, so they must be announced with it.
    /// </summary>
    partial void OnBlockedReasonChanged(string? value)
    {
        OnPropertyChanged(nameof(IsBlocked));
        OnPropertyChanged(nameof(Opacity));
    }

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_loaded)
        {
            _loading = LoadAsync();
        }
    }
}

/// <summary>
/// Which stage a table badge is in, for its distinct visual states.
/// </summary>
public enum BadgeStage
{
    /// <summary>No distinct styling: no badge, or a table that is only selected.</summary>
    None,

    /// <summary>
    /// Verified by a dry run: a planned outcome, never a claim that a result was written.
    /// Once the run log records the table, and only then, it moves to <see cref="Done"/>.
    /// </summary>
    Verified,

    /// <summary>The last run's log records this table as written.</summary>
    Done,
}
