/*
 * Edits and stores the default options of one rule type. The constructor loads that type's current
 * defaults from the shell into string and bool properties that the UI binds to, and the Show flags
 * pick which of them apply. Saving runs Validate, then Build turns the boxes into a
 * RuleDefinition, which is persisted through the shell and handed to the saved callback. Resetting
 * persists the shell's reset defaults for this type, reloads the boxes from them and reports them
 * through the same callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// Editing one rule's default options: one or two very plain fields as text
/// boxes, shown only when the rule has that option.
/// </summary>
public sealed partial class RuleDetailViewModel : ObservableObject
{
    /// <summary>
    /// Source of the current RuleDefaults and the only way this view model persists them.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Called with the stored definition after each successful save or reset, and only after the
    /// shell's save has finished.
    /// </summary>
    private readonly Action<RuleDefinition> _saved;

    public RuleDetailViewModel(MainWindowViewModel shell, RuleType type, Action<RuleDefinition> saved)
    {
        _shell = shell;
        _saved = saved;
        Type = type;
        // Fills every box from the stored defaults, so the form opens showing what new column
        // rules would get.
        Load(shell.RuleDefaults.For(type));
    }

    public RuleType Type { get; }

    /// <summary>The RuleType name, the same text the list shows.</summary>
    public string Name => Type.ToString();

    public string Description => RuleCatalog.Describe(Type);

    public RuleGuide Guide => RuleCatalog.Guide(Type);

    /// <summary>
    /// True for exactly the nine types below; any other type has nothing to edit, and Build gives
    /// it a bare RuleDefinition.
    /// </summary>
    public bool HasOptions => ShowNoise || ShowDays || ShowGroupBy || ShowTemplate || ShowFixed || ShowHash
        || ShowPartialMask || ShowPattern || ShowRedactText;

    public bool ShowNoise => Type == RuleType.NumericNoise;

    public bool ShowDays => Type == RuleType.DateShift;

    public bool ShowGroupBy => Type == RuleType.Shuffle;

    public bool ShowTemplate => Type == RuleType.Derived;

    public bool ShowFixed => Type == RuleType.FixedValue;

    public bool ShowHash => Type == RuleType.Hash;

    public bool ShowPartialMask => Type == RuleType.PartialMask;

    public bool ShowPattern => Type == RuleType.Pattern;

    public bool ShowRedactText => Type == RuleType.RedactText;

    /// <summary>Options of the redact text rule.</summary>
    public RedactTextOptionsViewModel RedactText { get; } = new();

    /// <summary>
    /// Numeric options are held as strings so that unparsable input can sit in a box until Validate
    /// reports it; Build parses them only after validation.
    /// </summary>
    [ObservableProperty] private string percent = "";
    [ObservableProperty] private string round = "";
    [ObservableProperty] private string min = "";
    [ObservableProperty] private string max = "";
    [ObservableProperty] private string days = "";
    [ObservableProperty] private string groupBy = "";
    [ObservableProperty] private string template = "";
    [ObservableProperty] private bool lowercase;
    [ObservableProperty] private bool stripDiacritics;
    [ObservableProperty] private bool unique;
    [ObservableProperty] private string value = "";
    [ObservableProperty] private string valueFromSetting = "";
    [ObservableProperty] private string prefix = "";
    [ObservableProperty] private string length = "";
    [ObservableProperty] private string keepStart = "";
    [ObservableProperty] private string keepEnd = "";
    [ObservableProperty] private string maskChar = "";
    [ObservableProperty] private bool keepDomain;
    [ObservableProperty] private string pattern = "";

    /// <summary>
    /// The setter is private, so only the commands change it, and HasError is raised with it for
    /// bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    public bool HasError => Error is not null;

    [ObservableProperty]
    public partial string? Status { get; private set; }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Cleared first so an earlier "Saved." message does not remain next to a new validation
        // error.
        Status = null;
        Error = Validate();
        if (Error is not null)
        {
            return;
        }
        // Build can rely on every shown numeric box being blank or parsable, because Validate has
        // just passed.
        RuleDefinition rule = Build();
        // The awaited save must finish before the callback runs; if it throws, neither the
        // callback nor the status message runs.
        await _shell.SaveRuleDefaultsAsync(_shell.RuleDefaults.With(rule));
        _saved(rule);
        Status = "Saved. New column rules start with these options.";
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        Error = null;
        // The reset defaults are persisted first, then the same object feeds both Load and the
        // callback, so the boxes and the caller see one definition.
        RuleDefaults defaults = _shell.RuleDefaults.Reset(Type);
        await _shell.SaveRuleDefaultsAsync(defaults);
        Load(defaults.For(Type));
        _saved(defaults.For(Type));
        Status = "Back to the built-in defaults.";
    }

    private void Load(RuleDefinition rule)
    {
        // Format writes invariant text, so a stored 7.5 shows as "7.5" and parses back to 7.5 with
        // ParseDecimal.
        Percent = Format(rule.Percent);
        Round = Format(rule.Round);
        Min = Format(rule.Min);
        Max = Format(rule.Max);
        Days = Format(rule.Days);
        GroupBy = rule.GroupBy ?? "";
        Template = rule.Template ?? "";
        // A null flag in the stored rule shows as an unchecked box; Build writes an unchecked box
        // back as null, not false.
        Lowercase = rule.Lowercase == true;
        StripDiacritics = rule.StripDiacritics == true;
        Unique = rule.Unique == true;
        Value = rule.Value ?? "";
        ValueFromSetting = rule.ValueFromSetting ?? "";
        Prefix = rule.Prefix ?? "";
        Length = Format(rule.Length);
        KeepStart = Format(rule.KeepStart);
        KeepEnd = Format(rule.KeepEnd);
        MaskChar = rule.MaskChar ?? "";
        KeepDomain = rule.KeepDomain == true;
        Pattern = rule.Pattern ?? "";
        RedactText.Load(rule);
    }

    /// <summary>Null when every box holds a usable value, otherwise the reason.</summary>
    private string? Validate()
    {
        // Checks run in a fixed order and return the first problem, so only one message shows at a
        // time.
        if (ShowRedactText)
        {
            string? problem = RedactText.Validate();
            if (problem is not null)
            {
                return problem;
            }
        }

        if (ShowNoise)
        {
            // A blank box passes with a null value; the comparison with null is false, so blank
            // percent is accepted.
            if (!IsBlankOr(Percent, out decimal? percent) || percent < 0)
            {
                return "Percent must be a number of 0 or more (e.g. 10 or 7.5).";
            }

            if (!IsBlankOr(Round, out int? round) || round is < 0 or > 10)
            {
                return "Decimals must be a whole number from 0 to 10.";
            }

            if (!IsBlankOr(Min, out decimal? min) || !IsBlankOr(Max, out decimal? max))
            {
                return "Min and max must be numbers (use a dot for decimals).";
            }
            // When either bound is blank the lifted comparison is false, so one open-ended bound
            // is allowed; for example Min 5 with Max blank passes.
            if (min > max)
            {
                return "Min must not be greater than max.";
            }
        }

        // The pattern does not match null, so a blank Days passes; "0" or "-3" fails.
        if (ShowDays && (!IsBlankOr(Days, out int? days) || days is <= 0))
        {
            return "Days must be a whole number greater than 0.";
        }

        if (ShowHash && (!IsBlankOr(Length, out int? length) || length is < 4 or > 64))
        {
            return "Length must be a whole number from 4 to 64.";
        }

        if (ShowPartialMask && (!IsBlankOr(KeepStart, out int? keepStart) || keepStart < 0
            || !IsBlankOr(KeepEnd, out int? keepEnd) || keepEnd < 0))
        {
            return "Keep start and keep end must be whole numbers of 0 or more.";
        }
        // MaskChar is not trimmed here or in Build, so a single space is accepted and kept as the
        // mask.
        if (ShowPartialMask && MaskChar.Length > 1)
        {
            return "The mask must be a single character.";
        }

        // An empty pattern is allowed and becomes null in Build; only non-empty text goes to
        // ValuePattern.Validate.
        if (ShowPattern && Pattern.Length > 0)
        {
            string? problem = ValuePattern.Validate(Pattern);
            if (problem is not null)
            {
                return problem;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the options of the current type are set; every other property stays null, so a
    /// definition never carries values from boxes that are hidden for its type.
    /// </summary>
    private RuleDefinition Build() => Type switch
    {
        RuleType.NumericNoise => new RuleDefinition(Type)
        {
            Percent = ParseDecimal(Percent),
            Round = ParseInt(Round),
            Min = ParseDecimal(Min),
            Max = ParseDecimal(Max),
        },
        RuleType.DateShift => new RuleDefinition(Type) { Days = ParseInt(Days) },
        RuleType.Shuffle => new RuleDefinition(Type) { GroupBy = Blank(GroupBy) },
        RuleType.Derived => new RuleDefinition(Type)
        {
            Template = Blank(Template),
            Lowercase = Lowercase ? true : null,
            StripDiacritics = StripDiacritics ? true : null,
            Unique = Unique ? true : null,
        },
        RuleType.FixedValue => new RuleDefinition(Type)
        {
            Value = Blank(Value),
            ValueFromSetting = Blank(ValueFromSetting),
        },
        RuleType.Hash => new RuleDefinition(Type)
        {
            Prefix = Blank(Prefix),
            Length = ParseInt(Length),
            Unique = Unique ? true : null,
        },
        RuleType.PartialMask => new RuleDefinition(Type)
        {
            KeepStart = ParseInt(KeepStart),
            KeepEnd = ParseInt(KeepEnd),
            MaskChar = MaskChar.Length == 0 ? null : MaskChar,
            KeepDomain = KeepDomain ? true : null,
        },
        RuleType.Pattern => new RuleDefinition(Type)
        {
            Pattern = Pattern.Length == 0 ? null : Pattern,
            Unique = Unique ? true : null,
        },
        RuleType.RedactText => RedactText.ApplyTo(new RuleDefinition(Type)),
        _ => new RuleDefinition(Type),
    };

    /// <summary>
    /// Turns whitespace-only text into null and trims the rest, so "  x " is stored as "x".
    /// </summary>
    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The invariant culture fixes the dot as the decimal separator whatever the machine's locale,
    /// matching Format.
    /// </summary>
    private static decimal? ParseDecimal(string value) => decimal.TryParse(value,
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal parsed)
            ? parsed
            : null;

    private static int? ParseInt(string value) => int.TryParse(value,
        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : null;

    /// <summary>
    /// True when the box is blank (the value is then null) or holds a number, parsed as Build will
    /// parse it; false for anything else.
    /// </summary>
    private static bool IsBlankOr(string text, out decimal? value)
    {
        // Parsing runs first, so the out value is set even when the text is blank; it is then null
        // because blank text does not parse.
        value = ParseDecimal(text);
        return string.IsNullOrWhiteSpace(text) || value is not null;
    }

    private static bool IsBlankOr(string text, out int? value)
    {
        value = ParseInt(text);
        return string.IsNullOrWhiteSpace(text) || value is not null;
    }

    /// <summary>
    /// Null becomes an empty box; otherwise the text uses the invariant culture so it parses back
    /// with ParseDecimal and ParseInt.
    /// </summary>
    private static string Format(decimal? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private static string Format(int? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
}
