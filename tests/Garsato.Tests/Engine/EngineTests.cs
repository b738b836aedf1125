/*
 * Tests the engine end to end against a PostgreSQL test database prepared by EngineWorkspace. The
 * flow goes from classification suggestions to an execution plan, a dry run, consent-checked
 * execution, and finally the written reports. Planning, the dry run and execution all share one
 * workspace instance, so they use the same masking key; that is why dry-run samples predict what
 * execution writes. Profiles are varied through CreateAsync's edit callback to produce specific
 * issues or failures.
 */
using Garsato.Core.Profiles;
using Garsato.Core.Servers;
using Garsato.Core.Validation;
using Garsato.Engine.DryRun;
using Garsato.Engine.Execution;
using Garsato.Engine.Planning;
using Garsato.Reporting;
using static Garsato.Tests.Engine.EngineWorkspace;

namespace Garsato.Tests.Engine;

public class EngineTests
{
    [Fact]
    public async Task SuggestsClassificationsAndRulesAndAcceptsThem()
    {
        // CreateAsync has already accepted the suggestions, so the profile checked below matches
        // them.
        var workspace = await CreateAsync();

        Assert.Equal(TableClassification.Anonymized, workspace.Suggestions.ForTable(Worker)!.Classification);
        Assert.Equal(TableClassification.Cleared, workspace.Suggestions.ForTable(new("hr", "audit_log"))!.Classification);
        Assert.Equal(TableClassification.Unchanged, workspace.Suggestions.ForTable(new("hr", "department"))!.Classification);
        Assert.Equal(RuleType.FakeEmail, workspace.Suggestions.ForColumn(Ticket, "contact")!.Rule!.Type);

        // Accepted suggestions give every worker column a rule. Columns that keep their values,
        // such as id, department_id and full_name, get an explicit Keep.
        var worker = workspace.Profile.FindTable(Worker)!;
        Assert.Equal(TableClassification.Anonymized, worker.Classification);
        Assert.Equal(
            [("id", RuleType.Keep), ("first_name", RuleType.PersonFirstName), ("last_name", RuleType.PersonLastName),
             ("email", RuleType.FakeEmail), ("phone", RuleType.FakePhone), ("salary", RuleType.NumericNoise),
             ("department_id", RuleType.Keep), ("note", RuleType.RedactText), ("full_name", RuleType.Keep)],
            worker.Columns.Where(c => c.Rule is not null).Select(c => (c.Column, c.Rule!.Type)));
    }

    [Fact]
    public async Task PlansTablesInForeignKeyOrderWithTheirIssues()
    {
        // Three edits: first_name becomes Null, hr.department is anonymized with a Hash on name,
        // and hr.audit_log gets GenericText on message. Between them they produce the warnings and
        // the error asserted below.
        var workspace = await CreateAsync(profile => profile.WithTable(profile.FindTable(Worker)! with
        {
            Columns = [.. profile.FindTable(Worker)!.Columns.Where(c => c.Column != "first_name"), new ColumnRule("first_name", new RuleDefinition(RuleType.Null))],
        }).WithTable(new TableProfile { Table = new("hr", "department"), Classification = TableClassification.Anonymized,
            Columns = [new ColumnRule("name", new RuleDefinition(RuleType.Hash))] }).WithTable(new TableProfile
        {
            Table = new("hr", "audit_log"), Classification = TableClassification.Anonymized,
            Columns = [new ColumnRule("message", new RuleDefinition(RuleType.GenericText))],
        }));

        var plan = await workspace.PlanAsync();
        var database = Assert.Single(plan.Databases);
        var order = database.Steps.Select(s => s switch { AnonymizeStep a => a.Table.Name.ToString(), TextReferenceStep t => t.Table.Name.ToString(), _ => "?" }).ToList();
        // Steps come in foreign-key order, with the text reference for hr.ticket last, after the
        // table whose e-mails it follows.
        Assert.Equal(["hr.audit_log", "hr.department", "hr.worker", "hr.ticket"], order);
        Assert.IsType<TextReferenceStep>(database.Steps[^1]);
        Assert.Contains(database.Issues, i => i.Code == "NoPrimaryKey" && i.Table == new Garsato.Core.Schema.TableName("hr", "audit_log"));
        Assert.Equal(
            [(IssueSeverity.Warning, "NoPrimaryKey"), (IssueSeverity.Warning, "UniqueConflict"), (IssueSeverity.Error, "InvalidRule"),
             (IssueSeverity.Warning, "Triggers"), (IssueSeverity.Warning, "UncheckedPii")],
            plan.AllIssues.Select(i => (i.Severity, i.Code)));
        Assert.Contains("Null can only be used on nullable columns", plan.AllIssues.Single(i => i.Code == "InvalidRule").Message);
        // The single Error-severity issue, InvalidRule for Null on a non-nullable column, is
        // enough to block execution.
        Assert.False(plan.CanExecute);

        // The same workspace planned against a server labelled Production leaves exactly one issue
        // on the database, ProductionServer, and cannot execute.
        var production = await workspace.PlanAsync(workspace.Database.Connection() with
        {
            Server = workspace.Database.Definition() with { EnvironmentLabel = EnvironmentLabel.Production },
        });
        Assert.Equal("ProductionServer", Assert.Single(production.Databases[0].Issues).Code);
        Assert.False(production.CanExecute);
    }
}

