namespace Garsato.Workflow;
using System.Data.Common;
using Garsato.Core.Profiles;
using Garsato.Core.Risk;
using Garsato.Core.Schema;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;

/// <summary>
/// Measures what is still re-identifiable after an anonymisation has been applied — the thing a
/// user cannot otherwise see.
/// </summary>
/// <remarks>
/// <para>It reads the anonymised tables through the plan's connection, read-only; nothing is
/// written.</para>
/// </remarks>
public static class ResidualRiskAnalyzer {

    /// <summary>The quasi-identifier columns of one table, against its profile.</summary>
    /// <remarks>Being a quasi-identifier and being encrypted are not exclusive: an encrypted column
    /// is still listed, it is only not measured.</remarks>
    public static IReadOnlyList<QuasiIdentifierColumn> QuasiIdentifierColumns(
        TableInfo table, TableProfile? profile) {
        ArgumentNullException.ThrowIfNull(table);

        var columns = new List<QuasiIdentifierColumn>();
        foreach (var column in table.Columns) {
            var columnRule = profile?.FindColumn(column.Name);
            // A column counts when its name or its profile rule marks it; a missing profile leaves
            // only the name test.
            if (!QuasiIdentifiers.Is(column.Name, columnRule)) continue;

            columns.Add(new QuasiIdentifierColumn(
                Name: column.Name,
                Kind: QuasiIdentifiers.Hint(column.Name) ?? "marked in profile",
                Rule: (columnRule?.Rule?.Type).GetValueOrDefault().ToString(),
                Measured: column.AlwaysEncrypted is null
                          && QuasiIdentifiers.IsMeasured(columnRule?.Rule)));
        }
        return columns;
    }

    /// <summary>
    /// Analyses every anonymised table of the given set, and names every table the plan kept
    /// unchanged that nevertheless carries quasi-identifiers.
    /// </summary>
    public static async Task<IReadOnlyList<TableRisk>> AnalyzeAsync(
        DatabasePlan plan, IReadOnlySet<TableName> tables,
        IDatabaseProvider provider, int minGroupSize,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(provider);

        var risks = new List<TableRisk>();
        var connection = plan.Connection;
        // Without a connection nothing can be read, and the empty list is returned before even the
        // unchanged tables are looked at.
        if (connection is null) return risks;

        // Only the anonymised tables in the requested set are measured; steps of other kinds are
        // ignored.
        foreach (var step in plan.Steps.OfType<AnonymizeStep>().Where(s => tables.Contains(s.Table.Name))) {
            var columns = QuasiIdentifierColumns(step.Table, step.TableProfile);
            // A table with no quasi-identifier cannot be re-identified through value combinations,
            // so it gives no entry at all.
            if (columns.Count == 0) continue;

            risks.Add(await MeasureAsync(
                step.Table.Name, columns, connection, plan.DatabaseName,
                provider, minGroupSize, cancellationToken));
        }

        // A table kept unchanged may still hold a column that identifies someone, so it is named
        // rather than trusted: the finding is what lets the profile be fixed.
        var schema = plan.Schema;
        if (schema is not null)
            foreach (var table in schema.Tables) {
                var profile = plan.Profile.FindTable(table.Name);
                // A table without a profile counts as Unclassified, and it is named here only if that
                // classification means kept unchanged.
                if (!(profile?.Classification ?? TableClassification.Unclassified).IsUnchanged()) continue;

                var columns = QuasiIdentifierColumns(table, profile);
                if (columns is { Count: > 0 })
                    risks.Add(new TableRisk(
                        Table: table.Name.ToString(),
                        Columns: columns,
                        Sizes: null,
                        NotMeasured: "table kept unchanged"));
            }

        return risks;
    }

    /// <remarks>Only the measured quasi-identifier columns are read, and nothing is written.</remarks>
    private static async Task<TableRisk> MeasureAsync(
        TableName table, IReadOnlyList<QuasiIdentifierColumn> columns,
        ServerConnection connection, string database,
        IDatabaseProvider provider, int minGroupSize, CancellationToken cancellationToken) {

        // Encrypted columns and those whose rule replaces the value are left out of the read;
        // counting them would only measure the replacement.
        var names = columns.Where(c => c.Measured).Select(c => c.Name).ToList();
        // When every quasi-identifier column is excluded there is nothing to group, so the table
        // is reported as skipped instead of being read.
        if (names.Count == 0)
            return new TableRisk(
                Table: table.ToString(),
                Columns: columns,
                Sizes: null,
                NotMeasured: "every quasi-identifier was replaced");

        var counter = new GroupCounter(minGroupSize);
        try {
            await foreach (var row in provider.ReadRowsAsync(
                               connection, database, table, names, [], null, cancellationToken))
                counter.Add(row);
        }
        catch (DbException ex) {
            return new TableRisk(
                Table: table.ToString(),
                Columns: columns,
                Sizes: null,
                NotMeasured: $"could not be read: {ex.Message}");
        }

        return new TableRisk(
            Table: table.ToString(),
            Columns: columns,
            Sizes: counter.Result(),
            NotMeasured: null);
    }
}
