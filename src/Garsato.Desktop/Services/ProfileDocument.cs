namespace Garsato.Desktop.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Schema;
using Garsato.Core.Profiles;
using Garsato.Engine.Classification;
using Garsato.Storage;

/// <summary>
/// A profile being edited, bound to a file. Every change marks it dirty and
/// auto-saves after a short quiet period.
/// </summary>
public sealed partial class ProfileDocument : ObservableObject
{
    public const string FileExtension = ".garsato.json";

    /// <summary>Long enough that typing a name is one save, short enough that
    /// no one waits on it.</summary>
    static readonly TimeSpan AutoSaveDelay = TimeSpan.FromMilliseconds(400);

    CancellationTokenSource? _pendingSave;
    Task _saving = Task.CompletedTask;

    ProfileDocument(string filePath, Profile profile, DatabaseSchema schema, bool isDirty)
    {
        // The path is stored in absolute form, so two documents opened by relative and absolute
        // paths compare as the same file.
        FilePath = Path.GetFullPath(filePath);
        Schema = schema;
        // A profile is parsed leniently and rebuilt against the schema it's
        // actually loaded with, so what we edit is always well-formed.
        Reconciliation = ProfileReconciler.Reconcile(profile, schema);
        Profile = Reconciliation.Profile;
        // A file that needed reconciling opens dirty, so the corrected profile is written back on
        // the next flush even before any edit.
        IsDirty = isDirty || Reconciliation.HasChanges;
    }

    /// <summary>Where this profile lives on disk. Stable identity, even when
    /// the underlying scan is replaced.</summary>
    public string FilePath { get; }

    public string FileName => Path.GetFileName(FilePath);

    /// <summary>The database this profile is being edited against. Replaced,
    /// not mutated, when the source is rescanned — so anything holding this
    /// profile should capture it rather than look it up again.</summary>
    public DatabaseSchema Schema { get; private set; }

    public ProfileReconciliation Reconciliation { get; private set; }

    [ObservableProperty]
    public partial Profile Profile { get; private set; }

    [ObservableProperty]
    public partial bool IsDirty { get; private set; }

    /// <summary>
    /// This profile's own answers about what its columns probably are, once a
    /// server scan has produced them. <c>null</c> until then, so the static
    /// name fallback is the whole story for a profile that's open offline.
    /// </summary>
    [ObservableProperty]
    public partial ClassificationSuggestions? Suggestions { get; set; }

    /// <summary>
    /// What guiding suggestions to show and apply with <i>this</i> profile —
    /// measured ones when the last scan had data to look at, the naming
    /// heuristic otherwise. The hint box reads it and so does
    /// <see cref="ApplyColumnDefaults"/>.
    /// </summary>
    public ClassificationSuggestions Hints => Suggestions ?? (_nameHints ??= ClassificationHints.Suggest(Schema));

    ClassificationSuggestions? _nameHints;

    /// <summary>
    /// Fills every unreviewed column with the engine's default rule, where the
    /// engine has one that does something. System tables are untouched, and a
    /// column someone has already reviewed keeps its rule. Returns how many
    /// columns received a default.
    /// </summary>
    public int ApplyColumnDefaults(TableName? onlyTable = null)
    {
        // One table when the prompt asks about one, every sensitive table
        // otherwise.
        bool InScope(TableInfo t) => onlyTable is { } only ? t.Name == only : ClassOf(t.Name) == TableClassification.Anonymized;

        int applied = 0;
        // Changes build up on a local copy and are committed in one Update, so a single pass
        // raises Changed once and schedules one save.
        var updated = Profile;
        foreach (var info in Schema.Tables.Where(InScope))
        {
            // A table with no profile entry yet is treated as a fresh, default profile and is
            // added once the pass finishes.
            var table = Profile.FindTable(info.Name) ?? new TableProfile { Table = info.Name };
            if (table.Classification == TableClassification.Cleared)
            {
                continue;
            }

            var columns = info.Columns
                .Select(c =>
                {
                    var rule = table.FindColumn(c.Name) ?? new ColumnRule(c.Name);
                    // A column somebody has decided about is theirs, even when
                    // that decision is "leave this alone" — reverting it to the
                    // heuristic's guess would be exactly the kind of surprise
                    // this whole pass exists to avoid.
                    if (rule.IsReviewed)
                    {
                        return rule;
                    }

                    var suggested = ColumnDefaults.Decide(info, c, Hints).Rule;
                    // A null rule or Leave counts as nothing to apply. The column keeps its
                    // existing rule and is not counted in the total.
                    if (suggested is null || suggested.Type == RuleType.Keep)
                    {
                        return rule;
                    }

                    // The counter increases inside a lambda. This works only because ToList forces
                    // the query to run right here, before applied is checked.
                    applied++;
                    return rule with { Rule = suggested };
                })
                .ToList();

            // A table still at its default classification becomes sensitive
            // once any of its columns changes something; one classified by
            // hand keeps its classification.
            var keepClassification = !table.Classification.IsUnchanged()
                || !columns.Any(c => c.IsChanged);
            updated = updated.WithTable(table with
            {
                Classification = keepClassification ? table.Classification : TableClassification.Anonymized,
                Columns = columns,
            });
        }

        // When nothing was applied, the document is left untouched. Profile is not reassigned, the
        // document is not marked dirty, and no save is queued.
        if (applied > 0)
        {
            Update(_ => updated);
        }

        return applied;
    }

