namespace Garsato.Core.Schema;

/// <summary>A column master key (CMK) and the column encryption keys it protects.</summary>
public sealed record AlwaysEncryptedMasterKey(
    string Name, string KeyStore, string KeyPath,
    IReadOnlyList<AlwaysEncryptedColumnKey> ColumnKeys)
{
    /// <summary>Number of protected columns across all keys.</summary>
    public int ColumnCount => ColumnKeys.Sum(k => k.Columns.Count);
}

/// <summary>A column encryption key (CEK) and the columns it protects.</summary>
public sealed record AlwaysEncryptedColumnKey(string Name, IReadOnlyList<AlwaysEncryptedColumn> Columns);

/// <summary>One Always Encrypted column.</summary>
public sealed record AlwaysEncryptedColumn(TableName Table, string Column, string EncryptionType, string Algorithm);
