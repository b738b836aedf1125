/*
 * Covers three stores, each on a fresh temporary app database. WorkspaceIndex records opened
 * workspaces and their profiles. SchemaSnapshots keeps saved schemas per server and database.
 * RunHistory records dry runs and runs and derives per-database state and server activity from
 * them. Table, Column and Worker come from DocumentTests through the static using.
 */
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Workspaces;
using Garsato.Storage.History;
using Garsato.Storage.Index;
using static Garsato.Tests.Core.DocumentTests;

namespace Garsato.Tests.Storage;

public class IndexAndHistoryTests
{
    [Fact]
    public async Task RecordsRecentWorkspacesAndProfiles()
    {
        var ct = TestContext.Current.CancellationToken;
        var index = new WorkspaceIndex(TempAppDatabase.Create());
        var folder = TempAppDatabase.Folder();
        var profile = new Profile { Name = "Hr", Target = new ProfileTarget("Main", "Hr") };
        var path = Path.Combine(folder, "team.garsato-workspace.json");
        var loaded = new LoadedWorkspace(new Workspace { Name = "Team" }, path,
            [new LoadedProfile(new WorkspaceProfileRef("hr.garsato.json", 1), Path.Combine(folder, "hr.garsato.json"), profile, null)]);

        var id = await index.RecordOpenedAsync(loaded, ct);
        // Recording the same workspace again returns the same id instead of adding a second entry.
        Assert.Equal(id, await index.RecordOpenedAsync(loaded, ct));
        // A profile opened on its own, outside the workspace and aimed at server Test, is recorded
        // as a separate row.
        await index.RecordProfileOpenedAsync(Path.Combine(folder, "other.garsato.json"), profile with { Target = new ProfileTarget("Test", "hr") }, ct);
        // MarkDryRunAsync finds the workspace entry by its file path.
        await index.MarkDryRunAsync(path, DateTimeOffset.UtcNow, ct);

        var recent = Assert.Single(await index.ListRecentAsync(cancellationToken: ct));
        Assert.Equal(("Team", path), (recent.Name, recent.FilePath));
        Assert.NotNull(recent.LastDryRunAt);
        Assert.Null(recent.LastRunAt);
        // Lookups ignore case: "MAIN" and "hr" find the profile stored as Main and Hr.
        Assert.Equal(id, Assert.Single(await index.FindProfilesForDatabaseAsync("MAIN", "hr", ct)).WorkspaceId);
        // The other-servers lookup for Main/Hr returns only the Test profile, whose database "hr"
        // matches regardless of case.
        Assert.Equal("Test", Assert.Single(await index.FindProfilesOnOtherServersAsync("Main", "Hr", ct)).ServerName);
        Assert.Single(await index.ListProfilesAsync(id, ct));

        // Removing the workspace drops it from the recent list, but both profile rows stay.
        Assert.True(await index.RemoveAsync(path, ct));
        Assert.Empty(await index.ListRecentAsync(cancellationToken: ct));
        Assert.Equal(2, (await index.ListProfilesAsync(cancellationToken: ct)).Count);
    }

    [Fact]
    public async Task SavesSchemaSnapshots()
    {
        var ct = TestContext.Current.CancellationToken;
        var snapshots = new SchemaSnapshots(TempAppDatabase.Create());
        var schema = new DatabaseSchema("Hr", [Table(Worker, Column("Id", 1, "int", pk: true))]);
        // Before any save, the latest snapshot is null.
        Assert.Null(await snapshots.GetLatestAsync("s1", "Hr", ct));
        // Saving more than KeepPerDatabase identical snapshots must not disturb which one is
        // latest.
        for (var i = 0; i < SchemaSnapshots.KeepPerDatabase + 2; i++)
            await snapshots.SaveAsync("s1", schema, ct);
        // `with` replaces Tables, so only the column's type differs from the saved copies.
        var changed = schema with { Tables = [Table(Worker, Column("Id", 1, "bigint", pk: true))] };
        var saved = await snapshots.SaveAsync("s1", changed, ct);

        // The lookup by "hr" finds what was saved as "Hr". It returns the last save, with its
        // schema read back and its hash equal to SchemaJson.Hash of that schema.
        var latest = await snapshots.GetLatestAsync("s1", "hr", ct);
        Assert.Equal(saved.Id, latest!.Id);
        Assert.Equal("bigint", latest.Schema.Tables[0].Columns[0].DataType);
        Assert.Equal(SchemaJson.Hash(changed), latest.SchemaHash);
    }