    /// <summary>
    /// Tables other than <paramref name="except"/> that have a column named
    /// <paramref name="column"/> which can carry a rule — not a key, identity
    /// or computed column. System tables never show up: a rule that belongs
    /// there would be wrong, and offering it would be worse than offering nothing.
    /// </summary>
    public IReadOnlyList<TableInfo> TablesWithColumn(string column, TableName except) => [
        .. Schema.Tables.Where(t => t.Name != except
            && ClassOf(t.Name) != TableClassification.Cleared
            && t.Columns.Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)
                && !c.IsPrimaryKey && !c.IsForeignKey && !c.IsIdentity && !c.IsComputed)),
    ];

    /// <summary>
    /// Applies the same rule to <paramref name="column"/> everywhere it'd
    /// mean the same thing, replacing whatever any of those tables did with
    /// it before, and records it as the profile's rule for that column name.
    /// </summary>
    public int ApplyColumnRuleEverywhere(string column, RuleDefinition rule, TableName except)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var tables = TablesWithColumn(column, except);
        // A Leave rule clears the column-name rule rather than recording Leave. The per-table
        // rules below still receive the Leave rule itself.
        var updated = Profile.WithColumnNameRule(column, rule.Type == RuleType.Keep ? null : rule);
        foreach (var info in tables)
        {
            var table = Profile.FindTable(info.Name) ?? new TableProfile { Table = info.Name };
            var columns = WithColumnRule(info, table, column, rule);
            updated = updated.WithTable(table with
            {
                // A table already classified by hand stays as it is; one still
                // at its default becomes sensitive once a column changes.
                Classification = table.Classification.IsUnchanged() && columns.Any(c => c.IsChanged)
                    ? TableClassification.Anonymized
                    : table.Classification,
                Columns = columns,
            });
        }

        // Update runs even when no table matches, because the column-name rule may still have
        // changed.
        Update(_ => updated);
        return tables.Count;
    }

    /// <summary>
    /// Tables whose own rule for <paramref name="column"/> already changes it.
    /// </summary>
    public IReadOnlyList<TableInfo> TablesChangingColumn(string column) => [
        .. Schema.Tables.Where(t => Profile.FindTable(t.Name)?.FindColumn(column)?.IsChanged ?? false),
    ];

    /// <summary>
    /// Turns the rule and every table's own rule for <paramref name="column"/>
    /// off again, leaving the column to decide what it is from its own name.
    /// </summary>
    public int ClearColumnRuleEverywhere(string column)
    {
        var tables = TablesChangingColumn(column);
        var updated = Profile.WithColumnNameRule(column, null);
        foreach (var info in tables)
        {
            // Only tables whose FindTable already returned a changing column are listed, so the
            // entry exists here.
            var table = Profile.FindTable(info.Name)!;
            var columns = WithColumnRule(info, table, column, null);
            updated = updated.WithTable(table with
            {
                // Only for a table the name rule was the whole story for — one
                // reclassified as sensitive by a hand-picked column stays that
                // way, same as everywhere a click's consequences outlive it.
                Classification = table.Classification == TableClassification.Anonymized && !columns.Any(c => c.IsChanged)
                    ? TableClassification.Unclassified
                    : table.Classification,
                Columns = columns,
            });
        }

        Update(_ => updated);
        return tables.Count;
    }

    /// <summary>
    /// Replaces one table's whole configuration with a copy of another's —
    /// including its own column rules, remapped onto <i>this</i> table's
    /// columns by name: a column the source has no rule for gets an empty
    /// one, and one it does keeps the other table's rule.
    /// </summary>
    public void CopyTableConfiguration(TableProfile source, TableInfo table)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(table);
        var columns = table.Columns
            .Select(c => source.FindColumn(c.Name) is { } rule ? rule with { Column = c.Name } : new ColumnRule(c.Name))
            .ToList();
        // Every other property of the source, its classification included, carries over. Only the
        // table name and column list are replaced.
        Update(p => p.WithTable(source with { Table = table.Name, Columns = columns }));
    }

    static List<ColumnRule> WithColumnRule(
        TableInfo info,
        TableProfile table,
        string column,
        RuleDefinition? rule)
        => [.. info.Columns.Select(c =>
        {
            var current = table.FindColumn(c.Name) ?? new ColumnRule(c.Name);
            // Columns are matched case-insensitively, the same as in TablesWithColumn, so
            // different casings of a name get the same rule.
            return !string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)
                ? current
                : current with { Rule = rule };
        })];

    /// <summary>Columns of sensitive tables that nobody has reviewed yet and
    /// that the engine's defaults would act on.</summary>
    public int CountDecidableColumns() => Schema.Tables
        .Where(t => ClassOf(t.Name) == TableClassification.Anonymized)
        .Sum(t => t.Columns.Count(c => !(Profile.FindTable(t.Name)?.FindColumn(c.Name)?.IsReviewed ?? false)
            && ColumnDefaults.Decide(t, c, Hints).Rule is { } rule
            && rule.Type != RuleType.Keep));

    /// <summary>
    /// Columns in <paramref name="table"/> that no profile — this one included —
    /// has anything to say about, that the engine's own rules would act on
    /// anyway: a reserved name, or a type the server itself reports as sensitive.
    /// This is the silent default about to be overridden, made visible at the
    /// moment the table stops being a system table, so that someone turning
    /// protection on finds out <c>wp_users.user_pass</c> was never going to be
    /// redacted before saving it.
    /// </summary>
    public IReadOnlyList<ColumnInfo> PersonalUnchanged(TableInfo table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var tableProfile = Profile.FindTable(table.Name);
        return tableProfile?.Classification == TableClassification.Cleared
            ? []
            : [.. table.Columns.Where(c => (tableProfile?.FindColumn(c.Name)?.IsChanged != true)
                && Garsato.Engine.Classification.ColumnDefaults.Decide(table, c, Hints).Rule is { } rule
                && rule.Type != RuleType.Keep)];
    }

    /// <inheritdoc cref="PersonalUnchanged(TableInfo)"/>
    public int CountPersonalUnchanged() => Schema.Tables
        .Sum(t => PersonalUnchanged(t).Count);

    /// <summary>Raised after any change to the profile, so the window can
    /// refresh summaries without each edit dialog having to.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Runs after a save reaches disk — before <see cref="FlushAsync"/> lets
    /// whatever is waiting on it continue, which is the point: the engine is
    /// often started by that waiter, and must never see what's about to
    /// replace the profile file.
    /// </summary>
    public Func<ProfileDocument, Task>? AfterSave { get; set; }

    /// <summary>True once the profile file exists on disk.</summary>
    public bool ExistsOnDisk => File.Exists(FilePath);

    /// <summary>A new, empty profile for <paramref name="schema"/>, not yet saved, with the
    /// batch size of the settings' defaults.</summary>
    public static ProfileDocument Create(string filePath, string serverName, DatabaseSchema schema, int batchSize)
    {
        var profile = ProfileReconciler.CreateFromSchema(NameOf(filePath), serverName, schema);
        return new(filePath, profile with { Settings = profile.Settings with { BatchSize = batchSize } }, schema, isDirty: true);
    }

    /// <summary>
    /// A new profile seeded from an existing one's decisions, re-pointed at
    /// this server and database. Column rules for tables the source doesn't
    /// contain are dropped by reconciliation, like any other stale rule.
    /// </summary>
    public static async Task<ProfileDocument> CopyAsync(string sourcePath, string filePath, string serverName, DatabaseSchema schema)
    {
        var source = await ProfileSerializer.LoadAsync(sourcePath);
        var copied = source with
        {
            Name = NameOf(filePath),
            Target = new ProfileTarget(serverName, schema.DatabaseName),
        };
        return new ProfileDocument(filePath, copied, schema, isDirty: true);
    }

    /// <summary>
    /// The name a profile file implies: the file name without the extension
    /// it's offered. Using <see cref="Path.GetFileNameWithoutExtension"/>
    /// instead would turn <c>client.garsato.json</c> into <c>client.garsato</c>.
    /// </summary>
    static string NameOf(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        // The extension is compared case-insensitively. For example, "Client.GARSATO.JSON" becomes
        // "Client", and "client.json" becomes "client".
        return fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^FileExtension.Length]
            : Path.GetFileNameWithoutExtension(fileName);
    }

    public static async Task<ProfileDocument> OpenAsync(string filePath, DatabaseSchema schema)
    {
        var profile = await ProfileSerializer.LoadAsync(filePath);
        return new ProfileDocument(filePath, profile, schema, isDirty: false);
    }

    /// <summary>How <paramref name="table"/> is classified, defaulting to
    /// unclassified. This is the single question every part of the app asks;
    /// the meanings are documented on <see cref="TableClassificationExtensions"/>.</summary>
    public TableClassification ClassOf(TableName table) => Profile.FindTable(table)?.Classification ?? TableClassification.Unclassified;

    public void Update(Func<Profile, Profile> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Assigning a new Profile raises the property-change notification before Changed fires, so
        // bound views update before summary listeners run.
        Profile = change(Profile);
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
        ScheduleSave();
    }

    /// <summary>
    /// Writes any pending change now and waits for every save to finish, in
    /// order. Anything that depends on the file on disk — a run, an export —
    /// calls this before reading it.
    /// </summary>
    public async Task FlushAsync()
    {
        // A delayed save still waiting is cancelled and replaced by an immediate one, so the
        // caller doesn't sit out the auto-save delay. With nothing pending, only the save already
        // in flight, if any, is awaited.
        if (_pendingSave is { } pending)
        {
            await pending.CancelAsync();
            // Cleared before the save starts so a later flush doesn't cancel this token again and
            // start a second, identical save.
            _pendingSave = null;
            // The save still writing finishes first, so the two never write the file at once and
            // the newer snapshot is the one left on disk.
            await _saving.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing | ConfigureAwaitOptions.ContinueOnCapturedContext);
            _saving = SaveAsync();
        }

        // Awaits the newest save, which itself awaits the one before it, so on return every
        // earlier save has reached disk as well.
        await _saving;
    }

    void ScheduleSave()
    {
        // Each edit restarts the quiet period. With edits 100 ms apart, only the last one is
        // saved, 400 ms after it.
        _pendingSave?.Cancel();
        var pending = _pendingSave = new CancellationTokenSource();
        // Fire-and-forget by design: FlushAsync and the chain in _saving provide the waiting, and
        // a cancelled delay returns quietly.
        _ = SaveLaterAsync(pending.Token);
    }

    async Task SaveLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(AutoSaveDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return; // something changed again; the newer save will catch it
        }

        // Cleared once the delay has run out so FlushAsync stops treating this save as
        // cancellable, since it is about to run anyway.
        _pendingSave = null;
        // Saves are chained rather than concurrent, so two quick changes can
        // never finish out of order and leave an older snapshot on disk. An earlier save that
        // failed was already reported to whoever awaited it, and does not stop this one.
        await _saving.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing | ConfigureAwaitOptions.ContinueOnCapturedContext);
        // SaveAsync writes Profile as it stands when it runs, not when it was scheduled, so the
        // newest state is what ends up on disk.
        _saving = SaveAsync();
        await _saving;
    }

    public void UpdateTable(TableName table, Func<TableProfile, TableProfile> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Update(p => p.WithTable(change(p.FindTable(table) ?? new TableProfile { Table = table })));
    }

    /// <summary>
    /// Adopts a fresh scan of the same database, keeping every saved decision
    /// that still applies and dropping the ones it no longer does.
    /// </summary>
    public void Rescanned(DatabaseSchema schema)
    {
        Schema = schema;
        // The cached name hints were built from the old schema and must be rebuilt from the new
        // one the next time Hints is read.
        _nameHints = null;
        // The profile is reconciled against the new schema. The result is kept even when nothing
        // changed, so Reconciliation always describes the current schema.
        Reconciliation = ProfileReconciler.Reconcile(Profile, schema);
        if (Reconciliation.HasChanges)
        {
            // Goes through Update only when reconciliation altered something, so an unchanged
            // rescan neither marks the document dirty nor triggers a save.
            Update(_ => Reconciliation.Profile);
        }
    }

    public async Task SaveAsync()
    {
        await ProfileSerializer.SaveAsync(Profile, FilePath);
        // IsDirty is set to false only after the write returns. If the serializer throws, the
        // document stays dirty and AfterSave is skipped.
        IsDirty = false;
        if (AfterSave is { } afterSave)
        {
            // Awaited inside SaveAsync, so anything awaiting FlushAsync resumes only after this
            // callback has finished.
            await afterSave(this);
        }
    }

    public Task ExportAsync(string path) => ProfileSerializer.SaveAsync(Profile, path);

    /// <summary>Turns a server and database name into a safe file name under the default profile folder.</summary>
    public static string DefaultPath(string server, string database)
    {
        // Invalid file-name characters and whitespace each become '_'. For example, server "db 1"
        // with database "shop" becomes "db_1-shop.garsato.json".
        var safe = new string((server + "-" + database).Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        return Path.Combine(AppPaths.DefaultProfilesDirectory, safe + FileExtension);
    }
}
