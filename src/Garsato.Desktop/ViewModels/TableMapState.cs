namespace Garsato.Desktop.ViewModels;

/// <summary>How a table surfaces on the map (color-blob states).</summary>
public enum TableMapState
{
    /// <summary>
    /// The fallback color-blob state when neither Personal nor Done applies.
    /// </summary>
    Neutral,
    Personal,
    Done,
}
