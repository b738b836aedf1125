/*
 * User control code-behind whose only work is loading its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class ServerSettingsView : UserControl
{
    public ServerSettingsView()
    {
        InitializeComponent();
    }
}
