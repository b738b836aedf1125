namespace Garsato.Core.Profiles;

/// <summary>The text encoding of a decrypted value.</summary>
public enum PlaintextFormat
{
    /// <summary>UTF-16 when the bytes look like ASCII UTF-16LE, else UTF-8.</summary>
    Auto,
    InvariantUtf8,
    InvariantUtf16,
}
