namespace Garsato.Core.Profiles;

/// <summary>One current-schema column addressed by its table-qualified identity.</summary>
public readonly record struct ColumnRef(Schema.TableName Table, string Column)
{
    /// <inheritdoc />
    public override string ToString() => $"{Table}.{Column}";
}
