/*
 * Reads SQL text embedded in this assembly under the assembly name plus ".Sql." and the file name,
 * and caches it by file name so later reads skip the resource stream.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Garsato.Providers.PostgreSql;

internal static class PgResources
{
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    public static string ListDatabases => Get("ListDatabases.sql");
    public static string ReadSchema    => Get("ReadSchema.sql");
    public static string ServerInfo    => Get("ServerInfo.sql");

    private static string Get(string fileName) => Cache.GetOrAdd(fileName, static name =>
    {
        var assembly = typeof(PgResources).Assembly;
        var resource = assembly.GetName().Name + ".Sql." + name;
        // A missing resource throws, and nothing is cached, so each later call fails again.
        using var stream = assembly.GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException($"Embedded SQL '{resource}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
}
