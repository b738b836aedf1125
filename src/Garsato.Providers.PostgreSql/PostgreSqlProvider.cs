/*
 * Reads PostgreSQL servers and databases: server info, database listings, full schemas, sample
 * values, row counts and streamed rows. Each call builds its own connection through
 * PostgreSqlConnectionFactory and disposes it before returning, except OpenSessionAsync, which
 * hands an open connection to PostgreSqlSession. SQL comes from PgResources or is assembled from
 * identifiers quoted by PgIdentifier.Quote, and every command uses CommandTimeoutSeconds. Schema
 * reading runs one multi-result query and feeds its five result sets into SchemaBuilder, joined on
 * object id. The private records at the end give the row shapes Dapper maps query results into.
 */
using System.Runtime.CompilerServices;

using Dapper;

using Npgsql;

using Garsato.Core.Schema;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;

namespace Garsato.Providers.PostgreSql;

/// <summary>
/// PostgreSQL-backed <see cref="IDatabaseProvider"/>, built on Npgsql + Dapper.
/// </summary>
public sealed class PostgreSqlProvider : IDatabaseProvider
{
    /// <summary>Databases hidden by default in listings (templates, cloud-managed
    /// system databases).</summary>
    public static readonly IReadOnlySet<string> SystemDatabases = new HashSet<string>(
        ["postgres", "template0", "template1", "rdsadmin", "azure_maintenance", "azure_sys", "cloudsqladmin"],
        StringComparer.Ordinal);

    /// <inheritdoc />
    public ProviderKind Kind => ProviderKind.PostgreSql;

    /// <summary>Command timeout for metadata queries, in seconds.</summary>
    public int CommandTimeoutSeconds { get; init; } = 600;

