/*
 * Builds a lookup from provider kind to one database provider, then resolves the provider for a
 * kind, or for a server through its configured kind.
 */
using System;
using System.Collections.Generic;
using Garsato.Core.Servers;

namespace Garsato.Providers.Abstractions;

public sealed class ProviderRegistry : IProviderRegistry
{
    private readonly Dictionary<ProviderKind, IDatabaseProvider> _providers;

    public ProviderRegistry(IEnumerable<IDatabaseProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        _providers = new Dictionary<ProviderKind, IDatabaseProvider>();
        // A duplicate kind throws, which aborts construction, so each kind always maps to exactly
        // one provider.
        foreach (var p in providers)
            if (!_providers.TryAdd(p.Kind, p))
                throw new ArgumentException($"More than one provider registered for {p.Kind}.", nameof(providers));
    }

    public IReadOnlyCollection<ProviderKind> SupportedProviders => _providers.Keys;

    /// <summary>
    /// An unregistered kind raises NotSupportedException instead of returning null.
    /// </summary>
    public IDatabaseProvider Resolve(ProviderKind kind) =>
        _providers.TryGetValue(kind, out var p) ? p
        : throw new NotSupportedException($"No database provider is available for {kind}.");

    public IDatabaseProvider Resolve(ServerDefinition server)
    {
        ArgumentNullException.ThrowIfNull(server);
        return Resolve(server.Provider);
    }
}
