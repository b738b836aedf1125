/*
 * Window that builds its content from markup and closes itself on a routed event.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Garsato.Desktop.Views;

public sealed partial class ProfileHelpWindow : Window
{
	public ProfileHelpWindow()
	{
		// Controls from the markup exist only after this call.
		InitializeComponent();
	}

	private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
