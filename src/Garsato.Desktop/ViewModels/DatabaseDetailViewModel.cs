using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Engine.Classification;
using Garsato.Storage.Index;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The page of a database selected in the explorer: the checklist, the table grid and
/// schema checks.
/// </summary>
public sealed partial class DatabaseDetailViewModel : ObservableObject, ICenterView, IDisposable
{
    private readonly DatabaseNodeViewModel _node;
    private readonly MainWindowViewModel _shell;
    /// <summary>The document whose events this page handles, until it is replaced or the page is left.</summary>
    private ProfileDocument? _attached;
    private object? _inspector;
    private bool _filterPending;

    private const string FilterAll = "All tables";
    private const string FilterToChange = "To change";
    private const string FilterPersonal = "Personal data unchanged";

    /// <summary>Rule types that need a person source.</summary>
    private static readonly HashSet<RuleType> PersonRules =
    [
        RuleType.PersonFirstName,
        RuleType.PersonLastName,
        RuleType.JmbgFromPerson,
        RuleType.Derived
    ];

    public DatabaseDetailViewModel(DatabaseNodeViewModel node, MainWindowViewModel shell)
    {
        _node = node;
        _shell = shell;
        // Loading starts in the constructor without being awaited; its errors are caught by
        // RunAsync and shown in StatusText.
        _ = LoadAsync();
    }

    public string Title => _node.Name;

    public string ServerText =>
        $"{_node.ServerNode.Name} · {_node.Database.State}" +
        (_node.Database.SizeMb is { } size ? $" · {size:N0} MB" : "");

    public string? BlockedReason => _node.BlockedReason;

    public bool IsBlocked => _node.IsBlocked;

    public bool IsReady => !IsBlocked && _node.Document is not null;

    public IReadOnlyList<string> Classifications => ClassificationLabels.Options;

    public ObservableCollection<StepItem> Steps { get; } = [];

    public ObservableCollection<string> SchemaChanges { get; } = [];

    public bool HasSchemaChanges => SchemaChanges.Count > 0;

    public ObservableCollection<string> ReconcileDetails { get; } = [];

    public ObservableCollection<AlwaysEncryptedKeyItem> AlwaysEncryptedKeys { get; } = [];

    [ObservableProperty] public partial string? ReconcileText { get; private set; }

    [ObservableProperty] public partial string? AlwaysEncryptedText { get; private set; }

    public ObservableCollection<TableRowViewModel> Tables { get; } = [];

    /// <summary>All tables of the database; <see cref="Tables"/> shows the filtered ones.</summary>
    private readonly List<TableRowViewModel> _allRows = [];

    /// <summary>What the database checklist should point out.</summary>
    public IReadOnlyList<string> TableFilters { get; } =
    [
        FilterAll,
        FilterToChange,
        FilterPersonal,
        "Anonymize",
        "Clear",
        "Unchanged"
    ];

    [ObservableProperty]
    public partial string TableFilter { get; set; } = FilterAll;

    public string FilterCountText => $"{Tables.Count} of {_allRows.Count} tables";

    /// <summary>One square per table with personal data, green once anonymized.</summary>
    public ObservableCollection<TableMapItem> TableMap { get; } = [];

    public bool HasTableMap => TableMap.Count > 0;

    [ObservableProperty] public partial string TableMapPercent { get; private set; } = "";

    [ObservableProperty] public partial string? TableMapTip { get; private set; }

    [ObservableProperty] public partial string NextStepText { get; private set; } = "";

    /// <summary>Label of <see cref="NextStepCommand"/>; empty when there is nothing to press.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNextAction))]
    public partial string? NextStepActionText { get; private set; }

    public bool HasNextAction => NextStepActionText is not null;

    /// <summary>
    /// What the <see cref="NextStepCommand"/> button performs; set together with its label.
    /// </summary>
    private NextAction _nextAction;

    public string ProfileText =>
        _node.Document is not { } document ? ""
        : document.ExistsOnDisk
            ? $"Profile saved automatically: {document.FilePath}"
            : "Profile: created on your first change.";

