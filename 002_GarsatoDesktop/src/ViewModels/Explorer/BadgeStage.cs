namespace Garsato.Desktop.ViewModels.Explorer;

/// <summary>The small dot beside a table name in the map: 🟢 verified, 🔵 anonymized.</summary>
public enum BadgeStage
{
    /// <summary>
    /// None shows no dot; Done is the blue "anonymized" dot from the summary.
    /// </summary>
    None,
    Verified,
    Done,
}
