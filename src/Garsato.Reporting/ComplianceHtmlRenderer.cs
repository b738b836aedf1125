/*
 * Builds one self-contained HTML page, as a single string, from a ComplianceReport, with the
 * stylesheet embedded in the head. Render writes the header, the fact grid, the result banner and
 * the stats. It then calls the section writers in a fixed order (run, methods, residual risk,
 * samples, statement), and each one appends to the same StringBuilder before the footer closes the
 * page. Tables whose Action is "Clear" are handled apart from rewritten tables in the counts, the
 * method tables and the samples. No state is kept between calls: every method works only on its
 * arguments.
 */
using System.Globalization;
using System.Text;
using Garsato.Core.Profiles;
using Garsato.Core.Risk;

namespace Garsato.Reporting;

/// <summary>
/// Renders a compliance report in the visual style of the HTML report: one
/// self-contained page with inline CSS, white background, Open Sans through
/// the browser's <c>font-family</c> fallback, teal/orange accents and no
/// images. Opens in any browser, prints cleanly to PDF.
/// </summary>
internal static class ComplianceHtmlRenderer
{
    /// <summary>
    /// The class names defined here (hero, facts, square, result, badge, stats, scroll, kv, dense,
    /// pill, note, conclusion, intro, sub, muted) are written as literal strings in the markup
    /// below, so renaming one here means renaming it in those strings too. Below 700px the fact and
    /// stat grids drop to two columns and lose their dividers. For print, the scroll wrappers stop
    /// clipping and rows and banners are kept from splitting across pages.
    /// </summary>
    private const string Css =
        // Palette: neutral surfaces, teal accents and an orange banner.
        ":root { --fg:#2b2f36; --muted:#8a9099; --line:#e3e5e8; --panel:#f1f2f4; --brand:#f26722; --teal:#3cc0b0;\r\n" +
        "  --ok:#1d7a3a; --ok-bg:#e3f4e8; --warn:#9a5b00; --warn-bg:#fdf0dc; --error:#b42318; --error-bg:#fde7e5; }\r\n" +
        // Containment: nothing requests horizontal overflow at any width.
        // Long unbroken values (GUIDs, hashes, paths) wrap at character
        // level; wide row-based tables scroll INSIDE their own wrapper.
        "* { box-sizing:border-box; }\r\n" +
        "body { margin:0; padding:32px 16px 48px; background:#fff; color:var(--fg); font:14px/1.5 \"Open Sans\",\"Segoe UI\",system-ui,-apple-system,sans-serif; }\r\n" +
        "main { max-width:860px; margin:0 auto; }\r\n" +
        "code, .mono { font:12.5px ui-monospace,Consolas,monospace; }\r\n" +
        ".muted { color:var(--muted); }\r\n" +
        ".hero { background:var(--brand); color:#fff; padding:36px 62px 34px; }\r\n" +
        ".hero h1 { margin:0 0 18px; font-size:28px; font-weight:600; }\r\n" +
        ".hero p { margin:0; display:flex; justify-content:space-between; gap:16px; flex-wrap:wrap; font-size:14px; }\r\n" +
        // Summary grids: label above value, cells separated by dividers.
        ".facts { display:grid; grid-template-columns:repeat(3,1fr); row-gap:14px; padding:22px 0; }\r\n" +
        ".facts > div, .stats > div { padding:0 16px; border-right:1px solid var(--line); min-width:0; overflow-wrap:anywhere; }\r\n" +
        ".facts span, .stats span { display:block; font-size:15px; }\r\n" +
        ".facts b { display:flex; align-items:center; justify-content:space-between; gap:8px; font-size:15px; }\r\n" +
        ".square { width:12px; height:12px; flex:none; background:var(--teal); } .square.error { background:var(--error); }\r\n" +
        // The big result banner: gray bar, teal/red badge to its right.
        ".result { display:flex; gap:24px; align-items:center; justify-content:space-between; background:var(--panel); padding:22px 16px; margin-top:8px; }\r\n" +
        ".result p { margin:0; }\r\n" +
        ".badge { flex:none; background:var(--teal); color:var(--fg); font-weight:700; letter-spacing:.02em; padding:12px 22px; }\r\n" +
        ".badge.error { background:var(--error); color:#fff; } .badge.warn { background:var(--warn-bg); color:var(--warn); }\r\n" +
        ".stats { display:grid; grid-template-columns:repeat(4,1fr); padding:24px 0; }\r\n" +
        ".stats b { display:block; font-size:15px; margin-top:2px; }\r\n" +
        "h2 { font-size:14px; font-weight:700; margin:36px 0 12px; padding:0 16px; }\r\n" +
        "h3 { font-size:14px; font-weight:700; margin:28px 0 10px; padding:0 16px; } h4 { font-size:13px; font-weight:700; margin:18px 0 6px; padding:0 16px; }\r\n" +
        ".intro { color:var(--muted); margin:0 0 12px; padding:0 16px; }\r\n" +
        ".sub { color:var(--muted); margin:-6px 0 8px; padding:0 16px; font-size:12.5px; }\r\n" +
        // Tables: header row gray with no borders, row dividers, right-aligned numbers.
        ".scroll { overflow-x:auto; }\r\n" +
        "table { border-collapse:collapse; width:100%; margin:0 0 12px; }\r\n" +
        "th, td { text-align:left; padding:7px 16px; border-bottom:1px solid var(--line); vertical-align:top; overflow-wrap:break-word; }\r\n" +
        "thead th { background:var(--panel); font-weight:400; font-size:15px; border-bottom:0; white-space:nowrap; }\r\n" +
        "td.num, th.num { text-align:right; font-variant-numeric:tabular-nums; }\r\n" +
        "table.kv td:first-child { width:30%; }\r\n" +
        "table.dense th, table.dense td { padding:7px 8px; font-size:13px; } table.dense th:first-child, table.dense td:first-child { padding-left:16px; }\r\n" +
        ".pill { display:inline-block; white-space:nowrap; padding:1px 10px; border-radius:10px; font-size:12px; font-weight:600; }\r\n" +
        ".pill.ok { color:var(--ok); background:var(--ok-bg); } .pill.warn { color:var(--warn); background:var(--warn-bg); }\r\n" +
        ".pill.error { color:var(--error); background:var(--error-bg); }\r\n" +
        // Gray banner: the document's conclusion, set apart from the text.
        ".note { background:var(--panel); padding:22px 16px; margin:24px 0 12px; }\r\n" +
        ".note.warn { background:var(--warn-bg); padding:12px 16px; margin:6px 0 12px; }\r\n" +
        ".conclusion { background:var(--panel); padding:22px 16px; }\r\n" +
        ".conclusion h3 { margin:0 0 6px; padding:0; }\r\n" +
        "footer { display:flex; justify-content:space-between; gap:12px; margin-top:40px; padding:8px 16px 0; border-top:1px solid var(--line); font-size:11px; color:var(--muted); }\r\n" +
        "@media (max-width:700px) { .hero { padding:24px 20px; } .facts, .stats { grid-template-columns:1fr 1fr; row-gap:14px; }\r\n" +
        "  .facts > div, .stats > div { border-right:0; } .result { flex-direction:column; align-items:flex-start; } }\r\n" +
        "@media print { body { padding:0; } .scroll { overflow:visible; } h2, h3, h4 { break-after:avoid; } tr, .note, .conclusion, .result { break-inside:avoid; }\r\n" +
        "  * { -webkit-print-color-adjust:exact; print-color-adjust:exact; } }";