    public bool CanAnonymize
    {
        get
        {
            var document = _node.Document;
            return document is not null && TargetFor(document).LastDryRun(_shell)?.Result.CanExecute == true;
        }
    }

    [ObservableProperty] public partial string BulkClassification { get; set; } = "Clear";

    [ObservableProperty] public partial TableRowViewModel? SelectedTable { get; set; }

    [ObservableProperty] public partial string? StatusText { get; set; }

    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>Always starts expanded; the user's collapse choice is remembered
    /// for the rest of the session (static, so it survives a page switch).</summary>
    private static bool s_stepsExpanded = true;

    public bool IsStepsExpanded
    {
        get => s_stepsExpanded;
        // The backing field is static, so setting it raises change notification only on this
        // instance while every page shares the value.
        set => SetProperty(ref s_stepsExpanded, value);
    }

    public object? Inspector => _inspector;

    [RelayCommand]
    private void DryRun()
    {
        if (_node.Document is { } document)
        {
            _shell.ShowDryRun(TargetFor(document), runNow: true);
        }
    }

    [RelayCommand]
    private void Anonymize()
    {
        if (_node.Document is { } document)
        {
            _shell.ShowExecute(TargetFor(document));
        }
    }

    /// <summary>Runs the next step of the checklist – the main button of the page.</summary>
    [RelayCommand]
    private async Task NextStepAsync()
    {
        switch (_nextAction)
        {
            case NextAction.Suggest: await SuggestAsync(); break;
            case NextAction.AcceptSuggestions: AcceptSuggestions(); break;
            case NextAction.ShowToChange: TableFilter = FilterAll; break;
            case NextAction.ApplyColumnDefaults: ApplyColumnDefaults(); break;
            case NextAction.ReviewPersonal: ReviewNext(); break;
            case NextAction.SetPersons: ShowProfileSettings(); break;
            case NextAction.DryRun: DryRun(); break;
            case NextAction.Anonymize: Anonymize(); break;
        }
    }

    /// <summary>Opens the page a checklist step refers to.</summary>
    [RelayCommand]
    private void OpenStep(StepItem? step)
    {
        switch (step?.Number)
        {
            case 1: TableFilter = FilterToChange; break;
            case 2: ReviewNext(); break;
            case 3: ShowProfileSettings(); break;
            case 4: DryRun(); break;
            // Step 5 only opens the anonymize page after a successful dry run; otherwise the click
            // does nothing.
            case 5:
                if (CanAnonymize)
                {
                    Anonymize();
                }
                break;
        }
    }

    /// <summary>
    /// Samples the profile's columns and fills in the document's suggestions;
    /// nothing is changed until the user accepts.
    /// </summary>
    [RelayCommand]
    private async Task SuggestAsync()
    {
        var document = _node.Document;
        if (document is null)
        {
            return;
        }

        await RunAsync("Sampling values for suggestions…", async () =>
        {
            var connection = await _node.Services.ConnectAsync(_node.ServerNode.Name)
                ?? throw new InvalidOperationException("Server not registered.");
            var provider = _node.Services.Providers.Resolve(connection.Server);
            // Reads up to 20 sample values per column for the hints.
            var samples = await HintSampler.CollectAsync(provider, connection, document.Schema, 20);
            document.Suggestions = ClassificationHints.Suggest(document.Schema, samples);
            RebuildRows();
            StatusText = "Suggestions are shown in the grid. Accept them for unclassified tables, or classify by hand.";
        });
    }

    /// <summary>Applies the suggestions to the tables the user has not decided anything about.</summary>
    [RelayCommand]
    private void AcceptSuggestions()
    {
        if (_node.Document is not { } document || document.Suggestions is not { } suggestions)
        {
            StatusText = "Run “Suggest” first.";
            return;
        }

        // Which tables count as undecided is settled inside HintSampler.AcceptSuggestions.
        document.Update(profile => HintSampler.AcceptSuggestions(profile, document.Schema, suggestions));
        RebuildRows();
        StatusText = "Suggestions applied to tables you had not decided yet. Tables you set yourself were not touched.";
    }

