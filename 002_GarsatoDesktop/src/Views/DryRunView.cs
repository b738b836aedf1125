using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Garsato.Desktop.ViewModels;
namespace Garsato.Desktop.Views;

/// <summary>
/// Code-behind for the dry-run preview; it only loads its XAML, so all state and commands come from
/// DryRunViewModel.
/// </summary>
public sealed class DryRunView : UserControl
{
    public DryRunView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.5.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
