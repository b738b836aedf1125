using Avalonia.Controls;
using Garsato.Core;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class DatabaseDetailView : UserControl
{
    /// <summary>
    /// Layout comes from the paired XAML; behaviour lives in the view model.
    /// </summary>
    public DatabaseDetailView()
    {
        // Must run first; named controls are null until the XAML loads.
        InitializeComponent();
    }
}
