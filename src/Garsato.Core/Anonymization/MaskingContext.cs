namespace Garsato.Core.Anonymization;

using Garsato.Core.Profiles;

/// <summary>
/// Per-anonymization-run state used when masking a column.
/// </summary>
public sealed record MaskingContext(
    MaskingKey Key,
    NameDictionary Names,
    string Column,
    int? MaxLength = null,
    bool IsNullable = true,
    Func<string, string>? Settings = null,
    string? PersonSet = null,
    ColumnEncryption? Encryption = null,
    PersonMap? Persons = null);
