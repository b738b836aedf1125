/*
 * Turns one masking rule into a per-column replacement function and applies it value by value. The
 * constructor reads the encryption settings, sets up uniqueness tracking and builds a delegate
 * once by switching on the rule type. Mask calls that delegate for each non-null value. For an
 * encrypted column, Mask decrypts the value first and encrypts the result. Most generators draw
 * from a deterministic stream seeded by the context key, the rule type and the value's invariant
 * text, so equal inputs give equal outputs. Values passed to Reserve are avoided only by values
 * generated afterwards, and the uniqueness sets grow for the life of the instance.
 */
using System.Buffers.Binary;
using System.Globalization;
using Garsato.Core.Identity;
using Garsato.Core.Profiles;

namespace Garsato.Core.Anonymization;

/// <summary>Replaces values in a column with rule-generated surrogates.</summary>
public sealed class ColumnMasker
{
  public const decimal DefaultNoisePercent = 10m;
  public const int DefaultDateShiftDays = 30;
  public const string EmailDomain = "example.com";
  public const int DefaultHashLength = 12;
  public const int DefaultKeepStart = 2;
  public const string DefaultMaskChar = "*";

  /// <summary>
  /// Upper bound on candidate attempts in Generate before it throws; attempt numbers 0 to 999 each
  /// seed a different stream.
  /// </summary>
  private const int MaxUniqueAttempts = 1000;
  /// <summary>
  /// Pool for GenericText; one entry is picked from the value's stream, so equal inputs get the
  /// same sentence.
  /// </summary>
  private static readonly string[] PlaceholderTexts = [
    "Lorem ipsum dolor sit amet.",
    "Lorem ipsum dolor sit amet, consectetur adipiscing elit.",
    "Sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.",
    "Ut enim ad minim veniam, quis nostrud exercitation.",
    "Duis aute irure dolor in reprehenderit in voluptate velit esse."];

  private readonly RuleDefinition _rule;
  private readonly MaskingContext _context;
  /// <summary>
  /// The replacement delegate built once by Build; for encrypted columns it receives the decrypted
  /// plaintext instead of the stored value.
  /// </summary>
  private readonly Func<object, FakePerson?, object?> _mask;
  /// <summary>
  /// Created only for FakeEmail and for Derived rules marked unique; it gets the context's
  /// MaxLength, which is null for encrypted columns.
  /// </summary>
  private readonly UniqueValueResolver? _unique;
  /// <summary>
  /// Lazy, so the key, IV and salt settings are read only when the first encrypted value is masked
  /// or described; a missing key fails there, not at construction.
  /// </summary>
  private readonly Lazy<AesValueCodec>? _codec;
  /// <summary>
  /// JMBGs already issued by GenerateJmbg, compared exactly, so no two rows receive the same
  /// generated one.
  /// </summary>
  private readonly HashSet<string> _jmbgs = new(StringComparer.Ordinal);
  /// <summary>
  /// Values produced by Generate or reserved from the data, compared case-insensitively, so
  /// candidates differing only in letter case count as a collision.
  /// </summary>
  private readonly HashSet<string> _generated = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Maps an input key to the unique value it already received, so a repeated input reuses that
  /// value instead of consuming another.
  /// </summary>
  private readonly Dictionary<string, string> _generatedFor = new(StringComparer.Ordinal);

  private ColumnMasker(RuleDefinition rule, MaskingContext context)
  {
    _rule = rule;
    if (context.Encryption is { } encryption)
    {
      _codec = new Lazy<AesValueCodec>(() =>
      {
        var e = encryption;
        // The key is resolved through the context's Settings callback; a missing callback or
        // missing value both end in the exception.
        var secret = context.Settings?.Invoke(encryption.Key)
          ?? throw new InvalidOperationException(
            $"{context.Column}: encryption key '{encryption.Key}' is not set.");

        // A fixed IV is read from settings only for non-ECB modes with Fixed IV placement, and a
        // salt only when Salted is set; otherwise null is passed.
        return new AesValueCodec(e, secret,
          fixedIv: encryption.Mode != AesMode.Ecb && e.Iv == IvPlacement.Fixed
            ? context.Settings?.Invoke(e.IvSetting) : null,
          column: context.Column,
          salt: e.Salted ? context.Settings?.Invoke(e.SaltSetting) : null);
      });

      // MaxLength on the masking context is the wire-text length.
      context = context with { MaxLength = null };
    }

    _context = context;
    if (rule.Type == RuleType.FakeEmail || (rule.Type == RuleType.Derived && rule.Unique == true))
      _unique = new(context.MaxLength);

    // Build runs last because its branches read _context and _unique; invalid rule settings throw
    // ArgumentException here, so a bad rule fails at creation.
    _mask = Build();
  }

