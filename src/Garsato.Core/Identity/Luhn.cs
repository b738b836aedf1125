/*
 * Luhn check-digit arithmetic over the ASCII digits of a span, where any other character is
 * skipped, so grouped card numbers can be passed in as they are.
 */
namespace Garsato.Core.Identity;

/// <summary>Luhn validation and check-digit generation for card-like payloads.</summary>
public static class Luhn
{
    public static bool IsValid(ReadOnlySpan<char> value)
    {
        int sum = 0, position = 0;
        for (var i = value.Length - 1; i >= 0; --i)
        {
            if (!char.IsAsciiDigit(value[i])) continue;
            var digit = value[i] - '0';
            if (position % 2 == 1) { digit *= 2; if (digit > 9) digit -= 9; }
            sum += digit;
            ++position;
        }

        // Input with no digits would otherwise pass with a sum of zero.
        return position > 0 && sum % 10 == 0;
    }

    public static int ComputeCheckDigit(ReadOnlySpan<char> payload)
    {
        int sum = 0, position = 0;
        // Non-digits such as spaces are skipped, as IsValid skips them.
        for (var i = payload.Length - 1; i >= 0; --i)
        {
            if (!char.IsAsciiDigit(payload[i])) continue;
            var digit = payload[i] - '0';
            // The payload has no check digit yet, so its rightmost digit is doubled, since
            // appending one moves it to odd position. For example, "1" doubles to 2, giving 8, and
            // "18" then validates: 8 + 2 = 10.
            if (position++ % 2 == 0) { digit *= 2; if (digit > 9) digit -= 9; }
            sum += digit;
        }

        // The outer modulo turns a sum already divisible by ten into 0 rather than 10.
        return (10 - sum % 10) % 10;
    }
}
