/*
 * Loads SQL scripts embedded in the assembly by file name and caches each text after its first
 * read, so the properties below return stored strings instead of reopening resource streams.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Garsato.Providers.SqlServer;

/// <summary>
/// SQL text embedded into the assembly (see 'Sql/'). Resource names follow the
/// 'Garsato.Providers.SqlServer.Sql.&lt;file&gt;' convention, e.g.
/// 'Garsato.Providers.SqlServer.Sql.ListDatabases.sql'.
/// </summary>
internal static class SqlResources
{
    /// <summary>
    /// GetOrAdd may run the loader more than once on concurrent first access, but only one text is
    /// kept per file name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache =
        new(StringComparer.Ordinal);

    public static string ListDatabases => Get("ListDatabases.sql");
    public static string ReadSchema => Get("ReadSchema.sql");
    public static string ServerInfo => Get("ServerInfo.sql");
    public static string RestoreHistory => Get("RestoreHistory.sql");
    public static string DatabaseDetails => Get("DatabaseDetails.sql");
    public static string BackupHistory => Get("BackupHistory.sql");

    private static string Get(string fileName) => Cache.GetOrAdd(fileName, _ =>
    {
        var assembly = typeof(SqlResources).Assembly;
        var name = assembly.GetName().Name + ".Sql." + fileName;
        // A missing resource throws inside the loader, so nothing is cached and later calls retry.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded SQL '{name}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
}
