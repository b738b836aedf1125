/*
 * Builds, in code, the panels and per-item controls for two item lists: steps shown as numbered
 * buttons and tables shown as small bars. Each panel factory returns a WrapPanel, so items flow
 * onto new lines when space runs out. Each item factory returns a button whose command comes from
 * the enclosing ItemsControl's DataContext, and whose parameter is the item itself. Style classes
 * on the inner Border follow the item's boolean properties, so styles defined elsewhere can change
 * the look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garsato.Desktop.Views {
    public sealed partial class DatabaseDetailView : UserControl {
        private static Panel BuildStepsPanel() {
            return new WrapPanel();
        }

        private static Control BuildStepButton() {
            Button button = new Button();
            button.Classes.Add("stepButton");
            button.Margin = new Thickness(0, 0, 8, 8);
            // The button's own DataContext is the step item, so the command is looked up on the
            // DataContext of the nearest ancestor ItemsControl instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenStepCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A Binding with no path binds to the current DataContext, so the clicked step item
            // becomes the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            Border step = new Border();
            button.Content = step;
            step.Classes.Add("step");
            step.BindClass("done", new Binding("IsDone"), null);
            step.BindClass("todo", new Binding("IsTodo"), null);
            step.Margin = new Thickness(0, 0, 0, 0);

            StackPanel row = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            step.Child = row;

            // The row shows the step number on the left, then a vertical stack with the title
            // above a smaller, dimmed detail line.
            TextBlock number = new TextBlock();
            row.Children.Add(number);
            number.Bind(TextBlock.TextProperty, new Binding("Number"));
            number.FontWeight = FontWeight.Bold;
            number.VerticalAlignment = VerticalAlignment.Center;

            StackPanel texts = new StackPanel();
            row.Children.Add(texts);

            TextBlock title = new TextBlock();
            texts.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;

            TextBlock description = new TextBlock();
            texts.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Detail"));
            description.FontSize = 11;
            description.Opacity = 0.7;

            return button;
        }

        private static Panel BuildTablesPanel() {
            WrapPanel panel = new WrapPanel();
            panel.ItemSpacing = 5;
            panel.LineSpacing = 5;
            return panel;
        }

        private static Control BuildTableBar() {
            Button button = new Button();
            button.Classes.Add("mapBar");
            // With focus turned off, clicking a bar does not take keyboard focus from other
            // controls.
            button.Focusable = false;
            button.Bind(ToolTip.TipProperty, new Binding("Tip"));
            // Same ancestor lookup as the step buttons: SelectMapTableCommand is read from the
            // ItemsControl's DataContext, and the table item is the parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectMapTableCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());

            Border bar = new Border();
            button.Content = bar;
            bar.Classes.Add("tableBar");
            // The three classes are independent, so one table can carry several at once, for
            // example both personal and encrypted.
            bar.BindClass("personal", new Binding("IsPersonal"), null);
            bar.BindClass("done", new Binding("IsDone"), null);
            bar.BindClass("encrypted", new Binding("HasAlwaysEncrypted"), null);

            return button;
        }
    }
}
