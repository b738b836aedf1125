/*
 * Tests ColumnMasker and its helpers with one fixed key, the "bs" name dictionary and one fake
 * person, so masked values can be compared across calls. It covers rules that change a value and
 * repeat it for the same key, generated identifiers that pass their checks, partial and pattern
 * masking, rules refused at creation, unique derived values, shuffling within groups, text
 * redaction, and masking inside AES-encrypted values.
 */
using System.Text;
using Garsato.Core.Anonymization;
using Garsato.Core.Identity;
using Garsato.Core.Profiles;

namespace Garsato.Tests.Core;

public class MaskingTests
{
    /// <summary>
    /// A constant key, so results are the same on every run; tests that need another key generate
    /// one.
    /// </summary>
    private static readonly MaskingKey Key = MaskingKey.FromBase64(Convert.ToBase64String(new byte[32]));
    private static readonly NameDictionary Names = NameDictionary.ForLocale("bs");
    private static readonly FakePerson Person = new("7", "Ivan", "Kovač", Gender.Male, new DateOnly(1985, 3, 12),
        "1203985170005", "ivan.kovac", true);

    /// <summary>
    /// Builds a masker for the rule and masks one value for the fixed person; by default the
    /// context is column "Col" with the fixed key.
    /// </summary>
    private static object? Mask(RuleDefinition rule, object? value, MaskingContext? context = null) =>
        ColumnMasker.Create(rule, context ?? new MaskingContext(Key, Names, "Col")).Mask(value, Person);

    public static TheoryData<RuleType, object> Rules() => new()
    {
        { RuleType.PersonFirstName, "Marko" },
        { RuleType.PersonLastName, "Petrović" },
        { RuleType.JmbgFromPerson, "0101985170012" },
        { RuleType.DateShift, new DateTime(2020, 1, 1) },
        { RuleType.NumericNoise, 2450.00m },
        { RuleType.FakeEmail, "marko@firma.ba" },
        { RuleType.FakePhone, "+387 61 111 222" },
        { RuleType.FakeAddress, "Titova 1, Sarajevo" },
        { RuleType.FakeIban, "BA391290079401028494" },
        { RuleType.FakeTaxId, "65929970489" },
        { RuleType.GenericText, "private note" },
        { RuleType.Hash, "jdoe" },
        { RuleType.Null, "x" },
    };

    [Theory]
    [MemberData(nameof(Rules))]
    public void EachRuleChangesTheValueAndRepeatsForTheSameKey(RuleType type, object value)
    {
        // Fill adds the built-in default options to the bare rule of each type.
        var rule = RuleDefaults.BuiltIn.Fill(new RuleDefinition(type));
        var first = Mask(rule, value);
        Assert.NotEqual(value, first);
        Assert.Equal(first, Mask(rule, value));
        var otherKey = new MaskingContext(MaskingKey.Generate(), Names, "Col");
        // Only these three rules must change when the key changes.
        if (type is RuleType.NumericNoise or RuleType.Hash or RuleType.FakeTaxId)
            Assert.NotEqual(first, Mask(rule, value, otherKey));
    }

    [Fact]
    public void ProducesValidValuesOfEachKind()
    {
        Assert.True(Iban.IsValid((string)Mask(new RuleDefinition(RuleType.FakeIban), "x")!));
        Assert.True(GermanTaxId.IsValid((string)Mask(new RuleDefinition(RuleType.FakeTaxId), "x")!));
        // The email is built from the person's login part and ignores the input.
        Assert.Equal("ivan.kovac@example.com", Mask(new RuleDefinition(RuleType.FakeEmail), "m@firma.ba"));
        Assert.Equal(Person.Jmbg, Mask(new RuleDefinition(RuleType.JmbgFromPerson), "0101985170012"));
        Assert.Equal("fixed", Mask(new RuleDefinition(RuleType.FixedValue) { Value = "fixed" }, "x"));
        // ValueFromSetting reads the value by name through the context's Settings delegate.
        Assert.Equal("secret", Mask(new RuleDefinition(RuleType.FixedValue) { ValueFromSetting = "s" }, "x",
            new MaskingContext(Key, Names, "Col", Settings: s => s == "s" ? "secret" : null!)));
        // The hash is lower-case hex of the given length after the prefix; the next call shows
        // that the input's case does not matter.
        var hash = (string)Mask(new RuleDefinition(RuleType.Hash) { Prefix = "u_", Length = 12 }, "JDoe")!;
        Assert.Matches("^u_[0-9a-f]{12}$", hash);
        Assert.Equal(hash, Mask(new RuleDefinition(RuleType.Hash) { Prefix = "u_", Length = 12 }, "jdoe"));
        Assert.Equal("Marko", Mask(RuleDefinition.Keep, "Marko"));
    }

