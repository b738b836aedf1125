/*
 * Drives the workflow end to end. AppServices is built on a fresh app database, an EngineWorkspace
 * test database is registered as a server, and RunCoordinator dry-runs and executes against it.
 * Execution needs a successful dry run first and uses it up. Targets on the production blocklists
 * or labeled Production are refused. Steps captures progress messages so the startup sequence can
 * be checked.
 */
using Garsato.Core.Profiles;
using Garsato.Core.Risk;
using Garsato.Core.Servers;
using Garsato.Core.Workspaces;
using Garsato.Engine.Execution;
using Garsato.Storage.History;
using Garsato.Storage.Secrets;
using Garsato.Storage.Settings;
using Garsato.Tests.Engine;
using Garsato.Workflow;

namespace Garsato.Tests.Workflow;

public class WorkflowTests
{
    /// <summary>
    /// Keeps every reported message in arrival order.
    /// </summary>
    internal sealed class Steps : IProgress<string>
    {
        public List<string> Reported { get; } = [];
        public void Report(string value) => Reported.Add(value);
    }

    /// <summary>App services on a new app database, the test database's server registered under a
    /// name of its own (its password from the environment, as without an OS secret store), and
    /// reports written to a temporary folder.</summary>
    private static async Task<(AppServices Services, EngineWorkspace Workspace, string Server)> StartAsync(EnvironmentLabel label = EnvironmentLabel.Development, Func<Profile, Profile>? edit = null)
    {
        // A random suffix gives each test its own server name. Environment variables are shared by
        // the whole process, so this keeps the password variable below from colliding between
        // tests.
        var server = "pg-" + Guid.NewGuid().ToString("N")[..8];
        // Every profile is pointed at the new server name with PersonSource cleared, and the
        // optional edit is applied afterwards.
        var workspace = await EngineWorkspace.CreateAsync(p => (edit ?? (e => e))(p with { Target = p.Target with { Server = server }, PersonSource = null }));
        // The password is placed in GARSATO_SERVER__<normalized name>__PASSWORD, the form the
        // registry resolves.
        Environment.SetEnvironmentVariable($"GARSATO_SERVER__{Garsato.Storage.EnvironmentVariables.Normalize(server)}__PASSWORD", workspace.Database.Server.Password);
        var services = AppServices.Create(new Steps(), Path.Combine(workspace.Folder, "app", "garsato.db"));
        // label lets a test register the server as Production; the default is Development.
        await services.Servers.RegisterAsync(workspace.Database.Definition(server) with { EnvironmentLabel = label }, cancellationToken: TestContext.Current.CancellationToken);
        // Reports go under the workspace folder, which the workspace dry run checks.
        await services.Settings.SetAsync(KnownSettings.ReportsFolder, Path.Combine(workspace.Folder, "reports"), TestContext.Current.CancellationToken);
        return (services, workspace, server);
    }

    [Fact]
    public void StartsTheAppServices()
    {
        var steps = new Steps();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "garsato.db");
        var services = AppServices.Create(steps, path);

