using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsato.Core.Anonymization;

/// <summary>
/// The original and replacement name of one person. Used to replace names that
/// were mentioned inside free text.
/// </summary>
public sealed record PersonNames(string FirstName, string LastName, string FakeFirstName, string FakeLastName)
{
    /// <summary>Names shorter than this are only replaced as part of a longer name.</summary>
    public const int MinSingleNameLength = 3;

    public static PersonNames? For(FakePerson? person, PersonMap? persons)
    {
        var original = person is null ? null : persons?.Original(person.Key);
        // A single null name is passed on with the null-forgiving operator; Variants later treats
        // it as absent.
        return original is not null && (original.FirstName is not null || original.LastName is not null)
            ? new PersonNames(original.FirstName!, original.LastName!, person!.FirstName, person.LastName)
            : null;
    }

    /// <summary>
    /// Matches the original name in either order, with or without accents or
    /// transliterated, including common inflected endings.
    /// </summary>
    internal Regex? BuildPattern()
    {
        var first = Variants(FirstName);
        var last = Variants(LastName);
        var patterns = new List<string>();
        if (first is not null && last is not null)
        {
            // The two-name forms come before the single names, so alternation prefers replacing
            // the whole name over replacing only one part.
            patterns.Add($"(?<full>{first}\\s+{last})");
            // Matches "Last First" and "Last, First"; Replacement keeps the comma if there was
            // one.
            patterns.Add($"(?<reversed>{last},?\\s+{first})");
        }

        // Short single names such as two-letter ones would match too much text, so they are only
        // matched inside the two-name forms.
        if (last is not null && LastName.Trim().Length >= MinSingleNameLength)
        {
            patterns.Add("(?<last>" + last + ")");
        }

        if (first is not null && FirstName.Trim().Length >= MinSingleNameLength)
        {
            patterns.Add("(?<first>" + first + ")");
        }

        return patterns.Count == 0
            ? null
            : new Regex(
                // Not preceded or followed by a letter, so a surname is not replaced
                // in the middle of another word, but surrounding punctuation stays.
                @"(?<!\p{L})(?:" + string.Join('|', patterns) + @")(?!\p{L})",
                RegexOptions.CultureInvariant);
    }

    internal string Replacement(Match match)
    {
        if (match.Groups["full"].Success)
        {
            return FakeFirstName + " " + FakeLastName;
        }

        if (match.Groups["reversed"].Success)
        {
            var comma = match.Value.Contains(',', StringComparison.Ordinal);
            return FakeLastName + (comma ? ", " : " ") + FakeFirstName;
        }

        // Any match that is neither full nor reversed was a single last or first name.
        return match.Groups["last"].Success ? FakeLastName : FakeFirstName;
    }

    private static string? Variants(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // The name is title-cased first, so a match needs that casing because the regex is
        // case-sensitive.
        var plain = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Trim().ToLowerInvariant());
        // Distinct drops duplicate forms, for example when a name has no diacritics and all three
        // forms are equal.
        IEnumerable<string> forms = [plain, TextNormalizer.StripDiacritics(plain), Transliterate(plain)];
        return "(?:" + string.Join('|', forms.Distinct(StringComparer.Ordinal).Select(Inflected)) + ")";
    }

    /// <summary>
    /// A name or surname together with the common Serbian case endings.
    /// </summary>
    private static string Inflected(string name)
    {
        // For a vowel-final name longer than three letters the vowel is dropped and one ending is
        // required, so "Ana" keeps its "a" but "Marija" also matches "Mariju" and "Marijom".
        bool lastIsVowel = name.Length > 3 && "aeiou".Contains(name[^1], StringComparison.Ordinal);
        var stem = lastIsVowel ? name[..^1] : name;
        // Consonant-final names make the ending optional, so the bare name matches too.
        var endings = lastIsVowel ? "(?:a|e|i|o|u|om|em|oj|ama|ima)" : "(?:s|a|e|i|u|om|em|ima|ama)?";
        return Regex.Escape(stem) + endings;
    }

    /// <summary>
    /// Writes German umlauts and ß out the way they are typed without those letters.
    /// </summary>
    private static string Transliterate(string name) => name
        .Replace("ä", "ae", StringComparison.Ordinal)
        .Replace("ö", "oe", StringComparison.Ordinal)
        .Replace("ü", "ue", StringComparison.Ordinal)
        .Replace("Ä", "Ae", StringComparison.Ordinal)
        .Replace("Ö", "Oe", StringComparison.Ordinal)
        .Replace("Ü", "Ue", StringComparison.Ordinal)
        .Replace("ß", "ss", StringComparison.Ordinal);
}
