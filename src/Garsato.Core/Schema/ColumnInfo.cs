namespace Garsato.Core.Schema;

/// <summary>
/// Metadata for a single column.
/// </summary>
public sealed record ColumnInfo(
    string Name,
    int Ordinal,
    string DataType,
    int? MaxLength,
    byte? Precision,
    byte? Scale,
    bool IsNullable,
    bool IsPrimaryKey,
    bool IsForeignKey,
    bool IsUnique,
    bool IsIdentity,
    bool IsComputed)
{
    /// <summary>
    /// Null when the column is not encrypted. When set, TypeText is unaffected and still renders
    /// only the declared type, length, precision and scale.
    /// </summary>
    public AlwaysEncryptedInfo? AlwaysEncrypted { get; init; }

    /// <summary>
    /// Formatted data type including length/precision/scale, used for rendering column types.
    /// Examples: "nvarchar(100)", "decimal(18,2)", "int", "datetime2".
    /// </summary>
    public string TypeText => DataType.ToLowerInvariant() switch
    {
        var t when MaxLength is -1 => $"{t}(max)",
        var t when MaxLength is not null => $"{t}({MaxLength})",
        var t when Precision is not null && Scale is not null && (t == "decimal" || t == "numeric") => $"{t}({Precision},{Scale})",
        var t => t,
    };
}