    /// <summary>Rescans the schema and reports what changed since the last scan.</summary>
    [RelayCommand]
    private async Task RescanAsync()
    {
        await RunAsync("Scanning…", async () =>
        {
            var changes = await _node.ScanAsync();
            SchemaChanges.Clear();
            foreach (var change in changes)
            {
                SchemaChanges.Add(change.ToString());
            }
            // Reset comes before RebuildRows so the rows are built from the freshly scanned
            // schema.
            _node.Reset();
            RebuildRows();
            OnPropertyChanged(nameof(HasSchemaChanges));
            if (_node.Document is { } document)
            {
                ShowReconciliation(document);
            }
            StatusText = changes.Count == 0 ? "Scanned. No changes since the last scan." : $"Scanned. {changes.Count} change(s) since the last scan.";
        });
    }

    [RelayCommand]
    private void ApplyColumnDefaults()
    {
        if (_node.Document is { } document)
        {
            var count = document.ApplyColumnDefaults();
            StatusText = count == 0
                ? "No more columns can be decided automatically – the rest needs your review."
                : $"{count} column(s) decided automatically. Review the rest; you can change any rule on the table screen.";
        }
    }

    [RelayCommand]
    private void ReviewNext()
    {
        // Takes the first table in schema order with personal-looking unchanged columns, whatever
        // the filter shows.
        var next = _allRows.FirstOrDefault(t => t.PersonalCount > 0);
        if (next is null)
        {
            StatusText = "No column that looks like personal data is left unchanged.";
            return;
        }
        _shell.OpenTable(_node, next.Table.Name);
    }

    /// <summary>Opens the clicked table's screen from the table grid.</summary>
    [RelayCommand]
    private void OpenTable(TableRowViewModel row)
    {
        if (row is not null)
        {
            _shell.OpenTable(_node, row.Table.Name);
        }
    }

    /// <summary>Back to the database-wide settings after a table was clicked.</summary>
    [RelayCommand]
    private void ShowProfileSettings() => SelectedTable = null;

    /// <summary>
    /// Saves the profile on disk and adds it to the open workspace – so persons traced
    /// through a shared attribute cover this database right away, without writing the
    /// same person mappings here. The workspace is saved separately.
    /// </summary>
    [RelayCommand]
    private async Task AddToWorkspaceAsync()
    {
        if (_node.Document is not { } document)
        {
            return;
        }

        var workspace = _shell.Workspace;
        if (workspace is null)
        {
            StatusText = "A workspace is only needed when several databases share the same persons. Create one with the Workspace button.";
            return;
        }

        // Write the profile out first: a workspace points at profiles on disk.
        await document.FlushAsync();
        // FlushAsync may not create the file for a profile that was never saved; SaveAsync makes
        // sure a path on disk exists before it is added to the workspace.
        if (!document.ExistsOnDisk)
        {
            await document.SaveAsync();
        }

        // AddProfile returns false when the path is already in the workspace.
        StatusText = workspace.AddProfile(document.FilePath)
            ? $"Added to workspace '{workspace.Workspace.Name}'. Save the workspace to keep it."
            : "This database is already in the workspace.";
    }

    /// <summary>The questions first-time users of the profile stumble on.</summary>
    [RelayCommand]
    private Task ShowProfileHelpAsync() => _shell.Dialogs.ShowProfileHelpAsync();

    /// <summary>
    /// Exports the profile to a file – commit it into the project so the
    /// anonymization is reproducible.
    /// </summary>
    [RelayCommand]
    private async Task ExportProfileAsync()
    {
        if (_node.Document is not { } document)
        {
            return;
        }

        var path = await _shell.Dialogs.SaveAsync("Export profile", Path.GetFileName(document.FilePath), "Garsato profile", "*.garsato.json");
        if (path is not null)
        {
            await RunAsync("Exporting…", async () =>
            {
                await document.ExportAsync(path);
                StatusText = $"Exported to {path}.";
            });
        }
    }

