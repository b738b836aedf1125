using System.Globalization;
using Garsato.Core.Schema;
using Garsato.Desktop.Services;
using Garsato.Providers.Abstractions;
using Garsato.Storage.Index;
using Garsato.Storage.Servers;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>
/// A user database: the root of the catalogue tree and the unit a profile is bound to.
/// </summary>
public sealed class DatabaseNodeViewModel : TreeNodeViewModel
{
    private readonly AppServices _services;

    public DatabaseNodeViewModel(
        ServerNodeViewModel server, DatabaseInfo database, AppServices services,
        string? blockedReason, bool hasProfile)
        : base(database.Name, canExpand: true)
    {
        ServerNode = server;
        Database = database;
        _services = services;
        Detail = database.SizeMb is { } mb
            ? mb.ToString("N0", CultureInfo.InvariantCulture) + " MB · " + database.State
            : database.State;
        Badge = hasProfile ? "Profile" : null;
        BlockedReason = blockedReason;
    }

    public ServerNodeViewModel ServerNode { get; }
    public DatabaseInfo Database { get; }

    /// <summary>The discovered schema, available once the node has been expanded.</summary>
    public DatabaseSchema? Schema { get; private set; }

    /// <summary>The open profile document for this database, when there is one.</summary>
    public ProfileDocument? Document { get; private set; }

    public AppServices Services => _services;

    /// <summary>
    /// The hash of the open profile, which every run state is valid for and no other.
    /// Null when the database has no profile on this machine.
    /// </summary>
    public string? ProfileHash { get; private set; }

    /// <summary>Whether a table was already done by the run of the current profile.</summary>
    public bool IsTableDone(string tableName)
        => ProfileHash is not null
            && RunState.RunProfileHash == ProfileHash
            && RunState.DoneTables.Contains(tableName);

    /// <summary>
    /// The last record of this database at this server – *Done* and *Verified* badges.
    /// </summary>
    public Storage.History.DatabaseRunState RunState { get; private set; }
        = Storage.History.DatabaseRunState.None;

    /// <summary>Re-reads the run state and refreshes the table badges.</summary>
    public async Task RefreshRunStateAsync()
    {
        RunState = await _services.History.GetDatabaseStateAsync(
            ServerNode.Server.Id, Database.Name);
        foreach (var table in Children.OfType<TableNodeViewModel>())
        {
            table.UpdateBadge();
        }
    }

    /// <summary>
    /// Discovers the schema, stores a snapshot and returns the detected changes against
    /// the previous snapshot.
    /// </summary>
    public async Task<IReadOnlyList<SchemaChange>> ScanAsync()
    {
        var connection = await _services.ConnectAsync(ServerNode.Server.Name)
            ?? throw new InvalidOperationException("The server is no longer registered.");
        var previous = await _services.Snapshots.GetLatestAsync(
            ServerNode.Server.Id, Database.Name);
        // Replaces the schema before the document is told, so the document and the table nodes see
        // the same scan.
        Schema = await _services.Providers.Resolve(connection.Server)
            .ReadSchemaAsync(connection, Database.Name);
        // Saved after the previous one was read, so the diff is against the prior scan and not
        // this one.
        await _services.Snapshots.SaveAsync(ServerNode.Server.Id, Schema);
        Document?.Rescanned(Schema);

        // The first scan has no baseline and reports no changes rather than listing every table as
        // new.
        return previous is null
            ? []
            : SchemaDiff.Compare(previous.Schema, Schema);
    }

    /// <summary>Loads an already-open profile document into the tree.</summary>
    public async Task SetDocumentAsync(ProfileDocument document)
    {
        // Detaches from the old document so its changes no longer recompute this node's hash or
        // rebuild its tables.
        if (Document is not null)
        {
            Document.Changed -= OnDocumentChanged;
        }
        Document = document;
        Document.Changed += OnDocumentChanged;
        // Later saves keep the index of recents current with the saved file path and profile.
        document.AfterSave = d => _services.Index.RecordProfileOpenedAsync(d.FilePath, d.Profile);
        OnPropertyChanged(nameof(Document));
        if (document.ExistsOnDisk)
        {
            Badge = "Profile";  // Visible at once, without a second discovery pass.
            // The index of recents records the profile without waiting for a save.
            await _services.Index.RecordProfileOpenedAsync(document.FilePath, document.Profile);
        }
        // Read after the document is set, so the badge refresh below compares run state against
        // this profile's hash.
        RunState = await _services.History.GetDatabaseStateAsync(
            ServerNode.Server.Id, Database.Name);  // Badges reflect a run of the open profile.
        // Computes the profile hash and refreshes the table badges straight away instead of
        // waiting for an edit.
        OnDocumentChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the database's profile, or creates a new one seeded from the current
    /// discovery when none exists. Used when the user classifies a table.
    /// </summary>
    public async Task<ProfileDocument> EnsureDocumentAsync()
    {
        // A new document is seeded from the schema, so discovery must run first.
        if (Schema is null)
        {
            await ScanAsync();
        }
        if (Document is not null)
        {
            return Document;
        }

        // Any existing profile wins over a new unsaved document.
        var path = (await _services.Index
            .FindProfilesForDatabaseAsync(ServerNode.Server.Name, Database.Name))
            .Select(p => p.FilePath)
            .FirstOrDefault(File.Exists)
            ?? ProfileDocument.DefaultPath(ServerNode.Server.Name, Database.Name);
        // With no indexed file on disk the default path is used, and the document is created
        // unsaved, with the batch size of the settings; an existing profile keeps its own.
        var document = File.Exists(path)
            ? await ProfileDocument.OpenAsync(path, Schema)
            : ProfileDocument.Create(path, ServerNode.Server.Name, Schema,
                await _services.Settings.GetIntAsync(Storage.Settings.KnownSettings.BatchSize));
        await SetDocumentAsync(document);
        return document;
    }

    protected override bool SelfMatches(string text, Core.Profiles.TableClassification? classification)
        => NameMatches(text);

    protected override async Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
    {
        // EnsureDocumentAsync scans too, so each branch scans exactly once per load.
        if (Document is null)
        {
            await EnsureDocumentAsync();
        }
        else
        {
            await ScanAsync();
        }
        // Schema is set by either branch above, since both end in a scan.
        return [.. Schema!.Tables.Select(t => new TableNodeViewModel(this, t))];
    }

    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        // Any edit changes the hash, so Done and Verified badges from an earlier profile version
        // stop applying.
        ProfileHash = Document is null
            ? null
            : Core.Serialization.ContentHash.Of(Core.Profiles.ProfileSerializer.Serialize(Document.Profile));
        foreach (var table in Children.OfType<TableNodeViewModel>())
        {
            table.Refresh();
        }
    }
}
