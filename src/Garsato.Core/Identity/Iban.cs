using System.Globalization;

namespace Garsato.Core.Identity;

/// <summary>
/// Creates and validates ISO 13616 <c>IBAN</c>(International Bank Account
/// Number)s.
/// </summary>
public static class Iban
{
    /// <summary>
    /// Computes check digits from a country code and the rest of an account number.
    /// </summary>
    /// <param name="countryCode">
    /// The two-letter country prefix, such as <c>DE</c> or <c>GB</c>.
    /// </param>
    /// <param name="bban">
    /// The account number without country code or check digits.
    /// </param>
    /// <returns>
    /// The full uppercase <c>IBAN</c>.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// The account number contains characters not allowed in an <c>IBAN</c>.
    /// </exception>
    public static string Create(string countryCode, string bban)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(countryCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(bban);
        var country = countryCode.ToUpperInvariant();
        // The check digits are computed as "00", placed at the end, with the country code before
        // them, as ISO 13616 requires; a letter counts as two decimal digits.
        var remainder = Mod97(bban.ToUpperInvariant() + country + "00")
            ?? throw new ArgumentException($"'{bban}' contains characters not allowed in an IBAN.", nameof(bban));
        // 98 minus the remainder makes the whole number leave remainder 1 mod 97; remainder 0
        // gives 98, and the format pads values such as 5 to "05".
        return string.Create(CultureInfo.InvariantCulture, $"{country}{98 - remainder:00}{bban.ToUpperInvariant()}");
    }

    /// <summary>
    /// Checks whether an <c>IBAN</c> has a valid ISO 13616 check digit.
    /// </summary>
    /// <param name="value">
    /// The candidate number; spaces are ignored.
    /// </param>
    /// <returns>
    /// <c>true</c> when the input is plausibly a structurally valid
    /// <c>IBAN</c> (as defined by ISO 13616) with a correct check digit.
    /// </returns>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Uppercasing lets lowercase input pass; Mod97 rejects lowercase letters.
        var iban = value.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // ISO 13616 account numbers are 15 to 34 characters.
        if (iban.Length is < 15 or > 34
            || !char.IsAsciiLetterUpper(iban[0])
            || !char.IsAsciiLetterUpper(iban[1])
            || !char.IsAsciiDigit(iban[2])
            || !char.IsAsciiDigit(iban[3])) return false;
        // Moving the first four characters to the end gives the order ISO 13616 uses for the
        // mod-97 check, which a valid IBAN satisfies with remainder 1.
        return Mod97(iban[4..] + iban[..4]) == 1;
    }

    /// <summary>
    /// Computes the remainder of dividing some string, treated as a number with
    /// letters standing for 10 through 35, by 97; <see langword="null"/> when
    /// the string holds any other character.
    /// </summary>
    private static int ? Mod97(string value)
    {
        var remainder = 0;
        foreach (var character in value)
        {
            // Reducing after each character keeps the value below 97 times 100, so inputs of any
            // length cannot overflow.
            if (char.IsAsciiDigit(character))
                remainder = (remainder * 10 + character - '0') % 97;
            else if (char.IsAsciiLetterUpper(character))
                remainder = (remainder * 100 + character - 'A' + 10) % 97;
            else
                return null;
        }
        return remainder;
    }
}
