namespace Garsato.Core.Risk;

/// <summary>Group sizes of one measurement — the shape of what a k-anonymity-style verifier
/// reports. A group of one row is the basic re-identification risk (an attacker who knows the
/// person's values finds a single record); <see cref="MinGroupSize"/> is the verifier's
/// threshold for "small group".</summary>
public sealed record GroupSizes(long Rows, long Groups, long SmallestGroup, long SmallGroups,
    long RowsInSmallGroups, int MinGroupSize)
{
    /// <summary>Some rows are unique on the checked quasi-identifiers — the HIGH case.</summary>
    public bool HasUniqueRows => SmallestGroup == 1;

    /// <summary>Some rows sit in a group smaller than the threshold — MEDIUM, the verifier's
    /// own line.</summary>
    public bool BelowMinimum => Rows > 0 && SmallestGroup < MinGroupSize;
}
