using Avalonia.Controls;

namespace Garsato.Desktop.Views;

/// <summary>
/// Reference for the built-in rules and what their options do.
/// Selecting a rule lets its default options be changed.
/// </summary>
public sealed partial class RulesView : UserControl
{
    /// <summary>
    /// Loads the paired XAML, whose compiled bindings expect a RulesViewModel DataContext.
    /// </summary>
    public RulesView() => InitializeComponent();
}
