using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Storage.Settings;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The shell: the server tree with its filter, the page in the middle and its inspector on the
/// right, the navigation, the open workspace, the last dry run, the rule defaults and the update
/// banner. Every page's view model calls back into it.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    private const string AllClassifications = "All";

    private readonly AppUpdater _updater = new();

    public MainWindowViewModel(AppServices services)
    {
        Services = services;
        Runs = new RunCoordinator(services);
    }

    public AppServices Services { get; }

    /// <summary>Dry runs and runs, with the per-run key of this session.</summary>
    public RunCoordinator Runs { get; }

    /// <summary>File pickers and dialogs, backed by the main window once it exists.</summary>
    public IFileDialogs Dialogs { get; set; } = null!;

    /// <summary>The program's default options for each rule type.</summary>
    public RuleDefaults RuleDefaults { get; private set; } = RuleDefaults.BuiltIn;

    /// <summary>The open workspace, if any.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))]
    public partial WorkspaceDocument? Workspace { get; private set; }

    /// <summary>The last dry run of this session, shown again when its target is reopened.</summary>
    public DryRunOutcome? LastDryRun { get; set; }

    public string Title => Workspace?.Workspace is { } workspace ? $"Garsato – {workspace.Name}" : "Garsato";

    public ObservableCollection<TreeNodeViewModel> Nodes { get; } = [];

    [ObservableProperty]
    public partial TreeNodeViewModel? SelectedNode { get; set; }

    [ObservableProperty]
    public partial string? FilterText { get; set; }

    public IReadOnlyList<string> Classifications { get; } = [AllClassifications, .. ClassificationLabels.Options];

    [ObservableProperty]
    public partial string SelectedClassification { get; set; } = AllClassifications;

    /// <summary>The page in the middle.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Inspector), nameof(HasInspector))]
    public partial object? Content { get; private set; }

    /// <summary>The right-hand pane: the inspector the page offers.</summary>
    public object? Inspector => (Content as ICenterView)?.Inspector;

    public bool HasInspector => Inspector is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDownloadingUpdate), nameof(HasUpdatePercent))]
    public partial UpdateDownloadProgress? UpdateDownload { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpdateReady), nameof(IsDownloadingUpdate))]
    public partial string? ReadyUpdateVersion { get; private set; }

    public bool IsUpdateReady => ReadyUpdateVersion is not null;

    public bool IsDownloadingUpdate => UpdateDownload is not null && !IsUpdateReady;

    public bool HasUpdatePercent => UpdateDownload is { Percent: > 0 };

    /// <summary>Loads the rule defaults and the server tree, shows the start page and looks for an update.</summary>
    public async Task LoadAsync()
    {
        RuleDefaults = RuleDefaults.FromJson(await Services.Settings.GetAsync(KnownSettings.RuleDefaults) ?? "");
        await ReloadServersAsync();
        ShowStart();
        ReadyUpdateVersion = await _updater.DownloadUpdateAsync(new Progress<UpdateDownloadProgress>(p => UpdateDownload = p));
    }

    /// <summary>Applies a downloaded update once the program has closed.</summary>
    public void OnExit() => _updater.ApplyOnExit();

    [RelayCommand]
    private void RestartToUpdate() => _updater.RestartToUpdate();

    public async Task SaveRuleDefaultsAsync(RuleDefaults defaults)
    {
        RuleDefaults = defaults;
        await Services.Settings.SetAsync(KnownSettings.RuleDefaults, defaults.ToJson());
    }

    public async Task SetWorkspaceAsync(WorkspaceDocument document)
    {
        Workspace = document;
        await document.SaveAsync(Services);
        ShowWorkspace();
    }

    [RelayCommand]
    public async Task OpenWorkspaceAsync(string path)
    {
        Workspace = await WorkspaceDocument.OpenAsync(path, Services);
        ShowWorkspace();
    }

    [RelayCommand]
    public void ShowStart()
    {
        var start = new StartViewModel();
        Show(start);
        _ = start.LoadAsync(Services);
    }

    [RelayCommand]
    public void ShowWorkspace() => Show(new WorkspaceViewModel(this));

    [RelayCommand]
    private void ShowRules() => Show(new RulesViewModel(this));

    [RelayCommand]
    private void ShowSettings() => Show(new SettingsViewModel(Services, this));

    [RelayCommand]
    private void ShowHistory() => Show(new HistoryViewModel(Services));

    [RelayCommand]
    private Task AddServerAsync() => Dialogs.EditServerAsync(new ServerDetailViewModel(Services, this, null));

    [RelayCommand]
    private Task RefreshAsync() => ReloadServersAsync();

    public void ShowDryRun(RunTarget target, bool runNow = false, bool afterSave = false)
    {
        var dryRun = new DryRunViewModel(this, target);
        if (runNow || afterSave)
        {
            dryRun.ShowLast();
        }
        Show(dryRun);
        dryRun.RunCommand.Execute(null);
    }

    public void ShowExecute(RunTarget target) => Show(new ExecuteViewModel(this, target));

    /// <summary>Shows the page of a tree node.</summary>
    public void Navigate(TreeNodeViewModel node)
    {
        switch (node)
        {
            case ServerNodeViewModel server:
                Show(new ServerDatabasesViewModel(server, new ServerSettingsViewModel(Services, this, server.Server), this));
                break;
            case DatabaseNodeViewModel database:
                Show(new DatabaseDetailViewModel(database, this));
                break;
            case TableNodeViewModel table:
                Show(new TableColumnsViewModel(table, null, this));
                break;
            case ColumnNodeViewModel column:
                Show(NodeInfoViewModel.For(column));
                break;
        }
    }

    /// <summary>Opens a table's page, with a column selected when one is named.</summary>
    public void OpenTable(DatabaseNodeViewModel database, TableName table, string? column = null) =>
        _ = OpenTableAsync(database, table, column);

    /// <summary>Opens the table, or else the database, that a dry-run issue names.</summary>
    public async Task OpenIssueAsync(string server, string database, TableName? table, string? column)
    {
        var serverNode = Nodes.OfType<ServerNodeViewModel>()
            .FirstOrDefault(n => string.Equals(n.Name, server, StringComparison.OrdinalIgnoreCase));
        if (serverNode is null)
        {
            return;
        }

        await serverNode.EnsureLoadedAsync();
        var databaseNode = serverNode.Children.OfType<DatabaseNodeViewModel>()
            .FirstOrDefault(n => string.Equals(n.Name, database, StringComparison.OrdinalIgnoreCase));
        if (databaseNode is null)
        {
            return;
        }

        if (table is { } name)
        {
            await OpenTableAsync(databaseNode, name, column);
        }
        else
        {
            Navigate(databaseNode);
        }
    }

    /// <summary>Rebuilds the server tree; <paramref name="selectServerId"/> selects that server.</summary>
    public async Task ReloadServersAsync(string? selectServerId = null)
    {
        var guard = await Services.GetProductionGuardAsync();
        Nodes.Clear();
        foreach (var server in await Services.Servers.ListAsync())
        {
            Nodes.Add(new ServerNodeViewModel(server, Services, AppServices.WhyServerBlocked(server.Definition, guard)));
        }

        ApplyFilter();
        if (selectServerId is not null)
        {
            SelectedNode = Nodes.OfType<ServerNodeViewModel>().FirstOrDefault(n => n.Server.Id == selectServerId);
        }
    }

    /// <summary>Re-reads the run state of every open database, so its badges follow the last run.</summary>
    public async Task RefreshRunStatesAsync()
    {
        foreach (var database in Nodes.SelectMany(n => n.Children).OfType<DatabaseNodeViewModel>())
        {
            await database.RefreshRunStateAsync();
        }
    }

    partial void OnSelectedNodeChanged(TreeNodeViewModel? value)
    {
        if (value is not null)
        {
            Navigate(value);
        }
    }

    partial void OnFilterTextChanged(string? value) => ApplyFilter();

    partial void OnSelectedClassificationChanged(string value) => ApplyFilter();

    partial void OnContentChanged(object? oldValue, object? newValue)
    {
        if (oldValue is INotifyPropertyChanged old)
        {
            old.PropertyChanged -= OnContentPropertyChanged;
        }

        // Every page is created anew when shown, so a page that is left lets go of what it
        // listens to.
        (oldValue as IDisposable)?.Dispose();

        if (newValue is INotifyPropertyChanged page)
        {
            page.PropertyChanged += OnContentPropertyChanged;
        }
    }

    private void OnContentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ICenterView.Inspector))
        {
            OnPropertyChanged(nameof(Inspector));
            OnPropertyChanged(nameof(HasInspector));
        }
    }

    private void Show(object page) => Content = page;

    private async Task OpenTableAsync(DatabaseNodeViewModel database, TableName table, string? column)
    {
        await database.EnsureLoadedAsync();
        if (database.Children.OfType<TableNodeViewModel>().FirstOrDefault(t => t.Table.Name == table) is { } node)
        {
            Show(new TableColumnsViewModel(node, column, this));
        }
    }

    private void ApplyFilter()
    {
        TableClassification? classification = SelectedClassification == AllClassifications
            ? null
            : ClassificationLabels.FromLabel(SelectedClassification);
        foreach (var node in Nodes)
        {
            node.ApplyFilter(FilterText, classification);
        }
    }
}
