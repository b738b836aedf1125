namespace Garsato.Storage.Secrets;

/// <summary>
/// The fallback used when the OS provides no secure storage at all (headless Linux without a Secret Service):
/// it refuses to store — secrets then have to come from environment variables — and reports nothing stored.
/// </summary>
public sealed class EnvironmentOnlySecretStore : ISecretStore
{
    /// <summary>Why this store cannot and will not store secrets, worth showing the user as-is.</summary>
    public const string Explanation =
        "No OS secure storage on this machine, so Garsato cannot store secrets. Pass them as environment " +
        "variables: GARSATO_SERVER__<NAME>__PASSWORD or GARSATO_SERVER__<NAME>__CONNECTIONSTRING for servers, " +
        "GARSATO_MASKING_KEY for the masking key.";

    /// <summary>
    /// Validation runs before the null result, so a malformed key fails here exactly as it would
    /// against a real store.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Validating first means a malformed key reports the ArgumentException rather than the
    /// unavailable-storage message.
    /// </summary>
    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        throw new SecretStoreUnavailableException(Explanation);
    }

    /// <summary>
    /// Nothing is ever stored, so there is never anything to remove; false matches the "held
    /// nothing" contract.
    /// </summary>
    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        return Task.FromResult(false);
    }
}
