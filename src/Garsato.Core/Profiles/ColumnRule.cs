namespace Garsato.Core.Profiles;

/// <summary>One anonymization rule for one column.</summary>
public sealed record ColumnRule(
    string Column,
    RuleDefinition? Rule = null)
{
    /// <summary>Optional encryption settings for the column.</summary>
    public ColumnEncryption? Encryption { get; init; }

    /// <summary>Whether the column is a quasi-identifier, when known.</summary>
    public bool? QuasiIdentifier { get; init; }

    /// <summary>True once a semantic rule, or Keep, has been chosen.</summary>
    public bool IsReviewed => Rule is not null;

    /// <summary>True when the value changes (anything except Keep).</summary>
    public bool IsChanged => Rule is not null && Rule.Type != RuleType.Keep;
}
