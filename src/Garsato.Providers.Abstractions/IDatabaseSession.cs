/*
 * Binds one database name to an asynchronously disposable scope through which migration writes
 * run, so callers should await using it to release the scope. Map-table methods come in pairs: a
 * create call builds a named table that a later update call reads by the same name.
 */
using Garsato.Core.Schema;

namespace Garsato.Providers.Abstractions;

/// <summary>
/// Per-database connection scope. Migration operations go through this session:
/// trigger toggle, map-table DDL, batched UPDATE from map, batched DELETE, bulk-load.
/// </summary>
public interface IDatabaseSession : IAsyncDisposable
{
    string Database { get; }

    Task<long> BulkLoadAsync(
        BulkLoadRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs arbitrary SQL; the parameter dictionary may be omitted.
    /// </summary>
    Task<int> ExecuteBatchAsync(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Table-wide switch; the singular pair below targets one named trigger.
    /// </summary>
    Task DisableTriggersAsync(TableName table, CancellationToken cancellationToken = default);
    Task EnableTriggersAsync(TableName table, CancellationToken cancellationToken = default);
    Task DisableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default);
    Task EnableTriggerAsync(TableName table, string trigger, CancellationToken cancellationToken = default);

    Task CreateMapTableAsync(string mapTable, TableName source, IReadOnlyList<string> keyColumns, IReadOnlyList<string> valueColumns, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same key and value column lists as CreateMapTableAsync, plus a batch size.
    /// </summary>
    Task<int> UpdateFromMapAsync(TableName table, string mapTable, IReadOnlyList<string> keyColumns, IReadOnlyList<string> valueColumns, int batch, CancellationToken cancellationToken = default);

    Task CreateTextMapTableAsync(string mapTable, CancellationToken cancellationToken = default);
    Task<int> UpdateTextReferencesAsync(TableName table, string column, string mapTable, CancellationToken cancellationToken = default);

    Task TruncateTableAsync(TableName table, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike TruncateTableAsync, removes rows in batches of batchSize and returns an int count.
    /// </summary>
    Task<int> DeleteBatchAsync(TableName table, int batchSize, CancellationToken cancellationToken = default);
}
