namespace Garsato.Engine.Execution;

/// <summary>Log severity for an execution event.</summary>
public enum LogLevel
{
    /// <summary>Informational progress.</summary>
    Info,

    /// <summary>Recoverable problems and fallbacks.</summary>
    Warning,

    /// <summary>Errors.</summary>
    Error,
}
