namespace Garsato.Reporting;

/// <summary>
/// Represents a column of a compliance report.
/// </summary>
public sealed record ComplianceColumn(string Name, string DataType, string Rule, bool Encrypted, string? Options = null)
{
    /// <summary>
    /// Exact, case-sensitive ordinal match: only the rule name "RedactText" marks a column as
    /// partial; any other casing or rule yields false.
    /// </summary>
    public bool IsPartial => Rule == "RedactText";
}
