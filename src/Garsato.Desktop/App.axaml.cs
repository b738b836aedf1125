/*
 * Shows a splash window, then runs startup work after the splash opens, streaming progress text
 * into it. When startup succeeds and at least 1.5 seconds have passed, it builds the main window,
 * swaps it in and closes the splash. A failed startup leaves the splash showing the error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.Views;
using Garsato.Workflow;

namespace Garsato.Desktop;

public sealed class App : Application
{
    private static readonly TimeSpan MinimumSplashTime = TimeSpan.FromSeconds(1.5);

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splashViewModel = new SplashViewModel();
            var splash = new SplashWindow { DataContext = splashViewModel };
            desktop.MainWindow = splash;

            // Posting after Opened lets the splash appear before startup work begins.
            splash.Opened += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => StartAsync(desktop, splash, splashViewModel));
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task StartAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        SplashWindow splash,
        SplashViewModel splashViewModel)
    {
        // The delay starts before startup so the two overlap: startup taking 0.4 s waits about 1.1
        // s more, while 2 s waits none.
        var minimumDelay = Task.Delay(MinimumSplashTime);

        AppServices services;
        try
        {
            services = await AppStartup.RunAsync(
                new Progress<string>(s => splashViewModel.Status = s), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Returns without creating the main window, so the splash stays open.
            splashViewModel.ShowError(ex.Message);
            return;
        }

        await minimumDelay;

        var viewModel = new MainWindowViewModel(services);
        var mainWindow = new MainWindow { DataContext = viewModel };
        // Dialogs are tied to the main window, so they are set only after it exists.
        viewModel.Dialogs = new Services.FileDialogs(mainWindow);
        desktop.Exit += (_, _) => viewModel.OnExit();

        // Reassigned before the splash closes, so the splash is no longer the main window then.
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        splash.Close();

        // Data loads only after the main window is visible.
        await viewModel.LoadAsync();
    }
}
