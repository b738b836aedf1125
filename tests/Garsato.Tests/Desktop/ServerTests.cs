/*
 * Headless UI tests for registering, editing, removing and browsing servers. Editor builds a
 * server editor prefilled from the test database's connection. ServicesWithPassword sets a process
 * environment variable so the app can find that server's password without an OS secret store.
 * Tests that browse databases need that password. The register test shows that saving a non-empty
 * password fails and leaves nothing saved, while an empty password is accepted.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Servers;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Storage.Settings;
using Garsato.Tests.PostgreSql;
using Garsato.Workflow;

namespace Garsato.Tests.Desktop;

public class ServerTests
{
    /// <summary>App services whose environment gives the test server's password to a server of
    /// <paramref name="name"/>, as when the OS has no secret store.</summary>
    private static AppServices ServicesWithPassword(string name, TestDatabase database)
    {
        // The variable name is built from the normalized server name, and it is set before the
        // services are created and left set for the rest of the process.
        Environment.SetEnvironmentVariable($"GARSATO_SERVER__{Garsato.Storage.EnvironmentVariables.Normalize(name)}__PASSWORD", database.Server.Password);
        return ShellTests.Services();
    }

    /// <summary>
    /// Passing no existing server makes the editor register a new one when saving, unlike the edit
    /// test, which passes one.
    /// </summary>
    private static ServerDetailViewModel Editor(AppServices services, MainWindowViewModel shell, TestDatabase database, string name) =>
        new(services, shell, null)
        {
            Name = name, Provider = ProviderKind.PostgreSql, Host = database.Server.Host!,
            Port = database.Server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UserName = database.Server.Username!, Password = database.Server.Password!,
        };

    [AvaloniaFact]
    public async Task RegistersAServerFromTheEditor()
    {
        var database = await TestDatabase.CreateAsync("SELECT 1");
        var services = ShellTests.Services();
        var (shell, _) = await ShellTests.OpenAsync(services);
        var editor = Editor(services, shell, database, "Local PG");

        // Testing connects with the fields as they stand, so the wrong password that follows gives
        // a failure status.
        await editor.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Connected: PostgreSQL", editor.StatusText);
        editor.Password = "wrong";
        await editor.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Connection failed:", editor.StatusText);

        // Without an OS secret store the password cannot be kept: the editor says so and saves nothing.
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Contains("environment variables", editor.StatusText);
        Assert.Empty(await services.Servers.ListAsync());

        // An empty password needs no storage, so this save succeeds and asks for the editor to
        // close.
        editor.Password = "";
        var closed = false;
        editor.CloseRequested += (_, _) => closed = true;
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.True(closed);
        Assert.Equal("Local PG", Assert.Single(shell.Nodes).Name);
        // The stored definition keeps the port that the editor was given.
        Assert.Equal(database.Server.Port, (await services.Servers.GetByNameAsync("Local PG"))!.Definition.Port);

        // A name of only whitespace counts as missing.
        var empty = Editor(services, shell, database, " ");
        await empty.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Name and host are required.", empty.StatusText);
        // Names are compared without regard to case, so "local pg" clashes with "Local PG" and the
        // list keeps one server.
        var taken = Editor(services, shell, database, "local pg");
        taken.Password = "";
        await taken.SaveCommand.ExecuteAsync(null);
        Assert.Equal("A server named 'local pg' is already registered.", taken.StatusText);
        Assert.Single(await services.Servers.ListAsync());
    }

    [AvaloniaFact]
    public async Task EditsAndRemovesAServer()
    {
        var services = ShellTests.Services();
        await ShellTests.RegisterAsync(services, "Old");
        var (shell, _) = await ShellTests.OpenAsync(services);

        var server = (await services.Servers.GetByNameAsync("Old"))!;
        // The initializer replaces the loaded fields before saving, so saving renames the server
        // and changes its port in place.
        var editor = new ServerDetailViewModel(services, shell, server) { Name = "New", Port = "6543" };
        await editor.SaveCommand.ExecuteAsync(null);
        Assert.Equal("New", Assert.Single(shell.Nodes).Name);
        // Looking the server up by id shows that it was updated rather than registered anew.
        Assert.Equal(6543, (await services.Servers.GetByIdAsync(server.Id))!.Definition.Port);

        var settings = new ServerSettingsViewModel(services, shell, (await services.Servers.GetByIdAsync(server.Id))!);
        Assert.Equal("New", settings.Name);
        // The first click only arms the removal and changes the button text, and the node stays in
        // the tree.
        await settings.RemoveCommand.ExecuteAsync(null);
        Assert.Equal("Click again to remove", settings.RemoveText);
        Assert.Single(shell.Nodes);
        // The second click removes the server from storage and the tree, and the shell returns to
        // the start page.
        await settings.RemoveCommand.ExecuteAsync(null);
        Assert.Empty(shell.Nodes);
        Assert.Empty(await services.Servers.ListAsync());
        Assert.IsType<StartViewModel>(shell.Content);
    }

    [AvaloniaFact]
    public async Task ShowsAServersDatabasesAndOpensOne()
    {
        var database = await TestDatabase.CreateAsync();
        var services = ServicesWithPassword("pg-page", database);
        await services.Servers.RegisterAsync(database.Definition("pg-page"));
        var (shell, _) = await ShellTests.OpenAsync(services);

        // Selecting a server node shows its databases page.
        shell.SelectedNode = shell.Nodes[0];
        var page = Assert.IsType<ServerDatabasesViewModel>(shell.Content);
        // The page fills as the node loads, so the test waits for loading before reading it.
        await shell.Nodes[0].EnsureLoadedAsync();
        Assert.StartsWith("PostgreSQL ", page.Product);
        // The login shown is the user name the connection used.
        Assert.Equal("postgres", page.Login);
        var row = Assert.Single(page.Rows, r => r.Name == database.Name);
        Assert.Contains("ONLINE", row.Node.Detail);

        // Refresh reloads the node, so the test waits for loading again before picking a row.
        page.RefreshCommand.Execute(null);
        await shell.Nodes[0].EnsureLoadedAsync();
        // Choosing a row opens that database's page.
        page.Selected = page.Rows.Single(r => r.Name == database.Name);
        Assert.IsType<DatabaseDetailViewModel>(shell.Content);
    }

    [AvaloniaFact]
    public async Task ExpandsTheTreeAndShowsWhatIsBlocked()
    {
        var database = await TestDatabase.CreateAsync();
        var services = ServicesWithPassword("pg-tree", database);
        await services.Servers.RegisterAsync(database.Definition("pg-tree"));
        // Only another database is blocked, so the fixture database must still be open to browse.
        await services.Settings.SetListAsync(KnownSettings.BlockedDatabases, ["postgres_copy"]);
        var (shell, _) = await ShellTests.OpenAsync(services);

        var server = shell.Nodes[0];
        await server.EnsureLoadedAsync();
        var databaseNode = server.Children.OfType<DatabaseNodeViewModel>().Single(d => d.Name == database.Name);
        Assert.False(databaseNode.IsBlocked);
        // Each level of the tree loads on demand, database, then table, then columns.
        await databaseNode.EnsureLoadedAsync();
        var worker = databaseNode.Children.OfType<TableNodeViewModel>().Single(t => t.Name == "hr.worker");
        await worker.EnsureLoadedAsync();
        Assert.Contains(worker.Children, c => c is ColumnNodeViewModel { Name: "email" });
        // Selecting a column shows an info page titled table.column.
        shell.SelectedNode = worker.Children.Single(c => c.Name == "email");
        Assert.Equal("hr.worker.email", Assert.IsType<NodeInfoViewModel>(shell.Content).Title);

        await services.Settings.SetListAsync(KnownSettings.BlockedDatabases, [database.Name]);
        // The same database registered under a production label is refused as a whole.
        await services.Servers.RegisterAsync(database.Definition("pg-prod") with { EnvironmentLabel = EnvironmentLabel.Production });
        await shell.ReloadServersAsync();
        var blocked = shell.Nodes.Single(n => n.Name == "pg-prod");
        await blocked.EnsureLoadedAsync();
        // A production server loads a single child that explains the label instead of its
        // databases.
        Assert.StartsWith("Labeled Production", Assert.Single(blocked.Children).Name);
        await shell.Nodes.Single(n => n.Name == "pg-tree").EnsureLoadedAsync();
        // Once its name is on the database blocklist, the fixture database under the first server
        // gives this reason.
        Assert.Equal("On the production blocklist.", shell.Nodes.Single(n => n.Name == "pg-tree").Children
            .OfType<DatabaseNodeViewModel>().Single(d => d.Name == database.Name).BlockedReason);
    }
}