    [Fact]
    public async Task KeepsRunHistory()
    {
        var ct = TestContext.Current.CancellationToken;
        var history = new RunHistory(TempAppDatabase.Create());
        var started = DateTimeOffset.UtcNow;
        // A succeeded dry run of /w.json covering one database on s1.
        var dryRun = new DryRunRecord(RunHistory.NewId(), "/w.json", "wh", started, started.AddSeconds(1), HistoryStatus.Succeeded,
            "0 errors", "/r.html", [new DryRunDatabaseRecord("s1", "Hr", "/hr.json", "ph", "sh", HistoryStatus.Succeeded)]);
        await history.SaveDryRunAsync(dryRun, ct);
        // The latest successful dry run is looked up per workspace path, so another path finds
        // nothing.
        Assert.Null(await history.GetLatestSuccessfulDryRunAsync("/other.json", ct));
        Assert.Equal("sh", Assert.Single((await history.GetLatestSuccessfulDryRunAsync("/w.json", ct))!.Databases).SchemaHash);

        // The run points at the dry run by id and starts as Running with no finish time. null!
        // fills in values it does not have yet.
        var run = new RunRecord(RunHistory.NewId(), dryRun.Id, "/w.json", "wh", "1.0", "pc", "me", "PerRun",
            started.AddMinutes(1), null, HistoryStatus.Running, null!, null!, []);
        await history.StartRunAsync(run, ct);
        // Until it is finished, the run is listed as unfinished.
        Assert.Equal([run.Id], await history.FindUnfinishedRunIdsAsync(ct));
        // Finishing replaces the status, finish time, report and per-table results: one table
        // succeeded, and one failed.
        await history.FinishRunAsync(run with
        {
            FinishedAt = started.AddMinutes(2), Status = HistoryStatus.Succeeded, ReportPath = "/run.html",
            Databases = [new RunDatabaseRecord("s1", "Hr", "/hr.json", 1, started, started, HistoryStatus.Succeeded, 12,
                [new RunTableRecord("dbo.Worker", "Anonymized", 12, 40, HistoryStatus.Succeeded), new RunTableRecord("dbo.Log", "Cleared", 0, 5, HistoryStatus.Failed)])],
        }, ct);
        // Finishing a run that was never started throws KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => history.FinishRunAsync(run with { Id = "nope" }, ct));

        Assert.Empty(await history.FindUnfinishedRunIdsAsync(ct));
        var entries = await history.ListAsync(serverId: "s1", cancellationToken: ct);
        // The run, which started a minute after the dry run, is listed first. RowsAffected is the
        // database total of 12 for the run and null for the dry run.
        Assert.Equal([("Run", 12L), ("DryRun", (long?)null)], entries.Select(e => (e.Kind, e.RowsAffected)));
        Assert.Empty(await history.ListAsync(serverId: "s2", cancellationToken: ct));
        // Both table records come back, including the failed one.
        Assert.Equal(2, Assert.Single(await history.GetRunDatabasesAsync(run.Id, ct)).Tables.Count);

        var state = await history.GetDatabaseStateAsync("s1", "Hr", ct);
        // Both hashes show the dry run's value, even though the run record passes no profile hash
        // of its own.
        Assert.Equal(("ph", "ph"), (state.VerifiedProfileHash, state.RunProfileHash));
        // Only the succeeded table counts as done; the failed dbo.Log is left out.
        Assert.Equal(["dbo.Worker"], state.DoneTables);
        // The activity map is keyed by database name and answers "hr" for a database stored as
        // "Hr".
        var activity = (await history.GetServerActivityAsync("s1", ct))["hr"];
        Assert.Equal(HistoryStatus.Succeeded, activity.LastRunStatus);
        Assert.NotNull(activity.LastVerifiedAt);
    }
}
