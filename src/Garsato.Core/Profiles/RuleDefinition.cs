namespace Garsato.Core.Profiles;

/// <param name="Type">
/// The kind of anonymization this rule applies.
/// </param>
public sealed record RuleDefinition(RuleType Type)
{
    /// <summary>
    /// For <see cref="RuleType.Noise"/> rules: the noise radius as a percentage
    /// of the value.
    /// </summary>
    public decimal? Percent { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Noise"/> rules: the number of decimal places the
    /// result is rounded to; <see langword="null"/> leaves the value unrounded.
    /// </summary>
    public int? Round { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Date"/> rules: the inclusive lower bound of the
    /// transformed date.
    /// </summary>
    public decimal? Min { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Date"/> rules: the inclusive upper bound of the
    /// transformed date.
    /// </summary>
    public decimal? Max { get; init; }

    /// <summary>
    /// For <see cref="RuleType.ConsistentDateOffset"/> rules: the range of the
    /// per-entity day offset.
    /// </summary>
    public int? Days { get; init; }

    /// <summary>
    /// For <see cref="RuleType.ConsistentDateOffset"/> rules: the column
    /// identifying an entity; defaults to the column being anonymized.
    /// </summary>
    public string? GroupBy { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Generalize"/> rules: the format string; <c>#</c>
    /// matches a digit.
    /// </summary>
    public string? Template { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Username"/> rules: whether the generated value
    /// is entirely lowercase.
    /// </summary>
    public bool? Lowercase { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Username"/> rules: whether diacritics are
    /// removed from replacement text.
    /// </summary>
    public bool? StripDiacritics { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Username"/> rules: whether the attribute value
    /// participates in collision handling.
    /// </summary>
    public bool? Unique { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Text"/> rules: the replacement text.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Text"/> rules: the key of a profile setting whose
    /// value is used as the replacement text, taking precedence over
    /// <see cref="Value"/>.
    /// </summary>
    public string? ValueFromSetting { get; init; }

    /// <summary>For <see cref="RuleType.Id"/> rules: the constant identifier prefix.</summary>
    public string? Prefix { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Mask"/> rules: the fixed length of the replacement.
    /// </summary>
    public int? Length { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Mask"/> rules: the number of characters preserved
    /// from the start.
    /// </summary>
    public int? KeepStart { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Mask"/> rules: the number of characters preserved
    /// from the end.
    /// </summary>
    public int? KeepEnd { get; init; }

    /// <summary>For <see cref="RuleType.Mask"/> rules: the masking character.</summary>
    public string? MaskChar { get; init; }

    /// <summary>
    /// For <see cref="RuleType.Email"/> rules: whether the original domain is kept.
    /// </summary>
    public bool? KeepDomain { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: a regular expression; null
    /// selects the built-in detectors.
    /// </summary>
    public string? Pattern { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: which built-in detectors run
    /// on the value with no custom pattern.
    /// </summary>
    public TextDetectors? Detectors { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: what each match is
    /// replaced with.
    /// </summary>
    public TextReplacement? Replacement { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: the profile-level
    /// <c>sensitiveLists</c> keys whose terms are merged into the PII
    /// alternation, in order. Merged additively with
    /// <see cref="SensitiveTerms"/>.
    /// </summary>
    public StringList? SensitiveLists { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: ad-hoc terms and regular
    /// expression bodies merged into the PII alternation, in order, after
    /// <see cref="SensitiveLists"/>.
    /// </summary>
    public StringList? SensitiveTerms { get; init; }

    /// <summary>
    /// For <see cref="RuleType.PiiRedact"/> rules: the literal marker when
    /// <see cref="Replacement"/> is <see cref="TextReplacement.Marker"/>.
    /// </summary>
    public string? SensitiveMarker { get; init; }

    /// <summary>The passthrough rule.</summary>
    public static readonly RuleDefinition Keep = new(RuleType.Keep);
}