    [Fact]
    public void MasksPartsAndPatterns()
    {
        // The built-in PartialMask keeps two leading characters and everything from the @ on.
        Assert.Equal("ja***@firma.ba", Mask(RuleDefaults.BuiltIn.For(RuleType.PartialMask), "jasmi@firma.ba"));
        // With 0 and 4 kept, every digit but the last four becomes *, and the spaces stay.
        Assert.Equal("**** **** **** 1234", Mask(new RuleDefinition(RuleType.PartialMask) { KeepStart = 0, KeepEnd = 4 },
            "4111 1111 1111 1234"));
        // Keeping 2 and 2 of a four-character value still masks all of it.
        Assert.Equal("****", PartialMasker.Apply("abcd", 2, 2, '*', false));

        // A backslash makes the next character literal and # becomes a digit, so this gives "BA-"
        // and four digits.
        var pattern = (string)Mask(new RuleDefinition(RuleType.Pattern) { Pattern = @"B\A-####" }, "x")!;
        Assert.Matches("^BA-[0-9]{4}$", pattern);
        // An int input comes back as an int.
        Assert.IsType<int>(Mask(new RuleDefinition(RuleType.Pattern) { Pattern = "####" }, 12));
        // Validate returns an error for a trailing backslash or "---", and null for a valid
        // pattern.
        Assert.NotNull(ValuePattern.Validate("ABC\\"));
        Assert.NotNull(ValuePattern.Validate("---"));
        Assert.Null(ValuePattern.Validate("###/###/#####"));
        var error = Assert.Throws<ArgumentException>(() =>
            ColumnMasker.Create(new RuleDefinition(RuleType.Pattern) { Pattern = "xyz" }, new MaskingContext(Key, Names, "Col")));
        // Creation errors begin with the column name.
        Assert.StartsWith("Col:", error.Message);
    }

    [Fact]
    public void RefusesRulesTheColumnCannotTake()
    {
        // A Null rule on a non-nullable column, a hash length of 2, and the {nick} template are
        // all refused when the masker is created.
        Assert.Throws<ArgumentException>(() => ColumnMasker.Create(new RuleDefinition(RuleType.Null),
            new MaskingContext(Key, Names, "Col", IsNullable: false)));
        Assert.Throws<ArgumentException>(() => ColumnMasker.Create(new RuleDefinition(RuleType.Hash) { Length = 2 },
            new MaskingContext(Key, Names, "Col")));
        Assert.Throws<ArgumentException>(() => ColumnMasker.Create(new RuleDefinition(RuleType.Derived) { Template = "{nick}" },
            new MaskingContext(Key, Names, "Col")));
        // DateShift fails only when it masks a value that is not a date.
        Assert.Throws<NotSupportedException>(() => Mask(new RuleDefinition(RuleType.DateShift), "not a date"));
    }

    [Fact]
    public void DerivesValuesFromThePersonAndKeepsThemUnique()
    {
        // With Unique set, the masker remembers what it gave out, so the same person's second
        // value gets a 2 appended.
        var masker = ColumnMasker.Create(RuleDefaults.BuiltIn.Fill(new RuleDefinition(RuleType.Derived) { Unique = true }),
            new MaskingContext(Key, Names, "Col"));
        Assert.Equal("ivan.kovac", masker.Mask("a", Person));
        Assert.Equal("ivan.kovac2", masker.Mask("b", Person));
        Assert.Equal("Kovač-7", DerivedTemplate.Render("{Last}-{id}", Person));

        // 12 caps the length; the reserved value blocks its differently cased twin, so even the
        // first resolve gets 2 and keeps the input's case.
        var resolver = new UniqueValueResolver(12);
        resolver.Reserve("ana@x.ba");
        Assert.Equal("ANA2@x.ba", resolver.Resolve("ANA@x.ba"));
        Assert.Equal("ANA3@x.ba", resolver.Resolve("ANA@x.ba"));
        var shortColumn = new UniqueValueResolver(5);
        // Too long a value is cut to the limit, and a suffix replaces its end so the result still
        // fits.
        Assert.Equal("abcde", shortColumn.Resolve("abcdefg"));
        Assert.Equal("abcd2", shortColumn.Resolve("abcdefg"));
    }

