/*
 * Tests the profile and workspace documents: saving and loading profiles, upgrading older file
 * versions, reconciling a profile against a schema, and loading and validating a workspace of
 * several profiles. The two-table schema and the Column and Table helpers are shared, and
 * SchemaAndRiskTests uses them through a static import.
 */
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Serialization;
using Garsato.Core.Workspaces;

namespace Garsato.Tests.Core;

public class DocumentTests
{
    internal static readonly TableName Worker = new("dbo", "Worker");

    /// <summary>
    /// Only the name, ordinal, type and key flag vary; the diff test shows a default column
    /// rendered as "nvarchar(100) null".
    /// </summary>
    internal static ColumnInfo Column(string name, int ordinal, string type = "nvarchar", bool pk = false) =>
        new(name, ordinal, type, type == "nvarchar" ? 100 : null, null, null, !pk, pk, false, false, false, false);

    internal static TableInfo Table(TableName name, params ColumnInfo[] columns) =>
        new(name, 10, columns, null, [], [], [], []);

    private static readonly DatabaseSchema Schema = new("Hr",
    [
        Table(Worker, Column("Id", 1, "int", pk: true), Column("FirstName", 2), Column("Email", 3)),
        Table(new TableName("dbo", "Audit"), Column("Id", 1, "int", pk: true)),
    ]);

    [Fact]
    public async Task SavesAndLoadsAProfileAndUpgradesOldVersions()
    {
        // FirstName gets a table rule and Email only a column-name rule, so the round trip covers
        // both kinds.
        var profile = ProfileReconciler.CreateFromSchema("Hr", "Main", Schema).WithTable(new TableProfile
        {
            Table = Worker,
            Classification = TableClassification.Anonymized,
            Columns = [new ColumnRule("FirstName", new RuleDefinition(RuleType.PersonFirstName))],
        }).WithColumnNameRule("Email", new RuleDefinition(RuleType.FakeEmail));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ProfileSerializer.FileExtension);
        await ProfileSerializer.SaveAsync(profile, path, TestContext.Current.CancellationToken);
        var loaded = await ProfileSerializer.LoadAsync(path, TestContext.Current.CancellationToken);
        // Comparing the serialized text of both checks that saving and loading neither loses nor
        // changes anything.
        Assert.Equal(ProfileSerializer.Serialize(profile), ProfileSerializer.Serialize(loaded));
        // The lower-case "firstname" lookup shows that column lookup ignores case.
        Assert.Equal(RuleType.PersonFirstName, loaded.FindTable(Worker)!.FindColumn("firstname")!.Rule!.Type);
        // The classification is written as its name.
        Assert.Contains("\"Anonymized\"", await File.ReadAllTextAsync(path, TestContext.Current.CancellationToken));

