using System.Collections.ObjectModel;

namespace Garsato.Core.Profiles;

/// <summary>
/// The difference between a saved profile and the connected database at one
/// moment. Missing entities are decisions that no longer exist and must never
/// be executed silently.
/// </summary>
public sealed record ProfileReconciliation(
    Profile Profile,
    IReadOnlyList<Schema.TableName> NewTables,
    IReadOnlyList<Schema.TableName> MissingTables,
    IReadOnlyList<ColumnRef> NewColumns,
    IReadOnlyList<ColumnRef> MissingColumns,
    IReadOnlyList<ColumnRef> NamedRuleColumns)
{
    /// <summary>Whether the current database differs from the profile by anything.</summary>
    public bool HasChanges => NewTables.Count + MissingTables.Count +
        NewColumns.Count + MissingColumns.Count + NamedRuleColumns.Count > 0;

    /// <summary>Profile tables that are still unclassified.</summary>
    public IReadOnlyList<Schema.TableName> UnclassifiedTables { get; } = new ReadOnlyCollection<Schema.TableName>(
        new List<Schema.TableName>(
            Profile.Tables.Where(t => t.Classification == TableClassification.Unclassified)
                .Select(t => t.Table)));

    /// <summary>Columns of anonymized tables that have no rule yet.</summary>
    public IReadOnlyList<ColumnRef> UnreviewedColumns { get; } = new ReadOnlyCollection<ColumnRef>(
        new List<ColumnRef>(
            Profile.Tables.Where(t => t.Classification == TableClassification.Anonymized)
                .SelectMany(t => t.Columns.Where(c => !c.IsReviewed)
                    .Select(c => new ColumnRef(t.Table, c.Column)))));

    /// <summary>Missing tables whose classification changes data.</summary>
    public IReadOnlyList<Schema.TableName> MissingChangedTables
    {
        // The list is rebuilt on every read, so callers that read it several times should keep the
        // result instead of repeating the profile lookups.
        get
        {
            // A fresh list is wrapped, so the view returned to one caller is never shared with
            // another.
            var changed = new List<Schema.TableName>();
            // A missing table counts only when the profile still holds an entry for it whose
            // classification is neither Unclassified nor Skip; a table the profile no longer lists
            // never blocks execution.
            changed.AddRange(MissingTables.Where(t =>
                Profile.FindTable(t) is { } table && !table.Classification.IsUnchanged()));
            // Returning the view rather than the list keeps callers from adding or removing
            // entries.
            return new ReadOnlyCollection<Schema.TableName>(changed);
        }
    }

    /// <summary>Missing columns with an actual anonymization or encryption decision.</summary>
    public IReadOnlyList<ColumnRef> MissingChangedColumns
    {
        // Like MissingChangedTables, this is computed on each access from the current
        // MissingColumns and Profile.
        get
        {
            // A column with no rule at all is unreviewed rather than changed, so it never blocks
            // execution when missing.
            var changed = new List<ColumnRef>();
            // The null-conditional chain makes a column whose table or column entry is absent from
            // the profile yield null, and the comparison with true drops it, so only a rule other
            // than Keep blocks execution.
            changed.AddRange(MissingColumns.Where(c =>
                Profile.FindTable(c.Table)?.FindColumn(c.Column)?.IsChanged == true));
            // An empty result means no missing column carries a decision, which IsReadyToExecute
            // requires together with an empty MissingChangedTables.
            return new ReadOnlyCollection<ColumnRef>(changed);
        }
    }

    /// <summary>Whether no missing table or column carries a decision that changes data.</summary>
    public bool IsReadyToExecute =>
        MissingChangedTables.Count == 0 && MissingChangedColumns.Count == 0;
}
