using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garsato.Desktop.Views;

public sealed partial class ColumnInspectorView : UserControl
{
    /// <summary>
    /// Markup is loaded at runtime here instead of via generated InitializeComponent.
    /// </summary>
    public ColumnInspectorView()
    {
        // Must run before any named control lookup, or lookups return null.
        AvaloniaXamlLoader.Load(this);
    }
}
