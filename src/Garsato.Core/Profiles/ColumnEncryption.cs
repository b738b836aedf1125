namespace Garsato.Core.Profiles;

/// <summary>
/// How an encrypted column is read and written: the key it is sealed under, the cipher mode,
/// where the IV comes from, how the ciphertext is encoded, the plaintext format and the key format.
/// </summary>
public sealed record ColumnEncryption(string Key)
{
    public AesMode Mode { get; init; }
    public IvPlacement Iv { get; init; }
    public CipherEncoding Encoding { get; init; }
    public PlaintextFormat Plaintext { get; init; }
    public KeyFormat KeyFormat { get; init; }
    /// <summary>Whether the ciphertext is salted.</summary>
    public bool Salted { get; init; }
    /// <summary>The nested setting path of the IV source (<c>&lt;key&gt;.iv</c>).</summary>
    public string IvSetting => Key + ".iv";
    /// <summary>The nested setting path of the salt source (<c>&lt;key&gt;.salt</c>).</summary>
    public string SaltSetting => Key + ".salt";
}