        // With no OS secure storage, startup says so and falls back to EnvironmentOnlySecretStore.
        Assert.Equal(["Opening the app database…", "App database updated to version 1.", "Opening secure storage…",
            "No OS secure storage; secrets come from environment variables only."], steps.Reported);
        Assert.True(File.Exists(path));
        Assert.IsType<EnvironmentOnlySecretStore>(services.Secrets);
        Assert.Equal(2, services.Providers.SupportedProviders.Count);
    }

    [Fact]
    public async Task DryRunsAProfileAndAWorkspace()
    {
        var ct = TestContext.Current.CancellationToken;
        var (services, workspace, _) = await StartAsync();
        var coordinator = new RunCoordinator(services);

        // A single profile file can be dry-run without a workspace.
        var single = await RunCoordinator.LoadSingleProfileAsync(Path.Combine(workspace.Folder, "hr.garsato.json"), cancellationToken: ct);
        var profileRun = await coordinator.DryRunAsync(single, cancellationToken: ct);
        Assert.True(profileRun.Result.CanExecute);
        Assert.True(File.Exists(profileRun.Report!.HtmlPath));
        Assert.False(profileRun.BlockedTarget);

        var loaded = await workspace.LoadAsync();
        // Recording the workspace in the index first gives the dry run an entry on which to set
        // LastDryRunAt.
        await services.Index.RecordOpenedAsync(loaded, ct);
        var workspaceRun = await coordinator.DryRunAsync(loaded, cancellationToken: ct);
        Assert.StartsWith(Path.Combine(workspace.Folder, "reports"), workspaceRun.Report!.HtmlPath);

        // Both dry runs, of the profile and of the workspace, are stored as succeeded DryRun
        // entries.
        Assert.Equal(2, (await services.History.ListAsync(cancellationToken: ct)).Count(e => e.Kind == "DryRun" && e.Status == HistoryStatus.Succeeded));
        Assert.NotNull(await services.History.GetLatestSuccessfulDryRunAsync(loaded.FilePath, ct));
        Assert.NotNull(Assert.Single(await services.Index.ListRecentAsync(cancellationToken: ct)).LastDryRunAt);
        // A successful workspace dry run leaves a key that permits execution.
        Assert.True(coordinator.HasDryRunKey(loaded));
    }

    [Fact]
    public async Task ExecutesAfterTheDryRun()
    {
        var ct = TestContext.Current.CancellationToken;
        // The workers' birth dates are kept and marked as a quasi-identifier.
        static Profile MarkBirthDates(Profile profile)
        {
            var worker = profile.FindTable(EngineWorkspace.Worker)!;
            return profile.WithTable(worker with { Columns = [.. worker.Columns.Select(c => c.Column == "born" ? c with { QuasiIdentifier = true } : c)] });
        }
        var (services, workspace, _) = await StartAsync(edit: MarkBirthDates);
        var coordinator = new RunCoordinator(services);
        var loaded = await workspace.LoadAsync();
        var consent = new ExecutionConsent("Team", workspace.Database.Name);

        // Before any dry run, execution is refused with a single reason, and nothing is changed.
        var early = await coordinator.ExecuteAsync(loaded, consent, null, null, ct);
        Assert.Equal(["No successful dry run for this workspace. Run a dry run first."], early.RefusedReasons);

        await coordinator.DryRunAsync(loaded, cancellationToken: ct);
        var outcome = await coordinator.ExecuteAsync(loaded, consent, null, null, ct);

        Assert.Empty(outcome.RefusedReasons);
        Assert.Equal(RunStatus.Succeeded, outcome.Result.Status);
        Assert.Null(outcome.ComplianceError);
        Assert.True(File.Exists(outcome.Report!.HtmlPath));
        Assert.True(File.Exists(outcome.Compliance!.HtmlPath));
        // Each kept birth date is a group of one.
        Assert.Equal(RiskVerdict.High, outcome.ResidualRisk);
        // After execution, no worker email keeps the original company domain, and audit_log is
        // empty.
        Assert.Equal(0L, await workspace.Database.ScalarAsync<long>("SELECT count(*) FROM hr.worker WHERE email LIKE '%@firma.ba'"));
        Assert.Equal(0L, await workspace.Database.ScalarAsync<long>("SELECT count(*) FROM hr.audit_log"));

        var run = (await services.History.ListAsync(cancellationToken: ct)).First(e => e.Kind == "Run");
        Assert.Equal((HistoryStatus.Succeeded, outcome.Report.HtmlPath), (run.Status, run.ReportPath));
        // The run record holds one database with three table results.
        Assert.Equal(3, Assert.Single(await services.History.GetRunDatabasesAsync(run.Id, ct)).Tables.Count);
        // Execution uses up the dry-run key, so another execution needs a new dry run.
        Assert.False(coordinator.HasDryRunKey(loaded));
    }

    [Fact]
    public async Task RefusesProductionTargets()
    {
        var ct = TestContext.Current.CancellationToken;
        var (services, workspace, server) = await StartAsync();
        var coordinator = new RunCoordinator(services);
        var loaded = await workspace.LoadAsync();
        var consent = new ExecutionConsent("Team", workspace.Database.Name);
        await coordinator.DryRunAsync(loaded, cancellationToken: ct);

        // Blocking both the host and the database name yields two separate blocklist reasons, and
        // the data stays unchanged.
        await services.Settings.SetListAsync(KnownSettings.BlockedServers, [workspace.Database.Server.Host!], ct);
        await services.Settings.SetListAsync(KnownSettings.BlockedDatabases, [workspace.Database.Name], ct);
        var refused = await coordinator.ExecuteAsync(loaded, consent, null, null, ct);
        Assert.True(refused.BlockedTarget);
        Assert.Equal(2, refused.RefusedReasons.Count(r => r.Contains("production blocklist")));
        Assert.Equal("Marko", await workspace.Database.ScalarAsync<string>("SELECT first_name FROM hr.worker WHERE id = 1"));

        var registered = (await services.Servers.GetByNameAsync(server, ct))!;
        // Once the server is relabeled Production, the dry run reports a ProductionServer issue,
        // and WhyServerBlocked explains it as "Labeled Production".
        await services.Servers.UpdateAsync(registered.Id, registered.Definition with { EnvironmentLabel = EnvironmentLabel.Production }, ct);
        var production = await coordinator.DryRunAsync(loaded, cancellationToken: ct);
        Assert.Contains(production.Result.AllIssues, i => i.Code == "ProductionServer");
        Assert.StartsWith("Labeled Production", AppServices.WhyServerBlocked(registered.Definition with { EnvironmentLabel = EnvironmentLabel.Production }, await services.GetProductionGuardAsync(ct)));

        // A name such as Sales_PROD_copy is blocked until AllowProdDatabaseNames is set. The
        // workspace's database stays blocked because it is on the explicit blocklist.
        Assert.NotNull(AppServices.WhyDatabaseBlocked("Sales_PROD_copy", await services.GetProductionGuardAsync(ct)));
        await services.Settings.SetAsync(KnownSettings.AllowProdDatabaseNames, "true", ct);
        Assert.Null(AppServices.WhyDatabaseBlocked("Sales_PROD_copy", await services.GetProductionGuardAsync(ct)));
        Assert.NotNull(AppServices.WhyDatabaseBlocked(workspace.Database.Name, await services.GetProductionGuardAsync(ct)));
    }
}
