/*
 * Immutable records that shape report data as a tree: each database holds its tables, each table
 * its columns, and each column its before-and-after samples, with person sets as a separate branch
 * built on engine dry-run types.
 */
namespace Garsato.Reporting;

public sealed record ReportDatabase(
    string Server,
    string Database,
    string Provider,
    string ProfilePath,
    string ProfileHash,
    string SchemaHash,
    IReadOnlyList<ReportTable> Tables);

public sealed record ReportTable(
    string Table,
    string Action,
    long Rows,
    string ClearMethod,
    IReadOnlyList<ReportColumn> Columns);

/// <summary>
/// Redaction and its summary default to null, so a column can be built from name, rule and samples
/// alone.
/// </summary>
public sealed record ReportColumn(
    string Column,
    string Rule,
    IReadOnlyList<ReportSample> Samples,
    Garsato.Engine.DryRun.RedactionStats? Redaction = null,
    string? RedactionSummary = null);

public sealed record ReportSample(string Before, string After, bool Allowlisted, bool Unchanged);

public sealed record ReportPersonSet(
    string Name,
    string? IdentitySource,
    int Persons,
    IReadOnlyList<Garsato.Engine.DryRun.PersonSetUsage> Databases,
    IReadOnlyList<Garsato.Engine.DryRun.PersonPreview> Preview);
