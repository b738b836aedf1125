using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garsato.Core.Profiles;

namespace Garsato.Core.Anonymization;

/// <summary>
/// Encode/decode AES-encrypted values (condition <c>encrypt</c>) per a profile's
/// <see cref="ColumnEncryption"/> block:
/// modes ECB/CBC/GCM, PKCS7/Zeros padding, plaintext that starts with the salt, fixed or
/// ciphertext-prefixed CBC IV, hex/base64 ciphertext. The key/IV/salt settings are already resolved by the
/// caller; keys decode 1:1 (16/24/32 bytes).
/// Unpadding is value-based anyway: padded lengths can't distinguish a 15-char plaintext from a 16-char
/// padded one.
/// </summary>
public sealed class AesValueCodec {
  const int CbcIvSize = 16;
  const int GcmNonceSize = 12;
  const int GcmTagSize = 16;

  readonly ColumnEncryption _options;
  readonly byte[] _key;
  readonly byte[]? _fixedIv;
  readonly string _salt;
  readonly string _column;

  public AesValueCodec(ColumnEncryption options, string key, string? fixedIv, string column, string? salt = null) {
    ArgumentNullException.ThrowIfNull(options);
    ArgumentNullException.ThrowIfNull(key);
    _options = options; _column = column;
    _key = options.KeyFormat == KeyFormat.Text ? Encoding.UTF8.GetBytes(key) : FromBase64(key, "key");
    // AES accepts only 128-, 192- and 256-bit keys. A text key counts UTF-8 bytes, so non-ASCII
    // characters take more than one byte each.
    if (_key.Length is not (16 or 24 or 32))
      throw new InvalidOperationException($"{column}: encryption key '{options.Key}' must be 16, 24 or 32 bytes (got {_key.Length} from {options.KeyFormat}).");
    _salt = !options.Salted ? "" : !string.IsNullOrEmpty(salt)
      ? salt! : throw new InvalidOperationException($"{column}: salt '{options.SaltSetting}' is not set.");
    if (options.Mode != AesMode.Ecb && options.Iv == IvPlacement.Fixed) {
      _fixedIv = FromBase64(fixedIv ?? throw new InvalidOperationException($"{column}: setting '{options.IvSetting}' (fixed IV) is not set."), "IV");
      // CBC needs a 16-byte block IV and GCM a 12-byte nonce. ECB uses no IV, so its IV setting is
      // ignored.
      int expected = options.Mode == AesMode.Gcm ? GcmNonceSize : CbcIvSize;
      if (_fixedIv.Length != expected) throw new InvalidOperationException($"{column}: the fixed IV must be {expected} bytes for {options.Mode}.");
    }
  }

  /// <summary>Decrypt a stored cell (string = recognized encoding, <c>byte[]</c> = raw) into its
  /// plaintext and shape.</summary>
  public DecryptedValue Decrypt(object? stored) {
    ArgumentNullException.ThrowIfNull(stored);
    var (cipher, encoding, hexPrefix, hexUpper) = ReadCipher(stored);
    byte[] plain;
    try { plain = DecryptBytes(cipher); }
    catch (CryptographicException) { throw new InvalidOperationException($"{_column}: a value could not be decrypted (wrong key or encryption scheme?)."); }
    var (text, textEncoding) = DecodePlaintext(plain);
    if (!text.StartsWith(_salt, StringComparison.Ordinal)) throw new InvalidOperationException($"{_column}: a decrypted value does not start with the salt (wrong salt?).");
    text = text[_salt.Length..];
    // A comma with no dot marks a decimal-comma value, for example "12,5". "1,234.5" has a dot and
    // is not marked.
    bool decimalComma = text.Contains(',', StringComparison.Ordinal) && !text.Contains('.', StringComparison.Ordinal);
    bool percent = text.EndsWith('%');
    return new DecryptedValue(text, new CipherShape(encoding, hexPrefix, hexUpper, textEncoding, decimalComma, percent));
  }

