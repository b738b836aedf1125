/*
 * Supplies the user-facing text for masking rules: a short description per RuleType, a fuller
 * guide record for the rule guide, and a one-line summary of a configured RuleDefinition's
 * settings. Describe and Guide are stateless switches over RuleType that share only the three
 * uniqueness constants below, and both cover the same twenty rule types. Any other enum value
 * falls through to an empty result: Describe returns "" and Guide returns a RuleGuide whose Json
 * is "" and whose other members keep their defaults. Summarize picks the settings that matter for
 * the rule's type, drops unset ones and joins the rest. All members are static and keep no state,
 * so they can be called in any order.
 */
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

/// <summary>One catalogue entry shown in the rule guide.</summary>
public sealed record RuleGuide(
    string Json,
    bool IsPersonRule = false,
    string? Uniqueness = null,
    string? When = null,
    IReadOnlyList<string>? Options = null,
    IReadOnlyList<string>? WatchOut = null,
    string? Example = null);

/// <summary>Plain-language hints for the masking rules.</summary>
public static class RuleCatalog
{
    /// <summary>
    /// Uniqueness text shared by several Guide entries. NeverRepeats is used by JmbgFromPerson,
    /// FakeEmail and FakeTaxId. CanRepeat is used by the two person-name rules, DateShift,
    /// NumericNoise, FakePhone, FakeAddress, GenericText, FixedValue, Null, PartialMask and
    /// RedactText. NeverRepeatsWhenUnique is used by Derived, Hash and Pattern. Keep and FakeIban
    /// set no Uniqueness, so it stays null, and Shuffle writes its own sentence inline. Changing
    /// one of these constants changes the wording for every rule that uses it.
    /// </summary>
    private const string NeverRepeats = "Never repeats a value in the column.";
    /// <summary>
    /// The dry run warning mentioned in this sentence comes from code outside this class. Here the
    /// text is only shown to the user.
    /// </summary>
    private const string CanRepeat = "Can repeat values – the dry run warns on unique columns.";
    /// <summary>
    /// Meant for the rules whose guide lists a "Unique" option (Derived, Hash and Pattern). For
    /// those rules, the sentence ties uniqueness to that option being switched on.
    /// </summary>
    private const string NeverRepeatsWhenUnique = "Never repeats a value when unique is on; can repeat otherwise.";

    /// <summary>
    /// Maps a rule type to one plain-language paragraph. The method only returns text. It performs
    /// none of the masking it describes, so the sentences must be kept in line with the real rule
    /// behaviour by hand. Quotes inside a string are escaped with \", and the doubled backslashes
    /// in the Pattern text show as a single backslash, for example \A. A RuleType value with no
    /// arm, such as a cast integer, yields an empty string rather than an exception. A new RuleType
    /// therefore needs an arm both here and in Guide, or it shows up blank.
    /// </summary>
    public static string Describe(RuleType type) => type switch
    {
        RuleType.Keep => "Leaves the column unchanged. Unchecked columns use this rule.",
        RuleType.PersonFirstName => "A new first name from the local name lists, matching the person's gender when known. The same person gets the same name in every database of the workspace.",
        RuleType.PersonLastName => "A new last name from the local name lists. The same person gets the same name in every database of the workspace.",
        RuleType.JmbgFromPerson => "A valid JMBG that matches the person's new birth date and gender.",
        RuleType.DateShift => "Moves the date by up to ± the given number of days. The shift is the same for every date of one person.",
        RuleType.NumericNoise => "Changes the number by up to ± the given percent, with optional rounding and min/max limits.",
        RuleType.Shuffle => "Moves the column's existing values between rows, optionally only within groups of another column (e.g. pay grade). Sums, averages and distribution stay exactly the same.",
        RuleType.FakeEmail => "A valid e-mail address built from the person's new name: first.last@example.com (diacritics removed). Rows without a person get user12345678@example.com. No address repeats within the column.",
        RuleType.FakePhone => "A made-up mobile number in the format of the workspace locale: bs +387 61 234 567, de +49 171 2345678, en +44 7911 123456.",
        RuleType.FakeAddress => "A made-up address from the local street and city lists, e.g. Ulica Maršala Tita 42, Sarajevo.",
        RuleType.FakeIban => "A made-up IBAN of the workspace locale's country (bs BA, de DE, en GB) that passes the IBAN check (mod 97).",
        RuleType.FakeTaxId => "A made-up German Steuer-ID (11 digits) that passes the check-digit test. The same value gets the same ID in every database of the workspace, and no ID repeats within the column. Works on text and whole-number columns.",
        RuleType.Derived => "Built from the person's new values with a template: {first}, {last} and {id}. Options: lowercase, strip diacritics, and unique (adds a number when two values collide).",
        RuleType.GenericText => "Replaces the whole value with a neutral placeholder sentence (\"Lorem ipsum dolor sit amet…\").",
        RuleType.FixedValue => "Writes the same value into every row, e.g. a test password hash taken from a setting.",
        RuleType.Null => "Sets the column to NULL (only for columns that allow NULL).",
        RuleType.Hash => "A one-way code instead of the value, e.g. jdoe → u_7f3a9c21e0b4. The same value gets the same code in every database of the workspace (case ignored), so matches between tables are kept. Options: prefix, length, unique.",
        RuleType.PartialMask => "Hides the middle of the value and keeps its shape: ja***@firma.ba, **** **** **** 1234. Spaces and dashes stay. Options: letters/digits kept at start and end, mask character, keep e-mail domain.",
        RuleType.Pattern => "A new value in a fixed format: # digit, A letter, a lower-case letter, ? letter or digit; other characters stay as written (e.g. AA###### → KQ482913; write \\A, \\a, \\# or \\? to keep that character, e.g. B\\A-#### → BA-2093). The same value gets the same result. Option: unique.",
        RuleType.RedactText => "Finds personal data inside free text (e-mail, phone, IBAN, card number, Steuer-ID, Steuernummer, JMBG, IP address, German street addresses, and the name of the row's linked person) and replaces only those parts with fake values or tags; the rest of the text stays. Text without findings is not changed. Sensitive term lists (e.g. German health and religion terms) replace the whole text on any hit. Detection is never complete: only the row's own person is found by name, and addresses only as street + number.",
        _ => "",
    };