    /// <summary>Uses a profile file: this database's own, or another server's whose settings are copied.</summary>
    [RelayCommand]
    private async Task ImportProfileAsync()
    {
        var path = await _shell.Dialogs.OpenAsync("Use profile file", "Garsato profile", "*.garsato.json");
        if (path is null)
        {
            return;
        }

        // Only opening and reading the file is busy-guarded; the confirmation dialog comes after.
        Profile? source = null;
        // If loading throws, RunAsync reports the error and source stays null, so the method
        // returns below without a second message.
        await RunAsync("Opening profile…", async () =>
        {
            source = await ProfileSerializer.LoadAsync(path);
            StatusText = null;
        });
        if (source is null)
        {
            return;
        }

        // The database name must match, ignoring case; a profile for another database is refused
        // before anything is replaced.
        if (!string.Equals(source.Target.Database, _node.Name, StringComparison.OrdinalIgnoreCase))
        {
            StatusText = $"This profile is for database '{source.Target.Database}', not '{_node.Name}'.";
            return;
        }

        // Same server: the file is this database's own profile and is opened as it is.
        if (string.Equals(source.Target.Server, _node.ServerNode.Name, StringComparison.OrdinalIgnoreCase))
        {
            await RunAsync("Opening profile…", async () =>
            {
                var from = path;
                var current = _node.Document ?? await _node.EnsureDocumentAsync();
                var document = await ProfileDocument.OpenAsync(from, current.Schema);
                await AttachAsync(document);
                ShowReconciliation(document);
                StatusText = "Profile in use.";
            });
            return;
        }

        // A different server means the file belongs to another server's copy of this database, so
        // its settings are copied under this server's name rather than opened in place.
        await CopySettingsAsync(path, source.Target.Server);
    }

    /// <summary>A cloned database offers its earlier settings until this database has its own file.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CopySourceText))]
    public partial ProfileIndexEntry? CopySource { get; private set; }

    public string? CopySourceText
    {
        get
        {
            var source = CopySource;
            return source is null
                ? null
                : $"Settings for {source.DatabaseName} exist from server {source.ServerName}" +
                  $"{(source.LastOpenedAt is { } last ? $" (last used {last.LocalDateTime:d MMM yyyy})" : "")}. Use them here?";
        }
    }

    [RelayCommand]
    private async Task UseCopySourceAsync()
    {
        if (CopySource is { } source)
        {
            await CopySettingsAsync(source.FilePath, source.ServerName);
        }
    }

    [RelayCommand]
    private void DismissCopySource() => CopySource = null;

    private async Task CopySettingsAsync(string sourcePath, string sourceServer)
    {
        var document = _node.Document ?? await _node.EnsureDocumentAsync();
        // Confirmation is only asked when this database already has a profile file on disk; with
        // no file there is nothing to overwrite.
        if (document.ExistsOnDisk
            && !await _shell.Dialogs.ConfirmAsync(
                "Replace this database's settings?",
                $"The settings of {_node.Name} on {_node.ServerNode.Name} are replaced by a copy of the settings from {sourceServer}.",
                "Replace"))
        {
            return;
        }

        await RunAsync("Copying settings…", async () =>
        {
            // The copy is written to this database's own file path and bound to this server's
            // name, so later edits here leave the source file untouched.
            var copy = await ProfileDocument.CopyAsync(sourcePath, document.FilePath, _node.ServerNode.Name, document.Schema);
            await copy.SaveAsync();
            await AttachAsync(copy);
            // Clearing the offer after copying keeps the clone banner from coming back for a
            // database that now has its own settings.
            CopySource = null;
            ShowReconciliation(copy);
            StatusText = $"Settings copied from {sourceServer}. Changes here do not affect {sourceServer}.";
        });
    }

