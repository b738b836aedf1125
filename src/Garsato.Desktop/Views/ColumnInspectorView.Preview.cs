/*
 * Builds the column inspector's preview section in code: a bold heading, an error line and a list
 * of before/after rows, all bound by property name to whatever data context the panel gets.
 * BuildPreviewPanel creates the panel and gives its list a template that calls BuildPreviewRow for
 * each PreviewValue item. Each row's bindings then resolve against that item's BeforeText and
 * AfterText. Both methods are static and build new controls on every call.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Garsato.Desktop.Services;

namespace Garsato.Desktop.Views;

public sealed partial class ColumnInspectorView : UserControl
{
    private static Control BuildPreviewPanel()
    {
        var panel = new StackPanel { Spacing = 2 };

        var heading = new TextBlock { FontWeight = FontWeight.SemiBold };
        heading.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(heading);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // Foreground tracks the GarsatoErrorBrush resource looked up from this block, so the color
        // follows later changes to that resource.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("GarsatoErrorBrush"));
        // Hidden while Error is null; an empty string still counts as not null and keeps
        // the block visible.
        error.Bind(IsVisibleProperty, new Binding("Error") { Converter = ObjectConverters.IsNotNull });
        panel.Children.Add(error);

        // The template ignores its arguments and returns a fresh row for each item in Values.
        var values = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PreviewValue>((_, _) => BuildPreviewRow())
        };
        values.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
        panel.Children.Add(values);

        return panel;
    }

    private static Control BuildPreviewRow()
    {
        // The two star columns share the width left after the fixed 20-pixel arrow column equally;
        // for a 220-pixel row each text gets 100 pixels.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };

        var original = new TextBlock
        {
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        original.Bind(TextBlock.TextProperty, new Binding("BeforeText"));
        // The tooltip repeats the full text, because ellipsis trimming can cut it short in the
        // row.
        original.Bind(ToolTip.TipProperty, new Binding("BeforeText"));
        row.Children.Add(original);

        var arrow = new TextBlock
        {
            Text = "→",
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.5
        };
        Grid.SetColumn(arrow, 1);
        row.Children.Add(arrow);

        var transformed = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(transformed, 2);
        transformed.Bind(TextBlock.TextProperty, new Binding("AfterText"));
        transformed.Bind(ToolTip.TipProperty, new Binding("AfterText"));
        row.Children.Add(transformed);

        return row;
    }
}
