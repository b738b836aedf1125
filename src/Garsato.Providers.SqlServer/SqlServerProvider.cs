/*
 * Discovers SQL Server instances, databases and table schemas, and reads row samples, counts and
 * full row streams through Dapper and SqlClient. Server-level calls connect to master, while
 * schema, sampling, counting, reading and sessions connect to the named database. Each method
 * creates and disposes its own connection, except OpenSessionAsync, which hands the open
 * connection to the session it returns. Raw rows come back as private records, and several outputs
 * pass through two helpers. Utc turns DATETIME values into zero-offset instants, and
 * ToCharacterLength together with the type sets turns sys.columns sizes into character lengths.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using Garsato.Core.Schema;
using Garsato.Providers.Abstractions;
using Garsato.Core.Servers;

namespace Garsato.Providers.SqlServer;

/// <summary>
/// SQL Server discovery provider.
/// </summary>
public sealed class SqlServerProvider : IDatabaseProvider
{
    /// <summary>
    /// ListDatabasesAsync drops these names from its result, matching them without regard to case,
    /// so "MASTER" is filtered the same as "master".
    /// </summary>
    public static readonly IReadOnlySet<string> SystemDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "master", "model", "msdb", "tempdb", "distribution", "SSISDB"
    };

    /// <summary>
    /// Types whose byte length is twice their character length. ToCharacterLength halves their
    /// sizes.
    /// </summary>
    private static readonly HashSet<string> UnicodeTypes = new(StringComparer.OrdinalIgnoreCase) { "nchar", "nvarchar" };
    /// <summary>
    /// Only these types get a length from ToCharacterLength; every other type gets null.
    /// </summary>
    private static readonly HashSet<string> SizedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "char", "varchar", "nchar", "nvarchar", "binary", "varbinary"
    };
    /// <summary>
    /// Only these types keep precision and scale in ReadSchemaAsync; for all others both are passed
    /// as null.
    /// </summary>
    private static readonly HashSet<string> ExactNumericTypes = new(StringComparer.OrdinalIgnoreCase) { "decimal", "numeric" };

    public ProviderKind Kind => ProviderKind.SqlServer;

    /// <summary>
    /// Every query except the connection test passes this value as its timeout. Because it is
    /// init-only, it can be set only when the provider is constructed.
    /// </summary>
    public int CommandTimeoutSeconds { get; init; } = 600;

    // SizeMb is nullable so a NULL size_mb becomes null rather than throwing on conversion.
    private sealed record DatabaseRow(
        string Name,
        decimal? SizeMb,
        string State,
        DateTime? CreatedAt,
        string RecoveryModel,
        bool IsReadOnly,
        string UserAccess,
        bool IsCdcEnabled,
        bool IsReplicated);

    /// <summary>
    /// Reports a failed connection as a result value rather than an exception, but only for the
    /// three exception types in the filter; any other exception still propagates.
    /// </summary>
    public async Task<ConnectionTestResult> TestServerConnectionAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var sql = SqlServerConnectionFactory.Create(connection, "master");
            await sql.OpenAsync(cancellationToken).ConfigureAwait(false);

            var version = await sql.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) + N' ' + CAST(SERVERPROPERTY('Edition') AS nvarchar(128))",
                cancellationToken: cancellationToken)).ConfigureAwait(false);

            // If the concatenated property string comes back null, the version reported by the
            // driver is used instead.
            return ConnectionTestResult.Ok(version ?? sql.ServerVersion);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            return ConnectionTestResult.Failed(ex.Message);
        }
    }

    public async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default)
    {
        await using var sql = SqlServerConnectionFactory.Create(connection, "master");
        await sql.OpenAsync(cancellationToken).ConfigureAwait(false);

        var rows = await sql.QueryAsync<DatabaseRow>(new CommandDefinition(
            SqlResources.ListDatabases,
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Matching here is case-insensitive to agree with SystemDatabases. If the history returns
        // several rows for one name, the last row read wins.
        var restores = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var restoreRows = await sql.QueryAsync<RestoreRow>(new CommandDefinition(
                SqlResources.RestoreHistory,
                commandTimeout: CommandTimeoutSeconds,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            foreach (var row in restoreRows)
            {
                restores[row.Name] = row.LastRestoreAt;
            }
        }
        catch (SqlException)
        {
            // restore history is inaccessible for non-sysadmin logins: leave it null
        }

        // Databases with no restore entry, or all of them when the history query failed, get a
        // null LastRestoreAt, because GetValueOrDefault yields null.
        return [.. rows
            .Where(r => !SystemDatabases.Contains(r.Name))
            .Select(r => new DatabaseInfo(r.Name, r.SizeMb, r.State)
            {
                CreatedAt = Utc(r.CreatedAt),
                LastRestoreAt = Utc(restores.GetValueOrDefault(r.Name)),
                RecoveryModel = r.RecoveryModel,
                IsReadOnly = r.IsReadOnly,
                UserAccess = r.UserAccess,
                IsCdcEnabled = r.IsCdcEnabled,
                IsReplicated = r.IsReplicated
            })];
    }

    private sealed record RestoreRow(string Name, DateTime? LastRestoreAt);

    /// <summary>
    /// Dapper builds these row records through their constructors, so parameter names and types
    /// have to fit the columns the queries return.
    /// </summary>
    private sealed record ServerInfoRow(
        string ProductVersion,
        string ProductLevel,
        string Edition,
        string Collation,
        string Login,
        bool? IsAdmin);

    public async Task<ServerInfo> ReadServerInfoAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default)
    {
        // The connection is not opened here because Dapper opens a closed connection for the query
        // and closes it again afterwards.
        await using var sql = SqlServerConnectionFactory.Create(connection, "master");

        var info = await sql.QuerySingleAsync<ServerInfoRow>(new CommandDefinition(
            SqlResources.ServerInfo,
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // When ProductLevel is empty, Trim drops the dangling space, so "16.0.1000.6" plus ""
        // gives "16.0.1000.6" rather than a value ending in a blank.
        return new ServerInfo(
            ProductName(info.ProductVersion),
            (info.ProductVersion + " " + info.ProductLevel).Trim(),
            info.Edition,
            info.Collation,
            info.Login,
            info.IsAdmin);
    }

    // SERVERPROPERTY('ProductVersion') is the build number (16.0.x); the marketing year follows
    // from the major version, so map it.
    private static string ProductName(string version)
    {
        // Only the text before the first dot is parsed, with NumberStyles.None, so signs and
        // spaces are rejected. Any failure gives 0, which falls through to the plain name.
        var major = int.TryParse(
            version.Split('.')[0],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value) ? value : 0;

        // For example, "15.0.2000.5" yields major 15 and therefore "SQL Server 2019". A major
        // version not listed here, such as 10, gives only "SQL Server".
        var year = major switch
        {
            17 => "2025",
            16 => "2022",
            15 => "2019",
            14 => "2017",
            13 => "2016",
            12 => "2014",
            11 => "2012",
            _ => null
        };

        return year is null ? "SQL Server" : $"SQL Server {year}";
    }

    // Dapper materializes DATETIME columns as Kind=Unspecified. Mark them Utc
    // and surface them as zero-offset instants so consumers need no extra decoding.
    private sealed record BackupHistoryRow(DateTime? LastBackupAt, DateTime? LastRestoreAt, DateTime? RestoredFromBackupAt);

    /// <summary>
    /// SpecifyKind keeps the ticks unchanged and only relabels the value, so the resulting offset
    /// is zero. A null input stays null.
    /// </summary>
    private static DateTimeOffset? Utc(DateTime? value) =>
        value is { } utc
            ? new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
            : null;

    private sealed record TableRow(int ObjectId, string SchemaName, string TableName, long RowCountEstimate);

    /// <summary>
    /// MaxLengthBytes is the raw sys.columns byte size, which ToCharacterLength converts.
    /// </summary>
    private sealed record ColumnRow(
        int ObjectId,
        string Name,
        int Ordinal,
        string DataType,
        short MaxLengthBytes,
        byte Precision,
        byte Scale,
        bool IsNullable,
        bool IsIdentity,
        bool IsComputed);

    private sealed record KeyRow(
        int ObjectId,
        string Name,
        bool IsPrimaryKey,
        bool IsUniqueConstraint,
        string ColumnName,
        byte KeyOrdinal);

    private sealed record ForeignKeyRow(
        int ForeignKeyId,
        string Name,
        string FromSchema,
        string FromTable,
        string FromColumn,
        string ToSchema,
        string ToTable,
        string ToColumn,
        int Ordinal);

    private sealed record TriggerRow(int ObjectId, string Name, bool IsDisabled);

    private sealed record AlwaysEncryptedRow(
        int ObjectId,
        string ColumnName,
        string EncryptionType,
        string Algorithm,
        string ColumnKey,
        string MasterKey,
        string? KeyStore,
        string? KeyPath);

    /// <summary>
    /// Reads a whole database schema in a single round trip and assembles it through SchemaBuilder.
    /// </summary>
    public async Task<DatabaseSchema> ReadSchemaAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        await using var sql = SqlServerConnectionFactory.Create(connection, database);
        await sql.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The script returns six result sets, which have to be read in the same order they are
        // produced. Reading them in any other order would feed rows into the wrong record types.
        using var grid = await sql.QueryMultipleAsync(new CommandDefinition(
            SqlResources.ReadSchema,
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // Tables are indexed by object id before anything else is processed, so the later loops
        // can turn ids into names.
        var tables = (await grid.ReadAsync<TableRow>().ConfigureAwait(false)).ToList();
        var columns = await grid.ReadAsync<ColumnRow>().ConfigureAwait(false);
        var keys = await grid.ReadAsync<KeyRow>().ConfigureAwait(false);
        var foreignKeys = await grid.ReadAsync<ForeignKeyRow>().ConfigureAwait(false);
        var triggers = await grid.ReadAsync<TriggerRow>().ConfigureAwait(false);
        var alwaysEncrypted = await grid.ReadAsync<AlwaysEncryptedRow>().ConfigureAwait(false);

        var builder = new SchemaBuilder();
        var tableIndex = new Dictionary<int, TableName>();

        foreach (var table in tables)
        {
            var name = new TableName(table.SchemaName, table.TableName);
            tableIndex[table.ObjectId] = name;
            builder.AddTable(name, table.RowCountEstimate);
        }

        foreach (var column in columns)
        {
            // A row whose object id belongs to no listed table is skipped rather than failing the
            // whole read.
            if (!tableIndex.TryGetValue(column.ObjectId, out var name))
            {
                continue;
            }

            // For example, an nvarchar(50) column with 100 bytes gets length 50 and null precision
            // and scale, while a decimal(18,2) column gets precision 18, scale 2 and a null
            // length.
            builder.AddColumn(
                name,
                column.Name,
                column.Ordinal,
                column.DataType,
                ToCharacterLength(column.DataType, column.MaxLengthBytes),
                ExactNumericTypes.Contains(column.DataType) ? column.Precision : null,
                ExactNumericTypes.Contains(column.DataType) ? column.Scale : null,
                column.IsNullable,
                column.IsIdentity,
                column.IsComputed);
        }

        // the cursor orders keys by (constraint, position), so each constraint's columns arrive in order
        foreach (var key in keys)
        {
            if (!tableIndex.TryGetValue(key.ObjectId, out var name))
            {
                continue;
            }

            // A primary key also counts as unique, so the flag is true for both primary keys and
            // unique constraints.
            builder.AddKeyColumn(
                name,
                key.Name,
                key.IsPrimaryKey,
                key.IsPrimaryKey || key.IsUniqueConstraint,
                key.ColumnName,
                key.KeyOrdinal);
        }

        // Foreign keys carry schema and table names directly, so unlike the other sets they bypass
        // the tableIndex lookup.
        foreach (var foreignKey in foreignKeys)
        {
            builder.AddForeignKeyColumn(
                foreignKey.Name,
                new TableName(foreignKey.FromSchema, foreignKey.FromTable),
                foreignKey.FromColumn,
                new TableName(foreignKey.ToSchema, foreignKey.ToTable),
                foreignKey.ToColumn,
                foreignKey.Ordinal);
        }

        foreach (var trigger in triggers)
        {
            if (tableIndex.TryGetValue(trigger.ObjectId, out var name))
            {
                builder.AddTrigger(name, trigger.Name, trigger.IsDisabled);
            }
        }

        // Rows for tables outside the index are ignored. Other rows attach encryption details to a
        // column by its name.
        foreach (var column in alwaysEncrypted)
        {
            if (tableIndex.TryGetValue(column.ObjectId, out var name))
            {
                builder.SetAlwaysEncrypted(
                    name,
                    column.ColumnName,
                    new AlwaysEncryptedInfo(
                        column.EncryptionType,
                        column.Algorithm,
                        column.ColumnKey,
                        column.MasterKey,
                        column.KeyStore,
                        column.KeyPath));
            }
        }

        return builder.Build(database);
    }

    /// <summary>
    /// Returns up to maxRows distinct, non-null values of one column, each converted to text.
    /// </summary>
    public async Task<IReadOnlyList<string>> SampleValuesAsync(
        ServerConnection connection,
        string database,
        TableName table,
        string column,
        int maxRows,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative values are rejected before any connection is made.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRows);

        // Identifiers are quoted and embedded in the SQL text, while the row limit travels as the
        // @maxRows parameter.
        var quoted = SqlIdentifier.Quote(column);

        // casting the value keeps the returned data a string for every column type
        var sql = $"SELECT DISTINCT TOP (@maxRows) CONVERT(nvarchar(4000), {quoted}) AS Value " +
                  $"FROM {SqlIdentifier.Quote(table)} WHERE {quoted} IS NOT NULL";

        // As in ReadServerInfoAsync, the connection is left closed so that Dapper opens it for the
        // query.
        await using var sqlConnection = SqlServerConnectionFactory.Create(connection, database);

        var values = await sqlConnection.QueryAsync<string>(new CommandDefinition(
            sql,
            new { maxRows },
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        return [.. values];
    }

    /// <summary>
    /// COUNT_BIG returns bigint, which matches the long result even for tables with more rows than
    /// an int can hold.
    /// </summary>
    public async Task<long> CountRowsAsync(
        ServerConnection connection,
        string database,
        TableName table,
        CancellationToken cancellationToken = default)
    {
        await using var sql = SqlServerConnectionFactory.Create(connection, database);
        return await sql.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT_BIG(*) FROM " + SqlIdentifier.Quote(table),
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// This is an async iterator, so the argument checks and the query run only when enumeration
    /// starts, not when the method is called. The token supplied through WithCancellation reaches
    /// the body because of the attribute.
    /// </summary>
    public async IAsyncEnumerable<object?[]> ReadRowsAsync(
        ServerConnection connection,
        string database,
        TableName table,
        IReadOnlyList<string> columns,
        IReadOnlyList<string> orderBy,
        int? maxRows = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(orderBy);

        if (columns.Count == 0)
        {
            throw new ArgumentException("At least one column is required.", nameof(columns));
        }

        var selected = string.Join(", ", columns.Select(SqlIdentifier.Quote));
        // The limit is formatted into the SQL with the invariant culture rather than bound as a
        // parameter. A null limit omits TOP entirely.
        var top = maxRows is null ? "" : $"TOP ({maxRows.Value.ToString(CultureInfo.InvariantCulture)}) ";
        // With an empty orderBy, no ORDER BY clause is added, so the order in which rows arrive is
        // left to the server.
        var order = orderBy.Count == 0
            ? ""
            : " ORDER BY " + string.Join(", ", orderBy.Select(SqlIdentifier.Quote));

        var sql = $"SELECT {top}{selected} FROM {SqlIdentifier.Quote(table)}{order}";

        await using var sqlConnection = SqlServerConnectionFactory.Create(connection, database);
        await sqlConnection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = new SqlCommand(sql, sqlConnection) { CommandTimeout = CommandTimeoutSeconds };

        // With SequentialAccess, the fields of each row have to be read in ascending ordinal
        // order. The loop below does this by walking i from 0 upward.
        await using var reader = await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SequentialAccess,
            cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A fresh array is built for each row, so a caller can keep earlier rows while reading
            // on. DBNull becomes null in the array.
            var values = new object?[columns.Count];
            for (var i = 0; i < values.Length; i++)
            {
                var value = reader.GetValue(i);
                values[i] = value is DBNull ? null : value;
            }

            yield return values;
        }
    }

    /// <summary>
    /// The caller owns the returned session and its connection; nothing here disposes them on
    /// success.
    /// </summary>
    public async Task<IDatabaseSession> OpenSessionAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        // The connection is not wrapped in a using block because ownership passes to
        // SqlServerSession once it opens successfully.
        var sql = SqlServerConnectionFactory.Create(connection, database);

        try
        {
            await sql.OpenAsync(cancellationToken).ConfigureAwait(false);
            return new SqlServerSession(sql, database, CommandTimeoutSeconds);
        }
        catch
        {
            // If opening fails or is cancelled, the connection is disposed before the exception is
            // rethrown.
            await sql.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // sys.columns reports max_length in bytes; character types report it in characters,
    // and -1 marks a (max) column.
    private static int? ToCharacterLength(string dataType, short maxLengthBytes)
    {
        // For example, varchar(max) gives -1, nvarchar(20) gives 40 bytes halved to 20,
        // varchar(20) stays 20, and int gives null.
        if (!SizedTypes.Contains(dataType))
        {
            return null;
        }

        if (maxLengthBytes == -1)
        {
            return -1;
        }

        return UnicodeTypes.Contains(dataType) ? maxLengthBytes / 2 : maxLengthBytes;
    }

    /// <summary>
    /// Reads a database's creation time and its backup and restore recency, querying from master
    /// with the database name passed as a parameter.
    /// </summary>
    public async Task<DatabaseDetails> ReadDatabaseDetailsAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        // sys.databases needs only VIEW ANY DATABASE; a user database is not itself visible from another
        // database for a non-sysadmin login (its metadata database check hides it)
        await using var sql = SqlServerConnectionFactory.Create(connection, "master");
        await sql.OpenAsync(cancellationToken).ConfigureAwait(false);

        // ExecuteScalar gives null when no database matches the name, so createdAt stays null
        // rather than throwing.
        var createdAt = await sql.ExecuteScalarAsync<DateTime?>(new CommandDefinition(
            SqlResources.DatabaseDetails,
            new { name = database },
            commandTimeout: CommandTimeoutSeconds,
            cancellationToken: cancellationToken)).ConfigureAwait(false);

        // This stays null when no history row exists or when the query fails, and all three
        // recency values are then reported as null.
        BackupHistoryRow? history = null;
        try
        {
            // QuerySingleOrDefault yields null for zero rows but throws if the query returns more
            // than one row.
            history = await sql.QuerySingleOrDefaultAsync<BackupHistoryRow>(new CommandDefinition(
                SqlResources.BackupHistory,
                new { name = database },
                commandTimeout: CommandTimeoutSeconds,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (SqlException)
        {
            // backup/restore history is inaccessible for non-sysadmin logins: report the recency as unknown
        }

        // Each timestamp passes through Utc, so every null input stays null and every other value
        // becomes a zero-offset instant.
        return new DatabaseDetails(Utc(createdAt), Utc(history?.LastBackupAt), Utc(history?.LastRestoreAt), Utc(history?.RestoredFromBackupAt));
    }
}
