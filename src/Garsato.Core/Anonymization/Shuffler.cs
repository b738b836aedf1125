namespace Garsato.Core.Anonymization;

/// <summary>
/// Reorders values so real data no longer lines up with the masked identity.
/// </summary>
public static class Shuffler
{
    /// <summary>
    /// Shuffles values within each group, so values from one group stay inside
    /// that group. Deterministic for a given key, column and group.
    /// </summary>
    public static IReadOnlyList<T> Shuffle<T>(
        MaskingKey key,
        string column,
        IReadOnlyList<T> values,
        IReadOnlyList<object?>? groups = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(values);
        // Groups are matched to values by index, so both lists must have one entry per row.
        if (groups is not null && groups.Count != values.Count)
        {
            throw new ArgumentException("There must be one group value per row.", nameof(groups));
        }

        var result = new T[values.Count];
        foreach (var group in Enumerable.Range(0, values.Count)
                     .GroupBy(i => groups?[i] is null or DBNull ? "" : TextNormalizer.Invariant(groups[i]!)))
        {
            var indexes = group.ToArray();
            var order = indexes.ToArray();
            // Each group has its own stream, so adding rows to one group does not change the order
            // in another.
            var random = key.Stream("Shuffle", column, group.Key);

            // Fisher-Yates, but driven by the deterministic stream.
            for (var remaining = order.Length - 1; remaining > 0; remaining--)
            {
                // Draws from 0 to remaining inclusive, so an element may stay in place, as
                // Fisher-Yates requires.
                var swap = random.Next(remaining + 1);
                (order[remaining], order[swap]) = (order[swap], order[remaining]);
            }

            for (var i = 0; i < indexes.Length; i++)
            {
                // Values only move between positions of the same group, and each value is used
                // exactly once.
                result[indexes[i]] = values[order[i]];
            }
        }

        return result;
    }
}
