/*
 * Defines a user control with no logic of its own; constructing it only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Chrome;

namespace Garsato.Desktop.Views;
public sealed partial class ServerDetailView : UserControl {
    public ServerDetailView() {
        // This must run first in the constructor, so the control's XAML content exists before
        // anything uses it.
        this.InitializeComponent();
    }
}
