using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Block-pulled pseudo-random stream keyed by an input value – every number
/// the <see cref="ColumnMasker"/> picks is drawn from here, which is what makes
/// replacement deterministic: the same input always continues the same
/// sequence.
/// </summary>
/// <remarks>
/// Construct a stream over a salt (which is what makes the run's output
/// repeatable) and the input value being anonymized.
/// </remarks>
public sealed class DeterministicStream
{
    private readonly byte[] _key;
    private readonly string _input;

    private int _blockIndex;
    private readonly byte[] _block = new byte[32];
    /// <summary>
    /// Starting at the block length makes the first read fetch block 0 before anything is returned.
    /// </summary>
    private int _offset = 32; // force a pull on the first read

    internal DeterministicStream(byte[] key, string input)
    {
        _key = key;
        _input = input;
    }

    /// <summary>Next 64 pseudo-random bits of the stream.</summary>
    public ulong NextUInt64()
    {
        // Each 32-byte block yields four 64-bit values. After that the next block is derived from
        // the same key and input with the next index, so the sequence depends only on the key, the
        // input and how many values were read.
        if (_offset + 8 > _block.Length)
        {
            HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{_input}#{_blockIndex++}"), _block);
            _offset = 0;
        }
        var value = BinaryPrimitives.ReadUInt64LittleEndian(_block.AsSpan(_offset));
        _offset += 8;
        return value;
    }

    /// <summary>Next integer in [0, maxExclusive), rejection-sampled so every value is uniform.</summary>
    public int Next(int maxExclusive)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxExclusive);
        // Largest multiple of maxExclusive that fits. Values at or above it are drawn again so no
        // remainder is favoured. For maxExclusive 10, ulong.MaxValue % 10 is 5, so only the top 6
        // values are rejected.
        var limit = ulong.MaxValue - (ulong.MaxValue % (ulong)maxExclusive);
        ulong value;
        do
        {
            value = NextUInt64();
        } while (value >= limit);
        return (int)(value % (ulong)maxExclusive);
    }

    /// <summary>Next integer in [min, max], both inclusive.</summary>
    public int NextInRange(int min, int max) => min + Next(max - min + 1);

    /// <summary>Next double in [0, 1).</summary>
    public double NextDouble() => (NextUInt64() >> 11) * (1.0 / (1L << 53));

    /// <summary>Next item of <paramref name="items"/>, chosen uniformly.</summary>
    public T Pick<T>(IReadOnlyList<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return items[Next(items.Count)];
    }

    /// <summary>Next <paramref name="count"/> decimal digits, '0'–'9' each.</summary>
    public string Digits(int count)
    {
        var sb = new StringBuilder(count);
        for (var i = 0; i < count; i++)
            sb.Append((char)('0' + Next(10)));
        return sb.ToString();
    }
}
