using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Workspaces;
using Garsato.Workflow;

namespace Garsato.Desktop.Services;

/// <summary>
/// Радни пројекат на диску. WorkspaceDocument чува путању фајла, тренутни
/// <see cref="Workspace"/>, ознаку несачуваних промјена и запис у индексу.
///
/// Овде нема пословне логике: само однос према диску, индексу и промјенама.
/// </summary>
public sealed partial class WorkspaceDocument : ObservableObject
{
    public string  FilePath { get; }
    /// <summary>
    /// Falls back to "." when the path has no parent directory, such as a root.
    /// </summary>
    public string  Directory => Path.GetDirectoryName(FilePath) ?? ".";

    [ObservableProperty]
    public partial Workspace? Workspace { get; private set; }

    [ObservableProperty]
    public partial bool IsDirty { get; private set; }

    /// <summary>Id записа у workspace индексу.</summary>
    public string?   IndexId { get; private set; }

    public event EventHandler? Changed;

    private WorkspaceDocument(string filePath, Workspace workspace, bool isDirty)
    {
        // The path is made absolute once here, so Directory and every relative path later resolve
        // the same way even if the current directory changes.
        FilePath = Path.GetFullPath(filePath);
        Workspace = workspace;
        IsDirty = isDirty;
    }

    /// <summary>Нови, још несачуван workspace.</summary>
    public static WorkspaceDocument Create(string filePath, string? locale)
    {
        var name = Path.GetFileName(filePath);
        // "Име.garsato-workspace.json" даје "Име".
        if (name.EndsWith(".garsato-workspace.json", StringComparison.OrdinalIgnoreCase))
        {
            // GetFileNameWithoutExtension would strip only ".json" and leave
            // "Name.garsato-workspace".
            name = name[..^".garsato-workspace.json".Length];
        }
        else
        {
            name = Path.GetFileNameWithoutExtension(name);
        }

        var workspace = new Workspace { Name = name, Locale = locale ?? "bs" };
        // A new document starts dirty because nothing has been written to disk yet.
        return new WorkspaceDocument(filePath, workspace, isDirty: true);
    }

    public static async Task<WorkspaceDocument> OpenAsync(string filePath, AppServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var loaded = WorkspaceSerializer.Deserialize(await File.ReadAllTextAsync(filePath), Path.GetFileName(filePath));
        var doc = new WorkspaceDocument(filePath, loaded, isDirty: false);

        // Отворени workspace се биљежи у индексу.
        await doc.RecordAsync(services);
        return doc;
    }

    /// <summary>
    /// Примјењује промјену на workspace, означава документ као измијењен и
    /// подиже <see cref="Changed"/>.
    /// </summary>
    public void Update(Func<Workspace, Workspace> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Workspace = change(Workspace!);
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Path of a profile relative to the workspace directory.</summary>
    public string RelativePath(string profilePath) =>
        Path.GetRelativePath(Directory, Path.GetFullPath(profilePath)).Replace('\\', '/');

    /// <summary>Turns a path relative to the workspace into an absolute one.</summary>
    public string FullPath(string relativePath) =>
        Path.GetFullPath(Path.Combine(Directory, relativePath));

    /// <summary>Add the profile into workspace. False when the profile is already present.</summary>
    public bool AddProfile(string profilePath)
    {
        var relative = RelativePath(profilePath);
        // Duplicates are matched on the relative path, ignoring case, so the same file added by
        // two differently cased paths counts as present.
        if (Workspace!.Profiles.Any(p => string.Equals(p.Path, relative, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Order continues from the highest existing value, not from the count: orders 1 and 4 give
        // 5, and gaps are never refilled. An empty list starts at 1.
        var order = Workspace.Profiles.Count == 0
            ? 1
            : Workspace.Profiles.Max(p => p.Order) + 1;

        Update(w => w with
        {
            Profiles = [.. w.Profiles, new WorkspaceProfileRef(relative, order)],
        });
        return true;
    }

    public async Task SaveAsync(AppServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        await WorkspaceSerializer.SaveAsync(Workspace!, FilePath);
        // The flag is cleared before the index is updated, so a failure while recording still
        // leaves a saved document marked clean.
        IsDirty = false;
        await RecordAsync(services);
    }

    public Task<LoadedWorkspace> LoadFromDiskAsync() => WorkspaceSerializer.LoadAsync(FilePath);

    private async Task RecordAsync(AppServices services)
    {
        // The index entry is built from a fresh read of the file on disk, not from the in-memory
        // Workspace, so it reflects exactly what was written or opened.
        var loaded = await LoadFromDiskAsync();
        IndexId = await services.Index.RecordOpenedAsync(loaded);
    }
}
