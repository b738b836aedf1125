namespace Garsato.Core.Profiles;

/// <summary>What a run does with one table's data.</summary>
public enum TableClassification
{
    /// <summary>Not decided yet; the data stays as it is.</summary>
    Unclassified,

    /// <summary>The data stays as it is.</summary>
    Unchanged,

    /// <summary>The table's columns are masked by their rules.</summary>
    Anonymized,

    /// <summary>Every row is deleted.</summary>
    Cleared,
}