public class DryRunAndExecutionTests
{
    [Fact]
    public async Task DryRunsWithoutChangingTheDatabase()
    {
        var workspace = await CreateAsync();
        var result = await workspace.DryRunAsync();

        // When the assert fails, its message lists the error messages that block execution.
        Assert.True(result.CanExecute, string.Join("; ", result.AllIssues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Message)));
        var tables = Assert.Single(result.Databases).Tables;
        // hr.department stays Unchanged, so only three tables appear. The row counts come from the
        // test data: 5 audit entries, 3 workers and 3 tickets.
        Assert.Equal([("hr.audit_log", TableAction.Clear, 5L), ("hr.worker", TableAction.Anonymize, 3L), ("hr.ticket", TableAction.TextReference, 3L)],
            tables.Select(t => (t.Table.ToString(), t.Action, t.Rows)));
        var firstNames = tables[1].Columns.Single(c => c.Column == "first_name").Samples;
        Assert.Equal(["Marko", "Ana", "Ivan"], firstNames.Select(s => s.Before));
        Assert.All(tables[1].Columns.Single(c => c.Column == "email").Samples, s => Assert.NotEqual(s.Before, s.After));
        var contacts = tables[2].Columns.Single().Samples;
        // The first ticket's contact becomes the same fake e-mail as the first worker's. The third
        // contact matches no worker and is left as it is.
        Assert.Equal(tables[1].Columns.Single(c => c.Column == "email").Samples[0].After, contacts[0].After);
        Assert.Equal("someone@else.ba", contacts[2].After);
        var note = tables[1].Columns.Single(c => c.Column == "note");
        Assert.Equal(1, note.Redaction!.Findings[TextDetectors.KnownPerson]);

        // The Staff person set holds the three workers. The preview for key "1" uses the fake
        // first name that the dry run produced for that worker.
        var staff = Assert.Single(result.PersonSets);
        Assert.Equal(("Staff", 3), (staff.Name, staff.Persons));
        Assert.Equal(firstNames[0].After, staff.Preview.Single(p => p.Key == "1").FirstName);
        // A profile that names the person set in other letter case still finds its persons' names.
        var lower = await (await CreateAsync(p => p with { PersonSource = p.PersonSource! with { PersonSet = "staff" } })).DryRunAsync();
        Assert.Equal(1, lower.Databases[0].Tables[1].Columns.Single(c => c.Column == "note").Redaction!.Findings[TextDetectors.KnownPerson]);

        // The dry run changed nothing: the first name and the audit row count are the originals.
        Assert.Equal("Marko", await workspace.Database.ScalarAsync<string>("SELECT first_name FROM hr.worker WHERE id = 1"));
        Assert.Equal(5L, await workspace.Database.ScalarAsync<long>("SELECT count(*) FROM hr.audit_log"));

