using Avalonia.Threading;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Tests.PostgreSql;
using Garsato.Workflow;

namespace Garsato.Tests.Desktop;

/// <summary>Dialog answers set by a test: the files it picks, and consent to every question.</summary>
public sealed class ScriptedDialogs : IFileDialogs
{
    public string? PickedFile { get; set; }
    public List<string> Shown { get; } = [];

    public Task<string> OpenAsync(string title, string fileTypeName, string pattern) => Task.FromResult(PickedFile!);
    public Task<string> SaveAsync(string title, string suggestedName, string fileTypeName, string pattern) => Task.FromResult(PickedFile!);
    public Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        Shown.Add(title);
        return Task.FromResult(true);
    }

    public Task EditServerAsync(ServerDetailViewModel server) => Task.CompletedTask;
    public Task ShowProfileHelpAsync()
    {
        Shown.Add("profile help");
        return Task.CompletedTask;
    }
}

/// <summary>The program's shell over the test database's server, registered under a name of its own.</summary>
public sealed class DesktopFixture
{
    public required TestDatabase Database { get; init; }
    public required AppServices Services { get; init; }
    public required MainWindowViewModel Shell { get; init; }
    public ScriptedDialogs Dialogs { get; } = new();

    /// <param name="otherServer">A second server name the test registers later for the same database.</param>
    public static async Task<DesktopFixture> CreateAsync(string schema = Engine.EngineWorkspace.Schema, string? otherServer = null)
    {
        var database = await TestDatabase.CreateAsync(schema);
        var name = "pg-" + Guid.NewGuid().ToString("N")[..8];
        foreach (var server in new[] { name, otherServer }.OfType<string>())
            Environment.SetEnvironmentVariable($"GARSATO_SERVER__{Garsato.Storage.EnvironmentVariables.Normalize(server)}__PASSWORD", database.Server.Password);
        var services = ShellTests.Services();
        await services.Servers.RegisterAsync(database.Definition(name));
        var (shell, _) = await ShellTests.OpenAsync(services);
        var fixture = new DesktopFixture { Database = database, Services = services, Shell = shell };
        shell.Dialogs = fixture.Dialogs;
        return fixture;
    }

    /// <summary>The test database's node, its tables loaded.</summary>
    public async Task<DatabaseNodeViewModel> DatabaseNodeAsync(int server = 0)
    {
        await Shell.Nodes[server].EnsureLoadedAsync();
        var node = Shell.Nodes[server].Children.OfType<DatabaseNodeViewModel>().Single(d => d.Name == Database.Name);
        await node.EnsureLoadedAsync();
        return node;
    }

    /// <summary>Opens the database's page and waits until it has loaded its profile.</summary>
    public async Task<DatabaseDetailViewModel> OpenDatabaseAsync(int server = 0)
    {
        Shell.Navigate(await DatabaseNodeAsync(server));
        var page = Assert.IsType<DatabaseDetailViewModel>(Shell.Content);
        await Until(() => page.IsReady && !page.IsBusy);
        return page;
    }

    /// <summary>Lays the windows out as a screen would, so the pages' lists hold their row controls.</summary>
    public static void Render()
    {
        for (var i = 0; i < 5; i++)
        {
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }
}
