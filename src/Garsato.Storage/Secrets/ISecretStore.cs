using System.Text.RegularExpressions;

namespace Garsato.Storage.Secrets;

/// <summary>
/// Stores the small pieces Garsato must never put in a shared workspace file: connection passwords, full
/// connection strings and the workspace masking key.
/// </summary>
/// <remarks>
/// <para>Keys are opaque identifiers built with <see cref="SecretKeys"/> — servers get <c>server/{id}/...</c>,
/// workspaces <c>workspace/{id}/masking-key</c>, everything else <c>setting/{name}</c>. Values are stored as
/// strings; binary values (key material, certificates) are base64-encoded by the caller.</para>
/// <para><see cref="SetAsync"/> always replaces the whole value. Missing secrets are not errors —
/// <see cref="GetAsync"/> returns <see langword="null"/> — so a caller can ask for the connection string first
/// and fall back to the password, and report both missing together.</para>
/// </remarks>
public interface ISecretStore
{
    /// <summary>The stored value, or <see langword="null"/> when the key holds nothing.</summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, replacing what was there.</summary>
    /// <exception cref="SecretStoreUnavailableException">The OS secure storage is not available.</exception>
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);

    /// <summary>Removes <paramref name="key"/>. Returns <see langword="false"/> when it held nothing.</summary>
    Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>The fixed key layout — the one place key strings are built, so servers and settings cannot drift apart.</summary>
public static partial class SecretKeys
{
    /// <summary>Key holding a server's password (SQL login or Entra ID password). Never <c>Password=</c> in a connection string.</summary>
    public static string ServerPassword(string serverId) => Build("server", serverId, "password");

    /// <summary>
    /// Key holding a server's <b>full</b> connection string — used when the user picks "store entire connection
    /// string" instead of password-only.
    /// </summary>
    public static string ServerConnectionString(string serverId) => Build("server", serverId, "connection-string");

    /// <summary>Every key that belongs to <paramref name="serverId"/>, used when a server is removed.</summary>
    public static IEnumerable<string> ForServer(string serverId) =>
        [ServerPassword(serverId), ServerConnectionString(serverId)];

    /// <summary>Key holding the workspace masking key. Keyed per workspace id so independent workspaces stay independent.</summary>
    public static string WorkspaceMaskingKey(string workspaceId) => Build("workspace", workspaceId, "masking-key");

    /// <summary><c>setting/{name}</c> — anything else a setting may need to keep secret.</summary>
    public static string Setting(string name) => Build("setting", name);

    /// <summary>Throws <see cref="ArgumentException"/> when <paramref name="key"/> is not one of our well-formed keys.</summary>
    public static void Validate(string key)
    {
        // The null/whitespace check runs first because IsMatch throws on a null input; every key
        // then ends up with an ArgumentException.
        if (string.IsNullOrWhiteSpace(key) || !KeyPattern().IsMatch(key))
        {
            throw new ArgumentException(
                $"'{key}' is not a valid secret key (segments of letters, digits, '-', '_', '.', separated by '/').",
                nameof(key));
        }
    }

    /// <summary>
    /// Every key string passes through here and is validated as it is built, so an id containing
    /// '/' or a space fails at construction instead of at the store. For example, serverId "a b"
    /// makes "server/a b/password", which is rejected.
    /// </summary>
    private static string Build(params string[] segments)
    {
        var key = string.Join('/', segments);
        Validate(key);
        return key;
    }

    /// <summary>
    /// Anchored at both ends: no empty segment, no leading or trailing '/', and only letters,
    /// digits, '.', '_' and '-'. "server/x/password" matches; "server//password" does not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._-]+(/[A-Za-z0-9._-]+)*$")]
    private static partial Regex KeyPattern();
}
