using Avalonia.Controls;

namespace Garsato.Desktop.Views;

/// <summary>Profile page for the persons that rows in the database belong to: the anchor table
/// and business key, the text columns referencing usernames, and the execution options.</summary>
public sealed partial class ProfilePersonsView : UserControl
{
    public ProfilePersonsView()
    {
        // Without this call the controls and bindings declared in the paired XAML are never
        // created.
        InitializeComponent();
    }
}
