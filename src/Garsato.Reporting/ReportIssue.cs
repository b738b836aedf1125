/*
 * Holds one report issue, with its severity stored as plain text.
 */
namespace Garsato.Reporting;

public sealed record ReportIssue(string Severity, string Code, string Message);
