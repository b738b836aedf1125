/*
 * Covers the desktop workspace pages, from creating a workspace file through managing its profile
 * list, validation, settings, saving, reopening, and finally a dry run and execution.
 * NewWorkspaceAsync prepares a database whose profile is flushed to disk and a workspace created
 * through the New command. The dialog stub's PickedFile decides which path each command reads or
 * writes. Pages are read again from the shell after navigation, because each visit can produce a
 * new view model.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Profiles;
using Garsato.Core.Workspaces;
using Garsato.Desktop.ViewModels;
using static Garsato.Tests.Desktop.DesktopFixture;

namespace Garsato.Tests.Desktop;

public class WorkspaceTests
{
    /// <summary>A workspace made with "New" in a temporary folder, holding the test database's saved profile.</summary>
    private static async Task<(DesktopFixture Fixture, WorkspaceViewModel Page, string Folder, string ProfilePath)> NewWorkspaceAsync()
    {
        var fixture = await CreateAsync();
        var database = await fixture.OpenDatabaseAsync();
        // Labelling hr.audit_log Clear gives the saved profile a change that a run performs;
        // DryRunsAndExecutesTheWholeWorkspace later checks that the table is empty.
        database.Tables.Single(t => t.Name == "hr.audit_log").ChosenLabel = ClassificationLabels.Clear;
        var document = (await fixture.DatabaseNodeAsync()).Document!;
        // Flushing writes the profile file, so the workspace can add it by path.
        await document.FlushAsync();

        var folder = Directory.CreateTempSubdirectory().FullName;
        fixture.Shell.ShowWorkspaceCommand.Execute(null);
        var page = Assert.IsType<WorkspaceViewModel>(fixture.Shell.Content);
        // The stubbed dialog answers New with this file in the temporary folder.
        fixture.Dialogs.PickedFile = Path.Combine(folder, "team" + WorkspaceSerializer.FileExtension);
        await page.NewCommand.ExecuteAsync(null);
        // New replaces the shell's content, so the page is read again from the shell rather than
        // using the page it started from.
        return (fixture, Assert.IsType<WorkspaceViewModel>(fixture.Shell.Content), folder, document.FilePath);
    }

    [AvaloniaFact]
    public async Task ShowsTheGettingStartedStepsAndOpensARecentWorkspace()
    {
        var (fixture, _, _, _) = await NewWorkspaceAsync();
        fixture.Shell.ShowStartCommand.Execute(null);
        var start = Assert.IsType<StartViewModel>(fixture.Shell.Content);
        // The start page fills its lists asynchronously; it waits until all five steps and the one
        // recent workspace are there.
        await Until(() => start.GettingStarted.Count == 5 && start.RecentWorkspaces.Count == 1);

        // After a server is known and a workspace exists, the first two steps are done and the
        // other three are still to do.
        Assert.Equal([StepState.Done, StepState.Done, StepState.Todo, StepState.Todo, StepState.Todo], start.GettingStarted.Select(s => s.State));
        Assert.Equal("✓", start.GettingStarted[0].Marker);
        Assert.Single(start.Servers);
        var recent = Assert.Single(start.RecentWorkspaces);
        await fixture.Shell.OpenWorkspaceCommand.ExecuteAsync(recent.FilePath);
        Assert.IsType<WorkspaceViewModel>(fixture.Shell.Content);
        Assert.Equal(recent.FilePath, fixture.Shell.Workspace!.FilePath);
    }

    [AvaloniaFact]
    public async Task BuildsValidatesAndReopensAWorkspace()
    {
        var (fixture, page, folder, profilePath) = await NewWorkspaceAsync();
        Assert.True(File.Exists(fixture.Dialogs.PickedFile));

        var other = Path.Combine(folder, "other" + ProfileSerializer.FileExtension);
        await ProfileSerializer.SaveAsync(new Profile { Name = "other", Target = new ProfileTarget("nowhere", "db") }, other);
        // The loop adds the saved profile (count 1), then a profile aimed at a server that does
        // not exist (count 2), then the first profile again, which is refused, so the count stays
        // 2.
        foreach (var (path, count) in new[] { (profilePath, 1), (other, 2), (profilePath, 2) })
        {
            fixture.Dialogs.PickedFile = path;
            await page.AddProfileCommand.ExecuteAsync(null);
            await Until(() => page.Profiles.Count == count);
        }
        Assert.Equal("That profile is already in the workspace.", page.StatusText);
        await Until(() => page.Profiles.Count == 2);
        // Moving the second entry up puts "other" first. Its path is stored relative to the
        // workspace folder.
        page.MoveUpCommand.Execute(page.Profiles[1]);
        await Until(() => page.Profiles.Count == 2 && page.Profiles[0].Path == "other.garsato.json");

        // The "other" profile's server "nowhere" is the single validation error. Removing that
        // entry makes the workspace valid.
        await page.ValidateCommand.ExecuteAsync(null);
        Assert.Equal("1 error(s) to fix.", page.StatusText);
        Assert.Contains(page.Issues, i => i.StartsWith("Error: Profile 'other.garsato.json' targets server 'nowhere'"));
        page.RemoveCommand.Execute(page.Profiles[0]);
        await page.ValidateCommand.ExecuteAsync(null);
        Assert.Equal("The workspace is valid.", page.StatusText);

        var settings = Assert.IsType<WorkspaceSettingsViewModel>(page.Inspector);
        // A blank name is set before the real one, so the settings pass through an empty value and
        // then recover.
        settings.Name = " ";
        settings.Name = "Payroll";
        settings.Locale = "de";
        settings.MinGroupSize = settings.MinGroupSizes[^1];
        settings.AddPersonSetCommand.Execute(null);
        settings.PersonSets[0].Table = "hr.worker";
        settings.PersonSets[0].KeyColumn = "id";
        // With a stored key mode, GenerateKey creates the key and reports it through environment
        // variables.
        settings.KeyMode = KeyMode.Stored;
        await settings.GenerateKeyCommand.ExecuteAsync(null);
        Assert.Contains("environment variables", settings.KeyStatus);
        // Each of those quick changes rebuilt the list; the profile is listed once.
        await Task.Delay(250);
        Render();
        Assert.Single(page.Profiles);
        // Taken down, the view's profile box loses its items; the person set stays.
        Render();
        fixture.Shell.ShowStartCommand.Execute(null);
        Render();
        fixture.Shell.ShowWorkspaceCommand.Execute(null);
        Render();
        // Coming back to the workspace may produce a new page, so it is read from the shell again
        // before saving.
        page = (WorkspaceViewModel)fixture.Shell.Content!;
        await page.SaveCommand.ExecuteAsync(null);

        // The saved file is read directly to check that every setting reached disk. The person
        // set's identity source points at the remaining profile's relative path.
        var saved = WorkspaceSerializer.Deserialize(await File.ReadAllTextAsync(fixture.Shell.Workspace!.FilePath));
        Assert.Equal(("Payroll", "de", KeyMode.Stored), (saved.Name, saved.Locale, saved.KeyMode));
        Assert.Equal(settings.MinGroupSizes[^1], saved.MinGroupSize);
        Assert.Equal(new IdentitySource(saved.Profiles[0].Path, new("hr", "worker"), "id"), saved.PersonSets.Single().IdentitySource);

        // Opening the saved file through the dialog stub loads the workspace name back into the
        // shell.
        fixture.Dialogs.PickedFile = fixture.Shell.Workspace.FilePath;
        fixture.Shell.ShowWorkspaceCommand.Execute(null);
        await ((WorkspaceViewModel)fixture.Shell.Content!).OpenCommand.ExecuteAsync(null);
        Assert.Equal("Payroll", fixture.Shell.Workspace!.Workspace!.Name);
    }

    [AvaloniaFact]
    public async Task DryRunsAndExecutesTheWholeWorkspace()
    {
        var (fixture, page, _, profilePath) = await NewWorkspaceAsync();
        fixture.Dialogs.PickedFile = profilePath;
        await page.AddProfileCommand.ExecuteAsync(null);

        // Unsaved changes are not dry run: the files on disk are what a run reads.
        page.DryRunCommand.Execute(null);
        var refused = Assert.IsType<DryRunViewModel>(fixture.Shell.Content);
        await Until(() => !refused.IsBusy && refused.StatusText.Contains("Save it first", StringComparison.Ordinal));

        fixture.Shell.ShowWorkspaceCommand.Execute(null);
        page = (WorkspaceViewModel)fixture.Shell.Content!;
        // Saving first lets the dry run read the workspace from disk.
        await page.SaveCommand.ExecuteAsync(null);
        page.DryRunCommand.Execute(null);
        var dryRun = Assert.IsType<DryRunViewModel>(fixture.Shell.Content);
        await Until(() => dryRun.HasResult && !dryRun.IsBusy);
        // The status text is passed as the assert message, so a failure shows why the dry run
        // blocks execution.
        Assert.True(dryRun.CanExecute, dryRun.StatusText);

        dryRun.ContinueToExecuteCommand.Execute(null);
        var execute = Assert.IsType<ExecuteViewModel>(fixture.Shell.Content);
        // A typed value that differs from the workspace name keeps the Execute command disabled;
        // only the exact name enables the next consent step.
        Assert.True(execute.RequiresWorkspaceName);
        execute.TypedWorkspaceName = "team";
        Assert.False(execute.ExecuteCommand.CanExecute(null));
        execute.TypedWorkspaceName = fixture.Shell.Workspace!.Workspace!.Name;
        Assert.True(execute.RequiresDatabaseName);
        execute.TypedDatabaseName = fixture.Database.Name;
        await execute.ExecuteCommand.ExecuteAsync(null);
        Assert.Equal("Run Succeeded.", execute.StatusText);
        // The run cleared hr.audit_log because NewWorkspaceAsync labelled it Clear.
        Assert.Equal(0L, await fixture.Database.ScalarAsync<long>("SELECT count(*) FROM hr.audit_log"));
    }
}
