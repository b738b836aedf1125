using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The start screen: a short tagline and the work the user was last doing (recent workspaces), plus the first
/// steps for someone who has not anonymized anything yet.
/// </summary>
public sealed partial class StartViewModel : ObservableObject
{
    /// <summary>Recently used workspaces, most recent first.</summary>
    [ObservableProperty] public partial IReadOnlyList<RecentWorkspaceItem> RecentWorkspaces { get; set; } = [];

    /// <summary>Servers registered on this machine.</summary>
    [ObservableProperty] public partial IReadOnlyList<ServerItem> Servers { get; set; } = [];

    /// <summary>The guided first steps, derived from what the user has already done.</summary>
    [ObservableProperty] public partial IReadOnlyList<StepItem> GettingStarted { get; set; } = [];

    /// <summary>The first run of the product: no workspace opened yet.</summary>
    public bool HasNoWorkspaces => RecentWorkspaces.Count == 0;

    /// <summary>The first run of the product until something is registered.</summary>
    public bool HasNoServers => Servers.Count == 0;

    /// <summary>Short statement of what the product does.</summary>
    public string Tagline => "Real data for testing, with no real people in it";

    /// <summary>Plain-language description of the product shown on the welcome screen.</summary>
    public string TaglineDescription => "Garsato anonymizes the tables in your dev, test and UAT databases and writes a compliance report that proves it. Your data never leaves your environment: a deterministic algorithm replaces each value the same way every time, so relationships and joins keep working.";

    /// <summary>Loads the overview information from the services.</summary>
    public async Task LoadAsync(AppServices services)
    {
        // Both lists are replaced as new collections rather than changed in place, so the bindings
        // see one property change each.
        ArgumentNullException.ThrowIfNull(services);
        RecentWorkspaces =
        [
            .. (await services.Index.ListRecentAsync(20))
                .Select(RecentWorkspaceItem.From),
        ];
        Servers =
        [
            .. (await services.Servers.ListAsync())
                .Select(ServerItem.From),
        ];

        // The guided steps are derived from what the user has already done, not from a "current step" stored anywhere.
        var profiles = await services.Index.ListProfilesAsync();
        // Only the 50 most recent history entries are checked, so a dry run or successful run
        // older than that no longer marks its step as done.
        var history = await services.History.ListAsync(limit: 50);
        bool hasServer = Servers.Count > 0;
        bool hasProfile = profiles.Count > 0;
        // Kind and Status are compared as exact, case-sensitive strings.
        bool hasDryRun = history.Any(h => h.Kind == "DryRun");
        // Failed or cancelled runs do not complete step 5; only a run with status "Succeeded"
        // does.
        bool hasRun = history.Any(h => h.Kind == "Run" && h.Status == "Succeeded");

        // Step 3 has no direct signal of its own, so it counts as done once a dry run exists,
        // since a dry run follows the per-table decisions.
        GettingStarted =
        [
            new StepItem(1, "Register a database server",
                hasServer ? "Done. Add more with “Add Database server”." : "Click “Add Database server” in the top bar. Use a copy of production – never production itself.",
                hasServer ? StepState.Done : StepState.Todo),
            new StepItem(2, "Open a database",
                hasProfile ? "Done. Garsato keeps a profile per database and saves it automatically." : "Expand the server in the explorer and select a database. Garsato creates its profile automatically.",
                hasProfile ? StepState.Done : StepState.Todo),
            new StepItem(3, "Decide per table and column", "Follow the “Next step” box on the database screen: suggestions, then Keep / Anonymize / Clear, then the columns.",
                hasDryRun ? StepState.Done : StepState.Todo),
            new StepItem(4, "Dry run",
                hasDryRun ? "Done at least once." : "Shows exactly what will change, with before/after samples. Writes nothing.",
                hasDryRun ? StepState.Done : StepState.Todo),
            new StepItem(5, "Anonymize",
                hasRun ? "Done at least once." : "Applies the changes after you confirm the database name.",
                hasRun ? StepState.Done : StepState.Todo),
        ];
        // These are computed properties with no generated notification, so they must be raised by
        // hand after the lists change.
        OnPropertyChanged(nameof(HasNoWorkspaces));
        OnPropertyChanged(nameof(HasNoServers));
    }
}

/// <summary>A server row on the start page.</summary>
public sealed record ServerItem(string Name, string Detail)
{
    /// <summary>Maps the stored server to the row shown in the workspace.</summary>
    public static ServerItem From(Garsato.Storage.Servers.RegisteredServer server) => new(
        server.Name,
        $"{server.Definition.Provider}, {server.Definition.Host}, {server.Definition.EnvironmentLabel}");
}
