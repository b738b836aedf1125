namespace Garsato.Core.Risk;

/// <summary>
/// What to say about residual risk — buyer wording, with the same neutral voice as
/// <c>ErrorCatalog</c> (fix or note, NEVER code/IL/table-schema/connection).
/// </summary>
public static class RiskVerdicts
{
    /// <summary>The worst verdict across the measured tables, a fold of the enum in its
    /// declared order. Kept tables carry nothing to measure and never raise it; NO measured
    /// table at all is NotMeasured, not Low — "no small groups" must not be read as a clean
    /// bill of health when nothing was checked.</summary>
    public static RiskVerdict Of(IEnumerable<TableRisk> tables)
    {
        // Only null throws here; an empty sequence falls through to NotMeasured.
        ArgumentNullException.ThrowIfNull(tables);
        var worst = RiskVerdict.NotMeasured;
        // Kept tables are skipped before the fold, so they never move the verdict off NotMeasured.
        foreach (TableRisk? table in tables.Where(t => !t.IsKeptTable))
        {
            // A unique row is High even when a read error is also recorded; High is tested first.
            RiskVerdict verdict = table is { Sizes.HasUniqueRows: true } ? RiskVerdict.High
                : table is { Sizes.BelowMinimum: true } || table is { IsReadError: true } ? RiskVerdict.Medium
                  // A table whose group sizes were never counted (every quasi-identifier was
                  // replaced, or it has none) leaves the verdict where it is.
                  : table.Sizes is null ? RiskVerdict.NotMeasured
                  // Nothing small here.
                  : RiskVerdict.Low;
            // Relies on the declared order NotMeasured < Low < Medium < High; reordering the enum
            // changes every result.
            if (verdict > worst) worst = verdict;
        }
        // Any measured table lifts the result to at least Low.
        return worst;
    }

    /// <summary>The one line the report's header carries, worded on the verdict. The low
    /// line keeps the report's existing caveat about the checked columns.</summary>
    public static string Summary(RiskVerdict verdict) => verdict switch
    {
        RiskVerdict.High => "Residual risk: HIGH – some rows are unique on their quasi-identifiers (birth date, postcode…). See the compliance report.",
        RiskVerdict.Medium => "Residual risk: MEDIUM – some rows are in small groups, or a table could not be checked. See the compliance report.",
        RiskVerdict.Low => "Residual risk: low – no small groups on the checked quasi-identifiers.",
        _ => "Residual risk: not measured – no anonymized column looks like a quasi-identifier.",
    };
}
