using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels.Explorer;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The inspector shown when a table is selected: the table's structure (columns, keys, references,
/// triggers), its allowlist, and the tables with the same name in the server's other databases.
/// </summary>
public sealed partial class TableInspectorViewModel : ObservableObject
{
    private readonly DatabaseNodeViewModel _node;
    private readonly ProfileDocument? _document;
    private readonly TableInfo _table;
    private readonly IFileDialogs _dialogs;
    private readonly bool _loading;

    public TableInspectorViewModel(TableRowViewModel row, TableInfo table, DatabaseNodeViewModel node, IFileDialogs dialogs)
    {
        Row = row;
        _table = table;
        _node = node;
        _document = node.Document;
        _dialogs = dialogs;

        // Assigning the two observable properties below fires their change hooks, which call
        // SaveAllowlist; the flag makes those calls return early, so opening the inspector never
        // writes to the profile.
        _loading = true;
        var allowlist = _document?.Profile.FindTable(table.Name)?.Allowlist;
        AllowlistColumn = allowlist?.Column;
        // Values are shown comma-separated, the same form SaveAllowlist splits them back from;
        // with no allowlist both fields are empty, and saving that clears nothing that exists.
        AllowlistValues = allowlist is null ? "" : string.Join(", ", allowlist.Values);
        // From here on every edit to the column or the values is written straight into the
        // document.
        _loading = false;
    }

    public TableRowViewModel Row { get; }

    public string Title => _table.Name.ToString();

    /// <summary>This database's name alone.</summary>
    public string DatabaseName => _node.Name;

    /// <summary>The server and this database, as "server.database".</summary>
    public string ServerDatabaseName => _node.ServerNode.Name + "." + _node.Name;

    public string Summary => $"{_table.RowCountEstimate.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} rows · {_table.Columns.Count} columns · primary key: " + (_table.PrimaryKey is null ? "none" : string.Join(", ", _table.PrimaryKey.Columns));

    public string References =>
        $"References {_table.ForeignKeys.Count} table(s), referenced by {_table.ReferencedBy.Count} foreign key(s)."
        + (_table.Triggers.Count > 0 ? " Triggers: " + string.Join(", ", _table.Triggers.Select(t => t.Name)) + "." : "");

    /// <summary>
    /// False for a database outside the workspace: there is no document to edit.
    /// </summary>
    public bool HasProfile => _document is not null;

    public IReadOnlyList<string> Classifications => ClassificationLabels.Options;

    public IReadOnlyList<string> ColumnNames => [.. _table.Columns.Select(c => c.Name)];

    [ObservableProperty]
    private string? allowlistColumn;

    [ObservableProperty]
    private string? allowlistValues;

    /// <summary>"Find in other databases" populates this: every other database on the server that has a
    /// table with this name — including databases outside the workspace. Each is checked for column
    /// differences, and any may be ticked to receive this table's configuration.</summary>
    public ObservableCollection<SameTableMatch> SameTables { get; } = new();

    public bool HasSameTables => SameTables.Count > 0;

    /// <summary>"Replicas (N)" — the count the Replication section is titled with; it is notified as the
    /// search finds them.</summary>
    public string ReplicasHeader => $"Replicas ({SameTables.Count})";

    [ObservableProperty]
    private string? sameTablesStatus;

