namespace Garsato.Core.Profiles;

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
