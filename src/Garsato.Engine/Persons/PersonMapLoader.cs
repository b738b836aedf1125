// Garsato / Core / Garsato.Engine / Persons / PersonMapLoader.cs — build person maps from their identity sources.
using System.Globalization;
using Garsato.Core.Anonymization;
using Garsato.Core.Identity;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Core.Validation;
using Garsato.Core.Workspaces;
using Garsato.Engine.DryRun;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;

namespace Garsato.Engine.Persons;

/// <summary>Builds person maps by reading the identity sources a plan references.</summary>
public static class PersonMapLoader
{
    /// <summary>Reads each referenced identity source (one round trip each) and builds the map. A source that cannot be read is reported as an issue and gets no map.</summary>
    public static async Task<(IReadOnlyDictionary<string, PersonMap> Maps, IReadOnlyList<ValidationIssue> Issues)> LoadAsync(
        ExecutionPlan plan, IProviderRegistry providers, MaskingKey key, CancellationToken cancellationToken = default)
    {
        // Null arguments throw here, before any identity source is read.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(key);

        var workspace = plan.Workspace.Workspace;
        // The locale's name dictionary is passed to every PersonMap.Build call below, so all maps
        // built in one call share the same replacement names.
        var names = NameDictionary.ForLocale(workspace.Locale);
        // Maps are keyed without case, so two person sets whose names differ only in case end up
        // sharing one slot, and the later one overwrites the earlier.
        var maps = new Dictionary<string, PersonMap>(StringComparer.OrdinalIgnoreCase);
        var issues = new List<ValidationIssue>();
        // This is computed once from the whole plan. Only sets that some RedactText rule searches
        // for known persons need their original first and last names read.
        var namesNeeded = NeedsOriginalNames(plan);

        foreach (var personSet in workspace.PersonSets)
        {
            var source = personSet.IdentitySource;
            // The database is matched to the source's profile by SamePath, and the first match
            // wins. With no match, no connection, or no such table in the schema, the set gets an
            // error issue and no map.
            var database = plan.Databases.FirstOrDefault(d => SamePath(d.ProfilePath, source.Profile));
            if (database?.Connection == null || database.Schema?.FindTable(source.Table) == null)
            {
                issues.Add(new ValidationIssue(IssueSeverity.Error, "IdentitySourceUnavailable",
                    $"Person set '{personSet.Name}': identity source {source.Table} in '{source.Profile}' cannot be read."));
                continue;
            }

            // The order here is key, then gender, birth date, first name and last name, each only
            // if present. The read loop below indexes rows in this same order. For example, with
            // no gender column but a birth date and a first name, the columns are [key, birth,
            // first], so row[1] is the date and row[2] is the name.
            var columns = new List<string> { source.KeyColumn };
            if (source.GenderColumn != null) columns.Add(source.GenderColumn);
            if (source.BirthDateColumn != null) columns.Add(source.BirthDateColumn);
            var (firstNameColumn, lastNameColumn) = namesNeeded.Contains(personSet.Name)
                ? NameColumns(database.Profile, source.Table)
                : (null, null);
            // This is only a warning: the map is still built, just without original names to
            // search for.
            if (namesNeeded.Contains(personSet.Name) && firstNameColumn == null && lastNameColumn == null)
                issues.Add(new ValidationIssue(IssueSeverity.Warning, "IdentitySourceWithoutNames",
                    $"Person set '{personSet.Name}': {source.Table} has no column with rule PersonFirstName or PersonLastName, so Redact text cannot find this set's names."));
            if (firstNameColumn != null) columns.Add(firstNameColumn);
            if (lastNameColumn != null) columns.Add(lastNameColumn);

            var provider = providers.Resolve(database.Connection.Server);
            var records = new List<PersonRecord>();
            await foreach (var row in provider.ReadRowsAsync(
                database.Connection, database.DatabaseName, source.Table, columns, [source.KeyColumn],
                null, cancellationToken).ConfigureAwait(false))
            {
                // Rows with a null key are dropped because they can never be looked up.
                if (row[0] == null) continue;
                // The variable i moves forward only past columns that were actually requested,
                // which keeps it aligned with the list built above.
                var i = 1;
                var gender = source.GenderColumn != null ? ParseGender(row[i++]) : Gender.Unknown;
                var birthDate = source.BirthDateColumn != null ? ParseDate(row[i++]) : null;
                var first = firstNameColumn != null ? Name(row[i++]) : null;
                // The last name is always the final requested column, so i is not advanced after
                // it.
                var last = lastNameColumn != null ? Name(row[i]) : null;
                // Keys are normalized with TextNormalizer.Invariant, the same normalization
                // RegisterReferencedPersonsAsync applies before calling map.Get.
                records.Add(new PersonRecord(TextNormalizer.Invariant(row[0]), gender, birthDate, first, last));
            }
            maps[personSet.Name] = PersonMap.Build(personSet.Name, records, key, names);
        }
        return (maps, issues);
    }

    private static HashSet<string> NeedsOriginalNames(ExecutionPlan plan)
    {
        // Person set names are compared without case, as the maps are.
        var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Steps without a person binding are skipped. A rule with no detectors set falls back to
        // TextDetectors.Default, so whether that default includes KnownPerson decides such rules.
        foreach (var step in plan.Databases.SelectMany(d => d.Steps.OfType<AnonymizeStep>()))
            if (step.Person != null && step.Columns.Any(c => c.Rule.Type == RuleType.RedactText
                && (c.Rule.Detectors ?? TextDetectors.Default).HasFlag(TextDetectors.KnownPerson)))
                needed.Add(step.Person.PersonSet);
        return needed;
    }

