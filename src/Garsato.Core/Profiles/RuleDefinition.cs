namespace Garsato.Core.Profiles;

/// <param name="Type">
/// The kind of anonymization this rule applies.
/// </param>
public sealed record RuleDefinition(RuleType Type)
{
    /// <summary>
    /// For <see cref="RuleType.NumericNoise"/> rules: the noise radius as a percentage
    /// of the value.
    /// </summary>
    public decimal? Percent { get; init; }

    /// <summary>
    /// For <see cref="RuleType.NumericNoise"/> rules: the number of decimal places the
    /// result is rounded to; <see langword="null"/> leaves the value unrounded.
    /// </summary>
    public int? Round { get; init; }

    /// <summary>
    /// For <see cref="RuleType.NumericNoise"/> rules: the inclusive lower bound of the
    /// result.
    /// </summary>
    public decimal? Min { get; init; }

    /// <summary>
    /// For <see cref="RuleType.NumericNoise"/> rules: the inclusive upper bound of the
    /// result.
    /// </summary>
    public decimal? Max { get; init; }

    /// <summary>
    /// For <see cref="RuleType.DateShift"/> rules: the range of the
    /// per-person day offset.
    /// </summary>
    public int? Days { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Shuffle"/> rules: the column whose groups the
    /// values are shuffled within; none shuffles the whole column.
    /// </summary>
    public string? GroupBy { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Derived"/> rules: the template, fixed text around
    /// <c>{first}</c>, <c>{last}</c> and <c>{id}</c>.
    /// </summary>
    public string? Template { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Derived"/> rules: whether the generated value
    /// is entirely lowercase.
    /// </summary>
    public bool? Lowercase { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Derived"/> rules: whether diacritics are
    /// removed from replacement text.
    /// </summary>
    public bool? StripDiacritics { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Derived"/>, <see cref="RuleType.Hash"/> and
    /// <see cref="RuleType.Pattern"/> rules: whether generated values must not collide.
    /// </summary>
    public bool? Unique { get; init; }

    /// <summary>
    /// For <see cref="RuleType.FixedValue"/> rules: the replacement text.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// For <see cref="RuleType.FixedValue"/> rules: the key of a profile setting whose
    /// value is used as the replacement text, taking precedence over
    /// <see cref="Value"/>.
    /// </summary>
    public string? ValueFromSetting { get; init; }

    /// <summary>For <see cref="RuleType.Hash"/> rules: the constant prefix.</summary>
    public string? Prefix { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Hash"/> rules: the fixed length of the replacement.
    /// </summary>
    public int? Length { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PartialMask"/> rules: the number of characters preserved
    /// from the start.
    /// </summary>
    public int? KeepStart { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PartialMask"/> rules: the number of characters preserved
    /// from the end.
    /// </summary>
    public int? KeepEnd { get; init; }

    /// <summary>For <see cref="RuleType.PartialMask"/> rules: the masking character.</summary>
    public string? MaskChar { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PartialMask"/> rules: whether the original domain is kept.
    /// </summary>
    public bool? KeepDomain { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Pattern"/> rules: the <see cref="Anonymization.ValuePattern"/>
    /// the generated values follow.
    /// </summary>
    public string? Pattern { get; init; }

    /// <summary>
    /// For <see cref="RuleType.RedactText"/> rules: which built-in detectors run
    /// on the value.
    /// </summary>
    public TextDetectors? Detectors { get; init; }

    /// <summary>
    /// For <see cref="RuleType.RedactText"/> rules: what each match is
    /// replaced with.
    /// </summary>
    public TextReplacement? Replacement { get; init; }

    /// <summary>
    /// For <see cref="RuleType.RedactText"/> rules: the profile-level
    /// <c>sensitiveLists</c> keys whose terms are merged into the PII
    /// alternation, in order. Merged additively with
    /// <see cref="SensitiveTerms"/>.
    /// </summary>
    public StringList? SensitiveLists { get; init; }

    /// <summary>
    /// For <see cref="RuleType.RedactText"/> rules: ad-hoc terms and regular
    /// expression bodies merged into the PII alternation, in order, after
    /// <see cref="SensitiveLists"/>.
    /// </summary>
    public StringList? SensitiveTerms { get; init; }

    /// <summary>
    /// For <see cref="RuleType.RedactText"/> rules: the literal marker that replaces
    /// a value holding a sensitive term.
    /// </summary>
    public string? SensitiveMarker { get; init; }

    /// <summary>The passthrough rule.</summary>
    public static readonly RuleDefinition Keep = new(RuleType.Keep);
}
