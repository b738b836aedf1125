using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Classification;

/// <summary>
/// Suggested annotation of a source database: classifications for its tables,
/// rules for its columns, plus columns whose contents look like free-text
/// references.
///
/// These are only suggestions, each with the reason it was made, meant to be
/// reviewed by a person.
/// </summary>
public sealed record ClassificationSuggestions(
    IReadOnlyList<TableSuggestion> Tables,
    IReadOnlyList<ColumnSuggestion> Columns,
    IReadOnlyList<ColumnRef> TextReferenceCandidates)
{
    /// <summary>Suggested classification for a table, or null when none was recognised.</summary>
    public TableSuggestion? ForTable(TableName table) =>
        Tables.FirstOrDefault(t => t.Table == table);

    /// <summary>Each tagged column of a table (i.e. every suggested rule for it).</summary>
    public IEnumerable<ColumnSuggestion> ForColumns(TableName table) =>
        Columns.Where(c => c.Column.Table == table);

    /// <summary>Columns whose values look encrypted.</summary>
    public IReadOnlyList<ColumnRef> EncryptedCandidates { get; init; } = Array.Empty<ColumnRef>();

    /// <summary>True when the column was flagged as looking encrypted.</summary>
    public bool LooksEncrypted(TableName table, string column) =>
        EncryptedCandidates.Any(c =>
            c.Table == table && string.Equals(c.Column, column, StringComparison.OrdinalIgnoreCase));

    /// <summary>The suggested rule for one column, or null when untagged.</summary>
    public ColumnSuggestion? ForColumn(TableName table, string column) =>
        Columns.FirstOrDefault(c => c.Column.Table == table
            && string.Equals(c.Column.Column, column, StringComparison.OrdinalIgnoreCase));
}
