/*
 * Code-behind for the start view; it only loads the markup.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }
}
