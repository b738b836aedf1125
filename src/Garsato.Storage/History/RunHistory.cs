/*
 * Persists and queries a history of dry-runs and runs in an SQLite store through Dapper, turning
 * private row classes into the public record types. Dry-runs are written whole in one transaction.
 * Runs are written in two steps: StartRunAsync inserts a "Running" row, and FinishRunAsync later
 * updates it and adds per-database and per-table child rows, so FinishRunAsync needs an earlier
 * StartRunAsync with the same Id. Every method that touches the store opens its own connection
 * from the shared application database and disposes it before returning. Timestamps are stored as
 * text through StorageFormat and parsed back on read.
 */
using System.Data.Common;

using Dapper;

using Microsoft.Data.Sqlite;

using Garsato.Storage.Database;

namespace Garsato.Storage.History;

/// <summary>
/// Reads and writes the run history recorded in the embedded store. It covers dry-runs, each with the
/// hashes it verified, and executions, each with per-database and per-table outcomes.
/// </summary>
public sealed class RunHistory
{
    /// <summary>
    /// Serves all methods only as a connection source; no connection or transaction is kept between
    /// calls. Inside the loops of SaveDryRunAsync and FinishRunAsync, a local named database
    /// shadows this field and there means the child record.
    /// </summary>
    private readonly AppDatabase database;

    /// <summary>Creates the run history over an opened application database.</summary>
    public RunHistory(AppDatabase database)
    {
        this.database = database;
    }

    /// <summary>Generates an id for a new history record.</summary>
    public static string NewId() => StorageFormat.NewId();

    /// <summary>Records a dry-run; a re-run of the same workspace and database adds a new row rather than replacing the earlier verification.</summary>
    /// <param name="dryRun">The dry-run to record, with its per-database verifications.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    public async Task SaveDryRunAsync(DryRunRecord dryRun, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dryRun);

