namespace Garsato.Core.Schema;

/// <summary>Foreign key relationship (possibly composite). One per logical FK relationship, not per row.</summary>
public sealed record ForeignKeyInfo(
    string Name,
    TableName FromTable,
    IReadOnlyList<string> FromColumns,
    TableName ToTable,
    IReadOnlyList<string> ToColumns);
