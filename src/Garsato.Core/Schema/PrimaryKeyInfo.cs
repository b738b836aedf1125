namespace Garsato.Core.Schema;

/// <summary>Primary key with its column names in ordinal order.</summary>
public sealed record PrimaryKeyInfo(
    string Name,
    IReadOnlyList<string> Columns);
