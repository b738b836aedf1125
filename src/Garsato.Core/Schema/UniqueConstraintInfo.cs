namespace Garsato.Core.Schema;

/// <summary>Unique constraint or unique index metadata.</summary>
public sealed record UniqueConstraintInfo(
    string Name,
    IReadOnlyList<string> Columns,
    bool IsConstraint);
