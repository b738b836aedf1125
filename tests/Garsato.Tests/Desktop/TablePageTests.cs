/*
 * Drives the table page of the desktop app through a headless Avalonia session against a real test
 * database. Each test opens hr.worker through the shell, changes column, inspector and data-tab
 * state on the view models, and then reads the profile back from the explorer's database node to
 * see what was written. The page writes to the profile as each property is set, so the asserts
 * come straight after the setter with no save step. Tests that use the inspectors also cover
 * encryption key storage, previews, and copying a table's rules to twin databases.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop.ViewModels;
using static Garsato.Tests.Desktop.DesktopFixture;

namespace Garsato.Tests.Desktop;

public class TablePageTests
{
    private static readonly TableName Worker = new("hr", "worker");

    /// <summary>
    /// Adds hr.contact to the engine schema so that an e-mail column exists in a second table;
    /// ApplyToAll and ClearCount in EditsAColumnInItsInspector depend on it.
    /// </summary>
    private const string Schema = Engine.EngineWorkspace.Schema + """
        CREATE TABLE hr.contact (id int PRIMARY KEY, email text, phone text);
        INSERT INTO hr.contact VALUES (1, 'x@y.ba', '061 222 333');
        """;

    /// <summary>
    /// Builds a fresh fixture, opens its database, and asks the shell to open hr.worker, optionally
    /// with one column selected. Opening is asynchronous, so it waits until the shell's content
    /// becomes the table page before casting it.
    /// </summary>
    private static async Task<(DesktopFixture Fixture, TableColumnsViewModel Page)> OpenWorkerAsync(string? column = null)
    {
        var fixture = await CreateAsync(Schema);
        await fixture.OpenDatabaseAsync();
        fixture.Shell.OpenTable(await fixture.DatabaseNodeAsync(), Worker, column);
        await Until(() => fixture.Shell.Content is TableColumnsViewModel);
        return (fixture, (TableColumnsViewModel)fixture.Shell.Content!);
    }

    /// <summary>
    /// Looks up the profile again on every call through the explorer's database node for the
    /// fixture's database, so each assert sees the document's current state rather than an earlier
    /// copy.
    /// </summary>
    private static Profile Profile(DesktopFixture fixture) => fixture.Shell.Nodes[0].Children
        .OfType<Garsato.Desktop.ViewModels.Explorer.DatabaseNodeViewModel>().Single(d => d.Name == fixture.Database.Name).Document!.Profile;

    [AvaloniaFact]
    public async Task SetsColumnRulesOnTheTablePage()
    {
        var (fixture, page) = await OpenWorkerAsync();
        var email = page.Columns.Single(c => c.Name == "email");
        Assert.Equal(("character varying(100)", "null", false, true), (email.TypeText, email.Nullability, email.IsChecked, email.LooksPersonal));
        Assert.True(page.Columns.Single(c => c.Name == "id").IsLocked);

        // Ticking a column writes its default rule into the profile at once, and the first ticked
        // column moves the table to Anonymized.
        email.IsChecked = true;
        Assert.Equal(RuleType.FakeEmail, Profile(fixture).FindTable(Worker)!.FindColumn("email")!.Rule!.Type);
        Assert.Equal(TableClassification.Anonymized, Profile(fixture).FindTable(Worker)!.Classification);
        // Switching to PartialMask fills in the rule's default settings, which here keep the first
        // two characters.
        email.RuleType = RuleType.PartialMask;
        Assert.Equal(2, Profile(fixture).FindTable(Worker)!.FindColumn("email")!.Rule!.KeepStart);
        // Unticking leaves the column unchanged in the profile; ApplySuggestedRules below treats
        // that as a decision made by hand.
        email.IsChecked = false;
        Assert.False(Profile(fixture).FindTable(Worker)!.FindColumn("email")!.IsChanged);

        page.ApplySuggestedRulesCommand.Execute(null);
        // The e-mail column was left unchanged by hand, so it keeps that decision.
        Assert.Equal([("first_name", RuleType.PersonFirstName), ("last_name", RuleType.PersonLastName), ("phone", RuleType.FakePhone), ("salary", RuleType.NumericNoise), ("note", RuleType.RedactText)],
            Profile(fixture).FindTable(Worker)!.Columns.Where(c => c.IsChanged).Select(c => (c.Column, c.Rule!.Type)));

        // NextTable moves to the following table, hr.audit_log. Back from there returns to the
        // database detail page, not to hr.worker.
        page.NextTableCommand.Execute(null);
        await Until(() => fixture.Shell.Content is TableColumnsViewModel { Title: "hr.audit_log" });
        ((TableColumnsViewModel)fixture.Shell.Content!).BackCommand.Execute(null);
        Assert.IsType<DatabaseDetailViewModel>(fixture.Shell.Content);
        // The page that was left no longer follows the profile.
        var label = page.ClassificationLabel;
        (await fixture.DatabaseNodeAsync()).Document!.UpdateTable(Worker, t => t with { Classification = TableClassification.Cleared });
        Assert.Equal(label, page.ClassificationLabel);
    }

    [AvaloniaFact]
    public async Task ShowsTheTablesRows()
    {
        var (_, page) = await OpenWorkerAsync();
        // Tab 1 is the data tab. Its rows load asynchronously, so the test waits for IsLoaded
        // before counting the three worker rows.
        page.SelectedTab = 1;
        await Until(() => page.Data.IsLoaded);
        Assert.Equal(3, page.Data.Rows.Count);
        Assert.Contains("first_name", page.Data.ColumnNames);
        Assert.Equal(100, page.Data.RowLimit);
    }

    [AvaloniaFact]
    public async Task InspectsATableAndAppliesItToTheSameTableElsewhere()
    {
        var (fixture, page) = await OpenWorkerAsync();
        // With no column selected, the page's inspector is the table inspector.
        var inspector = Assert.IsType<TableInspectorViewModel>(page.Inspector);
        inspector.Row.ChosenLabel = ClassificationLabels.Anonymize;
        page.Columns.Single(c => c.Name == "email").IsChecked = true;
        inspector.AllowlistColumn = "email";
        // The comma-separated text is split and trimmed into two allowlist values, and these are
        // stored in the profile at once.
        inspector.AllowlistValues = "admin@firma.ba, svc@firma.ba";
        Assert.Equal(["admin@firma.ba", "svc@firma.ba"], Profile(fixture).FindTable(Worker)!.Allowlist!.Values);

        // A second database with the same schema appears on the server. The explorer's server node
        // is reset and reloaded so that the search below can see it.
        var twin = await Garsato.Tests.PostgreSql.TestDatabase.CreateAsync(Schema);
        await fixture.Shell.Nodes[0].EnsureLoadedAsync();
        fixture.Shell.Nodes[0].Reset();
        await fixture.Shell.Nodes[0].EnsureLoadedAsync();
        await inspector.FindSameTablesCommand.ExecuteAsync(null);
        var match = Assert.Single(inspector.SameTables, m => m.Database.Name == twin.Name);
        // Tables with the same columns start ticked.
        Assert.True(match is { IsIdentical: true, IsSelected: true });
        // Other tests' databases on the server hold the same table; only the twin receives it.
        foreach (var other in inspector.SameTables.Where(m => m != match && m.IsSelected))
            other.ToggleCommand.Execute(null);
        // Only the twin is still ticked, so the status counts one database.
        await inspector.ApplyToSameTablesCommand.ExecuteAsync(null);
        Assert.Equal("Applied to 1 database.", inspector.SameTablesStatus);
        var copied = match.Database.Document!.Profile.FindTable(Worker)!;
        Assert.Equal(RuleType.FakeEmail, copied.FindColumn("email")!.Rule!.Type);
        Assert.Equal("email", copied.Allowlist!.Column);
    }

    [AvaloniaFact]
    public async Task EditsAColumnInItsInspector()
    {
        // Opening with "email" selects that column, so the page shows the column inspector instead
        // of the table inspector.
        var (fixture, page) = await OpenWorkerAsync("email");
        var email = page.SelectedColumn!;
        email.IsChecked = true;
        var inspector = Assert.IsType<ColumnInspectorViewModel>(page.Inspector);

        inspector.IsEncrypted = true;
        inspector.Mode = AesMode.Gcm;
        // The expected value takes its key name from the inspector. The comparison therefore
        // checks that the profile holds the inspector's key name with GCM mode; the constructor
        // argument shows the name pattern, which is the database name without its first eight
        // characters followed by "-email-key".
        Assert.Equal(new ColumnEncryption("garsato_" + fixture.Database.Name[8..] + "-email-key") { Mode = AesMode.Gcm } with { Key = inspector.KeyName },
            Profile(fixture).FindTable(Worker)!.FindColumn("email")!.Encryption);
        // A value that is not Base64 is rejected with a status message before anything is stored.
        inspector.KeyValue = "not base64";
        await inspector.SaveKeyCommand.ExecuteAsync(null);
        Assert.StartsWith("The key must be Base64", inspector.StatusText);
        // Any well-formed 16-byte Base64 value gets past the format check. The status then
        // mentions environment variables.
        inspector.KeyValue = Convert.ToBase64String(new byte[16]);
        await inspector.SaveKeyCommand.ExecuteAsync(null);
        Assert.Contains("environment variables", inspector.StatusText);
        // Encryption is turned off again so that the preview below shows the masking rule's
        // output.
        inspector.IsEncrypted = false;

        // The preview reads one row and runs the FakeEmail rule on it: the original e-mail goes in
        // and an @example.com address comes out.
        await inspector.PreviewCommand.ExecuteAsync(null);
        var preview = Assert.Single(inspector.Preview);
        Assert.Equal("marko@firma.ba", preview.Values[0].Before);
        Assert.EndsWith("@example.com", preview.Values[0].After);

        // Remembering the choice adds a rule in the profile for every column named "email", and
        // that rule enables ApplyToAll.
        inspector.IsRemembered = true;
        Assert.Equal(RuleType.FakeEmail, Profile(fixture).FindColumnNameRule("email")!.Rule.Type);
        Assert.True(inspector.CanApplyToAll);
        // ApplyToAll also sets hr.contact.email. ClearCount is 2 because two columns now carry the
        // rule: hr.worker.email and hr.contact.email.
        await inspector.ApplyToAllCommand.ExecuteAsync(null);
        Assert.Equal(RuleType.FakeEmail, Profile(fixture).FindTable(new("hr", "contact"))!.FindColumn("email")!.Rule!.Type);
        Assert.Equal(2, inspector.ClearCount);
        // Clear resets both columns and removes the name rule.
        await inspector.ClearCommand.ExecuteAsync(null);
        Assert.False(Profile(fixture).FindTable(new("hr", "contact"))!.FindColumn("email")!.IsChanged);
        Assert.Null(Profile(fixture).FindColumnNameRule("email"));

        var phone = page.Columns.Single(c => c.Name == "phone");
        phone.IsChecked = true;
        // A Pattern rule with no 'pattern' setting is stored without complaint, but the preview
        // fails and reports the column and the missing setting.
        phone.RuleType = RuleType.Pattern;
        page.SelectedColumn = phone;
        var phoneInspector = Assert.IsType<ColumnInspectorViewModel>(page.Inspector);
        await phoneInspector.PreviewCommand.ExecuteAsync(null);
        Assert.Equal("Preview failed: hr.worker.phone: Pattern needs a 'pattern'.", phoneInspector.StatusText);
    }
}