    /// <summary>
    /// Looks for a table with this one's name in every other database on the same server. Databases that
    /// have not been scanned yet are scanned first — skipping them would hide exactly the duplicates that
    /// matter, the ones created outside Garsato.
    /// </summary>
    [RelayCommand]
    private async Task FindSameTablesAsync()
    {
        // A new search starts from an empty list, so results from an earlier search never mix with
        // this one.
        SameTables.Clear();
        OnPropertyChanged(nameof(HasSameTables));
        SameTablesStatus = "Searching the server's databases…";

        var failed = new List<string>();
        var found = new List<SameTableMatch>();
        // Blocked databases and this one are skipped; the name is compared without case.
        foreach (var database in _node.ServerNode.Children.OfType<DatabaseNodeViewModel>()
            .Where(d => !d.IsBlocked && !string.Equals(d.Name, _node.Name, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // A database not yet scanned has no schema to search, so it is scanned first.
                if (database.Schema is null)
                {
                    await database.ScanAsync();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(database.Name);
                continue;
            }

            // Only the bare table name is compared, without case, so a table of that name under
            // another schema also counts; one database can give more than one match.
            foreach (var table in database.Schema.Tables.Where(t => string.Equals(t.Name.Name, _table.Name.Name, StringComparison.OrdinalIgnoreCase)))
            {
                found.Add(new SameTableMatch(database, table, _table.ColumnDifferences(table)));
            }
        }

        // Matches are collected first and added in one pass, identical ones first, so the list
        // does not fill up while other databases are still being scanned.
        foreach (var match in found.OrderBy(m => !m.IsIdentical))
        {
            // Ticking or unticking a match changes whether Apply can run.
            match.PropertyChanged += (_, _) => ApplyToSameTablesCommand.NotifyCanExecuteChanged();
            SameTables.Add(match);
        }
        // These properties are computed from SameTables and are not raised by the collection, so
        // they are notified by hand.
        OnPropertyChanged(nameof(HasSameTables));
        OnPropertyChanged(nameof(ReplicasHeader));
        ApplyToSameTablesCommand.NotifyCanExecuteChanged();

        var identical = found.Count(m => m.IsIdentical);
        var different = found.Count - identical;
        SameTablesStatus = (found.Count == 0 ? "No other database has a table named '" + _table.Name.Name + "'." : $"Found in {Count(found.Select(m => m.Database).Distinct().Count(), "other database")}, {identical} with the same columns.")
            + (different > 0 ? $" {different} with different columns are not ticked – check the differences before ticking them." : "")
            + (failed.Count > 0 ? " Could not read: " + string.Join(", ", failed) + "." : "");
    }

    /// <summary>
    /// A database outside the workspace has no document to copy into, so Apply stays disabled
    /// there.
    /// </summary>
    private bool CanApplyToSameTables() => _document is not null && SameTables.Any(m => m.IsSelected);

    /// <summary>
    /// Copies this table's configuration — classification, column rules and allowlist — onto the ticked
    /// tables elsewhere: make one database anonymize to the same standard as this one. Each target's
    /// document is obtained and the configuration is matched by column name, so a target's own extra
    /// columns are simply left alone. The settings replace whatever the target had for those tables.
    ///
    /// A snapshot, deliberately: this sets the target's profile from this one's values. Editing this
    /// table afterwards does not push anywhere — apply again when you mean it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyToSameTables))]
    private async Task ApplyToSameTablesAsync()
    {
        // The ticked set is taken once, before the dialog, so the list confirmed is the list
        // applied.
        var selected = SameTables.Where(m => m.IsSelected).ToList();
        var confirmed = await _dialogs.ConfirmAsync(
            $"Apply to the same tables?",
            $"{_table.Name} in {Count(selected.Count, "other database")} will get this table's configuration: "
            + $"classification, column rules (with encryption settings) and allowlist.\n\n"
            + string.Join("\n", selected.Select(m => $"   {m.Label}"))
            + "\n\n• What was set on those tables is replaced.\n• Columns are matched by name; a column the other table does not have is skipped.\n"
            + "• It is a one-time copy: later changes here are not copied again – apply once more.\n\nNothing is written to the databases until you run.",
            "Apply");
        if (!confirmed)
        {
            return;
        }

        // When this table has no profile entry yet, an empty one with just its name is copied, so
        // the targets get a blank configuration.
        var source = _document!.Profile.FindTable(_table.Name) ?? new Garsato.Core.Profiles.TableProfile { Table = _table.Name };
        var failed = new List<string>();
        foreach (var match in selected)
        {
            try
            {
                // The target's document is obtained or created only now, so a database outside the
                // workspace gets one when something is applied to it.
                var target = await match.Database.EnsureDocumentAsync();
                target.CopyTableConfiguration(source, match.Table);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add($"{match.Database.Name} ({ex.Message})");
            }
        }

        // The count is of the ticked databases less the failed ones.
        SameTablesStatus = $"Applied to {Count(selected.Count - failed.Count, "database")}." + (failed.Count > 0 ? " Failed: " + string.Join(", ", failed) + "." : "");
    }

    /// <summary>
    /// Pluralizes by adding "s": Count(1, "database") is "1 database", Count(3, "database") is "3
    /// databases".
    /// </summary>
    private static string Count(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// Writes the allowlist into the table's profile; no column or no values clears it.
    /// </summary>
    private void SaveAllowlist()
    {
        if (_loading || _document is null)
        {
            return;
        }

        // AllowlistValues is never set to null by the constructor, so it is an empty string at
        // worst. Empty pieces are dropped and the rest trimmed: "a, ,b" becomes ["a", "b"].
        var values = AllowlistValues!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // No column or no remaining values stores null, so a half-filled form removes the
        // allowlist rather than keeping one that names no column or matches nothing.
        _document.UpdateTable(_table.Name, t => t with
        {
            Allowlist = string.IsNullOrWhiteSpace(AllowlistColumn) || values.Length == 0
                ? null
                : new Garsato.Core.Profiles.Allowlist(AllowlistColumn, values),
        });
    }

    partial void OnAllowlistColumnChanged(string? value) => SaveAllowlist();

    partial void OnAllowlistValuesChanged(string? value) => SaveAllowlist();
}

/// <summary>
/// One other database on the server that has a table with the same name. Identical columns → ticked by
/// default; different columns → shown, explained, and not ticked until someone has looked at what
/// differs.
/// </summary>
public sealed partial class SameTableMatch : ObservableObject
{
    public SameTableMatch(DatabaseNodeViewModel database, TableInfo table, IReadOnlyList<string> differences)
    {
        Database = database;
        Table = table;
        Differences = differences;
        // Identical tables start ticked; any with different columns start unticked.
        IsSelected = IsIdentical;
    }

    public DatabaseNodeViewModel Database { get; }

    public TableInfo Table { get; }

    /// <summary>Why this table differs from the inspected one, as readable lines; empty when identical.</summary>
    public IReadOnlyList<string> Differences { get; }

    /// <summary>
    /// Identical means the column comparison found no differences at all.
    /// </summary>
    public bool IsIdentical => Differences.Count == 0;

    /// <summary>The differences line by line, for the tooltip; empty when identical.</summary>
    public string DifferencesText => IsIdentical ? "" : "Different columns:\n" + string.Join("\n", Differences);

    /// <summary>"2 columns differ" — the readable count on the row; <see cref="DifferencesText"/> has the
    /// line-by-line detail.</summary>
    public string DifferencesSummary => Differences.Count == 1 ? "1 column differs" : $"{Differences.Count} columns differ";

    public string Label => $"{Database.Name} · {Table.Name}";

    public string ToolTipText => Database.ServerNode.Name + "." + Database.Name
        + "\n" + (IsSelected ? "Included – click to leave it out." : "Not included – click to include it.")
        + (IsIdentical ? "" : "\n\n" + DifferencesText);

    /// <summary>
    /// Selection changes both the opacity and the tooltip text, so both are notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedOpacity), nameof(ToolTipText))]
    private bool isSelected;

    /// <summary>Ticked versus not — shown by opacity alone, so there is no check box to draw.</summary>
    public double SelectedOpacity => IsSelected ? 1 : 0.25;

    /// <summary>Clicking a replica toggles it.</summary>
    [RelayCommand]
    private void Toggle() => IsSelected = !IsSelected;
}
