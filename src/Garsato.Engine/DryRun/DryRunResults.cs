using System.Globalization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.DryRun;

/// <summary>How an anonymization run changed the previewed rows.</summary>
public sealed record RedactionStats(
    int Rows,
    int Scanned,
    int Changed,
    int ReplacedWhole,
    IReadOnlyDictionary<TextDetectors, int> Findings)
{
    /// <summary>A one-line, human-readable account of the scan.</summary>
    public string Describe(long tableRows)
    {
        // Rows at or above the table count reads as a full scan, e.g. 500 of 1200 gives "First 500
        // of 1,200 rows".
        var scope = Rows >= tableRows
            ? $"All {N(Rows)} rows"
            : $"First {N(Rows)} of {N(tableRows)} rows";

        var parts = new List<string>
        {
            $"{scope}: {N(Scanned)} values checked",
            $"{N(Changed)} change ({Percent(Changed)})",
        };

        // The replaced-whole part appears only when some value was replaced whole.
        if (ReplacedWhole > 0)
            parts.Add($"{N(ReplacedWhole)} replaced whole ({Percent(ReplacedWhole)})");

        // Findings are listed from most to fewest, after the fixed parts.
        parts.AddRange(Findings
            .OrderByDescending(f => f.Value)
            .Select(f => $"{f.Key} {N(f.Value)}"));

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Scanned of zero returns a fixed "0 %" instead of dividing by zero; otherwise one decimal,
    /// e.g. 25 of 400 gives "6.3 %".
    /// </summary>
    private string Percent(int count) =>
        Scanned == 0 ? "0 %" : string.Create(CultureInfo.InvariantCulture, $"{(double)count * 100 / Scanned:0.0} %");

    /// <summary>
    /// Invariant culture keeps the summary the same on every machine: 1234567 prints as
    /// "1,234,567".
    /// </summary>
    private static string N(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
}

/// <summary>One cell before and after the chosen profiles ran on it.</summary>
/// <param name="Allowlisted">The value matched a pattern the profile spares.</param>
public sealed record ValueChange(string Before, string After, bool Allowlisted = false);

/// <summary>A person set, described without resolving any of its keys.</summary>
public sealed record PersonSetSummary(
    string Name,
    string? IdentitySource,
    int Persons,
    IReadOnlyList<PersonSetUsage> Databases,
    IReadOnlyList<PersonPreview> Preview);

/// <summary>Where a person set is used and how many of its keys resolve there.</summary>
public sealed record PersonSetUsage(
    string Server,
    string Database,
    TableName AnchorTable,
    int Keys,
    int MissingFromIdentitySource);

/// <summary>A few persons' values as a dry-run shows them.</summary>
public sealed record PersonPreview(
    string Key,
    string? FirstName,
    string? LastName,
    string? Username,
    string? Jmbg);
