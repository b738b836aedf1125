/*
 * Splash window that the user drags by pressing the left mouse button anywhere on it, and that
 * closes on Escape only when its view model allows closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        KeyDown += (_, e) =>
        {
            // Escape does nothing unless DataContext is a SplashViewModel with CanClose true.
            if (e.Key == Key.Escape
                && DataContext is SplashViewModel { CanClose: true })
                Close();
        };
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close();
}