  public static ColumnMasker Create(RuleDefinition rule, MaskingContext context)
  {
    ArgumentNullException.ThrowIfNull(rule);
    ArgumentNullException.ThrowIfNull(context);
    return new ColumnMasker(rule, context);
  }

  /// <summary>The rule's type.</summary>
  public RuleType Rule => _rule.Type;

  /// <summary>Values already present in the data and that must not be generated.</summary>
  public void Reserve(IEnumerable<string> values)
  {
    ArgumentNullException.ThrowIfNull(values);
    foreach (var value in values)
    {
      // Reserved values feed both trackers: the resolver used by FakeEmail and unique Derived, and
      // the set that Generate checks candidates against.
      _unique?.Reserve(value);
      _generated.Add(value);
    }
  }

  /// <summary>True when the column is encrypted, so <see cref="Mask"/> returns ciphertext.</summary>
  public bool IsEncrypted => _codec is not null;

  /// <summary>
  /// Produces the replacement. <paramref name="person"/> is the row's person when the
  /// profile declares one; deriving rules need it.
  /// </summary>
  public object? Mask(object? value, FakePerson? person = null)
  {
    // Null and DBNull pass through unchanged, so no rule, not even FixedValue, fills empty cells.
    if (value is null or DBNull)
      return value;

    // Keep and Null need no plaintext, so under them an encrypted value is kept or nulled without
    // being decrypted.
    if (_codec is null || _rule.Type is RuleType.Keep or RuleType.Null)
      return _mask(value, person);

    // Encrypted column: decrypt, apply the rule to the plaintext, encrypt the result.
    var decrypted = _codec.Value.Decrypt(value);
    string result;

    if (_rule.Type == RuleType.NumericNoise)
    {
      // Noise is applied to the parsed number because the plaintext is text; the parsed decimal
      // count becomes the rounding when the rule sets none.
      if (!AesValueCodec.TryParseNumber(decrypted, out var sourceNumber, out var decimals))
        throw new InvalidOperationException($"{_context.Column}: a decrypted value is not a number.");

      result = AesValueCodec.FormatNumber(
        (decimal)AddNoise(sourceNumber), _rule.Round ?? decimals, decrypted.Shape);
    }
    else
    {
      var masked = _mask(decrypted.Plaintext, person);
      // A null replacement becomes empty text before encryption; any other result is converted
      // with TextNormalizer.Invariant.
      result = masked is null ? "" : TextNormalizer.Invariant(masked);
    }

    return _codec.Value.Encrypt(result, decrypted.Shape);
  }

  /// <summary>The original text of an encrypted value, for the preserved-values log.</summary>
  /// <param name="value">The stored value, cipher text included.</param>
  public string? Describe(object? value)
  {
    if (value is null or DBNull)
      return null;

    // Plain columns return the value's invariant text; encrypted columns return the decrypted
    // plaintext, which needs the key setting just as Mask does.
    return _codec is null ? TextNormalizer.Invariant(value) : _codec.Value.Decrypt(value).Plaintext;
  }

  /// <summary>
  /// Chooses the delegate once per column. Null on a non-nullable column and rules with bad
  /// settings throw here. Shuffle builds a delegate that throws only when called, because it works
  /// on the whole column.
  /// </summary>
  private Func<object, FakePerson?, object?> Build() => _rule.Type switch
  {
    RuleType.Keep => (value, _) => value,
    RuleType.Null when !_context.IsNullable =>
      throw Invalid("Null can only be used on nullable columns."),
    RuleType.Null => (_, _) => null,
    RuleType.FixedValue => BuildFixedValue(),
    RuleType.PersonFirstName => (value, person) =>
      Text(person?.FirstName ?? Stream(value).Pick(_context.Names.FirstNames(Gender.Unknown))),
    RuleType.PersonLastName => (value, person) =>
      Text(person?.LastName ?? Stream(value).Pick(_context.Names.LastNames)),
    RuleType.JmbgFromPerson => (value, person) => person?.Jmbg ?? GenerateJmbg(value),
    RuleType.DateShift => (value, person) => ShiftDate(value, person),
    RuleType.NumericNoise => (value, _) => AddNoise(value),
    RuleType.FakeEmail => (value, person) => _unique!.Resolve(FakeEmail(value, person)),
    RuleType.FakePhone => (value, _) => Text(FakePhone(Stream(value))),
    RuleType.FakeAddress => (value, _) => Text(FakeAddress(Stream(value))),
    RuleType.FakeIban => (value, _) => Text(FakeIban(Stream(value))),
    RuleType.FakeTaxId => BuildFakeTaxId(),
    RuleType.Derived => BuildDerived(),
    RuleType.GenericText => (value, _) => Text(Stream(value).Pick(PlaceholderTexts)),
    RuleType.Hash => BuildHash(),
    RuleType.PartialMask => BuildPartialMask(),
    RuleType.Pattern => BuildPattern(),
    RuleType.RedactText => BuildRedactText(),
    RuleType.Shuffle => (_, _) => throw new InvalidOperationException(
      $"{_context.Column}: Shuffle is applied to the whole column; use Shuffler."),
    _ => throw Invalid($"Rule '{_rule.Type}' is not supported."),
  };

