using System.Text.RegularExpressions;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Renders <see cref="Profiles.RuleType.Derived"/> templates: fixed text around
/// <c>{first}</c>, <c>{last}</c> and <c>{id}</c>.
/// </summary>
public static partial class DerivedTemplate
{
  /// <summary>The placeholders a template may use.</summary>
  public static readonly IReadOnlyList<string> Placeholders = ["first", "last", "id"];

  /// <summary>
  /// Renders <paramref name="template"/> for a person.
  /// </summary>
  /// <param name="template">E.g. <c>'{last}.{first}'</c>.</param>
  /// <param name="person">The replacement identity supplying the placeholder values.</param>
  /// <param name="lowercase">Lowercases the result.</param>
  /// <param name="stripDiacritics">Removes diacritics.</param>
  public static string Render(string template, FakePerson person,
    bool lowercase = false, bool stripDiacritics = false)
  {
    ArgumentNullException.ThrowIfNull(template);
    ArgumentNullException.ThrowIfNull(person);

    // Placeholders match case-insensitively, so {First} and {FIRST} are the same as {first}.
    var result = PlaceholderPattern().Replace(template, match => match.Groups[1].Value.ToLowerInvariant() switch
    {
      "first" => person.FirstName,
      "last" => person.LastName,
      "id" => person.Key,
      _ => throw new FormatException($"Unknown placeholder '{match.Value}' in template '{template}'."),
    });

    if (stripDiacritics)
      result = TextNormalizer.StripDiacritics(result);

    return lowercase ? result.ToLowerInvariant() : result;
  }

  /// <summary>
  /// Placeholders in <paramref name="template"/> that are not supported, so a
  /// profile can be rejected at load time instead of halfway through a run.
  /// </summary>
  public static IReadOnlyList<string> UnknownPlaceholders(string template) =>
    [.. PlaceholderPattern().Matches(template).Select(match => match.Groups[1].Value)
      .Where(placeholder => !Placeholders.Contains(placeholder, StringComparer.OrdinalIgnoreCase))
      .Distinct(StringComparer.OrdinalIgnoreCase)];

  [GeneratedRegex(@"\{([A-Za-z]+)\}")]
  private static partial Regex PlaceholderPattern();
}
