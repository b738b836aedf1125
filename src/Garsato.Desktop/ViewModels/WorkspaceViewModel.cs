using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Profiles;
using Garsato.Core.Serialization;
using Garsato.Core.Workspaces;
using Garsato.Desktop.Services;
using Garsato.Storage.Settings;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The workspace editor: an ordered list of the profiles considered together, with move, add
/// and remove. Everything the workspace does to a profile it does by calling that profile,
/// never by opening it to change it.
/// </summary>
public sealed partial class WorkspaceViewModel : ObservableObject, ICenterView
{
    private const string Pattern = "*.garsato-workspace.json";
    private readonly MainWindowViewModel _shell;
    private WorkspaceSettingsViewModel? _settings;
    /// <summary>Counts the rebuilds started, so one that a newer rebuild overtook adds no rows.</summary>
    private int _rebuilds;

    public WorkspaceViewModel(MainWindowViewModel shell)
    {
        _shell = shell;
        if (shell.Workspace is { } document)
        {
            // Every change to the document reloads all rows from their files; the task is
            // discarded, so rows may appear after the handler returns.
            document.Changed += (_, _) => _ = RebuildAsync();
            document.PropertyChanged += (_, _) => OnPropertyChanged(nameof(FileText));
        }
        _ = RebuildAsync();
    }

    /// <summary>The profiles of the opened workspace, in run order.</summary>
    public ObservableCollection<WorkspaceProfileRow> Profiles { get; } = [];

    /// <summary>What validation found the last time it ran; empty until then.</summary>
    public ObservableCollection<string> Issues { get; } = [];

    /// <summary>The opened workspace, or null.</summary>
    public WorkspaceDocument? Document => _shell.Workspace;

    public bool HasWorkspace => Document is not null;

    /// <summary>The workspace's name, or a placeholder before one is opened.</summary>
    public string Title => Document?.Workspace.Name ?? "Workspace";

    /// <summary>Where the workspace file is, and whether it has changes not yet saved.</summary>
    public string FileText
    {
        get
        {
            if (Document is not { } document)
                return "No workspace open.";
            return document.FilePath + (document.IsDirty ? "  (unsaved changes)" : "");
        }
    }

    [ObservableProperty]
    public partial WorkspaceProfileRow? SelectedProfile { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Add the profiles of the databases that belong together. They run in the order shown.";

    /// <summary>The workspace's other settings, shown beside its profiles.</summary>
    public object? Inspector => Document is not { } d
        ? null
        : _settings ??= new WorkspaceSettingsViewModel(d, _shell);

    [RelayCommand]
    private async Task NewAsync()
    {
        var path = await _shell.Dialogs.SaveAsync("New workspace", "workspace.garsato-workspace.json", "Garsato workspace", Pattern);
        if (path is null)
            return;

        await RunAsync(async () =>
        {
            var locale = await _shell.Services.Settings.GetAsync(KnownSettings.DefaultLocale);
            var document = WorkspaceDocument.Create(path, locale);
            await document.SaveAsync(_shell.Services);
            await _shell.SetWorkspaceAsync(document);
            StatusText = "Workspace created. Add the profiles of the databases that belong together.";
        });
    }

    [RelayCommand]
    private async Task OpenAsync()
    {
        var path = await _shell.Dialogs.OpenAsync("Open workspace", "Garsato workspace", Pattern);
        if (path is not null)
            await RunAsync(() => _shell.OpenWorkspaceAsync(path));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Document is not { } document)
            return;

        await RunAsync(async () =>
        {
            await document.SaveAsync(_shell.Services);
            StatusText = "Saved.";
        });
    }

    [RelayCommand]
    private void DryRun()
    {
        if (Document is not { } document)
            return;
        // Passes whether the document has no unsaved changes, so the trial run can tell if it is
        // looking at what is on disk.
        _shell.ShowDryRun(RunTarget.ForWorkspace(document, _shell), afterSave: document.IsDirty is false);
    }

    [RelayCommand]
    private void Execute()
    {
        if (Document is not { } document)
            return;
        _shell.ShowExecute(RunTarget.ForWorkspace(document, _shell));
    }

    [RelayCommand]
    private async Task AddProfileAsync()
    {
        if (Document is not { } document)
            return;

        var path = await _shell.Dialogs.OpenAsync("Add profile", "Garsato profile", "*.garsato.json");
        if (path is null)
            return;

        // AddProfile returns false for a profile already present, which leaves the workspace
        // unchanged.
        StatusText = document.AddProfile(path)
            ? "Profile added at the end of the order."
            : "That profile is already in the workspace.";
    }