    /// <summary>
    /// Reports what opening a profile changed right away: columns with remembered
    /// rules, new columns and tables that stay unchanged, and rules for tables or
    /// columns that are no longer in the database.
    /// </summary>
    private void ShowReconciliation(ProfileDocument document)
    {
        var reconciliation = document.Reconciliation;
        // Columns that received a remembered rule are reported as such, not also as new.
        var newColumns = reconciliation.NewColumns
            .Except(reconciliation.NamedRuleColumns)
            .ToList();
        // New tables are listed only while they are unchanged; a new table already classified
        // needs no warning.
        var newTables = reconciliation.NewTables
            .Where(t => document.ClassOf(t).IsUnchanged())
            .ToList();
        var missing = reconciliation.MissingChangedTables
            .Select(t => t.ToString())
            .Concat(reconciliation.MissingChangedColumns.Select(c => c.ToString()))
            .ToList();

        ReconcileDetails.Clear();
        foreach (var column in reconciliation.NamedRuleColumns)
        {
            var rule = document.Profile.FindTable(column.Table)?.FindColumn(column.Column)?.Rule;
            ReconcileDetails.Add($"{column}: {rule?.Type} (remembered rule)");
        }
        foreach (var column in newColumns)
        {
            ReconcileDetails.Add($"{column}: new column, unchanged until you pick a rule");
        }
        foreach (var table in newTables)
        {
            ReconcileDetails.Add($"{table}: new table, unchanged until you choose");
        }
        foreach (var item in missing)
        {
            ReconcileDetails.Add($"{item}: has a rule but is no longer in the database (the dry run stops on it)");
        }

        var parts = new List<string>();
        if (reconciliation.NamedRuleColumns.Count > 0)
        {
            parts.Add($"{reconciliation.NamedRuleColumns.Count} column(s) got a remembered rule");
        }
        if (newColumns.Count + newTables.Count > 0)
        {
            parts.Add($"{newColumns.Count} new column(s) and {newTables.Count} new table(s) stay unchanged");
        }
        if (missing.Count > 0)
        {
            parts.Add($"{missing.Count} with a rule no longer in the database");
        }
        ReconcileText = parts.Count == 0 ? null : "Saved settings vs. database: " + string.Join(" · ", parts);
    }

    [RelayCommand]
    private void ApplyBulk()
    {
        // Only selected rows that the current filter shows are changed; selected rows hidden by
        // the filter stay as they are.
        var selected = Tables.Where(t => t.IsSelected).ToList();
        foreach (var row in selected)
        {
            row.ChosenLabel = BulkClassification;
        }
        StatusText = $"{selected.Count} table(s) set to {BulkClassification}.";
    }

    [RelayCommand]
    private void SelectAll(bool? value)
    {
        foreach (var row in Tables)
        {
            // A null value selects all visible rows; only rows shown by the filter are affected.
            row.IsSelected = value ?? true;
        }
    }

    [RelayCommand]
    private void SelectMapTable(TableMapItem item)
    {
        // Rows are matched by name; a map item for a table no longer in the rows is ignored.
        var row = _allRows.FirstOrDefault(r => r.Name == item.Name);
        if (row is null)
        {
            return;
        }

        // Showing all tables is what makes a filtered-out table reachable again.
        if (!Tables.Contains(row))
        {
            TableFilter = FilterAll;
        }
        SelectedTable = row;
    }

    partial void OnTableFilterChanged(string value) => ApplyTableFilter();

    partial void OnSelectedTableChanged(TableRowViewModel? value) => UpdateInspector();

    /// <summary>Fills <see cref="Tables"/> with the rows the filter asks for.</summary>
    private void ApplyTableFilter()
    {
        var previous = SelectedTable;
        var shown = _allRows.Where(r => TableFilter switch
        {
            FilterToChange => !r.Chosen.IsUnchanged(),
            FilterPersonal => r.PersonalCount > 0,
            FilterAll => true,
            _ => r.ChosenLabel == TableFilter
        }).ToList();

        Tables.Clear();
        foreach (var row in shown)
        {
            Tables.Add(row);
        }

        // previous may be null; Contains then finds no match and the selection is cleared, which
        // also replaces the inspector.
        SelectedTable = shown.Contains(previous!) ? previous : null;
        OnPropertyChanged(nameof(FilterCountText));
    }

