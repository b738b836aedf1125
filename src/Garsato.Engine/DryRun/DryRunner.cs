/*
 * Builds a dry-run report for an execution plan. It loads the person maps, registers the persons
 * that the plan references, and then walks each database's steps one at a time. For each step it
 * counts the table's rows and masks a bounded sample to show values before and after. At the end
 * it adds a summary of each person set, with a short preview of its fake persons. Each database
 * gets its own DatabaseContext, which holds the masking helper and collects that database's
 * issues. The injected clock supplies the start and end times.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Engine.Masking;
using Garsato.Engine.Persons;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.DryRun;

/// <summary>
/// Runs an execution plan without mutating any target data. All expensive work is limited to a
/// sample of rows per step (see <see cref="DryRunOptions"/>), so a dry run against a
/// population-scale table stays bounded.
/// </summary>
public static class DryRunner
{
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
    public static async Task<DryRunResult> RunAsync(
        ExecutionPlan plan,
        IProviderRegistry providers,
        MaskingKey key,
        Func<string, string?>? settings = null,
        DryRunOptions? options = null,
        TimeProvider? clock = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(key);
        options ??= new DryRunOptions();
        clock ??= TimeProvider.System;

        // The start time is taken before the person maps load, so the reported duration includes
        // that load.
        var startedAt = clock.GetUtcNow();
        var (maps, issues) = await PersonMapLoader.LoadAsync(plan, providers, key, cancellationToken)
            .ConfigureAwait(false);
        var issueList = issues.ToList();

        // These counts are captured before the maps are passed to RegisterReferencedPersonsAsync.
        // The person-set summary later uses this snapshot, not whatever Persons holds by then.
        var identityCounts = maps.ToDictionary(
            m => m.Key, m => m.Value.Persons.Count, StringComparer.OrdinalIgnoreCase);
        // issueList is passed in, so any issue the registration adds ends up in the issues of the
        // returned result.
        var usages = await PersonMapLoader.RegisterReferencedPersonsAsync(
            plan, providers, maps, issueList, cancellationToken).ConfigureAwait(false);
        var names = NameDictionary.ForLocale(plan.Workspace.Workspace.Locale);

        var databases = new List<DatabaseDryRun>();
        // Databases are awaited one after another, never in parallel.
        foreach (var database in plan.Databases)
        {
            var dry = new DatabaseContext(database, providers, key, names, maps, settings, options);
            databases.Add(await dry.RunAsync(cancellationToken).ConfigureAwait(false));
        }

        // A person set with no loaded map is left out of the summary entirely.
        var personSets = plan.Workspace.Workspace.PersonSets
            .Where(s => maps.ContainsKey(s.Name))
            .Select(s =>
            {
                var map = maps[s.Name];
                // The preview lists only identity-source persons, sorted ordinally by key so it
                // comes out in the same order on every run. It is then cut to PersonPreviewCount
                // entries, 5 by default.
                var preview = map.Persons
                    .Where(p => p.FromIdentitySource)
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Take(options.PersonPreviewCount)
                    .Select(p => new PersonPreview(p.Key, p.FirstName, p.LastName, p.Username, p.Jmbg))
                    .ToList();
                // The reported total is the snapshot count plus the missing keys; for example,
                // 1200 persons plus 3 missing keys gives 1203. A set with no recorded usages gets
                // an empty list.
                return new PersonSetSummary(
                    s.Name,
                    $"{s.IdentitySource.Profile}: {s.IdentitySource.Table}.{s.IdentitySource.KeyColumn}",
                    identityCounts[s.Name] + map.MissingKeys.Count,
                    usages.GetValueOrDefault(s.Name) ?? new List<PersonSetUsage>(),
                    preview);
            })
            .ToList();

        return new DryRunResult(plan, startedAt, clock.GetUtcNow(), databases, personSets, issueList);
    }

    /// <summary>
    /// Holds the per-database state. _masking is only set inside RunAsync, and AnonymizeAsync and
    /// TextReferenceAsync dereference it with '!', so those two must only be reached through
    /// RunAsync.
    /// </summary>
    private sealed class DatabaseContext
    {
        private readonly DatabasePlan database;
        private readonly IProviderRegistry providers;
        private readonly MaskingKey key;
        private readonly NameDictionary names;
        private readonly IReadOnlyDictionary<string, PersonMap> maps;
        private readonly Func<string, string?>? settings;
        private readonly DryRunOptions options;
        /// <summary>
        /// Issues are gathered per database and returned inside its DatabaseDryRun; they are not
        /// added to the run-wide issue list.
        /// </summary>
        private readonly List<ValidationIssue> _issues = [];
        private DatabaseMasking? _masking;

        public DatabaseContext(
            DatabasePlan database,
            IProviderRegistry providers,
            MaskingKey key,
            NameDictionary names,
            IReadOnlyDictionary<string, PersonMap> maps,
            Func<string, string?>? settings,
            DryRunOptions options)
        {
            this.database = database;
            this.providers = providers;
            this.key = key;
            this.names = names;
            this.maps = maps;
            this.settings = settings;
            this.options = options;
        }

        /// <summary>
        /// Used to lead each issue message, in the form server/database.
        /// </summary>
        private string Prefix => database.ServerName + "/" + database.DatabaseName;

        public async Task<DatabaseDryRun> RunAsync(CancellationToken ct)
        {
            // A database without a connection or schema yields an empty result. No provider is
            // resolved and no rows are counted.
            if (database.Connection is null || database.Schema is null)
                return new DatabaseDryRun(database, Array.Empty<TableDryRun>(), Array.Empty<ValidationIssue>());

            var provider = providers.Resolve(database.Connection.Server);
            _masking = new DatabaseMasking(database, provider, key, names, maps, settings);

            var tables = new List<TableDryRun>();
            foreach (var step in database.Steps)
            {
                // This is the full table count, not the sample size, so the report shows the true
                // number of rows affected.
                var rowCount = await provider.CountRowsAsync(
                    database.Connection, database.DatabaseName, step.Table.Name, ct).ConfigureAwait(false);
                // An unrecognised step type throws NotSupportedException, which ends the whole dry
                // run.
                tables.Add(step switch
                {
                    ClearStep clear => new TableDryRun(clear.Table.Name, TableAction.Clear, rowCount, clear.Method,
                        Array.Empty<ColumnDryRun>()),
                    AnonymizeStep anonymize => await AnonymizeAsync(anonymize, rowCount, ct).ConfigureAwait(false),
                    TextReferenceStep http => await TextReferenceAsync(http, rowCount, ct).ConfigureAwait(false),
                    _ => throw new NotSupportedException("Unknown step " + step.GetType().Name + ".")
                });
            }
            return new DatabaseDryRun(database, tables, _issues);
        }

        private async Task<TableDryRun> AnonymizeAsync(AnonymizeStep step, long rowCount, CancellationToken ct)
        {
            // Sensitive-terms detection works on the text it is given, so it scans more rows to
            // choose its contexts; an all-clear sample cannot prove a comment is all-clear.
            var textScan = step.Columns.Any(c => c.Rule.Type == RuleType.RedactText);
            // When a RedactText column is present, the row limit is the larger of the two options.
            // With the defaults, Max(10000, 10) reads 10000 rows; if SampleSize were 20000, the
            // limit would be 20000, so the scan is never smaller than the sample.
            var (masker, originals, masked) = await _masking!
                .MaskAsync(step, textScan ? Math.Max(options.TextScanRows, options.SampleSize) : options.SampleSize, ct)
                .ConfigureAwait(false);

            var columns = new List<ColumnDryRun>();
            for (var column = 0; column < step.Columns.Count; column++)
            {
                var plan = step.Columns[column];
                // The original rows are indexed by the masker's column position. The masked values
                // and errors are indexed by the column's position in step.Columns.
                var index = masker.IndexOf(plan.Column.Name);
                var (errorCount, firstError) = masked.Errors[column];
                // One error issue is raised per failing column, with the count and the first
                // message. An example is "3 of 10000 sampled value(s) failed".
                if (errorCount > 0)
                    _issues.Add(new ValidationIssue(IssueSeverity.Error, "RuleFailed",
                        $"{Prefix}: {step.Table.Name}.{plan.Column.Name}: " +
                        $"{errorCount} of {originals.Count} sampled value(s) failed: {firstError}")
                    { Table = step.Table.Name, Column = plan.Column.Name });

                // Each original row is paired with the masked row at the same position r, together
                // with that row's allowlist flag.
                var values = originals.Select((row, r) => new ValueChange(
                    Describe(masker, column, row[index]),
                    Describe(masker, column, masked.NewValues[r][column]),
                    masked.Allowlisted[r])).ToList();

                // For text columns, the statistics cover every scanned row, not just the examples
                // shown later.
                RedactionStats? redaction = null;
                if (plan.Rule.Type == RuleType.RedactText)
                {
                    // Each row's own person names are passed in, so the redactor can look for that
                    // row's person in the text.
                    var redacted = Redaction(plan.Rule, values, originals
                        .Select(r => PersonNames.For(masker.PersonOf(r), masker.Persons)).ToList());
                    redaction = redacted;

                    // The changed examples are the ones that show the redaction working; an example
                    // that already contained a placeholder is still worth seeing, so it goes last.
                    values = values.Where(s => s.Before != s.After)
                        .Concat(values.Where(s => s.Before == s.After)).ToList();

                    // A text column without a person link cannot find anyone's name.
                    if (step.Person is null
                        && plan.Rule.Detectors.GetValueOrDefault(TextDetectors.Default).HasFlag(TextDetectors.KnownPerson))
                        _issues.Add(new ValidationIssue(IssueSeverity.Warning, "RedactTextWithoutPerson",
                            $"{Prefix}: {step.Table.Name}.{plan.Column.Name}: the table is not linked to a " +
                            "person set, so names are not found in this text.")
                        { Table = step.Table.Name, Column = plan.Column.Name });

                    // Without a sensitive list, health and religion details are not redacted at all.
                    if ((plan.Rule.SensitiveLists ?? []).Count == 0
                        && (plan.Rule.SensitiveTerms ?? []).Count == 0)
                        _issues.Add(new ValidationIssue(IssueSeverity.Warning, "RedactTextWithoutSensitiveTerms",
                            $"{Prefix}: {step.Table.Name}.{plan.Column.Name}: no sensitive term list – " +
                            "health or religion details stay in the text.")
                        { Table = step.Table.Name, Column = plan.Column.Name });
                }

                // The cut to SampleSize happens after the reordering. For text columns this means
                // the changed examples are the ones shown first.
                columns.Add(new ColumnDryRun(
                    plan.Column.Name, plan.Rule.Type.ToString(), [.. values.Take(options.SampleSize)], redaction));
            }
            return new TableDryRun(step.Table.Name, TableAction.Anonymize, rowCount, null, columns);
        }

        private async Task<TableDryRun> TextReferenceAsync(TextReferenceStep step, long rowCount, CancellationToken ct)
        {
            // The map may be null. In that case every shown value is left unchanged, with After
            // equal to Before.
            var map = await _masking!.GetTextMapAsync(step.SourceColumn, ct).ConfigureAwait(false);
            var names = step.Columns.Select(c => c.Name).ToList();
            // It passes the primary key columns, or an empty array when the table has none. It
            // reads at most SampleSize rows.
            var rows = await _masking.ReadAsync(step.Table.Name, names,
                step.Table.PrimaryKey?.Columns ?? Array.Empty<string>(), options.SampleSize, ct)
                .ConfigureAwait(false);
            // Position c in each row matches names, because the rows were read with that same
            // column list.
            var columns = names.Select((name, c) =>
                new ColumnDryRun(name, "TextReference (" + step.SourceColumn + ")",
                    rows.Select(r => new ValueChange(
                        Text(r[c]), map is null ? Text(r[c]) : map.Lookup(Text(r[c])), false)).ToList()))
                .ToList();
            return new TableDryRun(step.Table.Name, TableAction.TextReference, rowCount, null, columns);
        }

        /// <summary>
        /// Counts rows that are examined (not null and not allowlisted) and rows that changed. It
        /// also counts rows with a sensitive term and tallies detector findings by kind. The total
        /// it reports is values.Count, which includes the rows it skipped.
        /// </summary>
        private RedactionStats Redaction(
            RuleDefinition rule, IReadOnlyList<ValueChange> values, IReadOnlyList<PersonNames> persons)
        {
            var redactor = TextRedactor.FromRule(rule, key, names);
            var findingCounts = new Dictionary<TextDetectors, int>();
            int examined = 0, changed = 0, sensitiveTerms = 0;
            for (var r = 0; r < values.Count; r++)
            {
                var text = values[r].Before;
                if (text is null || values[r].Allowlisted) continue;
                examined++;
                if (values[r].Before != values[r].After) changed++;
                // A row with a sensitive term is counted as such and skipped, so its other
                // findings are not tallied.
                if (redactor.FindSensitiveTerm(text) is not null)
                {
                    sensitiveTerms++;
                    continue;
                }
                foreach (var finding in redactor.Find(text, persons[r]))
                    findingCounts[finding.Kind] = findingCounts.GetValueOrDefault(finding.Kind) + 1;
            }
            return new RedactionStats(values.Count, examined, changed, sensitiveTerms, findingCounts);
        }

        /// <summary>
        /// Null stays null. Any other value goes through TextNormalizer.Invariant, so the map
        /// lookup and the display use the same text form.
        /// </summary>
        private static string? Text(object? value) => value is null ? null : TextNormalizer.Invariant(value);

        /// <summary>
        /// Only InvalidOperationException is turned into a placeholder; any other exception from
        /// Describe propagates.
        /// </summary>
        private static string Describe(StepMasker masker, int column, object? value)
        {
            try { return masker.Describe(column, value); }
            catch (InvalidOperationException)
            {
                // The key cannot recover this value (it was written under a different key).
                return "(cannot decrypt)";
            }
        }
    }
}
