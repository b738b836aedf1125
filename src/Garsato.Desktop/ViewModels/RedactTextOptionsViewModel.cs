using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

/// <summary>
///     The editor for a rule's text options, such as those of the
///     <see cref="RuleType.RedactText" /> rule. Holds no references into a profile: it
///     loads a rule's text options and hands them back on a copy of a rule.
/// </summary>
public sealed partial class RedactTextOptionsViewModel : ObservableObject
{
    /// <summary>
    ///     Raised after any change that is not made while a rule is being loaded.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Set for the whole of Load so the many property writes there raise Changed none of the times;
    /// it is left true if Load throws part way.
    /// </summary>
    private bool _loading;

    // The kinds of data the rule finds.
    [ObservableProperty] public partial bool Email { get; set; }
    [ObservableProperty] public partial bool Phone { get; set; }
    [ObservableProperty] public partial bool Iban { get; set; }
    [ObservableProperty] public partial bool CardNumber { get; set; }
    [ObservableProperty] public partial bool TaxId { get; set; }
    [ObservableProperty] public partial bool Jmbg { get; set; }
    [ObservableProperty] public partial bool IpAddress { get; set; }
    [ObservableProperty] public partial bool Address { get; set; }
    [ObservableProperty] public partial bool TaxNumber { get; set; }
    [ObservableProperty] public partial bool KnownPerson { get; set; }

    /// <summary>
    ///     The sensitive lists on offer, each with what it holds.
    /// </summary>
    public IReadOnlyList<TermListOption> TermLists { get; }

    /// <summary>
    ///     Whether a hidden part is replaced with a tag.
    /// </summary>
    [ObservableProperty] public partial bool UseTags { get; set; }

    /// <summary>
    ///     The rule's own terms, one on each line.
    /// </summary>
    [ObservableProperty] public partial string OwnTerms { get; set; } = "";

    /// <summary>
    ///     The text a sensitive term is replaced with.
    /// </summary>
    [ObservableProperty] public partial string Marker { get; set; } = "";

    /// <summary>
    ///     The example text shown for the marker while none is written.
    /// </summary>
    public string MarkerPlaceholder => "[Text removed – sensitive content]";

    public RedactTextOptionsViewModel()
    {
        List<TermListOption> lists = [];
        lists.AddRange(SensitiveTermList.Names.Select(n =>
            new TermListOption(n, SensitiveTermList.Find(n)?.Description ?? "")));
        TermLists = new ReadOnlyCollection<TermListOption>(lists);

        // A tick on a sensitive list is a change to the options too.
        foreach (TermListOption option in TermLists)
            option.PropertyChanged += (_, _) => RaiseChanged();
    }

    /// <summary>
    ///     Says this rule's options are those of <paramref name="rule" />: which detectors
    ///     are on, which lists it holds, whether it replaces with tags, the terms it works
    ///     from, and the marker they become.
    /// </summary>
    public void Load(RuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        _loading = true;

        // A rule with no detectors stored gets every detector but IpAddress, so an old rule loads
        // with those boxes ticked.
        TextDetectors detectors = rule.Detectors ?? (TextDetectors.Email | TextDetectors.Phone | TextDetectors.Iban
            | TextDetectors.CardNumber | TextDetectors.TaxId | TextDetectors.Jmbg | TextDetectors.Address
            | TextDetectors.TaxNumber | TextDetectors.KnownPerson);
        Email      = detectors.HasFlag(TextDetectors.Email);
        Phone      = detectors.HasFlag(TextDetectors.Phone);
        Iban       = detectors.HasFlag(TextDetectors.Iban);
        CardNumber = detectors.HasFlag(TextDetectors.CardNumber);
        TaxId      = detectors.HasFlag(TextDetectors.TaxId);
        Jmbg       = detectors.HasFlag(TextDetectors.Jmbg);
        IpAddress  = detectors.HasFlag(TextDetectors.IpAddress);
        Address    = detectors.HasFlag(TextDetectors.Address);
        TaxNumber  = detectors.HasFlag(TextDetectors.TaxNumber);
        KnownPerson = detectors.HasFlag(TextDetectors.KnownPerson);

        // Any replacement other than Tags, and a null one, loads as UseTags off; ApplyTo then
        // writes null, not the kind it had.
        UseTags = rule.Replacement == TextReplacement.Tags;

        // A list name is matched without regard to case; a stored name that no offered list has is
        // dropped, since ApplyTo writes back only ticked options.
        foreach (TermListOption option in TermLists)
            option.IsChecked = rule.SensitiveLists?.Contains(option.Name, StringComparer.OrdinalIgnoreCase) == true;

        // Terms are joined with the platform's newline, and Terms splits on '\n' and trims, so a
        // "\r\n" join still reads back as the same terms.
        OwnTerms = string.Join(Environment.NewLine, rule.SensitiveTerms ?? []);
        Marker   = rule.SensitiveMarker ?? "";

        _loading = false;
    }