  private Func<object, FakePerson?, object?> BuildFixedValue()
  {
    string fixedValue;
    // A setting name takes precedence over a literal value. The text is read once here, so every
    // non-null row gets the same string, returned without truncation.
    if (_rule.ValueFromSetting is { } settingKey)
    {
      fixedValue = _context.Settings?.Invoke(settingKey)
        ?? throw Invalid($"FixedValue needs setting '{settingKey}', which is not set.");
    }
    else
    {
      fixedValue = _rule.Value ?? throw Invalid("FixedValue needs 'value' or 'valueFromSetting'.");
    }

    return (_, _) => fixedValue;
  }

  private Func<object, FakePerson?, object?> BuildDerived()
  {
    var template = _rule.Template;
    if (string.IsNullOrWhiteSpace(template))
      throw Invalid("Derived needs a 'template'.");

    // Validated now, not once per row.
    var unknown = DerivedTemplate.UnknownPlaceholders(template);
    if (unknown.Count > 0)
      throw Invalid("Derived template has unknown placeholders: " + string.Join(", ", unknown) + ".");

    return (_, person) =>
    {
      // A Derived value comes entirely from the person, so a row without one stops the run rather
      // than getting an arbitrary value.
      if (person is null)
        throw new InvalidOperationException(
          $"{_context.Column}: Derived needs the row's person, but the row has none.");

      var derived = Text(DerivedTemplate.Render(template, person,
        _rule.Lowercase == true, _rule.StripDiacritics == true));

      // Username-like columns must not collide with other people's.
      return _unique is null ? derived : _unique.Resolve(derived);
    };
  }

  private Func<object, FakePerson?, object?> BuildHash()
  {
    // Length counts hex characters. (length + 1) / 2 bytes are drawn and the hex is cut back. For
    // example, length 12 takes 6 bytes, and length 5 takes 3 bytes (6 hex characters) trimmed to
    // 5.
    var length = _rule.Length ?? DefaultHashLength;
    if (length is < 4 or > 64)
      throw Invalid("Hash length must be from 4 to 64 characters.");

    var prefix = _rule.Prefix ?? "";
    // A Guid maps to a Guid built from 16 hashed bytes of its D-format text, ignoring prefix and
    // length. Strings are lowercased first, so inputs differing only in case hash alike; the
    // prefix is added before MaxLength truncation.
    return (value, _) => value switch
    {
      Guid guid => (object)new Guid(HashBytes(guid.ToString("D"), 0, 16)),
      string text => Generate(text.ToLowerInvariant(), attempt =>
        Text(prefix + Convert.ToHexStringLower(HashBytes(text.ToLowerInvariant(), attempt, (length + 1) / 2))[..length])),
      _ => throw Unsupported(value),
    };
  }

  private byte[] HashBytes(string input, int attempt, int count)
  {
    // Attempt 0 uses the two-part stream, and later attempts add the attempt number, so retries
    // for one input give different but reproducible bytes.
    var stream = attempt == 0
      ? _context.Key.Stream("Hash", input)
      : _context.Key.Stream("Hash", input, attempt.ToString(CultureInfo.InvariantCulture));

    var output = new byte[count];
    Span<byte> word = stackalloc byte[8];

    // Fills output eight bytes at a time from little-endian 64-bit draws, cutting the last word to
    // what remains. For example, count 6 copies 6 bytes of one word, and count 16 uses two full
    // words.
    for (var offset = 0; offset < count; offset += 8)
    {
      BinaryPrimitives.WriteUInt64LittleEndian(word, stream.NextUInt64());
      word[..Math.Min(8, count - offset)].CopyTo(output.AsSpan(offset));
    }

    return output;
  }

