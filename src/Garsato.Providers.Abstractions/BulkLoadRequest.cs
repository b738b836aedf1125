namespace Garsato.Providers.Abstractions;

/// <summary>
/// A request to bulk-load caller-supplied rows into a table.
/// </summary>
/// <param name="Table">
/// Destination table name, optionally schema-qualified (<c>[schema].[table]</c>).
/// </param>
/// <param name="Columns">
/// The column names to bulk-insert, in the same order as each row's values.
/// </param>
/// <param name="Rows">
/// The caller-supplied data to load, as a streaming <see cref="IEnumerable{T}"/>.
/// </param>
public sealed record BulkLoadRequest(
    string Table,
    IReadOnlyList<string> Columns,
    IEnumerable<object?[]> Rows);
