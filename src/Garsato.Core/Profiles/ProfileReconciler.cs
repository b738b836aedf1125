using Garsato.Core.Schema;

namespace Garsato.Core.Profiles;

/// <summary>
/// Two-way reconciliation between a stored <see cref="Profile"/> and the introspected <see cref="DatabaseSchema"/>: what the
/// profile asks for but the live database no longer has, what the database has but the profile doesn't describe yet, and which
/// column-name rules apply to tables that haven't been reviewed.
/// </summary>
public static class ProfileReconciler
{
    /// <summary>Seeds a brand-new profile from the schema itself: every table appears, none is classified yet.</summary>
    public static Profile CreateFromSchema(string name, string server, DatabaseSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        Profile profile = new Profile()
        {
            Name = name,
            Target = new ProfileTarget(server, schema.DatabaseName),
            Tables = [.. schema.Tables.Select(t => new TableProfile() { Table = t.Name })],
        };

        return profile;
    }

    /// <summary>Computes the reconciliation delta and the profile that results from applying it.</summary>
    public static ProfileReconciliation Reconcile(Profile profile, DatabaseSchema schema)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(schema);

        List<TableName> newTables = [];
        List<TableName> missingTables = [];
        List<ColumnRef> newColumns = [];
        List<ColumnRef> missingColumns = [];
        List<ColumnRef> columnNameMatches = [];

        List<TableProfile> tables = [];
        // Tables are visited in the profile's order here, and the final list is re-sorted by name
        // below, so insertion order carries no meaning.
        foreach (TableProfile declared in profile.Tables)
        {
            TableInfo? info = schema.FindTable(declared.Table);
            if (info is null)
            {
                // A declared table gone from the live database is kept unchanged in the result, so
                // its classification and rules survive a temporary drop or rename.
                missingTables.Add(declared.Table);
                tables.Add(declared);
                continue;
            }

            TableProfile reconciled = ReconcileColumns(declared, info, newColumns, missingColumns);
            tables.Add(ApplyColumnNameRules(profile.ColumnNameRules, reconciled, info, columnNameMatches));
        }

        // Only live tables the profile never declared get a fresh entry; name-rules may classify
        // them straight away.
        foreach (TableInfo info in schema.Tables.Where(t => profile.FindTable(t.Name) is null))
        {
            newTables.Add(info.Name);
            tables.Add(ApplyColumnNameRules(profile.ColumnNameRules, new TableProfile() { Table = info.Name }, info, columnNameMatches));
        }

        // Runs after the table loop, so the same column can be reported both here and by
        // ReconcileColumns; the Distinct below collapses those duplicates.
        CheckReferences(profile, schema, missingColumns);

        // Sorting by table name keeps the saved profile stable between runs whatever order the
        // schema lists its tables in.
        Profile reconciledProfile = profile with { Tables = [.. tables.OrderBy(t => t.Table)] };

        return new ProfileReconciliation(reconciledProfile, newTables, missingTables, newColumns,
            [.. missingColumns.Distinct()], columnNameMatches);
    }

    // Applies the profile's column-name rules to one live table; the table only changes when at least one rule matched.
    private static TableProfile ApplyColumnNameRules(IReadOnlyList<ColumnNameRule> rules, TableProfile table, TableInfo info, List<ColumnRef> applied)
    {
        // An Unchanged or Cleared table is a confirmation, never overridden by a name-rule.
        if (rules.Count == 0 || table.Classification is TableClassification.Unchanged or TableClassification.Cleared)
        {
            return table;
        }

        List<ColumnRule> merged = [];
        int before = applied.Count;
        // Every live column is listed, in the live table's order, keeping whatever rule the table already declares for it.
        foreach (ColumnInfo column in info.Columns.OrderBy(c => c.Ordinal))
        {
            ColumnRule columnRule = table.FindColumn(column.Name) ?? new ColumnRule(column.Name);

            RuleDefinition? matched = rules
                .FirstOrDefault(r => string.Equals(r.Column, column.Name, StringComparison.OrdinalIgnoreCase))?.Rule;

            // Key, identity and computed columns are never rewritten by a name-rule, and a
            // reviewed column keeps its own rule; a matched rule of type Keep counts as no match.
            if (!columnRule.IsReviewed && matched is not null && matched.Type != RuleType.Keep && !column.IsPrimaryKey && !column.IsForeignKey && !column.IsIdentity && !column.IsComputed)
            {
                columnRule = columnRule with { Rule = matched };
                applied.Add(new ColumnRef(table.Table, column.Name));
            }

            merged.Add(columnRule);
        }

        // Nothing matched, so the original table is returned untouched and its classification is
        // not forced to Anonymize.
        if (applied.Count == before)
        {
            return table;
        }

        // Anything declared here but gone from the live table (renamed/dropped) stays as-is, to be reported as a missing column
        // separately - never silently dropped.
        merged.AddRange(table.Columns.Where(c => info.FindColumn(c.Column) is null));

        return table with { Classification = TableClassification.Anonymized, Columns = merged };
    }

    private static TableProfile ReconcileColumns(TableProfile table, TableInfo info, List<ColumnRef> newColumns, List<ColumnRef> missingColumns)
    {
        // Missing columns are reported for every classification, before the Anonymize check below.
        foreach (ColumnRule column in table.Columns.Where(c => info.FindColumn(c.Column) is null))
        {
            missingColumns.Add(new ColumnRef(table.Table, column.Column));
        }

        // Only an anonymized table lists its columns individually; columns new to the live table join it without a rule yet.
        if (table.Classification != TableClassification.Anonymized)
        {
            return table;
        }

        List<ColumnRule> added = info.Columns.Where(c => table.FindColumn(c.Name) is null).Select(c => new ColumnRule(c.Name)).ToList();
        newColumns.AddRange(added.Select(c => new ColumnRef(table.Table, c.Column)));

        if (added.Count == 0)
        {
            return table;
        }

        // Declared and new columns are ordered by live ordinal; declared columns absent from the
        // live table sort last via int.MaxValue, keeping their relative order since OrderBy is
        // stable.
        List<ColumnRule> merged = table.Columns.Concat(added)
            .OrderBy(c => info.FindColumn(c.Column)?.Ordinal ?? int.MaxValue).ToList();

        return table with { Columns = merged };
    }

    private static void CheckReferences(Profile profile, DatabaseSchema schema, List<ColumnRef> missingColumns)
    {
        // A missing table is skipped here because it is already reported as a missing table, not
        // as a missing column.
        void Require(TableName table, string column)
        {
            TableInfo? info = schema.FindTable(table);
            if (info is not null && info.FindColumn(column) is null)
            {
                missingColumns.Add(new ColumnRef(table, column));
            }
        }

        if (profile.PersonSource is { } person)
        {
            Require(person.AnchorTable, person.KeyColumn);
        }

        foreach (TableProfile table in profile.Tables.Where(t => t.Allowlist is not null))
        {
            Require(table.Table, table.Allowlist!.Column);
        }
    }
}
