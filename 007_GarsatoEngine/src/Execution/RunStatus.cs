namespace Garsato.Engine.Execution;

/// <summary>
/// Normalised status to be used in run reports.
/// </summary>
public enum RunStatus
{
    /// <summary>
    /// Listed order sets each member's underlying integer value.
    /// </summary>
    NotStarted,
    Pending,
    Processing,
    Success,
    Failed,
    PartialFailed,
    Skipped,
}