        using SqliteConnection connection = database.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The DryRun header row goes in first, and its children reuse its Id inside the same
        // transaction. If any insert or the cancellation token throws, Commit is never reached and
        // disposing the transaction rolls everything back, so no header is left without its
        // databases. FinishedAt passes through the nullable helper, while StartedAt is required.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO DryRun (Id, WorkspacePath, WorkspaceHash, StartedAt, FinishedAt, Status, Summary, ReportPath)\r\nVALUES (@Id, @WorkspacePath, @WorkspaceHash, @StartedAt, @FinishedAt, @Status, @Summary, @ReportPath)",
            new
            {
                dryRun.Id,
                dryRun.WorkspacePath,
                dryRun.WorkspaceHash,
                StartedAt = StorageFormat.Timestamp(dryRun.StartedAt),
                FinishedAt = Timestamp(dryRun.FinishedAt),
                dryRun.Status,
                dryRun.Summary,
                dryRun.ReportPath,
            },
            transaction,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Each verified database becomes a new DryRunDatabase row keyed by the dry-run Id; an
        // empty Databases list leaves a header with no children.
        foreach (DryRunDatabaseRecord database in dryRun.Databases)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO DryRunDatabase (DryRunId, ServerId, DatabaseName, ProfilePath, ProfileHash, SchemaHash, Status)\r\nVALUES (@DryRunId, @ServerId, @DatabaseName, @ProfilePath, @ProfileHash, @SchemaHash, @Status)",
                new
                {
                    DryRunId = dryRun.Id,
                    database.ServerId,
                    database.DatabaseName,
                    database.ProfilePath,
                    database.ProfileHash,
                    database.SchemaHash,
                    database.Status,
                },
                transaction,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // Only here do the header and its child rows become durable together.
        transaction.Commit();
    }

    /// <summary>Gets the most recent successful dry-run of a workspace, if any.</summary>
    /// <param name="workspacePath">The workspace folder.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<DryRunRecord?> GetLatestSuccessfulDryRunAsync(string workspacePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspacePath);

        using SqliteConnection connection = database.Open();

        // LIMIT 1 keeps the result to at most one row, so QuerySingleOrDefaultAsync returns null
        // for none rather than throwing on several. Matching is on the stored WorkspacePath text,
        // so a path spelled differently from the one saved finds nothing. The newest is chosen by
        // ordering on the stored StartedAt value.
        DryRunRow? row = await connection.QuerySingleOrDefaultAsync<DryRunRow>(new CommandDefinition(
            "SELECT * FROM DryRun WHERE WorkspacePath = @workspacePath AND Status = @Status ORDER BY StartedAt DESC LIMIT 1",
            new { workspacePath, Status = "Succeeded" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        if (row is null)
        {
            return null;
        }

        // The child rows are read on the same connection in a second query. The selected columns
        // are named to map onto DryRunDatabaseRecord, and no order is imposed on them.
        IEnumerable<DryRunDatabaseRecord> databases = await connection.QueryAsync<DryRunDatabaseRecord>(new CommandDefinition(
            "SELECT ServerId, DatabaseName, ProfilePath, ProfileHash, SchemaHash, Status FROM DryRunDatabase WHERE DryRunId = @Id",
            new { row.Id },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Stored text timestamps are parsed back here; FinishedAt may be null, while StartedAt is
        // always parsed as present.
        return new DryRunRecord(
            row.Id,
            row.WorkspacePath,
            row.WorkspaceHash,
            StorageFormat.ParseTimestamp(row.StartedAt),
            StorageFormat.ParseTimestampOrNull(row.FinishedAt),
            row.Status,
            row.Summary,
            row.ReportPath,
            [.. databases]);
    }

    /// <summary>Records the start of a run, before database work begins; the finish fills in the outcome.</summary>
    /// <param name="run">The run being started.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    public async Task StartRunAsync(RunRecord run, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);

        using SqliteConnection connection = database.Open();

        // A single insert without a transaction. The status is forced to "Running" whatever
        // run.Status holds, and FinishedAt, ErrorMessage and ReportPath are written as NULL for
        // FinishRunAsync to fill. This "Running" status is what FindUnfinishedRunIdsAsync looks
        // for.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Run (Id, DryRunId, WorkspacePath, WorkspaceHash, AppVersion, MachineName, OsUser, KeyMode, StartedAt, FinishedAt, Status, ErrorMessage, ReportPath)\r\nVALUES (@Id, @DryRunId, @WorkspacePath, @WorkspaceHash, @AppVersion, @MachineName, @OsUser, @KeyMode, @StartedAt, NULL, @Status, NULL, NULL)",
            new
            {
                run.Id,
                run.DryRunId,
                run.WorkspacePath,
                run.WorkspaceHash,
                run.AppVersion,
                run.MachineName,
                run.OsUser,
                run.KeyMode,
                StartedAt = StorageFormat.Timestamp(run.StartedAt),
                Status = "Running",
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Records the outcome of a run: the result, any fatal error and the databases and tables it touched.</summary>
    /// <param name="run">The finished run record.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    public async Task FinishRunAsync(RunRecord run, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);

        using SqliteConnection connection = database.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();

        // The update and all child inserts share one transaction, so a failure partway leaves the
        // row as StartRunAsync wrote it, still "Running".
        int updated = await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE Run SET FinishedAt = @FinishedAt, Status = @Status, ErrorMessage = @ErrorMessage, ReportPath = @ReportPath WHERE Id = @Id",
            new
            {
                run.Id,
                FinishedAt = Timestamp(run.FinishedAt),
                run.Status,
                run.ErrorMessage,
                run.ReportPath,
            },
            transaction,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Zero affected rows means no Run row with this Id exists. Throwing before Commit lets
        // disposal roll the transaction back, so nothing is recorded.
        if (updated == 0)
        {
            throw new KeyNotFoundException($"Run '{run.Id}' was not started.");
        }

        // Child rows are only inserted, never replaced, so finishing the same run twice adds a
        // second set of RunDatabase and RunTable rows.
        foreach (RunDatabaseRecord database in run.Databases)
        {
            // The RunDatabase key is generated here rather than read back after the insert, so the
            // nested RunTable rows can carry it directly.
            string databaseId = StorageFormat.NewId();

            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO RunDatabase (Id, RunId, ServerId, DatabaseName, ProfilePath, ExecutionOrder, StartedAt, FinishedAt, Status, RowsAffected)\r\nVALUES (@Id, @RunId, @ServerId, @DatabaseName, @ProfilePath, @ExecutionOrder, @StartedAt, @FinishedAt, @Status, @RowsAffected)",
                new
                {
                    Id = databaseId,
                    RunId = run.Id,
                    database.ServerId,
                    database.DatabaseName,
                    database.ProfilePath,
                    database.ExecutionOrder,
                    StartedAt = Timestamp(database.StartedAt),
                    FinishedAt = Timestamp(database.FinishedAt),
                    database.Status,
                    database.RowsAffected,
                },
                transaction,
                cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Table outcomes link to their database row through RunDatabaseId, not to the run
            // itself.
            foreach (RunTableRecord table in database.Tables)
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO RunTable (RunDatabaseId, TableName, Classification, RowsAffected, DurationMs, Status)\r\nVALUES (@RunDatabaseId, @TableName, @Classification, @RowsAffected, @DurationMs, @Status)",
                    new
                    {
                        RunDatabaseId = databaseId,
                        table.TableName,
                        table.Classification,
                        table.RowsAffected,
                        table.DurationMs,
                        table.Status,
                    },
                    transaction,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
            }
        }

        // Commit makes the finished status and all child rows visible together.
        transaction.Commit();
    }

    /// <summary>Lists the runs that began but never recorded a finish, oldest first.</summary>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<IReadOnlyList<string>> FindUnfinishedRunIdsAsync(CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = database.Open();

        // Any run still marked "Running" counts. That covers one whose FinishRunAsync never ran or
        // failed before Commit, and one that was finished with that status. Rows are ordered by
        // StartedAt, so the oldest comes first.
        IEnumerable<string> ids = await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT Id FROM Run WHERE Status = @Status ORDER BY StartedAt",
            new { Status = "Running" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        return [.. ids];
    }

    /// <summary>Lists the most recent dry-runs and runs, newest first, optionally only those touching one server.</summary>
    /// <param name="limit">The maximum number of entries.</param>
    /// <param name="serverId">An optional server to filter by.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<IReadOnlyList<HistoryEntry>> ListAsync(int limit = 200, string? serverId = null, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = database.Open();

        // UNION ALL merges both kinds into one column shape whose names come from the first
        // SELECT, and ORDER BY and LIMIT then apply to the combined rows. With limit 200, 150
        // dry-runs and 100 runs give the 200 newest of the 250, not 200 of each. A null serverId
        // passes every row; otherwise an entry is kept when any of its child rows is on that
        // server, yet Targets still lists all its databases. Dry-runs supply Summary as Message
        // and NULL user and row count. Runs supply ErrorMessage and the SUM of their databases'
        // RowsAffected, which is NULL when the run has no database rows.
        IEnumerable<HistoryRow> rows = await connection.QueryAsync<HistoryRow>(new CommandDefinition(
            "SELECT 'DryRun' AS Kind, d.Id, d.WorkspacePath, d.StartedAt, d.FinishedAt, d.Status, d.Summary AS Message, d.ReportPath,\r\n       NULL AS OsUser, NULL AS RowsAffected,\r\n       (SELECT group_concat(DatabaseName, ', ') FROM DryRunDatabase WHERE DryRunId = d.Id) AS Targets\r\nFROM DryRun d\r\nWHERE @serverId IS NULL OR EXISTS (SELECT 1 FROM DryRunDatabase WHERE DryRunId = d.Id AND ServerId = @serverId)\r\nUNION ALL\r\nSELECT 'Run', r.Id, r.WorkspacePath, r.StartedAt, r.FinishedAt, r.Status, r.ErrorMessage, r.ReportPath, r.OsUser,\r\n       (SELECT SUM(RowsAffected) FROM RunDatabase WHERE RunId = r.Id),\r\n       (SELECT group_concat(DatabaseName, ', ') FROM RunDatabase WHERE RunId = r.Id)\r\nFROM Run r\r\nWHERE @serverId IS NULL OR EXISTS (SELECT 1 FROM RunDatabase WHERE RunId = r.Id AND ServerId = @serverId)\r\nORDER BY StartedAt DESC\r\nLIMIT @limit",
            new { limit, serverId },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // group_concat yields NULL for an entry without child rows, and that becomes an empty
        // Targets string.
        return [.. rows.Select(r => new HistoryEntry(
            r.Kind,
            r.Id,
            r.WorkspacePath,
            StorageFormat.ParseTimestamp(r.StartedAt),
            StorageFormat.ParseTimestampOrNull(r.FinishedAt),
            r.Status,
            r.Message,
            r.ReportPath,
            r.OsUser,
            r.RowsAffected,
            r.Targets ?? ""))];
    }

    /// <summary>Gets the per-database, per-table outcome rows of a run, or an empty list when the run did not execute anything.</summary>
    /// <param name="runId">The run id.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<IReadOnlyList<RunDatabaseRecord>> GetRunDatabasesAsync(string runId, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = database.Open();

        // Databases come back in ExecutionOrder; a run with no RunDatabase rows, or an unknown
        // runId, yields an empty list.
        IEnumerable<RunDatabaseRow> rows = await connection.QueryAsync<RunDatabaseRow>(new CommandDefinition(
            "SELECT * FROM RunDatabase WHERE RunId = @runId ORDER BY ExecutionOrder",
            new { runId },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        var result = new List<RunDatabaseRecord>();
        foreach (RunDatabaseRow row in rows)
        {
            // Runs one extra query per database row, on the same connection, fetching that
            // database's tables without any order.
            IEnumerable<RunTableRecord> tables = await connection.QueryAsync<RunTableRecord>(new CommandDefinition(
                "SELECT TableName, Classification, RowsAffected, DurationMs, Status FROM RunTable WHERE RunDatabaseId = @Id",
                new { row.Id },
                cancellationToken: cancellationToken)).ConfigureAwait(false);

            // The internal row Id is dropped, and ExecutionOrder, read as a 64-bit SQLite integer,
            // is narrowed to int.
            result.Add(new RunDatabaseRecord(
                row.ServerId,
                row.DatabaseName,
                row.ProfilePath,
                (int)row.ExecutionOrder,
                StorageFormat.ParseTimestampOrNull(row.StartedAt),
                StorageFormat.ParseTimestampOrNull(row.FinishedAt),
                row.Status,
                row.RowsAffected,
                [.. tables]));
        }

        return result;
    }

    /// <summary>Reports how a database of a server stands against the history: the profile hash of its last successful dry-run and, from its last run, the profile hash that run was verified with and the tables it completed.</summary>
    /// <param name="serverId">The server id.</param>
    /// <param name="databaseName">The database within it.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<DatabaseRunState> GetDatabaseStateAsync(string serverId, string databaseName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverId);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);

        using SqliteConnection connection = database.Open();

        // Finds the latest succeeded DryRunDatabase row for this server and database, ordered by
        // its parent dry-run's StartedAt; the result is null when none exists. LIMIT 1 keeps
        // QuerySingleOrDefaultAsync from seeing more than one row.
        string? verified = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT dd.ProfileHash FROM DryRunDatabase dd JOIN DryRun d ON d.Id = dd.DryRunId\r\nWHERE dd.ServerId = @serverId AND dd.DatabaseName = @databaseName AND dd.Status = @Status\r\nORDER BY d.StartedAt DESC LIMIT 1",
            new { serverId, databaseName, Status = "Succeeded" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Takes the database row of the latest run on this server and database, whatever that
        // run's status. The LEFT JOIN looks up the same server and database in the dry-run the run
        // names. ProfileHash is therefore null when the run has no DryRunId or that dry-run did
        // not cover this database, and that dry-run's status is not checked.
        LatestRunRow? run = await connection.QuerySingleOrDefaultAsync<LatestRunRow>(new CommandDefinition(
            "SELECT rd.Id, dd.ProfileHash FROM RunDatabase rd\r\nJOIN Run r ON r.Id = rd.RunId\r\nLEFT JOIN DryRunDatabase dd ON dd.DryRunId = r.DryRunId AND dd.ServerId = rd.ServerId AND dd.DatabaseName = rd.DatabaseName\r\nWHERE rd.ServerId = @serverId AND rd.DatabaseName = @databaseName\r\nORDER BY r.StartedAt DESC LIMIT 1",
            new { serverId, databaseName },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        if (run is null)
        {
            // With no run, only the dry-run hash can be reported, alongside no run hash and no
            // completed tables.
            return new DatabaseRunState(verified, null, new HashSet<string>());
        }

        // Only tables whose RunTable status is "Succeeded" count as completed; rows with any other
        // status are left out.
        IEnumerable<string> tables = await connection.QueryAsync<string>(new CommandDefinition(
            "SELECT TableName FROM RunTable WHERE RunDatabaseId = @Id AND Status = @Status",
            new { run.Id, Status = "Succeeded" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // The set compares table names ignoring case, so a caller checking "Orders" matches a
        // stored "ORDERS".
        return new DatabaseRunState(verified, run.ProfileHash, tables.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Reports, per database of one server, when its last run ended and with which status, and when its last successful dry-run started; a server with no history yields an empty map.</summary>
    /// <param name="serverId">The server id.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public async Task<IReadOnlyDictionary<string, DatabaseActivity>> GetServerActivityAsync(string serverId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverId);

        using SqliteConnection connection = database.Open();

        // Reads every RunDatabase row of the server, newest run first. At falls back from the
        // database's FinishedAt to its StartedAt and then to the run's StartedAt, so a database
        // row written without its own times still gets a time.
        IEnumerable<ActivityRow> runs = await connection.QueryAsync<ActivityRow>(new CommandDefinition(
            "SELECT rd.DatabaseName, COALESCE(rd.FinishedAt, rd.StartedAt, r.StartedAt) AS At, rd.Status\r\nFROM RunDatabase rd JOIN Run r ON r.Id = rd.RunId\r\nWHERE rd.ServerId = @serverId\r\nORDER BY r.StartedAt DESC",
            new { serverId },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Only succeeded dry-run database rows count, and for them At is the parent dry-run's
        // start.
        IEnumerable<ActivityRow> dryRuns = await connection.QueryAsync<ActivityRow>(new CommandDefinition(
            "SELECT dd.DatabaseName, d.StartedAt AS At, dd.Status\r\nFROM DryRunDatabase dd JOIN DryRun d ON d.Id = dd.DryRunId\r\nWHERE dd.ServerId = @serverId AND dd.Status = @Status\r\nORDER BY d.StartedAt DESC",
            new { serverId, Status = "Succeeded" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Because rows arrive newest first, TryAdd keeps the first row seen per database name,
        // ignoring case, and drops older ones. With rows for "Sales" from runs started at T2 and
        // then T1, only the T2 row remains.
        var lastRun = new Dictionary<string, ActivityRow>(StringComparer.OrdinalIgnoreCase);
        foreach (ActivityRow row in runs)
        {
            lastRun.TryAdd(row.DatabaseName, row);
        }

        var lastDryRun = new Dictionary<string, ActivityRow>(StringComparer.OrdinalIgnoreCase);
        foreach (ActivityRow row in dryRuns)
        {
            lastDryRun.TryAdd(row.DatabaseName, row);
        }

        var result = new Dictionary<string, DatabaseActivity>(StringComparer.OrdinalIgnoreCase);
        // The union covers databases seen in either history. One with only a dry-run gets a null
        // last-run time and status, and one with only runs gets a null dry-run time. Names
        // differing only in case collapse to one key, which takes the spelling from the run map
        // first.
        foreach (string databaseName in lastRun.Keys.Union(lastDryRun.Keys, StringComparer.OrdinalIgnoreCase))
        {
            ActivityRow? run = lastRun.GetValueOrDefault(databaseName);
            ActivityRow? dryRun = lastDryRun.GetValueOrDefault(databaseName);
            result[databaseName] = new DatabaseActivity(
                databaseName,
                StorageFormat.ParseTimestampOrNull(run?.At),
                run?.Status,
                StorageFormat.ParseTimestampOrNull(dryRun?.At));
        }

        return result;
    }

    /// <summary>
    /// Maps an absent time to SQL NULL instead of formatting it, for the nullable FinishedAt and
    /// per-database StartedAt columns.
    /// </summary>
    private static string? Timestamp(DateTimeOffset? value)
        => value is null ? null : StorageFormat.Timestamp(value.Value);

    /// <summary>
    /// Serves as the target for both activity queries, whose aliases DatabaseName, At and Status
    /// must match these property names for Dapper to fill them.
    /// </summary>
    private sealed class ActivityRow
    {
        public string DatabaseName { get; set; } = "";

        public string? At { get; set; }

        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Receives the combined ListAsync rows, with property names following the column names and
    /// aliases of the first SELECT there. RowsAffected is a nullable long because SQLite integers
    /// come back as 64-bit values and the sum may be NULL.
    /// </summary>
    private sealed class HistoryRow
    {
        public string Kind { get; set; } = "";

        public string Id { get; set; } = "";

        public string WorkspacePath { get; set; } = "";

        public string StartedAt { get; set; } = "";

        public string? FinishedAt { get; set; }

        public string Status { get; set; } = "";

        public string? Message { get; set; }

        public string? ReportPath { get; set; }

        public string? OsUser { get; set; }

        public long? RowsAffected { get; set; }

        public string? Targets { get; set; }
    }

    /// <summary>
    /// Mirrors a RunDatabase row read with SELECT *, including the Id used to fetch its tables;
    /// ExecutionOrder is long for the same 64-bit reason.
    /// </summary>
    private sealed class RunDatabaseRow
    {
        public string Id { get; set; } = "";

        public string ServerId { get; set; } = "";

        public string DatabaseName { get; set; } = "";

        public string ProfilePath { get; set; } = "";

        public long ExecutionOrder { get; set; }

        public string? StartedAt { get; set; }

        public string? FinishedAt { get; set; }

        public string Status { get; set; } = "";

        public long? RowsAffected { get; set; }
    }

    /// <summary>
    /// ProfileHash is nullable because it comes from the LEFT JOIN in GetDatabaseStateAsync.
    /// </summary>
    private sealed class LatestRunRow
    {
        public string Id { get; set; } = "";

        public string? ProfileHash { get; set; }
    }

    /// <summary>
    /// Mirrors the DryRun columns read with SELECT *; timestamps stay as stored text until parsed
    /// into a DryRunRecord.
    /// </summary>
    private sealed class DryRunRow
    {
        public string Id { get; set; } = "";

        public string WorkspacePath { get; set; } = "";

        public string WorkspaceHash { get; set; } = "";

        public string StartedAt { get; set; } = "";

        public string? FinishedAt { get; set; }

        public string Status { get; set; } = "";

        public string? Summary { get; set; }

        public string? ReportPath { get; set; }
    }
}
