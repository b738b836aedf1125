using System.Globalization;

namespace Garsato.Core.Identity;

/// <summary>
/// Validates and generates Serbian <c>JMBG</c>(Unique Master Citizen Number)s.
/// </summary>
/// <remarks>
/// The first twelve digits encode the birth date as DDMMYYY (the last three
/// digits of the year), a two-digit region code, and a three-digit
/// gender-and-serial field.
/// </remarks>
public static class Jmbg
{
    /// <summary>The digit count.</summary>
    public const int Length = 13;

    private static readonly int[] Weights = [7, 6, 5, 4, 3, 2, 7, 6, 5, 4, 3, 2];
    /// <summary>The default region codes, 10 through 19.</summary>
    public static readonly IReadOnlyList<int> DefaultRegions = [.. Enumerable.Range(10, 10)];

    /// <summary>
    /// Computes the JMBG checksum for its first twelve digits.
    /// </summary>
    /// <returns>
    /// The checksum, or <see langword="null"/> when the formula yields ten.
    /// </returns>
    public static int? ComputeChecksum(ReadOnlySpan<char> first12)
    {
        if (first12.Length != 12) throw new ArgumentException("Exactly 12 digits are required.", nameof(first12));
        var sum = 0;
        for (var i = 0; i < Weights.Length; ++i)
        {
            if (!char.IsAsciiDigit(first12[i])) throw new ArgumentException("Only digits are allowed.", nameof(first12));
            sum += Weights[i] * (first12[i] - '0');
        }

        // A sum divisible by 11 gives residue 11, stored as 0; residue 10 has no single check
        // digit.
        var residue = 11 - sum % 11;
        return residue switch { 10 => null, 11 => 0, _ => residue };
    }

    /// <summary>
    /// Checks whether <paramref name="value"/> is a structurally valid
    /// <c>JMBG</c>.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<char> value)
    {
        if (value.Length != Length) return false;
        foreach (var digit in value)
            if (!char.IsAsciiDigit(digit)) return false;
        // Only twelve digits go in, so the length and digit checks inside ComputeChecksum cannot
        // throw here.
        var checksum = ComputeChecksum(value[..12]);
        // A null checksum never equals a digit, so numbers whose formula yields ten are invalid.
        return checksum == value[12] - '0' && TryGetBirthDate(value, out _);
    }

    /// <summary>
    /// Attempts to read the embedded birth date: three-digit years of 800 or
    /// more are 18xx or 19xx, otherwise 20xx through 27xx.
    /// </summary>
    public static bool TryGetBirthDate(ReadOnlySpan<char> value, out DateOnly birthDate)
    {
        birthDate = default;
        if (value.Length < 7
            || !int.TryParse(value[..2], out var day)
            || !int.TryParse(value[2..4], out var month)
            || !int.TryParse(value[4..7], out var serial)) return false;
        // A three-digit year of 800 or more maps to 1800 to 1999, so 985 is 1985 and 012 is 2012.
        var year = serial >= 800 ? 1000 + serial : 2000 + serial;
        // The month is checked first because DaysInMonth throws on a month outside 1 to 12.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        birthDate = new DateOnly(year, month, day);
        return true;
    }

    /// <summary>
    /// Builds a <c>JMBG</c>, returning <c>null</c> for the nonexistent checksum 10.
    /// </summary>
    /// <param name="birthDate">Year 1800–2799.</param>
    /// <param name="region">Municipality/register code, 0–99.</param>
    /// <param name="serial">0–999; its range determines the gender the number reports.</param>
    public static string? TryCreate(DateOnly birthDate, int region, int serial)
    {
        // Only the last three year digits are stored, so this range keeps the year readable back
        // by TryGetBirthDate.
        if (birthDate.Year is < 1800 or > 2799)
            throw new ArgumentOutOfRangeException(nameof(birthDate), birthDate, "JMBG supports birth years 1800–2799.");
        ArgumentOutOfRangeException.ThrowIfNegative(region);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(region, 99);
        ArgumentOutOfRangeException.ThrowIfNegative(serial);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(serial, 999);
        var first12 = string.Create(CultureInfo.InvariantCulture,
            $"{birthDate.Day:00}{birthDate.Month:00}{birthDate.Year % 1000:000}{region:00}{serial:000}");
        var checksum = ComputeChecksum(first12);
        // About one payload in eleven has no check digit; callers must try another region or
        // serial.
        return checksum is { } value ? first12 + (char)('0' + value) : null;
    }

    /// <summary>Serial range for each reported gender.</summary>
    public static (int Min, int Max) SerialRange(Gender gender) => gender switch
    {
        Gender.Male => (0, 499),
        Gender.Female => (500, 999),
        _ => (0, 999),
    };

    /// <summary>Decodes the gender encoded in the existing JMBG.</summary>
    public static Gender GetGender(ReadOnlySpan<char> value) =>
        value.Length == Length && int.TryParse(value.Slice(9, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var serial)
            ? serial >= 500 ? Gender.Female : Gender.Male
            : Gender.Unknown;
}
