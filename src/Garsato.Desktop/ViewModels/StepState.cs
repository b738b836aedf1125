namespace Garsato.Desktop.ViewModels;

/// <summary>Progress checkmark state of one pipeline step.</summary>
public enum StepState
{
    Todo,
    Done,
    Optional,
}
