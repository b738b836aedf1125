namespace Garsato.Core.Profiles;

/// <summary>What the RedactText rule writes in place of each finding.</summary>
public enum TextReplacement
{
    /// <summary>A made-up value of the same kind.</summary>
    Fake,

    /// <summary>A tag naming the kind, such as <c>[EMAIL]</c>.</summary>
    Tags,
}
