using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Garsato.Core.Identity;
using Garsato.Core.Profiles;

namespace Garsato.Core.Anonymization;

/// <summary>
/// The <see cref="RuleType.RedactText"/> rule: finds personal data inside free text (e-mail,
/// phone, IBAN, card number, Steuer-ID, Steuernummer, JMBG, IP address, German street address and
/// the name of the row's own person) and replaces only those parts with fake values of the same
/// kind, or with tags such as <c>[EMAIL]</c>. A text holding a sensitive term is replaced whole by
/// the marker. The same found value always gets the same fake value under one key.
/// </summary>
public sealed class TextRedactor
{
    /// <summary>The text written instead of a sensitive text when the rule names no marker.</summary>
    public const string DefaultMarker = "[Text removed – sensitive content]";

    private const RegexOptions Options = RegexOptions.CultureInvariant;

    // Tried in this order; where two findings overlap, the one starting first (then the longer)
    // wins, so an IBAN is never also read as a phone number.
    private static readonly (TextDetectors Kind, Regex Pattern, Func<string, bool>? Check)[] Detectors =
    [
        (TextDetectors.Email, new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", Options), null),
        (TextDetectors.Iban, new(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,3})?\b", Options), Iban.IsValid),
        (TextDetectors.CardNumber, new(@"\b\d(?:[ -]?\d){12,18}\b", Options), v => Luhn.IsValid(v)),
        (TextDetectors.TaxId, new(@"\b\d{2} ?\d{3} ?\d{3} ?\d{3}\b", Options), v => GermanTaxId.IsValid(v)),
        (TextDetectors.Jmbg, new(@"\b\d{13}\b", Options), v => Jmbg.IsValid(v)),
        (TextDetectors.TaxNumber, new(@"\b\d{2,3}/\d{3,4}/\d{4,5}\b", Options), null),
        (TextDetectors.IpAddress, new(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", Options), null),
        (TextDetectors.Phone, new(@"(?<![\w+])(?:\+\d{2,3}|0)[ /-]?\d(?:[ /-]?\d){5,13}\b", Options), IsPhoneLength),
        (TextDetectors.Address, new(
            @"\b(?:[A-ZÄÖÜ][a-zäöüß]+(?:-[A-ZÄÖÜ]?[a-zäöüß]+)*(?:straße|strasse|str\.|weg|gasse|platz|allee|ring|damm)|(?:[A-ZÄÖÜ][a-zäöüß]+(?:er|es)? )(?:Straße|Strasse|Weg|Gasse|Platz|Allee|Ring|Damm))\s+\d{1,4}(?:\s?[a-zA-Z])?\b",
            Options), null),
    ];

    private readonly RuleDefinition _rule;
    private readonly MaskingKey _key;
    private readonly NameDictionary _names;
    private readonly Regex? _sensitive;

    private TextRedactor(RuleDefinition rule, MaskingKey key, NameDictionary names, Regex? sensitive)
    {
        _rule = rule;
        _key = key;
        _names = names;
        _sensitive = sensitive;
    }

    /// <summary>
    /// Builds the redactor of a rule. Throws <see cref="ArgumentException"/> for a sensitive list
    /// that does not exist or a term without text.
    /// </summary>
    public static TextRedactor FromRule(RuleDefinition rule, MaskingKey key, NameDictionary names)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(names);

        var terms = new List<string>();
        foreach (var name in rule.SensitiveLists ?? [])
        {
            terms.AddRange((SensitiveTermList.Find(name)
                ?? throw new ArgumentException($"RedactText: there is no sensitive term list '{name}'.")).Terms);
        }

        terms.AddRange(rule.SensitiveTerms ?? []);

        var bodies = terms.Select(Term).ToList();
        var sensitive = bodies.Count == 0
            ? null
            // Whole words only, case ignored: not preceded or followed by a letter.
            : new Regex(@"(?<!\p{L})(?:" + string.Join('|', bodies) + @")(?!\p{L})",
                Options | RegexOptions.IgnoreCase);

        return new TextRedactor(rule, key, names, sensitive);
    }

    /// <summary>The first sensitive term in <paramref name="text"/>, or <c>null</c>.</summary>
    public string? FindSensitiveTerm(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return _sensitive?.Match(text) is { Success: true } match ? match.Value : null;
    }

    /// <summary>
    /// The personal data found in <paramref name="text"/>, in text order and never overlapping,
    /// each with what it is replaced by. <paramref name="person"/> is the row's own person, whose
    /// name is found when the rule asks for it.
    /// </summary>
    public IReadOnlyList<TextFinding> Find(string text, PersonNames? person = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var detectors = _rule.Detectors ?? TextDetectors.Default;
        var found = new List<(TextDetectors Kind, Match Match)>();

        foreach (var (kind, pattern, check) in Detectors)
        {
            if (!detectors.HasFlag(kind)) continue;
            found.AddRange(pattern.Matches(text)
                .Where(m => check is null || check(m.Value))
                .Select(m => (kind, m)));
        }

        var personPattern = detectors.HasFlag(TextDetectors.KnownPerson) ? person?.BuildPattern() : null;
        if (personPattern is not null)
            found.AddRange(personPattern.Matches(text).Select(m => (TextDetectors.KnownPerson, m)));

        var findings = new List<TextFinding>();
        var end = 0;
        foreach (var (kind, match) in found.OrderBy(f => f.Match.Index).ThenByDescending(f => f.Match.Length))
        {
            if (match.Index < end) continue;
            findings.Add(new TextFinding(kind, match.Index, match.Length, Replace(kind, match, person)));
            end = match.Index + match.Length;
        }

        return findings;
    }

    /// <summary>
    /// The text with its findings replaced, the marker when it holds a sensitive term, or the same
    /// instance when nothing was found.
    /// </summary>
    public string Redact(string text, PersonNames? person = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (FindSensitiveTerm(text) is not null)
            return _rule.SensitiveMarker ?? DefaultMarker;

        var findings = Find(text, person);
        if (findings.Count == 0)
            return text;

        var result = new StringBuilder(text.Length);
        var position = 0;
        foreach (var finding in findings)
        {
            result.Append(text, position, finding.Start - position).Append(finding.Fake);
            position = finding.Start + finding.Length;
        }

        return result.Append(text, position, text.Length - position).ToString();
    }

    private string Replace(TextDetectors kind, Match match, PersonNames? person)
    {
        if (_rule.Replacement == TextReplacement.Tags)
            return "[" + kind.ToString().ToUpperInvariant() + "]";

        var value = match.Value;
        var random = _key.Stream(nameof(RuleType.RedactText), kind.ToString(), value);
        return kind switch
        {
            TextDetectors.KnownPerson => person!.Replacement(match),
            TextDetectors.Email => "user" + random.Digits(8) + "@" + ColumnMasker.EmailDomain,
            TextDetectors.Iban => FakeIban(value, random),
            TextDetectors.CardNumber => FakeDigits(value, random, keep: 1, luhn: true),
            TextDetectors.TaxId => GermanTaxId.Create(random),
            TextDetectors.Jmbg => FakeJmbg(value, random),
            TextDetectors.IpAddress => "192.0.2." + random.Next(256).ToString(CultureInfo.InvariantCulture),
            TextDetectors.Address when _names.Streets.Count > 0 =>
                random.Pick(_names.Streets) + " " + random.NextInRange(1, 150).ToString(CultureInfo.InvariantCulture),
            TextDetectors.Address => "[ADDRESS]",
            // Phone numbers keep their prefix (0171, +49 …) and their separators.
            TextDetectors.Phone => FakeDigits(value, random, keep: value.StartsWith('+') ? 4 : 3),
            _ => FakeDigits(value, random, keep: 0),
        };
    }

    private static bool IsPhoneLength(string value) => value.Count(char.IsAsciiDigit) is >= 8 and <= 15;

    // Replaces each digit after the first `keep` ones, leaving every other character in place; with
    // luhn the last digit becomes the check digit of the ones before it.
    private static string FakeDigits(string value, DeterministicStream random, int keep, bool luhn = false)
    {
        var chars = value.ToCharArray();
        var digits = new List<int>();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsAsciiDigit(chars[i])) continue;
            if (digits.Count >= keep) chars[i] = (char)('0' + random.Next(10));
            digits.Add(i);
        }

        if (luhn && digits.Count > 1)
        {
            var payload = string.Concat(digits.SkipLast(1).Select(i => chars[i]));
            chars[digits[^1]] = (char)('0' + Luhn.ComputeCheckDigit(payload));
        }

        return new string(chars);
    }

