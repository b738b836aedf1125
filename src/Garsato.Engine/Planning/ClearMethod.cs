namespace Garsato.Engine.Planning;

/// <summary>How a clear-list table is removed.</summary>
public enum ClearMethod
{
    /// <summary>The table is truncated.</summary>
    Truncate,

    /// <summary>The table's rows are deleted.</summary>
    Delete,
}
