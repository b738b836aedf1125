namespace Garsato.Engine.Masking;

/// <summary>
/// The masked form of each original value of a text column, so text columns elsewhere that hold
/// those values can be rewritten to match. Originals compare without regard to case, as the
/// providers' text-reference updates do; the first masked value of an original is kept.
/// </summary>
public sealed class TextReferenceMap
{
    private readonly Dictionary<string, string> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every original with its masked value.</summary>
    public IEnumerable<KeyValuePair<string, string>> Entries => _entries;

    /// <summary>Records the masked value of an original.</summary>
    public void Add(string original, string masked)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(masked);
        _entries.TryAdd(original, masked);
    }

    /// <summary>The masked value of <paramref name="original"/>, or the value itself when the map
    /// does not hold it.</summary>
    public string? Lookup(string? original) =>
        original is not null && _entries.TryGetValue(original, out var masked) ? masked : original;
}
