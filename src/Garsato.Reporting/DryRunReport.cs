/*
 * Turns a dry-run result into a flat report made of records, whose text and sample values can be
 * rendered without engine types. From copies each planned database, table, column and person set
 * into report records, masking sample values and person keys along the way. Issues are kept as
 * strings, and the error and warning totals are recounted from those strings.
 */
using System.Linq;
using Garsato.Core;
using Garsato.Core.Schema;
using Garsato.Engine.DryRun;
using Garsato.Engine.Planning;

namespace Garsato.Reporting;

public sealed record DryRunReport(
    string Workspace,
    string WorkspacePath,
    string WorkspaceHash,
    string KeyMode,
    string AppVersion,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool CanExecute,
    IReadOnlyList<ReportIssue> Issues,
    IReadOnlyList<ReportDatabase> Databases,
    IReadOnlyList<ReportPersonSet> PersonSets)
{
    /// <summary>
    /// Matches the text form of the engine severity, as produced in From, so these names must stay
    /// equal to its enum member names.
    /// </summary>
    public int ErrorCount => Issues.Count(i => i.Severity == "Error");

    public int WarningCount => Issues.Count(i => i.Severity == "Warning");

    /// <summary>
    /// Throws ArgumentNullException on a null result; every list in the report is built eagerly
    /// with ToList.
    /// </summary>
    public static DryRunReport From(DryRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var plan = result.Plan;

        var databases = result.Databases.Select(d => new ReportDatabase(
            Server: d.Plan.ServerName,
            Database: d.Plan.DatabaseName,
            Provider: d.Plan.Connection?.Server.Provider.ToString(),
            ProfilePath: d.Plan.ProfilePath,
            ProfileHash: d.Plan.ProfileHash,
            SchemaHash: d.Plan.SchemaHash,
            Tables: d.Tables.Select(t => new ReportTable(
                Table: t.Table.ToString(),
                Action: t.Action.ToString(),
                Rows: t.Rows,
                ClearMethod: t.ClearMethod?.ToString(),
                Columns: t.Columns.Select(c => c.Redaction is { } redaction
                    ? new ReportColumn(
                        c.Column,
                        c.Rule,
                        Array.Empty<ReportSample>(),
                        redaction,
                        redaction.Describe(t.Rows))
                    : new ReportColumn(
                        c.Column,
                        c.Rule,
                        c.Samples.Select(MaskSample).ToList<ReportSample>())).ToList<ReportColumn>())).ToList<ReportTable>()
        )).ToList<ReportDatabase>();

        var personSets = result.PersonSets.Select(s => new ReportPersonSet(
            Name: s.Name,
            IdentitySource: s.IdentitySource,
            Persons: s.Persons,
            Databases: s.Databases.Select(u => new PersonSetUsage(
                Server: u.Server,
                Database: u.Database,
                AnchorTable: u.AnchorTable,
                Keys: u.Keys,
                MissingFromIdentitySource: u.MissingFromIdentitySource)).ToList<PersonSetUsage>(),
            Preview: s.Preview.Select(p => new PersonPreview(
                Key: Mask(p.Key),
                FirstName: p.FirstName,
                LastName: p.LastName,
                Username: p.Username,
                Jmbg: p.Jmbg)).ToList<PersonPreview>()
        )).ToList<ReportPersonSet>();

        return new DryRunReport(
            Workspace: plan.Workspace.Workspace.Name,
            WorkspacePath: plan.Workspace.FilePath,
            WorkspaceHash: plan.WorkspaceHash,
            KeyMode: plan.Workspace.Workspace.KeyMode.ToString(),
            AppVersion: GarsatoInfo.Version,
            StartedAt: result.StartedAt,
            FinishedAt: result.FinishedAt,
            CanExecute: result.CanExecute,
            Issues: result.AllIssues
                .OrderByDescending(i => i.Severity)
                .Select(i => new ReportIssue(i.Severity.ToString(), i.Code, i.Message)).ToList<ReportIssue>(),
            Databases: databases,
            PersonSets: personSets);
    }

    /// <summary>
    /// Keeps the first two characters, e.g. "abcdef" becomes "ab***"; values of two or fewer
    /// characters become "***" entirely, and null stays null.
    /// </summary>
    public static string? Mask(string? value) => value is null ? null : value.Length <= 2 ? "***" : value[..2] + "***";

    private static ReportSample MaskSample(ValueChange sample)
    {
        // Before is always masked; After is masked only for allowlisted samples or ones whose text
        // did not change by ordinal comparison, and Unchanged then reports true for both cases.
        var masked = sample.Allowlisted || string.Equals(sample.Before, sample.After, StringComparison.Ordinal);
        return new ReportSample(
            Before: Mask(sample.Before),
            After: masked ? Mask(sample.After) : sample.After,
            Allowlisted: sample.Allowlisted,
            Unchanged: masked);
    }
}
