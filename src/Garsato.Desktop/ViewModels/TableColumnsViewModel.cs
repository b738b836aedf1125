/*
 * Backs the per-table screen: it keeps the classification picker in step with the profile
 * document, builds one row per schema column that pairs the rule stored in the profile with a
 * suggested default, and writes single-column edits back through ColumnEditing.Update. The
 * document's Changed event drives resyncing. The label is re-read, the table settings row is
 * refreshed, and the column rows are rebuilt only when the profile's rules differ from the
 * snapshot that was last shown. Two flags guard against re-entry: _syncing stops a label set from
 * the node being written back, and _committing stops a page's own commit from rebuilding its rows.
 * Dispose must run when the page is left so the handler is detached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Engine.Classification;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The per-table screen: the table classification and, for applying, the
/// per-column rules the defaults presented for confirmation.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506",
    Justification = "View model: events, classification, the default rules and the navigation commands"
)]
public sealed partial class TableColumnsViewModel : ObservableObject, ICenterView, IDisposable
{
    private readonly TableNodeViewModel _node;
    private readonly MainWindowViewModel _shell;
    private readonly ProfileDocument? _document;
    /// <summary>
    /// Set only while SyncClassification assigns the label, so OnClassificationLabelChanged does
    /// not write that value back into the document.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set only during Commit, so the Changed handler skips the rebuild caused by this page's own
    /// edit and the edited row and selection stay in place.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// One entry per schema column, in schema order, as returned by CurrentRules when the rows were
    /// last built or committed; a null entry means no rule in the profile.
    /// </summary>
    private List<RuleDefinition?> _shownRules = [];
    /// <summary>The handler of the document's Changed event, kept so that leaving the page removes it.</summary>
    private readonly EventHandler? _onProfileChanged;

    public TableColumnsViewModel(
        TableNodeViewModel node,
        string? selectColumn,
        MainWindowViewModel shell
    )
    {
        _node = node;
        _shell = shell;
        _document = node.DatabaseNode.Document;
        Data = new TableDataViewModel(node);
        // Must run before BuildColumns, because BuildColumns checks IsCleared, which depends on
        // the label set here.
        SyncClassification();
        BuildColumns();
        // A null or unknown selectColumn matches no row, so the table settings are shown instead.
        SelectedColumn = Columns.FirstOrDefault(c =>
            string.Equals(c.Name, selectColumn, StringComparison.OrdinalIgnoreCase)
        );
        if (_document is not null)
        {
            // The lambda is stored in the field as it is subscribed, so Dispose removes the same
            // delegate instance.
            _document.Changed += _onProfileChanged = (_, _) =>
            {
                // The label is synced first so that IsCleared is current for ShownRulesMatch,
                // BuildColumns and RefreshProgress below.
                SyncClassification();
                _tableRow?.Refresh();
                if (!_committing && !ShownRulesMatch())
                {
                    // The selection is carried across the rebuild by name, because the rebuilt
                    // rows are new objects.
                    var selected = SelectedColumn?.Name;
                    BuildColumns();
                    SelectedColumn = Columns.FirstOrDefault(c =>
                        string.Equals(c.Name, selected, StringComparison.OrdinalIgnoreCase)
                    );
                }
                RefreshProgress();
            };
        }
        RefreshProgress();
    }

    /// <summary>
    /// Removes this page's handler from the profile document. The shell calls it when the page is
    /// left, so a closed table page no longer rebuilds on every profile change.
    /// </summary>
    public void Dispose()
    {
        if (_document is not null)
        {
            _document.Changed -= _onProfileChanged;
        }
    }

    public string Title => _node.Name;

    public string BackText => "← Back to " + _node.DatabaseNode.Name;

    /// <summary>
    /// For example, with a group-separating culture, 12345 rows, key (id) and no triggers give
    /// "12,345 rows · primary key: id"; "N0" drops decimals.
    /// </summary>
    public string Summary =>
        _node.Table.RowCountEstimate.ToString("N0", CultureInfo.CurrentCulture)
        + " rows · primary key: "
        + (_node.Table.PrimaryKey is { } pk ? string.Join(", ", pk.Columns) : "none")
        + (
            _node.Table.Triggers.Count > 0
                ? " · triggers: "
                    + string.Join(", ", _node.Table.Triggers.Select(t => t.Name))
                : ""
        );

    public bool HasProfile => _document is not null;

    public IReadOnlyList<string> Classifications => ClassificationLabels.Options;
    public TableDataViewModel Data { get; }

    public ObservableCollection<ColumnRuleRowViewModel> Columns { get; } = [];
    private TableRowViewModel? _tableRow;
    private TableInspectorViewModel? _tableInspector;

    [ObservableProperty]
    private int _selectedTab;

    public bool ShowColumns => HasProfile && ClassificationLabel != ClassificationLabels.Clear;
    public bool IsCleared => HasProfile && ClassificationLabel == ClassificationLabels.Clear;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowColumns), nameof(IsCleared))]
    private string _classificationLabel = ClassificationLabels.Unchanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Inspector), nameof(HasSelectedColumn))]
    private ColumnRuleRowViewModel? _selectedColumn;

    public bool HasSelectedColumn => SelectedColumn is not null;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// The selected column's settings, or the table settings when none is
    /// selected.
    /// </summary>
    public object? Inspector =>
        _document is not { } document
            ? null
            : SelectedColumn is { } column
                ? new ColumnInspectorViewModel(column, _node, document, _shell.Dialogs)
                : TableInspector(document);

    private TableInspectorViewModel TableInspector(ProfileDocument document)
    {
        // Both objects are created on first use and reused afterwards, so _tableRow.Refresh in the
        // Changed handler updates the inspector already shown.
        _tableRow ??= new TableRowViewModel(
            _node.Table,
            document,
            document.Suggestions?.ForTable(_node.Table.Name)
        );
        return _tableInspector ??= new TableInspectorViewModel(
            _tableRow,
            _node.Table,
            _node.DatabaseNode,
            _shell.Dialogs
        );
    }

    [RelayCommand]
    private void ShowTableSettings() => SelectedColumn = null;

    [RelayCommand]
    private void Back() => _shell.Navigate(_node.DatabaseNode);

    [RelayCommand]
    private void NextTable()
    {
        if (_document is null)
        {
            return;
        }
        var tables = _document.Schema.Tables;
        // The tables after the current one are searched first, then the whole list from the start,
        // so the search wraps around. With A, B, C and current B, the order is C, A, B, C, and B
        // is filtered out. If the current name is not found, SkipWhile empties the first part and
        // only the full list is searched.
        var next = tables
            .SkipWhile(t => t.Name != _node.Table.Name)
            .Skip(1)
            .Concat(tables)
            .FirstOrDefault(t => t.Name != _node.Table.Name && _document.PersonalUnchanged(t).Count > 0);
        if (next is null)
        {
            ProgressText =
                "No other table has columns that look like personal data and stay unchanged. Go back and run the dry run.";
            return;
        }
        _shell.OpenTable(_node.DatabaseNode, next.Name, null);
    }

    [RelayCommand]
    private void ApplySuggestedRules()
    {
        if (_document is null)
        {
            return;
        }
        // The rows are rebuilt whatever the count. A count of zero gets its own hint, because no
        // rule has changed.
        var applied = _document.ApplyColumnDefaults(_node.Table.Name);
        BuildColumns();
        if (applied == 0)
        {
            ProgressText =
                "No column has a clear suggestion left. Check the ones you want to change yourself.";
        }
    }

    private void SyncClassification()
    {
        _syncing = true;
        ClassificationLabel = ClassificationLabels.ToLabel(_node.Classification);
        _syncing = false;
    }

    private void RefreshProgress()
    {
        // A cleared table counts as done. Without a document, the text is null and IsDone is
        // false.
        if (_document is null || IsCleared)
        {
            ProgressText = IsCleared
                ? "All rows of this table are deleted. Columns do not matter."
                : null;
            IsDone = IsCleared;
            return;
        }
        // Zero when the profile has no entry for this table.
        var changed = _document
            .Profile.FindTable(_node.Table.Name)
            ?.Columns.Count(c => c.IsChanged) ?? 0;
        var unchangedPersonal = _document.PersonalUnchanged(_node.Table).Count;
        IsDone = unchangedPersonal == 0;
        // For example, 2 changed and 1 unchanged personal column take the last arm; 0 and 0 take
        // the first.
        ProgressText = (changed, unchangedPersonal) switch
        {
            (0, 0) =>
                "Nothing in this table is changed. Check a column and pick a rule to change it – the rest stays as it is.",
            (0, _) =>
                $"{unchangedPersonal} column(s) look like personal data (marked below). Check them and pick a rule, or leave them unchanged.",
            (_, 0) => $"{changed} column(s) will be changed, every other column stays as it is.",
            _ =>
                $"{changed} column(s) will be changed. {unchangedPersonal} more look like personal data but stay unchanged – check them if they are personal.",
        };
    }

    private void BuildColumns()
    {
        // Clearing first leaves an empty list for a cleared table or a missing profile, which
        // Commit's null-forgiving access relies on.
        Columns.Clear();
        if (_document is null || IsCleared)
        {
            return;
        }
        var profileTable = _document.Profile.FindTable(_node.Table.Name);
        foreach (var column in _node.Table.Columns)
        {
            var existing = profileTable?.FindColumn(column.Name);
            var hints = _document.Hints;
            var decision = ColumnDefaults.Decide(_node.Table, column, hints);
            var needsEncryption = hints.LooksEncrypted(_node.Table.Name, column.Name);
            // A suggestion counts as a change only when the decision has a rule that is not Keep;
            // a missing decision rule falls back to the hint's rule below.
            var suggestedChange = decision.Rule is not null && decision.Rule.Type != RuleType.Keep;
            Columns.Add(
                new ColumnRuleRowViewModel(
                    column,
                    existing?.Rule,
                    existing?.Encryption,
                    needsEncryption,
                    suggestedChange,
                    decision.Rule ?? hints.ForColumn(_node.Table.Name, column.Name)?.Rule,
                    decision.Reason,
                    _shell.RuleDefaults,
                    rule => Commit(column.Name, rule)
                )
            );
        }
        // The snapshot is taken after every rebuild, so the next Changed event compares against
        // exactly what is on screen.
        _shownRules = CurrentRules();
    }

    /// <summary>
    /// Writes the column's rule into the profile. Only this column's row
    /// changes – `Changed` keeps the other rules out of the rebuild.
    /// </summary>
    private void Commit(string column, RuleDefinition rule)
    {
        _committing = true;
        try
        {
            // _document is not null here, because rows, and so this callback, exist only when
            // BuildColumns found a document.
            ColumnEditing.Update(_document!, _node.Table, column, c => c with { Rule = rule });
            // The snapshot is updated so that a later outside change is measured against this
            // commit's result, not the state before it.
            _shownRules = CurrentRules();
        }
        finally
        {
            // Reset in finally so that a throwing update does not leave later Changed events
            // ignored.
            _committing = false;
        }
    }

    private List<RuleDefinition?> CurrentRules()
    {
        var tableProfile = _document?.Profile.FindTable(_node.Table.Name);
        // Nulls stand for columns, or a whole table, that the profile does not contain, so the
        // list always has one entry per schema column.
        return [.. _node.Table.Columns.Select(c => tableProfile?.FindColumn(c.Name)?.Rule)];
    }

    /// <summary>
    /// True when the profile still holds the rules already shown – then
    /// there is nothing to rebuild and the user's selection stays.
    /// </summary>
    private bool ShownRulesMatch() => IsCleared || _shownRules.SequenceEqual(CurrentRules());

    partial void OnSelectedTabChanged(int value)
    {
        // Tab index 1 loads the data once; the loaded and loading checks stop repeated or
        // overlapping loads.
        if (value == 1 && !Data.IsLoaded && !Data.IsLoading)
        {
            Data.LoadCommand.Execute(null);
        }
    }

    partial void OnClassificationLabelChanged(string value)
    {
        // Skips values that come from SyncClassification, which already match the document.
        if (_syncing || _document is null)
        {
            return;
        }
        var classification = ClassificationLabels.FromLabel(value);
        // Choosing Anonymized replaces every column rule with ColumnDefaults.ColumnsFor; any other
        // choice keeps the existing rules and changes only the classification.
        _document.UpdateTable(
            _node.Table.Name,
            t =>
                classification == TableClassification.Anonymized
                    ? t with
                    {
                        Classification = classification,
                        Columns = ColumnDefaults.ColumnsFor(_node.Table, t, _document.Hints),
                    }
                    : t with { Classification = classification }
        );
        BuildColumns();
    }
}

/// <summary>
/// Puts one column's copy of the profile in place.
/// </summary>
internal static class ColumnEditing
{
    /// <summary>
    /// Rebuilds the table's column list in schema order, so profile entries for names that are not
    /// in the schema are not carried over. Columns without an entry get a rule-less ColumnRule, and
    /// only the case-insensitively matching column is passed through change.
    /// </summary>
    public static void Update(
        ProfileDocument document,
        TableInfo table,
        string column,
        Func<ColumnRule, ColumnRule> change
    )
    {
        document.UpdateTable(
            table.Name,
            t =>
            {
                var columns = table
                    .Columns.Select(c =>
                    {
                        var rule = t.FindColumn(c.Name) ?? new ColumnRule(c.Name, null);
                        return string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)
                            ? change(rule)
                            : rule;
                    })
                    .ToList();
                // An unchanged table that gains at least one changed column is promoted to
                // Anonymized. Any other classification, for example an already Anonymized one, is
                // kept as it is.
                var classification =
                    t.Classification.IsUnchanged() && columns.Any(c => c.IsChanged)
                        ? TableClassification.Anonymized
                        : t.Classification;
                return t with { Classification = classification, Columns = columns };
            }
        );
    }
}