  /// <summary>Encrypt a plaintext (already rendered for the shape) back into the stored form and
  /// verify the round trip.</summary>
  public object Encrypt(string plaintext, CipherShape shape) {
    ArgumentNullException.ThrowIfNull(plaintext); ArgumentNullException.ThrowIfNull(shape);
    // The salt goes in front of the plaintext before encoding, and Decrypt requires the text to
    // start with it.
    byte[] cipher = EncryptBytes(shape.TextEncoding.GetBytes(_salt + plaintext));
    object stored = shape.Encoding switch {
      CipherEncoding.Hex => (shape.HexPrefix ? "0x" : "") + (shape.HexUpper ? Convert.ToHexString(cipher) : Convert.ToHexStringLower(cipher)),
      CipherEncoding.Binary => cipher,
      _ => Convert.ToBase64String(cipher),
    };
    // Decrypting what is about to be stored confirms that the shape, salt and encoding survive the
    // round trip before the caller writes anything.
    if (!string.Equals(Decrypt(stored).Plaintext, plaintext, StringComparison.Ordinal))
      throw new InvalidOperationException($"{_column}: re-encrypted value did not decrypt back to the new value; nothing is written.");
    return stored;
  }

  /// <summary>Parse a decrypted value as a number: the shape's decimal comma/percent conventions are
  /// stripped (NewValue rows re-apply them), and the number of decimals of the plaintext is returned.</summary>
  public static bool TryParseNumber(DecryptedValue value, out decimal number, out int decimals) {
    ArgumentNullException.ThrowIfNull(value);
    string t = value.Shape.DecimalComma ? value.Plaintext.Replace(',', '.') : value.Plaintext;
    t = value.Shape.PercentSuffix ? t.TrimEnd().TrimEnd('%') : t;
    bool ok = decimal.TryParse(t.Trim(), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number);
    int dot = t.Trim().IndexOf('.', StringComparison.Ordinal);
    // Decimals are counted from the text after the comma becomes a dot and the percent sign is
    // removed. Example: "12,50%" gives "12.50", so 2 decimals.
    decimals = dot < 0 ? 0 : t.Trim().Length - dot - 1;
    return ok;
  }

