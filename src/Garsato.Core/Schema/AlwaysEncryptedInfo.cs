namespace Garsato.Core.Schema;

/// <summary>
/// Always Encrypted metadata for a column.
/// </summary>
public sealed record AlwaysEncryptedInfo(
    string EncryptionType,
    string Algorithm,
    string ColumnKey,
    string MasterKey,
    string? KeyStore,
    string? KeyPath);