    /// <summary>
    /// Computes every summary figure from the report first, then writes the page top to bottom into
    /// one builder. The section writers run in a fixed sequence, so the order of the calls below is
    /// the order of the sections on the page.
    /// </summary>
    public static string Render(ComplianceReport report)
    {
        // A null report fails here, before any markup is built, instead of failing partway through
        // the builder.
        ArgumentNullException.ThrowIfNull(report);

        string shortId = ShortId(report.ReportId);
        // Only the exact string "Succeeded" counts as completed. Any other status, including the
        // same word in different case, takes the not-completed branches of the status fact, the
        // banner and the badge.
        bool completed = report.RunStatus == "Succeeded";
        // Flattens the tables of every database into one list, so the three counts below cover the
        // whole run rather than one database.
        List<ComplianceTable> tables = [.. report.Databases.SelectMany(d => d.Tables)];
        // Example: three tables, one with Action "Clear", gives anonymized 2 and cleared 1. Any
        // Action other than "Clear" counts as anonymized.
        int anonymized = tables.Count(t => t.Action != "Clear");
        int cleared = tables.Count(t => t.Action == "Clear");
        // Only the columns of tables that were rewritten count; a cleared table's columns were
        // deleted with its rows, not replaced.
        int columns = tables.Where(t => t.Action != "Clear").Sum(t => t.Columns.Count);
        // Adds the per-database RowsAffected totals as a long, so updated and deleted rows are
        // counted together in one figure.
        long rows = report.Databases.Sum(d => d.RowsAffected);
        // Server names are compared ignoring case, so "SRV1" and "srv1" count as one server.
        int servers = report.Databases.Select(d => d.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        StringBuilder html = new();
        // The workspace name is passed through E before it goes into the title. The stylesheet is
        // inserted as is.
        html.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
            .Append("<title>Anonymization report – ").Append(HtmlReportRenderer.E(report.Workspace)).Append("</title><style>")
            .Append(Css).Append("</style></head><body><main>\n");

        // Orange banner (brand) + workspace and report identifier line.
        html.Append("<header class=\"hero\"><h1>Anonymization Report</h1>")
            .Append("<p><span>Workspace ‘").Append(HtmlReportRenderer.E(report.Workspace))
            .Append("’ - Report ").Append(HtmlReportRenderer.E(shortId)).Append("</span><span>Garsato</span></p></header>\n");

        // Facts with the teal/red square marks, matching the HTML report.
        html.Append("<section class=\"facts\">");
        // Fact appends its value argument without processing it, so every caller here runs plain
        // text through E itself. The Status fact also adds the square mark as raw markup.
        Fact(html, "Identificator", HtmlReportRenderer.E(shortId));
        Fact(html, "Run date and time", HtmlReportRenderer.E(LongTime(report.RunStartedAt)));
        // The square is teal when the run completed and gets the error class otherwise. A failed
        // run shows its recorded status text in place of "Completed".
        Fact(html, "Status", (completed ? "Completed" : HtmlReportRenderer.E(report.RunStatus)) + $"<i class=\"square{(completed ? "" : " error")}\"></i>");
        Fact(html, "Operator", HtmlReportRenderer.E(report.CreatedBy.Account));
        Fact(html, "Machine", HtmlReportRenderer.E(report.CreatedBy.MachineName));
        Fact(html, "Garsato platform version", HtmlReportRenderer.E(report.AppVersion));
        html.Append("</section>\n");

        // Any KeyMode other than exactly "Stored" is described as a key that lived only for this
        // run. RenderMethods and RenderStatement make the same comparison on their own, so their
        // wording follows the same rule.
        bool stored = report.KeyMode == "Stored";
        html.Append("<section class=\"result\"><p>Result: ");
        if (completed)
        {
            // For a completed run the sentence joins the replaced-column count, the database count
            // and, only when cleared is above zero, the cleared-table clause.
            html.Append(columns).Append(" personal-data column(s) in ").Append(report.Databases.Count)
                .Append(" database(s) were replaced with generated values").Append(cleared > 0 ? $" and {cleared} table(s) were cleared" : string.Empty).Append(". ");
            html.Append(stored
                ? "The masking key is stored, so the same input gives the same output on every refresh: the data is pseudonymized."
                : "The masking key existed only during this run; nobody can recompute the mapping. Columns left unchanged (such as IDs) can still link rows to the source.");
        }
        else
        {
            html.Append("the run ended with status <b>").Append(HtmlReportRenderer.E(report.RunStatus)).Append("</b>; check the databases below before using the data.");
        }
        // Three badge outcomes: completed with a stored key gives PSEUDONYMIZED, completed
        // otherwise gives MASKED, and not completed gives NOT COMPLETED with the red error style.
        html.Append("</p><div class=\"badge").Append(completed ? string.Empty : " error").Append("\">")
            .Append(completed ? (stored ? "PSEUDONYMIZED" : "MASKED") : "NOT COMPLETED").Append("</div></section>\n");

        // Bottom stats (four cells).
        html.Append("<section class=\"stats\">");
        // Integer counts are formatted with the invariant culture, so the figures do not change
        // with the culture of the machine that renders the page. The row total goes through Number
        // instead.
        Stat(html, report.Databases.Count.ToString(CultureInfo.InvariantCulture), $"Database(s) on {servers} server(s)");
        Stat(html, anonymized.ToString(CultureInfo.InvariantCulture), $"Table(s) anonymized, {cleared} cleared");
        Stat(html, columns.ToString(CultureInfo.InvariantCulture), "Column(s) replaced");
        Stat(html, HtmlReportRenderer.Number(rows), "Rows changed or removed");
        html.Append("</section>\n");

        // Each writer appends straight to the shared builder. Moving a call moves its section on
        // the page. RenderSamples writes nothing when no table has samples or a sample error.
        RenderRun(html, report);
        RenderMethods(html, report);
        RenderResidualRisk(html, report);
        RenderSamples(html, report);
        RenderStatement(html, report);

        // The footer shows the report's CreatedAt through Time, while the fact grid shows the run
        // start through LongTime, so the two timestamps can differ in both value and format.
        html.Append("<footer><span>Anonymization report · ").Append(HtmlReportRenderer.E(shortId)).Append("</span><span>Created ")
            .Append(HtmlReportRenderer.E(HtmlReportRenderer.Time(report.CreatedAt))).Append(" · Garsato ").Append(HtmlReportRenderer.E(report.AppVersion)).Append("</span></footer>\n");
        html.Append("</main></body></html>\n");
        return html.ToString();
    }

    /// <summary>
    /// Writes the key/value table describing the run and the workspace, then one Targets row per
    /// database, sorted by Order.
    /// </summary>
    private static void RenderRun(StringBuilder html, ComplianceReport report)
    {
        Section(html, "Run");
        html.Append("<div class=\"scroll\"><table class=\"kv\"><thead><tr><th>Name</th><th>Description</th></tr></thead><tbody>");
        Kv(html, "Workspace", HtmlReportRenderer.E(report.Workspace));
        Kv(html, "Workspace file", $"<code>{HtmlReportRenderer.E(report.WorkspacePath)}</code>");
        Kv(html, "Workspace hash", $"<code>{HtmlReportRenderer.E(report.WorkspaceHash)}</code>");
        // Start and finish are joined with a dash first, and the combined text goes through E
        // once.
        Kv(html, "Run", HtmlReportRenderer.E(HtmlReportRenderer.Time(report.RunStartedAt) + " – " + HtmlReportRenderer.Time(report.RunFinishedAt)));
        Kv(html, "Operator account", HtmlReportRenderer.E(report.CreatedBy.Account));
        Kv(html, "Machine / operating system", HtmlReportRenderer.E(report.CreatedBy.MachineName + " · " + report.CreatedBy.OperatingSystem));
        Kv(html, "Full report ID", $"<code>{HtmlReportRenderer.E(report.ReportId.ToString())}</code>");
        html.Append("</tbody></table></div>\n");

        html.Append("<h3>Targets</h3><div class=\"scroll\"><table class=\"dense\"><thead><tr><th>Server</th><th>Engine</th><th>Database</th><th>Created</th>")
            .Append("<th>Last full backup</th><th>Last restore</th><th class=\"num\">Tables</th><th class=\"num\">Cleared</th><th>Status</th>")
            .Append("<th class=\"num\">Rows affected</th></tr></thead><tbody>\n");
        // Databases are sorted by Order here and in every other per-database loop, so the same
        // database sits in the same position in each section.
        foreach (ComplianceDatabase database in report.Databases.OrderBy(d => d.Order))
        {
            // The creation moment is converted to UTC and cut to the day, while the backup and
            // restore columns go through Date, which keeps the time and marks it UTC. A missing
            // creation value falls back to Date(null), so it shows the same "not available" marker
            // as the other columns.
            html.Append("<tr><td>").Append(HtmlReportRenderer.E(database.Server)).Append("</td><td>").Append(HtmlReportRenderer.E(Engine(database.Provider)))
                .Append("</td><td>").Append(HtmlReportRenderer.E(database.Database)).Append("</td><td>")
                // The creation value is shown as a date only.
                .Append(database.Details.CreatedAt is { } created ? HtmlReportRenderer.E(created.ToUniversalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)) : Date(null))
                .Append("</td><td>").Append(Date(database.Details.LastBackupAt))
                // The restore's OWN moment, next to its source: the history
                // date says when the restore operation ran, the source date
                // says which backup it restored. Neither implies the other.
                .Append("</td><td>").Append(Date(database.Details.LastRestoreAt));
            // The source backup time is written only when the details record one. Otherwise the
            // cell holds just the restore date or its "not available" marker.
            if (database.Details.RestoredFromBackupAt is { } from)
            {
                html.Append("<br><span class=\"muted\">from a backup taken ").Append(HtmlReportRenderer.E(Day(from))).Append("</span>");
            }
            // The Tables and Cleared columns are counted from this database's own tables with the
            // same "Clear" test Render uses for the whole run, so their column sums match the
            // summary counts.
            html.Append("</td><td class=\"num\">").Append(database.Tables.Count(t => t.Action != "Clear"))
                .Append("</td><td class=\"num\">").Append(database.Tables.Count(t => t.Action == "Clear"))
                .Append("</td><td>").Append(StatusPill(database.Status))
                .Append("</td><td class=\"num\">").Append(HtmlReportRenderer.Number(database.RowsAffected)).Append("</td></tr>\n");
        }
        html.Append("</tbody></table></div>\n");
    }

