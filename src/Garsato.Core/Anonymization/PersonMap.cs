/*
 * Creates and holds one synthetic identity per person key. Build sorts the source records by key
 * and generates each in that order, while Get generates unknown keys on demand and records them as
 * missing. Each identity draws its values from the key's stream for the person set, "Person" and
 * the person key. JMBGs and usernames are resolved against shared state of earlier results, so the
 * order of generation decides which free value a person gets.
 */
using Garsato.Core.Identity;
using System.Diagnostics.CodeAnalysis;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Deterministic synthetic identities keyed by masked person. Generated JMBGs
/// and usernames are unique among the generated replacements.
/// </summary>
public sealed class PersonMap
{
    public const int MinBirthYear = 1960;
    public const int MaxBirthYear = 2004;
    public const int BirthDateShiftDays = 180;

    private readonly MaskingKey _key;
    private readonly NameDictionary _names;
    private readonly IReadOnlyList<int> _regions;
    /// <summary>
    /// Holds identities from Build and from Get, matched ordinally so keys differing only in case
    /// stay separate.
    /// </summary>
    private readonly Dictionary<string, FakePerson> _persons = new(StringComparer.Ordinal);
    /// <summary>
    /// Only keys whose record had a first or last name, so Original returns null for the rest.
    /// </summary>
    private readonly Dictionary<string, PersonRecord> _originals = new(StringComparer.Ordinal);
    /// <summary>
    /// Every JMBG handed out so far; GenerateJmbg skips any value already in it.
    /// </summary>
    private readonly HashSet<string> _jmbgs = new(StringComparer.Ordinal);
    private readonly UniqueValueResolver _usernames = new();
    /// <summary>
    /// Unknown keys in the order Get first met them.
    /// </summary>
    private readonly List<string> _missingKeys = [];

    private PersonMap(string personSet, MaskingKey key, NameDictionary names, IReadOnlyList<int> regions)
    {
        PersonSet = personSet;
        _key = key;
        _names = names;
        _regions = regions;
    }

    public string PersonSet { get; }

    public IReadOnlyCollection<FakePerson> Persons => _persons.Values;

    /// <summary>Keys encountered during masking but absent from the people collection.</summary>
    public IReadOnlyList<string> MissingKeys => _missingKeys;

    /// <summary>
    /// Builds a map from an already loaded people collection, generating one
    /// identity per distinct key in ordinal key order.
    /// </summary>
    public static PersonMap Build(
        string personSet,
        IEnumerable<PersonRecord> persons,
        MaskingKey key,
        NameDictionary names,
        IReadOnlyList<int>? regions = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(personSet);
        ArgumentNullException.ThrowIfNull(persons);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(names);
        regions ??= Jmbg.DefaultRegions;
        if (regions.Count == 0)
        {
            throw new ArgumentException("At least one JMBG region is required.", nameof(regions));
        }

        var map = new PersonMap(personSet, key, names, regions);
        // Sorting makes the shared JMBG and username state fill in the same order for the same
        // input; with duplicate keys only the first record in sorted order is used.
        foreach (var person in persons.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!map._persons.ContainsKey(person.Key))
            {
                map._persons.Add(person.Key, map.Generate(person, fromIdentitySource: true));
                if (person.FirstName is not null || person.LastName is not null)
                {
                    map._originals.Add(person.Key, person);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Returns the mapping for a key. Unknown keys are generated on demand and
    /// reported through <see cref="MissingKeys"/>.
    /// </summary>
    public FakePerson Get(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!_persons.TryGetValue(key, out var person))
        {
            // Unknown keys start from Gender.Unknown, so their gender is drawn from the stream.
            person = Generate(new PersonRecord(key, Gender.Unknown), fromIdentitySource: false);
            _persons.Add(key, person);
            _missingKeys.Add(key);
        }

        return person;
    }

    public bool TryGet(string key, [NotNullWhen(true)] out FakePerson? person) =>
        _persons.TryGetValue(key, out person);

    /// <summary>The source names for a previously mapped person, if known.</summary>
    public PersonRecord? Original(string key) => _originals.GetValueOrDefault(key);

    private FakePerson Generate(PersonRecord original, bool fromIdentitySource)
    {
        var random = _key.Stream(PersonSet, "Person", original.Key);
        // The gender draw happens only for unknown gender, which shifts every later draw from the
        // stream.
        var gender = original.Gender is Gender.Unknown
            ? random.Next(2) == 0 ? Gender.Male : Gender.Female
            : original.Gender;
        var firstName = random.Pick(_names.FirstNames(gender)!);
        var lastName = random.Pick(_names.LastNames);
        // Without a source date, a year from the birth year range is taken and a day offset is
        // added to its first of January; a known date is moved by a draw between minus and plus
        // BirthDateShiftDays.
        var birthDate = original.BirthDate is null
            ? new DateOnly(random.NextInRange(MinBirthYear, MaxBirthYear), 1, 1).AddDays(random.Next(365))
            : original.BirthDate.Value.AddDays(random.NextInRange(-BirthDateShiftDays, BirthDateShiftDays));
        var jmbg = GenerateJmbg(birthDate, gender, random);
        var username = _usernames.Resolve(Username(firstName, lastName));

        return new FakePerson(original.Key, firstName, lastName, gender, birthDate, jmbg, username, fromIdentitySource);
    }

    private string GenerateJmbg(DateOnly birthDate, Gender gender, DeterministicStream random)
    {
        // Tries each region and each serial of the gender's range once, starting at random
        // positions and wrapping; for example, with width 500 and startSerial 498, the serials go
        // start+498, start+499, start, start+1 and so on.
        var (start, end) = Jmbg.SerialRange(gender);
        var width = end - start + 1;
        var startRegion = random.Next(_regions.Count);
        var startSerial = random.Next(width);
        for (var r = 0; r < _regions.Count; r++)
        {
            var region = _regions[(startRegion + r) % _regions.Count];
            for (var s = 0; s < width; s++)
            {
                var serial = start + (startSerial + s) % width;
                var jmbg = Jmbg.TryCreate(birthDate, region, serial);
                // TryCreate can return null for a date, region and serial, and that candidate is
                // skipped.
                if (jmbg is not null && _jmbgs.Add(jmbg))
                {
                    return jmbg;
                }
            }
        }

        // Reached once every region and serial for this birth date and gender is used or rejected.
        throw new InvalidOperationException(
            $"No unique JMBG left for birth date {birthDate} in person set '{PersonSet}'.");
    }

    /// <summary>
    /// For example, "Đorđe" and "Petrović" give "djordje.petrovic", and "Ana Marija" with "Ilić"
    /// gives "anamarija.ilic".
    /// </summary>
    private static string Username(string firstName, string lastName) =>
        TextNormalizer.StripDiacritics(firstName + "." + lastName)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToLowerInvariant();
}
