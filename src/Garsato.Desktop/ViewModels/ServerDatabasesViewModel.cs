using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Desktop.ViewModels.Explorer;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The inspector of a server: the overview an expanded database tree never
/// had room for. Shows the server and which databases hold a profile, so the
/// choice of what to run starts here; the wide work (preview, run) happens on
/// a database node.
/// </summary>
public sealed partial class ServerDatabasesViewModel : ObservableObject, ICenterView
{
    private readonly MainWindowViewModel _shell;

    /// <summary>The databases of the server, re-read when the tree reads again.</summary>
    public ObservableCollection<DatabaseRow> Rows { get; } = [];

    public ServerDatabasesViewModel(ServerNodeViewModel node, ServerSettingsViewModel settings, MainWindowViewModel shell)
    {
        Node = node;
        Inspector = settings;
        _shell = shell;
        // Any change to the tree's children rebuilds all rows; the handler is never detached, so
        // the server node keeps this view model alive.
        node.Children.CollectionChanged += OnChildrenChanged;
        Rebuild();
        // Selecting a server means looking at what is on it: expand its
        // databases, unless the server is blocked – nothing is there to list.
        node.IsExpanded = !node.IsBlocked;
    }

    public ServerNodeViewModel Node { get; }

    /// <summary>The server's settings for the right hand pane.</summary>
    public object Inspector { get; }

    public string Title => Node.Name;
    public string Subtitle => Node.Detail ?? "";
    [ObservableProperty] public partial string? Message { get; private set; }
    [ObservableProperty] private DatabaseRow? _selected;

    [ObservableProperty] public partial string Product { get; private set; } = "—";
    [ObservableProperty] public partial string ProductDetail { get; private set; } = "";
    [ObservableProperty] public partial string Login { get; private set; } = "—";
    [ObservableProperty] public partial string LoginDetail { get; private set; } = "";
    [ObservableProperty] public partial string Collation { get; private set; } = "—";

    public string Environment => Node.Server.Definition.EnvironmentLabel.ToString();
    public string EnvironmentDetail => Node.IsBlocked
        ? "Blocked by production guard" : "Allowed by production guard";
    [ObservableProperty] public partial string DatabaseCount { get; private set; } = "—";
    [ObservableProperty] public partial string DatabaseCountDetail { get; private set; } = "";

    private void OnChildrenChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Rebuild();

    private void Rebuild()
    {
        // Rows are rebuilt from scratch rather than diffed, so any row selection is dropped.
        Rows.Clear();
        foreach (var db in Node.Children.OfType<DatabaseNodeViewModel>())
        {
            // A database with no activity entry gets the default value.
            Rows.Add(new DatabaseRow(db, Node.Activity.GetValueOrDefault(db.Name)));
        }

        // The message stands in for an empty grid: the block reason for a blocked server,
        // otherwise the name of the first non-database child (such as an error or placeholder
        // node), or "(empty)" when there are no children at all.
        Message = Rows.Count > 0 ? null
            : Node.IsBlocked ? Node.BlockedReason
            : Node.Children.FirstOrDefault()?.Name ?? "(empty)";
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Only overwrites the server fields when server info is present; until then they keep the
        // "—" placeholders or their last values.
        if (Node.Info is { } info)
        {
            Product = info.Product;
            ProductDetail = info.Edition is null ? info.Version : $"{info.Version} · {info.Edition}";
            Login = info.Login;
            // A null IsAdmin means the rights are unknown and leaves the detail empty.
            LoginDetail = info.IsAdmin is true ? "Administrator"
                : info.IsAdmin is false ? "Not an administrator – needs owner rights on each database" : "";
            Collation = info.Collation ?? "—";
        }

        // With no rows the counts are left as they were, so a refresh that lists nothing does not
        // zero the summary.
        if (Rows.Count > 0)
        {
            var profiles = Rows.Count(r => r.HasProfile);
            var anonymized = Rows.Count(r => r.Status == AnonymizationStatus.Anonymized);
            // Formatted in the current culture because it is only displayed.
            DatabaseCount = Rows.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
            DatabaseCountDetail = $"{profiles} with profile · {anonymized} anonymized";
        }
    }

    partial void OnSelectedChanged(DatabaseRow? value)
    {
        // Blocked databases stay selectable in the grid but never open a node, so nothing can be
        // run on them from here.
        if (value?.Node is { IsBlocked: false } node)
        {
            _shell.Navigate(node);
        }
    }

    [RelayCommand]
    private void Refresh() => Node.Reset();
}
