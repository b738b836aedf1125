/*
 * Implements a database session for SQL Server over one shared connection and command timeout. It
 * bulk-loads rows through SqlBulkCopy, runs parameterized statements inside their own transaction,
 * switches triggers on and off, and builds and applies map tables. Map tables come from
 * CreateMapTableAsync or CreateTextMapTableAsync and must exist before the matching update method
 * reads them. Updates, truncation and deletes go through ExecuteBatchAsync and so commit or roll
 * back as a unit. Trigger changes and table creation go through ExecuteDdlAsync, which opens no
 * transaction. Disposing the session disposes the connection.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using Garsato.Core.Schema;
using Garsato.Providers.Abstractions;

namespace Garsato.Providers.SqlServer;

internal sealed class SqlServerSession : IDatabaseSession
{
    /// <summary>
    /// Every operation runs on this connection, which the session owns and closes in DisposeAsync.
    /// </summary>
    private SqlConnection _connection;
    /// <summary>
    /// Used as the timeout for every command and as the bulk copy timeout.
    /// </summary>
    private int _commandTimeoutSeconds;

    public SqlServerSession(SqlConnection connection, string database, int commandTimeoutSeconds)
    {
        _connection = connection;
        _commandTimeoutSeconds = commandTimeoutSeconds;
        Database = database;
    }

    public string Database { get; }

    // SqlBulkCopy chunks: bounds the in-memory buffer regardless of table size and gives
    // a natural cancellation checkpoint between chunks.
    private const int BulkChunkSize = 10_000;

    /// <summary>
    /// Buffers rows in a DataTable and flushes it each time it reaches BulkChunkSize rows, then
    /// once more at the end. Returns the number of rows sent: 25,000 rows go out as 10,000, 10,000
    /// and 5,000 for a total of 25,000. No transaction is used, so chunks flushed before a bad row
    /// are already on the server when the exception is thrown.
    /// </summary>
    public async Task<long> BulkLoadAsync(BulkLoadRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Columns.Count == 0)
        {
            throw new ArgumentException("At least one column is required.", nameof(request));
        }

        using var bulk = new SqlBulkCopy(_connection)
        {
            DestinationTableName = SqlIdentifier.QuoteTableReference(request.Table),
            BulkCopyTimeout = _commandTimeoutSeconds,
            BatchSize = BulkChunkSize,
        };
        foreach (var column in request.Columns)
        {
            // Columns are mapped by name, so destination column order does not matter, but each
            // name must exist in the destination table.
            bulk.ColumnMappings.Add(column, column);
        }

        var buffer = new DataTable();
        try
        {
        foreach (var column in request.Columns)
        {
            // Object-typed columns accept any value and leave type conversion to SqlBulkCopy.
            buffer.Columns.Add(column, typeof(object));
        }

        long total = 0;
        foreach (var row in request.Rows)
        {
            if (row.Length != request.Columns.Count)
            {
                throw new ArgumentException(
                    $"Row has {row.Length} values but {request.Columns.Count} columns were declared.",
                    nameof(request));
            }

            // A null value becomes DBNull.Value, which is how DataTable represents SQL NULL.
            buffer.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            if (buffer.Rows.Count >= BulkChunkSize)
            {
                total += await FlushAsync(bulk, buffer, cancellationToken).ConfigureAwait(false);
            }
        }

        // Sends the remainder. If the row count is zero or an exact multiple of the chunk size,
        // the buffer is empty and FlushAsync makes no round trip.
        total += await FlushAsync(bulk, buffer, cancellationToken).ConfigureAwait(false);
        return total;
        }
        finally
        {
            buffer.Dispose();
        }
    }

    /// <summary>
    /// Copies the parameters into Dapper's DynamicParameters and runs the SQL in a new transaction.
    /// It commits and returns the affected-row count that ExecuteAsync reports. Any failure,
    /// including cancellation, rolls the transaction back.
    /// </summary>
    public async Task<int> ExecuteBatchAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        var args = new DynamicParameters();
        if (parameters is not null)
        {
            foreach (var (name, value) in parameters)
            {
                args.Add(name, value);
            }
        }

        // Explicit transaction, not an ambient TransactionScope.
        await using var transaction = await _connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            var affected = await _connection.ExecuteAsync(new CommandDefinition(
                    sql, args, transaction, _commandTimeoutSeconds, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return affected;
        }
        catch
        {
            // The rollback uses CancellationToken.None so that an already-cancelled token cannot
            // stop it. The original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public Task DisableTriggersAsync(TableName table, CancellationToken cancellationToken = default) =>
        ExecuteDdlAsync($"DISABLE TRIGGER ALL ON {SqlIdentifier.Quote(table)}", cancellationToken);

    public Task EnableTriggersAsync(TableName table, CancellationToken cancellationToken = default) =>
        ExecuteDdlAsync($"ENABLE TRIGGER ALL ON {SqlIdentifier.Quote(table)}", cancellationToken);

    /// <summary>
    /// The trigger name is qualified with the table's schema.
    /// </summary>
    public Task DisableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default) =>
        ExecuteDdlAsync(
            $"DISABLE TRIGGER {SqlIdentifier.Quote(table.Schema)}.{SqlIdentifier.Quote(trigger)} ON {SqlIdentifier.Quote(table)}",
            cancellationToken);

    public Task EnableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default) =>
        ExecuteDdlAsync(
            $"ENABLE TRIGGER {SqlIdentifier.Quote(table.Schema)}.{SqlIdentifier.Quote(trigger)} ON {SqlIdentifier.Quote(table)}",
            cancellationToken);

    /// <summary>
    /// Creates an empty map table whose column types match the source. Key columns are renamed
    /// positionally to MapTable.KeyColumn(i) and value columns to MapTable.ValueColumn(i), and an
    /// int batch column is added with the value 0. For example, keys [Id] and values [Code] give Id
    /// AS KeyColumn(0), Code AS ValueColumn(0) and CAST(0 AS int) AS the batch column.
    /// </summary>
    public Task CreateMapTableAsync(
        string mapTable,
        TableName source,
        IReadOnlyList<string> keyColumns,
        IReadOnlyList<string> valueColumns,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyColumns);
        ArgumentNullException.ThrowIfNull(valueColumns);

        var selects = string.Join(", ", keyColumns
            .Select((c, i) => SqlIdentifier.Quote(c) + " AS " + SqlIdentifier.Quote(MapTable.KeyColumn(i)))
            .Concat(valueColumns
                .Select((c, i) => SqlIdentifier.Quote(c) + " AS " + SqlIdentifier.Quote(MapTable.ValueColumn(i))))
            .Append("CAST(0 AS int) AS " + SqlIdentifier.Quote(MapTable.BatchColumn)));

        var quotedSource = SqlIdentifier.Quote(source);
        // WHERE 1 = 0 copies no rows. The UNION ALL stops SQL Server from carrying an IDENTITY
        // property into the new table, so the copied key columns can take explicit values.
        var sql = $"SELECT {selects} INTO {SqlIdentifier.QuoteTableReference(mapTable)} FROM {quotedSource} WHERE 1 = 0 " +
                  $"UNION ALL SELECT {selects} FROM {quotedSource} WHERE 1 = 0";
        return ExecuteDdlAsync(sql, cancellationToken);
    }

    /// <summary>
    /// Joins the table to the map table on key columns paired by position and copies the value
    /// columns across. Only map rows whose batch column equals batch are used. Both column lists
    /// must be in the same order as when the map table was created. The statement runs through
    /// ExecuteBatchAsync, so it is transactional.
    /// </summary>
    public Task<int> UpdateFromMapAsync(
        TableName table,
        string mapTable,
        IReadOnlyList<string> keyColumns,
        IReadOnlyList<string> valueColumns,
        int batch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyColumns);
        ArgumentNullException.ThrowIfNull(valueColumns);

        var sets = string.Join(", ", valueColumns.Select((c, i) => $"t.{SqlIdentifier.Quote(c)} = m.{SqlIdentifier.Quote(MapTable.ValueColumn(i))}"));
        var joins = string.Join(" AND ", keyColumns.Select((c, i) => $"t.{SqlIdentifier.Quote(c)} = m.{SqlIdentifier.Quote(MapTable.KeyColumn(i))}"));
        var sql = $"UPDATE t SET {sets} FROM {SqlIdentifier.Quote(table)} AS t " +
                  $"INNER JOIN {SqlIdentifier.QuoteTableReference(mapTable)} AS m ON {joins} " +
                  $"WHERE m.{SqlIdentifier.Quote(MapTable.BatchColumn)} = @batch";
        return ExecuteBatchAsync(sql, new Dictionary<string, object?> { ["batch"] = batch }, cancellationToken);
    }

    /// <summary>
    /// Both columns are NOT NULL nvarchar(4000) in the database default collation, so the old value
    /// and new value are always present.
    /// </summary>
    public Task CreateTextMapTableAsync(string mapTable, CancellationToken cancellationToken = default)
    {
        var sql = $"CREATE TABLE {SqlIdentifier.QuoteTableReference(mapTable)} (" +
                  $"{SqlIdentifier.Quote(MapTable.OldValueColumn)} nvarchar(4000) COLLATE DATABASE_DEFAULT NOT NULL, " +
                  $"{SqlIdentifier.Quote(MapTable.NewValueColumn)} nvarchar(4000) COLLATE DATABASE_DEFAULT NOT NULL)";
        return ExecuteDdlAsync(sql, cancellationToken);
    }

    public Task<int> UpdateTextReferencesAsync(
        TableName table,
        string column,
        string mapTable,
        CancellationToken cancellationToken = default)
    {
        var col = SqlIdentifier.Quote(column);
        // Applying COLLATE DATABASE_DEFAULT to the target column makes the join compare values in
        // the map table's collation. This avoids a collation conflict when the column uses a
        // different collation.
        var sql = $"UPDATE t SET t.{col} = m.{SqlIdentifier.Quote(MapTable.NewValueColumn)} FROM {SqlIdentifier.Quote(table)} AS t " +
                  $"INNER JOIN {SqlIdentifier.QuoteTableReference(mapTable)} AS m ON t.{col} COLLATE DATABASE_DEFAULT = m.{SqlIdentifier.Quote(MapTable.OldValueColumn)}";
        return ExecuteBatchAsync(sql, null, cancellationToken);
    }

    public Task TruncateTableAsync(TableName table, CancellationToken cancellationToken = default) =>
        ExecuteBatchAsync($"TRUNCATE TABLE {SqlIdentifier.Quote(table)}", null, cancellationToken);

    /// <summary>
    /// Deletes at most batchSize rows, chosen in no particular order, each call in its own
    /// transaction, and returns how many were removed. Zero means the table had no rows left.
    /// </summary>
    public Task<int> DeleteBatchAsync(TableName table, int batchSize, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);
        return ExecuteBatchAsync($"DELETE TOP (@batchSize) FROM {SqlIdentifier.Quote(table)}",
            new Dictionary<string, object?> { ["batchSize"] = batchSize }, cancellationToken);
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    /// <summary>
    /// Runs without a transaction, and the affected-row count is discarded.
    /// </summary>
    private Task ExecuteDdlAsync(string sql, CancellationToken cancellationToken) =>
        _connection.ExecuteAsync(new CommandDefinition(sql, commandTimeout: _commandTimeoutSeconds, cancellationToken: cancellationToken));

    /// <summary>
    /// Writes the buffered rows and then clears the buffer so the same DataTable is reused for the
    /// next chunk. The count is taken before Clear, because Clear resets it to zero.
    /// </summary>
    private static async Task<long> FlushAsync(SqlBulkCopy bulk, DataTable buffer, CancellationToken cancellationToken)
    {
        if (buffer.Rows.Count == 0)
        {
            return 0;
        }

        var count = buffer.Rows.Count;
        await bulk.WriteToServerAsync(buffer, cancellationToken).ConfigureAwait(false);
        buffer.Clear();
        return count;
    }
}
