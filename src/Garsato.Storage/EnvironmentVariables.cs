using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garsato.Storage;

// The OS environment provider, read off the GARSATO_* variables.
public sealed class EnvironmentVariables
{
    // GARSATO_SERVER__<NAME>__<FIELD>, for example GARSATO_SERVER__SALES_PROD__CONNECTIONSTRING and
    // GARSATO_SERVER__SALES_PROD__PASSWORD.
    public const string ServerPrefix = "GARSATO_SERVER__";

    // GARSATO_SETTING__<NAME>, for example GARSATO_SETTING__BATCHSIZE.
    public const string SettingPrefix = "GARSATO_SETTING__";

    public const string MaskingKey = "GARSATO_MASKING_KEY";

    public const string SecretStore = "GARSATO_SECRET_STORE";

    /// <summary>
    /// Shared instance holding no variables; every lookup on it returns null.
    /// </summary>
    public static EnvironmentVariables Empty { get; } = new(Array.Empty<KeyValuePair<string, string>>());

    readonly Dictionary<string, string> _values;

    /// <summary>
    /// Copies the pairs into a case-insensitive map, so later changes to the source are not seen.
    /// </summary>
    public EnvironmentVariables(IEnumerable<KeyValuePair<string, string>> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // configuration keys are case-insensitive by convention; a later duplicate replaces an earlier one
        _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values)
        {
            _values[key] = value;
        }
    }

    public static EnvironmentVariables FromProcess()
    {
        var items = new List<KeyValuePair<string, string>>();
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Only GARSATO_-prefixed string entries are kept, matched case-insensitively.
            if (entry.Key is string key && entry.Value is string value
                && key.StartsWith("GARSATO_", StringComparison.OrdinalIgnoreCase))
            {
                items.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        return new EnvironmentVariables(items);
    }

    /// <summary>
    /// An empty value counts as unset and returns null, same as a missing key.
    /// </summary>
    public string? Get(string name) =>
        _values.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : null;

    /// <summary>
    /// Only the server name is normalized; field is appended as given, e.g. ("sales-prod",
    /// "PASSWORD") looks up GARSATO_SERVER__SALES_PROD__PASSWORD.
    /// </summary>
    public string? ServerValue(string serverName, string field) =>
        Get(ServerPrefix + Normalize(serverName) + "__" + field);

    /// <summary>
    /// Setting("batchSize") reads GARSATO_SETTING__BATCHSIZE; a dotted name like "rules.defaults"
    /// becomes RULES_DEFAULTS.
    /// </summary>
    public string? Setting(string name) => Get(SettingPrefix + Normalize(name));

    // the server names that have an GARSATO_SERVER__<NAME>__PROVIDER entry.
    public IEnumerable<string> ServerNames() => _values.Keys
        .Where(k => k.StartsWith(ServerPrefix, StringComparison.OrdinalIgnoreCase)
            && k.EndsWith("__PROVIDER", StringComparison.OrdinalIgnoreCase))
        .Select(k => k[ServerPrefix.Length..^"__PROVIDER".Length]);

    // upper-cases the name and turns every character that is not an ASCII letter or digit into '_'.
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var sb = new StringBuilder(name.Length);
        // Upper-casing first means non-ASCII letters still map to '_' after conversion; "Café"
        // gives "CAF_".
        foreach (var c in name.ToUpperInvariant())
        {
            sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');
        }

        return sb.ToString();
    }
}