    private static (string? First, string? Last) NameColumns(Profile profile, TableName table)
    {
        // A profile without this table yields no columns. When several columns carry the same
        // rule, the first one in profile order is used.
        var columns = profile.FindTable(table)?.Columns ?? [];
        return (columns.FirstOrDefault(c => c.Rule?.Type == RuleType.PersonFirstName)?.Column,
            columns.FirstOrDefault(c => c.Rule?.Type == RuleType.PersonLastName)?.Column);
    }

    /// <summary>
    /// The value becomes trimmed invariant text, and blank results become null. For example, "  Ana
    /// " gives "Ana", while "   " gives null.
    /// </summary>
    private static string? Name(object? value) => value == null ? null : TextNormalizer.Invariant(value).Trim() is { Length: > 0 } name ? name : null;

    /// <summary>
    /// Reads the distinct anchor keys of each database's person source and registers them with the matching
    /// map, so the run can count anchors missing from their identity source; a warning is added when there
    /// are any. Returns, per person set, how each database uses it.
    /// </summary>
    public static async Task<Dictionary<string, List<PersonSetUsage>>> RegisterReferencedPersonsAsync(
        ExecutionPlan plan,
        IProviderRegistry providers,
        IReadOnlyDictionary<string, PersonMap> maps,
        List<ValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        var usages = new Dictionary<string, List<PersonSetUsage>>(StringComparer.OrdinalIgnoreCase);
        foreach (var database in plan.Databases)
        {
            var profile = database.Profile.PersonSource;
            // Databases without a person source, a connection, a known anchor table or a loaded
            // map are skipped silently and get no usage entry.
            if (profile == null || database.Connection == null) continue;
            if (database.Schema?.FindTable(profile.AnchorTable) == null || !maps.TryGetValue(profile.PersonSet, out var map)) continue;

            // The ordinal set makes each distinct anchor key call map.Get only once. Its size
            // becomes the anchor count reported below.
            var anchors = new HashSet<string>(StringComparer.Ordinal);
            // The map is shared by every database using this set, so missing persons are counted
            // as the change in map.MissingKeys.Count around this database's reads. This relies on
            // map.Get recording keys it cannot find.
            var missingBefore = map.MissingKeys.Count;
            var provider = providers.Resolve(database.Connection.Server);
            await foreach (var row in provider.ReadRowsAsync(
                database.Connection, database.DatabaseName, profile.AnchorTable, [profile.KeyColumn], [profile.KeyColumn],
                null, cancellationToken).ConfigureAwait(false))
                if (row[0] is { } anchor && anchors.Add(TextNormalizer.Invariant(anchor)))
                    map.Get(TextNormalizer.Invariant(anchor));
            // For example, if MissingKeys held 3 entries before and 5 after, 2 anchors here are
            // missing and a warning is added.
            var missing = map.MissingKeys.Count - missingBefore;
            if (missing > 0)
                issues.Add(new ValidationIssue(IssueSeverity.Warning, "PersonsMissingFromIdentitySource",
                    $"{database.ServerName}/{database.DatabaseName}: {missing} person(s) in {profile.AnchorTable} are not in person set '{profile.PersonSet}'; they are masked from their key."));
            // Each per-set list is created on first use and then gets one entry per database.
            if (!usages.TryGetValue(profile.PersonSet, out var databaseUsages))
                usages[profile.PersonSet] = databaseUsages = [];
            databaseUsages.Add(new PersonSetUsage(database.ServerName, database.DatabaseName, profile.AnchorTable, anchors.Count, missing));
        }
        return usages;
    }

    // --- value parsing (adapters already type the columns; these accept the common spellings) ----------

    public static Gender ParseGender(object? value) => value switch
    {
        null or bool => Gender.Unknown,
        string text => text.Trim() is { Length: > 0 } trimmed
            ? char.ToUpperInvariant(trimmed[0]) switch { 'M' => Gender.Male, 'F' or 'W' or 'Z' or 'Ž' => Gender.Female, _ => Gender.Unknown }
            : Gender.Unknown,
        IConvertible number => TryGenderNumber(number),
        _ => Gender.Unknown,
    };

    /// <summary>
    /// ParseGender matches bool before IConvertible because bool implements IConvertible, and true
    /// would convert to 1 and read as Male. Numeric strings never reach this method: "1" takes the
    /// text branch and gives Unknown.
    /// </summary>
    private static Gender TryGenderNumber(IConvertible number)
    {
        try
        {
            // Only 1 and 2 are recognized. Values that cannot convert or are out of Int32 range
            // give Unknown instead of throwing.
            return number.ToInt32(CultureInfo.InvariantCulture) switch { 1 => Gender.Male, 2 => Gender.Female, _ => Gender.Unknown };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return Gender.Unknown; }
    }

    /// <summary>
    /// The time part is dropped; a DateTimeOffset keeps the date in its own offset. Strings are
    /// parsed with the invariant culture, and unparseable text or other types such as numbers give
    /// null.
    /// </summary>
    public static DateOnly? ParseDate(object? value) => value switch
    {
        null => null,
        DateOnly date => date,
        DateTime dateTime => DateOnly.FromDateTime(dateTime),
        DateTimeOffset dateTimeOffset => DateOnly.FromDateTime(dateTimeOffset.Date),
        string text when DateOnly.TryParse(text, CultureInfo.InvariantCulture, out var date) => date,
        _ => null,
    };

    /// <summary>
    /// Backslashes and forward slashes compare equal and case is ignored, so "Profiles\A.yml"
    /// matches "profiles/a.yml". Other path differences, such as relative segments, are not
    /// resolved.
    /// </summary>
    internal static bool SamePath(string a, string b)
        => string.Equals(a.Replace('\\', '/'), b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
