using System.Diagnostics.CodeAnalysis;

namespace Garsato.Reporting;

/// <summary>
/// What actually happened when one database of the workspace was executed.
/// </summary>
public sealed record ExecutionReportDatabase(
    int Order,
    string Server,
    string Database,
    string ProfilePath,
    string? Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    long RowsAffected,
    string? ErrorMessage,
    IReadOnlyList<ExecutionReportTable> Tables);

/// <summary>
/// One executed table of a database, in the order it ran; Status is null when none was recorded.
/// </summary>
public sealed record ExecutionReportTable(
    string Table,
    string Action,
    long RowsAffected,
    long DurationMs,
    string? Status);

/// <summary>
/// One timestamped line of the execution log, with its level kept as plain text.
/// </summary>
public sealed record ExecutionReportLogEntry(DateTimeOffset At, string Level, string Message);
