/*
 * Code-behind for the execute view; it only loads the markup.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class ExecuteView : UserControl
{
    public ExecuteView()
    {
        InitializeComponent();
    }
}
