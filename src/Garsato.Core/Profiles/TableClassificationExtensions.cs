namespace Garsato.Core.Profiles;

/// <summary>Helpers for table classifications.</summary>
public static class TableClassificationExtensions
{
    /// <summary>Whether tables with this classification keep their data unchanged.</summary>
    public static bool IsUnchanged(this TableClassification classification) => classification is
        TableClassification.Unclassified or TableClassification.Unchanged;
}
