/*
 * Turns the rows of one anonymize step into masked values, using one ColumnMasker for each planned
 * column. The constructor builds the read projection: primary-key columns first, then each planned
 * column and its groupBy column, then the person link column and the allowlist column, each added
 * once. Mask then marks allowlisted rows, resolves each row's person and fills a result grid whose
 * columns follow step.Columns rather than the read projection. Shuffle columns are permuted across
 * rows, and the other columns are masked value by value. Input rows must follow the ReadColumns
 * layout, which _index maps names into.
 */
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Engine.Planning;

namespace Garsato.Engine.Masking;

/// <summary>
/// Masks the result sets of one step and builds output values that are
/// aligned 1:1 with the order of each masked table's primary key.
/// </summary>
public sealed class StepMasker
{
    private readonly AnonymizeStep _step;
    private readonly MaskingKey _key;
    private readonly PersonMap? _persons;
    /// <summary>
    /// Case-insensitive, so a column named in two different cases is read only once.
    /// </summary>
    private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<string, string>? _anchorKeys;
    private readonly ColumnMasker[] _maskers;
    private readonly HashSet<string> _allowlist;

    public StepMasker(
        AnonymizeStep step,
        MaskingKey key,
        NameDictionary names,
        PersonMap? persons,
        IReadOnlyDictionary<string, string>? anchorKeys,
        Func<string, string?>? settings)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(names);

        _step = step;
        _key = key;
        _persons = persons;
        _anchorKeys = anchorKeys;

        var columns = new List<string>();
        // Skips names already added. With primary key Id, Name grouped by CompanyId, Email, and a
        // person link via CompanyId, the projection is [Id, Name, CompanyId, Email], and the
        // second CompanyId is dropped.
        void Add(string? column)
        {
            if (column is not null && !_index.ContainsKey(column))
            {
                _index[column] = columns.Count;
                columns.Add(column);
            }
        }

        // Primary key first: the masked rows are aligned to it.
        foreach (string column in step.Table.PrimaryKey?.Columns ?? [])
        {
            Add(column);
        }

        foreach (ColumnPlan column in step.Columns)
        {
            Add(column.Column.Name);
            Add(column.Rule.GroupBy);
        }

        // Uses the same choice FindPerson makes: the via column when there is one, otherwise the
        // key column.
        Add(step.Person?.ViaColumn ?? step.Person?.KeyColumn);
        Add(step.TableProfile.Allowlist?.Column);

        ReadColumns = columns;
        // A table without a primary key gets no ordering, so its rows come in whatever order the
        // provider returns.
        OrderBy = step.Table.PrimaryKey?.Columns ?? [];
        _allowlist = new HashSet<string>(step.TableProfile.Allowlist?.Values ?? [], StringComparer.OrdinalIgnoreCase);