    [Fact]
    public void ShufflesWithinGroups()
    {
        // Two groups of ten: each keeps its own values, and the shuffle moves them.
        int[] values = [.. Enumerable.Range(1, 20)];
        object?[] groups = [.. values.Select(v => v <= 10 ? "a" : "b")];
        var shuffled = Shuffler.Shuffle(Key, "Salary", values, groups);
        // The same key and column name give the same order.
        Assert.Equal(shuffled, Shuffler.Shuffle(Key, "Salary", values, groups));
        Assert.Equal(values.Take(10), shuffled.Take(10).Order());
        Assert.Equal(values.Skip(10), shuffled.Skip(10).Order());
        Assert.NotEqual(values.Take(10), shuffled.Take(10));
        Assert.NotEqual(values.Skip(10), shuffled.Skip(10));
        // A groups array shorter than the values is refused.
        Assert.Throws<ArgumentException>(() => Shuffler.Shuffle(Key, "Salary", values, ["a"]));
    }

    [Fact]
    public void RedactsPersonalDataInsideText()
    {
        var rule = RuleDefaults.BuiltIn.For(RuleType.RedactText);
        var weber = new PersonNames("Anna", "Weber", "Lena", "Krüger");
        var redactor = TextRedactor.FromRule(rule, Key, NameDictionary.ForLocale("de"));

        var text = "Bitte rufen Sie Frau Weber unter 0171 2345678 an oder schreiben an a.weber@web.de.";
        // PersonNames pairs the real names with their replacements, as the first assertion shows.
        var redacted = redactor.Redact(text, weber);
        // The surname is swapped, and the phone keeps its leading digits while the rest is
        // replaced.
        Assert.StartsWith("Bitte rufen Sie Frau Krüger unter 017", redacted);
        Assert.DoesNotContain("2345678", redacted);
        Assert.Contains("@example.com.", redacted);
        Assert.Equal(redacted, redactor.Redact(text, weber));
        // Find reports the findings in text order, with their kinds.
        Assert.Equal([TextDetectors.KnownPerson, TextDetectors.Phone, TextDetectors.Email],
            redactor.Find(text, weber).Select(f => f.Kind));

        // Without person names, the IBAN becomes another valid one, and the tax ID and street
        // address are replaced.
        var iban = redactor.Redact("IBAN DE89370400440532013000, Steuer-ID 65929970489, Hauptstraße 12.");
        Assert.True(Iban.IsValid(iban.Split(' ')[1].TrimEnd(',')));
        Assert.DoesNotContain("65929970489", iban);
        Assert.DoesNotContain("Hauptstraße 12", iban);

        const string plain = "Nothing personal here.";
        // Text with nothing found comes back as the same instance.
        Assert.Same(plain, redactor.Redact(plain));
        // A sensitive term replaces the whole text with the default marker.
        Assert.Equal(TextRedactor.DefaultMarker, redactor.Redact("Er hat Diabetes seit 2010."));
        Assert.Equal("diabetes", redactor.FindSensitiveTerm("wegen diabetes"));

        // Tags mode puts a kind tag in place of each finding, and the wildcard term matches inside
        // a longer word, so the custom marker replaces the whole text.
        var tags = TextRedactor.FromRule(rule with { Replacement = TextReplacement.Tags, SensitiveLists = null,
            SensitiveTerms = new StringList(["*arzt*"]), SensitiveMarker = "[X]" }, Key, Names);
        Assert.Equal("Mail [EMAIL] am 10.0.0.1", tags.Redact("Mail a@b.de am 10.0.0.1"));
        Assert.Equal("[X]", tags.Redact("beim Hausarztbesuch"));
        // An unknown sensitive list name fails when the redactor is built.
        Assert.Throws<ArgumentException>(() => TextRedactor.FromRule(rule with { SensitiveLists = new StringList(["nope"]) }, Key, Names));

        var column = ColumnMasker.Create(rule, new MaskingContext(Key, Names, "Note"));
        Assert.NotEqual("Ruf 0171 2345678", column.Mask("Ruf 0171 2345678"));
    }