    private RunTarget TargetFor(ProfileDocument document) => RunTarget.ForDatabase(_node, document, _shell);

    private async Task LoadAsync()
    {
        // A blocked database loads nothing, so Document stays null and every command that needs it
        // does nothing.
        if (_node.IsBlocked)
        {
            return;
        }

        await RunAsync("Loading schema…", async () =>
        {
            var document = await _node.EnsureDocumentAsync();
            await AttachAsync(document);
            ShowReconciliation(document);
            StatusText = null;

            // A cloned database has no profile of its own: offer the earlier settings as a
            // starting point. The clone itself still reports everything unchanged.
            if (!document.ExistsOnDisk)
            {
                var others = await _node.Services.Index.FindProfilesOnOtherServersAsync(_node.ServerNode.Name, _node.Name);
                // The first listed profile whose file still exists is offered; entries pointing at
                // deleted files are skipped.
                CopySource = others.FirstOrDefault(p => File.Exists(p.FilePath));
            }
        });
    }

    /// <summary>
    /// Document events are subscribed on every attach after the handlers of the document attached
    /// before are removed, so each change calls OnProfileChanged once.
    /// </summary>
    private async Task AttachAsync(ProfileDocument document)
    {
        // SetDocumentAsync is skipped when the node already holds this instance, which is the case
        // after EnsureDocumentAsync during loading.
        if (!ReferenceEquals(_node.Document, document))
        {
            await _node.SetDocumentAsync(document);
        }

        Dispose();
        _attached = document;
        document.Changed += OnDocumentChanged;
        document.PropertyChanged += OnDocumentPropertyChanged;
        RebuildRows();
        UpdateInspector();
        OnPropertyChanged(nameof(IsReady));
    }

