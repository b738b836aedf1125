namespace Garsato.Core.Schema;

/// <summary>
/// The translated, backend-neutral picture of one source's structure.
/// Used for change detection.
/// </summary>
public sealed record DatabaseSchema(
    string DatabaseName,
    IReadOnlyList<TableInfo> Tables)
{
    /// <summary>
    /// Linear scan; returns the first match if names repeat.
    /// </summary>
    public TableInfo? FindTable(TableName name) =>
        Tables.FirstOrDefault(t => t.Name == name);

    public TableInfo GetTable(TableName name) =>
        FindTable(name) ?? throw new KeyNotFoundException($"Table '{name}' not found in database '{DatabaseName}'.");

    /// <summary>
    /// Always Encrypted metadata per column master key: which CMK/CEK protect which columns.
    /// Empty when no column in the source is protected.
    /// </summary>
    public IReadOnlyList<AlwaysEncryptedMasterKey> AlwaysEncryptedKeys() =>
    [
        .. Tables
            .SelectMany(t => t.Columns
                .Where(c => c.AlwaysEncrypted is not null)
                .Select(c => (Key: c.AlwaysEncrypted!, Column: new AlwaysEncryptedColumn(
                    t.Name, c.Name, c.AlwaysEncrypted!.EncryptionType, c.AlwaysEncrypted.Algorithm))))
            .GroupBy(x => (x.Key.MasterKey, x.Key.KeyStore, x.Key.KeyPath))
            .OrderBy(g => g.Key.MasterKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AlwaysEncryptedMasterKey(g.Key.MasterKey, g.Key.KeyStore, g.Key.KeyPath,
                [
                    .. g.GroupBy(x => x.Key.ColumnKey)
                        .OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(k => new AlwaysEncryptedColumnKey(k.Key, [.. k.Select(x => x.Column)])),
                ])),
    ];
}
