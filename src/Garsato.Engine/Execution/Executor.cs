/*
 * Runs a confirmed anonymization plan against the target databases and checks beforehand that the
 * run is allowed. ExecuteAsync first calls CheckSafety, which compares the plan with the last
 * dry-run fingerprint, the production guard and the typed consent, then loads the person maps. It
 * refuses with an ExecutionRefusedException if either step reports errors. Only then does the
 * private Run object work through the databases in plan order, one session each. In each session
 * it disables triggers, applies the clear, anonymize and text-reference steps, and re-enables the
 * triggers. Run collects per-table results and a timestamped log into the returned
 * ExecutionResult.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Engine.Masking;
using Garsato.Engine.Persons;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.Execution;

/// <summary>
/// Anonymization execution. It does something the tool does nowhere else: it modifies the target database.
/// Never touches a database without a fresh dry run (<see cref="CheckSafety"/>), the production guard and
/// explicit consent. Changes are written through mapping tables created in the target database itself
/// and applied in batches.
/// </summary>
public static class Executor
{
    /// <summary>
    /// Executes a confirmed plan: loads the persistent maps (registering missing ones in the workspace),
    /// masks each table and writes the anonymised values.
    /// Errors in safety or consent are reported all together as <see cref="ExecutionRefusedException"/>.
    /// </summary>
    public static async Task<ExecutionResult> ExecuteAsync(
        ExecutionPlan plan,
        DryRunFingerprint dryRun,
        ExecutionConsent consent,
        ProductionGuard guard,
        IProviderRegistry providers,
        MaskingKey key,
        Func<string, string?>? settings = null,
        IProgress<ExecutionProgress>? progress = null,
        TimeProvider? clock = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(dryRun);
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(guard);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(key);
        // Log timestamps and run start and end times all come from this clock, so a test can pass
        // a fake TimeProvider.
        clock ??= TimeProvider.System;

        // All safety problems are gathered before refusing, so the caller sees every reason at
        // once instead of fixing them one by one.
        IReadOnlyList<string> safety = CheckSafety(plan, dryRun, consent, guard);
        if (safety.Count > 0)
        {
            throw new ExecutionRefusedException(safety);
        }

        (IReadOnlyDictionary<string, PersonMap> maps, IReadOnlyList<ValidationIssue> mapIssues) =
            await PersonMapLoader.LoadAsync(plan, providers, key, cancellationToken).ConfigureAwait(false);
        // Only error-level map issues refuse the run; other map issues do not stop it here.
        List<string> mapErrors = [.. Issues.Errors(mapIssues)];
        if (mapErrors.Count > 0)
        {
            throw new ExecutionRefusedException(mapErrors);
        }

        // Run carries the state of a single execution, including its log list, so a new instance
        // is built for every call.
        var run = new Run(plan, providers, key, settings, maps, progress, clock);
        return await run.ExecuteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks that plan, dry run and consent agree: any difference in workspace, profile or schema hashes
    /// since the last dry run refuses the run; databases and server hosts on the production blocklist are
    /// never anonymized. Issues are returned untranslated, in a stable deterministic order (databases as
    /// planned, database findings before the consent lines).
    /// </summary>
    public static IReadOnlyList<string> CheckSafety(
        ExecutionPlan plan, DryRunFingerprint dryRun, ExecutionConsent consent, ProductionGuard guard)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(dryRun);
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(guard);

        // Error-level plan issues come first in the list, ahead of the workspace, database and
        // consent reasons added below.
        var reasons = new List<string>(Issues.Errors(plan.AllIssues));

        if (!string.Equals(plan.WorkspaceHash, dryRun.WorkspaceHash, StringComparison.Ordinal))
        {
            reasons.Add("The workspace changed since the last dry run. Run a new dry run.");
        }
        // The count check catches databases that are in the dry run but not in the plan; the
        // per-database lookup below catches the opposite case.
        if (plan.Databases.Count != dryRun.Databases.Count)
        {
            reasons.Add("The set of databases changed since the last dry run. Run a new dry run.");
        }

        foreach (DatabasePlan database in plan.Databases)
        {
            string target = database.ServerName + "/" + database.DatabaseName;
            // A database is matched to its fingerprint by profile path, not by server or database
            // name, so pointing the same profile at another database is caught by the hash checks
            // below.
            DatabaseFingerprint? fingerprint = dryRun.Databases.FirstOrDefault(
                d => PersonMapLoader.SamePath(d.ProfilePath, database.ProfilePath));
            if (fingerprint is null)
            {
                reasons.Add(target + ": not part of the last dry run. Run a new dry run.");
                continue;
            }
            if (!string.Equals(fingerprint.ProfileHash, database.ProfileHash, StringComparison.Ordinal))
            {
                reasons.Add(target + ": the profile changed since the last dry run. Run a new dry run.");
            }
            if (!string.Equals(fingerprint.SchemaHash, database.SchemaHash, StringComparison.Ordinal))
            {
                reasons.Add(target + ": the database schema changed since the last dry run. Run a new dry run.");
            }

            // Without a connection the host becomes an empty string, which is then looked up in
            // the blocklist like any other host.
            string host = database.Connection?.Server.Host ?? "";
            if (guard.BlockedServers.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                reasons.Add(target + ": server host '" + host + "' is on the production blocklist.");
            }
            if (guard.BlockedDatabases.Contains(database.DatabaseName, StringComparer.OrdinalIgnoreCase))
            {
                reasons.Add(target + ": database '" + database.DatabaseName + "' is on the production blocklist.");
            }
            // This is a substring test, so for example 'reproduction' or 'ProdCopy' are refused
            // too unless the guard allows prod names.
            if (!guard.AllowProdNames
                && database.DatabaseName.Contains("prod", StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add(target + ": database names containing 'prod' are refused unless allowed in settings.");
            }

            // Anonymize steps match rows by primary key in AnonymizeAsync, so a table without one
            // is refused here rather than failing midway.
            foreach (AnonymizeStep step in database.Steps.OfType<AnonymizeStep>().Where(s => !s.Table.HasPrimaryKey))
            {
                reasons.Add($"{target}: {step.Table.Name} has no primary key and cannot be anonymized yet.");
            }
        }

        string workspaceName = plan.Workspace.Workspace.Name;
        if (!string.Equals(consent.WorkspaceName, workspaceName, StringComparison.Ordinal))
        {
            reasons.Add("Consent: type the workspace name '" + workspaceName + "' exactly.");
        }
        // The database name must be typed only when exactly one database is planned; with two or
        // more databases only the workspace name is required.
        if (plan.Databases.Count == 1
            && !string.Equals(consent.DatabaseName, plan.Databases[0].DatabaseName, StringComparison.Ordinal))
        {
            reasons.Add("Consent: type the database name '" + plan.Databases[0].DatabaseName + "' exactly.");
        }

        return reasons;
    }

    /// <summary>
    /// Holds the inputs of one execution plus the growing log. Its ExecuteAsync should be called
    /// once per instance, because the log is never cleared.
    /// </summary>
    private sealed class Run
    {
        private readonly ExecutionPlan _plan;
        private readonly IProviderRegistry _providers;
        private readonly MaskingKey _key;
        private readonly Func<string, string?>? _settings;
        private readonly IReadOnlyDictionary<string, PersonMap> _maps;
        private readonly IProgress<ExecutionProgress>? _progress;
        private readonly TimeProvider _clock;
        /// <summary>
        /// Log entries are appended by Log and handed to ExecutionResult as is at the end of the
        /// run.
        /// </summary>
        private readonly List<ExecutionLogEntry> _log = [];

        public Run(ExecutionPlan plan, IProviderRegistry providers,
            MaskingKey key, Func<string, string?>? settings,
            IReadOnlyDictionary<string, PersonMap> maps,
            IProgress<ExecutionProgress>? progress, TimeProvider clock)
        {
            _plan = plan;
            _providers = providers;
            _key = key;
            _settings = settings;
            _maps = maps;
            _progress = progress;
            _clock = clock;
        }

        public async Task<ExecutionResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            DateTimeOffset startedAt = _clock.GetUtcNow();
            Log(LogLevel.Info, $"Run started: workspace '{_plan.Workspace.Workspace.Name}', " +
                $"{_plan.Databases.Count} database(s), key mode {_plan.Workspace.Workspace.KeyMode}.");

            var usageIssues = new List<ValidationIssue>();
            // Usage issues found while registering referenced persons become warnings in the log
            // and do not stop the run.
            await PersonMapLoader.RegisterReferencedPersonsAsync(_plan, _providers, _maps, usageIssues, cancellationToken)
                .ConfigureAwait(false);
            foreach (ValidationIssue issue in usageIssues)
            {
                Log(LogLevel.Warning, issue.Message);
            }

            // One name dictionary for the workspace locale is shared by every database's masking.
            var names = NameDictionary.ForLocale(_plan.Workspace.Workspace.Locale);
            var results = new List<DatabaseExecution>();
            RunStatus status = RunStatus.Succeeded;
            string? error = null;
            for (int i = 0; i < _plan.Databases.Count; i++)
            {
                DatabasePlan database = _plan.Databases[i];
                // After the first database that does not succeed, each later database is recorded
                // as NotStarted with no times and no tables, and is never touched.
                if (status != RunStatus.Succeeded)
                {
                    results.Add(new DatabaseExecution(database, i + 1, RunStatus.NotStarted, null, null, [], null));
                    continue;
                }
                DatabaseExecution result = await ExecuteDatabaseAsync(database, i + 1, names, cancellationToken)
                    .ConfigureAwait(false);
                results.Add(result);
                if (result.Status != RunStatus.Succeeded)
                {
                    status = result.Status;
                    // Since later databases are skipped, this message always describes the first
                    // database that failed or was cancelled.
                    error = $"{database.ServerName}/{database.DatabaseName}: {result.ErrorMessage}";
                }
            }

            int completed = results.Count(r => r.Status == RunStatus.Succeeded);
            Log(status == RunStatus.Succeeded ? LogLevel.Info : LogLevel.Warning,
                $"Run {status.ToString().ToLowerInvariant()}: {completed} of {_plan.Databases.Count} database(s) completed.");
            // The key mode is stored as text in the result, next to the overall status and the
            // first error.
            return new ExecutionResult(_plan, _plan.Workspace.Workspace.KeyMode.ToString(),
                startedAt, _clock.GetUtcNow(), status, error, results, _log);
        }

        private async Task<DatabaseExecution> ExecuteDatabaseAsync(
            DatabasePlan database, int order, NameDictionary names, CancellationToken cancellationToken)
        {
            string target = database.ServerName + "/" + database.DatabaseName;
            DateTimeOffset startedAt = _clock.GetUtcNow();
            var tables = new List<TableExecution>();
            Log(LogLevel.Info, $"{target}: started ({database.Steps.Count} step(s)).");

            try
            {
                // The connection is taken as present here; if it is null, the resulting exception
                // is caught below and the database is marked Failed.
                ServerConnection connection = database.Connection!;
                IDatabaseProvider provider = _providers.Resolve(connection.Server);
                var masking = new DatabaseMasking(database, provider, _key, names, _maps, _settings);

                // Pre-pass: everything that can still fail (value computation, map load) runs before the first
                // write – values that cannot be masked abort the run before anything is changed.
                foreach (AnonymizeStep step in database.Steps.OfType<AnonymizeStep>())
                {
                    // Progress is reported with zero counts during the pre-pass because no row
                    // totals are known yet.
                    Report(database, step.Table.Name, "Masking", 0, 0);
                    // The whole table is masked (maxRows null). AnonymizeAsync calls MaskAsync
                    // again for the actual write.
                    MaskedTable masked = await masking.MaskAsync(step, maxRows: null, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    for (int s = 0; s < step.Columns.Count; s++)
                    {
                        (int errors, string? message) = masked.Masked.Errors[s];
                        if (errors > 0)
                        {
                            throw new InvalidOperationException(
                                $"{step.Table.Name}.{step.Columns[s].Column.Name}: {errors} value(s) could not be masked: {message}");
                        }
                    }
                }
                foreach (TextReferenceStep step in database.Steps.OfType<TextReferenceStep>())
                {
                    // Text maps are requested once here so that a failure to build them also
                    // happens before any write.
                    await masking.GetTextMapAsync(step.SourceColumn, cancellationToken).ConfigureAwait(false);
                }

                // The session is opened only after the pre-pass, so a masking failure leaves the
                // database untouched.
                IDatabaseSession session = await provider.OpenSessionAsync(connection, database.DatabaseName, cancellationToken)
                    .ConfigureAwait(false);
                await using (session)
                {
                    var disabled = new List<(TableName Table, string Trigger)>();
                    bool reenableFailed = false;
                    try
                    {
                        // Triggers are disabled only when the profile asks for it. Otherwise they
                        // fire on every delete and update below.
                        if (database.Profile.Settings.DisableTriggers)
                        {
                            // A table used by several steps appears once, so each of its triggers
                            // is disabled once.
                            foreach (TableInfo table in database.Steps.Select(v => v.Table).DistinctBy(t => t.Name))
                            {
                                // Triggers that are already disabled are skipped, so the finally
                                // block never enables a trigger that was off before the run.
                                foreach (TriggerInfo trigger in table.Triggers.Where(t => !t.IsDisabled))
                                {
                                    await session.DisableTriggerAsync(table.Name, trigger.Name, cancellationToken)
                                        .ConfigureAwait(false);
                                    // A trigger is recorded only after disabling it succeeded, so
                                    // the finally block re-enables exactly the triggers this run
                                    // turned off.
                                    disabled.Add((table.Name, trigger.Name));
                                    Log(LogLevel.Info, $"{target}: trigger {trigger.Name} on {table.Name} disabled.");
                                }
                            }
                        }

                        // Steps run in plan order. An exception in one step ends the loop, leaving
                        // later steps unrun and earlier changes in place.
                        for (int s = 0; s < database.Steps.Count; s++)
                        {
                            PlanStep step = database.Steps[s];
                            var watch = System.Diagnostics.Stopwatch.StartNew();
                            // Every step type other than Clear and Anonymize is labelled
                            // TextReference here. An unknown type still fails in the switch below.
                            DryRun.TableAction action = step switch
                            {
                                ClearStep => DryRun.TableAction.Clear,
                                AnonymizeStep => DryRun.TableAction.Anonymize,
                                _ => DryRun.TableAction.TextReference
                            };
                            try
                            {
                                long rowsAffected = step switch
                                {
                                    ClearStep clear => await ClearAsync(database, provider, session, clear, cancellationToken).ConfigureAwait(false),
                                    AnonymizeStep anonymize => await AnonymizeAsync(database, session, masking, anonymize, s, cancellationToken).ConfigureAwait(false),
                                    TextReferenceStep text => await TextReferenceAsync(database, session, masking, text, s, cancellationToken).ConfigureAwait(false),
                                    _ => throw new NotSupportedException("Unknown step " + step.GetType().Name + ".")
                                };
                                tables.Add(new TableExecution(step.Table.Name, action, rowsAffected, watch.ElapsedMilliseconds, RunStatus.Succeeded));
                                Log(LogLevel.Info, $"{target}: {action} {step.Table.Name} – {rowsAffected} row(s) in {watch.ElapsedMilliseconds} ms.");
                            }
                            catch (Exception exception)
                            {
                                // The failing table is recorded with zero rows before the
                                // exception is rethrown to the outer handlers, which set the
                                // database status.
                                RunStatus status = exception is OperationCanceledException ? RunStatus.Cancelled : RunStatus.Failed;
                                tables.Add(new TableExecution(step.Table.Name, action, 0, watch.ElapsedMilliseconds, status));
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // Re-enable every disabled trigger, also after errors and cancellation.
                        foreach ((TableName table, string trigger) in disabled)
                        {
                            try
                            {
                                // CancellationToken.None is used so that a cancelled run still
                                // re-enables its triggers.
                                await session.EnableTriggerAsync(table, trigger, CancellationToken.None)
                                    .ConfigureAwait(false);
                                Log(LogLevel.Info, $"{target}: trigger {trigger} on {table} re-enabled.");
                            }
                            catch (Exception exception)
                            {
                                // A failed re-enable is logged and the loop goes on, so one bad
                                // trigger does not keep the others disabled.
                                Log(LogLevel.Error, $"{target}: could not re-enable trigger {trigger} on {table}: {exception.Message}");
                                reenableFailed = true;
                            }
                        }
                    }

                    // Reached only when every step succeeded. If a step threw, that exception
                    // propagates past this check and decides the status instead.
                    if (reenableFailed)
                    {
                        // This exception is caught by the outer handler below, so the database
                        // ends as Failed even though all its data was written.
                        throw new InvalidOperationException(
                            "Some triggers could not be re-enabled; see the run log and enable them manually.");
                    }

                    Log(LogLevel.Info, $"{target}: completed, {tables.Sum(t => t.RowsAffected)} row(s) affected.");
                    return new DatabaseExecution(database, order, RunStatus.Succeeded,
                        startedAt, _clock.GetUtcNow(), tables, null);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                Log(LogLevel.Warning, target + ": cancelled. Completed batches stay committed.");
                return new DatabaseExecution(database, order, RunStatus.Cancelled,
                    startedAt, _clock.GetUtcNow(), tables, "Cancelled by the user.");
            }
            catch (Exception exception)
            {
                // Every other exception, including a pre-pass masking error, is turned into a
                // Failed result rather than being rethrown. This lets the loop in ExecuteAsync
                // mark the remaining databases NotStarted.
                Log(LogLevel.Error, target + ": failed: " + exception.Message);
                return new DatabaseExecution(database, order, RunStatus.Failed,
                    startedAt, _clock.GetUtcNow(), tables, exception.Message);
            }
        }

        private async Task<long> ClearAsync(DatabasePlan database, IDatabaseProvider provider,
            IDatabaseSession session, ClearStep step, CancellationToken cancellationToken)
        {
            if (step.Method == ClearMethod.Truncate)
            {
                // Rows are counted before truncating, and this count is returned as the affected
                // rows for the truncate.
                long rows = await provider.CountRowsAsync(database.Connection!, database.DatabaseName, step.Table.Name, cancellationToken)
                    .ConfigureAwait(false);
                Report(database, step.Table.Name, "Clearing", 0, rows);
                await session.TruncateTableAsync(step.Table.Name, cancellationToken).ConfigureAwait(false);
                return rows;
            }

            // Rows are deleted in batches until a batch deletes nothing, so even an empty table
            // costs one call that returns zero.
            long deleted = 0;
            int batch;
            do
            {
                // Cancellation is checked between batches. Batches already deleted stay deleted.
                cancellationToken.ThrowIfCancellationRequested();
                batch = await session.DeleteBatchAsync(step.Table.Name, BatchSize(database), cancellationToken)
                    .ConfigureAwait(false);
                deleted += batch;
                Report(database, step.Table.Name, "Clearing", deleted, 0);
            } while (batch > 0);
            return deleted;
        }

        private async Task<long> AnonymizeAsync(DatabasePlan database, IDatabaseSession session,
            DatabaseMasking masking, AnonymizeStep step, int index, CancellationToken cancellationToken)
        {
            (StepMasker masker, IReadOnlyList<object[]> rows, MaskedRows masked) =
                await masking.MaskAsync(step, maxRows: null, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Rows are matched by their original primary key values.
            IReadOnlyList<string> keyColumns = step.Table.PrimaryKey.Columns;
            // Value columns follow the step's column order, which is also the order of each
            // NewValues entry copied below.
            List<string> valueColumns = [.. step.Columns.Select(c => c.Column.Name)];
            // Key and value columns are found by name through the masker's IndexOf into the rows
            // it read.
            int[] keyIndexes = [.. keyColumns.Select(masker.IndexOf)];
            int[] valueIndexes = [.. valueColumns.Select(masker.IndexOf)];

            // Batched updates over unique columns can collide with intermediate state, so such tables are
            // updated in a single pass.
            bool uniqueTarget = step.Columns.Any(c => c.Column.IsUnique || c.Column.IsPrimaryKey);
            // With int.MaxValue every map row gets batch number 0, so the table is updated by a
            // single UpdateFromMapAsync call.
            int batchSize = uniqueTarget ? int.MaxValue : BatchSize(database);

            var mapRows = new List<object[]>();
            for (int i = 0; i < rows.Count; i++)
            {
                // Allowlisted rows and rows whose values would not change are left out of the map
                // and never written.
                if (masked.Allowlisted[i] || IsUnchanged(rows[i], valueIndexes, masked.NewValues[i]))
                {
                    continue; // pass through unchanged / ignored by the allowlist
                }
                // Each map row holds the original key values, then the new values, then its batch
                // number, in the same order as mapColumns below.
                var row = new object[keyIndexes.Length + valueColumns.Count + 1];
                for (int k = 0; k < keyIndexes.Length; k++)
                {
                    row[k] = rows[i][keyIndexes[k]];
                }
                masked.NewValues[i].CopyTo(row, keyIndexes.Length);
                // The batch number is the row's position in the map divided by the batch size.
                // With size 5000, map rows 0–4999 get 0, 5000–9999 get 1, and so on.
                row[^1] = mapRows.Count / batchSize;
                mapRows.Add(row);
            }
            // When no row needs a change, no map table is created and the step reports zero rows.
            if (mapRows.Count == 0)
            {
                return 0;
            }

            // The step index makes the map table name distinct for each step within the session.
            string mapTable = $"#garsato_map_{index}";
            Report(database, step.Table.Name, "Loading", 0, mapRows.Count);
            await session.CreateMapTableAsync(mapTable, step.Table.Name, keyColumns, valueColumns, cancellationToken)
                .ConfigureAwait(false);
            IReadOnlyList<string> mapColumns =
            [
                .. keyColumns.Select((_, i) => MapTable.KeyColumn(i)),
                .. valueColumns.Select((_, i) => MapTable.ValueColumn(i)),
                MapTable.BatchColumn
            ];
            await session.BulkLoadAsync(new BulkLoadRequest(mapTable, mapColumns, mapRows), cancellationToken)
                .ConfigureAwait(false);

            // This is a ceiling division done in long so that adding int.MaxValue cannot overflow.
            // With 12000 rows and size 5000 it gives (11999+5000)/5000 = 3 batches; in single-pass
            // mode any non-zero count gives 1.
            int batches = (int)((mapRows.Count - 1L + batchSize) / batchSize);
            long updated = 0;
            for (int batch = 0; batch < batches; batch++)
            {
                // Cancellation is checked between batches, so earlier batches remain written.
                cancellationToken.ThrowIfCancellationRequested();
                updated += await session.UpdateFromMapAsync(
                    step.Table.Name, mapTable, keyColumns, valueColumns, batch, cancellationToken).ConfigureAwait(false);
                Report(database, step.Table.Name, "Updating", updated, mapRows.Count);
            }
            return updated;
        }

        /// <summary>Whether a row already carries its new values – such rows need no write.</summary>
        private static bool IsUnchanged(object?[] row, int[] valueIndexes, object?[] newValues)
        {
            for (int i = 0; i < valueIndexes.Length; i++)
            {
                // object.Equals compares boxed values by value, and two nulls count as equal. Any
                // single difference means the row must be written.
                if (!Equals(row[valueIndexes[i]], newValues[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private async Task<long> TextReferenceAsync(DatabasePlan database, IDatabaseSession session,
            DatabaseMasking masking, TextReferenceStep step, int index, CancellationToken cancellationToken)
        {
            TextReferenceMap? textMap = await masking.GetTextMapAsync(step.SourceColumn, cancellationToken)
                .ConfigureAwait(false);
            // Identity pairs are dropped, since replacing a value with itself changes nothing.
            List<object[]>? pairs = textMap?.Entries
                .Where(e => !string.Equals(e.Key, e.Value, StringComparison.Ordinal))
                .Select(e => new object[] { e.Key, e.Value })
                .ToList();
            // A missing text map and a map with only identity entries are both treated as no work
            // and return zero.
            if (pairs is null || pairs.Count == 0)
            {
                return 0; // nothing to reference
            }
            string mapTable = $"#garsato_text_{index}";
            await session.CreateTextMapTableAsync(mapTable, cancellationToken).ConfigureAwait(false);
            // The map table gets only old/new value pairs and no batch column. Each column update
            // uses the whole map at once.
            await session.BulkLoadAsync(new BulkLoadRequest(mapTable, [MapTable.OldValueColumn, MapTable.NewValueColumn], pairs), cancellationToken)
                .ConfigureAwait(false);

            // One update statement per column.
            long total = 0;
            foreach (ColumnInfo column in step.Columns)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The returned total adds up the row counts of each column's update, so a row
                // changed in two columns counts twice.
                total += await session.UpdateTextReferencesAsync(step.Table.Name, column.Name, mapTable, cancellationToken)
                    .ConfigureAwait(false);
                Report(database, step.Table.Name, "Updating", total, 0);
            }
            return total;
        }

        private static int BatchSize(DatabasePlan database)
            => database.Profile.Settings.BatchSize <= 0 ? 5000 : database.Profile.Settings.BatchSize;

        private void Report(DatabasePlan database, TableName table, string stage, long done, long total)
            => _progress?.Report(new ExecutionProgress(database.ServerName, database.DatabaseName, table, stage, done, total));

        private void Log(LogLevel level, string message)
            => _log.Add(new ExecutionLogEntry(_clock.GetUtcNow(), level, message));
    }
}