  private Func<object, FakePerson?, object?> BuildPartialMask()
  {
    var keepStart = _rule.KeepStart ?? DefaultKeepStart;
    var keepEnd = _rule.KeepEnd ?? 0;
    if (keepStart < 0 || keepEnd < 0)
      throw Invalid("PartialMask keepStart and keepEnd must be 0 or more.");

    var maskChar = _rule.MaskChar ?? DefaultMaskChar;
    if (maskChar.Length != 1)
      throw Invalid("PartialMask maskChar must be a single character.");

    var keepDomain = _rule.KeepDomain == true;
    return (value, _) =>
    {
      if (value is not string text)
        throw Unsupported(value);

      // keepStart defaults to 2 and keepEnd to 0; the masked text is then truncated to MaxLength.
      return Text(PartialMasker.Apply(text, keepStart, keepEnd, maskChar[0], keepDomain));
    };
  }

  private Func<object, FakePerson?, object?> BuildFakeTaxId() =>
    (value, _) =>
    {
      // The invariant text is both the uniqueness key and the seed, so a string "123" and a long
      // 123 share one generated tax ID.
      var key = TextNormalizer.Invariant(value);

      // Uniqueness is forced here whatever the rule's Unique flag says; numeric columns parse the
      // generated digits back into their own type.
      return value switch
      {
        string => (object)Text(Generate(key, attempt => GermanTaxId.Create(attempt == 0
          ? _context.Key.Stream("FakeTaxId", key)
          : _context.Key.Stream("FakeTaxId", key, attempt.ToString(CultureInfo.InvariantCulture))), unique: true)),

        // Numeric identifier columns keep their CLR type instead of becoming strings.
        long => long.Parse(Generate(key, attempt => GermanTaxId.Create(attempt == 0
          ? _context.Key.Stream("FakeTaxId", key)
          : _context.Key.Stream("FakeTaxId", key, attempt.ToString(CultureInfo.InvariantCulture))), unique: true), CultureInfo.InvariantCulture),
        decimal => decimal.Parse(Generate(key, attempt => GermanTaxId.Create(attempt == 0
          ? _context.Key.Stream("FakeTaxId", key)
          : _context.Key.Stream("FakeTaxId", key, attempt.ToString(CultureInfo.InvariantCulture))), unique: true), CultureInfo.InvariantCulture),
        _ => throw Unsupported(value),
      };
    };

  private Func<object, FakePerson?, object?> BuildPattern()
  {
    var pattern = _rule.Pattern;
    // The pattern is checked once at build time; a non-null result is the error message.
    var invalid = ValuePattern.Validate(pattern);
    if (invalid is not null)
      throw Invalid(invalid);

    return (value, _) =>
    {
      var key = TextNormalizer.Invariant(value);

      // Strings get the rendered text directly. int, long and short columns must render a whole
      // number, checked by ParseWhole and range-checked by ToNumber. Both paths go through
      // Generate, so unique rules compare the rendered text.
      return value switch
      {
        string => (object)Generate(key, attempt => Text(
          ValuePattern.Render(pattern!, attempt == 0
            ? _context.Key.Stream("Pattern", key)
            : _context.Key.Stream("Pattern", key, attempt.ToString(CultureInfo.InvariantCulture))))),

        int or long or short => ToNumber(value, Generate(key, attempt =>
          ParseWhole(ValuePattern.Render(pattern!, attempt == 0
            ? _context.Key.Stream("Pattern", key)
            : _context.Key.Stream("Pattern", key, attempt.ToString(CultureInfo.InvariantCulture))))
            .ToString(CultureInfo.InvariantCulture))),
        _ => throw Unsupported(value),
      };
    };
  }

  private Func<object, FakePerson?, object?> BuildRedactText()
  {
    TextRedactor redactor;
    try
    {
      // Rule errors from the redactor are rethrown through Invalid, so they carry the column name
      // like other build errors.
      redactor = TextRedactor.FromRule(_rule, _context.Key, _context.Names);
    }
    catch (ArgumentException exception)
    {
      throw Invalid(exception.Message);
    }

    return (value, person) =>
    {
      if (value is not string text)
        throw Unsupported(value);

      // The row person's names are passed to the redactor. When nothing changed, the original
      // object is returned instead of a possibly truncated copy.
      var redacted = redactor.Redact(text, PersonNames.For(person, _context.Persons));
      return ReferenceEquals(redacted, text) ? value : Text(redacted);
    };
  }

