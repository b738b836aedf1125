/*
 * Builds one self-contained HTML page from a DryRunReport by appending everything to a single
 * StringBuilder. Render writes the head, the title, the timing line and the status line, then
 * calls the section writers in a fixed order: targets summary, issues, person sets, then one
 * section per database. Every string taken from the report goes through E, which HTML-encodes it
 * and turns null into empty text, so report content shows as text rather than markup. Counts go
 * through Number and timestamps through Time, so the output does not depend on the current
 * culture. The private writers only append rows and sections; Render opens and closes the
 * surrounding main element.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Garsato.Reporting;

/// <summary>
/// Renders the dry-run report as a single self-contained HTML page: inline CSS, no JavaScript,
/// no external assets – so it can be opened straight from disk, attached to a ticket or e-mailed.
/// </summary>
public static class HtmlReportRenderer
{
    // Plain CSS only. No frameworks, no font or image URLs.
    internal const string Css = """
        :root { --bg:#fff; --fg:#1d2433; --muted:#5b6475; --line:#dde2ea; --head:#f3f5f9; --error:#b42318; --warn:#9a6700; --ok:#1a7f37; --new:#0b5cad; }
        @media (prefers-color-scheme: dark) { :root { --bg:#14171d; --fg:#e6e9ef; --muted:#9aa3b2; --line:#2c323d; --head:#1c2028; --error:#ff6b5e; --warn:#e3b341; --ok:#3fb950; --new:#79b8ff; } }
        * { box-sizing:border-box; }
        body { margin:0; padding:24px 16px 48px; background:var(--bg); color:var(--fg); font:14px/1.5 system-ui,-apple-system,"Segoe UI",sans-serif; }
        main { max-width:1100px; margin:0 auto; }
        h1 { font-size:24px; margin:0 0 4px; } h2 { font-size:18px; margin:32px 0 8px; border-bottom:1px solid var(--line); padding-bottom:4px; }
        h3 { font-size:15px; margin:20px 0 6px; } h4 { font-size:13px; margin:12px 0 4px; color:var(--muted); font-weight:600; }
        .meta { color:var(--muted); margin:0 0 16px; } code { font:12px ui-monospace,Consolas,monospace; }
        .status { display:inline-block; padding:2px 10px; border-radius:12px; font-weight:600; border:1px solid currentColor; }
        .ok { color:var(--ok); } .error { color:var(--error); } .warn { color:var(--warn); } .new { color:var(--new); } .muted { color:var(--muted); }
        .scroll { overflow-x:auto; }
        table { border-collapse:collapse; width:100%; margin:4px 0 12px; }
        th, td { text-align:left; padding:4px 8px; border-bottom:1px solid var(--line); vertical-align:top; overflow-wrap:anywhere; }
        th { background:var(--head); font-weight:600; } td.num { text-align:right; font-variant-numeric:tabular-nums; }
        details { margin:4px 0; } summary { cursor:pointer; }
        """;

    public static string Render(DryRunReport report)
    {
        // Fails before any HTML is built, so a null report never yields a partial page.
        ArgumentNullException.ThrowIfNull(report);

        // The 16 * 1024 characters are only a starting capacity; the builder grows as needed for
        // large reports.
        var html = new StringBuilder(16 * 1024);
        html.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // Workspace is encoded in both the title and the h1, and a null workspace leaves both
        // empty after the dash or colon.
        html.Append("<title>Garsato dry run – ").Append(E(report.Workspace)).Append("</title><style>").Append(Css).Append("</style></head><body><main>\n");

        html.Append("<h1>Dry run: ").Append(E(report.Workspace)).Append("</h1>\n");
        // Both times are converted to UTC by Time, so values carrying different offsets still read
        // on one clock. Short cuts the workspace hash to 12 characters.
        html.Append("<p class=\"meta\">").Append(E(Time(report.StartedAt))).Append(" – ").Append(E(Time(report.FinishedAt)))
            .Append(" · key mode ").Append(E(report.KeyMode)).Append(" · Garsato ").Append(E(report.AppVersion))
            .Append(" · workspace hash <code>").Append(E(Short(report.WorkspaceHash))).Append("</code></p>\n");
        // The badge depends only on CanExecute, while the error and warning counts shown next to
        // it are read separately and are not checked against it.
        html.Append(report.CanExecute
            ? "<p><span class=\"status ok\">Ready to execute</span>"
            : "<p><span class=\"status error\">Blocked – fix the errors below</span>");
        html.Append(" <span class=\"muted\">").Append(report.ErrorCount).Append(" error(s), ").Append(report.WarningCount)
            .Append(" warning(s). Nothing was written.</span></p>\n");

        // Sections appear in the page in exactly this call order.
        RenderSummary(html, report);
        RenderIssues(html, report);
        RenderPersonSets(html, report);
        foreach (var database in report.Databases)
        {
            RenderDatabase(html, database);
        }

        html.Append("<p class=\"meta\">Original values are masked in this report. Generated values are shown as they will be written.</p>\n");
        html.Append("</main></body></html>\n");
        return html.ToString();
    }

    private static void RenderSummary(StringBuilder html, DryRunReport report)
    {
        html.Append("<h2>Targets</h2><div class=\"scroll\"><table><tr><th>#</th><th>Server</th><th>Database</th><th>Provider</th><th>Profile</th>")
            .Append("<th class=\"num\">Cleared rows</th><th class=\"num\">Anonymized rows</th></tr>\n");
        // One-based position of the database in report.Databases, matching the order in which
        // RenderDatabase later emits the per-database sections.
        var order = 1;
        foreach (var database in report.Databases)
        {
            // Rows are summed per table by exact, case-sensitive match on Action. Tables with
            // Clear 1200 and 300 rows and an Anonymize table with 50 rows give "1,500" and "50". A
            // table with any other action is counted in neither column, and a null Provider shows
            // as an en dash.
            html.Append("<tr><td>").Append(order++).Append("</td><td>").Append(E(database.Server))
                .Append("</td><td>").Append(E(database.Database)).Append("</td><td>").Append(E(database.Provider ?? "–"))
                .Append("</td><td><code>").Append(E(database.ProfilePath)).Append("</code></td>")
                .Append("<td class=\"num\">").Append(Number(database.Tables.Where(t => t.Action == "Clear").Sum(t => t.Rows))).Append("</td>")
                .Append("<td class=\"num\">").Append(Number(database.Tables.Where(t => t.Action == "Anonymize").Sum(t => t.Rows))).Append("</td></tr>\n");
        }
        html.Append("</table></div>\n");
    }

    private static void RenderIssues(StringBuilder html, DryRunReport report)
    {
        html.Append("<h2>Issues</h2>\n");
        // With no issues the heading is followed by a single OK line and no table is emitted.
        if (report.Issues.Count == 0)
        {
            html.Append("<p class=\"ok\">No issues found.</p>\n");
            return;
        }

        html.Append("<div class=\"scroll\"><table><tr><th>Severity</th><th>Code</th><th>Message</th></tr>\n");
        foreach (var issue in report.Issues)
        {
            // Only the exact string "Error" gets the error colour; every other severity value,
            // including other casings, is shown in the warning colour.
            var tone = issue.Severity == "Error" ? "error" : "warn";
            html.Append("<tr><td class=\"").Append(tone).Append("\">").Append(E(issue.Severity)).Append("</td><td><code>")
                .Append(E(issue.Code)).Append("</code></td><td>").Append(E(issue.Message)).Append("</td></tr>\n");
        }
        html.Append("</table></div>\n");
    }

    private static void RenderPersonSets(StringBuilder html, DryRunReport report)
    {
        // Unlike Issues, this whole section, heading included, is left out when there are no
        // person sets.
        if (report.PersonSets.Count == 0)
        {
            return;
        }

        html.Append("<h2>Cross-database consistency</h2>\n<p class=\"meta\">Every database uses one person map per person set, so the same person key gets the same new identity everywhere.</p>\n");
        foreach (var set in report.PersonSets)
        {
            html.Append("<h3>").Append(E(set.Name)).Append(" <span class=\"muted\">· ").Append(Number(set.Persons))
                .Append(" persons · identity source <code>").Append(E(set.IdentitySource)).Append("</code></span></h3>\n");
            html.Append("<div class=\"scroll\"><table><tr><th>Server</th><th>Database</th><th>Anchor table</th><th class=\"num\">Person keys</th><th class=\"num\">Missing from identity source</th></tr>\n");
            foreach (var usage in set.Databases)
            {
                // AnchorTable is shown through its own ToString. The missing count cell gets the
                // class list "num warn" when it is above zero, so only non-zero gaps are
                // highlighted.
                html.Append("<tr><td>").Append(E(usage.Server)).Append("</td><td>").Append(E(usage.Database))
                    .Append("</td><td>").Append(E(usage.AnchorTable.ToString())).Append("</td><td class=\"num\">").Append(Number(usage.Keys))
                    .Append("</td><td class=\"num").Append(usage.MissingFromIdentitySource > 0 ? " warn" : "").Append("\">")
                    .Append(Number(usage.MissingFromIdentitySource)).Append("</td></tr>\n");
            }
            html.Append("</table></div>\n");

            // The preview header is written even when Preview is empty, giving a table with no
            // data rows.
            html.Append("<h4>Preview</h4><div class=\"scroll\"><table><tr><th>Person key</th><th>New first name</th><th>New last name</th><th>New username</th><th>New JMBG</th></tr>\n");
            foreach (var preview in set.Preview)
            {
                html.Append("<tr><td>").Append(E(preview.Key)).Append("</td><td class=\"new\">").Append(E(preview.FirstName))
                    .Append("</td><td class=\"new\">").Append(E(preview.LastName)).Append("</td><td class=\"new\">").Append(E(preview.Username))
                    .Append("</td><td class=\"new\"><code>").Append(E(preview.Jmbg)).Append("</code></td></tr>\n");
            }
            html.Append("</table></div>\n");
        }
    }

    private static void RenderDatabase(StringBuilder html, ReportDatabase database)
    {
        html.Append("<h2>").Append(E(database.Server)).Append(" / ").Append(E(database.Database)).Append("</h2>\n");
        html.Append("<p class=\"meta\">Profile <code>").Append(E(database.ProfilePath)).Append("</code> · profile hash <code>")
            .Append(E(Short(database.ProfileHash))).Append("</code> · schema hash <code>").Append(E(Short(database.SchemaHash))).Append("</code></p>\n");

        // With no tables the database gets only its heading and hash line, and both the table list
        // and the column details are skipped.
        if (database.Tables.Count == 0)
        {
            html.Append("<p class=\"muted\">No changes planned.</p>\n");
            return;
        }

        html.Append("<div class=\"scroll\"><table><tr><th>Order</th><th>Table</th><th>Action</th><th class=\"num\">Rows</th><th>Columns</th></tr>\n");
        var order = 1;
        foreach (var table in database.Tables)
        {
            // A table with Action "Clear" and ClearMethod "X" is shown as "Clear (X)"; without a
            // method only the action is shown.
            var action = table.ClearMethod is null ? table.Action : table.Action + " (" + table.ClearMethod + ")";
            // All column rules are joined into one string and encoded once, for example "Name: R1,
            // Mail: R2"; a table without columns gets an empty cell.
            html.Append("<tr><td>").Append(order++).Append("</td><td>").Append(E(table.Table)).Append("</td><td>")
                .Append(E(action)).Append("</td><td class=\"num\">").Append(Number(table.Rows)).Append("</td><td>")
                .Append(E(string.Join(", ", table.Columns.Select(c => c.Column + ": " + c.Rule)))).Append("</td></tr>\n");
        }
        html.Append("</table></div>\n");

        // Only tables that have columns get a detail section, so tables that are only cleared
        // appear just in the list above.
        foreach (var table in database.Tables.Where(t => t.Columns.Count > 0))
        {
            html.Append("<h3>").Append(E(table.Table)).Append(" <span class=\"muted\">· ").Append(E(table.Action)).Append("</span></h3>\n");
            foreach (var column in table.Columns)
            {
                // A non-null RedactionSummary switches the column to a text paragraph, and its
                // Samples are never read.
                if (column.RedactionSummary is not null)
                {
                    // No samples are shown for a rule that only keeps original text.
                    html.Append("<p><strong>").Append(E(column.Column)).Append("</strong> <span class=\"muted\">").Append(E(column.Rule))
                        .Append("</span><br>").Append(E(column.RedactionSummary))
                        .Append("<br><span class=\"muted\">Samples are not saved for this rule: the text it keeps is original data. ")
                        .Append("Detection is never complete – personal data is reduced, not removed.</span></p>\n");
                    // Skips the details block so no before and after table is written for this
                    // column.
                    continue;
                }

                // Rendered open so the samples are visible without clicking; the count comes
                // straight from Samples.Count.
                html.Append("<details open><summary><strong>").Append(E(column.Column)).Append("</strong> <span class=\"muted\">").Append(E(column.Rule))
                    .Append(" · ").Append(column.Samples.Count).Append(" sample(s)</span></summary>\n");
                html.Append("<div class=\"scroll\"><table><tr><th>Before</th><th>After</th></tr>\n");
                foreach (var sample in column.Samples)
                {
                    // Allowlisted takes precedence: a sample that is both allowlisted and
                    // unchanged shows only "(allowlisted)".
                    var note = sample.Allowlisted ? " <span class=\"muted\">(allowlisted)</span>"
                        : sample.Unchanged ? " <span class=\"muted\">(unchanged)</span>" : "";
                    // Unchanged samples leave out the "new" class, so only values that actually
                    // change get the highlight colour.
                    html.Append("<tr><td>").Append(Value(sample.Before)).Append("</td><td").Append(sample.Unchanged ? "" : " class=\"new\"").Append('>')
                        .Append(Value(sample.After)).Append(note).Append("</td></tr>\n");
                }
                html.Append("</table></div></details>\n");
            }
        }
    }

    /// <summary>
    /// Keeps null and empty apart: null shows a muted NULL marker, while an empty string gives an
    /// empty cell. E alone would render both as empty.
    /// </summary>
    private static string Value(string? value) => value is null ? "<span class=\"muted\">NULL</span>" : E(value);

    /// <summary>
    /// Null becomes an empty string before encoding, so callers never need their own null checks.
    /// </summary>
    internal static string E(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Invariant N0 inserts comma group separators and no decimals, so 1234567 becomes "1,234,567"
    /// on every machine.
    /// </summary>
    internal static string Number(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is converted to UTC first, so a time with a +02:00 offset is printed two hours
    /// earlier and labelled UTC.
    /// </summary>
    internal static string Time(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null shows an en dash, hashes of up to 12 characters are kept whole, and longer ones are cut
    /// to their first 12 characters.
    /// </summary>
    internal static string Short(string? hash) => hash is null ? "–" : hash.Length <= 12 ? hash : hash[..12];
}
