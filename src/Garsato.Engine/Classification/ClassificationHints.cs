/*
 * Produces first-pass anonymization hints for a database schema. Suggest walks every table and
 * column once. Binary-typed or ciphertext-like columns are listed as encrypted candidates, and
 * text columns named like created_by go to a separate picker list. Other columns get a rule from
 * FromName, falling back to FromValues when samples are supplied. Each table's column suggestions
 * then feed SuggestTable, which classifies the table by its name first and by the strength of its
 * column hints after. ColumnsToSample tells a caller which columns to sample before calling
 * Suggest.
 */
using System.Text.RegularExpressions;
using Garsato.Core.Identity;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Engine.Classification;

/// <summary>
/// Heuristic classification hints for a database schema: table sensitivity by shape and name,
/// column pseudonymization rules by name and, optionally, sampled values. Column-name hints run on
/// the schema alone; sampled values upgrade them to validated suggestions.
/// </summary>
public static partial class ClassificationHints
{
    /// <summary>A table this small, referenced by other tables and with no personal data, looks like reference data.</summary>
    public const long SmallTableRows = 1000;

    /// <summary>Fraction of sampled non-null values that must match a data signal.</summary>
    public const double SampleMatchThreshold = 0.5;

    /// <param name="samples">Column → sampled non-null values (optional). Lets the hints confirm sensitivity by value shape.</param>
    public static ClassificationSuggestions Suggest(
        DatabaseSchema schema,
        IReadOnlyDictionary<ColumnRef, IReadOnlyList<string>>? samples = null)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // With no samples every lookup below misses, so only name hints and binary types can
        // produce results.
        samples ??= new Dictionary<ColumnRef, IReadOnlyList<string>>();

        // Accumulators: column suggestions across all tables, user-reference text columns,
        // possible encrypted columns, and one suggestion per table in schema order.
        var columns = new List<ColumnSuggestion>();
        var textPickerColumns = new List<ColumnRef>();
        var encryptedCandidates = new List<ColumnRef>();
        var tables = new List<TableSuggestion>();
        foreach (var table in schema.Tables)
        {
            var tableColumns = new List<ColumnSuggestion>();
            foreach (var column in table.Columns)
            {
                // Computed, identity and foreign-key columns get no suggestion.
                if (column.IsComputed || column.IsIdentity || column.IsForeignKey)
                {
                    continue;
                }

                var reference = new ColumnRef(table.Name, column.Name);
                // values stays null for an unsampled column, and LooksLikeCiphertext treats that
                // as no evidence.
                samples.TryGetValue(reference, out var values);

                // This branch does not skip the rest of the loop, so an encrypted candidate can
                // still receive a name or value suggestion below.
                if (column.DataType is "varbinary" or "binary" or "image" or "bytea" || LooksLikeCiphertext(values))
                {
                    encryptedCandidates.Add(reference);
                }

                // Matched on the raw column name, so CreatedBy and created_by both qualify; such
                // columns get no rule and are returned only in textPickerColumns.
                if (IsTextType(column.DataType) && TextReferenceName().IsMatch(column.Name))
                {
                    textPickerColumns.Add(reference);
                    continue;
                }

                samples.TryGetValue(reference, out var sampled);
                // Name hints win: values are consulted only when FromName returns null, so an
                // Email column keeps its name rule whatever its samples show.
                var suggestion = FromName(table, column, reference) ?? FromValues(column, reference, sampled);
                if (suggestion is not null)
                {
                    tableColumns.Add(suggestion);
                }
            }

            columns.AddRange(tableColumns);
            // SuggestTable receives this table's weak and strong suggestions but counts only the
            // strong ones.
            tables.Add(SuggestTable(table, tableColumns));
        }