        // Built after _allowlist is set, because CreateMasker passes the allowlist values to the
        // allowlist column's masker. The maskers are indexed like step.Columns.
        _maskers = step.Columns.Select(c => CreateMasker(c, names, settings)).ToArray();
    }

    /// <summary>The source columns to project, in source form.</summary>
    public IReadOnlyList<string> ReadColumns { get; }

    /// <summary>The columns the rows are read in order of.</summary>
    public IReadOnlyList<string> OrderBy { get; }

    /// <summary>The person of a row, while a person set is being masked.</summary>
    public PersonMap? Persons => _persons;

    public FakePerson? PersonOf(object?[] row) => FindPerson(row);

    /// <summary>
    /// The dictionary indexer throws for a column that is not in the projection.
    /// </summary>
    public int IndexOf(string column) => _index[column];

    /// <summary>
    /// column is a position in step.Columns, not in the read rows.
    /// </summary>
    public string Describe(int column, object? value) => _maskers[column].Describe(value);

    /// <summary>Mask the read rows.</summary>
    public MaskedRows Mask(IReadOnlyList<object?[]> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        string? allowlistColumn = _step.TableProfile.Allowlist?.Column;
        // A row is allowlisted only when its allowlist value is non-null and its normalized form
        // is in the set. Such rows keep their original value in every column, shuffled ones
        // included.
        bool[] allowlisted = rows
            .Select(r => allowlistColumn is not null
                && r[_index[allowlistColumn]] is { } value
                && _allowlist.Contains(TextNormalizer.Invariant(value)))
            .ToArray();
        FakePerson?[] persons = rows.Select(FindPerson).ToArray();
        object?[][] result = rows.Select(_ => new object?[_step.Columns.Count]).ToArray();
        (int Count, string? FirstMessage)[] errors = new (int, string?)[_step.Columns.Count];

        for (int c = 0; c < _step.Columns.Count; c++)
        {
            ColumnPlan plan = _step.Columns[c];
            int column = _index[plan.Column.Name];
            // A shuffle needs the whole column at once, so it skips the per-value masker.
            if (plan.Rule.Type == RuleType.Shuffle)
            {
                Shuffle(rows, allowlisted, result, c, column, plan);
                continue;
            }

            for (int r = 0; r < rows.Count; r++)
            {
                object? value = rows[r][column];
                if (allowlisted[r])
                {
                    result[r][c] = value;
                    continue;
                }

                // Only these three exception types are caught. The cell keeps its original value,
                // and errors[c] counts the failure and keeps the first message: three failures
                // give (3, first message). Any other exception aborts the whole Mask.
                try
                {
                    result[r][c] = _maskers[c].Mask(value, persons[r]);
                }
                catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or ArgumentException)
                {
                    result[r][c] = value;
                    errors[c] = (errors[c].Count + 1, errors[c].FirstMessage ?? exception.Message);
                }
            }
        }

        return new MaskedRows(result, allowlisted, errors);
    }

    /// <summary>
    /// Permute a column's values among all rows, or within each group of a
    /// <c>groupBy</c> column — the people within a company, say.
    /// </summary>
    private void Shuffle(IReadOnlyList<object?[]> rows, bool[] allowlisted, object?[][] result, int c, int column, ColumnPlan plan)
    {
        // Allowlisted rows are left out of the permutation, so their values stay in place.
        var rowsToShuffle = Enumerable.Range(0, rows.Count).Where(r => !allowlisted[r]).ToList();
        string? groupBy = plan.Rule.GroupBy;
        var groups = groupBy is null ? null : rowsToShuffle.Select(r => rows[r][_index[groupBy]]).ToList();
        IReadOnlyList<object?> shuffled = Shuffler.Shuffle(
            _key, $"{_step.Table.Name}.{plan.Column.Name}", rowsToShuffle.Select(r => rows[r][column]).ToList(), groups);

        // Originals are copied first, then the shuffled rows are overwritten, which leaves
        // allowlisted rows unchanged.
        for (int r = 0; r < rows.Count; r++)
        {
            result[r][c] = rows[r][column];
        }

        for (int i = 0; i < rowsToShuffle.Count; i++)
        {
            // shuffled[i] matches rowsToShuffle[i], because both lists were built in the same row
            // order.
            result[rowsToShuffle[i]][c] = shuffled[i];
        }
    }

    /// <summary>
    /// The person of a row: the row's own business key, or a parent's key
    /// read off the row's own column.
    /// </summary>
    private FakePerson? FindPerson(object?[] row)
    {
        PersonLink? link = _step.Person;
        if (link is null || _persons is null)
        {
            return null;
        }

        // A null key gives the row no person.
        object? key = row[_index[link.ViaColumn ?? link.KeyColumn]];
        if (key is null)
        {
            return null;
        }

        string normalized = TextNormalizer.Invariant(key);
        // An own-key link looks the person up directly. A via link first maps the row's value
        // through the anchor lookup, and a missing entry gives null.
        return link.ViaColumn is null
            ? _persons.Get(normalized)
            : _anchorKeys is not null && _anchorKeys.TryGetValue(normalized, out string? anchorKey)
                ? _persons.Get(anchorKey)
                : null;
    }

    private ColumnMasker CreateMasker(ColumnPlan column, NameDictionary names, Func<string, string?>? settings)
    {
        var context = new MaskingContext(
            _key, names, $"{_step.Table.Name}.{column.Column.Name}", column.Column.MaxLength,
            column.Column.IsNullable, settings, _step.Person?.PersonSet, column.Encryption, _persons);
        ColumnMasker masker = ColumnMasker.Create(column.Rule, context);
        // Only the masker of the allowlist column gets the allowlist values through Reserve.
        if (string.Equals(_step.TableProfile.Allowlist?.Column, column.Column.Name, StringComparison.OrdinalIgnoreCase))
        {
            masker.Reserve(_allowlist);
        }

        return masker;
    }
}
