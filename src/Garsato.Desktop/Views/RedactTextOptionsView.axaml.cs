using Avalonia.Controls;

namespace Garsato.Desktop.Views;

/// <summary>Optionen für Texte: welche Angaben in offenen Texten durch
/// Scheindaten oder Tags ersetzt werden.</summary>
public sealed partial class RedactTextOptionsView : UserControl
{
    public RedactTextOptionsView()
    {
        // Loads the markup; its bindings resolve against a RedactTextOptionsViewModel data
        // context.
        InitializeComponent();
    }
}
