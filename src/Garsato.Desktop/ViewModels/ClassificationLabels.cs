using System.Collections.Generic;
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// Maps <see cref="TableClassification"/> to/from the display-label strings shown
/// for a table's classification. Centralised so the option list and the parsing
/// can never drift apart on casing.
/// </summary>
public static class ClassificationLabels
{
    public const string Unchanged = "Unchanged";
    public const string Anonymize = "Anonymize";
    public const string Clear = "Clear";

    /// <summary>
    /// Any value other than Anonymize or Clear, including an undefined enum value, maps to the
    /// Unchanged label, so the dropdown always receives one of the three listed options.
    /// </summary>
    public static string ToLabel(TableClassification classification) => classification switch
    {
        TableClassification.Anonymized => Anonymize,
        TableClassification.Cleared => Clear,
        _ => Unchanged,
    };

    /// <summary>
    /// Matching is exact and case-sensitive; null, empty or unrecognised labels fall back to
    /// Unchanged, never throwing.
    /// </summary>
    public static TableClassification FromLabel(string label) => label switch
    {
        Anonymize => TableClassification.Anonymized,
        Clear => TableClassification.Cleared,
        _ => TableClassification.Unchanged,
    };

    /// <summary>
    /// Order sets the dropdown order; a new label must be added here and to both switches.
    /// </summary>
    public static IReadOnlyList<string> Options { get; } = new[] { Unchanged, Anonymize, Clear };
}