        // A version 1 file with only a name and a target loads, is raised to the current version,
        // and gets an empty name-rule list.
        var old = ProfileSerializer.Deserialize("""{ "profileVersion": 1, "name": "Old", "target": { "server": "S", "database": "D" } }""");
        Assert.Equal(Profile.CurrentVersion, old.ProfileVersion);
        Assert.Empty(old.ColumnNameRules);
        // A version newer than the code knows throws DocumentVersionException; version 4 without a
        // name and target fails with a JSON error instead.
        Assert.Throws<DocumentVersionException>(() => ProfileSerializer.Deserialize("""{ "profileVersion": 9, "name": "N", "target": { "server": "S", "database": "D" } }"""));
        Assert.Throws<System.Text.Json.JsonException>(() => ProfileSerializer.Deserialize("""{ "profileVersion": 4 }"""));
    }

    [Fact]
    public void ReconcilesAProfileWithTheSchema()
    {
        var profile = new Profile
        {
            Name = "Hr",
            Target = new ProfileTarget("Main", "Hr"),
            Tables =
            [
                new TableProfile
                {
                    Table = Worker, Classification = TableClassification.Anonymized,
                    Columns = [new ColumnRule("FirstName", new RuleDefinition(RuleType.PersonFirstName)), new ColumnRule("Phone", new RuleDefinition(RuleType.FakePhone))],
                },
                new TableProfile { Table = new TableName("dbo", "Gone"), Classification = TableClassification.Cleared },
            ],
            ColumnNameRules = [new ColumnNameRule("Id", new RuleDefinition(RuleType.Hash))],
        };

        // The profile has a table and a column that the schema lacks, and the schema has a table
        // and two columns that the profile lacks.
        var result = ProfileReconciler.Reconcile(profile, Schema);

        Assert.Equal([new TableName("dbo", "Audit")], result.NewTables);
        Assert.Equal([new TableName("dbo", "Gone")], result.MissingTables);
        Assert.Equal([new ColumnRef(Worker, "Id"), new ColumnRef(Worker, "Email")], result.NewColumns);
        Assert.Equal([new ColumnRef(Worker, "Phone")], result.MissingColumns);
        Assert.Empty(result.NamedRuleColumns);
        Assert.False(result.IsReadyToExecute);
        // Audit, new to the profile, is reported both as new and as unclassified.
        Assert.Equal([new TableName("dbo", "Audit")], result.UnclassifiedTables);
        // The reconciled columns follow schema order, and the missing Phone stays at the end.
        Assert.Equal(["Id", "FirstName", "Email", "Phone"], result.Profile.FindTable(Worker)!.Columns.Select(c => c.Column));

        // With no tables and a lower-case "email" name rule, the rule still matches Email, Worker
        // becomes Anonymized, and the result is ready to execute.
        var named = ProfileReconciler.Reconcile(profile with { ColumnNameRules = [new ColumnNameRule("email", new RuleDefinition(RuleType.FakeEmail))], Tables = [] }, Schema);
        Assert.Equal([new ColumnRef(Worker, "Email")], named.NamedRuleColumns);
        Assert.Equal(TableClassification.Anonymized, named.Profile.FindTable(Worker)!.Classification);
        Assert.True(named.IsReadyToExecute);
    }

    [Fact]
    public async Task LoadsAndValidatesAWorkspace()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var profile = new Profile { Name = "Hr", Target = new ProfileTarget("Main", "Hr"),
            PersonSource = new PersonSource("Staff", Worker, "Id") };
        // Two profiles share one target, only the first has a person source, and the third
        // reference points to a file that is never written.
        await ProfileSerializer.SaveAsync(profile, Path.Combine(folder, "hr.garsato.json"), TestContext.Current.CancellationToken);
        await ProfileSerializer.SaveAsync(profile with { PersonSource = null }, Path.Combine(folder, "copy.garsato.json"), TestContext.Current.CancellationToken);
        var workspace = new Workspace
        {
            Name = "Team",
            PersonSets = [new PersonSet("Staff", new IdentitySource("./hr.garsato.json", Worker, "Id"))],
            Profiles = [new WorkspaceProfileRef("hr.garsato.json", 1), new WorkspaceProfileRef("copy.garsato.json", 2), new WorkspaceProfileRef("missing.garsato.json", 2)],
        };
        var path = Path.Combine(folder, "team" + WorkspaceSerializer.FileExtension);
        await WorkspaceSerializer.SaveAsync(workspace, path, TestContext.Current.CancellationToken);

        var loaded = await WorkspaceSerializer.LoadAsync(path, TestContext.Current.CancellationToken);
        // KeyMode was never set, so PerRun is the default it loads with.
        Assert.Equal(KeyMode.PerRun, loaded.Workspace.KeyMode);
        // The lookup matches a path with different case and a backslash "./" prefix.
        Assert.NotNull(loaded.FindByPath(@".\HR.garsato.json")!.Profile);
        // The unwritten file gives a load error instead of a throw.
        Assert.NotNull(loaded.Profiles[2].LoadError);

        // The delegate says which server names are known: only "Main" here.
        var result = WorkspaceValidator.Validate(loaded, server => server == "Main");
        Assert.False(result.IsValid);
        // Errors come in this order: two refs share order 2, the missing file fails to load, and
        // the loaded profiles share a target.
        Assert.Equal(["DuplicateOrder", "ProfileLoadFailed", "DuplicateTarget"], result.Errors.Select(i => i.Code));
        Assert.Empty(result.Warnings);
        Assert.True(WorkspaceValidator.Validate(loaded with { Profiles = [loaded.Profiles[0]], Workspace = workspace with { Profiles = [workspace.Profiles[0]] } }, _ => true).IsValid);
        Assert.True(WorkspaceValidator.Validate(loaded, _ => false).Has("UnknownServer"));
        // A profile with no target, and a person source with no set name, are reported, not thrown on.
        var odd = loaded with
        {
            Workspace = workspace with { Profiles = [workspace.Profiles[0], workspace.Profiles[1]] },
            Profiles = [loaded.Profiles[0] with { Profile = profile with { PersonSource = new PersonSource(null!, Worker, "Id") } },
                loaded.Profiles[1] with { Profile = profile with { Target = new ProfileTarget(null!, null!) } }],
        };
        // Only MissingTarget is reported; the person source with a null set name adds no error.
        Assert.Equal(["MissingTarget"], WorkspaceValidator.Validate(odd, _ => true).Errors.Select(i => i.Code));

        // A version 1 workspace gets the default minimum group size and is raised to version 2.
        var v1 = WorkspaceSerializer.Deserialize("""{ "workspaceVersion": 1, "name": "Old" }""");
        Assert.Equal(Workspace.DefaultMinGroupSize, v1.MinGroupSize);
        Assert.Equal(2, v1.WorkspaceVersion);
    }
}
