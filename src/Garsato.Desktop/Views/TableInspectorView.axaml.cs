/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garsato.Desktop.Views;

public sealed partial class TableInspectorView : UserControl
{
    public TableInspectorView()
    {
        // Builds the child controls from the matching markup.
        InitializeComponent();
    }
}
