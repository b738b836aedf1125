namespace Garsato.Engine.DryRun;

/// <summary>What happens to a table.</summary>
public enum TableAction
{
    /// <summary>The table's rows are removed.</summary>
    Clear = 0,

    /// <summary>The table's columns get new values.</summary>
    Anonymize = 1,

    /// <summary>The table holds text references that are updated.</summary>
    TextReference = 2,
}
