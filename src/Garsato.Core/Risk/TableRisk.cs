namespace Garsato.Core.Risk;

/// <summary>The residual-risk measurement of one table: its quasi-identifier columns, the
/// group sizes when measured, or the reason it was not measured.</summary>
public sealed record TableRisk(string Table, IReadOnlyList<QuasiIdentifierColumn> Columns, GroupSizes? Sizes,
    string? NotMeasured = null)
{
    /// <summary>
    /// These exact strings are matched by IsKeptTable and IsReadError, so rewording one changes
    /// which tables those checks recognize.
    /// </summary>
    public const string KeptTable = "table kept unchanged";
    public const string AllReplaced = "every quasi-identifier was replaced";
    /// <summary>
    /// A read failure is stored as this prefix plus the error text; only the prefix is compared.
    /// </summary>
    public const string ReadErrorPrefix = "could not be read: ";

    /// <summary>The table was kept unchanged, so there is nothing to measure.</summary>
    public bool IsKeptTable => NotMeasured == KeptTable;

    /// <summary>The table could not be read for the measurement.</summary>
    public bool IsReadError => NotMeasured?.StartsWith(ReadErrorPrefix, StringComparison.Ordinal) ?? false;
}
