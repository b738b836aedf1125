namespace Garsato.Core.Profiles;

/// <summary>The AES cipher mode an encrypted column uses.</summary>
public enum AesMode
{
    Cbc,
    Ecb,
    Gcm,
}
