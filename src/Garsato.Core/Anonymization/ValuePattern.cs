using System.Text;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Fixed-format values: <c>#</c> a digit, <c>A</c> an upper-case letter, <c>a</c> a lower-case
/// letter, <c>?</c> a letter or digit; <c>\</c> keeps the next character as written and any other
/// character stays. <c>B\A-####</c> renders as e.g. <c>BA-2093</c>.
/// </summary>
public static class ValuePattern
{
    private const string LettersAndDigits = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>Why <paramref name="pattern"/> cannot be used, or <c>null</c> when it can.</summary>
    public static string? Validate(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return "Pattern needs a 'pattern'.";

        var placeholders = 0;
        for (var i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] == '\\')
            {
                // The escaped character is skipped, so "\#" is a literal '#'.
                if (++i == pattern.Length)
                    return $"The pattern '{pattern}' ends with '\\', which has no character to keep.";
            }
            else if (pattern[i] is '#' or 'A' or 'a' or '?')
            {
                placeholders++;
            }
        }

        // Without a placeholder every value would become the same text.
        return placeholders == 0
            ? $"The pattern '{pattern}' has no # A a or ? to fill, so every value would be the same."
            : null;
    }

    /// <summary>Fills the placeholders of a valid pattern from <paramref name="random"/>.</summary>
    public static string Render(string pattern, DeterministicStream random)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(random);

        var result = new StringBuilder(pattern.Length);
        for (var i = 0; i < pattern.Length; i++)
        {
            result.Append(pattern[i] switch
            {
                '\\' when i + 1 < pattern.Length => pattern[++i],
                '#' => (char)('0' + random.Next(10)),
                'A' => (char)('A' + random.Next(26)),
                'a' => (char)('a' + random.Next(26)),
                '?' => LettersAndDigits[random.Next(LettersAndDigits.Length)],
                var literal => literal,
            });
        }

        return result.ToString();
    }
}
