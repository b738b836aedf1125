/*
 * Exercises the PostgreSQL provider against a live database that TestDatabase creates for each
 * test, running its setup script before the provider is called. Each test covers one slice of the
 * provider: connection checks, server info and database listing, schema reading, sampling and
 * paging rows, and the session that does bulk map-table work. The static table names point at the
 * hr tables that TestDatabase sets up. One provider instance serves every call within a test, so
 * the tests rely on it keeping no state between calls.
 */
using Garsato.Core.Schema;
using Garsato.Providers.Abstractions;
using Garsato.Providers.PostgreSql;

namespace Garsato.Tests.PostgreSql;

public class PostgreSqlProviderTests
{
    private static readonly TableName Worker = new("hr", "worker");
    private static readonly TableName AuditLog = new("hr", "audit_log");
    private readonly PostgreSqlProvider _provider = new();

    [Fact]
    public async Task TestsAConnection()
    {
        // The setup script is only SELECT 1, because a connection check needs no tables.
        var database = await TestDatabase.CreateAsync("SELECT 1");
        var ok = await _provider.TestServerConnectionAsync(database.Connection(), TestContext.Current.CancellationToken);
        Assert.True(ok.Success);
        // Matching only the "PostgreSQL 1" prefix accepts any major version whose first digit is
        // 1, so the test is not tied to one release.
        Assert.StartsWith("PostgreSQL 1", ok.ServerVersion);

        // The expected message is a password failure, so the argument replaces the password. The
        // failure comes back through Success and ErrorMessage rather than being thrown.
        var wrong = await _provider.TestServerConnectionAsync(database.Connection("wrong"), TestContext.Current.CancellationToken);
        Assert.False(wrong.Success);
        Assert.Contains("password authentication failed", wrong.ErrorMessage);
    }

    [Fact]
    public async Task ReadsServerInfoAndListsDatabases()
    {
        var ct = TestContext.Current.CancellationToken;
        var database = await TestDatabase.CreateAsync("SELECT 1");
        var info = await _provider.ReadServerInfoAsync(database.Connection(), ct);
        // Product must be the name plus major.minor only, with nothing after the number.
        Assert.Matches(@"^PostgreSQL \d+\.\d+$", info.Product);
        // The test connects as the postgres superuser, so IsAdmin must be true.
        Assert.Equal(("postgres", true), (info.Login, info.IsAdmin));

        var listed = await _provider.ListDatabasesAsync(database.Connection(), ct);
        // Assert.Single with a predicate both finds this test's database and proves it is listed
        // only once, even when other test databases share the server.
        var mine = Assert.Single(listed, d => d.Name == database.Name);
        Assert.Equal("ONLINE", mine.State);
        Assert.True(mine.SizeMb > 0);
        // The postgres and template0 databases must be filtered out of the listing.
        Assert.DoesNotContain(listed, d => d.Name is "postgres" or "template0");
    }

    [Fact]
    public async Task ReadsASchema()
    {
        // Never analyzed; the inserting session hands its statistics on before it answers.
        var database = await TestDatabase.CreateAsync(TestDatabase.Schema + "SELECT pg_stat_force_next_flush();");
        var schema = await _provider.ReadSchemaAsync(database.Connection(), database.Name, TestContext.Current.CancellationToken);

        // Tables come back sorted by qualified name, not in the order they were created.
        Assert.Equal(["hr.audit_log", "hr.department", "hr.worker"], schema.Tables.Select(t => t.Name.ToString()));
        var worker = schema.GetTable(Worker);
        Assert.Equal(3, worker.RowCountEstimate);
        // Columns keep their table order, and the computed full_name column is included last.
        Assert.Equal(["id", "first_name", "last_name", "email", "phone", "salary", "born", "department_id", "note", "full_name"],
            worker.Columns.Select(c => c.Name));
        var id = worker.GetColumn("id");
        // DataType is the bare type name, while TypeText carries the modifiers, as the varchar(50)
        // and numeric(10,2) checks below show.
        Assert.True(id is { IsPrimaryKey: true, IsIdentity: true, IsNullable: false, DataType: "integer" });
        Assert.Equal("character varying(50)", worker.GetColumn("first_name").TypeText);
        Assert.False(worker.GetColumn("first_name").IsNullable);
        Assert.Equal("numeric(10,2)", worker.GetColumn("salary").TypeText);
        Assert.True(worker.GetColumn("email").IsUnique);
        Assert.True(worker.GetColumn("department_id").IsForeignKey);
        Assert.True(worker.GetColumn("full_name").IsComputed);
        // PrimaryKey is nullable in the model, and this table has one, so the ! only reaches
        // Columns.
        Assert.Equal(["id"], worker.PrimaryKey!.Columns);

        var fk = Assert.Single(worker.ForeignKeys);
        // The single key links department_id to department.id. The same key object must also
        // appear in department's ReferencedBy, so the reader fills in both ends of each key.
        Assert.Equal((new TableName("hr", "department"), "department_id", "id"), (fk.ToTable, fk.FromColumns[0], fk.ToColumns[0]));
        Assert.Equal(fk, Assert.Single(schema.GetTable(new TableName("hr", "department")).ReferencedBy));
        // Exactly one trigger is expected on worker, and it must equal a TriggerInfo built from
        // its name and false.
        Assert.Equal(new TriggerInfo("worker_touch", false), Assert.Single(worker.Triggers));
        // The unique constraint on department.name must appear among UniqueConstraints as a
        // one-column entry.
        Assert.Contains(schema.GetTable(new TableName("hr", "department")).UniqueConstraints, u => u.Columns.SequenceEqual(["name"]));
    }

