/*
 * Immutable records describing one execution: timestamped log lines, progress snapshots with done
 * and total counts, and the final result bundling plan, key mode, timing, status and per-database
 * outcomes.
 */
using Garsato.Core.Schema;
using Garsato.Engine.Planning;

namespace Garsato.Engine.Execution;

public sealed record ExecutionLogEntry(DateTimeOffset At, LogLevel Level, string Message);

/// <summary>
/// Table may be null, so a progress snapshot need not name a table.
/// </summary>
public sealed record ExecutionProgress(
    string Server,
    string Database,
    TableName? Table,
    string Stage,
    long Done,
    long Total);

public sealed record ExecutionResult(
    ExecutionPlan Plan,
    string KeyMode,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    RunStatus Status,
    string? ErrorMessage,
    IReadOnlyList<DatabaseExecution> Databases,
    IReadOnlyList<ExecutionLogEntry> Log);
