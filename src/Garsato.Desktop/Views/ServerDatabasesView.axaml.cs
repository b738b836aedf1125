using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;

namespace Garsato.Desktop.Views
{
    public sealed partial class ServerDatabasesView : UserControl
    {
        // Minimum width a server-overview card should have before the grid
        // reflows into more columns; narrower widths fall back to a single column.
        private const double MinCardWidth = 180;

        public ServerDatabasesView()
        {
            InitializeComponent();
        }

        private void OnOverviewSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            int cardCount = Overview.Children.Count;
            // n cards fit when n*180 + (n-1)*12 <= width, so (576+12)/(180+12) gives 3 columns;
            // capping at the card count avoids empty columns and requires at least one card.
            int columns = Math.Clamp(
                (int)((e.NewSize.Width + Overview.ColumnSpacing) / (MinCardWidth + Overview.ColumnSpacing)),
                1,
                cardCount);

            // Assigning only on change avoids re-triggering layout on every resize.
            if (Overview.Columns != columns)
                Overview.Columns = columns;
        }
    }
}
