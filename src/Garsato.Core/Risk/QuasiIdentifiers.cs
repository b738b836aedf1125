using System.Text.RegularExpressions;
using Garsato.Core.Profiles;

namespace Garsato.Core.Risk;

/// <summary>
/// Which columns a person could be traced through when a row leaves without its name:
/// birth date, city, gender, nationality, title… — the same names on a Croatian (<c>grad</c>,
/// <c>spol</c>) or German (<c>geburtsdatum</c>) schema. The rules the anonymizer uses are
/// included because they are the ones that generalize or suppress.
/// </summary>
public static partial class QuasiIdentifiers
{
    // One hint per column even when several families match — the kind only needs to be
    // buyer-readable, and a misread can only over-report.
    [GeneratedRegex("postcode|postalcode|zip|plz|postanskibroj|^ptt$|postleitzahl")]
    private static partial Regex PostcodeName();

    // "mjestorodjenja" — Croatian for "place of birth" — is a place like any other.
    [GeneratedRegex("^(city|town|place|mjesto|mesto|grad|ort|wohnort|municipality|opcina|opstina|gemeinde)$|city$|place$|mjesto$|mjestorodjenja|geburtsort")]
    private static partial Regex CityName();

    /// <summary>
    /// Both spellings of the German word are listed because stripping to ASCII letters removes an
    /// umlaut instead of spelling it out.
    /// </summary>
    [GeneratedRegex("nationality|citizenship|drzavljanstvo|nacionalnost|staatsangehoerigkeit|staatsangehorigkeit")]
    private static partial Regex NationalityName();

    [GeneratedRegex("jobtitle|^position$|radnomjesto|pozicija|zanimanje|beruf|occupation|profession")]
    private static partial Regex JobName();

    [GeneratedRegex("^(department|dept|odjel|odeljenje|sektor|abteilung)$|department$")]
    private static partial Regex DepartmentName();

    /// <summary>The name hint applied to every table. Lower-cased first and stripped to
    /// letters and digits: "employee_city" and "EmployeeCity" read the same, and a stray
    /// underscore must not hide a column.</summary>
    public static string? Hint(string column)
    {
        // A null column throws; an empty name normalizes to "" and gets no hint.
        ArgumentNullException.ThrowIfNull(column);
        // Non-ASCII letters are dropped, not transliterated, so a name with diacritics matches
        // only on its ASCII remainder.
        string normalized = new(column.ToLowerInvariant()
            .Where(char.IsAsciiLetterOrDigit).ToArray());
        // Order matters: the first match wins, and city is tested before birth date, so
        // "mjestorodjenja" counts as city even though it contains "rodjen".
        if (CityName().IsMatch(normalized)) return "city";
        // A plain substring test, so any name containing "birth" counts, and "dob" matches only as
        // the whole name.
        if (normalized.Contains("birth", StringComparison.Ordinal)
            || normalized.Contains("geburt", StringComparison.Ordinal)
            || normalized.Contains("rodjen", StringComparison.Ordinal)
            || normalized == "dob") return "birth date";
        if (PostcodeName().IsMatch(normalized)) return "postcode";
        // Whole-name matches only: "pol" as a substring would catch unrelated names like "policy".
        if (normalized is "gender" or "sex" or "spol" or "pol" or "geschlecht") return "gender";
        if (NationalityName().IsMatch(normalized)) return "nationality";
        if (JobName().IsMatch(normalized)) return "job title";
        if (DepartmentName().IsMatch(normalized)) return "department";
        // Substring tests, so a prefixed column such as "empmaritalstatus" still counts.
        if (normalized.Contains("marital", StringComparison.Ordinal)
            || normalized.Contains("bracnostanje", StringComparison.Ordinal)
            || normalized.Contains("familienstand", StringComparison.Ordinal)) return "marital status";
        // Whole-name matches: "age" as a substring would hit "page" or "image".
        if (normalized is "age" or "starost" or "alter") return "age";
        return null;
    }

    /// <summary>Whether a column counts as a quasi-identifier: the operator's explicit
    /// <see cref="ColumnRule.QuasiIdentifier"/> decides, and the name hint is the fallback —
    /// the same explicit-wins-over-detection shape as the export-columns policy.</summary>
    public static bool Is(string column, ColumnRule? rule)
        => rule?.QuasiIdentifier ?? Hint(column) is not null;

    /// <summary>Whether a column's values, or a part of them, stay after the run: no rule, Keep,
    /// or a rule that keeps part of the value. Only those describe the database; a rule that
    /// replaces the value is not measured.</summary>
    public static bool IsMeasured(RuleDefinition? rule)
        => rule is null || rule.Type
            is RuleType.Keep
            or RuleType.RedactText
            or RuleType.PartialMask;
}