    private void OnDocumentChanged(object? sender, EventArgs e) => OnProfileChanged();

    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(ProfileText));

    /// <summary>
    /// Removes this page's handlers from its document. The shell calls it when the page is left,
    /// so the node's document no longer keeps the page alive.
    /// </summary>
    public void Dispose()
    {
        if (_attached is { } document)
        {
            document.Changed -= OnDocumentChanged;
            document.PropertyChanged -= OnDocumentPropertyChanged;
            _attached = null;
        }
    }

    /// <summary>A classification edit happened somewhere (grid or table screen).</summary>
    private void OnProfileChanged()
    {
        foreach (var row in _allRows)
        {
            row.Refresh();
        }

        // A table whose classification changed may no longer match the filter;
        // the grid is filtered again once the current edit is done.
        if (TableFilter != FilterAll && !_filterPending)
        {
            _filterPending = true;
            Dispatcher.UIThread.Post(() =>
            {
                _filterPending = false;
                ApplyTableFilter();
            });
        }

        RefreshSteps();
    }

    /// <summary>
    /// The inspector pane shows whatever is selected: a table's columns, or persons.
    /// </summary>
    private void UpdateInspector()
    {
        // A selected table takes priority; with no selection and no document the pane is empty.
        _inspector = SelectedTable is { } row
            ? new TableInspectorViewModel(row, row.Table, _node, _shell.Dialogs)
            : _node.Document is { } document ? new ProfilePersonsViewModel(document, _shell.Workspace) : null;
        OnPropertyChanged(nameof(Inspector));
    }

    private void RebuildRows()
    {
        // Only the name is kept: the row objects are rebuilt below, so the old instance never
        // matches again.
        var selected = SelectedTable?.Name;
        _allRows.Clear();
        if (_node.Schema is { } schema)
        {
            foreach (var table in schema.Tables)
            {
                _allRows.Add(new TableRowViewModel(table, _node.Document, _node.Document?.Suggestions?.ForTable(table.Name)));
            }
        }

        ApplyTableFilter();
        // Re-selecting keeps the panel open across the rows' rebuild.
        SelectedTable = Tables.FirstOrDefault(t => t.Name == selected);
        RefreshAlwaysEncrypted();
        RefreshSteps();
    }

    /// <summary>
    /// The Always Encrypted master keys and column keys of the schema, listed for the checklist.
    /// </summary>
    private void RefreshAlwaysEncrypted()
    {
        AlwaysEncryptedKeys.Clear();
        var keys = _node.Schema?.AlwaysEncryptedKeys() ?? [];
        foreach (var key in keys)
        {
            AlwaysEncryptedKeys.Add(AlwaysEncryptedKeyItem.From(key));
        }

        var columnKeys = keys.Sum(k => k.ColumnKeys.Count);
        // Chooses singular or plural: 1 gives "1 column key", 0 or 2 give "column keys".
        static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
        AlwaysEncryptedText = keys.Count == 0
            ? null
            : $"Always Encrypted – {Count(keys.Count, "master key")}, {Count(columnKeys, "column key")}, " +
              $"{Count(keys.Sum(k => k.ColumnCount), "column")}";
    }

    private void RefreshSteps()
    {
        // The map is rebuilt before the steps so it also refreshes when there is no document and
        // the method returns early.
        RefreshTableMap();
        Steps.Clear();
        OnPropertyChanged(nameof(ProfileText));
        OnPropertyChanged(nameof(CanAnonymize));
        var document = _node.Document;
        if (document is null)
        {
            return;
        }

        // A table set to Anonymize counts only when at least one column is changed; an Anonymize
        // table with no changed column changes nothing. Clear tables always count.
        var anonymizing = document.Profile.Tables.Count(t => t.Classification == TableClassification.Anonymized && t.Columns.Any(c => c.IsChanged));
        var clearing = document.Profile.Tables.Count(t => t.Classification == TableClassification.Cleared);
        var changed = anonymizing + clearing;
        var personalMissed = _allRows.Sum(r => r.PersonalCount);
        var personalTables = _allRows.Count(r => r.PersonalCount > 0);
        var needsPersonSource = document.Profile.Tables.SelectMany(t => t.Columns)
            .Any(c => c.Rule is { } rule && PersonRules.Contains(rule.Type));
        var lastDryRun = TargetFor(document).LastDryRun(_shell);

        Steps.Add(new StepItem(1, "Choose what to change",
            changed == 0 ? "Nothing yet – everything stays as it is" : $"{anonymizing} to anonymize, {clearing} to clear",
            changed > 0 ? StepState.Done : StepState.Todo));
        Steps.Add(new StepItem(2, "Personal data check",
            personalMissed == 0 ? "No personal-looking column left unchanged" : $"{personalMissed} column(s) look personal but stay unchanged",
            personalMissed == 0 ? StepState.Done : StepState.Todo));
        Steps.Add(new StepItem(3, "Persons",
            document.Profile.PersonSource is { } person ? $"{person.AnchorTable}.{person.KeyColumn}" : needsPersonSource ? "Needed by person rules" : "Optional",
            document.Profile.PersonSource is not null ? StepState.Done : needsPersonSource ? StepState.Todo : StepState.Optional));
        Steps.Add(new StepItem(4, "Dry run", lastDryRun is null ? "Not run yet" : lastDryRun.Result.CanExecute ? "Succeeded" : "Blocked – see issues",
            lastDryRun?.Result.CanExecute == true ? StepState.Done : StepState.Todo));
        Steps.Add(new StepItem(5, "Anonymize", lastDryRun?.Result.CanExecute == true ? "Ready" : "After a successful dry run", StepState.Todo));

        // Counts unclassified tables whose suggestion is Anonymize or Clear, meaning the ones
        // AcceptSuggestions would still change. For example, 3 suggested tables, 1 already set by
        // hand: 2.
        var suggestCount = document.Suggestions is null
            ? 0
            : document.Profile.Tables.Count(t => t.Classification == TableClassification.Unclassified
                                                 && document.Suggestions.ForTable(t.Table)?.Classification
                                                     is TableClassification.Anonymized or TableClassification.Cleared);

        (NextAction Action, string Text, string? Button) next =
            (anonymizing + clearing) == 0 && document.Suggestions is null
                ? (NextAction.Suggest,
                   "Choose what to change – everything else stays as it is. Open any table and check the columns to "
                   + "anonymize, or let Garsato point out the tables with personal data (it reads a few sample values, "
                   + "nothing is changed).", "Suggest classifications")
              : suggestCount > 0
                ? (NextAction.AcceptSuggestions,
                   $"Garsato suggests anonymizing or clearing {suggestCount} table(s) (see the grid). Accept them, "
                   + "or pick tables yourself.", "Accept suggestions")
              : document.CountDecidableColumns() is var decidable and > 0
                ? (NextAction.ApplyColumnDefaults,
                   $"{decidable} column(s) in the tables you anonymize clearly hold personal data (email, JMBG, names…). "
                   + "Set the suggested rules for them.", "Apply suggested rules")
              : (anonymizing + clearing) == 0
                ? (NextAction.ShowToChange,
                   "Nothing is selected to change yet. Open a table, check the columns to anonymize and pick a rule – or set a whole table to Clear.",
                   "Show all tables")
              : personalMissed > 0 && lastDryRun is null
                ? (NextAction.ReviewPersonal,
                   $"{personalMissed} column(s) in {personalTables} table(s) look like personal data but stay unchanged. Check them – or leave them "
                   + "if they are not personal (the dry run only warns).", "Review next table")
              : needsPersonSource && document.Profile.PersonSource is null
                ? (NextAction.SetPersons,
                   "Person rules (names, JMBG, derived usernames) need to know which table and key identify a person in this database.", "Set persons")
              : lastDryRun?.Result.CanExecute != true
                ? (NextAction.DryRun,
                   lastDryRun is null ? "Run a dry run to see exactly what will change – nothing is written."
                   : "The last dry run found problems. Fix them (click an issue in the dry run to jump to it) and run it again.", "Dry run")
                : (NextAction.Anonymize,
                   "The dry run succeeded. Anonymize applies the changes to this database – you will be asked to confirm.", "Anonymize…");

        // Action and label are set together so the button always runs what it shows.
        _nextAction = next.Action;
        NextStepText = next.Text;
        NextStepActionText = next.Button;
    }

    /// <summary>The personal-data map of the database, and the percentage of it anonymized.</summary>
    private void RefreshTableMap()
    {
        TableMap.Clear();
        foreach (var row in _allRows)
        {
            var changed = !row.Chosen.IsUnchanged();
            // Done needs both a change chosen and the node reporting the table done; a finished
            // table whose classification was reset to unchanged falls back to Personal or Neutral.
            var state = changed && _node.IsTableDone(row.Name) ? TableMapState.Done
                : changed || row.PersonalCount > 0 || row.SuggestsChange ? TableMapState.Personal
                : TableMapState.Neutral;
            TableMap.Add(new TableMapItem(row.Name, state, row.AlwaysEncryptedCount));
        }

        var done = TableMap.Count(t => t.State == TableMapState.Done);
        var target = done + TableMap.Count(t => t.State == TableMapState.Personal);
        // Integer division rounds down: 2 done of 3 shows 66%. Without personal tables the percent
        // and tip are empty.
        TableMapPercent = target == 0 ? "" : $"{done * 100 / target}%";
        TableMapTip = target == 0 ? null : $"{done} of {target} tables with personal data anonymized";
        OnPropertyChanged(nameof(HasTableMap));
    }

    /// <summary>
    /// Sets IsBusy and shows the busy text for the whole action; any exception is caught and shown
    /// as "Failed: …" in StatusText instead of propagating, so callers never see it and code after
    /// the awaited call still runs. IsBusy is always cleared, even on failure.
    /// </summary>
    private async Task RunAsync(string busyText, Func<Task> action)
    {
        IsBusy = true;
        StatusText = busyText;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            StatusText = "Failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
