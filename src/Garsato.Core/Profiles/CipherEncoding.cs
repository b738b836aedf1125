namespace Garsato.Core.Profiles;

/// <summary>How the ciphertext of an encrypted column is stored.</summary>
public enum CipherEncoding
{
    /// <summary>Hex when the stored text is all hex digits, else Base64.</summary>
    Auto,
    Hex,
    Base64,
    Binary,
}
