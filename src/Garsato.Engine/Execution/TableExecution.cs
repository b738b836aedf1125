using Garsato.Core.Schema;
using Garsato.Engine.DryRun;

namespace Garsato.Engine.Execution;

/// <summary>
/// Execution result for a single table inside a database migration.
/// </summary>
public sealed record TableExecution(
    TableName Table,
    TableAction Action,
    long RowsAffected,
    long DurationMs,
    RunStatus Status);
