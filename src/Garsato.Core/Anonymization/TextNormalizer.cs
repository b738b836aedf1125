using System.Globalization;
using System.Text;

namespace Garsato.Core.Anonymization;

public static class TextNormalizer
{
    /// <summary>
    /// Removes diacritics from a value, writing đ as dj.
    /// </summary>
    public static string StripDiacritics(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // đ has no decomposition into base letter plus mark, so it is rewritten before
        // normalizing.
        var decomposed = value.Replace("đ", "dj", StringComparison.Ordinal)
            .Replace("Đ", "Dj", StringComparison.Ordinal)
            .Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            // After FormD decomposition accents are separate non-spacing marks, so dropping them
            // leaves the base letters.
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        // Recomposes what remains, so characters outside this handling keep their composed form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Applies a column length from the target schema, so generated names and
    /// addresses cannot make export fail purely because they are longer than
    /// the real names and addresses.
    /// </summary>
    public static string Truncate(string value, int? maxLength) =>
        maxLength is > 0 && value.Length > maxLength.Value ? value[..maxLength.Value] : value;

    /// <summary>
    /// Stable string form for values that arrive with database-specific CLR
    /// types. Floating point values keep the shortest round-trip notation.
    /// </summary>
    public static string Invariant(object value) => value switch
    {
        string s => s,
        DateTime v => v.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset v => v.ToString("O", CultureInfo.InvariantCulture),
        DateOnly v => v.ToString("O", CultureInfo.InvariantCulture),
        IFormattable v => v.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
}
