/*
 * Represents one registered server in the tree; expanding it connects and builds a node for each
 * of its databases. LoadChildrenAsync reads the server's run activity and, when possible, its
 * server info. It then asks the production guard why each database is blocked and the profile
 * index whether the database has a profile. Databases come out sorted by name, ignoring case.
 */
using System.Data.Common;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;
using Garsato.Storage.Servers;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>
/// A registered server the user has expanded: connects and lists its databases.
/// </summary>
public sealed class ServerNodeViewModel : TreeNodeViewModel
{
    private readonly AppServices _services;

    public ServerNodeViewModel(RegisteredServer server, AppServices services, string? blockedReason)
        : base(server.Name, canExpand: true)
    {
        Server = server;
        _services = services;
        Badge = server.Definition.EnvironmentLabel.ToString();
        // A port, when set, is appended after the host with a comma; with no port, nothing follows
        // the host.
        Detail = $"{server.Definition.Provider} · {server.Definition.Host}"
            + (server.Definition.Port is { } port ? $",{port}" : "");
        BlockedReason = blockedReason;
    }

    /// <summary>
    /// Per-database run state at this server, for the profile badges. Empty when the
    /// server has not been opened.
    /// </summary>
    public IReadOnlyDictionary<string, Storage.History.DatabaseActivity> Activity { get; private set; }
        = new Dictionary<string, Storage.History.DatabaseActivity>();

    public RegisteredServer Server { get; }

    /// <summary>
    /// Any provider other than SqlServer is shown as PG.
    /// </summary>
    public string ProviderIcon => Server.Definition.Provider == ProviderKind.SqlServer
        ? "SQL"
        : "PG";

    public ServerInfo? Info { get; private set; }

    protected override bool SelfMatches(string text, Core.Profiles.TableClassification? classification)
        => NameMatches(text);

    protected override async Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
    {
        // A null connection means the server left the registry, so the load throws. The base class
        // turns that exception into a "Could not load" placeholder.
        var connection = await _services.ConnectAsync(Server.Name)
            ?? throw new InvalidOperationException("The server is no longer registered.");
        var provider = _services.Providers.Resolve(connection.Server);
        var databases = await provider.ListDatabasesAsync(connection);
        Activity = await _services.History.GetServerActivityAsync(Server.Id);
        // Only DbException and InvalidOperationException are swallowed here, leaving Info null;
        // any other exception fails the whole load.
        try { Info = await provider.ReadServerInfoAsync(connection); }
        catch (Exception e) when (e is DbException or InvalidOperationException)
        { Info = null; }  // The database list does not depend on this enrichment.
        // The guard is read once for the whole list and passed to WhyDatabaseBlocked for each
        // database.
        var guard = await _services.GetProductionGuardAsync();

        var nodes = new List<TreeNodeViewModel>();
        foreach (
            var database in databases.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
        )
        {
            // The index is queried once per database, and any entry returned sets the Profile
            // badge, with no check that its file exists.
            var profiles = await _services.Index.FindProfilesForDatabaseAsync(
                Server.Name, database.Name);
            nodes.Add(new DatabaseNodeViewModel(
                this, database, _services,
                AppServices.WhyDatabaseBlocked(database.Name, guard),
                hasProfile: profiles.Count > 0));
        }
        return nodes;
    }
}
