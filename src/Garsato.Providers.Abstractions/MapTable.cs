namespace Garsato.Providers.Abstractions;

/// <summary>
/// Column names of the map staging table used by the bulk-load pipeline.
/// </summary>
public static class MapTable
{
    /// <summary>The column the map staging table uses for input ordering.</summary>
    public const string BatchColumn = "garsato_batch";

    /// <summary>Old-value part of a value key.</summary>
    public const string OldValueColumn = "OldValue";

    /// <summary>New-value part of a value key.</summary>
    public const string NewValueColumn = "NewValue";

    /// <summary>
    /// Index is appended unpadded, so index 0 gives "k0" and index 12 gives "k12"; negative indexes
    /// yield names like "k-1".
    /// </summary>
    public static string KeyColumn(int index) => $"k{index}";
    /// <summary>
    /// Same scheme as key columns: index 3 gives "v3".
    /// </summary>
    public static string ValueColumn(int index) => $"v{index}";
}
