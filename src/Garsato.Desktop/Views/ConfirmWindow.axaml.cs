/*
 * Shows a confirmation window that closes with true on confirm and false on cancel, the result a
 * ShowDialog caller receives.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Garsato.Desktop.Views;

public sealed partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the named controls exist before their text
    /// is set.
    /// </summary>
    public ConfirmWindow(string title, string message, string confirmText)
        : this()
    {
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
