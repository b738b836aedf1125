namespace Garsato.Core.Profiles;

/// <summary>How an encryption key setting is written.</summary>
public enum KeyFormat
{
    Base64,

    /// <summary>The key's UTF-8 bytes.</summary>
    Text,
}
