/*
 * Builds a per-database plan of clear, anonymise and text-rewrite steps from a loaded workspace,
 * and records problems found in the data as validation issues. PlanAsync validates the workspace
 * as a whole, then passes each entry that has a profile, in workspace order, to PlanDatabaseAsync.
 * That method resolves the server, stops at Production, reads the schema through the provider,
 * reconciles the profile and calls BuildSteps. BuildSteps emits clears child-first, anonymise
 * steps parent-first and text-reference steps last, while the check helpers append to one issues
 * list per database. The plan carries content hashes of the serialised workspace, profile and
 * schema.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Core.Risk;
using Garsato.Core.Schema;
using Garsato.Core.Serialization;
using Garsato.Core.Servers;
using Garsato.Core.Validation;
using Garsato.Core.Workspaces;
using Garsato.Providers.Abstractions;
using Garsato.Engine.Classification;

namespace Garsato.Engine.Planning;

/// <summary>
/// Turns a loaded workspace into an ordered <see cref="ExecutionPlan"/>: for every database it reads the live
/// schema, reconciles and normalises the profile, validates the rules against the schema, orders the tables
/// and emits the clear/anonymise steps. Nothing here writes to a database; the only database access is the schema read.
/// </summary>
public static class ExecutionPlanner
{
    /// <summary>
    /// Rules whose values come from a person record. CheckColumnRule uses this set to flag columns
    /// in tables that have no person link.
    /// </summary>
    private static readonly HashSet<RuleType> PersonRules =
    [
        RuleType.PersonFirstName, RuleType.PersonLastName, RuleType.Derived,
    ];

    /// <summary>
    /// Rules that can produce duplicate values whatever the rule's Unique setting says, so a unique
    /// column given one of these gets a UniqueConflict warning.
    /// </summary>
    private static readonly HashSet<RuleType> NonUniqueRules =
    [
        RuleType.PersonFirstName, RuleType.PersonLastName, RuleType.FakeAddress, RuleType.DateShift,
        RuleType.GenericText, RuleType.RedactText, RuleType.FixedValue, RuleType.Null,
    ];

    /// <summary>
    /// Column data types that CheckEncryption accepts as able to hold ciphertext, compared
    /// case-insensitively, covering binary and character types.
    /// </summary>
    private static readonly HashSet<string> CipherTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "varbinary", "binary", "image", "bytea", "varchar", "nvarchar", "char", "nchar", "text", "ntext",
        "character varying",
    };

    /// <summary>Plans the whole workspace. A database that cannot be reached is reported, not skipped.</summary>
    public static async Task<ExecutionPlan> PlanAsync(
        LoadedWorkspace workspace,
        Func<string, ServerConnection?> resolveServer,
        IProviderRegistry providers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(resolveServer);
        ArgumentNullException.ThrowIfNull(providers);

        // The validator only asks whether a server name resolves; each database resolves its
        // connection again in PlanDatabaseAsync.
        var workspaceIssues = WorkspaceValidator
            .Validate(workspace, name => resolveServer(name) is not null).Issues.ToList();

        var databases = new List<DatabasePlan>();
        foreach (var loaded in workspace.InOrder)
        {
            // Entries without a loaded profile produce no DatabasePlan and add no issue here.
            if (loaded.Profile is null)
            {
                continue;
            }
            // Each database is awaited before the next starts, so schema reads never overlap and
            // the list keeps workspace order.
            databases.Add(await PlanDatabaseAsync(loaded, resolveServer, providers, cancellationToken).ConfigureAwait(false));
        }

        // The workspace hash is taken over the serialised definition, so two workspaces that
        // serialise identically get the same hash.
        return new ExecutionPlan(
            workspace,
            ContentHash.Of(WorkspaceSerializer.Serialize(workspace.Workspace)),
            databases,
            workspaceIssues);
    }

    private static async Task<DatabasePlan> PlanDatabaseAsync(
        LoadedProfile loaded,
        Func<string, ServerConnection?> resolveServer,
        IProviderRegistry providers,
        CancellationToken cancellationToken)
    {
        // The null-forgiving operator relies on PlanAsync skipping entries whose Profile is null.
        var source = loaded.Profile!;
        var path = loaded.Reference.Path;
        // Hashed from the profile as loaded, before reconciliation changes it; every DatabasePlan
        // returned below stores this same hash.
        var profileHash = ContentHash.Of(ProfileSerializer.Serialize(source));
        var issues = new List<ValidationIssue>();
        // Prefix for every issue message of this database, e.g. server 'dev1' and database 'Shop'
        // give 'dev1/Shop'.
        var where = source.Target.Server + "/" + source.Target.Database;

        var connection = resolveServer(source.Target.Server);
        if (connection is null)
        {
            issues.Add(Error("UnknownServer", $"{where}: server '{source.Target.Server}' is not registered or provided by environment."));
            // Early returns keep the loaded profile, leave schema, schema hash and reconciliation
            // null and carry no steps, so an unreachable database still appears in the plan with
            // its error.
            return new DatabasePlan(path, source, profileHash, null, null, null, null, [], issues);
        }

        // The Production check runs before the schema read, so no provider call is made against
        // such a server.
        if (connection.Server.EnvironmentLabel == EnvironmentLabel.Production)
        {
            issues.Add(Error("ProductionServer", $"{where}: server '{source.Target.Server}' is labeled Production and is always blocked."));
            return new DatabasePlan(path, source, profileHash, connection, null, null, null, [], issues);
        }

        // Provider errors are reported with their own message: SQL Server already names the missing schema or
        // column precisely, and a generic wrapper would only hide that.
        DatabaseSchema schema;
        try
        {
            schema = await providers.Resolve(connection.Server)
                .ReadSchemaAsync(connection, source.Target.Database, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller; any other exception becomes a
            // SchemaReadFailed error for this database only, and the remaining databases are still
            // planned.
            issues.Add(Error("SchemaReadFailed", $"{where}: could not read the schema: {exception.Message}"));
            return new DatabasePlan(path, source, profileHash, connection, null, null, null, [], issues);
        }

        // From here on the reconciled profile is used, not the loaded source: steps, PII warnings
        // and the returned plan all work from it.
        var reconciliation = ProfileReconciler.Reconcile(source, schema);
        AddReconciliationIssues(reconciliation, where, issues);
        var profile = reconciliation.Profile;

        // Issue order within a database follows call order: reconciliation issues, then step
        // checks, then PII warnings.
        var steps = BuildSteps(profile, schema, where, issues);
        AddUncheckedPiiWarnings(profile, schema, where, issues);

        return new DatabasePlan(
            path,
            profile,
            profileHash,
            connection,
            schema,
            SchemaJson.Hash(schema),
            reconciliation,
            steps,
            issues);
    }

    private static void AddReconciliationIssues(
        ProfileReconciliation reconciliation, string where, List<ValidationIssue> issues)
    {
        // Each missing table and column becomes an error tagged with its table, and its column
        // where there is one, so the issue can be tied to that object.
        foreach (var table in reconciliation.MissingChangedTables)
        {
            issues.Add(Error("MissingTable", $"{where}: table {table} is in the profile but no longer in the database.") with { Table = table });
        }
        foreach (var column in reconciliation.MissingChangedColumns)
        {
            issues.Add(Error("MissingColumn", $"{where}: column {column} is in the profile but no longer in the database.")
                with { Table = column.Table, Column = column.Column });
        }
    }

    private static List<PlanStep> BuildSteps(
        Profile profile, DatabaseSchema schema, string where, List<ValidationIssue> issues)
    {
        // Keyed by table name; ToDictionary throws if the profile lists the same table twice.
        var byTable = profile.Tables.ToDictionary(t => t.Table);

        // Clears run child→parent. A reference from a table that is not cleared is warned about, since the
        // DELETE fails while rows still point to the cleared table. Keys between two tables that are both
        // cleared are the normal case and stay silent. Tables without outside references are truncated.
        TableClassification Classification(TableName name) =>
            byTable.TryGetValue(name, out var t) ? t.Classification : TableClassification.Unchanged;

        // Tables come from the schema, so a profile entry with no schema table gets no step, and a
        // schema table absent from the profile counts as Unchanged.
        var cleared = schema.Tables.Where(t => Classification(t.Name) == TableClassification.Cleared).ToList();
        var anonymised = schema.Tables.Where(t => Classification(t.Name) == TableClassification.Anonymized).ToList();

        var steps = new List<PlanStep>();
        // Reversing the parents-first order empties children before parents, e.g. with Orders
        // referencing Customers and both cleared, Orders is cleared first.
        foreach (var table in Enumerable.Reverse(TableOrder.ParentsFirst(cleared)))
        {
            // Self-references are dropped, so a table whose only foreign keys point at itself
            // still counts as unreferenced.
            var references = table.ReferencedBy.Where(fk => fk.FromTable != table.Name).ToList();
            foreach (var fk in references.Where(fk => Classification(fk.FromTable) != TableClassification.Cleared))
            {
                issues.Add(Warning("ClearReferencedTable",
                    $"{where}: {table.Name} is cleared but {fk.FromTable} (not cleared) references it via {fk.Name}; the DELETE fails if rows still point to it."));
            }
            AddTriggerWarning(table, where, issues);
            // Truncate is chosen only when no other table references this one; any outside
            // reference, even from another cleared table, forces Delete.
            var method = references.Count == 0 ? ClearMethod.Truncate : ClearMethod.Delete;
            steps.Add(new ClearStep(table, method));
        }

        // Anonymise steps follow all clear steps and run parents first.
        foreach (var table in TableOrder.ParentsFirst(anonymised))
        {
            // This lookup cannot miss, because anonymised tables were selected through their
            // Anonymized classification in byTable.
            var tableProfile = byTable[table.Name];
            var person = FindPersonLink(profile, table, where, issues);
            var columns = new List<ColumnPlan>();
            // Columns whose IsChanged is false get no ColumnPlan and none of the checks below.
            foreach (var rule in tableProfile.Columns.Where(c => c.IsChanged))
            {
                var info = table.FindColumn(rule.Column);
                // Unknown columns are also reported by profile reconciliation; skipping keeps planning
                // going so a multi-database run reports every problem in one pass.
                if (info is null)
                {
                    continue;
                }
                // The checks only add issues; the column is planned even when they report errors.
                CheckColumnRule(table, info, rule.Rule, person, where, issues);
                CheckEncryption(table, info, rule, where, issues);
                columns.Add(new ColumnPlan(info, rule.Rule, rule.Encryption));
            }
            // An anonymised table with no planned columns gets no step and skips the primary-key,
            // allowlist and trigger checks.
            if (columns.Count == 0)
            {
                continue;
            }
            if (!table.HasPrimaryKey)
            {
                issues.Add(Warning("NoPrimaryKey", $"{where}: {table.Name} has no primary key; it needs explicit confirmation and a full-table update.")
                    with { Table = table.Name });
            }
            var allowlist = tableProfile.Allowlist;
            // An allowlist naming a missing column is an error, yet the step is still emitted.
            if (allowlist is not null && table.FindColumn(allowlist.Column) is null)
            {
                issues.Add(Error("UnknownAllowlistColumn", $"{where}: allowlist column {table.Name}.{allowlist.Column} does not exist.")
                    with { Table = table.Name });
            }
            AddTriggerWarning(table, where, issues);
            steps.Add(new AnonymizeStep(table, tableProfile, columns, person));
        }

        // Text-reference steps are appended last, so they come after every clear and anonymise
        // step.
        steps.AddRange(BuildTextReferenceSteps(profile, schema, byTable, where, issues));

        return steps;
    }

    /// <summary>Links a table to the profile's person source, or null. Unlinked tables use per-value generation.</summary>
    private static PersonLink? FindPersonLink(
        Profile profile, TableInfo table, string where, List<ValidationIssue> issues)
    {
        // Without a person source, no table is linked and no issue is raised.
        if (profile.PersonSource is not { } source)
        {
            return null;
        }

        // The anchor table links to itself, so both link columns are left null.
        if (table.Name == source.AnchorTable)
        {
            return new PersonLink(source.PersonSet, source.AnchorTable, source.KeyColumn, null, null);
        }

        // FromColumns/ToColumns are parallel lists per constraint, so only single-column links are used.
        var links = table.ForeignKeys.Where(fk => fk.ToTable == source.AnchorTable && fk.FromColumns.Count == 1).ToList();
        // Only foreign keys from this table directly to the anchor count. Two or more give a
        // warning and no link; none gives no link and no issue.
        if (links.Count > 1)
        {
            issues.Add(Warning("AmbiguousPersonLink",
                $"{where}: {table.Name} references {source.AnchorTable} through several foreign keys ({string.Join(", ", links.Select(l => l.Name))}); person rules use per-value generation."));
            return null;
        }
        // With exactly one key, its single from column and matching to column say how a row here
        // finds its person row.
        return links.Count == 1
            ? new PersonLink(source.PersonSet, source.AnchorTable, source.KeyColumn, links[0].FromColumns[0], links[0].ToColumns[0])
            : null;
    }

    private static void CheckColumnRule(
        TableInfo table, ColumnInfo column, RuleDefinition rule, PersonLink? person, string where, List<ValidationIssue> issues)
    {
        var qualified = $"{where}: {table.Name}.{column.Name}";

        // A computed or identity column reports only this error, because the return ends all
        // further checks for it.
        if (column.IsComputed || column.IsIdentity)
        {
            issues.Add(Error("ReadOnlyColumn", qualified + " is " + (column.IsComputed ? "computed" : "an identity column") + " and cannot be changed.")
                with { Table = table.Name, Column = column.Name });
            return;
        }

        // Always Encrypted columns likewise stop the checks here, after the read-only test.
        if (column.AlwaysEncrypted is not null)
        {
            issues.Add(Error("AlwaysEncryptedColumn", qualified + " is encrypted by SQL Server Always Encrypted (key '" +
                column.AlwaysEncrypted.ColumnKey + "'); Garsato cannot change it yet. Keep the column or clear the table.")
                with { Table = table.Name, Column = column.Name });
            return;
        }

        // Key columns only warn, and the remaining checks still run.
        if (column.IsPrimaryKey || column.IsForeignKey)
        {
            issues.Add(Warning("KeyColumnChanged", qualified + " is part of a " + (column.IsPrimaryKey ? "primary" : "foreign") +
                " key; changing it affects referencing rows.") with { Table = table.Name, Column = column.Name });
        }

        // Building a masker early surfaces rule/type mismatches (bad formats, unknown checksum kinds) with
        // the column name attached. Shuffle has no masker, so it is validated against its group column.
        if (rule.Type == RuleType.Shuffle)
        {
            // A missing groupBy column is an error; a Shuffle without groupBy is not checked
            // further.
            if (rule.GroupBy is { } groupBy && table.FindColumn(groupBy) is null)
            {
                issues.Add(Error("UnknownGroupByColumn", qualified + $": Shuffle groupBy column '{groupBy}' does not exist.")
                    with { Table = table.Name, Column = column.Name });
            }
        }
        else
        {
            try
            {
                // The masker is built only to validate the rule and is then discarded. Only an
                // ArgumentException is turned into an issue; other exception types propagate out
                // of planning.
                ColumnMasker.Create(rule, new MaskingContext(
                    MaskingKey.Generate(),
                    NameDictionary.ForLocale(null),
                    $"{table.Name}.{column.Name}",
                    column.MaxLength,
                    column.IsNullable,
                    _ => string.Empty));
            }
            catch (ArgumentException exception)
            {
                issues.Add(Error("InvalidRule", $"{where}: {exception.Message}")
                    with { Table = table.Name, Column = column.Name });
            }
        }

        // Derived is an error without a person link, while the name rules only warn because they
        // fall back to per-value generation.
        if (person is null && PersonRules.Contains(rule.Type))
        {
            issues.Add((rule.Type == RuleType.Derived
                    ? Error("DerivedWithoutPerson", $"{qualified}: Derived needs rows linked to a person, but {table.Name} is not linked to the profile's person source.")
                    : Warning("PersonRuleWithoutPerson", $"{qualified}: {rule.Type} is generated per value because {table.Name} is not linked to a person."))
                with { Table = table.Name, Column = column.Name });
        }

        // Derived, Pattern and Hash repeat values unless the rule sets Unique to
        // true; a null Unique counts as "can repeat".
        var ruleCanRepeat = NonUniqueRules.Contains(rule.Type) ||
            ((rule.Type is RuleType.Derived or RuleType.Pattern or RuleType.Hash) && rule.Unique != true);
        // A primary-key column counts as unique only in a single-column key, since one column of a
        // composite key may repeat. E.g. FakeAddress on such a key warns, while Hash with Unique
        // true does not.
        var mustBeUnique = column.IsUnique || (column.IsPrimaryKey && table.PrimaryKey?.Columns.Count == 1);
        if (mustBeUnique && ruleCanRepeat)
        {
            issues.Add(Warning("UniqueConflict", $"{qualified} must be unique, but {rule.Type} can produce duplicates.")
                with { Table = table.Name, Column = column.Name });
        }
    }

    private static void CheckEncryption(
        TableInfo table, ColumnInfo column, ColumnRule rule, string where, List<ValidationIssue> issues)
    {
        // Columns without encryption settings skip every check below.
        if (rule.Encryption is not { } encryption)
        {
            return;
        }

        var qualified = $"{where}: {table.Name}.{column.Name}";

        // The checks are independent, so one column can collect several of these issues.
        if (string.IsNullOrWhiteSpace(encryption.Key))
        {
            issues.Add(Error("EncryptionKeyMissing", qualified + " is marked encrypted but names no key.")
                with { Table = table.Name, Column = column.Name });
        }
        // DataType is matched as given against the set, ignoring case: 'NVarChar' passes, 'int'
        // fails.
        if (!CipherTypes.Contains(column.DataType))
        {
            issues.Add(Error("EncryptionColumnType", qualified + $" is marked encrypted but its type {column.DataType} " +
                "cannot hold ciphertext.") with { Table = table.Name, Column = column.Name });
        }
        // These two warnings carry no Table or Column, unlike the errors above.
        if (encryption.Mode == AesMode.Gcm && encryption.Iv == IvPlacement.Fixed)
        {
            issues.Add(Warning("EncryptionFixedNonce", qualified + " uses AES-GCM with a fixed nonce, which is insecure; " +
                "Garsato keeps the scheme to stay compatible."));
        }
        if (encryption.Mode == AesMode.Ecb)
        {
            issues.Add(Warning("EncryptionEcb", qualified + " uses AES-ECB, which is deterministic (equal values give " +
                "equal ciphertext); Garsato keeps the scheme to stay compatible."));
        }
    }

    /// <summary>
    /// An iterator: its issues are added only while AddRange in BuildSteps enumerates it.
    /// </summary>
    private static IEnumerable<TextReferenceStep> BuildTextReferenceSteps(
        Profile profile, DatabaseSchema schema, Dictionary<TableName, TableProfile> byTable, string where, List<ValidationIssue> issues)
    {
        foreach (var reference in profile.TextReferences)
        {
            // Split at the last dot, so 'dbo.Customers.Email' gives table 'dbo.Customers' and
            // column 'Email'. With no dot, or only a leading one, the table part is empty, and any
            // FormatException from parsing becomes an InvalidTextReference error.
            var splitIndex = reference.MapsFrom.LastIndexOf('.');
            TableName sourceTable;
            try
            {
                sourceTable = TableName.Parse(splitIndex > 0 ? reference.MapsFrom[..splitIndex] : string.Empty);
            }
            catch (FormatException)
            {
                issues.Add(Error("InvalidTextReference", $"{where}: mapsFrom '{reference.MapsFrom}' must be schema.table.column."));
                continue;
            }
            // The column is everything after the last dot; with no dot it is the whole string.
            var source = new ColumnRef(sourceTable, reference.MapsFrom[(splitIndex + 1)..]);

            // A reference whose source column is not itself anonymised has nothing to rewrite it to, so it
            // is reported rather than guessed.
            var sourceRule = byTable.TryGetValue(source.Table, out var sourceTableProfile)
                ? sourceTableProfile.Columns.FirstOrDefault(c => string.Equals(c.Column, source.Column, StringComparison.OrdinalIgnoreCase))?.Rule
                : null;
            // Column names match ignoring case. A source table absent from the profile, an
            // unlisted column or a Keep rule all raise this error and skip the reference.
            if (sourceRule is null || sourceRule.Type == RuleType.Keep)
            {
                issues.Add(Error("TextReferenceSourceUnchanged", $"{where}: text references map from {source}, which is not anonymized."));
                continue;
            }

            // Matching tables are visited in name order, so the steps come out in a stable order.
            foreach (var table in schema.Tables.Where(t => reference.AppliesTo(t.Name)).OrderBy(t => t.Name))
            {
                // Cleared tables have no rows left to rewrite.
                if (byTable.TryGetValue(table.Name, out var textTableProfile) &&
                    textTableProfile.Classification == TableClassification.Cleared)
                {
                    continue;
                }
                // Listed columns missing from the table are dropped silently, and in the source
                // table the source column itself is excluded, so a reference never rewrites its
                // own source.
                var columns = reference.Columns.Select(table.FindColumn).OfType<ColumnInfo>()
                    .Where(c => table.Name != source.Table || !string.Equals(c.Name, source.Column, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (columns.Count == 0)
                {
                    continue;
                }
                yield return new TextReferenceStep(table, columns, source);
            }
        }
    }

    private static void AddUncheckedPiiWarnings(
        Profile profile, DatabaseSchema schema, string where, List<ValidationIssue> issues)
    {
        // Columns already warned about as unchecked PII are recorded, so the quasi-identifier pass
        // below does not warn about them twice.
        var flagged = new HashSet<ColumnRef>();
        foreach (var suggestion in ClassificationHints.Suggest(schema).Columns)
        {
            var tableProfile = profile.FindTable(suggestion.Column.Table);
            // Hints for cleared tables are ignored because their rows are removed, and only Strong
            // hints go on.
            if (tableProfile is not null && tableProfile.Classification == TableClassification.Cleared)
            {
                continue;
            }
            if (suggestion.Strength != HintStrength.Strong)
            {
                continue;
            }
            // A column whose table or column entry is missing from the profile counts as unchanged
            // and is warned about.
            if (tableProfile?.FindColumn(suggestion.Column.Column)?.IsChanged is not true)
            {
                issues.Add(Warning("UncheckedPii", $"{where}: {suggestion.Column} looks like personal data ({suggestion.Reason}) but stays unchanged.")
                    with { Table = suggestion.Column.Table, Column = suggestion.Column.Column });
                flagged.Add(suggestion.Column);
            }
        }

        // Quasi-identifiers are only checked where their table is anonymised. The compliance report
        // measures the actual re-identification risk after the run.
        foreach (var table in schema.Tables)
        {
            if (profile.FindTable(table.Name) is not { Classification: TableClassification.Anonymized } tableProfile)
            {
                continue;
            }
            foreach (var column in table.Columns)
            {
                var rule = tableProfile.FindColumn(column.Name);
                // Warns when the column is unchanged and QuasiIdentifiers.Is accepts its name or
                // rule; without a name hint the message says 'marked in profile'.
                if (rule?.IsChanged != true && QuasiIdentifiers.Is(column.Name, rule) &&
                    !flagged.Contains(new ColumnRef(table.Name, column.Name)))
                {
                    issues.Add(Warning("UnmaskedQuasiIdentifier",
                        $"{where}: {table.Name}.{column.Name} looks like a quasi-identifier ({QuasiIdentifiers.Hint(column.Name) ?? "marked in profile"}) and stays " +
                        "unchanged; together with other columns it can single out a person. The compliance report measures this after the run.")
                        with { Table = table.Name, Column = column.Name });
                }
            }
        }
    }

    private static void AddTriggerWarning(TableInfo table, string where, List<ValidationIssue> issues)
    {
        // Only enabled triggers are listed, and a table whose triggers are all disabled gets no
        // warning. Both clear and anonymise steps call this.
        if (table.Triggers.Any(t => !t.IsDisabled))
        {
            issues.Add(Warning("Triggers", $"{where}: {table.Name} has triggers ({string.Join(", ", table.Triggers.Where(t => !t.IsDisabled).Select(t => t.Name))}).")
                with { Table = table.Name });
        }
    }

    /// <summary>
    /// Issues built here carry no table or column; callers attach those with a with expression.
    /// </summary>
    private static ValidationIssue Error(string code, string message) =>
        new(IssueSeverity.Error, code, message);

    private static ValidationIssue Warning(string code, string message) =>
        new(IssueSeverity.Warning, code, message);
}
