/*
 * Code-behind for a user control whose constructor loads and builds its paired XAML markup.
 */
using Avalonia.Controls;

namespace Garsato.Desktop.Views
{
    public sealed partial class TableColumnsView : UserControl
    {
        public TableColumnsView()
        {
            InitializeComponent(true);
        }
    }
}
