using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// Plan step that emits a table's projected columns and carries the source column
/// whose values the rows are matched against.
/// </summary>
public sealed record TextReferenceStep(TableInfo Table, IReadOnlyList<ColumnInfo> Columns, ColumnRef SourceColumn)
    : PlanStep(Table), IEquatable<TextReferenceStep>
{
    /// <summary>
    /// Columns projected into the emitted table.
    /// </summary>
    public IReadOnlyList<ColumnInfo> Columns { get; init; } = Columns;

    /// <summary>
    /// The source column the per-row decision matches against.
    /// </summary>
    public ColumnRef SourceColumn { get; init; } = SourceColumn;
}
