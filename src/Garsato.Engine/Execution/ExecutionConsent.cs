namespace Garsato.Engine.Execution;

/// <summary>
/// Explicit confirmation, bound to one workspace and its target.
/// </summary>
public sealed record ExecutionConsent(string WorkspaceName, string? DatabaseName = null);