        return new ClassificationSuggestions(tables, columns, textPickerColumns)
        {
            EncryptedCandidates = encryptedCandidates,
        };
    }

    /// <summary>
    /// True when a majority of the sampled values are binary-encoded: a hex literal (<c>0x...</c>) or Base64
    /// of 16+ bytes that is a multiple of 16 bytes or at least 28 bytes long.
    /// </summary>
    private static bool LooksLikeCiphertext(IReadOnlyList<string>? values)
        => values is { Count: > 0 } && values.Count(v => BinaryByteLength(v) is { } len && len >= 16 && (len % 16 == 0 || len >= 28)) >= values.Count * SampleMatchThreshold;

    /// <summary>Decoded byte length when the value is valid Base64 or a <c>0x</c>-prefixed hex literal, else null.</summary>
    internal static int? BinaryByteLength(string value)
    {
        // Both forms are tested on trimmed text, so surrounding whitespace does not disqualify a
        // value.
        var text = value.Trim();
        // Hex of at least 32 characters (16 bytes), with an optional 0x prefix.
        var hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text;
        // Hex is tried first because a pure hex string is also valid Base64; 32 hex characters
        // give 16 bytes here, not the 24 a Base64 decode would give.
        if (hex.Length % 2 == 0 && hex.Length >= 32 && hex.All(char.IsAsciiHexDigit))
        {
            return hex.Length / 2;
        }

        // A buffer as long as the text always suffices, since Base64 yields at most three bytes
        // per four characters; 24 characters ending in == decode to 16 bytes.
        var scratch = new byte[text.Length];
        return text.Length >= 24 && Convert.TryFromBase64String(text, scratch, out var written) ? written : null;
    }

    /// <summary>Text columns worth sampling for value-based hints.</summary>
    public static IEnumerable<ColumnRef> ColumnsToSample(DatabaseSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // Foreign keys, computed columns and columns with an AlwaysEncrypted setting are left out.
        // Type names must match a TextTypes entry exactly, so varchar(50) would not qualify.
        return schema.Tables.SelectMany(t => t.Columns
            .Where(c => IsTextType(c.DataType) && !c.IsComputed && !c.IsForeignKey && c.AlwaysEncrypted is null)
            .Select(c => new ColumnRef(t.Name, c.Name)));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: migration tables, job infrastructure,
    /// transient names, log names, strong column hints, then small referenced tables. A null
    /// classification leaves the choice to the user.
    /// </summary>
    private static TableSuggestion SuggestTable(TableInfo table, List<ColumnSuggestion> columns)
    {
        // Only the table name is compared, so a migration table in any schema is kept.
        if (KeepTables.Contains(table.Name.Name))
        {
            return new TableSuggestion(table.Name, TableClassification.Unchanged,
                "Schema migration history used by the application; keep it unchanged.");
        }
        // Job tables are recognised by their schema, or by the QRTZ_ prefix in any schema.
        if (JobSchemas.Contains(table.Name.Schema) || table.Name.Name.StartsWith("QRTZ_", StringComparison.OrdinalIgnoreCase))
        {
            return new TableSuggestion(table.Name, TableClassification.Cleared,
                "Background-job infrastructure (job queue, state, logs); no business data. Clear it, or keep it if the test environment needs the job history.");
        }
        // A word matches a transient word or its plural (-s, or -es as in Inboxes). LockTable splits
        // into Lock and Table and matches; Clocks does not match, because the words are compared whole.
        if (NameWords(table.Name.Name).Any(w => TransientWords.Any(t => w.Equals(t, StringComparison.OrdinalIgnoreCase) || w.Equals(t + "s", StringComparison.OrdinalIgnoreCase) || w.Equals(t + "es", StringComparison.OrdinalIgnoreCase))))
        {
            return new TableSuggestion(table.Name, TableClassification.Cleared,
                "Name looks like transient data (cache, session, message queue, lock); clear it.");
        }
        // Log words must equal a whole token. AuditTrail splits into Audit and Trail and matches,
        // while Catalog is one token and does not. A log table is cleared even if it holds
        // personal data.
        if (NameWords(table.Name.Name).Any(LogWords.Contains))
        {
            return new TableSuggestion(table.Name, TableClassification.Cleared,
                "Name looks like a log/audit/history table; clear it, or anonymize it if the data is needed.");
        }

        // Weak hints, such as a bare name column, never make a table Anonymized on their own.
        var sensitive = columns.Where(c => c.Strength == HintStrength.Strong).ToList();
        if (sensitive.Count > 0)
        {
            // At most four names are listed; with six strong hints the reason reads A, B, C, D, ….
            var names = string.Join(", ", sensitive.Take(4).Select(c => c.Column.Column))
                + (sensitive.Count > 4 ? ", …" : string.Empty);
            return new TableSuggestion(table.Name, TableClassification.Anonymized,
                $"Contains personal data: {names}.");
        }

        // Counts distinct other tables with a foreign key to this one; a table referenced only by
        // itself counts zero.
        var referenceCount = table.ReferencedBy.Select(fk => fk.FromTable).Where(t => t != table.Name).Distinct().Count();
        // Example: a 250-row table referenced by two other tables yields Unchanged; at 1,001 rows
        // it falls through to no hint.
        if (table.RowCountEstimate <= SmallTableRows && referenceCount > 0)
        {
            return new TableSuggestion(table.Name, TableClassification.Unchanged,
                $"Small table ({table.RowCountEstimate} rows) referenced by {referenceCount} table(s), no personal data found: looks like master data.");
        }

        return new TableSuggestion(table.Name, null, "No hint; please classify.");
    }

    /// <summary>
    /// The checks return on the first hit, so more specific names are tested before broader ones,
    /// such as username and fullname before the bare name check.
    /// </summary>
    private static ColumnSuggestion? FromName(TableInfo table, ColumnInfo column, ColumnRef reference)
    {
        // Every hint built through Make is Strong; the Weak ones are constructed directly.
        ColumnSuggestion Make(RuleDefinition rule, string reason) => new(reference, rule, HintStrength.Strong, reason);

        var salaryPercent = 10;
        // First_Name, first-name and FirstName all normalize to firstname.
        var normalized = Normalize(column.Name);
        var text = IsTextType(column.DataType);
        var numeric = NumericTypes.Contains(column.DataType);
        var date = DateTypes.Contains(column.DataType);

        // Tax IDs may be stored as text or as numbers, so this check runs for both.
        if (text || numeric)
        {
            if (normalized.Contains("steuerid", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.FakeTaxId), "Column name suggests a German Steuer-ID.");
            }
            // These short names are compared whole and yield only a Weak hint.
            if (normalized is "taxid" or "tin" or "idnr")
            {
                return new ColumnSuggestion(reference, new RuleDefinition(RuleType.FakeTaxId), HintStrength.Weak,
                    "Column name may mean a German Steuer-ID; check that it is not another kind of ID.");
            }
        }

        if (text)
        {
            if (normalized is "firstname" or "first" or "givenname" or "ime")
            {
                return Make(new RuleDefinition(RuleType.PersonFirstName), "Column name suggests a first name.");
            }
            if (normalized is "lastname" or "last" or "surname" or "familyname" or "prezime")
            {
                return Make(new RuleDefinition(RuleType.PersonLastName), "Column name suggests a last name.");
            }
            if (normalized.Contains("jmbg", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.JmbgFromPerson), "Column name suggests a JMBG.");
            }
            if (normalized.Contains("email", StringComparison.Ordinal) || normalized is "mail")
            {
                return Make(new RuleDefinition(RuleType.FakeEmail), "Column name suggests an email address.");
            }
            // tel and mob are compared whole; as substrings they would also match names such as
            // hotel.
            if (normalized.Contains("phone", StringComparison.Ordinal) || normalized.Contains("mobile", StringComparison.Ordinal)
                || normalized.Contains("telefon", StringComparison.Ordinal) || normalized is "tel" or "mob")
            {
                return Make(new RuleDefinition(RuleType.FakePhone), "Column name suggests a phone number.");
            }
            if (normalized.Contains("address", StringComparison.Ordinal) || normalized.Contains("adresa", StringComparison.Ordinal)
                || normalized.Contains("street", StringComparison.Ordinal) || normalized.Contains("ulica", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.FakeAddress), "Column name suggests an address.");
            }
            if (normalized.Contains("iban", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.FakeIban), "Column name suggests an IBAN.");
            }
            if (normalized.Contains("username", StringComparison.Ordinal) || normalized is "login" or "loginname" or "korisnickoime")
            {
                // Unique is true only for unique columns and left null otherwise.
                return Make(new RuleDefinition(RuleType.Derived) { Template = "{first}.{last}", Lowercase = true, StripDiacritics = true, Unique = column.IsUnique ? true : null },
                    "Column name suggests a username derived from the person's name.");
            }
            if (normalized.Contains("password", StringComparison.Ordinal) || normalized.Contains("pwd", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.FixedValue) { ValueFromSetting = "testPasswordHash" },
                    "Column name suggests a password (hash); set a known test password.");
            }
            // oib matches anywhere in the normalized name.
            if (normalized.Contains("oib", StringComparison.Ordinal))
            {
                return Make(new RuleDefinition(RuleType.Pattern) { Pattern = "###########" }, "Column name suggests an OIB (no dedicated generator in v1).");
            }
            if (normalized.Contains("fullname", StringComparison.Ordinal) || normalized is "displayname" or "imeprezime")
            {
                return Make(new RuleDefinition(RuleType.Derived) { Template = "{first} {last}" }, "Column name suggests a full name.");
            }
            // Free-text words match as substrings, e.g. customernotes or cancellationreason.
            if (FreeTextName().IsMatch(normalized))
            {
                return Make(new RuleDefinition(RuleType.RedactText), "Free-text column may contain personal details; Redact text replaces them inside the text.");
            }
            // A bare 'name' may be a person's name — or a division/group/type name.
            if (normalized.Contains("name", StringComparison.Ordinal) || normalized.Contains("naziv", StringComparison.Ordinal))
            {
                // CompanyName normalizes to companyname and lands here, so it gets PersonLastName
                // only as a Weak hint to check.
                return new ColumnSuggestion(reference, new RuleDefinition(RuleType.PersonLastName), HintStrength.Weak,
                    "Column is called 'name'; check whether it holds a person's name.");
            }
        }

        if (numeric)
        {
            // A table named Salary_Payments normalizes to salarypayments and matches, which lets
            // plain amount, gross or net columns count as salary.
            var salaryTable = SalaryName().IsMatch(Normalize(table.Name.Name));
            // && binds tighter than ||. A salary-like column name matches in any table, while
            // amount, iznos, gross and net match only in a salary-like table.
            if (SalaryName().IsMatch(normalized) || salaryTable && normalized is "amount" or "iznos" or "gross" or "net")
            {
                return Make(new RuleDefinition(RuleType.NumericNoise) { Percent = salaryPercent, Round = 2 }, "Column looks like a salary/pay amount.");
            }
        }

        if (date)
        {
            if (normalized.Contains("birth", StringComparison.Ordinal) || normalized is "dob" or "datumrodjenja" or "rodjen")
            {
                return Make(new RuleDefinition(RuleType.DateShift) { Days = 30 }, "Column name suggests a birth date.");
            }
        }

        // Null lets Suggest fall back to value-based hints.
        return null;
    }

    private static ColumnSuggestion? FromValues(ColumnInfo column, ColumnRef reference, IReadOnlyList<string>? values)
    {
        // Values are trimmed before testing. With four samples two matches suffice; with three,
        // two are needed because 2 >= 1.5.
        bool Mostly(Func<string, bool> predicate) => values!.Count(v => predicate(v.Trim())) >= values!.Count * SampleMatchThreshold;
        // Missing samples or a non-text column return here, before Mostly can touch a null list.
        if (values is not { Count: > 0 } || !IsTextType(column.DataType))
        {
            return null;
        }

        if (Mostly(v => EmailValue().IsMatch(v)))
        {
            return new ColumnSuggestion(reference, new RuleDefinition(RuleType.FakeEmail), HintStrength.Strong, "Sampled values look like email addresses.");
        }
        // The checksum tests come before the phone test, because a 13-digit JMBG or an 11-digit
        // tax ID would also pass the phone shape and digit count.
        if (Mostly(v => Jmbg.IsValid(v.AsSpan())))
        {
            return new ColumnSuggestion(reference, new RuleDefinition(RuleType.JmbgFromPerson), HintStrength.Strong, "Sampled values are valid JMBGs.");
        }
        if (Mostly(Iban.IsValid))
        {
            return new ColumnSuggestion(reference, new RuleDefinition(RuleType.FakeIban), HintStrength.Strong, "Sampled values are valid IBANs.");
        }
        if (Mostly(v => GermanTaxId.IsValid(v.AsSpan())))
        {
            return new ColumnSuggestion(reference, new RuleDefinition(RuleType.FakeTaxId), HintStrength.Strong, "Sampled values are valid German Steuer-IDs.");
        }
        // Phone-shaped values qualify only with 8-15 digits.
        if (Mostly(v => PhoneValue().IsMatch(v)
            && v.Count(char.IsAsciiDigit) is >= 8 and <= 15))
        {
            // Example: +381 64 123-4567 uses only allowed characters and has 12 digits, so it
            // counts; 12-34 has 4 digits and does not.
            return new ColumnSuggestion(reference, new RuleDefinition(RuleType.FakePhone), HintStrength.Strong, "Sampled values look like phone numbers.");
        }

        return null;
    }

    /// <summary>True for character/string column types.</summary>
    private static bool IsTextType(string dataType) => TextTypes.Contains(dataType);

    /// <summary>
    /// ToLowerInvariant runs first, then anything that is not an ASCII letter or digit is dropped,
    /// so e-Mail Adresse becomes emailadresse.
    /// </summary>
    private static string Normalize(string name) => new(name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>Name tokens — underscore-separated parts and CamelCase words (acronyms, words, numbers).</summary>
    private static IEnumerable<string> NameWords(string name) =>
        NameWordPattern().Matches(name).Select(m => m.Value);

    /// <summary>
    /// Tokens are an uppercase run not followed by a lowercase letter, a lowercase word with an
    /// optional capital, or a digit run. Underscores separate tokens: HTMLParser gives HTML and
    /// Parser, and user_sessions gives user and sessions.
    /// </summary>
    [GeneratedRegex("[A-Z]+(?![a-z])|[A-Z]?[a-z]+|[0-9]+")]
    private static partial Regex NameWordPattern();

    /// <summary>
    /// The whole name must be one of these verbs plus by, with an optional underscore and in any
    /// case.
    /// </summary>
    [GeneratedRegex(@"^(created|modified|updated|changed|approved|deleted|requested|reviewed)_?by$", RegexOptions.IgnoreCase)]
    private static partial Regex TextReferenceName();

    /// <summary>
    /// No IgnoreCase is needed because it is applied to normalized, already lowercase names,
    /// matching anywhere.
    /// </summary>
    [GeneratedRegex("note|comment|reason|remark|description|details|napomena|opis|razlog|komentar")]
    private static partial Regex FreeTextName();

    /// <summary>
    /// Applied to normalized column names and table names alike, matching anywhere in them.
    /// </summary>
    [GeneratedRegex("salary|wage|plata|placa|pay")]
    private static partial Regex SalaryName();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$")]
    private static partial Regex EmailValue();

    /// <summary>
    /// Checks only the allowed characters; FromValues enforces the digit count separately.
    /// </summary>
    [GeneratedRegex(@"^\+?[\d\s\-/().]+$")]
    private static partial Regex PhoneValue();

    /// <summary>
    /// All type sets compare case-insensitively, so NVARCHAR and nvarchar are the same type.
    /// </summary>
    private static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "char", "varchar", "nchar", "nvarchar", "text", "ntext", "character varying", "character", "citext", "bpchar",
    };

    private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "decimal", "numeric", "money", "smallmoney", "int", "bigint", "smallint", "float", "real", "integer", "double precision",
    };

    private static readonly HashSet<string> DateTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "date", "datetime", "datetime2", "smalldatetime", "datetimeoffset", "timestamp", "timestamp without time zone", "timestamp with time zone",
    };

    private static readonly HashSet<string> JobSchemas = new(StringComparer.OrdinalIgnoreCase)
    {
        "HangFire", "quartz", "jobs", "hangfire",
    };

    /// <summary>
    /// Compared with the table name alone, in any case.
    /// </summary>
    private static readonly HashSet<string> KeepTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "__EFMigrationsHistory", "SchemaVersions", "flyway_schema_history", "VersionInfo", "sysdiagrams", "__MigrationHistory",
    };

    /// <summary>
    /// An array, not a set: SuggestTable compares each token with these words and their -s and -es
    /// plurals itself.
    /// </summary>
    private static readonly string[] TransientWords = ["cache", "session", "outbox", "inbox", "queue", "lock"];

    /// <summary>
    /// Plurals are listed explicitly because this set is checked by whole-token lookup only.
    /// </summary>
    private static readonly HashSet<string> LogWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "log", "logs", "audit", "audits", "history", "hist", "journal", "trail",
    };
}
