using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Planning;

/// <summary>
/// One column selected for emission in a <see cref="SelectStep"/>. Pairs a resolved
/// <see cref="ColumnInfo"/> with the rule the profile assigned to it.
///
/// <para><b>Encryption</b> is non-null when the rule is an encryption rule rather than
/// a PII-replacement.</para>
/// </summary>
public sealed record ColumnPlan(
    ColumnInfo Column,
    RuleDefinition Rule,
    ColumnEncryption? Encryption = null);

/// <summary>
/// Plan-time information about the path from this table back to the per-subject
/// erasure registry.
/// </summary>
/// <param name="PersonSet"><see cref="ErasureEventMetadata.PersonSet"/> value to look up.</param>
/// <param name="AnchorTable">
/// Table whose primary key matches the link's <c>AnchorColumn</c> / <c>ViaColumn</c>.
/// </param>
/// <param name="KeyColumn">Per-person key column matched against the erasure registry.</param>
/// <param name="ViaColumn">FK column on the emitting table — Pattern C only.</param>
/// <param name="AnchorColumn">PK column on <paramref name="AnchorTable"/> — Pattern B / C.</param>
public sealed record PersonLink(
    string PersonSet,
    TableName AnchorTable,
    string KeyColumn,
    string? ViaColumn = null,
    string? AnchorColumn = null);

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
