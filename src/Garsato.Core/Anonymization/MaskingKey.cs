using System.Security.Cryptography;

namespace Garsato.Core.Anonymization;

/// <summary>
/// A secret that makes masking reproducible: the same input and key always produce
/// the same output, and without it outputs can neither be predicted nor traced back.
/// </summary>
public sealed class MaskingKey
{
  /// <summary>Length of a generated key in bytes.</summary>
  public const int SizeInBytes = 32;

  private readonly byte[] _key;

  private MaskingKey(byte[] key) => _key = key;

  /// <summary>Generates a new key from a cryptographically secure source.</summary>
  public static MaskingKey Generate() => new(RandomNumberGenerator.GetBytes(SizeInBytes));

  /// <summary>Restores a key from its Base64 form, e.g. one read from a key store.</summary>
  public static MaskingKey FromBase64(string value)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(value);
    var bytes = Convert.FromBase64String(value);
    // Generated keys are 32 bytes; restored keys may be as short as 16 bytes.
    if (bytes.Length < 16)
      throw new ArgumentException("The masking key must be at least 16 bytes.", nameof(value));

    return new(bytes);
  }

  /// <summary>The Base64 form, e.g. for storing the key.</summary>
  public string ToBase64() => Convert.ToBase64String(_key);

  /// <summary>
  /// Parts are joined with '|', so ("a|b") and ("a", "b") yield the same stream.
  /// </summary>
  public DeterministicStream Stream(params string[] parts) =>
    new(_key, string.Join('|', parts));

  /// <summary>
  /// The key bytes are kept out of logs and debugger output.
  /// </summary>
  public override string ToString() => "MaskingKey(***)";
}
