using Garsato.Workflow;

namespace Garsato.Desktop;

/// <summary>The work behind the splash: starting the app's services.</summary>
public static class AppStartup
{
    /// <summary>
    /// Creates the services off the UI thread, reporting each step; an exception reaches the
    /// caller, which shows it on the splash.
    /// </summary>
    public static Task<AppServices> RunAsync(IProgress<string> status, CancellationToken cancellationToken) =>
        Task.Run(() => AppServices.Create(status), cancellationToken);
}
