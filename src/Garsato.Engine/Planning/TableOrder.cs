// Garsato / Core / Garsato.Engine / Planning / TableOrder.cs — dependency order for whole-table cleanup.
using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// Orders tables so that, within the subset, every foreign key's parent table is processed before its
/// child. Tables are taken in name order; when every remaining table waits on another remaining one,
/// the first by name is taken to break the cycle.
/// </summary>
internal static class TableOrder
{
    public static IReadOnlyList<TableInfo> ParentsFirst(IEnumerable<TableInfo> tables)
    {
        // Sorting by name first makes the order deterministic and makes the cycle breaker pick the
        // alphabetically first remaining table.
        var pending = tables.OrderBy(static t => t.Name).ToList();
        var included = pending.Select(static t => t.Name).ToHashSet();
        var done = new HashSet<TableName>();
        var sequence = new List<TableInfo>(pending.Count);
        while (pending.Count > 0)
        {
            // Self-references and parents outside the subset are ignored, so a table with only
            // those keys is ready at once.
            var table = pending.FirstOrDefault(t => t.ForeignKeys.Select(static fk => fk.ToTable)
                .Where(parent => parent != t.Name && included.Contains(parent))
                .All(done.Contains))
                ?? pending[0]; // every remaining table waits on another remaining one -> break the cycle
            sequence.Add(table);
            done.Add(table.Name);
            pending.Remove(table);
        }
        return sequence;
    }
}
