using Garsato.Core.Servers;
using Garsato.Engine.Execution;
using Garsato.Providers.Abstractions;
using Garsato.Providers.PostgreSql;
using Garsato.Providers.SqlServer;
using Garsato.Storage;
using Garsato.Storage.Database;
using Garsato.Storage.History;
using Garsato.Storage.Index;
using Garsato.Storage.Secrets;
using Garsato.Storage.Servers;
using Garsato.Storage.Settings;

namespace Garsato.Workflow;

/// <summary>
/// The composition root: wires up the app's services, the one place that knows
/// every provider and storage type.
/// </summary>
public sealed class AppServices
{
    private AppServices(AppDatabase database, ISecretStore secrets, EnvironmentVariables environment)
    {
        Database = database;
        Secrets = secrets;
        Servers = new ServerRegistry(database, secrets, environment);
        Settings = new AppSettings(database, secrets, environment);
        Index = new WorkspaceIndex(database);
        Snapshots = new SchemaSnapshots(database);
        History = new RunHistory(database);
        Providers = new ProviderRegistry([new SqlServerProvider(), new PostgreSqlProvider()]);
    }

    public AppDatabase Database { get; }
    public ISecretStore Secrets { get; }
    public ServerRegistry Servers { get; }
    public AppSettings Settings { get; }
    public WorkspaceIndex Index { get; }
    public SchemaSnapshots Snapshots { get; }
    public RunHistory History { get; }
    public IProviderRegistry Providers { get; }

    /// <summary>
    /// Creates and initializes every service: moves legacy data, opens the local
    /// database (applying any pending migrations) and opens the secret store.
    /// </summary>
    /// <param name="status">
    /// Called with a short description of each step before it runs, so a step
    /// that takes real time reads as work in progress rather than a hang.
    /// </param>
    public static AppServices Create(IProgress<string> status, string? databasePath = null)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Runs before the app database is opened; a null result means nothing was moved, so
        // nothing is reported.
        var moved = LegacyDataMigration.Run();
        if (moved is not null)
        {
            status.Report(moved);
        }

        status.Report("Opening the app database…");
        var database = new AppDatabase(databasePath);
        // Pending migrations are applied here, so a normal start with an up-to-date database
        // reports no version line.
        var migration = database.Initialize();
        if (migration.Applied)
        {
            status.Report($"App database updated to version {migration.CurrentVersion}.");
        }

        status.Report("Opening secure storage…");
        // This one instance is shared by the secret store choice, ServerRegistry and AppSettings.
        var environment = EnvironmentVariables.FromProcess();

        return new AppServices(database, OpenSecretStore(environment, status), environment);
    }

    /// <summary>
    /// The OS secret store, falling back to environment-variable-only when Linux
    /// has no secret store rather than failing to start; the user is told there
    /// is no OS secret store. On other platforms the native store is used as-is.
    /// </summary>
    private static ISecretStore OpenSecretStore(EnvironmentVariables environment, IProgress<string> status)
    {
        // The case-insensitive "none" opt-out is checked before any OS store is created, so Verify
        // never runs in that case.
        if (string.Equals(environment.Get(EnvironmentVariables.SecretStore), "none", StringComparison.OrdinalIgnoreCase))
        {
            // Deliberately chosen: the user wants environment variables only, so
            // there is nothing to report — this is not a fallback.
            return new EnvironmentOnlySecretStore();
        }

        var store = new OsSecretStore();
        // Only Linux is probed up front; on other platforms Verify is not called here.
        if (OperatingSystem.IsLinux())
        {
            try
            {
                store.Verify();
            }
            catch (SecretStoreUnavailableException)
            {
                // Only SecretStoreUnavailableException leads to the fallback; any other exception
                // propagates out of Create.
                status.Report("No OS secure storage; secrets come from environment variables only.");
                return new EnvironmentOnlySecretStore();
            }
        }

        return store;
    }

    /// <summary>
    /// Resolves a saved server and turns it into the provider's
    /// <see cref="ServerConnection"/>; null when the server cannot be resolved.
    /// </summary>
    public async Task<ServerConnection> ConnectAsync(string serverName, CancellationToken cancellationToken = default)
    {
        var resolved = await Servers.ResolveAsync(serverName, cancellationToken).ConfigureAwait(false);
        if (resolved is null)
        {
            return null!;
        }

        return new ServerConnection
        {
            Server = resolved.Definition,
            Password = resolved.Password,
            ConnectionString = resolved.ConnectionString,
        };
    }

    /// <summary>The production guard from current settings.</summary>
    public async Task<ProductionGuard> GetProductionGuardAsync(CancellationToken cancellationToken = default)
    {
        // Built fresh from the stored settings on each call, so a guard reflects the settings as
        // they were when it was requested.
        var blockedServers = await Settings.GetListAsync(KnownSettings.BlockedServers, cancellationToken).ConfigureAwait(false);
        var blockedDatabases = await Settings.GetListAsync(KnownSettings.BlockedDatabases, cancellationToken).ConfigureAwait(false);
        var allowProd = await Settings.GetBoolAsync(KnownSettings.AllowProdDatabaseNames, cancellationToken).ConfigureAwait(false);
        return new ProductionGuard(blockedServers, blockedDatabases, allowProd);
    }

    /// <summary>
    /// Why <paramref name="server"/> is off limits, or null. A Production label
    /// needs no settings lookup; otherwise the host is checked against the blocklist.
    /// </summary>
    public static string? WhyServerBlocked(ServerDefinition server, ProductionGuard guard)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(guard);
        // The label is checked before the blocklist, so a Production server is refused even with
        // an empty blocklist, and the label reason wins when both apply.
        if (server.EnvironmentLabel == EnvironmentLabel.Production)
        {
            return "Labeled Production – Garsato never works on production servers.";
        }
        // Whole-host match ignoring case: "DB01" matches a blocked "db01", but "db01.example" does
        // not.
        return guard.BlockedServers.Contains(server.Host, StringComparer.OrdinalIgnoreCase)
            ? $"Host '{server.Host}' is on the production blocklist."
            : null;
    }

    /// <summary>Why <paramref name="database"/> is off limits, or null.</summary>
    public static string? WhyDatabaseBlocked(string database, ProductionGuard guard)
    {
        ArgumentNullException.ThrowIfNull(guard);
        // The explicit blocklist applies even when AllowProdNames is true; that setting lifts only
        // the name rule below.
        if (guard.BlockedDatabases.Contains(database, StringComparer.OrdinalIgnoreCase))
        {
            return "On the production blocklist.";
        }
        // Substring match anywhere in the name, ignoring case: "Sales_PROD", "production" and also
        // "products" are refused unless allowed.
        return !guard.AllowProdNames && database.Contains("prod", StringComparison.OrdinalIgnoreCase)
            ? "The name contains 'prod' (allow it in Settings if this is a copy)."
            : null;
    }
}
