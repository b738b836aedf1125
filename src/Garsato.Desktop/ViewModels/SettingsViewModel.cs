using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Storage;
using Garsato.Storage.Settings;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>Edits the application preferences (guardrails and behaviour) stored in the application database.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Cleared while loading and set at the end, so property setters fired by LoadAsync do not
    /// count as user edits and are not written back.
    /// </summary>
    private bool _loaded;

    /// <summary>Creates the view model and loads the current preferences.</summary>
    public SettingsViewModel(AppServices services, MainWindowViewModel shell)
    {
        _services = services;
        _shell = shell;
        // Fire-and-forget: the constructor cannot await, so the fields show their defaults until
        // the stored values arrive.
        _ = LoadAsync();
    }

    /// <summary>Application locales offered for the default language.</summary>
    public IReadOnlyList<string> Locales { get; } = ["bs", "hr", "sr", "en", "de"];

    /// <summary>Server names (one per line) that are blocked.</summary>
    [ObservableProperty] public partial string BlockedServers { get; set; } = "";

    /// <summary>Database names (one per line) that can never be anonymized.</summary>
    [ObservableProperty] public partial string BlockedDatabases { get; set; } = "";

    /// <summary>Whether databases that look like production can be selected at all.</summary>
    [ObservableProperty] public partial bool AllowProdNames { get; set; }

    /// <summary>Rows per batch when streaming.</summary>
    [ObservableProperty] public partial string BatchSize { get; set; } = "";

    /// <summary>Language used when a report is generated.</summary>
    [ObservableProperty] public partial string DefaultLocale { get; set; } = "bs";

    /// <summary>Folder where generated reports are written.</summary>
    [ObservableProperty] public partial string ReportsFolder { get; set; } = "";

    /// <summary>Hash of the test password to store (leave empty to keep the current one).</summary>
    [ObservableProperty] public partial string TestPasswordHash { get; set; } = "";

    /// <summary>Whether a test password hash is currently stored.</summary>
    [ObservableProperty] public partial string TestPasswordHashStatus { get; set; } = "";

    /// <summary>A short status line for the last save.</summary>
    [ObservableProperty] public partial string StatusText { get; set; } = "";

    /// <summary>Path of the application database (shown read-only).</summary>
    public string AppDatabasePath => _services.Database.FilePath;

    /// <summary>Saves all preferences.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // NumberStyles.None rejects signs, spaces and group separators, so "1,000" or " 500"
        // fails; only plain digits from 1 to 1,000,000 pass.
        if (!int.TryParse(BatchSize, NumberStyles.None, CultureInfo.InvariantCulture, out var batch)
            || batch is < 1 or > 1_000_000)
        {
            StatusText = "Batch size must be a number between 1 and 1,000,000.";
            return;
        }

        // Nothing is written until the batch size is valid, so a bad value never leaves the other
        // settings half saved.
        var settings = _services.Settings;
        await settings.SetListAsync(KnownSettings.BlockedServers, Lines(BlockedServers));
        await settings.SetListAsync(KnownSettings.BlockedDatabases, Lines(BlockedDatabases));
        await settings.SetAsync(KnownSettings.AllowProdDatabaseNames, AllowProdNames ? "true" : "false");
        await settings.SetAsync(KnownSettings.BatchSize, batch.ToString(CultureInfo.InvariantCulture));
        await settings.SetAsync(KnownSettings.DefaultLocale, DefaultLocale);
        // A blank folder is stored as null, which makes the next load fall back to
        // AppPaths.DefaultReportsDirectory.
        await settings.SetAsync(KnownSettings.ReportsFolder,
            string.IsNullOrWhiteSpace(ReportsFolder) ? null : ReportsFolder.Trim());

        // An empty field keeps the stored hash; the field is cleared after saving so the hash is
        // not shown or saved again.
        if (TestPasswordHash.Length > 0)
        {
            await settings.SetAsync(KnownSettings.TestPasswordHash, TestPasswordHash);
            TestPasswordHash = "";
        }

        // The main shell reads the blocklists when it loads the server list.
        await _shell.ReloadServersAsync();
        // Reloading shows the values exactly as stored, e.g. "a, b\r\nb" comes back as "a", "b"
        // and "b" on separate lines.
        await LoadAsync();

        StatusText = "Saved.";
    }

    private async Task LoadAsync()
    {
        // Setting DefaultLocale below would otherwise trigger OnDefaultLocaleChanged and save the
        // value just read.
        _loaded = false;
        var settings = _services.Settings;
        BlockedServers = string.Join(System.Environment.NewLine, await settings.GetListAsync(KnownSettings.BlockedServers));
        BlockedDatabases = string.Join(System.Environment.NewLine, await settings.GetListAsync(KnownSettings.BlockedDatabases));
        AllowProdNames = await settings.GetBoolAsync(KnownSettings.AllowProdDatabaseNames);
        BatchSize = (await settings.GetIntAsync(KnownSettings.BatchSize)).ToString(CultureInfo.InvariantCulture);
        DefaultLocale = await settings.GetAsync(KnownSettings.DefaultLocale) ?? "bs";

        var reportsFolder = await settings.GetAsync(KnownSettings.ReportsFolder);
        ReportsFolder = reportsFolder ?? AppPaths.DefaultReportsDirectory;

        var hash = await settings.GetAsync(KnownSettings.TestPasswordHash);
        TestPasswordHashStatus = hash is null
            ? "No test password hash stored."
            : "A test password hash is stored in secure storage.";
        _loaded = true;
    }

    /// <summary>
    /// Commas count as separators as well as line breaks; blank entries are dropped and each entry
    /// is trimmed, so "a, ,b" gives "a" and "b".
    /// </summary>
    private static string[] Lines(string text)
        => text.Split(['\r', '\n', ','], System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    // The default language is a preference in its own right, so it is saved as soon as it changes.
    partial void OnDefaultLocaleChanged(string value)
    {
        // Skips changes made while loading; the save is not awaited, so a failure is not reported
        // in StatusText.
        if (_loaded && value is not null)
        {
            _ = _services.Settings.SetAsync(KnownSettings.DefaultLocale, value);
        }
    }
}
