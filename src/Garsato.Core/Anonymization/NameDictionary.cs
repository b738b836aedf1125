using System.Collections.Concurrent;
using System.Text.Json;
using Garsato.Core.Identity;
using Garsato.Core.Serialization;

namespace Garsato.Core.Anonymization;

/// <summary>
/// The word lists fake values are drawn from, keyed by locale code.
/// Dictionaries ship as embedded resources named
/// <c>Garsato.Dictionaries.{locale}.json</c>.
/// </summary>
public sealed record NameDictionary(
    IReadOnlyList<string> MaleFirstNames,
    IReadOnlyList<string> FemaleFirstNames,
    IReadOnlyList<string> LastNames,
    IReadOnlyList<string> Streets,
    IReadOnlyList<string> Cities)
{
    /// <summary>Locale used when a run names none of its own.</summary>
    public const string DefaultLocale = "bs";

    private static readonly ConcurrentDictionary<string, NameDictionary> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pattern phone numbers of this locale are generated from.</summary>
    public string? PhonePattern { get; init; }

    /// <summary>Country code of generated IBANs; set together with <see cref="IbanBban"/>.</summary>
    public string? IbanCountry { get; init; }

    /// <summary>Pattern of the BBAN part of generated IBANs; set together with <see cref="IbanCountry"/>.</summary>
    public string? IbanBban { get; init; }

    /// <summary>
    /// Loads the dictionary for <paramref name="locale"/>, falling back to
    /// <see cref="DefaultLocale"/> when the locale is unknown. Cached: a run
    /// asks for its dictionary many times – once per replacement.
    /// </summary>
    public static NameDictionary ForLocale(string? locale)
        => Cache.GetOrAdd(
            string.IsNullOrWhiteSpace(locale) ? DefaultLocale : locale,
            static l => Load(l) ?? Load(DefaultLocale)!);

    /// <summary>The first-name list for a gender; <see cref="Gender.Unknown"/> pools both.</summary>
    public IReadOnlyList<string> FirstNames(Gender gender)
        => gender switch
        {
            Gender.Male => MaleFirstNames,
            Gender.Female => FemaleFirstNames,
            _ => [.. MaleFirstNames, .. FemaleFirstNames],
        };

    private static NameDictionary? Load(string locale)
    {
        // Resource names are looked up in lower case, so "BS" and "bs" load the same file.
        using var resource = typeof(NameDictionary).Assembly
            .GetManifestResourceStream($"Garsato.Dictionaries.{locale.ToLowerInvariant()}.json");
        if (resource is null)
            return null;

        var dictionary = JsonSerializer.Deserialize<NameDictionary>(resource, GarsatoJson.Options)
            ?? throw new InvalidDataException($"Name dictionary '{locale}' is empty.");
        // These three lists must not be empty, because picking from an empty list would throw at
        // replacement time instead of at load.
        if (dictionary.MaleFirstNames.Count == 0
            || dictionary.FemaleFirstNames.Count == 0
            || dictionary.LastNames.Count == 0)
            throw new InvalidDataException(
                $"Name dictionary '{locale}' must contain male and female first names and last names.");

        // Patterns are validated at load, so a malformed pattern fails once, naming its locale.
        if (dictionary.PhonePattern is not null)
        {
            var phoneError = ValuePattern.Validate(dictionary.PhonePattern);
            if (phoneError is not null)
                throw new InvalidDataException($"Name dictionary '{locale}': phonePattern – {phoneError}");
        }

        // IBAN generation needs both the country and the BBAN pattern. Setting only one of them is
        // rejected rather than half-used.
        if ((dictionary.IbanCountry is null) != (dictionary.IbanBban is null))
            throw new InvalidDataException(
                $"Name dictionary '{locale}' must set ibanCountry and ibanBban together.");

        if (dictionary.IbanBban is not null)
        {
            var bbanError = ValuePattern.Validate(dictionary.IbanBban);
            if (bbanError is not null)
                throw new InvalidDataException($"Name dictionary '{locale}': ibanBban – {bbanError}");
        }

        return dictionary;
    }
}
