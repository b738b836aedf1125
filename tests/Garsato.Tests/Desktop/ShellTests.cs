/*
 * Headless UI tests for the main window shell, together with helpers the other desktop tests
 * share. Services creates app services on a database file in a new temporary folder, so each call
 * starts empty. OpenAsync binds a shell view model to a shown window, loads it and runs pending UI
 * jobs, and RegisterAsync adds a PostgreSQL server entry without connecting to it. The tests check
 * the startup steps and splash error, that each navigation command shows its page, tree filtering
 * by name and the update flags.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garsato.Core.Servers;
using Garsato.Desktop;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Desktop.Views;
using Garsato.Workflow;
using Steps = Garsato.Tests.Workflow.WorkflowTests.Steps;

namespace Garsato.Tests.Desktop;

public class ShellTests
{
    internal static AppServices Services() =>
        AppServices.Create(new Steps(), Path.Combine(Directory.CreateTempSubdirectory().FullName, "garsato.db"));

    internal static async Task<(MainWindowViewModel Shell, MainWindow Window)> OpenAsync(AppServices services)
    {
        var shell = new MainWindowViewModel(services);
        var window = new MainWindow { DataContext = shell };
        // The file dialogs are built on the window, so they can only be set once the window
        // exists.
        shell.Dialogs = new Garsato.Desktop.Services.FileDialogs(window);
        window.Show();
        await shell.LoadAsync();
        // Running the queued dispatcher jobs makes the work queued while loading visible before
        // the caller checks the shell.
        Dispatcher.UIThread.RunJobs();
        return (shell, window);
    }

    /// <summary>
    /// Registers localhost with the Development label unless another is given, and the tests that
    /// use it never connect to it.
    /// </summary>
    internal static Task RegisterAsync(AppServices services, string name, EnvironmentLabel label = EnvironmentLabel.Development) =>
        services.Servers.RegisterAsync(new ServerDefinition
        {
            Name = name, Provider = ProviderKind.PostgreSql, Host = "localhost", UserName = "app", EnvironmentLabel = label,
        });

    [AvaloniaFact]
    public async Task StartsWithTheSplashThenTheMainWindowAndItsServers()
    {
        var steps = new Steps();
        // Real startup reports each step it takes through the steps object, which records them.
        var services = await AppStartup.RunAsync(steps, CancellationToken.None);
        Assert.Contains("Opening the app database…", steps.Reported);
        Assert.Contains("Opening secure storage…", steps.Reported);

        // A random suffix keeps the name apart from servers that earlier runs left in the real app
        // database.
        var name = "start-" + Guid.NewGuid().ToString("N")[..6];
        await RegisterAsync(services, name);
        var (shell, window) = await OpenAsync(services);
        Assert.Contains(shell.Nodes, n => n.Name == name);
        Assert.IsType<StartViewModel>(shell.Content);
        Assert.True(window.IsVisible);

        var splash = new SplashViewModel();
        var failure = await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => AppStartup.RunAsync(steps, new CancellationToken(canceled: true)));
        splash.ShowError(failure.Message);
        var splashWindow = new SplashWindow { DataContext = splash };
        splashWindow.Show();
        // The error text starts with a fixed prefix followed by the failure message.
        Assert.StartsWith("Garsato could not start:", splash.Status);
        // The splash lets the user close it once it shows an error.
        Assert.True(splash.CanClose);
        Assert.Equal("© Meltaza. Free software, provided as is.", splash.CopyrightText);
    }

    [AvaloniaFact]
    public async Task EachNavigationButtonShowsItsPage()
    {
        var services = Services();
        await RegisterAsync(services, "Alpha");
        var (shell, window) = await OpenAsync(services);
        // Each page is laid out in the window, so its view is built and bound.
        T Shown<T>()
        {
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            return Assert.IsType<T>(shell.Content);
        }

        shell.ShowWorkspaceCommand.Execute(null);
        Shown<WorkspaceViewModel>();
        shell.ShowRulesCommand.Execute(null);
        var rules = Shown<RulesViewModel>();
        // The rules page has no inspector until a rule is selected.
        Assert.False(shell.HasInspector);
        rules.Selected = rules.Rules[0];
        Assert.True(shell.HasInspector);
        Assert.IsType<RuleDetailViewModel>(shell.Inspector);
        Shown<RulesViewModel>();
        shell.ShowSettingsCommand.Execute(null);
        Shown<SettingsViewModel>();
        shell.ShowHistoryCommand.Execute(null);
        Shown<HistoryViewModel>();
        shell.ShowStartCommand.Execute(null);
        Shown<StartViewModel>();

        // Selecting a server shows its databases page, with its settings in the inspector.
        shell.SelectedNode = shell.Nodes[0];
        Shown<ServerDatabasesViewModel>();
        Assert.IsType<ServerSettingsViewModel>(shell.Inspector);
    }

    [AvaloniaFact]
    public async Task FiltersTheTreeByName()
    {
        var services = Services();
        await RegisterAsync(services, "Alpha");
        await RegisterAsync(services, "Beta", EnvironmentLabel.Production);
        var (shell, _) = await OpenAsync(services);

        // The filter matches "alp" against "Alpha" regardless of case, hiding Beta but keeping it
        // in the list.
        shell.FilterText = "alp";
        Assert.Equal([true, false], shell.Nodes.Select(n => n.IsVisible));
        // Beta is blocked because it carries the Production label.
        Assert.True(shell.Nodes.OfType<ServerNodeViewModel>().Single(n => n.Name == "Beta").IsBlocked);
        shell.FilterText = "";
        Assert.All(shell.Nodes, n => Assert.True(n.IsVisible));
    }

    [AvaloniaFact]
    public async Task ShowsNoUpdateWithoutAnUpdateSource()
    {
        // The test services set no update source, so no update is ready or downloading.
        var (shell, _) = await OpenAsync(Services());
        Assert.False(shell.IsUpdateReady);
        Assert.False(shell.IsDownloadingUpdate);
    }
}
