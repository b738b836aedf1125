using System.Text.Json;
using Garsato.Core.Serialization;

namespace Garsato.Core.Profiles;

/// <summary>
/// The program's own default anonymization choice for each <see cref="RuleType"/> — configurable, and stored with the program's
/// settings rather than inside a profile: autodetect runs against any profile, so the defaults belong to the program, shared by
/// every one of them.
/// </summary>
public sealed class RuleDefaults
{
    // Conservative fills so an autodetected rule is always at least usable straight away: a date column is shifted by up to
    // 30 days, a numeric amount gets 10% noise — the user corrects or confirms before applying.
    public static RuleDefaults BuiltIn { get; } = new(new Dictionary<RuleType, RuleDefinition>
    {
        [RuleType.DateShift] = new RuleDefinition(RuleType.DateShift) { Days = 30 },
        [RuleType.NumericNoise] = new RuleDefinition(RuleType.NumericNoise) { Percent = 10m },
        [RuleType.Derived] = new RuleDefinition(RuleType.Derived) { Template = "{first}.{last}", Lowercase = true, StripDiacritics = true },
        [RuleType.Hash] = new RuleDefinition(RuleType.Hash) { Length = 12 },
        [RuleType.PartialMask] = new RuleDefinition(RuleType.PartialMask) { KeepStart = 2, KeepEnd = 0, MaskChar = "*", KeepDomain = true },
        [RuleType.RedactText] = new RuleDefinition(RuleType.RedactText)
        {
            Detectors = TextDetectors.Default,
            SensitiveLists = new StringList(["de-health", "de-religion"]),
        },
    });

    private readonly Dictionary<RuleType, RuleDefinition> _rules;

    private RuleDefaults(Dictionary<RuleType, RuleDefinition> rules) => _rules = rules;

    /// <summary>The configured default for a rule type — built-in unless the user changed it.</summary>
    public RuleDefinition For(RuleType type) => _rules.TryGetValue(type, out RuleDefinition? rule) ? rule : new RuleDefinition(type);

    /// <summary>
    /// Fills in anything a rule doesn't set itself from this type's configured defaults — an autodetected suggestion, or a rule
    /// deserialized from a profile that omitted a parameter, is always fully specified this way.
    /// </summary>
    public RuleDefinition Fill(RuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // Only parameters left null are taken from the default; an explicit value, even zero or
        // false, always wins. A Hash rule with Length unset becomes Length 12 under the built-in
        // defaults.
        RuleDefinition @default = For(rule.Type);
        return rule with
        {
            Percent = rule.Percent ?? @default.Percent,
            Round = rule.Round ?? @default.Round,
            Min = rule.Min ?? @default.Min,
            Max = rule.Max ?? @default.Max,
            Days = rule.Days ?? @default.Days,
            GroupBy = rule.GroupBy ?? @default.GroupBy,
            Template = rule.Template ?? @default.Template,
            Lowercase = rule.Lowercase ?? @default.Lowercase,
            StripDiacritics = rule.StripDiacritics ?? @default.StripDiacritics,
            Unique = rule.Unique ?? @default.Unique,
            Value = rule.Value ?? @default.Value,
            ValueFromSetting = rule.ValueFromSetting ?? @default.ValueFromSetting,
            Prefix = rule.Prefix ?? @default.Prefix,
            Length = rule.Length ?? @default.Length,
            KeepStart = rule.KeepStart ?? @default.KeepStart,
            KeepEnd = rule.KeepEnd ?? @default.KeepEnd,
            MaskChar = rule.MaskChar ?? @default.MaskChar,
            KeepDomain = rule.KeepDomain ?? @default.KeepDomain,
            Pattern = rule.Pattern ?? @default.Pattern,
            Detectors = rule.Detectors ?? @default.Detectors,
            Replacement = rule.Replacement ?? @default.Replacement,
            SensitiveLists = rule.SensitiveLists ?? @default.SensitiveLists,
            SensitiveTerms = rule.SensitiveTerms ?? @default.SensitiveTerms,
            SensitiveMarker = rule.SensitiveMarker ?? @default.SensitiveMarker,
        };
    }

    /// <summary>A copy with one type's default replaced.</summary>
    public RuleDefaults With(RuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The copy leaves this instance untouched, so a shared default set is never changed in
        // place.
        return new RuleDefaults(new Dictionary<RuleType, RuleDefinition>(_rules) { [rule.Type] = rule });
    }

    /// <summary>A copy with one type's default back to its built-in choice.</summary>
    public RuleDefaults Reset(RuleType type)
    {
        Dictionary<RuleType, RuleDefinition> rules = new(_rules);
        // Types without a built-in entry are removed, which returns them to the bare definition
        // from For.
        if (BuiltIn._rules.TryGetValue(type, out RuleDefinition? builtIn))
        {
            rules[type] = builtIn;
        }
        else
        {
            rules.Remove(type);
        }

        return new RuleDefaults(rules);
    }

    // Stored as a dictionary keyed by rule type, so the stored shape stays self-describing regardless of the enum's
    // declaration order.
    public string ToJson() => JsonSerializer.Serialize(_rules, GarsatoJson.Options);

    public static RuleDefaults FromJson(string json)
    {
        // Starting from the built-ins means a stored file that omits a type still gets that type's
        // built-in default.
        Dictionary<RuleType, RuleDefinition> rules = new(BuiltIn._rules);
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                foreach ((RuleType type, RuleDefinition rule) in JsonSerializer.Deserialize<Dictionary<RuleType, RuleDefinition>>(json, GarsatoJson.Options) ?? [])
                {
                    // An entry whose rule type disagrees with its key is ignored, keeping the
                    // built-in or absent default for that key.
                    if (rule.Type == type)
                    {
                        rules[type] = rule;
                    }
                }
            }
            catch (JsonException)
            {
                // a corrupt defaults file keeps the built-in defaults rather than throwing on every later run
            }
        }

        return new RuleDefaults(rules);
    }
}
