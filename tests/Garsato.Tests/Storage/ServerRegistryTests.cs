/*
 * Exercises ServerRegistry over a temporary app database and an in-memory secret store. A
 * registered server keeps only a reference to its password, and the password itself is stored
 * under a key built from the server id. Names are unique regardless of case. Servers can also be
 * defined by GARSATO_SERVER__ environment variables, which resolve without being registered.
 */
using Garsato.Core.Servers;
using Garsato.Storage;
using Garsato.Storage.Secrets;
using Garsato.Storage.Servers;

namespace Garsato.Tests.Storage;

public class ServerRegistryTests
{
    private static readonly ServerDefinition Local = new()
    {
        Name = "Local", Provider = ProviderKind.PostgreSql, Host = "localhost", Port = 5432, UserName = "app",
    };

    [Fact]
    public async Task RegistersRenamesUpdatesAndRemovesServers()
    {
        var ct = TestContext.Current.CancellationToken;
        var secrets = new InMemorySecretStore();
        var registry = new ServerRegistry(TempAppDatabase.Create(), secrets);

        var server = await registry.RegisterAsync(Local, "s3cret", ct);
        // The definition holds SecretKeys.ServerPassword(id) as its reference, and the password
        // itself goes to the store.
        Assert.Equal(SecretKeys.ServerPassword(server.Id), server.Definition.SecretRef);
        Assert.Equal("s3cret", await secrets.GetAsync(server.Definition.SecretRef!, ct));
        // "LOCAL" clashes with "Local". The refused call leaves no extra secret behind.
        await Assert.ThrowsAsync<ServerAlreadyExistsException>(() => registry.RegisterAsync(Local with { Name = "LOCAL" }, "x", ct));
        Assert.Single(secrets.Snapshot);
        // A definition with no user name and no password is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => registry.RegisterAsync(Local with { Name = "NoUser", UserName = null }, null, ct));

        // The update replaces the definition but keeps the existing SecretRef, even though the new
        // definition carries none.
        var renamed = await registry.UpdateAsync(server.Id, Local with { Name = "Renamed", Port = 5433, EnvironmentLabel = EnvironmentLabel.Production }, ct);
        Assert.Equal(server.Definition.SecretRef, renamed.Definition.SecretRef);
        var listed = Assert.Single(await registry.ListAsync(ct));
        Assert.Equal(("Renamed", 5433, EnvironmentLabel.Production), (listed.Name, listed.Definition.Port, listed.Definition.EnvironmentLabel));
        Assert.NotNull(await registry.GetByNameAsync("renamed", ct));

        // Resolving by name reads the password from the store, and FromEnvironment is false for a
        // registered server.
        var resolved = await registry.ResolveAsync("Renamed", ct);
        Assert.Equal(("s3cret", false), (resolved!.Password, resolved.FromEnvironment));
        // Passing null as the password clears the definition's SecretRef.
        await registry.SetPasswordAsync(server.Id, null, ct);
        Assert.Null((await registry.GetByIdAsync(server.Id, ct))!.Definition.SecretRef);

        // Removal deletes the server and its secret, and the name no longer resolves.
        Assert.True(await registry.RemoveAsync(server.Id, ct));
        Assert.Empty(await registry.ListAsync(ct));
        Assert.Empty(secrets.Snapshot);
        Assert.Null(await registry.ResolveAsync("Renamed", ct));
    }

    [Fact]
    public async Task ResolvesServersGivenByEnvironmentVariables()
    {
        var ct = TestContext.Current.CancellationToken;
        // Variables follow GARSATO_SERVER__<name>__<field>. The server named CI_DB here is
        // resolved below as "ci-db", so lookups fold case and dashes into this form.
        var environment = new EnvironmentVariables(new Dictionary<string, string>
        {
            ["GARSATO_SERVER__CI_DB__PROVIDER"] = "postgresql",
            ["GARSATO_SERVER__CI_DB__CONNECTIONSTRING"] = "Host=localhost;Username=ci",
            ["GARSATO_SERVER__CI_DB__PASSWORD"] = "pw",
            ["GARSATO_SERVER__BAD__PROVIDER"] = "oracle",
            ["GARSATO_SERVER__BAD__CONNECTIONSTRING"] = "x",
        });
        var registry = new ServerRegistry(TempAppDatabase.Create(), new InMemorySecretStore(), environment);

        var resolved = await registry.ResolveAsync("ci-db", ct);
        Assert.Equal((ProviderKind.PostgreSql, "Host=localhost;Username=ci", "pw", true),
            (resolved!.Definition.Provider, resolved.ConnectionString, resolved.Password, resolved.FromEnvironment));
        // The returned predicate also knows servers that exist only in the environment.
        var known = await registry.GetServerNameCheckAsync(ct);
        Assert.True(known("ci-db"));
        Assert.False(known("other"));
        // The unknown provider fails only when that server is resolved, not when the registry is
        // built.
        await Assert.ThrowsAsync<InvalidOperationException>(() => registry.ResolveAsync("bad", ct));
    }
}
