using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Garsato.Desktop.Services;

namespace Garsato.Desktop.Views;

public sealed partial class ColumnInspectorView : UserControl
{
    /// <summary>
    /// Layout comes from the paired XAML; the preview's item template is the builder beside this
    /// file.
    /// </summary>
    public ColumnInspectorView()
    {
        // Must run before any named control lookup, or lookups return null.
        InitializeComponent();
        PreviewList.ItemTemplate = new FuncDataTemplate<PreviewColumn>((_, _) => BuildPreviewPanel());
    }
}
