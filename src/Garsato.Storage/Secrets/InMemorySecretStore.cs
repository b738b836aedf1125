/*
 * Keeps secrets in a process-local concurrent dictionary that nothing persists past the process.
 * Each get, set and delete first checks the key through SecretKeys.Validate, so a malformed key
 * throws ArgumentException.
 */
using System.Collections.Concurrent;

namespace Garsato.Storage.Secrets;

/// <summary>An in-memory <see cref="ISecretStore"/> — the test double, and a useful throwaway for a dry run.</summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// The ordinal comparer makes keys that differ only in case separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <summary>A copy of everything currently stored.</summary>
    public IReadOnlyDictionary<string, string> Snapshot =>
        new Dictionary<string, string>(_secrets, StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        return Task.FromResult(_secrets.TryGetValue(key, out var value) ? value : null);
    }

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        ArgumentNullException.ThrowIfNull(value);
        // The indexer overwrites any existing value, so a second set replaces the first.
        _secrets[key] = value;
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        // TryRemove returns false for an absent key, which becomes the "held nothing" result.
        return Task.FromResult(_secrets.TryRemove(key, out _));
    }
}
