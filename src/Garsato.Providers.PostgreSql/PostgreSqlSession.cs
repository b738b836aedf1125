/*
 * Wraps one open PostgreSQL connection and runs every kind of statement the session offers on it:
 * binary COPY bulk loads, parameterised batches in their own transaction, and trigger and
 * temp-table DDL. Map tables are temp tables, and PostgreSQL keeps those per connection. The calls
 * that create, fill and read a map table must therefore all go through the same session. All
 * commands share the one connection and the one timeout, and DisposeAsync releases the connection.
 */
using System.Data;
using Dapper;
using Npgsql;
using Garsato.Core.Schema;
using Garsato.Providers.Abstractions;

namespace Garsato.Providers.PostgreSql;

/// <summary>Implements <see cref="IDatabaseSession" /> on top of an open PostgreSQL connection.</summary>
internal sealed class PostgreSqlSession : IDatabaseSession
{
    /// <summary>
    /// Owned by the session: every command runs on it and DisposeAsync disposes it.
    /// </summary>
    private NpgsqlConnection _connection;
    /// <summary>
    /// Used for every command and for the COPY importer, so a long load is bounded like any single
    /// statement.
    /// </summary>
    private readonly int _commandTimeoutSeconds;

    public PostgreSqlSession(NpgsqlConnection connection, string database, int commandTimeoutSeconds)
    {
        _connection = connection;
        _commandTimeoutSeconds = commandTimeoutSeconds;
        Database = database;
    }

    public string Database { get; }

