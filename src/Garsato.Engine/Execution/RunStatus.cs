namespace Garsato.Engine.Execution;

/// <summary>The state of a run.</summary>
public enum RunStatus
{
    /// <summary>Not started.</summary>
    NotStarted,

    /// <summary>Running right now.</summary>
    Running,

    /// <summary>Finished successfully.</summary>
    Succeeded,

    /// <summary>Stopped with an error.</summary>
    Failed,

    /// <summary>Cancelled by the admin.</summary>
    Cancelled,
}
