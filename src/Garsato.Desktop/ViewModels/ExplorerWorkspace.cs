using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Workspaces;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Providers.Abstractions;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One target database and everything needed to run a command against it.
/// Database agnostic on purpose: every run page is reused for every
/// database, so the entry page only has to produce a target like this.
/// </summary>
public sealed record RunTarget(
    string Title, string Path, string? DatabaseName,
    Func<Task<LoadedWorkspace>> LoadAsync, Action Back)
{
    /// <summary>True when the target is a single database inside a server.</summary>
    public bool IsSingleDatabase => DatabaseName != null;

    /// <summary>A profile opened on its own – a one database workspace.</summary>
    public static RunTarget ForDatabase(
        DatabaseNodeViewModel node, Services.ProfileDocument document, MainWindowViewModel shell) =>
        new(node.Name, document.FilePath, node.Name,
            // Dry running works on the profile saved on disk: unsaved edits
            // are flushed and saved first, so the preview never shows
            // something the following run would not do.
            async () =>
            {
                // Flush before checking IsDirty, so pending edits count as unsaved changes.
                await document.FlushAsync();
                // Saving also covers a profile that was never written, since the loader below only
                // reads the file at FilePath.
                if (document.IsDirty || !document.ExistsOnDisk)
                {
                    await document.SaveAsync();
                }
                var locale = await node.Services.Settings.GetAsync(Storage.Settings.KnownSettings.DefaultLocale);
                return await Workflow.RunCoordinator.LoadSingleProfileAsync(
                    document.FilePath, locale);
            },
            // From a profile's run page, Back returns to its database node.
            () => shell.Navigate(node));

    /// <summary>A workspace opened on its own – dry run it as saved.</summary>
    public static RunTarget ForWorkspace(Services.WorkspaceDocument workspace, MainWindowViewModel shell) =>
        new(workspace.Workspace.Name, workspace.FilePath, DatabaseName: null,
            // A dry run reads the workspace exactly as it is on disk, so
            // unsaved edits cannot be dry run – save first.
            async () =>
            {
                // Thrown inside the loader, so the error surfaces when the run page loads, not
                // when the target is built.
                if (workspace.IsDirty)
                {
                    throw new InvalidOperationException(
                        "The workspace has unsaved changes. Save it first – the dry run reads the files on disk.");
                }
                return await workspace.LoadFromDiskAsync();
            },
            // Back from a workspace run returns to the workspace editor.
            shell.ShowWorkspace);

    /// <summary>The dry run already done for this target, if any.</summary>
    public Workflow.DryRunOutcome? LastDryRun(MainWindowViewModel shell) =>
        shell.LastDryRun is { } dryRun
        && string.Equals(dryRun.Result.Plan.Workspace.FilePath, Path, StringComparison.OrdinalIgnoreCase)
            ? dryRun
            : null;
}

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
