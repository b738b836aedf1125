/*
 * Pairs a server definition with an optional password or connection string; ToString shows only
 * name, provider and host, leaving both secrets out.
 */
using Garsato.Core.Servers;

namespace Garsato.Providers.Abstractions;

public sealed record ServerConnection
{
    public required ServerDefinition Server { get; init; }
    public string? Password { get; init; }
    public string? ConnectionString { get; init; }

    public ProviderKind Provider => Server.Provider;

    public override string ToString() => $"{Server.Name} ({Server.Provider}, {Server.Host})";
}
