using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One column of a table's page: its type, whether it is changed (checked) and by which rule, and
/// whether it looks personal. Every change of the check or the rule is committed to the profile.
/// </summary>
public sealed partial class ColumnRuleRowViewModel : ObservableObject
{
    private readonly RuleDefaults _defaults;
    private readonly Action<RuleDefinition> _commit;
    private readonly bool _suggestedChange;
    private readonly bool _loading;
    private RuleDefinition _rule;

    public ColumnRuleRowViewModel(ColumnInfo column, RuleDefinition? rule, ColumnEncryption? encryption,
        bool needsEncryption, bool suggestedChange, RuleDefinition? suggested, string reason,
        RuleDefaults defaults, Action<RuleDefinition> commit)
    {
        Column = column;
        Encryption = encryption;
        NeedsEncryption = needsEncryption;
        Reason = reason;
        _defaults = defaults;
        _commit = commit;
        _suggestedChange = suggestedChange;

        // An unchecked column offers the suggested rule, else the first rule, as the one it gets
        // once it is checked.
        _rule = rule is { Type: not RuleType.Keep } chosen ? chosen
            : defaults.Fill(suggested is { Type: not RuleType.Keep } hint ? hint : new RuleDefinition(RuleTypes[0]));
        _loading = true;
        IsChecked = rule is { Type: not RuleType.Keep };
        RuleType = _rule.Type;
        _loading = false;
    }

    /// <summary>Every rule a checked column can take.</summary>
    public static IReadOnlyList<RuleType> RuleTypes { get; } = [.. Enum.GetValues<RuleType>().Where(t => t != RuleType.Keep)];

    public ColumnInfo Column { get; }

    public string Name => Column.Name;

    public string TypeText => Column.TypeText;

    public string Nullability => Column.IsNullable ? "null" : "not null";

    /// <summary>Why Garsato suggests what it does for the column.</summary>
    public string Reason { get; }

    /// <summary>The sampled values look encrypted.</summary>
    public bool NeedsEncryption { get; }

    /// <summary>The encryption settings of the column, when it is encrypted.</summary>
    public ColumnEncryption? Encryption { get; set; }

    /// <summary>A short note on the column's encryption, or null.</summary>
    public string? EncryptionText => Encryption is not null ? "encrypted" : NeedsEncryption ? "looks encrypted" : null;

    /// <summary>Why the column can never be changed, or null.</summary>
    public string? LockReason => Column switch
    {
        { IsComputed: true } => "computed",
        { IsIdentity: true } => "identity",
        { IsPrimaryKey: true } => "primary key",
        { IsForeignKey: true } => "foreign key",
        { AlwaysEncrypted: not null } => "Always Encrypted",
        _ => null,
    };

    public bool IsLocked => LockReason is not null;

    public bool CanToggle => !IsLocked;

    /// <summary>Looks like personal data but stays unchanged.</summary>
    public bool LooksPersonal => _suggestedChange && !IsChecked;

    /// <summary>Whether the column is changed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LooksPersonal), nameof(CurrentRule), nameof(RuleSummary))]
    public partial bool IsChecked { get; set; }

    /// <summary>The rule a checked column gets.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentRule), nameof(RuleSummary))]
    public partial RuleType RuleType { get; set; }

    /// <summary>The column's rule as the profile keeps it: Keep while unchecked.</summary>
    public RuleDefinition CurrentRule => IsChecked ? _rule : RuleDefinition.Keep;

    /// <summary>The options of the column's rule, in one line.</summary>
    public string RuleSummary => RuleCatalog.Summarize(CurrentRule);

    partial void OnIsCheckedChanged(bool value)
    {
        if (!_loading)
        {
            _commit(CurrentRule);
        }
    }

    partial void OnRuleTypeChanged(RuleType value)
    {
        if (_loading || value == _rule.Type)
        {
            return;
        }

        _rule = _defaults.Fill(new RuleDefinition(value));
        if (IsChecked)
        {
            _commit(_rule);
        }
    }
}
