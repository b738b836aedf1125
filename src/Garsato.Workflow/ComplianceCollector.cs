using System.Data.Common;
using Garsato.Core;
using Garsato.Core.Anonymization;
using Garsato.Core.Risk;
using Garsato.Core.Schema;
using Garsato.Engine.Execution;
using Garsato.Providers.Abstractions;
using Garsato.Reporting;

namespace Garsato.Workflow;

/// <summary>
/// Gathers the facts the Compliance report shows but a bare
/// <see cref="ComplianceReport.From"/> cannot know — the database's details,
/// a few sample rows (anonymized ones read back from the database, so the
/// report documents the values that are actually there), and each database's
/// residual risk. Lives here because it touches providers and the engine;
/// <see cref="ComplianceReport"/> stays pure.
/// </summary>
public static class ComplianceCollector
{
    /// <summary>Rows read back as transformation samples per table.</summary>
    public const int SampleRowCount = 3;

    /// <summary>Samples longer than this are cut off for display.</summary>
    private const int MaxSampleLength = 80;

    /// <summary>
    /// How a free-text column is represented in a client-facing export: named,
    /// so the gap in the sample reads as a decision rather than a missing value.
    /// </summary>
    public const string PartialMarker = "(free text – not shown)";

    /// <summary>
    /// Builds the report for a run. Read-only against the databases — details
    /// that cannot be read fall back to none, and a failed sample read is
    /// recorded as the table's sample error.
    /// </summary>
    public static async Task<ComplianceReport> CollectAsync(
        ExecutionResult result,
        IProviderRegistry providers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(providers);

        // The report timestamp is collection time in UTC, not the time of the run.
        var report = ComplianceReport.From(result, RunOperator.Current(), DateTimeOffset.UtcNow);

        // `report.Databases` is the same length and order as `result.Databases`,
        // so they pair positionally.
        var databases = new List<ComplianceDatabase>(report.Databases.Count);
        // Zip stops at the shorter sequence, so it never throws on a length mismatch.
        foreach (var (database, plan) in report.Databases.Zip(result.Databases))
        {
            // Databases are completed one after another.
            databases.Add(await CompleteAsync(database, plan.Plan, providers, report.MinGroupSize, cancellationToken));
        }

        return report with { Databases = databases };
    }

    /// <summary>One database: its live details, its tables' samples, its residual risk.</summary>
    private static async Task<ComplianceDatabase> CompleteAsync(
        ComplianceDatabase database,
        Engine.Planning.DatabasePlan plan,
        IProviderRegistry providers,
        int minGroupSize,
        CancellationToken cancellationToken)
    {
        var connection = plan.Connection;
        if (connection is null)
        {
            // Without a connection the entry stays as built: no details, samples or residual risk.
            return database;
        }

        var provider = providers.Resolve(connection.Server);
        DatabaseDetails details;
        try
        {
            details = await provider.ReadDatabaseDetailsAsync(connection, plan.DatabaseName, cancellationToken);
        }
        catch (DbException)
        {
            details = DatabaseDetails.None;
        }

        var tables = new List<ComplianceTable>(database.Tables.Count);
        foreach (var table in database.Tables)
        {
            tables.Add(await SampleAsync(table, plan, provider, connection, cancellationToken));
        }

        // Residual risk is judged against what the run actually transformed.
        var handled = database.Tables
            .Where(t => t.Action == "Anonymize" && t.Status == "Succeeded")
            .Select(t => TableName.Parse(t.Table))
            .ToHashSet();

        var residual = await ResidualRiskAnalyzer.AnalyzeAsync(plan, handled, provider, minGroupSize, cancellationToken);

        return database with
        {
            Details = details,
            Tables = tables,
            ResidualRisk = residual,
        };
    }

    /// <summary>First rows of a table, filtered to the columns the report lists.</summary>
    private static async Task<ComplianceTable> SampleAsync(
        ComplianceTable table,
        Engine.Planning.DatabasePlan plan,
        IDatabaseProvider provider,
        ServerConnection connection,
        CancellationToken cancellationToken)
    {
        // Tables with no listed columns or that did not succeed are not read at all.
        if (table.Columns.Count == 0 || table.Status != "Succeeded")
        {
            return table;
        }

        // Matched on the table name's string form; the first plan step for that table wins.
        var info = plan.Steps.Select(s => s.Table).FirstOrDefault(t => t.Name.ToString() == table.Table);
        if (info is null)
        {
            return table;
        }

        var names = table.Columns.Select(c => c.Name).ToList();
        // Without a primary key, the listed columns serve as the key instead.
        var key = info.PrimaryKey?.Columns ?? names;
        try
        {
            var rows = new List<IReadOnlyList<string>>(SampleRowCount);
            await foreach (var row in provider.ReadRowsAsync(
                connection, plan.DatabaseName, info.Name, names, key, maxRows: SampleRowCount, cancellationToken))
            {
                // Values pair with table.Columns by position. A partial column's non-null value
                // becomes the marker, while a null stays null, so an empty free-text cell still
                // reads as empty.
                rows.Add([.. row.Select((value, i) =>
                table.Columns[i].IsPartial && value is not null ? PartialMarker : Text(value))]);
            }
            return table with { SampleRows = rows };
        }
        catch (DbException ex)
        {
            // Rows already read are dropped; the table keeps only the error, and the other tables
            // still get samples.
            return table with { SampleError = ex.Message };
        }
    }

    /// <summary>A cell's display text: invariant for most values, hex for bytes, cut off when long.</summary>
    private static string? Text(object? value)
    {
        var text = value switch
        {
            null => null,
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            _ => TextNormalizer.Invariant(value),
        };

        // Cut to 80 characters plus "…": a 40-byte value is "0x" plus 80 hex digits, 82
        // characters, shown as its first 80 and "…".
        return text?.Length > MaxSampleLength ? text[..MaxSampleLength] + "…" : text;
    }
}