    [Fact]
    public async Task SamplesCountsAndReadsRows()
    {
        var ct = TestContext.Current.CancellationToken;
        var database = await TestDatabase.CreateAsync();
        var connection = database.Connection();

        // Asking for 10 values yields two from a three-row table, so the count is an upper bound.
        // Order() is needed because sampling order is not fixed.
        var phones = await _provider.SampleValuesAsync(connection, database.Name, Worker, "phone", 10, ct);
        Assert.Equal(["+387 61 111 222", "+387 62 333 444"], phones.Order());
        // A limit of 1 must return exactly one value.
        Assert.Single(await _provider.SampleValuesAsync(connection, database.Name, Worker, "department_id", 1, ct));
        Assert.Equal(3, await _provider.CountRowsAsync(connection, database.Name, Worker, ct));

        var rows = new List<object?[]>();
        // With first_name as the order column and a limit of 2, the two alphabetically first rows
        // come back: ids 2 and 3, not 1 and 2. Each row is an object array in the order the
        // columns were requested.
        await foreach (var row in _provider.ReadRowsAsync(connection, database.Name, Worker, ["id", "first_name", "last_name"], ["first_name"], 2, ct))
            rows.Add(row);
        Assert.Equal([[2, "Ana", "Kovač"], [3, "Ivan", "Horvat"]], rows);
    }

    [Fact]
    public async Task RunsTheExecutorsSessionWork()
    {
        var ct = TestContext.Current.CancellationToken;
        var database = await TestDatabase.CreateAsync();
        // Everything below runs on this one session, so the map tables it creates are still there
        // for the later calls.
        await using var session = await _provider.OpenSessionAsync(database.Connection(), database.Name, ct);

        // The map table is keyed by worker.id and holds new values for first_name and email.
        await session.CreateMapTableAsync("#map_worker", Worker, ["id"], ["first_name", "email"], ct);
        // Columns are named by position: KeyColumn(0) is the first key, ValueColumn(0) and
        // ValueColumn(1) are the two values, then BatchColumn. Id 1 is in batch 0; ids 2 and 3 are
        // in batch 1.
        var loaded = await session.BulkLoadAsync(new BulkLoadRequest("#map_worker",
            [MapTable.KeyColumn(0), MapTable.ValueColumn(0), MapTable.ValueColumn(1), MapTable.BatchColumn],
            [[1, "Amar", "amar@example.com", 0], [2, "Lejla", "lejla@example.com", 1], [3, "Emir", null, 1]]), ct);
        Assert.Equal(3, loaded);
        // Updating batch 0 touches only id 1, so the count is 1 and id 2 keeps its name. full_name
        // is regenerated from the new first name.
        Assert.Equal(1, await session.UpdateFromMapAsync(Worker, "#map_worker", ["id"], ["first_name", "email"], 0, ct));
        Assert.Equal("Amar Petrović", await database.ScalarAsync<string>("SELECT full_name FROM hr.worker WHERE id = 1"));
        Assert.Equal("Ana", await database.ScalarAsync<string>("SELECT first_name FROM hr.worker WHERE id = 2"));
        // Batch 1 updates the other two rows. Its null email is written as null, which leaves
        // exactly one worker without an email.
        Assert.Equal(2, await session.UpdateFromMapAsync(Worker, "#map_worker", ["id"], ["first_name", "email"], 1, ct));
        Assert.Equal(1L, await database.ScalarAsync<long>("SELECT count(*) FROM hr.worker WHERE email IS NULL"));

        // A text map pairs an old string with its replacement and is loaded through OldValueColumn
        // and NewValueColumn only.
        await session.CreateTextMapTableAsync("#text_map", ct);
        await session.BulkLoadAsync(new BulkLoadRequest("#text_map", [MapTable.OldValueColumn, MapTable.NewValueColumn],
            [["marko@firma.ba", "amar@example.com"]]), ct);
        // Every audit_log row whose worker_email equals an old value is rewritten; two rows match.
        Assert.Equal(2, await session.UpdateTextReferencesAsync(AuditLog, "worker_email", "#text_map", ct));

        // DisableTriggersAsync turns off every trigger on the table, which pg_trigger shows as
        // 'D'. EnableTriggerAsync restores one trigger by name to 'O', the normal firing mode.
        await session.DisableTriggersAsync(Worker, ct);
        Assert.Equal("D", (await database.ScalarAsync<char>("SELECT tgenabled FROM pg_trigger WHERE tgname = 'worker_touch'")).ToString());
        await session.EnableTriggerAsync(Worker, "worker_touch", ct);
        Assert.Equal("O", (await database.ScalarAsync<char>("SELECT tgenabled FROM pg_trigger WHERE tgname = 'worker_touch'")).ToString());

        var deleted = new List<int>();
        // Batches of two over five rows give 2, 2, 1, and then 0 once the table is empty. A caller
        // loops until a call returns zero.
        for (var i = 0; i < 4; i++)
            deleted.Add(await session.DeleteBatchAsync(AuditLog, 2, ct));
        Assert.Equal([2, 2, 1, 0], deleted);
        // A fresh row is inserted so the truncate has something to remove.
        await database.ExecuteAsync("INSERT INTO hr.audit_log VALUES ('x', NULL)");
        await session.TruncateTableAsync(AuditLog, ct);
        Assert.Equal(0L, await database.ScalarAsync<long>("SELECT count(*) FROM hr.audit_log"));
        // PostgreSQL refuses to truncate department while worker references it through a foreign
        // key, so the call fails and both rows stay.
        await Assert.ThrowsAnyAsync<Exception>(() => session.TruncateTableAsync(new TableName("hr", "department"), ct));
        Assert.Equal(2L, await database.ScalarAsync<long>("SELECT count(*) FROM hr.department"));
    }
}
