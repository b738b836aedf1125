using System.Globalization;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Hands out values that never repeat within one column or person set. A value that is already
/// taken gets a number, placed before the '@' of an e-mail address: ivan.kovac, ivan.kovac2,
/// ivan.kovac3. Values compare without regard to case.
/// </summary>
public sealed class UniqueValueResolver(int? maxLength = null)
{
    private readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Marks a value as taken, e.g. one already present in the data.</summary>
    public void Reserve(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _taken.Add(value);
    }

    /// <summary>Returns <paramref name="value"/>, or the first numbered form of it not yet taken,
    /// and marks the result as taken.</summary>
    public string Resolve(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var at = value.LastIndexOf('@');
        var (local, domain) = at > 0 ? (value[..at], value[at..]) : (value, "");

        var candidate = TextNormalizer.Truncate(value, maxLength);
        for (var number = 2; !_taken.Add(candidate); number++)
        {
            var suffix = number.ToString(CultureInfo.InvariantCulture);
            // In a short column the number stays whole and the local part gives way to it.
            var room = maxLength is > 0 ? maxLength.Value - domain.Length - suffix.Length : local.Length;
            candidate = local[..Math.Clamp(room, 0, local.Length)] + suffix + domain;
        }

        return candidate;
    }
}