    /// <summary>
    /// Builds the full guide entry for a rule type. Json, the only positional argument, is a sample
    /// rule definition whose keys are written in lower camel case (type, days, groupBy). The other
    /// members are set by name, and any member left out stays null. For example, FakePhone has no
    /// Example and FakeIban has no Uniqueness. IsPersonRule is true only for PersonFirstName,
    /// PersonLastName, JmbgFromPerson, FakeEmail and Derived. Options and WatchOut are arrays of
    /// short sentences in display order. A unlisted RuleType gets new RuleGuide(""): its Json is
    /// empty and all its optional members are null or false.
    /// </summary>
    public static RuleGuide Guide(RuleType type) => type switch
    {
        RuleType.Keep => new RuleGuide(
            "{ \"type\": \"Keep\" }",
            When: "Values that are not personal (status codes, amounts in master data) or that tests need exactly as they are.",
            Example: "Worker.DepartmentId → unchanged"),
        RuleType.PersonFirstName => new RuleGuide(
            "{ \"type\": \"PersonFirstName\" }",
            IsPersonRule: true, Uniqueness: CanRepeat,
            When: "First-name columns in any table linked to a person.",
            WatchOut: new[] { "Without a person source, every distinct value gets its own name (the same original name still gives the same new name)." },
            Example: "Marko → Ivan; the same worker is Ivan in every table and database"),
        RuleType.PersonLastName => new RuleGuide(
            "{ \"type\": \"PersonLastName\" }",
            IsPersonRule: true, Uniqueness: CanRepeat,
            When: "Last-name columns in any table linked to a person.",
            WatchOut: new[] { "Without a person source, every distinct value gets its own name (the same original name still gives the same new name)." },
            Example: "Petrović → Kovač"),
        RuleType.JmbgFromPerson => new RuleGuide(
            "{ \"type\": \"JmbgFromPerson\" }",
            IsPersonRule: true, Uniqueness: NeverRepeats,
            When: "JMBG columns (Bosnia and Herzegovina, Serbia, Croatia, Montenegro, North Macedonia, Slovenia).",
            WatchOut: new[] { "Rows without a person get a generated JMBG that keeps the original's gender and is unique in the column." },
            Example: "0101985170012 → 1503987175003"),
        RuleType.DateShift => new RuleGuide(
            "{ \"type\": \"DateShift\", \"days\": 45 }",
            Uniqueness: CanRepeat,
            When: "Birth dates, hire dates, contract dates – any date that identifies a person.",
            Options: new[] { "Days – maximum shift in days (default 30). The shift is never 0." },
            WatchOut: new[] { "Works on date columns only: date, datetime, datetime2, datetimeoffset and similar." },
            Example: "1985-03-12 → 1985-03-29 (and the hire date of the same person also +17 days)"),
        RuleType.NumericNoise => new RuleGuide(
            "{ \"type\": \"NumericNoise\", \"percent\": 10, \"round\": 2, \"min\": 1000 }",
            Uniqueness: CanRepeat,
            When: "Salaries, bonuses, amounts, measurements – realistic, but not the real value.",
            Options: new[]
            {
                "Percent – maximum change up or down (default 10).",
                "Decimals – rounding of the result; whole-number columns are always whole.",
                "Min / max – the result never goes below / above these.",
            },
            WatchOut: new[] { "Works on number columns only." },
            Example: "2,450.00 with ±10 %, 2 decimals, min 1,000 → 2,371.84"),
        RuleType.Shuffle => new RuleGuide(
            "{ \"type\": \"Shuffle\", \"groupBy\": \"PayGrade\" }",
            Uniqueness: "Keeps a unique column unique – it only moves existing values.",
            When: "Salaries per pay grade, cities, job titles – when statistics must stay exact.",
            Options: new[] { "Shuffle within column – values move only between rows that share this column's value (e.g. PayGrade)." },
            WatchOut: new[]
            {
                "The real values still exist in the table.",
                "In very small groups (2–3 rows) a value can still be linked to a person. Pair with NumericNoise when that matters.",
            },
            Example: "Salary within PayGrade: the five salaries in grade B5 move between the five B5 workers"),
        RuleType.FakeEmail => new RuleGuide(
            "{ \"type\": \"FakeEmail\" }",
            IsPersonRule: true, Uniqueness: NeverRepeats,
            When: "E-mail columns. For your own domain or format, use Derived ({first}.{last}@test.local).",
            WatchOut: new[] { "On collision a number is added to keep the address unique." },
            Example: "marko.petrovic@firma.ba → ivan.kovac@example.com"),
        RuleType.FakePhone => new RuleGuide(
            "{ \"type\": \"FakePhone\" }",
            Uniqueness: CanRepeat,
            When: "Phone and mobile columns.",
            WatchOut: new[] { "The format follows the workspace locale; hr and sr use the Bosnian format (+387)." }),
        RuleType.FakeAddress => new RuleGuide(
            "{ \"type\": \"FakeAddress\" }",
            Uniqueness: CanRepeat,
            When: "Single address columns. For separate street / city / postcode columns, use FakeAddress on the street and Shuffle or Pattern on the others."),
        RuleType.FakeIban => new RuleGuide(
            "{ \"type\": \"FakeIban\" }",
            When: "IBAN columns.",
            WatchOut: new[] { "The country follows the workspace locale, not the original value; hr and sr give BA. To keep each value's own country, use PartialMask." },
            Example: "bs: BA39 1290 0794 0102 8494 → BA275555123412341234; de: DE89370400440532013000 → DE…, 22 characters"),
        RuleType.FakeTaxId => new RuleGuide(
            "{ \"type\": \"FakeTaxId\" }",
            Uniqueness: NeverRepeats,
            When: "Steuer-ID columns. Garsato suggests it for columns named like SteuerId / Steueridentifikationsnummer and for columns whose values are valid Steuer-IDs (TaxId, TIN, IdNr get a weaker suggestion – check them).",
            WatchOut: new[] { "This is not the Steuernummer (tax number from the Finanzamt). For a Steuernummer column use Pattern, e.g. ###/###/#####." },
            Example: "65929970489 → 72054931859"),
        RuleType.Derived => new RuleGuide(
            "{ \"type\": \"Derived\", \"template\": \"{first}.{last}\", \"lowercase\": true, \"stripDiacritics\": true, \"unique\": true }",
            IsPersonRule: true, Uniqueness: NeverRepeatsWhenUnique,
            When: "Usernames, full names, display names, e-mails in your own format.",
            Options: new[]
            {
                "Template – placeholders {first} new first name, {last} new last name, {id} the person's business key (default {first}.{last}).",
                "Lowercase (on by default).",
                "Strip diacritics – Kovač → Kovac (on by default).",
                "Unique – adds a number when two values collide: ivan.kovac, ivan.kovac2.",
            },
            WatchOut: new[] { "Needs rows linked to a person – the dry run reports an error otherwise." },
            Example: "{first}.{last}, lowercase, strip diacritics, unique: mpetrovic → ivan.kovac"),
        RuleType.GenericText => new RuleGuide(
            "{ \"type\": \"GenericText\" }",
            Uniqueness: CanRepeat,
            When: "Free text that tests do not need to read."),
        RuleType.FixedValue => new RuleGuide(
            "{ \"type\": \"FixedValue\", \"valueFromSetting\": \"testPasswordHash\" }",
            Uniqueness: CanRepeat,
            When: "Password hashes (every test user gets one known password), API tokens, flags.",
            Options: new[]
            {
                "Constant value – written into every row.",
                "Or setting name – the value is read from that setting, kept in the operating system's secure storage, not in the profile.",
            },
            Example: "PasswordHash → the hash of Test123! from the setting testPasswordHash"),
        RuleType.Null => new RuleGuide(
            "{ \"type\": \"Null\" }",
            Uniqueness: CanRepeat,
            When: "Optional data nobody needs: second phone, private notes, photo.",
            WatchOut: new[] { "Only for nullable columns; the dry run reports an error on a NOT NULL column." }),
        RuleType.Hash => new RuleGuide(
            "{ \"type\": \"Hash\", \"prefix\": \"u_\", \"length\": 12, \"unique\": true }",
            Uniqueness: NeverRepeatsWhenUnique,
            When: "Identifiers used to join data across systems (customer number in CRM and in billing), usernames when readability does not matter.",
            Options: new[]
            {
                "Prefix – put before the code, e.g. u_.",
                "Length – number of hex characters, 4–64 (default 12).",
                "Unique – generate again on collision.",
            },
            WatchOut: new[] { "uniqueidentifier / uuid columns get a GUID instead of a code." },
            Example: "jdoe → u_7f3a9c21e0b4"),
        RuleType.PartialMask => new RuleGuide(
            "{ \"type\": \"PartialMask\", \"keepStart\": 0, \"keepEnd\": 4 }",
            Uniqueness: CanRepeat,
            When: "Values support staff must still partly recognise: e-mail, card number, account number.",
            Options: new[]
            {
                "Keep start – letters/digits left visible at the start (default 2).",
                "Keep end – letters/digits left visible at the end (default 0).",
                "Mask – the character used for hidden letters and digits (default *).",
                "Keep e-mail domain – mask only the part before @ (on by default).",
            },
            WatchOut: new[] { "The visible part is still real data. Not suitable when the value must be fully removed." },
            Example: "jasmin.hodzic@firma.ba → ja***********@firma.ba; keep end 4: 4111 1111 1111 1234 → **** **** **** 1234"),
        RuleType.Pattern => new RuleGuide(
            "{ \"type\": \"Pattern\", \"pattern\": \"###/###/#####\", \"unique\": true }",
            Uniqueness: NeverRepeatsWhenUnique,
            When: "Codes with a known format: Steuernummer, passport and ID card numbers, licence plates, customer numbers. Also works on whole-number columns with a digits-only pattern.",
            Options: new[]
            {
                "Pattern – # digit, A upper-case letter, a lower-case letter, ? letter or digit; \\ keeps the next character as written; any other character stays.",
                "Unique – generate again on collision.",
            },
            WatchOut: new[] { "No check digits – use the dedicated rules for IBAN, JMBG and Steuer-ID." },
            Example: "AA###### → KQ482913; B\\A-#### → BA-2093; ###/###/##### → 181/815/08155"),
        RuleType.RedactText => new RuleGuide(
            "{ \"type\": \"RedactText\", \"detectors\": \"Email, Phone, Iban, TaxId, Address, KnownPerson\", \"replacement\": \"Fake\", \"sensitiveLists\": [\"de-health\", \"de-religion\"] }",
            Uniqueness: CanRepeat,
            When: "Comments, notes, ticket bodies, descriptions – text that is needed but may contain personal data. Text nobody needs: use GenericText or Null.",
            Options: new[]
            {
                "Detectors – e-mail, phone, IBAN, card number, Steuer-ID, Steuernummer, JMBG, IP address, German address, names of the row's person (all except IP address by default).",
                "Replacement – a fake value of the same kind (default) or a tag such as [EMAIL].",
                "Sensitive lists – de-health and de-religion (both on by default). Any hit replaces the whole text with the marker.",
                "Own terms – one per line, whole word, case ignored; krankheit* also matches longer words, *arzt* also matches inside words.",
                "Marker – the text written instead of a sensitive value (default [Text removed – sensitive content]).",
            },
            WatchOut: new[]
            {
                "Reduces personal data; it does not make text anonymous.",
                "Names of other people (relatives, colleagues) are not found – only the row's own person, and only with a person source.",
                "Addresses are found only as street + house number; \"Am Markt 3\" or postcode + city alone are missed.",
                "Health, religion and other special data are found only through the term lists – add your own terms.",
                "Phone detection may also catch other numbers that start with 0 and have 8–15 digits (order or file numbers).",
                "Always check the Preview and the dry run statistics on real data.",
            },
            Example: "Bitte rufen Sie Frau Weber unter 0171 2345678 an. → Bitte rufen Sie Frau Krüger unter 0179 8812043 an."),
        _ => new RuleGuide(""),
    };

