/*
 * Keeps a SQLite index of opened workspaces and profiles in two tables, WorkspaceIndex and
 * ProfileIndex, where each row is matched by its file path through ON CONFLICT (FilePath) upserts.
 * Recording a workspace writes its row and then the row of each loaded profile in one transaction,
 * so the profiles get the workspace's id and the same timestamp. A standalone profile goes through
 * the same profile upsert with no workspace id. Other calls stamp dry-run and run times on a
 * workspace row, list recent workspaces, look up profiles by target server and database, and
 * delete workspace rows. Each public call opens its own connection, reads rows into the private
 * row classes and maps them to the public entry records.
 */
using Dapper;
using Microsoft.Data.Sqlite;

using Garsato.Core.Profiles;
using Garsato.Core.Serialization;
using Garsato.Core.Workspaces;
using Garsato.Storage.Database;

namespace Garsato.Storage.Index;

/// <summary>
/// Records which workspaces and profiles the user has opened, and finds them again later.
/// </summary>
public sealed class WorkspaceIndex
{
    private readonly AppDatabase _database;
    /// <summary>
    /// Source of every "now" written by the record methods; when none is passed, the system clock
    /// is used.
    /// </summary>
    private readonly TimeProvider _clock;

    public WorkspaceIndex(AppDatabase database, TimeProvider? clock = null)
    {
        _database = database;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Records a workspace as opened — just now, as a fresh position in the recent list, even when
    /// it has been opened before — and also records every profile bound to it, each keyed by its
    /// file path and fingerprinted by what it contains.
    /// </summary>
    public async Task<string> RecordOpenedAsync(LoadedWorkspace loaded, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        // Computed once and shared by the workspace row and every profile row, so a single open
        // gives them all the same LastOpenedAt.
        var now = StorageFormat.Timestamp(_clock.GetUtcNow());
        // The fingerprint is taken over the serialized workspace, so it changes whenever the
        // serialized content changes.
        var workspaceHash = ContentHash.Of(WorkspaceSerializer.Serialize(loaded.Workspace));

        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();

        // Reuses the id already stored for this path, so reopening keeps the same id and profiles
        // bound earlier still carry it. A fresh id is made only for a path not yet indexed, and
        // the lookup runs inside the transaction.
        var id = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT Id FROM WorkspaceIndex WHERE FilePath = @FilePath",
            new { FilePath = loaded.FilePath }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false)
            ?? StorageFormat.NewId();

        // For a path already present, the upsert keeps Id, LastDryRunAt and LastRunAt and replaces
        // only Name, WorkspaceHash and LastOpenedAt, so the workspace moves to the top of
        // ListRecentAsync.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO WorkspaceIndex (Id, Name, FilePath, WorkspaceHash, LastOpenedAt)
            VALUES (@Id, @Name, @FilePath, @Hash, @Now)
            ON CONFLICT (FilePath) DO UPDATE SET Name = excluded.Name, WorkspaceHash = excluded.WorkspaceHash, LastOpenedAt = excluded.LastOpenedAt
            """,
            new { Id = id, Name = loaded.Workspace.Name, loaded.FilePath, Hash = workspaceHash, Now = now },
            transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Profiles whose Profile is null are skipped, and any row they already had is left as it
        // was.
        foreach (var profile in loaded.Profiles.Where(p => p.Profile is not null))
            await UpsertProfileAsync(connection, transaction, id, profile.FullPath, profile.Profile!, now, cancellationToken).ConfigureAwait(false);

        // Nothing is visible until this commit. If an exception is thrown earlier, the transaction
        // is disposed uncommitted and the workspace and profile writes are rolled back together.
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Records a standalone <c>.outisprofile</c> as opened — with no workspace binding — so it can
    /// later be found by the database it targets.
    /// </summary>
    public async Task RecordProfileOpenedAsync(string filePath, Profile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        // Passing a null workspace id means the upsert's COALESCE keeps any workspace binding the
        // profile already had.
        await UpsertProfileAsync(connection, transaction, null, Path.GetFullPath(filePath), profile,
            StorageFormat.Timestamp(_clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }

    /// <summary>
    /// The time comes from the caller, not the clock. A path that is not indexed updates no row and
    /// raises no error.
    /// </summary>
    public Task MarkDryRunAsync(string workspaceFilePath, DateTimeOffset at, CancellationToken cancellationToken = default) =>
        SetTimestampAsync("LastDryRunAt", workspaceFilePath, at, cancellationToken);

    public Task MarkRunAsync(string workspaceFilePath, DateTimeOffset at, CancellationToken cancellationToken = default) =>
        SetTimestampAsync("LastRunAt", workspaceFilePath, at, cancellationToken);

    /// <summary>The most recently opened workspaces, most recent first.</summary>
    public async Task<IReadOnlyList<WorkspaceIndexEntry>> ListRecentAsync(int limit = 20, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // The limit is bound as a parameter, so with the default of 20 at most 20 rows come back.
        var rows = await connection.QueryAsync<WorkspaceRow>(new CommandDefinition(
            "SELECT * FROM WorkspaceIndex ORDER BY LastOpenedAt DESC LIMIT @limit",
            new { limit }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return [.. rows.Select(r => new WorkspaceIndexEntry(
            r.Id, r.Name, r.FilePath, r.WorkspaceHash,
            StorageFormat.ParseTimestampOrNull(r.LastOpenedAt),
            StorageFormat.ParseTimestampOrNull(r.LastDryRunAt),
            StorageFormat.ParseTimestampOrNull(r.LastRunAt)))];
    }

    /// <summary>
    /// Every known profile that targets the given server and database, matched without regard to
    /// case, most recently opened first.
    /// </summary>
    public async Task<IReadOnlyList<ProfileIndexEntry>> FindProfilesForDatabaseAsync(string serverName, string databaseName, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // COLLATE NOCASE makes both equality tests ignore case, so a target of "SQL01"/"Sales"
        // matches a stored "sql01"/"sales".
        var rows = await connection.QueryAsync<ProfileRow>(new CommandDefinition(
            "SELECT * FROM ProfileIndex WHERE ServerName = @serverName COLLATE NOCASE AND DatabaseName = @databaseName COLLATE NOCASE ORDER BY LastOpenedAt DESC",
            new { serverName, databaseName }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return [.. rows.Select(ToEntry)];
    }

    /// <summary>
    /// Known profiles for the same database on <em>other</em> servers, most recently opened first.
    /// </summary>
    public async Task<IReadOnlyList<ProfileIndexEntry>> FindProfilesOnOtherServersAsync(string serverName, string databaseName, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // Under NOCASE, a server name that differs only in case counts as the same server and is
        // excluded here.
        var rows = await connection.QueryAsync<ProfileRow>(new CommandDefinition(
            "SELECT * FROM ProfileIndex WHERE ServerName <> @serverName COLLATE NOCASE AND DatabaseName = @databaseName COLLATE NOCASE ORDER BY LastOpenedAt DESC",
            new { serverName, databaseName }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return [.. rows.Select(ToEntry)];
    }

    /// <summary>Every known profile, optionally those bound to a particular workspace.</summary>
    public async Task<IReadOnlyList<ProfileIndexEntry>> ListProfilesAsync(string? workspaceId = null, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        // Profiles recorded only standalone have a null WorkspaceId, so they appear only in the
        // unfiltered list, because "= @workspaceId" never matches NULL.
        var sql = workspaceId is null
            ? "SELECT * FROM ProfileIndex ORDER BY Name COLLATE NOCASE"
            : "SELECT * FROM ProfileIndex WHERE WorkspaceId = @workspaceId ORDER BY Name COLLATE NOCASE";
        var rows = await connection.QueryAsync<ProfileRow>(new CommandDefinition(sql, new { workspaceId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return [.. rows.Select(ToEntry)];
    }

    /// <summary>Drops a workspace from the index. The file on disk is untouched.</summary>
    public async Task<bool> RemoveAsync(string workspaceFilePath, CancellationToken cancellationToken = default)
    {
        using var connection = _database.Open();
        var affected = await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM WorkspaceIndex WHERE FilePath = @FilePath",
            new { FilePath = Path.GetFullPath(workspaceFilePath) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // False when no row had that path, for example one that was never recorded.
        return affected > 0;
    }

    /// <summary>
    /// Shared by both record methods. It runs inside the caller's transaction on the caller's
    /// connection and does not commit.
    /// </summary>
    private static async Task UpsertProfileAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, string? workspaceId, string filePath, Profile profile, string now, CancellationToken cancellationToken)
    {
        var existingId = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
            "SELECT Id FROM ProfileIndex WHERE FilePath = @filePath", new { filePath }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // An existing row keeps its Id, because the conflict branch of the upsert never updates
        // Id; the new id is used only when the path is not yet indexed.
        var id = existingId ?? StorageFormat.NewId();
        // COALESCE means a null workspace id never clears a binding: a profile first recorded with
        // workspace W and later opened standalone stays bound to W. A non-null id replaces the old
        // one, and the hash is taken over the serialized profile.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO ProfileIndex (Id, WorkspaceId, Name, FilePath, ServerName, DatabaseName, ProfileHash, LastOpenedAt)
            VALUES (@Id, @WorkspaceId, @Name, @FilePath, @ServerName, @DatabaseName, @Hash, @Now)
            ON CONFLICT (FilePath) DO UPDATE SET WorkspaceId = COALESCE(excluded.WorkspaceId, ProfileIndex.WorkspaceId),
                Name = excluded.Name, ServerName = excluded.ServerName, DatabaseName = excluded.DatabaseName,
                ProfileHash = excluded.ProfileHash, LastOpenedAt = excluded.LastOpenedAt
            """,
            new
            {
                Id = id,
                WorkspaceId = workspaceId,
                Name = profile.Name,
                FilePath = filePath,
                ServerName = profile.Target.Server,
                DatabaseName = profile.Target.Database,
                Hash = ContentHash.Of(ProfileSerializer.Serialize(profile)),
                Now = now,
            },
            transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// The column name is put straight into the SQL text, not bound as a parameter; the two callers
    /// pass only "LastDryRunAt" or "LastRunAt".
    /// </summary>
    private async Task SetTimestampAsync(string column, string workspaceFilePath, DateTimeOffset at, CancellationToken cancellationToken)
    {
        using var connection = _database.Open();
        await connection.ExecuteAsync(new CommandDefinition(
            $"UPDATE WorkspaceIndex SET {column} = @At WHERE FilePath = @FilePath",
            new { At = StorageFormat.Timestamp(at), FilePath = Path.GetFullPath(workspaceFilePath) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// The stored timestamp text is turned back into a nullable DateTimeOffset through
    /// StorageFormat.
    /// </summary>
    private static ProfileIndexEntry ToEntry(ProfileRow r) => new(
        r.Id, r.WorkspaceId, r.Name, r.FilePath, r.ServerName, r.DatabaseName, r.ProfileHash, StorageFormat.ParseTimestampOrNull(r.LastOpenedAt));

    /// <summary>
    /// Dapper fills these settable properties from the SELECT * columns by name. The nullable ones
    /// are columns a row can lack, for example LastDryRunAt before any MarkDryRunAsync.
    /// </summary>
    private sealed class WorkspaceRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string? WorkspaceHash { get; set; }
        public string? LastOpenedAt { get; set; }
        public string? LastDryRunAt { get; set; }
        public string? LastRunAt { get; set; }
    }

    /// <summary>
    /// WorkspaceId stays null for a profile that has only been recorded standalone.
    /// </summary>
    private sealed class ProfileRow
    {
        public string Id { get; set; } = "";
        public string? WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string ProfileHash { get; set; } = "";
        public string? LastOpenedAt { get; set; }
    }
}
