using Dapper;
using Microsoft.Data.Sqlite;
using Garsato.Core.Schema;
using Garsato.Storage.Database;

namespace Garsato.Storage.Index;

/// <summary>
/// A stored result of a completed Source scan, so a server does not have to be re-scanned on every open, and
/// whose hash can be compared to notice schema drift. One row per scan; only the most recent per
/// (<see cref="ServerId"/>, <see cref="DatabaseName"/>) is normally read.
/// </summary>
/// <param name="SchemaHash">The schema's hash, cached so drift checks read one small column.</param>
public sealed record SchemaSnapshot(
    string Id,
    string ServerId,
    string DatabaseName,
    DateTimeOffset ScannedAt,
    string SchemaHash,
    DatabaseSchema Schema);

/// <summary>
/// The embedded index's schema-snapshot history. Each completed Source scan is recorded
/// (<see cref="SaveAsync"/>), keeping only the <see cref="KeepPerDatabase"/> most recent per
/// (server, database). The comparison itself (diff, drift) is in Core; only the accessor is here.
/// </summary>
public sealed class SchemaSnapshots(AppDatabase database, TimeProvider? clock = null)
{
    /// <summary>How many scans a server keeps per database.</summary>
    public const int KeepPerDatabase = 10;

    /// <summary>
    /// The injectable clock lets tests fix ScannedAt, which decides both the ordering and which
    /// rows are pruned.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>The canonical document stored for <paramref name="schema"/> — the hash is computed over exactly this.</summary>
    public static string Serialize(DatabaseSchema schema) => SchemaJson.Serialize(schema);

    /// <summary>The drift-detection hash of <paramref name="schema"/> — identical for an unchanged scan.</summary>
    public static string Hash(DatabaseSchema schema) => SchemaJson.Hash(schema);

    public async Task<SchemaSnapshot> SaveAsync(string serverId, DatabaseSchema schema, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(schema);

        // The stored JSON and the hash both derive from the same canonical serializer, so an
        // unchanged scan produces a matching hash.
        var json = Serialize(schema);
        var snapshot = new SchemaSnapshot(
            StorageFormat.NewId(),
            serverId,
            schema.DatabaseName,
            _clock.GetUtcNow(),
            Hash(schema),
            schema);

        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();

        // The insert and the pruning ride one transaction, so a crash between them cannot leave a half-pruned
        // history. The pruning keeps the KeepPerDatabase most recent per (ServerId, DatabaseName).
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO SchemaSnapshot (Id, ServerId, DatabaseName, ScannedAt, SchemaJson, SchemaHash)
            VALUES (@Id, @ServerId, @DatabaseName, @ScannedAt, @Json, @SchemaHash)
            """,
            new
            {
                Id = snapshot.Id,
                ServerId = serverId,
                DatabaseName = schema.DatabaseName,
                ScannedAt = StorageFormat.Timestamp(snapshot.ScannedAt),
                Json = json,
                SchemaHash = snapshot.SchemaHash,
            },
            transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // COLLATE NOCASE applies to the DatabaseName comparison, so "Sales" and "sales" share a
        // single bounded history; ServerId is still compared exactly.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            DELETE FROM SchemaSnapshot
            WHERE ServerId = @serverId AND DatabaseName = @DatabaseName COLLATE NOCASE
              AND Id NOT IN (SELECT Id FROM SchemaSnapshot
                             WHERE ServerId = @serverId AND DatabaseName = @DatabaseName COLLATE NOCASE
                             ORDER BY ScannedAt DESC LIMIT @keep)
            """,
            new { serverId, schema.DatabaseName, keep = KeepPerDatabase },
            transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Without Commit, disposing the transaction rolls back both the insert and the pruning.
        transaction.Commit();
        return snapshot;
    }

    /// <summary>The latest stored scan of a database, or <see langword="null"/> when this database has never been scanned.</summary>
    public async Task<SchemaSnapshot?> GetLatestAsync(
        string serverId,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        using var connection = database.Open();
        // Only the newest row is returned; when ScannedAt values tie, the row chosen among them is
        // undefined.
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            """
            SELECT Id, ServerId, DatabaseName, ScannedAt, SchemaJson, SchemaHash FROM SchemaSnapshot
            WHERE ServerId = @serverId AND DatabaseName = @databaseName COLLATE NOCASE
            ORDER BY ScannedAt DESC LIMIT 1
            """,
            new { serverId, databaseName }, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // No rows means the database has never been scanned, which is a normal result and not an
        // error.
        return row is null
            ? null
            : new SchemaSnapshot(
                row.Id,
                row.ServerId,
                row.DatabaseName,
                StorageFormat.ParseTimestamp(row.ScannedAt),
                row.SchemaHash,
                SchemaJson.Deserialize(row.SchemaJson));
    }

    /// <summary>A stored row; <see cref="GetLatestAsync"/> maps it to a <see cref="SchemaSnapshot"/> with the
    /// schema model.</summary>
    private sealed class Row
    {
        /// <summary>
        /// The empty-string defaults keep the non-nullable properties valid before Dapper fills
        /// them in.
        /// </summary>
        public string Id { get; set; } = "";
        public string ServerId { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string ScannedAt { get; set; } = "";
        public string SchemaJson { get; set; } = "";
        public string SchemaHash { get; set; } = "";
    }
}