    /// <summary>
    /// Lists every rewritten column of each database, with its rule and technique, followed by that
    /// database's Always Encrypted columns. It ends with a free-text warning when needed and a note
    /// on the masking key.
    /// </summary>
    private static void RenderMethods(StringBuilder html, ComplianceReport report)
    {
        Section(html, "Data and Methods");
        html.Append("<p class=\"intro\">Every column Garsato changed, with its rule and technique. Generated values come from a deterministic algorithm ")
            .Append("run inside each database's own environment: no data was copied out.</p>\n");

        // Each database gets a heading, a line with its profile path and shortened profile hash,
        // and its own table.
        foreach (ComplianceDatabase database in report.Databases.OrderBy(d => d.Order))
        {
            html.Append("<h3>").Append(HtmlReportRenderer.E(database.Server)).Append(" / ").Append(HtmlReportRenderer.E(database.Database)).Append("</h3>")
                .Append("<p class=\"sub\">Profile <code>").Append(HtmlReportRenderer.E(database.ProfilePath)).Append("</code> · hash <code>")
                .Append(HtmlReportRenderer.E(HtmlReportRenderer.Short(database.ProfileHash))).Append("</code></p>\n");
            html.Append("<div class=\"scroll\"><table><thead><tr><th>Table</th><th>Column</th><th>Type</th><th>Rule</th><th>Technique</th>")
                .Append("<th class=\"num\">Rows</th></tr></thead><tbody>\n");
            foreach (ComplianceTable table in database.Tables)
            {
                // A cleared table takes one row with no column, type or rule, and its RowsAffected
                // reported as removed. Its columns are skipped by the continue.
                if (table.Action == "Clear")
                {
                    html.Append("<tr><td>").Append(HtmlReportRenderer.E(table.Table)).Append("</td><td class=\"muted\">whole table</td><td></td><td>Clear</td><td>Deletion</td>")
                        .Append("<td class=\"num\">").Append(HtmlReportRenderer.Number(table.RowsAffected)).Append(" removed</td></tr>\n");
                    continue;
                }
                // A rewritten table takes one row per column. A table with an empty Columns list
                // therefore adds no row at all.
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    ComplianceColumn column = table.Columns[i];
                    // The table name and its row count are written only on the first column's row
                    // (i == 0), so the rows for one table read as a group.
                    html.Append("<tr><td>").Append(i == 0 ? HtmlReportRenderer.E(table.Table) : string.Empty).Append("</td><td>")
                        .Append(HtmlReportRenderer.E(column.Name)).Append("</td><td><code>").Append(HtmlReportRenderer.E(column.DataType))
                        .Append("</code></td><td>").Append(HtmlReportRenderer.E(RuleName(column.Rule)));
                    // The encrypted marker and the options line both go into the Rule cell.
                    // Options are shown only when not null, on a line of their own.
                    if (column.Encrypted)
                    {
                        html.Append(" <span class=\"muted\">(encrypted)</span>");
                    }
                    if (column.Options is not null)
                    {
                        html.Append("<br><span class=\"muted\">").Append(HtmlReportRenderer.E(column.Options)).Append("</span>");
                    }
                    // The Technique cell is built from the rule string by Technique and is
                    // appended without passing through E.
                    html.Append("</td><td>").Append(Technique(column.Rule))
                        .Append("</td><td class=\"num\">").Append(i == 0 ? HtmlReportRenderer.Number(table.RowsAffected) : string.Empty).Append("</td></tr>\n");
                }
            }
            html.Append("</tbody></table></div>\n");
            // The encrypted-column table comes right after this database's rule table, under the
            // same heading.
            RenderAlwaysEncrypted(html, database);
        }

