using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Engine.Classification;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One table on the first screen: its recommendation and the classification the
/// user has settled on. The row is editable — the dropdown drives the document,
/// and the column counts show what a table of this kind has in it.
/// </summary>
public sealed partial class TableRowViewModel : ObservableObject
{
    private readonly ProfileDocument _document;

    public TableRowViewModel(
        TableInfo table,
        ProfileDocument document,
        TableSuggestion? suggestion)
    {
        Table = table;
        _document = document;
        // A row without a document, or a table not yet in it, starts as Unsure.
        Chosen = document?.ClassOf(table.Name) ?? TableClassification.Unclassified;
        // With a classification the text reads as "label – reason". Without one it is the reason
        // alone, and it is empty when there is no suggestion.
        Suggested = suggestion?.Classification is { } c
            ? ClassificationLabels.ToLabel(c) + " – " + suggestion.Reason
            : suggestion?.Reason ?? "";
        SuggestsChange = suggestion?.Classification is { } s && !s.IsUnchanged();
        Refresh();
    }

    /// <summary>The suggestion would change this table rather than keep it
    /// unchanged.</summary>
    public bool SuggestsChange { get; }

    /// <summary>Count of columns that are Always Encrypted by SQL Server</summary>
    public int AlwaysEncryptedCount => Table.Columns.Count(c => c.AlwaysEncrypted is not null);

    /// <summary>The table has at least one Always Encrypted column</summary>
    public bool HasAlwaysEncrypted => AlwaysEncryptedCount > 0;

    /// <summary>Tooltip for the Always Encrypted marker</summary>
    public string AlwaysEncryptedTip =>
        $"{AlwaysEncryptedCount} column(s) Always Encrypted by SQL Server – kept unchanged";

    public TableInfo Table { get; }

    // The grid binds these straight off the table, so they are plain
    // (non-observable) properties. Only the choice and the counts change
    // while the document is open.
    public string Name => Table.Name.ToString();
    /// <summary>
    /// The estimate is grouped by the user's culture, so the same count can read as 1,234 or 1.234.
    /// </summary>
    public string Rows => Table.RowCountEstimate.ToString("N0", CultureInfo.CurrentCulture);
    public string Suggested { get; }

    /// <summary>The dropdown is only editable once there's a document to drive.</summary>
    public bool CanEdit => _document is not null;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>The table's classification; drives <see cref="ChosenLabel"/>, the
    /// Columns button, and pushes the change to the document.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChosenLabel), nameof(CanOpenColumns))]
    public partial TableClassification Chosen { get; set; }

    public string ChosenLabel
    {
        get => ClassificationLabels.ToLabel(Chosen);
        set
        {
            // A dropdown whose row is recycled loses its items and writes null: that is no choice.
            if (value is null)
                return;
            var classification = ClassificationLabels.FromLabel(value);
            // FromLabel can map several strings to one class, so the label comparison keeps a
            // re-bound but equal label from raising a change.
            if (ClassificationLabels.ToLabel(classification) != ChosenLabel)
                Chosen = classification;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnsText), nameof(HasPersonal))]
    public partial int PersonalCount { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnsText))]
    public partial int ChangedCount { get; private set; }

    public bool HasPersonal => PersonalCount > 0;

    /// <summary>A cleared table loses its rows — there are no columns to edit.</summary>
    public bool CanOpenColumns => Chosen != TableClassification.Cleared;

    /// <summary>
    /// Personal columns take precedence over changed ones. With neither, only the button text is
    /// shown.
    /// </summary>
    public string ColumnsText => PersonalCount > 0
        ? $"{PersonalCount} look personal ›"
        : ChangedCount > 0
            ? $"{ChangedCount} changed ›"
            : "Columns ›";

    /// <summary>Re-read the counts and the class from the document — after the
    /// Columns pane changes things, or when the table view re-appears.</summary>
    public void Refresh()
    {
        // A row with no document has nothing to count, so both counts stay at zero.
        if (_document is null)
        {
            return;
        }

        var entry = _document.Profile.FindTable(Table.Name);
        // A table missing from the profile counts as zero changed columns.
        ChangedCount = entry?.Columns.Count(c => c.IsChanged) ?? 0;
        PersonalCount = _document.PersonalUnchanged(Table).Count;

        var classification = entry?.Classification ?? TableClassification.Unclassified;
        // Only a class that shows differently moves Chosen. Otherwise Refresh would fire
        // OnChosenChanged and rewrite an entry that already matches.
        if (ClassificationLabels.ToLabel(classification) != ChosenLabel)
        {
            Chosen = classification;
        }
    }

    partial void OnChosenChanged(TableClassification value)
    {
        // The document is compared by label rather than by value, so a change that lands on the
        // same label is never written back. This also keeps Refresh from echoing the document's
        // own class back into it.
        if (_document is null || ClassificationLabels.ToLabel(_document.ClassOf(Table.Name)) == ClassificationLabels.ToLabel(value))
        {
            return;
        }

        _document.UpdateTable(Table.Name, t =>
        {
            var updated = t with { Classification = value };
            // Switching to Anonymized also resets the column rules to the defaults built from this
            // table, the existing entry and the document hints. Other classes keep the columns
            // already there.
            if (value == TableClassification.Anonymized)
            {
                updated = updated with
                {
                    Columns = ColumnDefaults.ColumnsFor(Table, t, _document.Hints),
                };
            }

            return updated;
        });
    }
}
