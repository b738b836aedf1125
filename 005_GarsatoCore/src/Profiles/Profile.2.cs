using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garsato.Core.Profiles;

/// <summary>One anonymization rule for one column.</summary>
public sealed record ColumnRule(
    string Column,
    RuleDefinition? Rule = null)
{
    /// <summary>Optional encryption settings for the column.</summary>
    public ColumnEncryption? Encryption { get; init; }

    /// <summary>Whether the column is a quasi-identifier, when known.</summary>
    public bool? QuasiIdentifier { get; init; }

    /// <summary>True once a semantic rule, or Keep, has been chosen.</summary>
    public bool IsReviewed => Rule is not null;

    /// <summary>True when the value changes (anything except Keep).</summary>
    public bool IsChanged => Rule is not null && Rule.Type != RuleType.Keep;
}

/// <summary>One column that cannot be matched by its table-qualified path.</summary>
public sealed record ColumnNameRule(string Column, RuleDefinition Rule);

/// <summary>One frozen allowlist instance, applied by its column path.</summary>
public sealed record Allowlist(string Column, IReadOnlyList<string> Values);

/// <summary>
/// One table-qualified column inside cell-level text documents.
/// <see cref="AllTables"/> scopes the columns to every table.
/// </summary>
public sealed record TextReference(
    string Table,
    IReadOnlyList<string> Columns,
    string MapsFrom)
{
    /// <summary>A text column that may contain an ID from any reviewed table.</summary>
    public const string AllTables = "*";

    /// <summary>Whether this reference scopes <paramref name="table"/>.</summary>
    public bool AppliesTo(Schema.TableName table) =>
        Table == AllTables || Schema.TableName.Parse(Table) == table;
}

/// <summary>Helpers for table classifications.</summary>
public static class TableClassificationExtensions
{
    /// <summary>Whether tables with this classification keep their data unchanged.</summary>
    public static bool IsUnchanged(this TableClassification classification) => classification is
        TableClassification.Unclassified or TableClassification.Unchanged;
}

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

/// <summary>One current-schema column addressed by its table-qualified identity.</summary>
public readonly record struct ColumnRef(Schema.TableName Table, string Column)
{
    /// <inheritdoc />
    public override string ToString() => $"{Table}.{Column}";
}
