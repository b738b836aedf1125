using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.Classification;

/// <summary>
/// Gathers the value samples that content hints (such as "these values look encrypted") rely on and applies
/// the results to a profile. The engine decides; the UI only displays — so a third-party UI needs no DB knowledge.
/// </summary>
public static class HintSampler
{
    /// <summary>Samples up to <paramref name="maxRowsPerColumn"/> values per string column of the schema.</summary>
    /// <param name="provider">The provider.</param>
    /// <param name="connection">The server connection.</param>
    /// <param name="schema">The schema to sample.</param>
    /// <param name="maxRowsPerColumn">Rows read per column — a small sample is all the heuristics need.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    public static async Task<IReadOnlyDictionary<ColumnRef, IReadOnlyList<string>>> CollectAsync(
        IDatabaseProvider provider, ServerConnection connection, DatabaseSchema schema,
        int maxRowsPerColumn = 20, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(schema);

        var result = new Dictionary<ColumnRef, IReadOnlyList<string>>();
        // Only the columns ClassificationHints picks are queried, one query each.
        foreach (var column in ClassificationHints.ColumnsToSample(schema))
        {
            // Checked between queries, so cancelling stops before the next column is read.
            cancellationToken.ThrowIfCancellationRequested();
            // Assigned by key, so a column listed twice keeps its last sample.
            result[column] = await provider.SampleValuesAsync(
                connection, schema.DatabaseName, column.Table, column.Column, maxRowsPerColumn, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Applies the hints to a profile: every table still "undecided" gets its suggestion as a starting point
    /// (the admin reviews and overrides).
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <param name="schema">The schema the profile describes.</param>
    /// <param name="suggestions">Hints from <see cref="ClassificationHints.Suggest"/>.</param>
    public static Profile AcceptSuggestions(Profile profile, DatabaseSchema schema, ClassificationSuggestions suggestions)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(suggestions);

        var result = profile;
        // The loop reads the original profile while the result is rebuilt, so replacing tables
        // does not disturb the enumeration. Only Unclassified tables are touched, so the admin's
        // choices stay.
        foreach (var tableProfile in profile.Tables.Where(t => t.Classification == TableClassification.Unclassified))
        {
            var suggestion = suggestions.ForTable(tableProfile.Table);
            var table = schema.FindTable(tableProfile.Table);
            // A table with no suggested class, or one missing from the schema, is left Unclassified.
            if (suggestion?.Classification is not { } dataClass || table is null)
            {
                continue;
            }

            var updated = tableProfile with { Classification = dataClass };
            // Only Anonymized tables get a column list; other classes keep whatever columns they
            // already had.
            if (dataClass == TableClassification.Anonymized)
            {
                // Column-by-column starting point: definite rules, maybe hints, computed/identity kept.
                updated = updated with { Columns = ColumnDefaults.ColumnsFor(table, tableProfile, suggestions) };
            }

            // The result is reassigned because WithTable's return value is what carries the
            // change.
            result = result.WithTable(updated);
        }

        return result;
    }
}