    [RelayCommand]
    private void Remove(WorkspaceProfileRow? row)
    {
        if (Document is not { } document || row is null)
            return;

        document.Update(w => w with
        {
            Profiles = [.. w.Profiles.Where(p => p != row.Reference)],
        });
    }

    [RelayCommand]
    private void MoveUp(WorkspaceProfileRow? row) => Move(row, direction: -1);

    [RelayCommand]
    private void MoveDown(WorkspaceProfileRow? row) => Move(row, direction: 1);

    [RelayCommand]
    private async Task ValidateAsync()
    {
        if (Document is not { } document)
            return;

        await RunAsync(async () =>
        {
            // The validator reads the file from disk, so unsaved edits are written first;
            // otherwise the result would describe the last saved state.
            await document.SaveAsync(_shell.Services);
            var isKnown = await _shell.Services.Servers.GetServerNameCheckAsync();
            var result = WorkspaceValidator.Validate(await document.LoadFromDiskAsync(), isKnown);

            Issues.Clear();
            // Each issue shows as "Severity: Message"; the list is replaced only when validation
            // finishes without throwing.
            foreach (var issue in result.Issues)
                Issues.Add($"{issue.Severity}: {issue.Message}");

            StatusText = result.IsValid
                ? "The workspace is valid."
                : $"{result.Errors.Count()} error(s) to fix.";
        });
    }

    /// <summary>Swaps a profile with its neighbour, which is what changes the run order.</summary>
    private void Move(WorkspaceProfileRow? row, int direction)
    {
        if (Document is not { } document || row is null)
            return;

        // The stored Order values may have gaps or be out of sequence, so the list is sorted first
        // and the swap works on positions, not on Order numbers.
        var ordered = document.Workspace.Profiles.OrderBy(p => p.Order).ToList();
        var index = ordered.IndexOf(row.Reference);
        var target = index + direction;
        // A row no longer in the workspace gives index -1, and the first row cannot move up nor
        // the last down; each case leaves the order unchanged.
        if (index < 0 || target < 0 || target >= ordered.Count)
            return;

        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);

        // Orders are renumbered from 1 in list order, so after moving the second of three profiles
        // up they read 1, 2, 3 again with the two swapped.
        document.Update(w => w with
        {
            Profiles = [.. ordered.Select((p, i) => p with { Order = i + 1 })],
        });
    }

    internal async Task RebuildAsync()
    {
        // Clearing first means a rebuild never leaves rows from a previous workspace, and with no
        // workspace the list stays empty. A newer rebuild clears the list again and fills it
        // itself, so this one stops adding rows.
        var rebuild = ++_rebuilds;
        Profiles.Clear();
        if (Document is { } document)
        {
            foreach (var reference in document.Workspace.Profiles.OrderBy(p => p.Order))
            {
                var row = await WorkspaceProfileRow.LoadAsync(reference, document.FullPath(reference.Path));
                if (rebuild != _rebuilds)
                    return;
                Profiles.Add(row);
            }
        }

        OnPropertyChanged(nameof(HasWorkspace));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(FileText));
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Failures are reported in the status line instead of propagating, so the command ends
            // without throwing and the screen stays usable.
            StatusText = "Failed: " + ex.Message;
        }
    }
}

/// <summary>One profile of the workspace, as the list shows it. Read-only: changing the order and
/// adding or removing is the workspace's job, never the profile's.</summary>
/// <param name="Reference">The reference itself, kept so a chosen row can be removed again.</param>
/// <param name="Target">Where the profile points: server and database, or the reason it cannot.</param>
/// <param name="LoadFailed">True when the profile file could not be read.</param>
public sealed record WorkspaceProfileRow(WorkspaceProfileRef Reference, string Target, bool LoadFailed)
{
    /// <summary>Where the file is as the workspace records it.</summary>
    public string Path => Reference.Path;

    /// <summary>Its run order.</summary>
    public int Order => Reference.Order;

    /// <summary>Reads just enough of the profile to say what it points at, without changing it.</summary>
    public static async Task<WorkspaceProfileRow> LoadAsync(WorkspaceProfileRef reference, string fullPath)
    {
        try
        {
            var profile = await ProfileSerializer.LoadAsync(fullPath);
            return new WorkspaceProfileRow(reference, $"{profile.Target.Server} / {profile.Target.Database}", LoadFailed: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or DocumentVersionException)
        {
            return new WorkspaceProfileRow(reference, "Cannot read: " + ex.Message, LoadFailed: true);
        }
    }
}
