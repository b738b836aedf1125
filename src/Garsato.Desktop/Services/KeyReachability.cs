namespace Garsato.Desktop.Services;

/// <summary>
///     Whether the local key store holds a private key for a key-version id (a bare recipient string
///     decrypts only when a key is registered one way or another); surfaced on profile fingerprints.
/// </summary>
public enum KeyReachability
{
    Found,
    NoPrivateKey,
    NotFound,
    /// <summary>
    /// Differs from NotFound: no lookup has been made yet, so a missing key is not established.
    /// </summary>
    NotChecked,
}
