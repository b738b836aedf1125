/*
 * Builds the engine test environment used by EngineTests. CreateAsync creates a PostgreSQL
 * database from Schema, reads its schema, samples values, turns the samples into suggestions and
 * accepts them into a profile, and then applies an optional edit. It saves that profile in a
 * temporary folder. LoadAsync wraps the profile in a workspace file named "Team" and reads it
 * back. PlanAsync and DryRunAsync feed that loaded workspace to the planner and the dry runner,
 * reusing the instance's provider registry and masking key.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Workspaces;
using Garsato.Engine.Classification;
using Garsato.Engine.DryRun;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;
using Garsato.Providers.PostgreSql;
using Garsato.Tests.PostgreSql;

namespace Garsato.Tests.Engine;

/// <summary>
/// A test database, a profile built from its suggestions (worker anonymized and linked to the
/// person set "Staff", ticket contacts following the workers' e-mails) and a workspace of that
/// profile in a temporary folder.
/// </summary>
public sealed class EngineWorkspace
{
    public static readonly TableName Worker = new("hr", "worker");
    public static readonly TableName Ticket = new("hr", "ticket");

    /// <summary>
    /// Ticket contacts are set up so that the first two match worker e-mails, the second in
    /// different letter case, and the third matches none.
    /// </summary>
    public const string Schema = TestDatabase.Schema + """
        CREATE TABLE hr.ticket (id int PRIMARY KEY, contact text, body text);
        INSERT INTO hr.ticket VALUES (1, 'marko@firma.ba', 'Printer broken'), (2, 'ANA@firma.ba', 'VPN'), (3, 'someone@else.ba', 'Hi');
        """;

    public required TestDatabase Database { get; init; }
    public required string Folder { get; init; }
    public required DatabaseSchema Schema_ { get; init; }
    public required ClassificationSuggestions Suggestions { get; init; }
    public required Profile Profile { get; init; }
    public IProviderRegistry Providers { get; } = new ProviderRegistry([new PostgreSqlProvider()]);
    /// <summary>
    /// A new key is generated for each instance. The dry run and execution of one workspace must
    /// share it for their outputs to agree.
    /// </summary>
    public MaskingKey Key { get; } = MaskingKey.Generate();

    public static async Task<EngineWorkspace> CreateAsync(Func<Profile, Profile>? edit = null)
    {
        var ct = TestContext.Current.CancellationToken;
        var database = await TestDatabase.CreateAsync(Schema);
        var provider = new PostgreSqlProvider();
        var schema = await provider.ReadSchemaAsync(database.Connection(), database.Name, ct);
        var samples = await HintSampler.CollectAsync(provider, database.Connection(), schema, cancellationToken: ct);
        var suggestions = ClassificationHints.Suggest(schema, samples);
        // The profile targets server "Test", links the persons to hr.worker by id, and makes
        // ticket contacts follow hr.worker.email.
        var profile = HintSampler.AcceptSuggestions(ProfileReconciler.CreateFromSchema("hr", "Test", schema) with
        {
            Target = new ProfileTarget("Test", database.Name),
            PersonSource = new PersonSource("Staff", Worker, "id"),
            TextReferences = [new TextReference("hr.ticket", ["contact"], "hr.worker.email")],
        }, schema, suggestions);
        // Ticket contacts look like e-mails; the admin keeps the table and lets the text reference rewrite them.
        profile = profile.WithTable(profile.FindTable(Ticket)! with { Classification = TableClassification.Unchanged, Columns = [] });
        // The caller's edit runs last, so it sees the ticket reset and can override any
        // suggestion.
        profile = edit?.Invoke(profile) ?? profile;

        var folder = Directory.CreateTempSubdirectory("garsato-ws-").FullName;
        // The file name must match the path that LoadAsync's profile reference and person set use.
        await ProfileSerializer.SaveAsync(profile, Path.Combine(folder, "hr.garsato.json"), ct);
        return new EngineWorkspace
        {
            Database = database, Folder = folder, Schema_ = schema, Suggestions = suggestions, Profile = profile,
        };
    }

    public string WorkspacePath => Path.Combine(Folder, "team" + WorkspaceSerializer.FileExtension);

    /// <summary>
    /// Each call writes the workspace file again and then loads it, so planning always goes through
    /// the serializer.
    /// </summary>
    public async Task<LoadedWorkspace> LoadAsync()
    {
        var workspace = new Workspace
        {
            Name = "Team",
            Locale = "de",
            PersonSets = [new PersonSet("Staff", new IdentitySource("hr.garsato.json", Worker, "id"))],
            Profiles = [new WorkspaceProfileRef("hr.garsato.json", 1)],
        };
        await WorkspaceSerializer.SaveAsync(workspace, WorkspacePath, TestContext.Current.CancellationToken);
        return await WorkspaceSerializer.LoadAsync(WorkspacePath, TestContext.Current.CancellationToken);
    }

    /// <summary>
    /// Resolves only the server name "Test", to the given connection or the database's own, and
    /// returns null for any other name.
    /// </summary>
    public async Task<ExecutionPlan> PlanAsync(ServerConnection? connection = null) =>
        await ExecutionPlanner.PlanAsync(await LoadAsync(), name => name == "Test" ? connection ?? Database.Connection() : null,
            Providers, TestContext.Current.CancellationToken);

    public async Task<DryRunResult> DryRunAsync(ExecutionPlan? plan = null) =>
        await DryRunner.RunAsync(plan ?? await PlanAsync(), Providers, Key, _ => null, cancellationToken: TestContext.Current.CancellationToken);
}
