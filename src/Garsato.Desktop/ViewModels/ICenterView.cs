namespace Garsato.Desktop.ViewModels;

using System.ComponentModel;

/// <summary>A center work area that contributes its own inspector section into the right pane (lower slot).</summary>
public interface ICenterView : INotifyPropertyChanged
{
    /// <summary>This view's inspector content, shown below the shared inspector.</summary>
    object? Inspector { get; }
}
