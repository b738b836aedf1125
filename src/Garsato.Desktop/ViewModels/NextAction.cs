namespace Garsato.Desktop.ViewModels;

/// <summary>The single recommended next step from the current dry-run state.</summary>
public enum NextAction
{
    /// <summary>
    /// No step is recommended from the current dry-run state.
    /// </summary>
    None,
    Suggest,
    AcceptSuggestions,
    ShowToChange,
    ReviewPersonal,
    ApplyColumnDefaults,
    SetPersons,
    DryRun,
    Anonymize,
}
