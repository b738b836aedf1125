/*
 * Headless UI tests for the rules page and the settings page. Both store their values through
 * AppServices, so a second shell opened on the same services sees them. The rules test edits the
 * defaults of three rule types through the inspector's RuleDetailViewModel and checks that invalid
 * input leaves the stored default untouched. It then opens a new shell as a restart and resets one
 * rule. The settings test saves a batch size and blocklists, then checks that the tree marks a
 * blocked host and that a new settings view model loads the saved values.
 */
using Avalonia.Headless.XUnit;
using Garsato.Core.Profiles;
using Garsato.Desktop.ViewModels;
using Garsato.Storage.Settings;

namespace Garsato.Tests.Desktop;

public class RulesAndSettingsTests
{
    [AvaloniaFact]
    public async Task EditsRuleDefaultsAndKeepsThemAcrossARestart()
    {
        var services = ShellTests.Services();
        var (shell, _) = await ShellTests.OpenAsync(services);
        shell.ShowRulesCommand.Execute(null);
        var rules = Assert.IsType<RulesViewModel>(shell.Content);
        // The page lists one row for each RuleType value.
        Assert.Equal(Enum.GetValues<RuleType>().Length, rules.Rules.Count);
        // The built-in date shift moves dates by up to 30 days either way.
        Assert.Equal("± 30 days", rules.Rules.Single(r => r.Type == RuleType.DateShift).DefaultsText);

        // Selecting a rule places its detail editor in the inspector pane.
        rules.Selected = rules.Rules.Single(r => r.Type == RuleType.DateShift);
        var dateShift = Assert.IsType<RuleDetailViewModel>(rules.Inspector);
        dateShift.Days = "-3";
        await dateShift.SaveCommand.ExecuteAsync(null);
        // The text "-3" fails validation, so the stored default stays at 30, as the next check
        // shows.
        Assert.Equal("Days must be a whole number greater than 0.", dateShift.Error);
        Assert.Equal(30, shell.RuleDefaults.For(RuleType.DateShift).Days);
        dateShift.Days = "45";
        await dateShift.SaveCommand.ExecuteAsync(null);
        Assert.Equal("± 45 days", rules.Selected.DefaultsText);

        rules.Selected = rules.Rules.Single(r => r.Type == RuleType.Pattern);
        var pattern = Assert.IsType<RuleDetailViewModel>(rules.Inspector);
        // As a C# literal this is the three characters AB and a backslash, and a pattern that ends
        // in a lone backslash is rejected.
        pattern.Pattern = "AB\\";
        await pattern.SaveCommand.ExecuteAsync(null);
        Assert.Contains("ends with '\\'", pattern.Error);

        rules.Selected = rules.Rules.Single(r => r.Type == RuleType.RedactText);
        var redact = Assert.IsType<RuleDetailViewModel>(rules.Inspector);
        Assert.True(redact.RedactText.Email);
        Assert.False(redact.RedactText.IpAddress);
        redact.RedactText.IpAddress = true;
        redact.RedactText.UseTags = true;
        // Unchecking one term list leaves de-health as the only list saved, as the check after the
        // restart shows.
        redact.RedactText.TermLists.Single(l => l.Name == "de-religion").IsChecked = false;
        // Own terms are entered one per line and saved as a list of two entries.
        redact.RedactText.OwnTerms = "diagnose*\n*arzt*";
        redact.RedactText.Marker = "[removed]";
        await redact.SaveCommand.ExecuteAsync(null);
        Assert.Null(redact.Error);

        // A second shell on the same services acts as a restart, so these checks read stored
        // values, not the editor's state.
        var (restarted, _) = await ShellTests.OpenAsync(services);
        var kept = restarted.RuleDefaults.For(RuleType.RedactText);
        Assert.Equal(45, restarted.RuleDefaults.For(RuleType.DateShift).Days);
        Assert.True(kept.Detectors!.Value.HasFlag(TextDetectors.IpAddress));
        Assert.Equal((TextReplacement.Tags, "[removed]"), (kept.Replacement!.Value, kept.SensitiveMarker));
        Assert.Equal(["de-health"], kept.SensitiveLists!);
        Assert.Equal(["diagnose*", "*arzt*"], kept.SensitiveTerms!);

        restarted.ShowRulesCommand.Execute(null);
        var again = (RulesViewModel)restarted.Content!;
        again.Selected = again.Rules.Single(r => r.Type == RuleType.DateShift);
        // Reset puts the date shift back to its built-in 30 days and refreshes the row's text.
        await ((RuleDetailViewModel)again.Inspector!).ResetCommand.ExecuteAsync(null);
        Assert.Equal(30, restarted.RuleDefaults.For(RuleType.DateShift).Days);
        Assert.Equal("± 30 days", again.Selected.DefaultsText);
    }

    [AvaloniaFact]
    public async Task SavesSettingsAndMarksBlockedServers()
    {
        var services = ShellTests.Services();
        await ShellTests.RegisterAsync(services, "Alpha");
        var (shell, _) = await ShellTests.OpenAsync(services);
        shell.ShowSettingsCommand.Execute(null);
        var settings = Assert.IsType<SettingsViewModel>(shell.Content);
        // The settings load after the page opens, so the test polls until the default of 5000
        // appears.
        await DesktopFixture.Until(() => settings.BatchSize == "5000");

        // Zero lies outside the allowed range of 1 to 1,000,000, so nothing is saved.
        settings.BatchSize = "0";
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Batch size must be a number between 1 and 1,000,000.", settings.StatusText);

        settings.BatchSize = "250";
        settings.BlockedServers = "localhost";
        // Entered comma-separated, and shown again one per line after reloading.
        settings.BlockedDatabases = "hr_prod, sales";
        settings.AllowProdNames = true;
        settings.DefaultLocale = "de";
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Saved.", settings.StatusText);
        // Alpha was registered with host localhost, so once that host is blocked its node gives
        // this reason.
        Assert.Equal("Host 'localhost' is on the production blocklist.", Assert.Single(shell.Nodes).BlockedReason);

        // A new view model reads the stored values rather than sharing the first one's fields.
        var reopened = new SettingsViewModel(services, shell);
        await DesktopFixture.Until(() => reopened.BatchSize == "250");
        Assert.Equal(("hr_prod" + Environment.NewLine + "sales", true, "de"), (reopened.BlockedDatabases, reopened.AllowProdNames, reopened.DefaultLocale));
        Assert.Equal(["localhost"], await services.Settings.GetListAsync(KnownSettings.BlockedServers));
    }
}