    /// <summary>One-line description of a rule's settings.</summary>
    public static string Summarize(RuleDefinition rule)
    {
        // Fails fast with ArgumentNullException before rule.Type is read, so a null rule never
        // reaches the switch and never yields the "–" placeholder.
        ArgumentNullException.ThrowIfNull(rule);

        // Each arm lists the candidate parts in display order, and a setting that is not set
        // becomes null instead of a part. Nullable numbers are shown only when present, through
        // the "is { } x" pattern. The flags Lowercase, StripDiacritics, Unique and KeepDomain are
        // compared with == true, so both false and null drop the part. Shuffle always yields
        // exactly one part: "within PayGrade" when GroupBy is set, otherwise "whole column". In
        // FixedValue, ValueFromSetting takes precedence over Value, and a constant is shown in
        // quotes, e.g. "x". Derived and Pattern show their template or pattern text unchanged.
        // RedactText shows the Detectors value's ToString text, and it shows only the number of
        // own terms, never the terms themselves. Types without an arm, such as Keep, the person
        // rules or FakeEmail, get an empty array. Worked example for NumericNoise with Percent 10,
        // Round 2 and Min 1000 under an English culture: the parts are "± 10 %", "round 2", "min
        // 1000" and null.
        string?[] parts = rule.Type switch
        {
            RuleType.NumericNoise => new[]
            {
                rule.Percent is { } p ? "± " + p.ToString(System.Globalization.CultureInfo.CurrentCulture) + " %" : null,
                rule.Round is { } r ? $"round {r}" : null,
                rule.Min is { } mn ? "min " + mn.ToString(System.Globalization.CultureInfo.CurrentCulture) : null,
                rule.Max is { } mx ? "max " + mx.ToString(System.Globalization.CultureInfo.CurrentCulture) : null,
            },
            RuleType.DateShift => new[]
            {
                rule.Days is { } d ? $"± {d} days" : null,
            },
            RuleType.Shuffle => new[]
            {
                rule.GroupBy is { } g ? "within " + g : "whole column",
            },
            RuleType.FixedValue => new[]
            {
                rule.ValueFromSetting is { } s ? "setting " + s
                    : rule.Value is { } v ? $"\"{v}\"" : null,
            },
            RuleType.Derived => new[]
            {
                rule.Template,
                rule.Lowercase == true ? "lowercase" : null,
                rule.StripDiacritics == true ? "no diacritics" : null,
                rule.Unique == true ? "unique" : null,
            },
            RuleType.Hash => new[]
            {
                rule.Prefix is { } p ? "prefix " + p : null,
                rule.Length is { } l ? $"{l} characters" : null,
                rule.Unique == true ? "unique" : null,
            },
            RuleType.PartialMask => new[]
            {
                rule.KeepStart is { } ks ? $"keep start {ks}" : null,
                rule.KeepEnd is { } ke ? $"keep end {ke}" : null,
                rule.MaskChar is { } mc ? "mask " + mc : null,
                rule.KeepDomain == true ? "keep domain" : null,
            },
            RuleType.Pattern => new[]
            {
                rule.Pattern,
                rule.Unique == true ? "unique" : null,
            },
            RuleType.RedactText => new[]
            {
                rule.Detectors?.ToString(),
                rule.Replacement == TextReplacement.Tags ? "tags" : null,
                rule.SensitiveLists is { Count: > 0 } lists ? string.Join(", ", lists) : null,
                rule.SensitiveTerms is { Count: > 0 } terms ? $"{terms.Count} own terms" : null,
            },
            _ => Array.Empty<string?>(),
        };

        // OfType<string>() skips the null entries, so unset settings leave no empty slot or
        // doubled separator. The remaining parts are joined with " · ". In the NumericNoise
        // example this gives "± 10 % · round 2 · min 1000". For Shuffle with GroupBy "PayGrade" it
        // gives "within PayGrade".
        var summary = string.Join(" · ", parts.OfType<string>());
        // An empty join becomes an en dash. This happens for a type with no arm, for a rule whose
        // settings are all unset, or for a single part that is itself an empty string, such as a
        // blank Derived template. As a result, the method never returns an empty string.
        return summary.Length == 0 ? "–" : summary;
    }
}
