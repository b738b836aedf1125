using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.VisualTree;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

/// <summary>
/// Floating editor window for an added server — opens over the main
/// window with the existing ServerDetailView.
/// Closes when the VM raises CloseRequested.
/// </summary>
public sealed partial class ServerEditorWindow : Window
{
    public ServerEditorWindow()
    {
        InitializeComponent();
        // The window has no chrome — drag it by its body. Clicks on
        // interactive controls (selector, buttons, text boxes, scrollbar) are
        // left alone so they keep working.
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                && !IsOnInput(e.Source))
            {
                BeginMoveDrag(e);
            }
        };
    }

    /// <summary>
    /// Walks from the hit element up through its ancestors, so a click on a button's inner text or
    /// a scrollbar thumb still counts as input. Non-visual sources never block a drag.
    /// </summary>
    private static bool IsOnInput(object? source)
    {
        if (source is not Visual v)
        {
            return false;
        }

        return v.GetSelfAndVisualAncestors().Any(a =>
            a is ComboBox or Button or TextBox or ScrollBar);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the drag handler is always wired before the view
    /// model is attached.
    /// </summary>
    public ServerEditorWindow(ServerDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The subscription keeps this window reachable from the view model until that event source
        // is released.
        viewModel.CloseRequested += (_, _) => Close();
    }
}
