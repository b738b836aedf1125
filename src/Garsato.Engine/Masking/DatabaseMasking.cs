/*
 * Reads the rows of one planned database through a provider and masks them with a StepMasker for
 * each anonymize step. It keeps three caches for each instance: full table masks, the
 * text-reference maps derived from them, and anchor-key lookups. MaskAsync is the main path. It
 * picks the person map, builds the anchor lookup when the person link goes through another column,
 * reads the projected columns in primary-key order and masks them. GetTextMapAsync fills its map
 * from a full MaskAsync of the source table. None of the caches has any locking.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.Masking;

/// <summary>
/// Reads and anonymizes table data for one database.
/// </summary>
public sealed class DatabaseMasking
{
    /// <summary>
    /// Anchor lookups for each anchor table, read once by GetAnchorKeysAsync and reused by every
    /// step linked to that table.
    /// </summary>
    private readonly Dictionary<TableName, IReadOnlyDictionary<string, string>> _anchorKeys = new();
    /// <summary>
    /// Holds only unlimited reads, where maxRows is null, so a cached entry always covers the whole
    /// table.
    /// </summary>
    private readonly Dictionary<TableName, MaskedTable> _fullTables = new();
    /// <summary>
    /// Empty maps are cached too, so a column that no step masks is not searched again.
    /// </summary>
    private readonly Dictionary<ColumnRef, TextReferenceMap> _textMaps = new();

    public DatabaseMasking(
        DatabasePlan database,
        IDatabaseProvider provider,
        MaskingKey key,
        NameDictionary names,
        IReadOnlyDictionary<string, PersonMap> maps,
        Func<string, string?> settings)
    {
        Database = database;
        Provider = provider;
        Key = key;
        Names = names;
        Maps = maps;
        Settings = settings;
    }

    private DatabasePlan Database { get; }
    private IDatabaseProvider Provider { get; }
    private MaskingKey Key { get; }
    private NameDictionary Names { get; }
    private IReadOnlyDictionary<string, PersonMap> Maps { get; }
    private Func<string, string?>? Settings { get; }

    /// <summary>
    /// Evaluated only when a read happens, so building this object on a plan without a connection
    /// does not throw.
    /// </summary>
    private ServerConnection Connection =>
        Database.Connection ?? throw new InvalidOperationException($"{Database.ServerName} has no connection.");

    /// <summary>
    /// Read and mask one table. Full masks are cached per table because
    /// other servers resolve their text references against them afterwards;
    /// preview reads are limited, partial and never cached.
    /// </summary>
    public async Task<MaskedTable> MaskAsync(AnonymizeStep step, int? maxRows, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(step);
        // The cache is used only for full requests. A preview with maxRows reads again even when a
        // full mask is already cached.
        if (maxRows is null && _fullTables.TryGetValue(step.Table.Name, out MaskedTable? cached))
        {
            return cached;
        }

        // An unknown person set name leaves persons null, and every row of the step then masks
        // without a person.
        PersonMap? persons = step.Person is not null && Maps.TryGetValue(step.Person.PersonSet, out PersonMap? map) ? map : null;
        // The anchor lookup is needed only when the link goes through ViaColumn. A link on the
        // row's own key column finds its person directly.
        IReadOnlyDictionary<string, string>? anchorKeys = step.Person is { ViaColumn: not null } person
            ? await GetAnchorKeysAsync(person, cancellationToken).ConfigureAwait(false)
            : null;
        var masker = new StepMasker(step, Key, Names, persons, anchorKeys, Settings);
        List<object[]> rows = await ReadAsync(
            step.Table.Name, masker.ReadColumns, masker.OrderBy, maxRows, cancellationToken).ConfigureAwait(false);
        // The raw rows are kept next to the masked ones because GetTextMapAsync pairs each
        // original with its masked value by row.
        var masked = new MaskedTable(masker, rows, masker.Mask(rows));
        if (maxRows is null)
        {
            _fullTables[step.Table.Name] = masked;
        }

        return masked;
    }

    /// <summary>
    /// The masked form of every value of a text column, keyed by its
    /// original and derived once from a full mask of that table.
    /// </summary>
    public async Task<TextReferenceMap> GetTextMapAsync(ColumnRef source, CancellationToken cancellationToken)
    {
        if (_textMaps.TryGetValue(source, out TextReferenceMap? cached))
        {
            return cached;
        }

        // If no step masks the table, or the column is not one of that step's columns, the map
        // stays empty and is still cached.
        AnonymizeStep? step = Database.Steps.OfType<AnonymizeStep>().FirstOrDefault(s => s.Table.Name == source.Table);
        // position indexes the step's columns, which is the layout of NewValues, not the read
        // rows. With primary key Id and columns [Email], Email is position 0 in NewValues but
        // index 1 in the read rows.
        int position = step?.Columns.ToList().FindIndex(c => string.Equals(c.Column.Name, source.Column, StringComparison.OrdinalIgnoreCase)) ?? -1;
        var map = new TextReferenceMap();
        if (step is not null && position >= 0)
        {
            MaskedTable masked = await MaskAsync(step, null, cancellationToken).ConfigureAwait(false);
            int sourceIndex = masked.Masker.IndexOf(source.Column);
            for (int r = 0; r < masked.Rows.Count; r++)
            {
                // Rows where either the original or the masked value is null add nothing.
                if (masked.Rows[r][sourceIndex] is { } original && masked.Masked.NewValues[r][position] is { } value)
                {
                    map.Add(TextNormalizer.Invariant(original), TextNormalizer.Invariant(value));
                }
            }
        }

        _textMaps[source] = map;
        return map;
    }

    /// <summary>Read the projected columns, the step's source.</summary>
    public async Task<List<object[]>> ReadAsync(
        TableName table, IReadOnlyList<string> columns, IReadOnlyList<string> orderBy, int? maxRows, CancellationToken cancellationToken)
    {
        var rows = new List<object[]>();
        // Every row is buffered in memory, and maxRows is passed on so the provider can limit the
        // read.
        await foreach (object[] row in Provider.ReadRowsAsync(
            Connection, Database.DatabaseName, table, columns, orderBy, maxRows, cancellationToken).ConfigureAwait(false))
        {
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The normalized anchor key of every anchor row, keyed by its
    /// normalized business key — how a shared child resolves the person of
    /// a row it never joins.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> GetAnchorKeysAsync(PersonLink link, CancellationToken cancellationToken)
    {
        if (_anchorKeys.TryGetValue(link.AnchorTable, out IReadOnlyDictionary<string, string>? cached))
        {
            return cached;
        }

        // Reads the whole anchor table, limited to the anchor and key columns and ordered by the
        // anchor column.
        List<object[]> rows = await ReadAsync(
            link.AnchorTable, [link.AnchorColumn, link.KeyColumn], [link.AnchorColumn], null, cancellationToken).ConfigureAwait(false);
        var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
        // Rows with a null in either column are skipped. TryAdd keeps the first key column value
        // for a repeated anchor value. Both sides are normalized and compared ordinally.
        foreach (object[] row in rows.Where(r => r[0] is not null && r[1] is not null))
        {
            dictionary.TryAdd(TextNormalizer.Invariant(row[0]), TextNormalizer.Invariant(row[1]));
        }

        _anchorKeys[link.AnchorTable] = dictionary;
        return dictionary;
    }
}