        // DateShift on a text column passes planning but fails once the dry run runs it on real
        // values, which gives a RuleFailed issue.
        var failing = await CreateAsync(profile => profile.WithTable(profile.FindTable(Worker)! with
        {
            Columns = [.. profile.FindTable(Worker)!.Columns.Where(c => c.Column != "note"), new ColumnRule("note", new RuleDefinition(RuleType.DateShift))],
        }));
        var failed = await failing.DryRunAsync();
        Assert.False(failed.CanExecute);
        Assert.Contains("does not support values of type String", failed.AllIssues.Single(i => i.Code == "RuleFailed").Message);
    }

    [Fact]
    public async Task ExecutesAfterADryRunAndConsent()
    {
        var ct = TestContext.Current.CancellationToken;
        var workspace = await CreateAsync();
        var plan = await workspace.PlanAsync();
        var dryRun = await workspace.DryRunAsync(plan);
        // The fingerprint is deterministic: computing it twice from one dry run gives equal
        // values.
        var fingerprint = DryRunFingerprint.From(dryRun);
        Assert.Equal(fingerprint, DryRunFingerprint.From(dryRun));
        var consent = new ExecutionConsent("Team", workspace.Database.Name);
        // Varies one input at a time while the plan, providers, key and token stay fixed.
        Task Execute(DryRunFingerprint print, ExecutionConsent agreed, ProductionGuard guard) =>
            Executor.ExecuteAsync(plan, print, agreed, guard, workspace.Providers, workspace.Key, cancellationToken: ct);

        // The consent name is compared exactly, so "team" does not match "Team".
        var refused = await Assert.ThrowsAsync<ExecutionRefusedException>(() => Execute(fingerprint, consent with { WorkspaceName = "team" }, ProductionGuard.None));
        Assert.Equal(["Consent: type the workspace name 'Team' exactly."], refused.Reasons);
        refused = await Assert.ThrowsAsync<ExecutionRefusedException>(() => Execute(
            fingerprint with { Databases = [fingerprint.Databases[0] with { SchemaHash = "old" }] }, consent, ProductionGuard.None));
        Assert.Contains("schema changed since the last dry run", Assert.Single(refused.Reasons));
        // A guard that lists both the host and the database name yields two reasons. The check
        // after it confirms that nothing was written.
        refused = await Assert.ThrowsAsync<ExecutionRefusedException>(() => Execute(fingerprint, consent,
            new ProductionGuard(["127.0.0.1"], [workspace.Database.Name])));
        Assert.Equal(2, refused.Reasons.Count);
        Assert.Equal("Marko", await workspace.Database.ScalarAsync<string>("SELECT first_name FROM hr.worker WHERE id = 1"));

        var result = await Executor.ExecuteAsync(plan, fingerprint, consent, ProductionGuard.None, workspace.Providers, workspace.Key, cancellationToken: ct);

        Assert.Equal(RunStatus.Succeeded, result.Status);
        var expected = dryRun.Databases[0].Tables[1].Columns.Single(c => c.Column == "first_name").Samples[0].After;
        // Execution uses the dry run's key, so the first worker's new first name equals the
        // dry-run sample.
        Assert.Equal(expected, await workspace.Database.ScalarAsync<string>("SELECT first_name FROM hr.worker WHERE id = 1"));
        Assert.Equal(0L, await workspace.Database.ScalarAsync<long>("SELECT count(*) FROM hr.audit_log"));
        var email = await workspace.Database.ScalarAsync<string>("SELECT email FROM hr.worker WHERE id = 2");
        Assert.EndsWith("@example.com", email);
        // Ticket 2's contact, written in capitals in Schema, still ends up equal to worker 2's new
        // e-mail. The third ticket's contact has no match and stays.
        Assert.Equal(email, await workspace.Database.ScalarAsync<string>("SELECT contact FROM hr.ticket WHERE id = 2"));
        Assert.Equal("someone@else.ba", await workspace.Database.ScalarAsync<string>("SELECT contact FROM hr.ticket WHERE id = 3"));
        // In PostgreSQL's pg_trigger, tgenabled 'O' means the trigger is enabled, so the run
        // leaves worker_touch on afterwards.
        Assert.Equal("O", (await workspace.Database.ScalarAsync<char>("SELECT tgenabled FROM pg_trigger WHERE tgname = 'worker_touch'")).ToString());
        Assert.Equal(3, result.Databases[0].Tables.Count);
    }

    [Fact]
    public async Task WritesTheReports()
    {
        var ct = TestContext.Current.CancellationToken;
        var workspace = await CreateAsync();
        var plan = await workspace.PlanAsync();
        var dryRun = await workspace.DryRunAsync(plan);
        var result = await Executor.ExecuteAsync(plan, DryRunFingerprint.From(dryRun), new ExecutionConsent("Team", workspace.Database.Name),
            ProductionGuard.None, workspace.Providers, workspace.Key, cancellationToken: ct);
        var folder = Path.Combine(workspace.Folder, "reports");

        // Writes one report of each kind into a shared folder; each call returns both an HTML path
        // and a JSON path.
        var files = new[]
        {
            await ReportWriter.WriteDryRunAsync(dryRun, folder, cancellationToken: ct),
            await ReportWriter.WriteRunAsync(result, folder, ct),
            await ReportWriter.WriteComplianceAsync(ComplianceReport.From(result, Garsato.Core.RunOperator.Current(), DateTimeOffset.UtcNow), folder, ct),
        };

        // Each file name starts with its kind followed by "team-", and the slice keeps only that
        // prefix.
        Assert.Equal(["dryrun-team-", "run-team-", "compliance-team-"], files.Select(f => Path.GetFileName(f.HtmlPath)[..(Path.GetFileName(f.HtmlPath).IndexOf("team-") + 5)]));
        // The compliance report's path is derived from the run report's path.
        Assert.Equal(ReportWriter.CompliancePathFor(files[1].HtmlPath), files[2].HtmlPath);
        foreach (var file in files)
        {
            var html = await File.ReadAllTextAsync(file.HtmlPath, ct);
            Assert.StartsWith("<!doctype html>", html);
            Assert.Contains("Team", html);
            using var json = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(file.JsonPath, ct));
            Assert.Equal("Team", json.RootElement.GetProperty("workspace").GetString());
        }

        var dryHtml = await File.ReadAllTextAsync(files[0].HtmlPath, ct);
        // The dry-run HTML shows masked samples and never the original e-mail.
        Assert.Contains("Ma***", dryHtml);
        Assert.DoesNotContain("marko@firma.ba", dryHtml);
        Assert.Contains("hr.worker", await File.ReadAllTextAsync(files[1].HtmlPath, ct));
    }
}
