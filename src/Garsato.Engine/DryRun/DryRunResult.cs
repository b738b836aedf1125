using Garsato.Core.Validation;
using Garsato.Engine.Planning;

namespace Garsato.Engine.DryRun;

/// <summary>
/// The output of a simulated export-import run that mutates nothing, so the
/// operator can check the outcome before committing to a real run.
/// </summary>
/// <remarks>
/// <para>
/// A dry run reports, from the <see cref="Plan"/> outward:
/// </para>
/// <list type="bullet">
///   <item><description><b>Per-database results</b> — the tables the run
///   would touch, with row counts and the method used to clear each
///   affected target.</description></item>
///   <item><description><b>Value-change samples</b> — per column and rule:
///   old → new examples.</description></item>
///   <item><description><b>Person sets</b> — the person sets the run would
///   produce.</description></item>
///   <item><description><b>Issues</b> — validation issues raised while
///   planning and during the dry run.</description></item>
/// </list>
/// </remarks>
/// <param name="Plan">The execution plan the dry run walked.</param>
/// <param name="StartedAt">Start time of the dry run.</param>
/// <param name="FinishedAt">End time of the dry run.</param>
/// <param name="Databases">
/// Per-database dry-run results.
/// </param>
/// <param name="PersonSets">
/// One entry per person set the run produced.
/// </param>
/// <param name="Issues">
/// Validation issues raised during the dry run. A
/// <see cref="IssueSeverity.Error"/> tells you why the real run
/// would refuse.
/// </param>
public sealed record DryRunResult(
    ExecutionPlan Plan,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<DatabaseDryRun> Databases,
    IReadOnlyList<PersonSetSummary> PersonSets,
    IReadOnlyList<ValidationIssue> Issues)
{
    /// <summary>
    /// Every issue raised by every stage: plan-time issues from
    /// <see cref="Plan"/>, dry-run issues from this record's <see cref="Issues"/>,
    /// and per-database issues across <see cref="Databases"/>. Useful for a
    /// single-pass report rendering that walks one stream.
    /// </summary>
    public IEnumerable<ValidationIssue> AllIssues =>
        Plan.AllIssues
            .Concat(Issues)
            .Concat(Databases.SelectMany(d => d.Issues));

    /// <summary>
    /// Convenience: <c>true</c> iff <see cref="AllIssues"/> contains no
    /// <see cref="IssueSeverity.Error"/> entries — the dry run passed.
    /// </summary>
    public bool CanExecute => AllIssues.All(i => i.Severity != IssueSeverity.Error);
}

/// <summary>
/// One database's dry-run results — per-table results and issues.
/// </summary>
/// <param name="Plan">The per-database plan the run walked.</param>
/// <param name="Tables">Per-table results.</param>
/// <param name="Issues">Database-scoped issues.</param>
public sealed record DatabaseDryRun(
    DatabasePlan Plan,
    IReadOnlyList<TableDryRun> Tables,
    IReadOnlyList<ValidationIssue> Issues);

/// <summary>
/// One table's dry-run results.
/// </summary>
/// <param name="Table">Source table name.</param>
/// <param name="Action">The action applied to this table.</param>
/// <param name="Rows">Number of rows.</param>
/// <param name="ClearMethod">Clear method chosen at planning time, or <c>null</c> when none applies.</param>
/// <param name="Columns">Per-column results.</param>
public sealed record TableDryRun(
    Garsato.Core.Schema.TableName Table,
    TableAction Action,
    long Rows,
    ClearMethod? ClearMethod,
    IReadOnlyList<ColumnDryRun> Columns);

/// <summary>
/// One column's dry-run results — a value-change sample set, plus
/// optional redaction stats.
/// </summary>
/// <param name="Column">Column name.</param>
/// <param name="Rule">String-form rule id.</param>
/// <param name="Samples">
/// Old → new example values.
/// </param>
/// <param name="Redaction">
/// Redaction stats for the column, or <c>null</c>.
/// </param>
public sealed record ColumnDryRun(
    string Column,
    string Rule,
    IReadOnlyList<ValueChange> Samples,
    RedactionStats? Redaction = null);