  private long ParseWhole(string text)
  {
    // NumberStyles.None accepts digits only, with no sign, spaces or separators; for example,
    // '0042' parses to 42, but '-5' or '4 2' throws.
    if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
      throw new InvalidOperationException(
        $"{_context.Column}: the pattern gives '{text}', which is not a whole number; " +
        "use only # and literal digits for number columns.");

    return number;
  }

  private object ToNumber(object original, string text)
  {
    // The text always comes from ParseWhole through Generate, so it parses. int and short are
    // converted only within their maximum; for example, 40000 fits int, but for a short column it
    // throws.
    var number = long.Parse(text, CultureInfo.InvariantCulture);

    // Range is checked before conversion; silent overflow is not acceptable here.
    return original switch
    {
      int when number <= int.MaxValue => (object)(int)number,
      short when number <= short.MaxValue => (short)number,
      long => number,
      _ => throw new InvalidOperationException(
        $"{_context.Column}: the pattern gives {text}, which is too large for the column's type."),
    };
  }

  private string Generate(string input, Func<int, string> candidate, bool unique = false)
  {
    // Without uniqueness, attempt 0 is returned directly and nothing is recorded.
    if (!unique && _rule.Unique != true)
      return candidate(0);

    // One column normally has one key. If a row appears again, reusing the value
    // preserves relational consistency and returns immediately.
    if (_generatedFor.TryGetValue(input, out var existing))
      return existing;

    // Each attempt seeds a different stream. A candidate already generated or reserved, ignoring
    // case, is skipped, and the first new one is remembered for this input.
    for (var attempt = 0; attempt < MaxUniqueAttempts; attempt++)
    {
      var value = candidate(attempt);
      if (!_generated.Add(value))
        continue;

      _generatedFor[input] = value;
      return value;
    }

    throw new InvalidOperationException(
      $"{_context.Column}: could not generate a unique {_rule.Type} value; make the pattern or hash longer.");
  }

  private object? ShiftDate(object value, FakePerson? person)
  {
    var range = _rule.Days ?? DefaultDateShiftDays;

    // With a person_set the shift belongs to the person, so the person's dates
    // move together; without one it is chosen per row.
    var random = person is null ? Stream(value) : _context.Key.Stream(_context.PersonSet ?? "", "DateShift", person.Key);
    // The draw gives the shift in days, and a zero draw becomes +range so every date moves; with
    // the default 30, a zero becomes 30 days later.
    var offset = random.NextInRange(-range, range);
    if (offset == 0)
      offset = range;

    return value switch
    {
      DateTime dateTime => (object)dateTime.AddDays(offset),
      DateTimeOffset dateTimeOffset => dateTimeOffset.AddDays(offset),
      DateOnly dateOnly => dateOnly.AddDays(offset),
      _ => throw Unsupported(value),
    };
  }

  private object AddNoise(object value)
  {
    // All supported types go through decimal, so a double or float outside decimal's range throws
    // on conversion.
    var number = value switch
    {
      decimal m => m,
      double d => (decimal)d,
      float f => (decimal)f,
      int i => i,
      long l => l,
      short s => s,
      byte b => b,
      _ => throw Unsupported(value),
    };
    var percent = _rule.Percent ?? DefaultNoisePercent;

    // Symmetric: the default 10% yields a factor in [0.9, 1.1].
    var factor = 1m + ((decimal)Stream(value).NextDouble() * 2m - 1m) * percent / 100m;
    // For example, 200 with a draw of 0.75 and 10% gives factor 1 + 0.5 × 0.1 = 1.05 and result
    // 210.
    var result = number * factor;

    // Integer types always round to whole numbers; other types round only when the rule sets
    // Round, half away from zero. Min and Max clamp after rounding.
    var decimals = value is int or long or short or byte ? 0 : _rule.Round;
    if (decimals is not null)
      result = Math.Round(result, decimals.Value, MidpointRounding.AwayFromZero);

    if (_rule.Min is { } minimum && result < minimum)
      result = minimum;

    if (_rule.Max is { } maximum && result > maximum)
      result = maximum;