    private static string FakeIban(string value, DeterministicStream random)
    {
        var compact = value.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        var bban = string.Concat(compact[4..].Select(c =>
            char.IsAsciiDigit(c) ? (char)('0' + random.Next(10)) : (char)('A' + random.Next(26))));
        return Iban.Create(compact[..2], bban);
    }

    private static string FakeJmbg(string value, DeterministicStream random)
    {
        // The gender the original encodes is kept, like the JmbgFromPerson rule does.
        var (low, high) = Jmbg.SerialRange(Jmbg.GetGender(value));
        while (true)
        {
            var date = new DateOnly(random.NextInRange(PersonMap.MinBirthYear, PersonMap.MaxBirthYear), 1, 1)
                .AddDays(random.Next(365));
            if (Jmbg.TryCreate(date, random.Pick(Jmbg.DefaultRegions), random.NextInRange(low, high)) is { } jmbg)
                return jmbg;
        }
    }

    // A term is a whole word; '*' stands for any further letters, so krankheit* also matches
    // longer words and *arzt* matches inside words.
    private static string Term(string term)
    {
        var text = term.Trim();
        if (text.Trim('*').Trim().Length == 0)
            throw new ArgumentException($"RedactText: the term '{term}' has no text.");

        return string.Join(@"\p{L}*", text.Split('*').Select(Regex.Escape));
    }
}
