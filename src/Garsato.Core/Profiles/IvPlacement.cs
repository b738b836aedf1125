namespace Garsato.Core.Profiles;

/// <summary>Where the IV (or GCM nonce) of an encrypted value comes from.</summary>
public enum IvPlacement
{
    /// <summary>A random IV stored in front of the ciphertext.</summary>
    Prefixed,

    /// <summary>One IV for every value, read from the setting <see cref="ColumnEncryption.IvSetting"/>.</summary>
    Fixed,
}
