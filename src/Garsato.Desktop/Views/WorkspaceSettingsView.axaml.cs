/*
 * Avalonia user control code-behind that only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Garsato.Desktop.Views;

public sealed partial class WorkspaceSettingsView : UserControl
{
    public WorkspaceSettingsView()
    {
        // Until this runs, the control has no content from its markup.
        this.InitializeComponent();
    }
}
