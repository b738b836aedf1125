/*
 * Resolves the provider for a ProviderKind directly or for a server definition, and lists the
 * kinds it supports.
 */
using Garsato.Core.Servers;

namespace Garsato.Providers.Abstractions;

public interface IProviderRegistry
{
    IReadOnlyCollection<ProviderKind> SupportedProviders { get; }
    IDatabaseProvider Resolve(ProviderKind kind);
    IDatabaseProvider Resolve(ServerDefinition server);
}
