using System.Linq;
using Garsato.Core.Risk;
using Garsato.Engine.Execution;
using Garsato.Providers.Abstractions;

namespace Garsato.Reporting;

/// <summary>
/// One database's part of a compliance report — its server,
/// engine, profile, run totals, and the per-table report. Built from an
/// execution, so a compliance report can only show what actually ran.
/// </summary>
public sealed record ComplianceDatabase(
    int Order,
    string Server,
    string? Provider,
    string Database,
    string ProfilePath,
    string? ProfileHash,
    DatabaseDetails Details,
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    long RowsAffected,
    IReadOnlyList<ComplianceTable> Tables)
{
    /// <summary>
    /// The columns kept as Always Encrypted ciphertext — never
    /// anonymized, but present in the database and part of the scan. Their
    /// CEK and CMK names are the key names, never key material.
    /// </summary>
    public IReadOnlyList<ComplianceEncryptedColumn> AlwaysEncrypted { get; init; } = [];

    /// <summary>
    /// The database's residual primary-key risk — singleton
    /// tables whose unique value survives. Empty unless set by the caller.
    /// </summary>
    public IReadOnlyList<TableRisk> ResidualRisk { get; init; } = [];

    /// <summary>
    /// Details start as None and ResidualRisk empty; the caller fills them in later.
    /// </summary>
    public static ComplianceDatabase From(DatabaseExecution execution)
    {
        ArgumentNullException.ThrowIfNull(execution);
        var plan = execution.Plan;
        // Sample rows start empty; this builds the report from the execution alone and adds no
        // data samples.
        var tables = execution.Tables.Select(t => new ComplianceTable(
            t.Table.ToString(),
            t.Action.ToString(),
            t.RowsAffected,
            t.Status.ToString(),
            Columns(plan, t),
            []))
            .ToList();
        return new ComplianceDatabase(
            execution.Order,
            plan.ServerName,
            plan.Connection?.Server.Provider.ToString(),
            plan.DatabaseName,
            plan.ProfilePath,
            plan.ProfileHash,
            DatabaseDetails.None,
            execution.Status.ToString(),
            execution.StartedAt,
            execution.FinishedAt,
            execution.RowsAffected,
            tables)
        {
            AlwaysEncrypted = AlwaysEncryptedColumns(plan, tables),
        };
    }

    /// <summary>
    /// The database's Always Encrypted columns with the key each ciphertext
    /// uses, flagged where the run successfully cleared the column's table.
    /// </summary>
    private static IReadOnlyList<ComplianceEncryptedColumn> AlwaysEncryptedColumns(
        Engine.Planning.DatabasePlan plan, List<ComplianceTable> tables)
    {
        var schema = plan.Schema;
        // Without a loaded schema the encrypted-key catalogue is unknown, so the list stays empty
        // rather than failing.
        if (schema is null) return [];
        // Only a Clear that succeeded counts as removing the encrypted data; the match is on the
        // strings produced by ToString() on the action and status, so renaming either enum member
        // silently stops the flag being set.
        var cleared = tables
            .Where(t => t.Action == "Clear" && t.Status == "Succeeded")
            .Select(t => t.Table)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Flattened from master key to column key to column, so each row carries both key names;
        // sorting by table then column gives a stable order regardless of key grouping.
        return [.. schema.AlwaysEncryptedKeys()
            .SelectMany(master => master.ColumnKeys.SelectMany(key => key.Columns
                .Select(c => new ComplianceEncryptedColumn(
                    c.Table.ToString(), c.Column, c.EncryptionType, key.Name,
                    master.Name, cleared.Contains(c.Table.ToString())))))
            .OrderBy(c => c.Table, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Column, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// A redacted column shows what its native <c>RedactText</c> call will be
    /// built with: the detectors, whether matches become
    /// tags or fake values, and the sensitive terms on which the whole text
    /// is replaced.
    /// </summary>
    private static string RedactTextOptions(Core.Profiles.RuleDefinition rule)
    {
        // With no detectors set, the default detectors are reported, matching what the call will
        // be built with.
        var parts = new List<string> { (rule.Detectors ?? Core.Profiles.TextDetectors.Default).ToString() };
        parts.Add(rule.Replacement == Core.Profiles.TextReplacement.Tags ? "tags" : "fake values");
        // Copied into a new list so appending the own-terms count never changes the rule's list.
        var lists = new List<string>(rule.SensitiveLists ?? new Core.Profiles.StringList());
        // Own terms are reported only by count, not by value, e.g. three terms show as "3 own
        // term(s)".
        if (rule.SensitiveTerms is { Count: > 0 } terms) lists.Add(terms.Count + " own term(s)");
        parts.Add(lists.Count == 0
            ? "no sensitive terms"
            : "whole text replaced on: " + string.Join(", ", lists));
        return string.Join(" · ", parts);
    }

    /// <summary>Columns and transformations for a table, from the plans.</summary>
    private static IReadOnlyList<ComplianceColumn> Columns(
        Engine.Planning.DatabasePlan plan, TableExecution table)
    {
        var columns = new List<ComplianceColumn>();
        // Steps are matched to the execution by table name, and each case also checks the table's
        // action, so a step of a kind the table did not run adds no columns.
        foreach (var step in plan.Steps.Where(s => s.Table.Name == table.Table))
        {
            switch (step)
            {
                case Engine.Planning.AnonymizeStep anonymize when table.Action == Engine.DryRun.TableAction.Anonymize:
                    columns.AddRange(anonymize.Columns.Select(c => new ComplianceColumn(
                        c.Column.Name, c.Column.DataType, c.Rule.Type.ToString(),
                        c.Encryption is not null,
                        c.Rule.Type == Core.Profiles.RuleType.RedactText ? RedactTextOptions(c.Rule) : null)));
                    break;
                case Engine.Planning.TextReferenceStep textStep when table.Action == Engine.DryRun.TableAction.TextReference:
                    columns.AddRange(textStep.Columns.Select(c => new ComplianceColumn(
                        c.Name, c.DataType, $"TextReference ({textStep.SourceColumn})", false)));
                    break;
            }
        }
        return columns;
    }
}
