/*
 * Builds, in code, the control shown for one item of a list: a six-column grid whose cells bind to
 * the item's own properties for the checkbox, name, badge, row count, suggestion, picker selection
 * and button. The picker's choices and the button's command come from the enclosing ListBox's
 * DataContext through ListBoxContextBinding. Each call to BuildDatabaseRow returns a new grid, so
 * every item gets its own controls and bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Garsato.Desktop.ViewModels;
namespace Garsato.Desktop.Views;

public sealed partial class DatabaseDetailView : UserControl {
    private static Control BuildDatabaseRow()
    {
        // Columns 0, 2, 4 and 5 are fixed at 32, 90, 150 and 110 pixels (382 in all). Columns 1
        // and 3 both have weight 2, so they split the rest equally: a 782-pixel row leaves 400, or
        // 200 each.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(32d, GridUnitType.Pixel),
                new ColumnDefinition(2d, GridUnitType.Star),
                new ColumnDefinition(90d, GridUnitType.Pixel),
                new ColumnDefinition(2d, GridUnitType.Star),
                new ColumnDefinition(150d, GridUnitType.Pixel),
                new ColumnDefinition(110d, GridUnitType.Pixel)
            }
        };

        // No column is set, so the checkbox sits in column 0.
        var selectedBox = new CheckBox();
        selectedBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        row.Children.Add(selectedBox);

        var namePanel = new DockPanel();
        Grid.SetColumn(namePanel, 1);
        row.Children.Add(namePanel);

        // The badge is docked right and added before the name. DockPanel places it first, and the
        // name, as the last child, fills what is left and trims with an ellipsis instead of
        // pushing the badge out.
        var aeBadge = new Border();
        DockPanel.SetDock(aeBadge, Dock.Right);
        aeBadge.Bind(Visual.IsVisibleProperty, new Binding("HasAlwaysEncrypted"));
        aeBadge.Bind(ToolTip.TipProperty, new Binding("AlwaysEncryptedTip"));
        // A dynamic resource, so the badge background follows theme changes.
        aeBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundBaseLowBrush"));
        aeBadge.CornerRadius = new CornerRadius(3d, 3d, 3d, 3d);
        aeBadge.Padding = new Thickness(4d, 0d, 4d, 0d);
        aeBadge.Margin = new Thickness(6d, 0d, 6d, 0d);
        aeBadge.VerticalAlignment = VerticalAlignment.Center;
        namePanel.Children.Add(aeBadge);

        var aeText = new TextBlock();
        aeText.FontSize = 11d;
        aeBadge.Child = aeText;
        // The literal "AE ", an extra space and the bound count give, for a count of 3, the text
        // "AE  3".
        aeText.Inlines.Add(new Run { Text = "AE " });
        aeText.Inlines.Add(" ");
        var aeTitleRun = new Run();
        aeTitleRun.Bind(Run.TextProperty, new Binding("AlwaysEncryptedCount"));
        aeText.Inlines.Add(aeTitleRun);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        namePanel.Children.Add(nameText);

        var modalityText = new TextBlock();
        Grid.SetColumn(modalityText, 2);
        // The bound Rows value is right-aligned, with a 12-pixel gap before the column to its
        // right.
        modalityText.Bind(TextBlock.TextProperty, new Binding("Rows"));
        modalityText.VerticalAlignment = VerticalAlignment.Center;
        modalityText.HorizontalAlignment = HorizontalAlignment.Right;
        modalityText.Margin = new Thickness(0d, 0d, 12d, 0d);
        row.Children.Add(modalityText);

        var descriptionText = new TextBlock();
        Grid.SetColumn(descriptionText, 3);
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Suggested"));
        descriptionText.VerticalAlignment = VerticalAlignment.Center;
        descriptionText.Opacity = 0.75d;
        descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip repeats the full Suggested text, so a value cut short by the ellipsis can
        // still be read.
        descriptionText.Bind(ToolTip.TipProperty, new Binding("Suggested"));
        row.Children.Add(descriptionText);

        var backendBox = new ComboBox();
        Grid.SetColumn(backendBox, 4);
        backendBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The classification can only be picked while CanEdit is true. The selection is still shown when
        // the picker is disabled.
        backendBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        // Every row draws its choices from the same list on the ListBox's context, while the
        // selected item binds to each row's own ChosenLabel.
        backendBox.Bind(ItemsControl.ItemsSourceProperty, ListBoxContextBinding("Classifications"));
        backendBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ChosenLabel"));
        row.Children.Add(backendBox);

        var publishButton = new Button();
        Grid.SetColumn(publishButton, 5);
        publishButton.Bind(ContentControl.ContentProperty, new Binding("ColumnsText"));
        publishButton.Margin = new Thickness(8d, 0d, 0d, 0d);
        publishButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        publishButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenColumns"));
        // The accent class is added or removed as HasPersonal changes.
        publishButton.BindClass("accent", new Binding("HasPersonal"), null);
        publishButton.Bind(Button.CommandProperty, ListBoxContextBinding("OpenTableCommand"));
        // An empty binding passes the row's own DataContext as the parameter, so the shared
        // command can tell which item was clicked.
        publishButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(publishButton);

        return row;
    }

    private static Binding ListBoxContextBinding(string path)
    {
        // "Classifications" becomes DataContext.Classifications, read from the nearest ListBox
        // ancestor, so the binding only finds a source once the row is inside a ListBox.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };
    }
}
