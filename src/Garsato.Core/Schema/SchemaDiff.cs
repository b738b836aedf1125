/*
 * Reports the structural differences between two schema snapshots as one flat, sorted list.
 * Compare first lists tables that exist on only one side. For each table on both sides, it then
 * lists columns that were added, removed or altered. A column counts as altered only when its
 * Describe string differs, so only data type, length, precision and scale, nullability and the
 * key, unique and computed flags are compared. SchemaChange carries each result and formats it for
 * display.
 */
namespace Garsato.Core.Schema;

/// <summary>
/// Compares two backend snapshots and lists what changed.
/// </summary>
public static class SchemaDiff
{
    public static IReadOnlyList<SchemaChange> Compare(DatabaseSchema previous, DatabaseSchema current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        var changes = new List<SchemaChange>();

        foreach (var table in current.Tables.Where(t => previous.FindTable(t.Name) is null))
        {
            changes.Add(new SchemaChange(SchemaChangeKind.TableAdded, table.Name, null));
        }

        foreach (var table in previous.Tables.Where(t => current.FindTable(t.Name) is null))
        {
            changes.Add(new SchemaChange(SchemaChangeKind.TableRemoved, table.Name, null));
        }

        foreach (var before in previous.Tables)
        {
            var after = current.FindTable(before.Name);
            if (after is null)
            {
                continue;
            }

            foreach (var column in after.Columns.Where(c => before.FindColumn(c.Name) is null))
            {
                changes.Add(new SchemaChange(SchemaChangeKind.ColumnAdded, after.Name, column.Name, Describe(column)));
            }

            foreach (var column in before.Columns.Where(c => after.FindColumn(c.Name) is null))
            {
                changes.Add(new SchemaChange(SchemaChangeKind.ColumnRemoved, before.Name, column.Name));
            }

            foreach (var beforeColumn in before.Columns)
            {
                var afterColumn = after.FindColumn(beforeColumn.Name);
                // Both sides have the column; going from varchar(50) not null to varchar(100) not
                // null gives the Detail "varchar(50) not null → varchar(100) not null".
                if (afterColumn is not null && Describe(beforeColumn) != Describe(afterColumn))
                {
                    changes.Add(new SchemaChange(
                        SchemaChangeKind.ColumnChanged,
                        after.Name,
                        afterColumn.Name,
                        Describe(beforeColumn) + " → " + Describe(afterColumn)));
                }
            }
        }

        // Table-level changes have a null Column, and the ordinal ignore-case comparer puts null
        // first, so within a table the table's own entry comes before any column entries.
        return [.. changes.OrderBy(c => c.Table).ThenBy(c => c.Column, StringComparer.OrdinalIgnoreCase)];
    }

    private static string Describe(ColumnInfo c)
    {
        // Patterns are tried in order: a MaxLength of -1 shows as (max), any other length as (n),
        // and precision and scale are used only when both are set and there is no length.
        var type = c switch
        {
            { MaxLength: -1 } => "(max)",
            { MaxLength: { } length } => $"({length})",
            { Precision: { } precision, Scale: { } scale } => $"({precision},{scale})",
            _ => string.Empty,
        };

        var flags = (c.IsNullable ? " null" : " not null")
            + (c.IsPrimaryKey ? " pk" : string.Empty)
            + (c.IsUnique ? " unique" : string.Empty)
            + (c.IsComputed ? " computed" : string.Empty);

        return c.DataType + type + flags;
    }
}

public sealed record SchemaChange(
    SchemaChangeKind Kind,
    TableName Table,
    string? Column,
    string? Detail = null)
{
    public override string ToString() => Column is null
        ? $"{Kind} {Table}"
        : $"{Kind} {Table}.{Column}{(Detail is null ? string.Empty : " (" + Detail + ")")}";
}
