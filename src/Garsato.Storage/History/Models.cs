/*
 * Immutable records for run history: a RunRecord holds one RunDatabaseRecord per database, each
 * holding its table records, while DatabaseActivity and DatabaseRunState hold per-database
 * summaries, profile hashes and the set of done tables.
 */
namespace Garsato.Storage.History;

public sealed record RunDatabaseRecord(
    string ServerId,
    string DatabaseName,
    string ProfilePath,
    int ExecutionOrder,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string Status,
    long? RowsAffected,
    IReadOnlyList<RunTableRecord> Tables);

public sealed record RunRecord(
    string Id,
    string DryRunId,
    string WorkspacePath,
    string WorkspaceHash,
    string AppVersion,
    string MachineName,
    string OsUser,
    string KeyMode,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string Status,
    string ErrorMessage,
    string ReportPath,
    IReadOnlyList<RunDatabaseRecord> Databases);

public sealed record DatabaseActivity(
    string DatabaseName,
    DateTimeOffset? LastRunAt,
    string LastRunStatus,
    DateTimeOffset? LastVerifiedAt);

public sealed record DatabaseRunState(
    string? VerifiedProfileHash,
    string? RunProfileHash,
    IReadOnlySet<string> DoneTables)
{
    /// <summary>
    /// One shared instance, with both hashes null and an empty table set, returned on every access.
    /// </summary>
    public static DatabaseRunState None { get; } = new(null, null, new HashSet<string>());
}
