namespace Garsato.Reporting;

/// <summary>The per-table part of a compliance report.</summary>
public sealed record ComplianceTable(
    string Table,
    string Action,
    long RowsAffected,
    string Status,
    IReadOnlyList<ComplianceColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> SampleRows,
    string? SampleError = null);
