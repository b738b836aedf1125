using Avalonia.Controls;

namespace Garsato.Desktop.Views;

/// <summary>The application preferences screen – production guard and defaults.</summary>
public sealed partial class SettingsView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="SettingsView"/> class.</summary>
    public SettingsView() => InitializeComponent();
}
