namespace Garsato.Reporting;

/// <summary>
/// Represents an encrypted column of a compliance report.
/// </summary>
public sealed record ComplianceEncryptedColumn(string Table, string Column, string EncryptionType, string ColumnKey, string MasterKey, bool TableCleared);
