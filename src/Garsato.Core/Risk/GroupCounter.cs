using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garsato.Core.Anonymization;

namespace Garsato.Core.Risk;

/// <summary>
/// Counts how many rows share each combination of quasi-identifier values (streaming,
/// constant memory in the number of groups — rows are hashed, never stored).
/// </summary>
public sealed class GroupCounter(int minGroupSize)
{
    /// <summary>
    /// Keyed by the hash of a row's generalized values; the value is how many rows share it.
    /// </summary>
    private readonly Dictionary<UInt128, long> _groups = [];
    /// <summary>
    /// Reused across rows so each Add does not allocate a fresh builder.
    /// </summary>
    private readonly StringBuilder _key = new();
    private long _rows;

    /// <summary>The k threshold every <see cref="GroupSizes.BelowMinimum"/> answer uses.</summary>
    public int MinGroupSize { get; } = minGroupSize is > 0
        ? minGroupSize : throw new ArgumentOutOfRangeException(nameof(minGroupSize));

    /// <summary>One row. The values must already be replacements for the record's
    /// quasi-identifier columns.</summary>
    public void Add(IReadOnlyList<object?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Cleared first because the builder still holds the previous row's key.
        _key.Clear();
        foreach (object? value in values)
        {
            // Null gets the marker "-" rather than a length, so a null and an empty string stay
            // distinct ("-:" versus "0:").
            string? generalized = Generalize(value);
            // Length-prefixed: distinct tuples can never alias ("ab"+"c" vs "a"+"bc").
            _key.Append(generalized is null ? "-" : generalized.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(generalized);
        }
        // A 128-bit hash keeps the dictionary small on wide tables.
        UInt128 key = BinaryPrimitives.ReadUInt128LittleEndian(
            SHA256.HashData(Encoding.UTF8.GetBytes(_key.ToString())));
        // A missing key reads as 0, so the first row of a group stores 1.
        _groups[key] = _groups.GetValueOrDefault(key) + 1;
        _rows++;
    }

    /// <summary>
    /// With no rows the smallest group is 0 rather than throwing from Min; BelowMinimum then stays
    /// false because it also requires Rows &gt; 0.
    /// </summary>
    public GroupSizes Result()
    {
        // Materialized once so the count and the row sum come from the same list.
        var small = _groups.Values.Where(size => size < MinGroupSize).ToList();
        return new GroupSizes(_rows, _groups.Count,
            _groups.Count == 0 ? 0 : _groups.Values.Min(), small.Count, small.Sum(), MinGroupSize);
    }

    /// <summary>Two rows are equivalent when a reader could not tell their source values
    /// apart. Dates keep only the year. Strings trim and fold case; byte arrays compare by
    /// content.</summary>
    internal static string? Generalize(object? value) => value switch
    {
        null => null,
        DateTime d => d.Year.ToString(CultureInfo.InvariantCulture),
        DateTimeOffset d => d.Year.ToString(CultureInfo.InvariantCulture),
        DateOnly d => d.Year.ToString(CultureInfo.InvariantCulture),
        string s => s.Trim().ToUpperInvariant(),
        byte[] bytes => Convert.ToHexString(bytes),
        _ => TextNormalizer.Invariant(value),
    };
}