    /// <inheritdoc />
    public async Task<ConnectionTestResult> TestServerConnectionAsync(ServerConnection connection, CancellationToken cancellationToken = default)
    {
        // Only Npgsql, invalid-operation and argument exceptions become a failed result; any other
        // exception type propagates to the caller.
        try
        {
            await using var pg = PostgreSqlConnectionFactory.Create(connection, null);
            await pg.OpenAsync(cancellationToken).ConfigureAwait(false);
            // The version reported is the one Npgsql reads from the opened connection, so no query
            // is needed.
            return ConnectionTestResult.Ok($"PostgreSQL {pg.PostgreSqlVersion}");
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or ArgumentException)
        {
            return ConnectionTestResult.Failed(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(ServerConnection connection, CancellationToken cancellationToken = default)
    {
        // The listing connects to the "postgres" database and leaves opening the connection to
        // Dapper.
        await using var pg = PostgreSqlConnectionFactory.Create(connection, "postgres");
        var rows = await pg.QueryAsync<DatabaseRow>(new CommandDefinition(PgResources.ListDatabases, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // The filter is case-sensitive, so "template1" is dropped but "Template1" is kept.
        return [.. rows.Where(r => !SystemDatabases.Contains(r.Name)).Select(r => new DatabaseInfo(r.Name, r.SizeMb, r.State))];
    }

    /// <inheritdoc />
    public async Task<ServerInfo> ReadServerInfoAsync(ServerConnection connection, CancellationToken cancellationToken = default)
    {
        await using var pg = PostgreSqlConnectionFactory.Create(connection, "postgres");
        var row = await pg.QuerySingleAsync<ServerInfoRow>(new CommandDefinition(PgResources.ServerInfo, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);

        // server_version is the version number followed by its build; keep it whole as the
        // version and reduce to its first token for the product name.
        var firstToken = row.Version.Split(' ')[0];
        // For a version string such as "16.2 extra", the product becomes "PostgreSQL 16.2" while
        // Version keeps the whole string; the edition is always null here.
        return new ServerInfo(
            Product: $"PostgreSQL {firstToken}",
            Version: row.Version,
            Edition: null,
            Collation: row.Collation,
            Login: row.Login,
            IsAdmin: row.IsAdmin);
    }

    /// <inheritdoc />
    public async Task<DatabaseSchema> ReadSchemaAsync(ServerConnection connection, string database, CancellationToken cancellationToken = default)
    {
        // A blank name is rejected before any connection is made, because the schema must be read
        // from a specific database.
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        await using var pg = PostgreSqlConnectionFactory.Create(connection, database);
        await pg.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The result sets must be read in the order the script returns them, which the five reads
        // below follow.
        using var grid = await pg.QueryMultipleAsync(new CommandDefinition(PgResources.ReadSchema, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);

        var tables = (await grid.ReadAsync<TableRow>().ConfigureAwait(false)).ToList();
        var columns = await grid.ReadAsync<ColumnRow>().ConfigureAwait(false);
        var keys = await grid.ReadAsync<KeyRow>().ConfigureAwait(false);
        var foreignKeys = await grid.ReadAsync<ForeignKeyRow>().ConfigureAwait(false);
        var triggers = await grid.ReadAsync<TriggerRow>().ConfigureAwait(false);

        var builder = new SchemaBuilder();
        // Maps each table's object id to its name so that the column, key and trigger rows, which
        // carry only the id, can be attached to it.
        var tableNames = new Dictionary<long, TableName>();

        foreach (var t in tables)
        {
            var name = new TableName(t.SchemaName, t.TableName);
            tableNames[t.ObjectId] = name;
            builder.AddTable(name, t.RowCountEstimate);
        }

        foreach (var c in columns)
        {
            // A column whose object id matches no table row is skipped instead of raising an
            // error.
            if (!tableNames.TryGetValue(c.ObjectId, out var table))
            {
                continue;
            }

            // Precision and scale pass through ToByte, so values outside 0 to 255 arrive as null.
            builder.AddColumn(table, c.Name, c.Ordinal, c.DataType, c.CharacterLength, ToByte(c.NumericPrecision), ToByte(c.NumericScale), c.IsNullable, c.IsIdentity, c.IsComputed);
        }

        foreach (var k in keys)
        {
            if (!tableNames.TryGetValue(k.ObjectId, out var table))
            {
                continue;
            }

            // A row marked as primary key or unique constraint is passed as a constraint; a row
            // that is neither gets isConstraint false.
            builder.AddKeyColumn(table, k.Name, isPrimaryKey: k.IsPrimaryKey, isConstraint: k.IsPrimaryKey || k.IsUniqueConstraint, k.ColumnName, k.KeyOrdinal);
        }

        // Foreign keys are added by schema and table names taken straight from the row, without a
        // lookup in tableNames.
        foreach (var fk in foreignKeys)
        {
            builder.AddForeignKeyColumn(
                fk.Name,
                new TableName(fk.FromSchema, fk.FromTable),
                fk.FromColumn,
                new TableName(fk.ToSchema, fk.ToTable),
                fk.ToColumn,
                fk.Ordinal);
        }

        // Triggers on tables missing from the table set are ignored.
        foreach (var tr in triggers)
        {
            if (tableNames.TryGetValue(tr.ObjectId, out var table))
            {
                builder.AddTrigger(table, tr.Name, tr.IsDisabled);
            }
        }

        return builder.Build(database);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> SampleValuesAsync(ServerConnection connection, string database, TableName table, string column, int maxRows, CancellationToken cancellationToken = default)
    {
        // Zero or a negative count is rejected before any SQL is built.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRows);

        var quoted = PgIdentifier.Quote(column);
        // The ::text cast returns values of any column type as strings, NULLs are excluded, and
        // maxRows is sent as a parameter, not spliced into the text.
        var sql = $"SELECT DISTINCT {quoted}::text AS Value FROM {PgIdentifier.Quote(table)} WHERE {quoted} IS NOT NULL LIMIT @maxRows";

        await using var pg = PostgreSqlConnectionFactory.Create(connection, database);
        var values = await pg.QueryAsync<string>(new CommandDefinition(sql, new { maxRows }, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);

        return [.. values];
    }

    /// <inheritdoc />
    public async Task<long> CountRowsAsync(ServerConnection connection, string database, TableName table, CancellationToken cancellationToken = default)
    {
        await using var pg = PostgreSqlConnectionFactory.Create(connection, database);
        // count(*) yields a bigint, which is read as long; the table name is quoted before being
        // joined to the SQL.
        return await pg.ExecuteScalarAsync<long>(new CommandDefinition("SELECT count(*) FROM " + PgIdentifier.Quote(table), commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<object?[]> ReadRowsAsync(ServerConnection connection, string database, TableName table, IReadOnlyList<string> columns, IReadOnlyList<string> orderBy, int? maxRows = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(orderBy);

        // An empty column list is rejected because the SELECT list would otherwise be empty.
        if (columns.Count == 0)
        {
            throw new ArgumentException("At least one column is required.", nameof(columns));
        }

        // With no orderBy entries, no ORDER BY is emitted and row order is whatever the server
        // returns.
        var orderClause = orderBy.Count == 0 ? "" : " ORDER BY " + string.Join(", ", orderBy.Select(PgIdentifier.Quote));
        // Invariant culture keeps the number free of culture-specific formatting; null means no
        // LIMIT.
        var limitClause = maxRows is null ? "" : " LIMIT " + maxRows.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sql = $"SELECT {string.Join(", ", columns.Select(PgIdentifier.Quote))} FROM {PgIdentifier.Quote(table)}{orderClause}{limitClause}";

        await using var pg = PostgreSqlConnectionFactory.Create(connection, database);
        await pg.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = new NpgsqlCommand(sql, pg) { CommandTimeout = CommandTimeoutSeconds };
        // SequentialAccess requires fields to be read in ascending order, which the inner loop
        // does by index.
        await using var reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A new array is allocated per row because each yielded array is handed to the caller
            // and must not change afterwards.
            var row = new object?[columns.Count];
            for (var i = 0; i < row.Length; i++)
            {
                var value = reader.GetValue(i);
                // DBNull is turned into null so callers see plain nulls for SQL NULL.
                row[i] = value is DBNull ? null : value;
            }

            yield return row;
        }
    }

    /// <inheritdoc />
    public Task<DatabaseDetails> ReadDatabaseDetailsAsync(ServerConnection connection, string database, CancellationToken cancellationToken = default)
        => Task.FromResult(DatabaseDetails.None);

    /// <inheritdoc />
    public async Task<IDatabaseSession> OpenSessionAsync(ServerConnection connection, string database, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        // No using here: on success the open connection is owned by the returned session.
        var pg = PostgreSqlConnectionFactory.Create(connection, database);
        try
        {
            await pg.OpenAsync(cancellationToken).ConfigureAwait(false);
            return new PostgreSqlSession(pg, database, CommandTimeoutSeconds);
        }
        catch
        {
            // When opening fails, the connection is disposed here, since no session exists to own
            // it, and the original exception is rethrown.
            await pg.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns the value as a byte only in the range 0 to 255: 12 gives 12, while 300, -1 or null
    /// give null.
    /// </summary>
    private static byte? ToByte(int? value) => value is >= 0 and <= byte.MaxValue ? (byte)value.Value : null;

    /// <summary>
    /// IsAdmin and Collation are nullable, so the server query may return NULL for them.
    /// </summary>
    private sealed record ServerInfoRow(string Version, string? Collation, string? Login, bool? IsAdmin);

    /// <summary>
    /// SizeMb is nullable, so a database without a reported size still maps.
    /// </summary>
    private sealed record DatabaseRow(string Name, decimal? SizeMb, string State);

    /// <summary>
    /// ObjectId is the key used in tableNames to join column, key and trigger rows to their table.
    /// </summary>
    private sealed record TableRow(long ObjectId, string SchemaName, string TableName, long RowCountEstimate);

    private sealed record ColumnRow(long ObjectId, string Name, int Ordinal, string DataType, int? CharacterLength, int? NumericPrecision, int? NumericScale, bool IsNullable, bool IsIdentity, bool IsComputed);

    /// <summary>
    /// One row per key column; KeyOrdinal gives that column's position in the key.
    /// </summary>
    private sealed record KeyRow(long ObjectId, string Name, bool IsPrimaryKey, bool IsUniqueConstraint, string ColumnName, int KeyOrdinal);

    /// <summary>
    /// One row per column pair in a foreign key; Ordinal orders the pairs of a multi-column key.
    /// </summary>
    private sealed record ForeignKeyRow(long ForeignKeyId, string Name, string FromSchema, string FromTable, string FromColumn, string ToSchema, string ToTable, string ToColumn, int Ordinal);

    /// <summary>
    /// IsDisabled is passed on unchanged to AddTrigger.
    /// </summary>
    private sealed record TriggerRow(long ObjectId, string Name, bool IsDisabled);
}
