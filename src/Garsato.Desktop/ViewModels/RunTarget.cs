using Garsato.Core.Workspaces;
using Garsato.Desktop.ViewModels.Explorer;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One target database and everything needed to run a command against it.
/// Database agnostic on purpose: every run page is reused for every
/// database, so the entry page only has to produce a target like this.
/// </summary>
public sealed record RunTarget(
    string Title, string Path, string? DatabaseName,
    Func<Task<LoadedWorkspace>> LoadAsync, Action Back)
{
    /// <summary>True when the target is a single database inside a server.</summary>
    public bool IsSingleDatabase => DatabaseName != null;

    /// <summary>A profile opened on its own – a one database workspace.</summary>
    public static RunTarget ForDatabase(
        DatabaseNodeViewModel node, Services.ProfileDocument document, MainWindowViewModel shell) =>
        new(node.Name, document.FilePath, node.Name,
            // Dry running works on the profile saved on disk: unsaved edits
            // are flushed and saved first, so the preview never shows
            // something the following run would not do.
            async () =>
            {
                // Flush before checking IsDirty, so pending edits count as unsaved changes.
                await document.FlushAsync();
                // Saving also covers a profile that was never written, since the loader below only
                // reads the file at FilePath.
                if (document.IsDirty || !document.ExistsOnDisk)
                {
                    await document.SaveAsync();
                }
                var locale = await node.Services.Settings.GetAsync(Storage.Settings.KnownSettings.DefaultLocale);
                return await Workflow.RunCoordinator.LoadSingleProfileAsync(
                    document.FilePath, locale);
            },
            // From a profile's run page, Back returns to its database node.
            () => shell.Navigate(node));

    /// <summary>A workspace opened on its own – dry run it as saved.</summary>
    public static RunTarget ForWorkspace(Services.WorkspaceDocument workspace, MainWindowViewModel shell) =>
        new(workspace.Workspace.Name, workspace.FilePath, DatabaseName: null,
            // A dry run reads the workspace exactly as it is on disk, so
            // unsaved edits cannot be dry run – save first.
            async () =>
            {
                // Thrown inside the loader, so the error surfaces when the run page loads, not
                // when the target is built.
                if (workspace.IsDirty)
                {
                    throw new InvalidOperationException(
                        "The workspace has unsaved changes. Save it first – the dry run reads the files on disk.");
                }
                return await workspace.LoadFromDiskAsync();
            },
            // Back from a workspace run returns to the workspace editor.
            shell.ShowWorkspace);

    /// <summary>The dry run already done for this target, if any.</summary>
    public Workflow.DryRunOutcome? LastDryRun(MainWindowViewModel shell) =>
        shell.LastDryRun is { } dryRun
        && string.Equals(dryRun.Result.Plan.Workspace.FilePath, Path, StringComparison.OrdinalIgnoreCase)
            ? dryRun
            : null;
}
