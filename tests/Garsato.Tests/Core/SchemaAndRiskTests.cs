/*
 * Tests the schema diff and JSON round trip, then group-size counting, risk verdicts and
 * quasi-identifier hints, reusing the table helpers from DocumentTests.
 */
using Garsato.Core.Risk;
using Garsato.Core.Schema;
using static Garsato.Tests.Core.DocumentTests;

namespace Garsato.Tests.Core;

public class SchemaAndRiskTests
{
    [Fact]
    public void ComparesSchemasAndRoundTripsThem()
    {
        var before = new DatabaseSchema("Hr", [Table(Worker, Column("Id", 1, "int", pk: true), Column("Name", 2), Column("Old", 3)),
            Table(new TableName("dbo", "Gone"), Column("Id", 1, "int"))]);
        var after = new DatabaseSchema("Hr", [Table(Worker, Column("Id", 1, "int", pk: true), Column("Name", 2, "varchar"), Column("New", 3)),
            Table(new TableName("hr", "Added"), Column("Id", 1, "int"))]);

        var changes = SchemaDiff.Compare(before, after);
        // Changes come as text in this exact order; a changed column shows its old and new type
        // and nullability.
        Assert.Equal(
        [
            "TableRemoved dbo.Gone",
            "ColumnChanged dbo.Worker.Name (nvarchar(100) null → varchar null)",
            "ColumnAdded dbo.Worker.New (nvarchar(100) null)",
            "ColumnRemoved dbo.Worker.Old",
            "TableAdded hr.Added",
        ], changes.Select(c => c.ToString()));
        Assert.Empty(SchemaDiff.Compare(after, after));

        var json = SchemaJson.Serialize(after);
        var back = SchemaJson.Deserialize(json);
        Assert.Equal(json, SchemaJson.Serialize(back));
        // The hash ignores the row count estimate, so only a change of structure changes it.
        Assert.Equal(SchemaJson.Hash(after), SchemaJson.Hash(after with { Tables = [.. after.Tables.Select(t => t with { RowCountEstimate = 99 })] }));
        Assert.NotEqual(SchemaJson.Hash(before), SchemaJson.Hash(after));
    }

    [Fact]
    public void CountsGroupSizesAndGivesVerdicts()
    {
        var counter = new GroupCounter(3);
        // "Graz ", "graz" and "GRAZ" count as one group, so the five rows form groups of three and
        // two.
        foreach (var (city, born) in new[] { ("Graz ", 1980), ("graz", 1980), ("GRAZ", 1980), ("Wien", 1980), ("Wien", 1980) })
            counter.Add([city, new DateTime(born, 6, 1)]);
        var sizes = counter.Result();
        Assert.Equal(new GroupSizes(5, 2, 2, 1, 2, 3), sizes);
        Assert.True(sizes.BelowMinimum);
        Assert.False(sizes.HasUniqueRows);

        QuasiIdentifierColumn[] columns = [new("City", "city", "Keep", true)];
        var unique = new TableRisk("dbo.A", columns, new GroupSizes(3, 3, 1, 3, 3, 5));
        var small = new TableRisk("dbo.B", columns, sizes);
        var fine = new TableRisk("dbo.C", columns, new GroupSizes(10, 1, 10, 0, 0, 5));
        var kept = new TableRisk("dbo.D", columns, null, TableRisk.KeptTable);
        var unreadable = new TableRisk("dbo.E", columns, null, TableRisk.ReadErrorPrefix + "timeout");

        // One table with unique rows gives High; small groups or an unreadable table give Medium;
        // kept tables alone are not measured.
        Assert.Equal(RiskVerdict.High, RiskVerdicts.Of([fine, unique, small]));
        Assert.Equal(RiskVerdict.Medium, RiskVerdicts.Of([fine, small]));
        Assert.Equal(RiskVerdict.Medium, RiskVerdicts.Of([fine, unreadable]));
        // A kept table next to a fine one does not raise the verdict.
        Assert.Equal(RiskVerdict.Low, RiskVerdicts.Of([fine, kept]));
        Assert.Equal(RiskVerdict.NotMeasured, RiskVerdicts.Of([kept]));
        // A table whose quasi-identifiers were all replaced had nothing counted.
        Assert.Equal(RiskVerdict.NotMeasured, RiskVerdicts.Of([new TableRisk("dbo.F", columns, null, TableRisk.AllReplaced)]));
        Assert.StartsWith("Residual risk: HIGH", RiskVerdicts.Summary(RiskVerdict.High));

        // The hint comes from the column name regardless of prefix or case; unrelated names give
        // null.
        Assert.Equal("city", QuasiIdentifiers.Hint("Employee_City"));
        Assert.Equal("birth date", QuasiIdentifiers.Hint("DateOfBirth"));
        Assert.Null(QuasiIdentifiers.Hint("Policy"));
        // A rule with QuasiIdentifier false overrides the hint taken from the name.
        Assert.False(QuasiIdentifiers.Is("City", new Garsato.Core.Profiles.ColumnRule("City") { QuasiIdentifier = false }));
    }
}
