/*
 * Downloads and applies app updates through Velopack from an update URL kept in the assembly's
 * metadata. Without that URL, or when the running copy is not installed, the manager stays null
 * and every method does nothing. DownloadUpdateAsync must run first, because it remembers the
 * downloaded release. RestartToUpdate then applies that release at once, or ApplyOnExit applies it
 * after the process ends. The _restarting flag keeps ApplyOnExit from applying a release that a
 * restart is already applying.
 */
using System.Diagnostics;
using System.Reflection;
using Velopack;

namespace Garsato.Desktop.Services;

public sealed class AppUpdater
{
    private readonly UpdateManager? _manager;
    private VelopackAsset? _pending;
    private bool _restarting;

    public AppUpdater()
    {
        string? updateUrl = typeof(AppUpdater).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GarsatoUpdateUrl")?.Value;
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            return;
        }

        var manager = new UpdateManager(updateUrl);
        _manager = manager.IsInstalled ? manager : null;
    }

    public async Task<string?> DownloadUpdateAsync(IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_manager == null)
        {
            return null;
        }

        try
        {
            UpdateInfo? update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update == null)
            {
                return null;
            }

            string version = update.TargetFullRelease.Version.ToString();
            // Zero percent is reported before the download begins, so the version can be shown
            // straight away.
            progress?.Report(new UpdateDownloadProgress(version, 0));
            await _manager.DownloadUpdatesAsync(
                update,
                percent => progress?.Report(new UpdateDownloadProgress(version, percent)),
                cancellationToken).ConfigureAwait(false);
            _pending = update.TargetFullRelease;
            return version;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
        {
            Trace.TraceWarning("Update check failed: " + ex.Message);
            return null;
        }
    }

    public void RestartToUpdate()
    {
        if (_manager != null && _pending != null)
        {
            _restarting = true;
            _manager.ApplyUpdatesAndRestart(_pending);
        }
    }

    public void ApplyOnExit()
    {
        if (_manager != null && _pending != null && !_restarting)
        {
            _manager.WaitExitThenApplyUpdates(_pending, true, false, Array.Empty<string>());
        }
    }
}
