using System.Globalization;
using Garsato.Core.Anonymization;

namespace Garsato.Core.Identity;

/// <summary>
/// Validates and generates German <c>Steuer-ID</c>(Tax Identification Number)s.
/// </summary>
/// <remarks>
/// The first digit is never zero, and among digits 1 through 10 exactly one
/// digit occurs two or three times, never three times in a row, and no other
/// digit repeats. The eleventh digit is a mod-11, mod-10 check digit.
/// </remarks>
public static class GermanTaxId
{
    /// <summary>
    /// The digit count.
    /// </summary>
    public const int Length = 11;

    /// <summary>
    /// Checks whether <paramref name="value"/> is a structurally valid
    /// <c>Steuer-ID</c>.
    /// </summary>
    /// <param name="value">
    /// Eleven digits, optionally space-separated; separators are ignored.
    /// </param>
    /// <returns>
    /// <c>true</c> when the value has eleven digits, a nonzero first digit,
    /// valid repetition, and a correct check digit.
    /// </returns>
    public static bool IsValid(ReadOnlySpan<char> value)
    {
        Span<char> digits = stackalloc char[Length];
        var count = 0;
        foreach (var character in value)
        {
            if (character == ' ') continue;
            // Rejects a twelfth digit before writing it, so the eleven-slot buffer cannot
            // overflow.
            if (!char.IsAsciiDigit(character) || count == Length) return false;
            digits[count++] = character;
        }

        return count == Length
            && digits[0] != '0'
            && HasValidRepetition(digits[..10])
            && digits[10] - '0' == ComputeCheckDigit(digits[..10]);
    }

    /// <summary>
    /// Creates a structurally valid <c>Steuer-ID</c>.
    /// </summary>
    /// <param name="random">
    /// The source of randomness.
    /// </param>
    public static string Create(DeterministicStream random)
    {
        ArgumentNullException.ThrowIfNull(random);

        // Retries until the result passes the full validator, which also rejects three repeated
        // digits in a row.
        while (true)
        {
            // Shuffles the digits 0 to 9 by random keys and keeps nine, so every kept digit is
            // distinct.
            var payload = System.Linq.Enumerable.Range(0, 10)
                .OrderBy(_ => random.NextUInt64())
                .Take(9)
                .ToList();
            // Insert a copy of one of the nine unique digits at a random position.
            payload.Insert(random.Next(10), payload[random.Next(9)]);
            // Inserting the duplicate can put zero first, and a leading zero is never valid.
            if (payload[0] == 0) continue;
            var text = string.Concat(payload);
            var value = text + ComputeCheckDigit(text.AsSpan()).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (IsValid(value)) return value;
        }
    }

    /// <summary>
    /// Computes the eleventh digit from the first ten.
    /// </summary>
    /// <param name="first10">Exactly ten ASCII digits.</param>
    /// <returns>
    /// The check digit. The formula can mathematically produce ten; that value
    /// is mapped to zero.
    /// </returns>
    public static int ComputeCheckDigit(ReadOnlySpan<char> first10)
    {
        // Starting value of the iterative mod-11, mod-10 scheme; each step folds one digit into
        // the running product.
        var product = 10;
        foreach (var character in first10)
        {
            var sum = (character - '0' + product) % 10;
            // A zero sum becomes ten, so the product stays in 1 to 10 and never collapses to zero.
            if (sum == 0) sum = 10;
            product = sum * 2 % Length;
        }

        // A product of 1 gives 10, which maps to zero below.
        var result = Length - product;
        return result == 10 ? 0 : result;
    }

    /// <summary>
    /// Requires exactly one digit occurring two or three times, every other digit once, and no run
    /// of three.
    /// </summary>
    private static bool HasValidRepetition(ReadOnlySpan<char> first10)
    {
        Span<int> counts = stackalloc int[10];
        foreach (var character in first10) ++counts[character - '0'];

        var duplicateDigit = -1;
        for (var digit = 0; digit < counts.Length; ++digit)
        {
            var count = counts[digit];
            // More than three copies, or a second repeated digit, fails at once.
            if (count > 3 || (count > 1 && duplicateDigit >= 0)) return false;
            if (count > 1) duplicateDigit = digit;
        }
        if (duplicateDigit < 0) return false;

        var run = 0;
        foreach (var character in first10)
        {
            // Counts consecutive copies of the repeated digit; any other digit resets the run.
            run = character - '0' == duplicateDigit ? run + 1 : 0;
            if (run == 3) return false;
        }
        return true;
    }
}
