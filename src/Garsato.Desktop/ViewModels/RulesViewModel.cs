using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Garsato.Core.Profiles;

namespace Garsato.Desktop.ViewModels;

/// <summary>
///     Every rule, with the options a new profile gets for it. Choosing a rule opens its
///     options for editing; what is saved there becomes that rule's default.
/// </summary>
public sealed partial class RulesViewModel : ObservableObject, ICenterView
{
    private readonly MainWindowViewModel _shell;

    public ObservableCollection<RuleRowViewModel> Rules { get; } = [];

    /// <summary>
    /// The rows are made once here, one for each RuleType, from the shell's defaults at that time;
    /// later changes to those defaults reach a row only through the save callback.
    /// </summary>
    public RulesViewModel(MainWindowViewModel shell)
    {
        _shell = shell;

        foreach (RuleType type in Enum.GetValues<RuleType>())
            Rules.Add(new RuleRowViewModel(type, shell.RuleDefaults.For(type)));

    }

    /// <summary>
    ///     The rule being edited, or <c>null</c> for none. Choosing one opens its options in
    ///     the inspector.
    /// </summary>
    [ObservableProperty] public partial RuleRowViewModel? Selected { get; set; }

    /// <summary>
    ///     What the inspector shows: the chosen rule's options, or nothing at all.
    /// </summary>
    [ObservableProperty] public partial object? Inspector { get; private set; }

    partial void OnSelectedChanged(RuleRowViewModel? value)
    {
        // A new editor is made on each choice, so unsaved edits from the previously chosen rule
        // are dropped.
        Inspector = value is null
            ? null
            : new RuleDetailViewModel(_shell, value.Type, saved => value.Defaults = saved);
    }
}

/// <summary>
///     One rule: its name and what it does, with <see cref="Defaults" />, the options it
///     is given when a profile is made.
/// </summary>
public sealed partial class RuleRowViewModel : ObservableObject
{
    public RuleRowViewModel(RuleType type, RuleDefinition defaults)
    {
        Type = type;
        Defaults = defaults;
    }

    public RuleType Type { get; }
    /// <summary>
    /// The enum member's own name, so renaming a RuleType member changes what is shown.
    /// </summary>
    public string Name => Type.ToString();

    /// <summary>
    ///     What the rule does.
    /// </summary>
    public string Description => RuleCatalog.Describe(Type);

    /// <summary>
    ///     The options a new profile gets for this rule.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DefaultsText))]
    public partial RuleDefinition Defaults { get; set; }

    /// <summary>
    ///     <see cref="Defaults" /> in words, as <see cref="RuleCatalog" /> summarizes them.
    /// </summary>
    public string DefaultsText => RuleCatalog.Summarize(Defaults);
}
