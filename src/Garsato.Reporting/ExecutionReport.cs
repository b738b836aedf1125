/*
 * Flattens an engine ExecutionResult into plain records and renders them as one HTML page. From
 * copies each database, table and log entry and turns every enum into its name, so the report
 * holds only text, numbers and times. RenderHtml reads only those records and borrows E, Time,
 * Short, Number and Css from HtmlReportRenderer through the static using, so a run report is
 * encoded and formatted the same way as the dry-run page. The run-wide RowsAffected is summed from
 * the per-database totals, not from the table rows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Garsato.Core;
using Garsato.Engine.Execution;
using static Garsato.Reporting.HtmlReportRenderer;

namespace Garsato.Reporting;

/// <summary>
/// The run report: what an execution did to each database and table, with its log. Rendered to
/// self-contained HTML like the dry-run report, and to JSON.
/// </summary>
public sealed record ExecutionReport(
    string Workspace,
    string WorkspacePath,
    string WorkspaceHash,
    string KeyMode,
    string AppVersion,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    string Status,
    string? ErrorMessage,
    IReadOnlyList<ExecutionReportDatabase> Databases,
    IReadOnlyList<ExecutionReportLogEntry> Log)
{
    /// <summary>Rows changed or removed across every database.</summary>
    public long RowsAffected => Databases.Sum(d => d.RowsAffected);

    /// <summary>Builds the report of an engine execution.</summary>
    public static ExecutionReport From(ExecutionResult result)
    {
        // A null result throws here, before any nested member is read.
        ArgumentNullException.ThrowIfNull(result);

        // Each collection expression copies its Select into a list once, so enumerating the report
        // later does not rerun the projections. A database's RowsAffected is the engine's own
        // figure, not a sum of its tables.
        return new ExecutionReport(
            Workspace: result.Plan.Workspace.Workspace.Name,
            WorkspacePath: result.Plan.Workspace.FilePath,
            WorkspaceHash: result.Plan.WorkspaceHash,
            KeyMode: result.KeyMode,
            AppVersion: GarsatoInfo.Version,
            StartedAt: result.StartedAt,
            FinishedAt: result.FinishedAt,
            Status: result.Status.ToString(),
            ErrorMessage: result.ErrorMessage,
            Databases: [.. result.Databases.Select(d => new ExecutionReportDatabase(
                d.Order, d.Plan.ServerName, d.Plan.DatabaseName, d.Plan.ProfilePath, d.Status.ToString(),
                d.StartedAt, d.FinishedAt, d.RowsAffected, d.ErrorMessage,
                [.. d.Tables.Select(t => new ExecutionReportTable(
                    t.Table.ToString(), t.Action.ToString(), t.RowsAffected, t.DurationMs, t.Status.ToString()))]))],
            Log: [.. result.Log.Select(l => new ExecutionReportLogEntry(l.At, l.Level.ToString(), l.Message))]);
    }

    /// <summary>The report as one self-contained HTML page; every value is encoded.</summary>
    public string RenderHtml()
    {
        // The buffer starts at 8 KB, half the dry-run page's size, and grows as needed.
        var html = new StringBuilder(8 * 1024);
        html.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        html.Append("<title>Garsato run – ").Append(E(Workspace)).Append("</title><style>").Append(Css).Append("</style></head><body><main>\n");
        html.Append("<h1>Run: ").Append(E(Workspace)).Append("</h1>\n");
        html.Append("<p class=\"meta\">").Append(E(Time(StartedAt))).Append(" – ").Append(E(Time(FinishedAt)))
            .Append(" · key mode ").Append(E(KeyMode)).Append(" · Garsato ").Append(E(AppVersion))
            .Append(" · workspace hash <code>").Append(E(Short(WorkspaceHash))).Append("</code></p>\n");
        // The badge is green only when Status is exactly the name of RunStatus.Succeeded; every
        // other status gets the error colour. For example, totals of 1200 and 34 rows print as
        // "1,234".
        html.Append("<p><span class=\"status ").Append(Status == nameof(RunStatus.Succeeded) ? "ok" : "error").Append("\">").Append(E(Status))
            .Append("</span> <span class=\"muted\">").Append(Number(RowsAffected)).Append(" row(s) changed or removed.</span></p>\n");
        // A null message leaves the paragraph out, but an empty string still writes an empty error
        // paragraph.
        if (ErrorMessage is not null)
            html.Append("<p class=\"error\">").Append(E(ErrorMessage)).Append("</p>\n");

        foreach (var database in Databases)
        {
            // The number comes from the stored Order value, not from the position in Databases.
            html.Append("<h2>").Append(database.Order).Append(". ").Append(E(database.Server)).Append(" / ").Append(E(database.Database)).Append("</h2>\n");
            // Start and finish are dropped independently, so a database that started but never
            // finished shows only its start time; a null Status encodes as nothing.
            html.Append("<p class=\"meta\">").Append(E(database.Status)).Append(" · profile <code>").Append(E(database.ProfilePath)).Append("</code>")
                .Append(database.StartedAt is { } started ? " · " + E(Time(started)) : "")
                .Append(database.FinishedAt is { } finished ? " – " + E(Time(finished)) : "").Append("</p>\n");
            if (database.ErrorMessage is not null)
                html.Append("<p class=\"error\">").Append(E(database.ErrorMessage)).Append("</p>\n");
            // The header row is written even when the database has no tables, leaving a table with
            // headings only.
            html.Append("<div class=\"scroll\"><table><tr><th>Table</th><th>Action</th><th>Status</th><th class=\"num\">Rows</th><th class=\"num\">ms</th></tr>\n");
            foreach (var table in database.Tables)
            {
                // A table with no recorded status gets an empty Status cell.
                html.Append("<tr><td>").Append(E(table.Table)).Append("</td><td>").Append(E(table.Action)).Append("</td><td>").Append(E(table.Status))
                    .Append("</td><td class=\"num\">").Append(Number(table.RowsAffected)).Append("</td><td class=\"num\">").Append(Number(table.DurationMs)).Append("</td></tr>\n");
            }
            html.Append("</table></div>\n");
        }

        // The log section always appears, with its entries in the order they were stored.
        html.Append("<h2>Log</h2><div class=\"scroll\"><table><tr><th>Time</th><th>Level</th><th>Message</th></tr>\n");
        foreach (var entry in Log)
        {
            html.Append("<tr><td>").Append(E(Time(entry.At))).Append("</td><td>").Append(E(entry.Level)).Append("</td><td>").Append(E(entry.Message)).Append("</td></tr>\n");
        }
        html.Append("</table></div>\n</main></body></html>\n");
        return html.ToString();
    }
}

/// <summary>
/// What actually happened when one database of the workspace was executed.
/// </summary>
public sealed record ExecutionReportDatabase(
    int Order,
    string Server,
    string Database,
    string ProfilePath,
    string? Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    long RowsAffected,
    string? ErrorMessage,
    IReadOnlyList<ExecutionReportTable> Tables);

/// <summary>
/// One executed table of a database, in the order it ran; Status is null when none was recorded.
/// </summary>
public sealed record ExecutionReportTable(
    string Table,
    string Action,
    long RowsAffected,
    long DurationMs,
    string? Status);

/// <summary>
/// One timestamped line of the execution log, with its level kept as plain text.
/// </summary>
public sealed record ExecutionReportLogEntry(DateTimeOffset At, string Level, string Message);
