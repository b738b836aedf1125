/*
 * Code-behind for the history view; it only loads the markup.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
