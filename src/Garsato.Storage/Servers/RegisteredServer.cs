using Garsato.Core.Servers;

namespace Garsato.Storage.Servers;

/// <summary>
/// A <see cref="ServerDefinition"/> together with the identifier and timestamps under which
/// it is stored.
/// </summary>
public sealed record RegisteredServer(
    string Id,
    ServerDefinition Definition,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>The server name, taken from the definition.</summary>
    public string Name => Definition.Name;
}

/// <summary>
/// A registered server resolved for a connection attempt, with its password, connection string
/// and whether it came from the environment.
/// </summary>
public sealed record ResolvedServer(
    string ServerId,
    ServerDefinition Definition,
    string Password,
    string ConnectionString,
    bool FromEnvironment);