    // The result keeps the input's type. Integer types are clamped to their range first, and byte
    // is the only case left for the last branch.
    return value switch
    {
      decimal => result,
      double => (double)result,
      float => (float)result,
      int => (int)Math.Clamp(result, int.MinValue, int.MaxValue),
      long => (long)Math.Clamp(result, long.MinValue, long.MaxValue),
      short => (short)Math.Clamp(result, short.MinValue, short.MaxValue),
      _ => (byte)Math.Clamp(result, 0, 255),
    };
  }

  private string GenerateJmbg(object value)
  {
    var random = Stream(value);
    // A valid source JMBG keeps its gender, so the serial range matches; otherwise the gender is
    // drawn from the value's stream.
    var sex = Jmbg.IsValid(TextNormalizer.Invariant(value).AsSpan())
      ? Jmbg.GetGender(TextNormalizer.Invariant(value).AsSpan())
      : random.Next(2) == 0 ? Gender.Male : Gender.Female;

    var (lowSerial, highSerial) = Jmbg.SerialRange(sex);
    var serialCount = highSerial - lowSerial + 1;

    // Up to 100 birth dates and regions are tried; each date is in 1960–2004 plus up to 364 days.
    // Each try scans the whole serial range from a random start. TryCreate may return null, and a
    // JMBG already issued is skipped.
    for (var attempt = 0; attempt < 100; attempt++)
    {
      var date = new DateOnly(random.NextInRange(1960, 2004), 1, 1).AddDays(random.Next(365));
      var region = random.Pick(Jmbg.DefaultRegions);
      var first = random.Next(serialCount);

      for (var offset = 0; offset < serialCount; offset++)
      {
        var candidate = Jmbg.TryCreate(date, region, lowSerial + (first + offset) % serialCount);
        if (candidate is not null && _jmbgs.Add(candidate))
          return candidate;
      }
    }

    throw new InvalidOperationException($"{_context.Column}: could not generate a unique JMBG.");
  }

  private string FakeEmail(object value, FakePerson? person)
  {
    // With a person, the local part is first.last, lowercased, without diacritics or spaces.
    // Without one, it is 'user' plus 8 digits from the value's stream. Duplicates are settled by
    // the unique resolver in Build.
    var local = person is null
      ? "user" + Stream(value).Digits(8)
      : TextNormalizer.StripDiacritics($"{person.FirstName}.{person.LastName}")
        .Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();

    return $"{local}@{EmailDomain}";
  }

  private string FakePhone(DeterministicStream random)
  {
    // A number dictionary's phone pattern takes over phone-number generation.
    if (_context.Names.PhonePattern is not { } pattern)
      return $"+387 6{random.Next(7)} {random.Digits(3)} {random.Digits(3)}";

    return ValuePattern.Render(pattern, random);
  }

  private string FakeIban(DeterministicStream random)
  {
    // IBANs differ per country, so a number dictionary's country and BBAN
    // pattern take over when both are given.
    if (_context.Names is { IbanCountry: { } country, IbanBban: { } bban })
      return Iban.Create(country, ValuePattern.Render(bban, random));

    return Iban.Create("BA", random.Digits(16));
  }

  private string FakeAddress(DeterministicStream random)
  {
    var names = _context.Names;
    // An empty dictionary is detected only when the first address is masked, and it throws
    // ArgumentException then.
    if (names.Streets.Count == 0 || names.Cities.Count == 0)
      throw Invalid("The name dictionary has no streets or cities for FakeAddress.");

    return string.Create(CultureInfo.InvariantCulture,
      $"{random.Pick(names.Streets)} {random.NextInRange(1, 150)}, {random.Pick(names.Cities)}");
  }

  /// <summary>
  /// For encrypted columns, MaxLength was cleared in the constructor, so plaintext is not cut here.
  /// </summary>
  private string Text(string value) => TextNormalizer.Truncate(value, _context.MaxLength);

  /// <summary>
  /// The seed holds only the rule type name and the value text, so two columns with the same rule
  /// and value under one key get the same stream.
  /// </summary>
  private DeterministicStream Stream(object value) =>
    _context.Key.Stream(_rule.Type.ToString(), TextNormalizer.Invariant(value));

  private ArgumentException Invalid(string message) =>
    new($"{_context.Column}: {message}");

  private NotSupportedException Unsupported(object value) =>
    new($"{_context.Column}: rule {_rule.Type} does not support values of type {value.GetType().Name}.");
}