    [Fact]
    public void MasksEncryptedColumnsInsideTheCipher()
    {
        var aesKey = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef"));
        var iv = Convert.ToBase64String(new byte[16]);
        foreach (var encryption in new[]
        {
            new ColumnEncryption("k") { Mode = AesMode.Cbc, Encoding = CipherEncoding.Base64 },
            new ColumnEncryption("k") { Mode = AesMode.Cbc, Iv = IvPlacement.Fixed, Encoding = CipherEncoding.Hex },
            new ColumnEncryption("k") { Mode = AesMode.Gcm },
            new ColumnEncryption("k") { Mode = AesMode.Ecb, Plaintext = PlaintextFormat.InvariantUtf16, Salted = true },
        })
        {
            // Resolves the key, the IV and the salt under names formed from the key setting "k".
            string? Settings(string name) => name == "k" ? aesKey : name == "k.iv" ? iv : name == "k.salt" ? "s!" : null;
            var codec = new AesValueCodec(encryption, aesKey, iv, "Col", "s!");
            var stored = codec.Encrypt("Marko", new CipherShape(encryption.Encoding, false, false,
                encryption.Plaintext == PlaintextFormat.InvariantUtf16 ? Encoding.Unicode : Encoding.UTF8, false));
            Assert.Equal("Marko", codec.Decrypt(stored).Plaintext);

            var masker = ColumnMasker.Create(new RuleDefinition(RuleType.PersonFirstName),
                new MaskingContext(Key, Names, "Col", Settings: Settings, Encryption: encryption));
            // The masker works on the decrypted value, and Describe decrypts the stored result
            // back to the masked first name.
            var masked = masker.Mask(stored, Person);
            Assert.True(masker.IsEncrypted);
            Assert.Equal("Ivan", masker.Describe(masked));
        }

        // An ECB value written as UTF-16 is read back as UTF-16 when the format is detected.
        var ecb = new ColumnEncryption("k") { Mode = AesMode.Ecb };
        // Encrypted as UTF-16 but decrypted by a codec without that setting, the shape reports the
        // detected encoding.
        var utf16 = new AesValueCodec(ecb with { Plaintext = PlaintextFormat.InvariantUtf16 }, aesKey, null, "Col")
            .Encrypt("Ana", new CipherShape(CipherEncoding.Base64, false, false, Encoding.Unicode, false));
        var detected = new AesValueCodec(ecb, aesKey, null, "Col").Decrypt(utf16);
        Assert.Equal(("Ana", Encoding.Unicode), (detected.Plaintext, detected.Shape.TextEncoding));

        var noise = ColumnMasker.Create(new RuleDefinition(RuleType.NumericNoise),
            new MaskingContext(Key, Names, "Col", Settings: _ => aesKey, Encryption: new ColumnEncryption("k")));
        var amount = new AesValueCodec(new ColumnEncryption("k"), aesKey, null, "Col")
            .Encrypt("12,50%", new CipherShape(CipherEncoding.Base64, false, false, Encoding.UTF8, true, true));
        // The masked amount keeps its comma decimal and percent sign.
        Assert.Matches(@"^\d+,\d\d%$", noise.Describe(noise.Mask(amount)));

        // A missing key setting fails at masking, not at creation; the next key is refused when
        // the codec is built.
        var missing = ColumnMasker.Create(new RuleDefinition(RuleType.Hash),
            new MaskingContext(Key, Names, "Col", Settings: _ => null!, Encryption: new ColumnEncryption("k")));
        Assert.Throws<InvalidOperationException>(() => missing.Mask("abc"));
        Assert.Throws<InvalidOperationException>(() => new AesValueCodec(new ColumnEncryption("k"), "c2hvcnQ=", null, "Col"));
    }
}