    /// <summary>Binary COPY with the columns' own PostgreSQL types.</summary>
    public async Task<long> BulkLoadAsync(BulkLoadRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Rejected before any query runs, since COPY with an empty column list cannot be built.
        if (request.Columns.Count == 0) throw new ArgumentException("At least one column is required.", nameof(request));

        // The binary format needs each value written with its PostgreSQL type. types[i] lines up
        // with request.Columns[i] and so with row[i].
        var types = await ColumnTypesAsync(request.Table, request.Columns, cancellationToken).ConfigureAwait(false);

        var columnList = string.Join(", ", request.Columns.Select(PgIdentifier.Quote));
        var sql = $"COPY {PgIdentifier.QuoteTableReference(request.Table)} ({columnList}) "
                  + "FROM STDIN (FORMAT BINARY)";

        // While the importer is open the connection is busy with COPY, so no other command may run
        // on it until the importer is disposed.
        var importer = await _connection.BeginBinaryImportAsync(sql, cancellationToken).ConfigureAwait(false);
        await using (importer)
        {
            importer.Timeout = TimeSpan.FromSeconds(_commandTimeoutSeconds);
            foreach (var row in request.Rows)
            {
                // Throwing here disposes the importer without CompleteAsync, so Npgsql cancels the
                // COPY and none of the rows already sent are kept.
                if (row.Length != request.Columns.Count)
                {
                    throw new ArgumentException(
                        $"Row has {row.Length} values but {request.Columns.Count} columns were declared.", nameof(request));
                }

                await importer.StartRowAsync(cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < row.Length; i++)
                {
                    var value = row[i];
                    // A null has no type to write with, so it goes out as a database NULL whatever
                    // the column type.
                    if (value is null)
                    {
                        await importer.WriteNullAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await importer.WriteAsync(value, types[i], cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // CompleteAsync ends the COPY and reports the rows written as an unsigned count, cast
            // here to the interface's long.
            return (long)await importer.CompleteAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<int> ExecuteBatchAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        var dynamic = new DynamicParameters();
        if (parameters is not null)
        {
            // Keys become Dapper parameter names, e.g. the key "batch" binds @batch in the SQL.
            foreach (var (name, value) in parameters) dynamic.Add(name, value);
        }

        // Each batch gets its own transaction, so callers that split work into batches commit each
        // one on its own.
        var transaction = await _connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using (transaction)
        {
            try
            {
                var affected = await _connection.ExecuteAsync(new CommandDefinition(
                    sql, dynamic, transaction, commandTimeout: _commandTimeoutSeconds,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return affected;
            }
            catch (Exception)
            {
                // A failed batch must roll back: it leaves either all its rows or none.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                // Rethrowing keeps the original exception and stack after the rollback.
                throw;
            }
        }
    }

    /// <summary>
    /// USER covers only user-defined triggers. Internally generated constraint triggers, such as
    /// those of foreign keys, stay enabled.
    /// </summary>
    public Task DisableTriggersAsync(TableName table, CancellationToken cancellationToken = default)
        => ExecuteDdlAsync($"ALTER TABLE {PgIdentifier.Quote(table)} DISABLE TRIGGER USER", cancellationToken);

    public Task EnableTriggersAsync(TableName table, CancellationToken cancellationToken = default)
        => ExecuteDdlAsync($"ALTER TABLE {PgIdentifier.Quote(table)} ENABLE TRIGGER USER", cancellationToken);

    /// <summary>
    /// Targets one named trigger. The name is quoted like any identifier, so it must match the
    /// catalog spelling exactly.
    /// </summary>
    public Task DisableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default)
        => ExecuteDdlAsync(
            $"ALTER TABLE {PgIdentifier.Quote(table)} DISABLE TRIGGER {PgIdentifier.Quote(trigger)}", cancellationToken);

    public Task EnableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default)
        => ExecuteDdlAsync(
            $"ALTER TABLE {PgIdentifier.Quote(table)} ENABLE TRIGGER {PgIdentifier.Quote(trigger)}", cancellationToken);

    /// <summary>
    /// Renames columns by position: keyColumns[0] becomes MapTable.KeyColumn(0), valueColumns[0]
    /// becomes MapTable.ValueColumn(0), and so on. It adds an integer batch column whose 0 only
    /// fixes its type. UpdateFromMapAsync relies on these same positions.
    /// </summary>
    public Task CreateMapTableAsync(string mapTable, TableName source, IReadOnlyList<string> keyColumns,
        IReadOnlyList<string> valueColumns, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyColumns);
        ArgumentNullException.ThrowIfNull(valueColumns);

        var columns = string.Join(", ", keyColumns
            .Select((c, i) => $"{PgIdentifier.Quote(c)} AS {PgIdentifier.Quote(MapTable.KeyColumn(i))}")
            .Concat(valueColumns.Select((c, i) => $"{PgIdentifier.Quote(c)} AS {PgIdentifier.Quote(MapTable.ValueColumn(i))}"))
            .Append($"0::integer AS {PgIdentifier.Quote(MapTable.BatchColumn)}"));

        // WITH NO DATA copies the schema of SOURCE's key and value columns only - no rows are read.
        var sql = $"CREATE TEMP TABLE {PgIdentifier.QuoteTableReference(mapTable)} AS SELECT {columns} FROM {PgIdentifier.Quote(source)} WITH NO DATA";
        // Runs as plain DDL outside any transaction.
        return ExecuteDdlAsync(sql, cancellationToken);
    }

    /// <summary>
    /// keyColumns and valueColumns must be in the same order as in CreateMapTableAsync, since map
    /// columns are found by index. Only map rows tagged with batch apply. For example, batch 3
    /// updates only target rows joined to map rows whose batch column is 3, and it commits alone
    /// through ExecuteBatchAsync.
    /// </summary>
    public Task<int> UpdateFromMapAsync(TableName table, string mapTable, IReadOnlyList<string> keyColumns,
        IReadOnlyList<string> valueColumns, int batch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyColumns);
        ArgumentNullException.ThrowIfNull(valueColumns);

        var sets = string.Join(", ", valueColumns.Select((c, i) =>
            $"{PgIdentifier.Quote(c)} = m.{PgIdentifier.Quote(MapTable.ValueColumn(i))}"));
        var keyMatch = string.Join(" AND ", keyColumns.Select((c, i) =>
            $"t.{PgIdentifier.Quote(c)} = m.{PgIdentifier.Quote(MapTable.KeyColumn(i))}"));

        var sql = $"UPDATE {PgIdentifier.Quote(table)} AS t SET {sets} "
                  + $"FROM {PgIdentifier.QuoteTableReference(mapTable)} AS m "
                  + $"WHERE {keyMatch} AND m.{PgIdentifier.Quote(MapTable.BatchColumn)} = @batch";

        return ExecuteBatchAsync(sql, new Dictionary<string, object?> { ["batch"] = batch }, cancellationToken);
    }

    /// <summary>
    /// Both columns are NOT NULL, so every entry pairs a real old value with a real new one.
    /// </summary>
    public Task CreateTextMapTableAsync(string mapTable, CancellationToken cancellationToken = default)
        => ExecuteDdlAsync(
            $"CREATE TEMP TABLE {PgIdentifier.QuoteTableReference(mapTable)} " +
            $"({PgIdentifier.Quote(MapTable.OldValueColumn)} text NOT NULL, {PgIdentifier.Quote(MapTable.NewValueColumn)} text NOT NULL)",
            cancellationToken);

    /// <summary>
    /// Matching is case-insensitive and casts the column to text first. A stored 'ABC' matches an
    /// old value of 'abc' and is replaced by the new value exactly as written.
    /// </summary>
    public Task<int> UpdateTextReferencesAsync(TableName table, string column, string mapTable,
        CancellationToken cancellationToken = default)
    {
        var col = PgIdentifier.Quote(column);
        var sql = $"UPDATE {PgIdentifier.Quote(table)} AS t SET {col} = m.{PgIdentifier.Quote(MapTable.NewValueColumn)} "
                  + $"FROM {PgIdentifier.QuoteTableReference(mapTable)} AS m WHERE lower(t.{col}::text) = lower(m.{PgIdentifier.Quote(MapTable.OldValueColumn)})";
        return ExecuteBatchAsync(sql, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Runs through ExecuteBatchAsync, so it is committed in its own transaction, and its count is
    /// dropped.
    /// </summary>
    public Task TruncateTableAsync(TableName table, CancellationToken cancellationToken = default)
        => ExecuteBatchAsync($"TRUNCATE TABLE {PgIdentifier.Quote(table)}", cancellationToken: cancellationToken);

    /// <summary>
    /// Deletes at most batchSize rows per call and returns how many went. Repeated calls empty the
    /// table in steps: 10,500 rows with batchSize 5000 give 5000, 5000, 500, then 0. tableoid is
    /// paired with ctid because a ctid is unique only within one physical table.
    /// </summary>
    public Task<int> DeleteBatchAsync(TableName table, int batchSize, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);

        var qualified = PgIdentifier.Quote(table);
        var sql = $"DELETE FROM {qualified} WHERE (tableoid, ctid) IN " +
                  $"(SELECT tableoid, ctid FROM {qualified} LIMIT @batchSize)";

        return ExecuteBatchAsync(sql, new Dictionary<string, object?> { ["batchSize"] = batchSize }, cancellationToken);
    }

    /// <summary>
    /// Disposing ends the session, so nothing may be called on it afterwards.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    /// <summary>
    /// No transaction and no affected-row count: DDL and other statements whose count is not needed
    /// go through here.
    /// </summary>
    private Task ExecuteDdlAsync(string sql, CancellationToken cancellationToken) =>
        _connection.ExecuteAsync(new CommandDefinition(sql, commandTimeout: _commandTimeoutSeconds,
            cancellationToken: cancellationToken));

    /// <summary>
    /// Column types for <c>COPY</c>, resolved with the already-quoted table name as a bound parameter:
    /// it costs one cast and never lets user input become syntax.
    /// </summary>
    private async Task<string[]> ColumnTypesAsync(string table, IReadOnlyList<string> columns, CancellationToken cancellationToken)
    {
        // For a domain column the base type is reported, so the binary writer sends the underlying
        // type. attnum > 0 skips system columns, and attisdropped skips dropped ones. The regclass
        // cast raises an error if the table does not resolve.
        const string sql = """
            SELECT a.attname, format_type(CASE WHEN t.typtype = 'd' THEN t.typbasetype ELSE a.atttypid END, NULL)
            FROM pg_attribute a
            JOIN pg_type t ON t.oid = a.atttypid
            WHERE a.attrelid = @table::regclass AND a.attnum > 0 AND NOT a.attisdropped
            """;

        var rows = await _connection.QueryAsync<(string Name, string Type)>(new CommandDefinition(
            sql, new { table = PgIdentifier.QuoteTableReference(table) }, commandTimeout: _commandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Ordinal lookup means names must match the catalog case exactly: "Id" does not find a
        // column stored as "id", and the call then throws below.
        var byName = rows.ToDictionary(r => r.Name, r => r.Type, StringComparer.Ordinal);
        // The result follows the order of columns, not catalog order. Any requested column missing
        // from the table stops the load before COPY begins.
        return columns.Select(c => byName.TryGetValue(c, out var type)
            ? type
            : throw new InvalidOperationException($"Column '{c}' not found in table {table}.")).ToArray();
    }
}
