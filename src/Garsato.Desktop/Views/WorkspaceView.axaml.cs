using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garsato.Desktop.Views;

/// <summary>
/// The workspace editor: a workspace groups databases whose persons belong
/// together, and every database in it gets the same fake identity.
/// </summary>
public sealed partial class WorkspaceView : UserControl
{
    /// <summary>
    /// Markup-only view; all state and commands come from the bound WorkspaceViewModel.
    /// </summary>
    public WorkspaceView()
    {
        // Loads the compiled XAML, whose bindings are checked against WorkspaceViewModel at build
        // time.
        InitializeComponent();
    }
}
