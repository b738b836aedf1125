/*
 * Turns dry-run, run and compliance results into paired HTML and JSON report files in a
 * caller-chosen directory. Each writer checks its arguments and creates the directory. It then
 * builds or takes a report model and derives a base name from a kind prefix, the sanitized
 * workspace name and the UTC start time to the second. Finally it writes the HTML file and then
 * the JSON file through AtomicFile. CompliancePathFor swaps the "run-" prefix of a run report's
 * file name for "compliance-" to name its sibling file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garsato.Core.Serialization;
using Garsato.Engine.DryRun;
using Garsato.Engine.Execution;

namespace Garsato.Reporting;

/// <summary>The files a report was written to.</summary>
public sealed record ReportFiles(string HtmlPath, string JsonPath);

/// <summary>Writes dry-run and run reports to disk as both HTML and JSON.</summary>
public static class ReportWriter
{
    /// <summary>Renders the JSON form of a report.</summary>
    public static string RenderJson(DryRunReport report)
        => JsonSerializer.Serialize(report, GarsatoJson.Options);

    /// <summary>Writes a dry-run report under the given directory (created if absent).</summary>
    public static async Task<ReportFiles> WriteDryRunAsync(
        DryRunResult result,
        string directory,
        string? baseName = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        Directory.CreateDirectory(directory);

        var report = DryRunReport.From(result);
        // A caller-supplied baseName is used as given and is not passed through SafeFileName. The
        // default looks like "dryrun-my-ws-" plus the UTC stamp, so two dry runs of one workspace
        // that start in the same second get the same paths.
        baseName ??= "dryrun-" + SafeFileName(report.Workspace) + "-"
            + report.StartedAt.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        var files = new ReportFiles(
            Path.Combine(directory, baseName + ".html"),
            Path.Combine(directory, baseName + ".json"));

        // The HTML file is written first, so if the JSON write fails or is cancelled, the HTML
        // file is already on disk without its JSON partner.
        await AtomicFile.WriteAllTextAsync(files.HtmlPath, HtmlReportRenderer.Render(report), cancellationToken).ConfigureAwait(false);
        await AtomicFile.WriteAllTextAsync(files.JsonPath, RenderJson(report), cancellationToken).ConfigureAwait(false);
        return files;
    }

    /// <summary>Writes an ExecutionReport (run dashboard) under the given directory (created if absent).</summary>
    public static async Task<ReportFiles> WriteRunAsync(
        ExecutionResult result,
        string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        Directory.CreateDirectory(directory);

        var report = ExecutionReport.From(result);
        // This uses the same naming scheme as dry runs with a "run-" prefix, which is the prefix
        // CompliancePathFor looks for.
        var baseName = "run-" + SafeFileName(report.Workspace) + "-"
            + report.StartedAt.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        var files = new ReportFiles(
            Path.Combine(directory, baseName + ".html"),
            Path.Combine(directory, baseName + ".json"));

        await AtomicFile.WriteAllTextAsync(files.HtmlPath, report.RenderHtml(), CancellationToken.None).ConfigureAwait(false);
        await AtomicFile.WriteAllTextAsync(files.JsonPath, JsonSerializer.Serialize(report, GarsatoJson.Options), CancellationToken.None).ConfigureAwait(false);
        return files;
    }

    /// <summary>Writes a standalone compliance report under the given directory (created if absent).</summary>
    public static async Task<ReportFiles> WriteComplianceAsync(
        ComplianceReport report,
        string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        Directory.CreateDirectory(directory);

        var baseName = "compliance-" + SafeFileName(report.Workspace) + "-"
            + report.RunStartedAt.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

        var files = new ReportFiles(
            Path.Combine(directory, baseName + ".html"),
            Path.Combine(directory, baseName + ".json"));

        await AtomicFile.WriteAllTextAsync(files.HtmlPath, report.RenderHtml(), cancellationToken).ConfigureAwait(false);
        await AtomicFile.WriteAllTextAsync(files.JsonPath, JsonSerializer.Serialize(report, GarsatoJson.Options), cancellationToken).ConfigureAwait(false);
        return files;
    }

    /// <summary>Computes the sibling compliance report path for a given run report path.</summary>
    public static string? CompliancePathFor(string runReportPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runReportPath);
        var fileName = Path.GetFileName(runReportPath);
        // The check is ordinal and case-sensitive, so "Run-x.json" or a compliance file name gives
        // null.
        if (!fileName.StartsWith("run-", StringComparison.Ordinal))
        {
            return null;
        }
        var suffix = fileName.Substring("run-".Length);
        // For example, "out/run-ws-S.json" becomes "out/compliance-ws-S.json", keeping the
        // extension. When GetDirectoryName returns null, as for a root path, the result is just
        // the new file name.
        return Path.Combine(Path.GetDirectoryName(runReportPath) ?? "", "compliance-" + suffix);
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(name.Length);
        // Trimming first drops leading and trailing whitespace instead of turning it into dashes.
        // Each invalid or inner whitespace character becomes '-' and the rest are lowercased, so
        // "My Work" gives "my-work" and two inner spaces give two dashes.
        foreach (var ch in name.Trim())
        {
            builder.Append(invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '-' : char.ToLowerInvariant(ch));
        }
        // An empty or all-whitespace name falls back to "workspace", so the base name never has an
        // empty middle segment.
        return builder.Length == 0 ? "workspace" : builder.ToString();
    }
}
