using Garsato.Engine.Planning;

namespace Garsato.Engine.Execution;

/// <summary>
/// Execution result for a single database migration.
/// </summary>
public sealed record DatabaseExecution(
    DatabasePlan Plan,
    int Order,
    RunStatus Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    IReadOnlyList<TableExecution> Tables,
    string? ErrorMessage)
{
    /// <summary>
    /// Computed on each read, not stored; an empty Tables list gives zero, and a long sum avoids
    /// int overflow on large runs.
    /// </summary>
    public long RowsAffected => Tables.Sum(t => t.RowsAffected);
}