    /// <summary>
    ///     What this says, copied onto <paramref name="rule" />.
    /// </summary>
    public RuleDefinition ApplyTo(RuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // Starts with no detectors, so a rule with every box cleared stores 0, not null; Load
        // reads 0 as none rather than as the full default set.
        TextDetectors detectors = 0;

        void Set(bool on, TextDetectors flag)
        {
            if (on)
                detectors |= flag;
        }

        Set(Email, TextDetectors.Email);
        Set(Phone, TextDetectors.Phone);
        Set(Iban, TextDetectors.Iban);
        Set(CardNumber, TextDetectors.CardNumber);
        Set(TaxId, TextDetectors.TaxId);
        Set(Jmbg, TextDetectors.Jmbg);
        Set(IpAddress, TextDetectors.IpAddress);
        Set(Address, TextDetectors.Address);
        Set(TaxNumber, TextDetectors.TaxNumber);
        Set(KnownPerson, TextDetectors.KnownPerson);

        List<string> lists = TermLists.Where(l => l.IsChecked).Select(l => l.Name).ToList();
        List<string> terms = Terms();

        // Empty lists and terms and a blank marker become null, never empty, so Validate can test
        // for null alone.
        return rule with
        {
            Detectors      = detectors,
            Replacement    = UseTags ? TextReplacement.Tags : null,
            SensitiveLists = lists.Count == 0 ? null : new StringList(lists),
            SensitiveTerms = terms.Count == 0 ? null : new StringList(terms),
            SensitiveMarker = string.IsNullOrWhiteSpace(Marker) ? null : Marker.Trim()
        };
    }

    /// <summary>
    ///     Why these options would be refused as a rule's, or <c>null</c> when they would
    ///     not - a term that has no text, or nothing to find at all.
    /// </summary>
    public string? Validate()
    {
        // A term of stars and spaces only, such as "* * *", has no text and is refused.
        string? blank = Terms().FirstOrDefault(t => t.All(c => c == '*' || char.IsWhiteSpace(c)));

        if (blank is not null)
            return $"The term '{blank}' has no text.";

        // Checks through ApplyTo on a new rule, so the test uses the same nulling rules as a saved
        // rule.
        RuleDefinition probe = ApplyTo(new RuleDefinition(RuleType.RedactText));

        // The marker and UseTags alone do not make the options valid; something must be found.
        if (probe.Detectors != 0 || probe.SensitiveLists is not null || probe.SensitiveTerms is not null)
            return null;

        return "Choose at least one thing to find, a sensitive list or a term.";
    }

    /// <summary>
    ///     <see cref="OwnTerms" />, one entry per line with nothing around it, empty lines
    ///     left out.
    /// </summary>
    private List<string> Terms() => OwnTerms.Split('\n')
        .Select(t => t.Trim())
        .Where(t => t.Length > 0)
        .ToList();

    // Every write of a class's own property changes an option, so the raise happens here
    // rather than in each handler.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Runs for every property this class raises, including Email through KnownPerson, UseTags,
        // OwnTerms and Marker.
        base.OnPropertyChanged(e);
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        if (!_loading)
            Changed?.Invoke();
    }
}

/// <summary>
///     One sensitive list on offer in a rule's text options - its name, what it holds, and
///     whether this rule works from it.
/// </summary>
public sealed partial class TermListOption(string name, string description) : ObservableObject
{
    public string Name { get; } = name;
    public string Description { get; } = description;

    [ObservableProperty] public partial bool IsChecked { get; set; }
}
