/*
 * Builds, in code rather than markup, the visual tree for a master key entry and the column keys
 * nested under it. Both builders return new controls that hold only bindings, so their values come
 * from whatever DataContext the hosting item template assigns. A master key entry shows its name,
 * location and status, then passes each item of its ColumnKeys collection to the column key
 * builder, which in turn lists that key's column strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class DatabaseDetailView : UserControl
{
    private static Control BuildMasterKeyContent()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        var label = new Run("Master key ") { FontWeight = FontWeight.Normal };
        // The brush is looked up as a resource observable instead of being set directly, so the
        // label follows theme changes once the Run can resolve resources from the tree.
        label.Bind(TextElement.ForegroundProperty, label.GetResourceObservable("GarsatoMutedForegroundBrush"));
        title.Inlines!.Add(label);
        title.Inlines.Add(" ");
        var name = new Run();
        name.Bind(Run.TextProperty, new Binding("Name"));
        title.Inlines.Add(name);
        panel.Children.Add(title);

        var details = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        };
        details.Bind(TextBlock.TextProperty, new Binding("Location"));
        panel.Children.Add(details);

        var status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Classes.Add("keyStatus");
        // Keeps the fixed keyStatus class and adds reachable only while IsReachable is true, so
        // styles can colour the status text.
        status.BindClass("reachable", new Binding("IsReachable"), null!);
        panel.Children.Add(status);

        var columnKeys = new ItemsControl
        {
            Margin = new Thickness(16, 2, 0, 0),
            ItemTemplate = new FuncDataTemplate<AlwaysEncryptedColumnKeyItem>((_, _) => BuildColumnKeyContent())
        };
        columnKeys.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColumnKeys"));
        panel.Children.Add(columnKeys);

        return panel;
    }

    private static Control BuildColumnKeyContent()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var title = new TextBlock();
        var label = new Run("Column key ");
        label.Bind(TextElement.ForegroundProperty, label.GetResourceObservable("GarsatoMutedForegroundBrush"));
        title.Inlines!.Add(label);
        title.Inlines.Add(" ");
        var name = new Run();
        name.Bind(Run.TextProperty, new Binding("Name"));
        title.Inlines.Add(name);
        panel.Children.Add(title);

        var columns = new ItemsControl
        {
            Margin = new Thickness(16, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) =>
            {
                var column = new TextBlock { FontSize = 12 };
                // A binding with no path targets the DataContext itself, which here is the column
                // name string.
                column.Bind(TextBlock.TextProperty, new Binding());
                return column;
            })
        };
        columns.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columns"));
        panel.Children.Add(columns);

        return panel;
    }
}
