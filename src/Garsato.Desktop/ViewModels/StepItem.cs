namespace Garsato.Desktop.ViewModels;

public sealed record StepItem(int Number, string Title, string Detail, StepState State)
{
    public bool IsDone => State == StepState.Done;

    public bool IsTodo => State == StepState.Todo;

    /// <summary>
    /// A done step shows a check mark; any other state shows its number in invariant culture, so
    /// step 3 shows "3".
    /// </summary>
    public string Marker => IsDone ? "✓" : Number.ToString(
        System.Globalization.CultureInfo.InvariantCulture);
}
