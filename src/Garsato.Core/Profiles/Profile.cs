using System;
using System.Collections.Generic;
using System.Linq;
using Garsato.Core.Schema;

namespace Garsato.Core.Profiles;

/// <summary>
/// The persons a profile anonymises: a named person set, the table that anchors it and the
/// column that keys each person.
/// </summary>
public sealed record PersonSource(string PersonSet, TableName AnchorTable, string KeyColumn);

/// <summary>
/// The table layout a named profile anonymises: its person source, the tables it anonymises and
/// their columns, the free-text references to scan, and the rules applied by column name.
/// </summary>
public sealed record Profile
{
    /// <summary>The current profile document version.</summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// Defaults to the current version, so a profile built in code never carries an older version
    /// number.
    /// </summary>
    public int ProfileVersion { get; init; } = CurrentVersion;
    public required string Name { get; init; }
    public required ProfileTarget Target { get; init; }
    public ProfileSettings Settings { get; init; } = new();
    public PersonSource? PersonSource { get; init; }
    public IReadOnlyList<TableProfile> Tables { get; init; } = Array.Empty<TableProfile>();
    public IReadOnlyList<TextReference> TextReferences { get; init; } = Array.Empty<TextReference>();
    public IReadOnlyList<ColumnNameRule> ColumnNameRules { get; init; } = Array.Empty<ColumnNameRule>();

    /// <summary>
    /// Table names compare by record equality here, not by the case-insensitive rule columns use.
    /// </summary>
    public TableProfile? FindTable(TableName table) => Tables.FirstOrDefault(t => t.Table == table);

    /// <summary>
    /// Lookup ignores case and returns the first match, so with case-variant duplicates only the
    /// earliest is ever seen.
    /// </summary>
    public ColumnNameRule? FindColumnNameRule(string column) =>
        ColumnNameRules.FirstOrDefault(r => string.Equals(r.Column, column, StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns a copy with the column-name rule for <paramref name="column"/> replaced
    /// (case-insensitive), or removed when <paramref name="rule"/> is <c>null</c>, keeping the rules
    /// ordered by column.</summary>
    public Profile WithColumnNameRule(string column, RuleDefinition? rule)
    {
        // Whitespace is rejected because such a column would match no real column yet still be
        // stored and sorted as a rule.
        ArgumentException.ThrowIfNullOrWhiteSpace(column);
        // Every rule whose column matches case-insensitively is dropped, so duplicates differing
        // only in case collapse into the new single rule.
        var rules = ColumnNameRules
            .Where(r => !string.Equals(r.Column, column, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // With a null rule nothing is re-added, which is how a rule is removed.
        if (rule is not null)
            rules.Add(new ColumnNameRule(column, rule));
        // The rule keeps the caller's casing of the column, so replacing "email" with "Email"
        // renames the entry as well as swapping its rule.
        return this with { ColumnNameRules = [.. rules.OrderBy(r => r.Column, StringComparer.OrdinalIgnoreCase)] };
    }

    /// <summary>Returns a copy with <paramref name="table"/> added or replaced (matched by table),
    /// keeping the tables ordered by table name.</summary>
    public Profile WithTable(TableProfile table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Replacing rather than adding keeps at most one entry per table, and the sort keeps the
        // list order stable whatever order edits are made in.
        var tables = Tables.Where(t => t.Table != table.Table).Append(table).OrderBy(t => t.Table).ToList();
        return this with { Tables = tables };
    }
}

/// <summary>The database a profile applies to.</summary>
public sealed record ProfileTarget(string Server, string Database);

/// <summary>Tuning a profile carries, so every consumer applies the same batch size and
/// trigger handling.</summary>
public sealed record ProfileSettings
{
    /// <summary>The batch size.</summary>
    public int BatchSize { get; init; } = 5_000;

    /// <summary>Whether the destination triggers are disabled while the load runs.</summary>
    public bool DisableTriggers { get; init; } = true;
}
