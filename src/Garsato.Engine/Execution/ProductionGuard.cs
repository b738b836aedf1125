namespace Garsato.Engine.Execution;

/// <summary>
/// Production-protection policy: the blocked server and database names, and
/// whether production names are allowed.
/// </summary>
public sealed record ProductionGuard(
    IReadOnlyCollection<string> BlockedServers,
    IReadOnlyCollection<string> BlockedDatabases,
    bool AllowProdNames = false)
{
    /// <summary>
    /// Shared empty policy that blocks no server or database and still leaves production names
    /// disallowed.
    /// </summary>
    public static ProductionGuard None { get; } =
        new(Array.Empty<string>(), Array.Empty<string>(), AllowProdNames: false);
}

public sealed class ExecutionRefusedException : Exception
{
    /// <summary>
    /// Holds every reason the run was refused, not just the first.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; }

    public ExecutionRefusedException(IReadOnlyList<string> reasons)
        : base("The run was refused: " + string.Join(" ", reasons))
    {
        Reasons = reasons;
    }
}
