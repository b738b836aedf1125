/*
 * Avalonia user control code-behind whose constructor only builds the layout from its paired XAML.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class HistoryDetailView : UserControl
{
    public HistoryDetailView()
    {
        InitializeComponent();
    }
}
