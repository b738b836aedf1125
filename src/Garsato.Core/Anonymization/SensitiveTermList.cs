/*
 * Finds named term lists in JSON resources embedded in the assembly, under a shared resource
 * prefix. Lookups are cached without regard to case, and a name with no resource is cached as
 * null.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Garsato.Core.Serialization;

namespace Garsato.Core.Anonymization;

/// <summary>
/// A named group of sensitive values, embedded in the assembly as a JSON resource.
/// </summary>
public sealed record SensitiveTermList(string Description, IReadOnlyList<string> Terms)
{
    private const string ResourcePrefix = "Garsato.TermLists.";
    /// <summary>
    /// Keeps the null result of a missing list, so a repeated lookup does not search the resources
    /// again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SensitiveTermList?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Embedded term list names, alphabetically.</summary>
    public static IReadOnlyList<string> Names { get; } =
        new System.Collections.ObjectModel.ReadOnlyCollection<string>(typeof(SensitiveTermList).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .Select(n => n[ResourcePrefix.Length..^".json".Length])
            .Order(StringComparer.Ordinal)
            .ToList());

    public static SensitiveTermList? Find(string name) =>
        Cache.GetOrAdd(name, static n => Load(n));

    private static SensitiveTermList? Load(string name)
    {
        // The lowercased name is used, so only resources with lowercase names can be found.
        using var stream = typeof(SensitiveTermList).Assembly
            .GetManifestResourceStream(ResourcePrefix + name.ToLowerInvariant() + ".json");
        // A missing resource gives null, while a resource whose JSON deserializes to null throws
        // instead of being cached.
        return stream is null
            ? null
            : JsonSerializer.Deserialize<SensitiveTermList>(stream, GarsatoJson.Options)
                ?? throw new InvalidDataException($"Term list '{name}' is empty.");
    }
}
