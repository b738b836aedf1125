/*
 * Declares what every backend must offer: each call receives the ServerConnection and, where
 * needed, a database name, instead of binding them at construction. Read calls return server
 * metadata, schema, sample values, row counts and rows. OpenSessionAsync hands over a per-database
 * IDatabaseSession for migration work.
 */
using Garsato.Core.Schema;
using Garsato.Core.Servers;

namespace Garsato.Providers.Abstractions;

/// <summary>
/// Provider-agnostic surface for a server backend. Two tiers:
/// <list type="bullet">
///   <item>Read API — server info, databases, schema, sample values and rows.</item>
///   <item>Migration API — a per-database <see cref="IDatabaseSession"/>.</item>
/// </list>
/// </summary>
public interface IDatabaseProvider
{
    /// <summary>
    /// Same enum that ServerConnection.Provider reads from the server definition.
    /// </summary>
    ProviderKind Kind { get; }

    Task<ConnectionTestResult> TestServerConnectionAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default);

    Task<ServerInfo> ReadServerInfoAsync(
        ServerConnection connection,
        CancellationToken cancellationToken = default);

    Task<DatabaseSchema> ReadSchemaAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default);

    Task<DatabaseDetails> ReadDatabaseDetailsAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Values come back as strings whatever the column's type.
    /// </summary>
    Task<IReadOnlyList<string>> SampleValuesAsync(
        ServerConnection connection,
        string database,
        TableName table,
        string column,
        int maxRows,
        CancellationToken cancellationToken = default);

    Task<long> CountRowsAsync(
        ServerConnection connection,
        string database,
        TableName table,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams rows as an async sequence, so callers can process a large table without holding it
    /// all at once; orderBy lists column names, and maxRows defaults to null.
    /// </summary>
    IAsyncEnumerable<object?[]> ReadRowsAsync(
        ServerConnection connection,
        string database,
        TableName table,
        IReadOnlyList<string> columns,
        IReadOnlyList<string> orderBy,
        int? maxRows = null,
        CancellationToken cancellationToken = default);

    // Migration tier.
    Task<IDatabaseSession> OpenSessionAsync(
        ServerConnection connection,
        string database,
        CancellationToken cancellationToken = default);
}
