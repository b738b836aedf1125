/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views;

public sealed partial class RuleDetailView : UserControl
{
    public RuleDetailView()
    {
        InitializeComponent();
    }
}
