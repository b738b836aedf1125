/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Garsato.Desktop.ViewModels;
namespace Garsato.Desktop.Views;

public sealed partial class DryRunView : UserControl
{
    public DryRunView()
    {
        // Loads the markup so its controls exist before the view is shown.
        InitializeComponent();
    }

}