  /// <summary>Format a (rounded) number back into the shape's decimal/percent conventions.</summary>
  public static string FormatNumber(decimal number, int decimals, CipherShape shape) {
    ArgumentNullException.ThrowIfNull(shape);
    // AwayFromZero rounds 2.345 with 2 decimals to 2.35. The "F" format keeps trailing zeros, so
    // the decimal count survives.
    string s = decimal.Round(number, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    s = shape.DecimalComma ? s.Replace('.', ',') : s;
    return shape.PercentSuffix ? s + "%" : s;
  }

  (byte[] Cipher, CipherEncoding Encoding, bool HexPrefix, bool HexUpper) ReadCipher(object stored) {
    if (stored is byte[] raw) return (raw, CipherEncoding.Binary, false, false);
    string text = (stored as string ?? TextNormalizer.Invariant(stored)!).Trim();
    var enc = _options.Encoding;
    bool prefix = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
    string body = prefix ? text[2..] : text;
    if (enc == CipherEncoding.Auto)
      enc = body.Length % 2 == 0 && body.Length > 0 && body.All(char.IsAsciiHexDigit) ? CipherEncoding.Hex : CipherEncoding.Base64;
    try {
      return enc == CipherEncoding.Hex
        ? (Convert.FromHexString(body), CipherEncoding.Hex, prefix, body.Any(char.IsAsciiLetterUpper))
        : (Convert.FromBase64String(text), CipherEncoding.Base64, false, false);
    }
    catch (FormatException) { throw new InvalidOperationException($"{_column}: a value is not valid {enc} ciphertext."); }
  }

  byte[] DecryptBytes(byte[] data) {
    if (_options.Mode == AesMode.Gcm) {
      // With a fixed nonce the stored bytes are ciphertext plus tag; without one, the 12-byte
      // nonce comes first. The tag is always the last 16 bytes.
      int offset = _fixedIv is null ? GcmNonceSize : 0;
      // Too-short input raises CryptographicException so Decrypt reports it as a decryption
      // failure rather than a range error.
      if (data.Length < offset + GcmTagSize) throw new CryptographicException();
      byte[] nonce = _fixedIv ?? data[..GcmNonceSize];
      byte[] cipher = data[offset..^GcmTagSize];
      byte[] tag = data[^GcmTagSize..];
      byte[] plain = new byte[cipher.Length];
      using var gcm = new AesGcm(_key, GcmTagSize);
      gcm.Decrypt(nonce, cipher, tag, plain);
      return plain;
    }
    using var aes = Aes.Create();
    aes.Key = _key;
    if (_options.Mode == AesMode.Ecb) {
      byte[] raw = aes.DecryptEcb(data, PaddingMode.Zeros);
      int n = raw.Length;
      while (n > 0 && raw[n - 1] == 0) n--;
      // An ASCII UTF-16LE char such as 'A' is 41 00, so the strip above also removes the high byte
      // of the last char and leaves an odd count; one byte is added back. Auto does the same when
      // every second byte up to the restored one is 0x00, as in ASCII UTF-16LE.
      if (n % 2 == 1 && (_options.Plaintext == PlaintextFormat.InvariantUtf16
          || _options.Plaintext == PlaintextFormat.Auto && Enumerable.Range(0, (n + 1) / 2).All(i => raw[2 * i + 1] == 0))) n++; // restore the high 0x00 of the last UTF-16 char
      return raw[..n];
    }
    return _fixedIv is not null
      ? aes.DecryptCbc(data, _fixedIv, PaddingMode.PKCS7)
      : data.Length > CbcIvSize
        ? aes.DecryptCbc(data[CbcIvSize..], data[..CbcIvSize], PaddingMode.PKCS7)
        : throw new CryptographicException();
  }

  byte[] EncryptBytes(byte[] plain) {
    if (_options.Mode == AesMode.Gcm) {
      byte[] nonce = _fixedIv ?? RandomNumberGenerator.GetBytes(GcmNonceSize);
      byte[] cipher = new byte[plain.Length], tag = new byte[GcmTagSize];
      using var gcm = new AesGcm(_key, GcmTagSize);
      gcm.Encrypt(nonce, plain, cipher, tag);
      // The layout mirrors DecryptBytes: nonce only when it is random, then ciphertext, then tag.
      return _fixedIv is not null ? [..cipher, ..tag] : [..nonce, ..cipher, ..tag];
    }
    using var aes = Aes.Create();
    aes.Key = _key;
    if (_options.Mode == AesMode.Ecb) return aes.EncryptEcb(plain, PaddingMode.Zeros);
    if (_fixedIv is not null) return aes.EncryptCbc(plain, _fixedIv, PaddingMode.PKCS7);
    byte[] iv = RandomNumberGenerator.GetBytes(CbcIvSize);
    return [..iv, ..aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)];
  }

  (string Text, Encoding Encoding) DecodePlaintext(byte[] plain) {
    bool utf16 = _options.Plaintext switch {
      PlaintextFormat.InvariantUtf8 => false,
      PlaintextFormat.InvariantUtf16 => true,
      // Auto: an all-ASCII UTF-16LE payload (every second byte 0x00) vs UTF-8
      _ => plain.Length >= 2 && plain.Length % 2 == 0 && Enumerable.Range(0, plain.Length / 2).All(i => plain[2 * i + 1] == 0),
    };
    // The UTF-8 decoder throws on invalid bytes, so a wrong key or wrong format fails here instead
    // of yielding replacement characters.
    var encoding = utf16 ? Encoding.Unicode : new UTF8Encoding(false, true);
    try { return (encoding.GetString(plain), encoding); }
    catch (DecoderFallbackException) { throw new InvalidOperationException($"{_column}: a decrypted value is not valid text (wrong key or plaintext format?)."); }
  }

  byte[] FromBase64(string value, string what) {
    try { return Convert.FromBase64String(value); }
    catch (FormatException) { throw new InvalidOperationException($"{_column}: the encryption {what} for '{_options.Key}' is not valid Base64."); }
  }
}

/// <summary>The shape of a decrypted plaintext, replayed when writing back.</summary>
public sealed record CipherShape(CipherEncoding Encoding, bool HexPrefix, bool HexUpper, Encoding TextEncoding, bool DecimalComma, bool PercentSuffix = false);

/// <summary>A successfully decrypted value.</summary>
public sealed record DecryptedValue(string Plaintext, CipherShape Shape);