        // Columns under a partial (free-text) rule get a warning of their own.
        List<string> textColumns = report.Databases
            .SelectMany(d => d.Tables.SelectMany(t => t.Columns.Where(c => c.IsPartial).Select(c => $"{d.Database}.{t.Table}.{c.Name}")))
            .ToList();
        // The warning lists each column flagged IsPartial as Database.Table.Column, across every
        // database in one sentence. It is left out when no column is flagged.
        if (textColumns.Count > 0)
        {
            html.Append("<div class=\"note warn\"><strong>Free text – personal data reduced, not removed.</strong> In ")
                .Append(HtmlReportRenderer.E(string.Join(", ", textColumns)))
                .Append(" Garsato replaced only what its detectors found (e-mail, phone and bank details, ID numbers) and replaced the whole text when it ")
                .Append("contained a listed sensitive term. Names, addresses and anything outside the chosen detectors and term lists can remain. ")
                .Append("Rows counts only rows whose text changed. Treat these columns as personal data.</div>\n");
        }

        // States HMAC-SHA256 as the key algorithm. The wording depends on KeyMode, using the same
        // "Stored" test as the badge and the statement.
        html.Append("<div class=\"note\">Key: HMAC-SHA256. ")
            .Append(report.KeyMode == "Stored"
                ? "Read from the operating system's secure storage, so refreshes give the same values; whoever holds the key can recompute the mapping."
                : "Generated in memory for this run and discarded at the end; never written to disk, logs or reports. The same person got the same identity in every database of this run, and nobody can recompute the mapping.")
            .Append("</div>\n");
    }

    // Always Encrypted columns stay on the server in encrypted form: Garsato
    // does not change them, so their result appears here and not in the
    // rule tables above.
    private static void RenderAlwaysEncrypted(StringBuilder html, ComplianceDatabase database)
    {
        // A database without Always Encrypted columns adds nothing, not even the explanatory line.
        if (database.AlwaysEncrypted.Count == 0)
        {
            return;
        }

        html.Append("<p class=\"sub\">Encrypted by the database (SQL Server Always Encrypted), not changed by Garsato: these columns keep their ")
            .Append("original values in encrypted form. Anyone holding the column master key can read them.</p>\n")
            .Append("<div class=\"scroll\"><table><thead><tr><th>Table</th><th>Column</th><th>Encryption</th><th>Column key</th><th>Master key</th>")
            .Append("<th>Result</th></tr></thead><tbody>\n");
        // One row per encrypted column. A null column key or master key leaves an empty cell. The
        // Result cell shows whether the column went away with a cleared table or is still there in
        // encrypted form.
        foreach (ComplianceEncryptedColumn column in database.AlwaysEncrypted)
        {
            html.Append("<tr><td>").Append(HtmlReportRenderer.E(column.Table)).Append("</td><td>").Append(HtmlReportRenderer.E(column.Column))
                .Append("</td><td>").Append(HtmlReportRenderer.E(column.EncryptionType)).Append("</td><td>")
                .Append(HtmlReportRenderer.E(column.ColumnKey ?? "")).Append("</td><td>").Append(HtmlReportRenderer.E(column.MasterKey ?? ""))
                .Append("</td><td>").Append(column.TableCleared ? "Removed (table cleared)" : "Not changed – still encrypted").Append("</td></tr>\n");
        }
        html.Append("</tbody></table></div>\n");
    }

    /// <summary>
    /// Writes the overall k-anonymity verdict banner, then one table of measured tables per
    /// database. It continues with a warning listing kept tables that have quasi-identifier
    /// columns, and closes with a line on what was not checked.
    /// </summary>
    private static void RenderResidualRisk(StringBuilder html, ComplianceReport report)
    {
        Section(html, "Residual risk");
        html.Append("<p class=\"intro\">After the run Garsato read the quasi-identifiers of each anonymized table – columns that do not name a ")
            .Append("person alone but can single one out together, such as birth date, postcode and gender – and counted how many rows share ")
            .Append("each combination (k-anonymity). Dates were compared by year, text without case. Only counts are reported, never values.</p>\n");

        // The threshold is read once and reused in the verdict text and the table header, so both
        // show the same number.
        int minGroup = report.MinGroupSize;
        // Each verdict maps to a badge label, an extra class and a sentence. The class begins with
        // a space so it joins "badge" as "badge error" or "badge warn", and Low adds nothing,
        // which leaves the default teal badge. Any verdict other than High, Medium or Low shows
        // NOT MEASURED.
        var (label, css, note) = report.ResidualRisk switch
        {
            RiskVerdict.High => ("HIGH", " error", "At least one row is unique on its table's quasi-identifiers: someone who knows these few facts about a person can find that person's row."),
            RiskVerdict.Medium => ("MEDIUM", " warn", $"Some rows are in groups smaller than {minGroup}, or a table could not be checked. Small groups make it easier to find a person."),
            RiskVerdict.Low => ("LOW", string.Empty, $"No group smaller than {minGroup} was found on the checked columns. Combinations not listed below were not checked."),
            _ => ("NOT MEASURED", " warn", "No anonymized table has a column that looks like a quasi-identifier, so nothing was measured. Columns can be marked as quasi-identifiers in the profile.")
        };

        // The note goes through E. The label and the class come from the fixed strings above and
        // are appended as they are.
        html.Append("<section class=\"result\"><p>").Append(HtmlReportRenderer.E(note)).Append("</p><div class=\"badge")
            .Append(css).Append("\">").Append(label).Append("</div></section>\n");

        // Kept tables are set aside here and reported later in the warning note, so only
        // anonymized tables reach the measurement table.
        foreach (ComplianceDatabase database in report.Databases.OrderBy(d => d.Order))
        {
            List<TableRisk> measured = database.ResidualRisk.Where(t => !t.IsKeptTable).ToList();
            // A database with no measured tables gets no heading and no table in this section.
            if (measured.Count == 0)
            {
                continue;
            }

            html.Append("<h3>").Append(HtmlReportRenderer.E(database.Server)).Append(" / ").Append(HtmlReportRenderer.E(database.Database)).Append("</h3>\n")
                .Append("<div class=\"scroll\"><table class=\"dense\"><thead><tr><th>Table</th><th>Quasi-identifiers</th><th class=\"num\">Rows</th>")
                .Append("<th class=\"num\">Smallest group (k)</th><th class=\"num\">Rows in groups &lt; ").Append(minGroup).Append("</th><th>Result</th>")
                .Append("</tr></thead><tbody>\n");
            foreach (TableRisk table in measured)
            {
                html.Append("<tr><td>").Append(HtmlReportRenderer.E(table.Table)).Append("</td><td>");
                // Every quasi-identifier is listed in one cell, separated by line breaks, with its
                // kind and rule name. Columns with Measured false are marked as replaced and left
                // out of the count.
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    QuasiIdentifierColumn column = table.Columns[i];
                    html.Append(i == 0 ? string.Empty : "<br>").Append(HtmlReportRenderer.E(column.Name)).Append(" <span class=\"muted\">")
                        .Append(HtmlReportRenderer.E(column.Kind)).Append(" · ").Append(HtmlReportRenderer.E(RuleName(column.Rule)))
                        .Append(column.Measured ? string.Empty : " · replaced, not counted").Append("</span>");
                }
                html.Append("</td>");
                // When Sizes is present, its figures fill the three number columns.
                if (table.Sizes is { } sizes)
                {
                    // Unique rows are tested before small groups, so a table with both shows only
                    // the red Unique rows pill. OK appears only when neither flag is set.
                    html.Append("<td class=\"num\">").Append(HtmlReportRenderer.Number(sizes.Rows))
                        .Append("</td><td class=\"num\">").Append(HtmlReportRenderer.Number(sizes.SmallestGroup))
                        .Append("</td><td class=\"num\">").Append(HtmlReportRenderer.Number(sizes.RowsInSmallGroups))
                        .Append("</td><td>").Append(sizes.HasUniqueRows ? "<span class=\"pill error\">Unique rows</span>"
                            : sizes.BelowMinimum ? "<span class=\"pill warn\">Small groups</span>" : "<span class=\"pill ok\">OK</span>").Append("</td></tr>\n");
                }
                else
                {
                    // Without Sizes the number cells stay empty. The Not checked pill appears only
                    // for a read error, and the NotMeasured text, or an empty string when it is
                    // null, follows in muted type.
                    html.Append("<td></td><td></td><td></td><td>").Append(table.IsReadError ? "<span class=\"pill warn\">Not checked</span><br>" : string.Empty)
                        .Append("<span class=\"muted\">").Append(HtmlReportRenderer.E(table.NotMeasured ?? string.Empty)).Append("</span></td></tr>\n");
                }
            }
            html.Append("</tbody></table></div>\n");
        }

        // Kept tables: left in their original state, so nothing was measured;
        // the operator is told when one of them still has identifying columns.
        List<string> keptIdentifying = report.Databases.OrderBy(d => d.Order)
            .SelectMany(d => d.ResidualRisk.Where(t => t.IsKeptTable).Select(t => $"{d.Database}.{t.Table} ({string.Join(", ", t.Columns.Select(c => c.Name))})")).ToList();
        // Each entry reads Database.Table followed by its quasi-identifier column names in
        // brackets. The whole note is skipped when no kept table has any.
        if (keptIdentifying.Count > 0)
        {
            html.Append("<div class=\"note warn\"><strong>Not checked – tables kept unchanged.</strong> These tables were not anonymized and have columns ")
                .Append("that look like quasi-identifiers, with their original values: ").Append(HtmlReportRenderer.E(string.Join(", ", keptIdentifying)))
                .Append(". If they hold data about people, they can be joined with the tables above.</div>\n");
        }

        // This line is written in every case, including when the verdict is NOT MEASURED.
        html.Append("<p class=\"sub\">Not checked: combinations across tables, and columns not recognized as quasi-identifiers.</p>\n");
    }

    /// <summary>
    /// Shows the rows read back after the run for each rewritten table that has samples or a sample
    /// error. Cleared tables are never sampled.
    /// </summary>
    private static void RenderSamples(StringBuilder html, ComplianceReport report)
    {
        // Pairs each selected table with its database so the heading can name both. The same Order
        // sort is applied first.
        List<(ComplianceDatabase Database, ComplianceTable Table)> sampled = report.Databases.OrderBy(d => d.Order)
            .SelectMany(d => d.Tables.Where(t => t.Action != "Clear" && (t.SampleRows.Count > 0 || t.SampleError is not null)).Select(t => (d, t))).ToList();
        // When no table qualifies, the whole section, heading included, is left out.
        if (sampled.Count == 0)
        {
            return;
        }

        Section(html, "Samples after the run");
        html.Append("<p class=\"intro\">A few rows read back from each database after the run, showing the values as they are now. ")
            .Append("This report contains no original values; encrypted columns show the stored, encrypted value.</p>\n");
        foreach ((ComplianceDatabase database, ComplianceTable table) in sampled)
        {
            html.Append("<h4>").Append(HtmlReportRenderer.E(database.Database)).Append(" · ").Append(HtmlReportRenderer.E(table.Table)).Append("</h4>\n");
            // A sample error takes the place of the table: the rows are not rendered even if some
            // were recorded.
            if (table.SampleError is not null)
            {
                html.Append("<div class=\"note warn\">Sample rows could not be read: ").Append(HtmlReportRenderer.E(table.SampleError)).Append("</div>\n");
                continue;
            }

            // The header comes from the table's column list and each row's values are written in
            // order, so values line up with headers only by position.
            html.Append("<div class=\"scroll\"><table><thead><tr>");
            foreach (ComplianceColumn column in table.Columns)
            {
                html.Append("<th>").Append(HtmlReportRenderer.E(column.Name)).Append("</th>");
            }
            html.Append("</tr></thead><tbody>\n");
            // A null value is shown as a muted NULL marker. Any other value, including an empty
            // string, goes through E.
            foreach (IReadOnlyList<string?> row in table.SampleRows)
            {
                html.Append("<tr>");
                foreach (string? value in row)
                {
                    html.Append("<td>").Append(value is null ? "<span class=\"muted\">NULL</span>" : HtmlReportRenderer.E(value)).Append("</td>");
                }
                html.Append("</tr>\n");
            }
            html.Append("</tbody></table></div>\n");
        }
    }

    /// <summary>
    /// The heading names the data pseudonymized when KeyMode is "Stored" and masked otherwise,
    /// matching the result badge. The body text is fixed apart from the version.
    /// </summary>
    private static void RenderStatement(StringBuilder html, ComplianceReport report)
    {
        Section(html, "Statement");
        html.Append("<div class=\"conclusion\"><h3>").Append(report.KeyMode == "Stored" ? "Pseudonymized test data" : "Masked test data").Append("</h3><p style=\"margin:0\">")
            .Append("The databases above were processed by Garsato ").Append(HtmlReportRenderer.E(report.AppVersion)).Append(" as described in this report. ")
            .Append("Columns not listed were left unchanged, so the result may still be personal data: protect it, give access only to people ")
            .Append("who need it, and delete it when it is no longer needed.</p></div>\n");
    }

    /// <summary>
    /// Section titles become h2 elements. The CSS gives them the same 16px side padding as the
    /// intro and sub paragraphs.
    /// </summary>
    private static void Section(StringBuilder html, string title)
        => html.Append("<h2>").Append(HtmlReportRenderer.E(title)).Append("</h2>\n");

    /// <summary>
    /// The label is passed through E, but valueHtml is appended as given. Callers must prepare the
    /// value themselves, which is what lets the Status fact carry its square mark.
    /// </summary>
    private static void Fact(StringBuilder html, string label, string valueHtml)
        => html.Append("<div><span>").Append(HtmlReportRenderer.E(label)).Append("</span><b>").Append(valueHtml).Append("</b></div>");

    /// <summary>
    /// Unlike Fact, both the caption and the value pass through E here, so a stat cannot hold
    /// markup.
    /// </summary>
    private static void Stat(StringBuilder html, string value, string text)
        => html.Append("<div><span>").Append(HtmlReportRenderer.E(text)).Append("</span><b>").Append(HtmlReportRenderer.E(value)).Append("</b></div>");

    /// <summary>
    /// As with Fact, only the label goes through E. Callers wrap paths, hashes and IDs in code
    /// elements themselves.
    /// </summary>
    private static void Kv(StringBuilder html, string label, string valueHtml)
        => html.Append("<tr><td>").Append(HtmlReportRenderer.E(label)).Append("</td><td>").Append(valueHtml).Append("</td></tr>\n");

    /// <summary>
    /// "Succeeded" gives the green ok pill and "Failed" the red error pill. Any other status, with
    /// its text shown, gets the amber warn pill.
    /// </summary>
    private static string StatusPill(string status)
        => $"<span class=\"pill {(status == "Succeeded" ? "ok" : status == "Failed" ? "error" : "warn")}\">{HtmlReportRenderer.E(status)}</span>";

    /// <summary>
    /// The "not available" placeholder is returned as ready markup, so callers append the result
    /// without further processing.
    /// </summary>
    private static string Date(DateTimeOffset? value)
        => value is { } date ? HtmlReportRenderer.E(Day(date)) : "<span class=\"muted\">not available</span>";

    // The short code shown in the header, the summary and the footer: the
    // first 8 hex digits, uppercase, behind an RPT- prefix. The full GUID
    // stays in the Run section.
    private static string ShortId(Guid id)
        => "RPT-" + id.ToString("N")[..8].ToUpperInvariant();

    // "5. march 2027 13:22:03" in local time: the summary banner format.
    private static string LongTime(DateTimeOffset value)
    {
        // Converts to the time zone of the machine rendering the report, so the same report shows
        // different banner times on different machines.
        DateTimeOffset local = value.ToLocalTime();
        // Example: a local value on the 5th of March at 13:22:03 gives "5." with no leading zero,
        // the invariant month name in lower case, then the year and the 24-hour time.
        return $"{local.Day}. {local.ToString("MMMM", CultureInfo.InvariantCulture).ToLowerInvariant()} {local.ToString("yyyy HH:mm:ss", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Converting to UTC first and using the invariant culture makes the text the same on every
    /// machine. Every date cell except Created and the banner time goes through here.
    /// </summary>
    private static string Day(DateTimeOffset value)
        => value.ToUniversalTime().ToString("d MMM yyyy, HH:mm 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns a recorded rule into display text: the part before the first space is parsed as a
    /// RuleType and its PascalCase name is split into words. A rule string that does not parse is
    /// returned exactly as recorded.
    /// </summary>
    private static string RuleName(string rule)
    {
        // Only the first word of the rule is parsed, so anything after the first space does not
        // affect the name shown.
        if (!Enum.TryParse(RuleKey(rule), out RuleType type))
        {
            return rule; // unknown rule - shown as recorded
        }

        string name = type.ToString();
        StringBuilder spaced = new();
        // A space and a lower-case letter are added before each capital except the first. For
        // example, FakeIban becomes "Fake iban", which is why the switch below overrides that
        // member.
        foreach (char c in name)
        {
            if (char.IsUpper(c) && spaced.Length > 0)
            {
                spaced.Append(' ').Append(char.ToLowerInvariant(c));
            }
            else
            {
                spaced.Append(c);
            }
        }
        // These three members get fixed display names because splitting their names word by word
        // would not give the wanted capitals. Every other member uses the spaced form.
        return type switch
        {
            RuleType.JmbgFromPerson => "JMBG from person",
            RuleType.FakeIban => "Fake IBAN",
            RuleType.FakeTaxId => "Fake Steuer-ID",
            _ => spaced.ToString()
        };
    }

    /// <summary>
    /// Maps the first word of the rule to a technique category. Rule keys not listed, including
    /// unrecognised ones, fall into Substitution, the same as TextReference.
    /// </summary>
    private static string Technique(string rule) => RuleKey(rule) switch
    {
        "TextReference" => "Substitution",
        "DateShift" or "NumericNoise" => "Perturbation",
        "Shuffle" => "Permutation",
        "GenericText" or "Null" => "Suppression",
        "PartialMask" => "Masking",
        "Hash" => "Hashing",
        "RedactText" => "Redaction (partial)",
        _ => "Substitution"
    };

    /// <summary>
    /// A null provider shows a dash. A provider other than the two named here is shown under its
    /// own name.
    /// </summary>
    private static string Engine(string? provider) => provider switch
    {
        "SqlServer" => "SQL Server",
        "PostgreSql" => "PostgreSQL",
        null => "–",
        _ => provider
    };

    /// <summary>
    /// Split with a limit of 2 gives at most two parts, and element 0 is the text before the first
    /// space, or the whole string when there is no space.
    /// </summary>
    private static string RuleKey(string rule) => rule.Split(' ', 2)[0];
}
