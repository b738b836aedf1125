namespace Garsato.Core.Schema;

/// <summary>Everything about one table: columns, keys, constraints, triggers, and size.</summary>
public sealed record TableInfo(
    TableName Name,
    long RowCountEstimate,
    IReadOnlyList<ColumnInfo> Columns,
    PrimaryKeyInfo? PrimaryKey,
    /// <summary>Foreign keys this table declares.</summary>
    IReadOnlyList<ForeignKeyInfo> ForeignKeys,
    /// <summary>Foreign keys elsewhere that point at this table.</summary>
    IReadOnlyList<ForeignKeyInfo> ReferencedBy,
    IReadOnlyList<UniqueConstraintInfo> UniqueConstraints,
    IReadOnlyList<TriggerInfo> Triggers)
{
    /// <summary>Whether the table has any primary key.</summary>
    public bool HasPrimaryKey => PrimaryKey is not null;

    /// <summary>The column with the given name ignoring case, or null.</summary>
    public ColumnInfo? FindColumn(string name) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The column with the given name ignoring case; throws if missing.</summary>
    public ColumnInfo GetColumn(string name) =>
        FindColumn(name) ?? throw new KeyNotFoundException($"Column '{name}' not found in table '{Name}'.");

    /// <summary>True when the two tables have matching column names and SQL type text.</summary>
    public bool HasSameColumnsAs(TableInfo other) => ColumnDifferences(other).Count == 0;

    /// <summary>Differences against another table's columns, as readable lines.</summary>
    public IReadOnlyList<string> ColumnDifferences(TableInfo other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var diffs = new List<string>();
        foreach (var mine in Columns) {
            // Name lookup ignores case and takes the first match, so columns differing only in
            // case are treated as the same column.
            var theirs = other.FindColumn(mine.Name);
            if (theirs is null) {
                diffs.Add("missing " + mine.Name);
            } else if (mine.TypeText != theirs.TypeText) {
                diffs.Add($"{mine.Name} {mine.TypeText} → {theirs.TypeText}");
            }
        }
        // Pass two reports columns only the other table has, so the result is asymmetric:
        // a.ColumnDifferences(b) says "missing X" where b.ColumnDifferences(a) says "extra X".
        diffs.AddRange(other.Columns.Where(o => FindColumn(o.Name) is null)
            .Select(o => "extra " + o.Name));
        // An empty list means identical columns; HasSameColumnsAs depends on this. Column order is
        // not compared.
        return diffs;
    }
}
