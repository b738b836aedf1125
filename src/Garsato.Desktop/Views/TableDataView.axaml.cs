/*
 * Rebuilds the grid's columns on every data context change, one column per view-model column name.
 */
using Avalonia.Controls;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class TableDataView : UserControl
{
    public TableDataView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => BuildColumns();
    }

    private void BuildColumns()
    {
        // Clearing first leaves no stale columns when the new context isn't a TableDataViewModel.
        Grid.Columns.Clear();
        if (DataContext is not TableDataViewModel vm)
        {
            return;
        }
        for (var i = 0; i < vm.ColumnNames.Count; i++)
        {
            // Column i binds to "[i]", so the third column shows each row's element at index 2.
            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = vm.ColumnNames[i],
                Binding = new Avalonia.Data.Binding($"[{i}]") { Mode = Avalonia.Data.BindingMode.OneWay },
                MaxWidth = 400
            });
        }
    }
}
